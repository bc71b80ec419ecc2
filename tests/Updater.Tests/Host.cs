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
    /// The test's device: a fresh SD card folder that Constants points at, and the update server stand-in
    /// (stubs/updateserver) serving a folder of its own. Paths inside the updater keep their backslashes;
    /// stubs/hostfs, preloaded into the test host, maps them.
    /// </summary>
    public sealed class Device : IDisposable
    {
        public readonly string Card;
        public readonly string Server;
        private System.Diagnostics.Process _server;

        public Device()
        {
            string root = Path.Combine(Path.GetTempPath(), "updater-test-" + Guid.NewGuid().ToString("N"));
            Card = root + "/card/";
            Server = root + "/server/";
            Directory.CreateDirectory(Card + "temp");
            Directory.CreateDirectory(Card + "user");
            Directory.CreateDirectory(Server);
            global::Constants.SDCard = Card;
            global::Constants.TempDir = Card + "temp/";
            global::Constants.UserDir = Card + "user/";
        }

        public static string Write(string folder, string relativePath, string text)
        {
            string path = Path.Combine(folder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>Starts stubs/updateserver on a free port and points UpdaterConstants at it.</summary>
        public void StartServer()
        {
            string stubs = Environment.GetEnvironmentVariable("UPDATER_TEST_STUBS"); // set by the run settings the build writes
            var psi = new ProcessStartInfo("python3", "\"" + Path.Combine(stubs, "updateserver/updateserver.py") + "\" --port 0 --root \"" + Server + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            psi.EnvironmentVariables.Remove("LD_PRELOAD");
            _server = System.Diagnostics.Process.Start(psi);
            string line = _server.StandardOutput.ReadLine();
            string url = "http://127.0.0.1:" + line.Substring(line.LastIndexOf(':') + 1);
            UpdaterConstants.LicenseFileRequestUrl = url + "/license?serial=[serial]";
            UpdaterConstants.ServerManifestRequestUrl = url + "/manifest";
            UpdaterConstants.DownloadUrl = url + "/download?group=[groupname]&dir=[componentdir]&file=[filename]";
        }

        public void Dispose()
        {
            if (_server != null && !_server.HasExited)
                _server.Kill();
            Directory.Delete(Path.GetDirectoryName(Card.TrimEnd('/')), true);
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
            catch (TargetInvocationException e) { throw e.InnerException; }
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
