/*
 * Shows a titled page of string-table text followed by a close button. The layout stacks labels
 * top to bottom inside one content panel, and each label's Bottom sets where the next one goes.
 * The text comes in heading and body pairs, drawn in two fonts.
 */
using System;
using System.Drawing;
using lorriRo;

internal class NavaidPickerForm : FormBase {
    /// <summary>
    /// Opens the form with no parent form.
    /// </summary>
    public static NavaidPickerForm Create() {
        return new NavaidPickerForm(null);
    }
    protected NavaidPickerForm(lorriRo.IForm a) : base(a, true) {
        BuildLayout();
    }
    private void BuildLayout() {
        int y, x;
        BitmapFont headingFont, scaledHeadingFont, bodyFont, scaledBodyFont;
        int textWidth, i;
        String body;
        Size bodySize;
        String heading;
        Size headingSize;
        BeginLayout();
        Title = StringTable.Lookup(149132);
        ShowTitleBar();
        y = TitleBar.HeaderBottom + 5;
        int margin = 10;
        x = margin;
        BitmapFont boldFont = FontScaling.Font14Bold;
        headingFont = boldFont;
        scaledHeadingFont = FontScaling.ScaleFont(headingFont);
        bodyFont = FontScaling.Font14Regular;
        scaledBodyFont = FontScaling.ScaleFont(bodyFont);
        // The panel spans the width minus a 10-pixel margin on each side and stops 10 pixels above
        // the form's bottom; y then restarts at 10 for placing controls inside it.
        ContentPanel = new ContentPanel2((lorriRo.IForm)this, x, y, lorriRo.Constants.Width - 2 * x, Height - y - 10);
        y = 10;
        textWidth = ContentPanel.Width - 20;
        // Starting at -1 makes the first pass skip the heading, so Paragraphs[0] shows alone; each
        // later pass takes a heading at an odd index and its body at the next index. With 11
        // entries: 0, then (1,2) through (9,10), and i reaches 11 and stops. An even count would
        // read past the end.
        i = -1;
        for (; ; )
        {
            if (i >= 0)
            {
                heading = Paragraphs[i];
                // Height is measured with the scaled font, while the label is given the unscaled
                // one.
                headingSize = scaledHeadingFont.MeasureWrapped(heading, textWidth);
                y = ContentPanel.AddControl(new LabelLayer(heading, new System.Drawing.Rectangle(x, y, textWidth, headingSize.Height + 5), 0, headingFont, null, (lorriRo.iColor)lorriRo.iColors.Orange_Dark)).Bottom;
            }

            i++;
            body = Paragraphs[i];
            bodySize = scaledBodyFont.MeasureWrapped(body, textWidth);
            // The body gets 20 extra pixels of height, then a 20-pixel gap before the next heading
            // or the button.
            y = ContentPanel.AddControl(new LabelLayer(body, new System.Drawing.Rectangle(x, y, textWidth, 20 + bodySize.Height), 0, bodyFont, null, null)).Bottom + 20;
            i++;
            if (i >= Paragraphs.Length)
            {
                break;
            }
        }

        (ContentPanel.AddControl(new PushButton(StringTable.Lookup(59037), 10, y, 160)) as PushButton).Clicked += new System.Action<ControlBase, System.Drawing.Point>(OnCloseClicked);
        base.EndLayout();
    }
    private void OnCloseClicked(ControlBase sender, System.Drawing.Point location) {
        Close();
    }
    private static lorriRo.iColor HighlightColor = new lorriRo.iColor(lorriRo.iColors.Orange_Dark, lorriRo.iColors.Orange_Dark);
    /// <summary>
    /// Even indices from 2 on are bodies, odd indices are headings.
    /// </summary>
    private static string[] Paragraphs = new string[]{StringTable.Lookup(149232), StringTable.Lookup(147469), StringTable.Lookup(147573), StringTable.Lookup(150845), StringTable.Lookup(150814), StringTable.Lookup(150205), StringTable.Lookup(150243), StringTable.Lookup(160954), StringTable.Lookup(160916), StringTable.Lookup(161677), StringTable.Lookup(161761)};
}
