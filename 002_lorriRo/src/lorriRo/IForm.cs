using System;
using System.Drawing;

namespace lorriRo
{
	/// <summary>
	/// A window: the owner or parent of forms and message boxes. FormBase implements it.
	/// </summary>
	public interface IForm : IDisposable
	{
		void Show();
		void Close();
		bool Visible { get; set; }
		int Left { get; set; }
		int Top { get; set; }
		int Width { get; set; }
		int Height { get; set; }
		Size Size { get; set; }
		Point Position { get; set; }
		Rectangle ContentBounds { get; }
		IForm Owner { get; set; }
		bool TopMost { get; set; }
		bool InvokeRequired { get; }
		object Invoke(string reason, Delegate method);
		void CenterChildForm(IForm child);
		void CenterAndMaximizeChildForm(IForm child);
	}
}

namespace lorriRo
{
	internal static class IFormExtensions
	{
		/// <summary>Shows the form owned by the given window.</summary>
		public static void Show(this IForm form, IForm owner)
		{
			form.Owner = owner;
			form.Show();
		}
	}
}
