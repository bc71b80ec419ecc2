// MyMessageBoxButtons and PopupLocation: the copy in navi.exe (005 MyMessageBox.cs) is used, with navi.exe's MyMessageBox.
namespace lorriRo.Updater.Launcher.DialogForms
{
    /// <summary>
    /// A list row with its check state; Required marks rows the user cannot turn off.
    /// </summary>
    public class MyListItem
    {
        public string Text;
        public string Meta1;
        public string Meta2;

        public object Tag;
        public bool Value;
        public bool Required;
        public MyListItem(string text, string meta1, string meta2, object tag, bool value, bool required)
        {
            Text = text;
            Meta1 = meta1;
            Meta2 = meta2;
            Tag = tag;
            Value = value;
            Required = required;
        }
    }
}
