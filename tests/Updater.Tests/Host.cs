using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Updater.Tests
{
    /// <summary>
    /// A job run in the updater's own process, started by the README's start command
    /// (stubs/updateserver/start-updater.sh) on a device folder of the test's own: the build in the card's navi
    /// folder, run there on the runtime copy beside it, the update-server stand-in serving the test's folder.
    /// The job (a static method of the test class) runs in place of updater.exe's Main, from the step the
    /// program would reach, and reads what the program reads: the card it finds, the addresses in
    /// WebUpdateConstants.txt beside it.
    /// </summary>
    public static class Job
    {
        public static void Run(Action job)
        {
            string root = Path.Combine(Path.GetTempPath(), "updater-test-" + Guid.NewGuid().ToString("N"));
            string stubs = Environment.GetEnvironmentVariable("UPDATER_TEST_STUBS"); // set by the run settings the build writes
            var psi = new ProcessStartInfo("sh", "\"" + Path.Combine(stubs, "updateserver/start-updater.sh") + "\" \"" +
                typeof(Job).Assembly.Location + "\" " + job.Method.DeclaringType.FullName + " " + job.Method.Name)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            psi.EnvironmentVariables["UPDATER_DEVICE"] = root + "/device";
            psi.EnvironmentVariables["UPDATER_FILES"] = root + "/server/";
            Directory.CreateDirectory(root + "/server");
            try
            {
                using (var run = System.Diagnostics.Process.Start(psi))
                {
                    var output = run.StandardOutput.ReadToEndAsync();
                    var errors = run.StandardError.ReadToEndAsync();
                    bool ended = run.WaitForExit(300000);
                    if (!ended)
                        run.Kill();
                    Assert.True(ended && run.ExitCode == 0, job.Method.Name + " failed:\n" + output.Result + errors.Result);
                }
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        /// <summary>The updater's process: runs the job named by the arguments.</summary>
        [STAThread]
        public static int Main(string[] args)
        {
            try
            {
                Private.Call(typeof(Job).Assembly.GetType(args[0]), args[1]);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                Environment.Exit(1);
            }
            Environment.Exit(0);
            return 0;
        }
    }

    /// <summary>
    /// The test's device, from inside the updater's process: the card the program found, and the folder the
    /// update-server stand-in serves.
    /// </summary>
    public static class Device
    {
        public static string Card { get { return global::Constants.SDCard; } }
        public static readonly string Server = Environment.GetEnvironmentVariable("UPDATER_FILES");

        public static string Write(string folder, string relativePath, string text)
        {
            string path = Path.Combine(folder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }
    }

    /// <summary>Reaches the updater's private steps, the way the code past the licence check calls them.</summary>
    public static class Private
    {
        public static object Call(object target, string method, params object[] args)
        {
            var type = target as Type ?? target.GetType();
            var m = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .First(x => x.Name == method && x.GetParameters().Length == args.Length);
            try { return m.Invoke(target is Type ? null : target, args); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }

        public static void Set(object target, string field, object value)
        {
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }

        public static T Get<T>(object target, string field)
        {
            return (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
        }

        public static void Click(Form form, string button)
        {
            form.BeginInvoke(new Action(() => Get<Button>(form, button).PerformClick()));
        }
    }

    /// <summary>
    /// Plays the user: each window that opens while it runs is handed to the handler once, from the
    /// window's own message loop. Message boxes not handled are answered with their first button and
    /// their text recorded.
    /// </summary>
    public sealed class User : IDisposable
    {
        public readonly List<string> Messages = new List<string>();
        private readonly Timer _timer = new Timer { Interval = 100 };
        private readonly HashSet<Form> _seen = new HashSet<Form>();

        public User(Func<Form, bool> handler = null)
        {
            _timer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (!f.Visible || !_seen.Add(f))
                        continue;
                    if (handler != null && handler(f))
                        continue;
                    if (f is MyMessageBox)
                    {
                        Messages.Add(f.Text + ": " + Private.Get<Label>(f, "Label1").Text);
                        var answer = Private.Get<Button>(f, "Button1").DialogResult;
                        f.BeginInvoke(new Action(() => f.DialogResult = answer));
                    }
                }
            };
            _timer.Start();
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
