using System;
using System.Drawing;
using lorriRo;

internal class NavaidPickerForm : FormBase {
    public static NavaidPickerForm Create() {
        return new NavaidPickerForm(null);
    }
    protected NavaidPickerForm(lorriRo.IForm a) : base(a, true) {
        BuildLayout();
    }
    private void BuildLayout() {
        int a, b;
        BitmapFont c, d, e, f;
        int g, i;
        String m;
        Size n;
        String o;
        Size p;
        BeginLayout();
        Title = StringTable.Lookup(149132);
        BuildHeader();
        a = LayoutMetrics.HeaderBottom + 5;
        int v = 10;
        b = v;
        BitmapFont u = FontScaling.Font14Bold;
        c = u;
        d = FontScaling.ScaleFont(c);
        e = FontScaling.Font14Regular;
        f = FontScaling.ScaleFont(e);
        ContentPanel = new ContentPanel2((lorriRo.IForm)this, b, a, lorriRo.Constants.Width - 2 * b, Height - a - 10);
        // The y position restarts at 10 because controls are now placed inside the panel.
        a = 10;
        // Text width leaves a 10-pixel margin on each side of the panel.
        g = ContentPanel.Width - 20;
        i = -1;
        // Paragraphs[0] is the opening paragraph with no heading; after it, entries alternate
        // heading then paragraph. The length must stay odd (now 11: 1 + 5 pairs), or reading the
        // body after the last heading runs past the end.
        for (; ; )
        {
            if (i >= 0)
            {
                o = Paragraphs[i];
                // Height is measured with the scaled bold font but the label draws with the
                // unscaled one, plus 5 pixels of slack.
                p = d.MeasureWrapped(o, g);
                a = ContentPanel.AddControl(new LabelLayer(o, new System.Drawing.Rectangle(b, a, g, p.Height + 5), 0, c, (ThemeBrush)null, (lorriRo.iColor)lorriRo.iColors.Orange_Dark)).Bottom;
            }

            i++;
            m = Paragraphs[i];
            n = f.MeasureWrapped(m, g);
            // Body labels get 20 extra pixels of height, then a further 20-pixel gap before the
            // next heading.
            a = ContentPanel.AddControl(new LabelLayer(m, new System.Drawing.Rectangle(b, a, g, 20 + n.Height), 0, e, (ThemeBrush)null, (lorriRo.iColor)null)).Bottom + 20;
            i++;
            if (i >= Paragraphs.Length)
            {
                break;
            }
        }

        (ContentPanel.AddControl(new PushButton(StringTable.Lookup(59037), 10, a, 160)) as PushButton).Clicked += new System.Action<ControlBase, System.Drawing.Point>(OnCloseClicked);
        base.EndLayout();
    }
    private void OnCloseClicked(ControlBase sender, System.Drawing.Point location) {
        Close();
    }
    private static lorriRo.iColor HighlightColor = new lorriRo.iColor(lorriRo.iColors.Orange_Dark, lorriRo.iColors.Orange_Dark);
    private static string[] Paragraphs = new string[]{StringTable.Lookup(149232), StringTable.Lookup(147469), StringTable.Lookup(147573), StringTable.Lookup(150845), StringTable.Lookup(150814), StringTable.Lookup(150205), StringTable.Lookup(150243), StringTable.Lookup(160954), StringTable.Lookup(160916), StringTable.Lookup(161677), StringTable.Lookup(161761)};
}
