/*
 * Builds a fixed table of screen rectangles that other code reads through the Regions field. The
 * static constructor runs once, before Regions is first read, and chooses one of two coordinate
 * sets depending on Constants.IsCompactLayout. Each entry is written as left, top, right and
 * bottom edges and passed through R, which turns it into a position-and-size Rectangle. In the
 * non-compact layout, R also moves each rectangle up by a fixed 87-pixel offset.
 */
using lorriRo;
using System.Drawing;

internal static class LayoutPlan
{
    /// <summary>
    /// Holds 55 rectangles in both layouts, with zero-size entries at positions 0, 40, 48 and 54.
    /// These are the same positions as the empty boxes in StateGeometry.StateBounds, which also has
    /// 55 entries.
    /// </summary>
    public static readonly Rectangle[] Regions;

    /// <summary>
    /// Arguments are edge coordinates, while the result is x, y, width and height. Width is right
    /// minus left, and height is bottom minus the unshifted top, so the offset moves the rectangle
    /// without resizing it. Only y is shifted. Non-compact example: R(493, 430, 544, 514) becomes x
    /// 493, y 343, width 51, height 84. In the compact layout the offset is 0, so R(0, 0, 50, 42)
    /// stays at 0, 0 with size 50 by 42.
    /// </summary>
    private static Rectangle R(int left, int top, int right, int bottom)
    {
        int hiddenRedAlaskaHeight = Constants.IsCompactLayout ? 0 : 87;
        // Caps the shift at top so y never goes below zero. For example, R(2, 8, 163, 176) shifts
        // by only 8, giving y 0 with height 168.
        if (hiddenRedAlaskaHeight > top)
            hiddenRedAlaskaHeight = top;
        return new Rectangle(left, top - hiddenRedAlaskaHeight, right - left, bottom - top);
    }

    static LayoutPlan()
    {
        // The flag is read only once, here, so changing Constants.IsCompactLayout after the type
        // has initialized does not rebuild Regions.
        if (Constants.IsCompactLayout)
        {
            Regions = new Rectangle[]
            {
                R(0,0,0,0),
                R(0,0,50,42),
                R(320,220,380,280),
                R(260,200,320,255),
                R(50,190,130,275),
                R(0,110,80,250),
                R(128,150,200,210),
                R(435,25,476,130),
                R(400,120,450,175),
                R(400,120,450,175),
                R(330,260,430,332),
                R(350,215,410,270),
                R(5,255,110,330),
                R(240,120,310,170),
                R(60,40,125,150),
                R(280,130,340,200),
                R(320,130,370,190),
                R(190,170,270,215),
                R(310,160,390,210),
                R(270,250,330,300),
                R(435,25,476,130),
                R(400,120,450,175),
                R(435,25,476,130),
                R(285,70,370,145),
                R(230,55,300,130),
                R(245,160,320,220),
                R(290,220,330,280),
                R(80,50,185,120),
                R(360,180,470,230),
                R(180,60,250,105),
                R(175,130,260,180),
                R(435,25,476,130),
                R(430,120,450,150),
                R(120,200,190,280),
                R(30,120,90,230),
                R(380,70,450,130),
                R(340,125,400,180),
                R(180,200,270,250),
                R(0,65,80,140),
                R(380,110,450,160),
                R(0,0,0,0),
                R(435,25,476,130),
                R(370,210,450,260),
                R(180,100,250,140),
                R(300,190,390,230),
                R(145,210,280,332),
                R(80,130,135,205),
                R(370,145,445,200),
                R(0,0,0,0),
                R(435,25,476,130),
                R(15,35,85,90),
                R(270,80,320,140),
                R(370,145,445,200),
                R(110,105,180,160),
                R(0,0,0,0)
            };
        }
        else
        {
            // The non-compact coordinates are larger and are given before the 87-pixel shift that
            // R applies. Each entry keeps its position in the compact table above, so the two
            // tables must be edited together.
            Regions = new Rectangle[]
            {
                R(0,   0,   0,   0),
                R(2,   8,   163, 176),
                R(493, 430, 544, 514),
                R(400, 412, 467, 474),
                R(113, 397, 202, 501),
                R(9,   283, 126, 467),
                R(204, 338, 299, 409),
                R(660, 244, 709, 285),
                R(596, 318, 658, 358),
                R(596, 318, 658, 358),
                R(508, 493, 633, 589),
                R(528, 425, 602, 500),
                R(36,  525, 168, 609),
                R(367, 295, 449, 346),
                R(111, 186, 190, 316),
                R(436, 306, 490, 400),
                R(484, 312, 526, 385),
                R(300, 359, 398, 410),
                R(472, 356, 568, 409),
                R(412, 473, 488, 538),
                R(660, 244, 709, 285),
                R(596, 318, 658, 358),
                R(670, 155, 718, 237),
                R(436, 221, 543, 315),
                R(356, 199, 440, 298),
                R(381, 344, 472, 419),
                R(449, 434, 492, 516),
                R(144, 189, 279, 273),
                R(545, 374, 663, 428),
                R(279, 207, 364, 258),
                R(275, 309, 385, 359),
                R(645, 204, 687, 255),
                R(646, 287, 663, 327),
                R(196, 406, 285, 502),
                R(62,  297, 146, 429),
                R(581, 219, 682, 293),
                R(519, 297, 576, 363),
                R(287, 409, 402, 464),
                R(18,  211, 129, 303),
                R(573, 278, 653, 334),
                R(0,   0,   0,   0),
                R(660, 244, 709, 285),
                R(561, 416, 629, 468),
                R(276, 258, 368, 315),
                R(463, 392, 576, 436),
                R(232, 419, 419, 598),
                R(136, 312, 208, 404),
                R(553, 333, 656, 395),
                R(0,   0,   0,   0),
                R(645, 204, 687, 255),
                R(44,  168, 134, 236),
                R(409, 234, 479, 309),
                R(559, 320, 618, 380),
                R(184, 266, 276, 340),
                R(0,   0,   0,   0)
            };
        }
    }
}
