/*
 * Holds an integer point that XML serialization writes as one "h,v" attribute, and converts
 * implicitly both ways with System.Drawing.Point.
 */
using System;
using System.Drawing;
using System.Xml.Linq;
using System.Xml.Serialization;
namespace lorriRo
{
    public struct iPoint
    {
        /// <summary>
        /// The serializer skips both fields, so XY carries them.
        /// </summary>
        [XmlIgnore]
        public int Horizontal;
        [XmlIgnore]
        public int Vertical;
        [XmlAttribute]
        public string XY
        {
            get
            {
                // For example, (3, -4) gives "3,-4".
                return Horizontal + "," + Vertical;
            }
            set
            {
                try
                {
                    // Bad input is logged, not thrown, and fields set before the failure remain:
                    // "5" sets Horizontal to 5, then vs[1] fails.
                    var vs = value.Split(',');
                    Horizontal = int.Parse(vs[0]);
                    Vertical = int.Parse(vs[1]);
                }
                catch (Exception e)
                {
                    Log.Error("iPoint XY值异常：{0}", value, e);
                }
            }
        }

        public iPoint(int x, int y) { Horizontal = x; Vertical = y; }
        public iPoint(Point p) : this(p.X, p.Y) { }
        public Point ToPoint() { return new Point(Horizontal, Vertical); }



        /// <summary>
        /// Copies both coordinates, like ToPoint.
        /// </summary>
        public static implicit operator System.Drawing.Point(iPoint p)
        {
            return new System.Drawing.Point(p.Horizontal, p.Vertical);
        }

        public static implicit operator iPoint(System.Drawing.Point p)
        {
            return new iPoint(p.X, p.Y);
        }
    }
}
