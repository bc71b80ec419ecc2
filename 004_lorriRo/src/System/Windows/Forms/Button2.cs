/*
 * Declares Button2, a Windows Forms Button subclass that adds no members.
 */
namespace System.Windows.Forms
{
    public class Button2 : Button
    {
    }
}
