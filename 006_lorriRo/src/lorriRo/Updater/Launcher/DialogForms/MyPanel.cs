/*
 * Panel whose background painting is overridden with an empty handler, so nothing is drawn there.
 */
using System.Windows.Forms;

namespace lorriRo.Updater.Launcher.DialogForms
{
    public class MyPanel : Panel
    {
        protected override void OnPaintBackground(System.Windows.Forms.PaintEventArgs e)
        {
        }
    }
}
