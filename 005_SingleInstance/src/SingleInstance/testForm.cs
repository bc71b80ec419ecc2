/*
 * Minimal test window; its single button closes the form when clicked.
 */
using System;

namespace SingleInstance
{
	public partial class testForm : System.Windows.Forms.Form
	{
		public testForm()
		{
			InitializeComponent( );
		}

		private void button1_Click(object sender, EventArgs e)
		{
			this.Close( );
		}
	}

}
