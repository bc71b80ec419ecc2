// Stand-in for an app that navi.exe starts from the device folder: lorriRoStreets.exe (another
// product), and esectional.exe and updater.exe until those run here. It records its start as a
// line "<exe name> <process id> <arguments>" in started.log in the current folder (the device's
// root) and shows a window titled "<exe name> stand-in" until it is closed.
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

class StandIn
{
	static void Main(string[] args)
	{
		string path = Assembly.GetEntryAssembly().Location;
		string name = path.Substring(path.LastIndexOfAny(new char[] { '/', '\\' }) + 1);
		File.AppendAllText("started.log", name + " " + System.Diagnostics.Process.GetCurrentProcess().Id + " " + String.Join(" ", args) + "\n");
		Form form = new Form();
		form.Text = name + " stand-in";
		form.ClientSize = new Size(400, 120);
		Label label = new Label();
		label.Text = name + " stand-in: started by the launcher.";
		label.Dock = DockStyle.Fill;
		form.Controls.Add(label);
		Application.Run(form);
	}
}
