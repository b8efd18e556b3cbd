using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace SydeFen.Tests
{
    /// <summary>
    /// Starts FormMain as Program.Main does (created, shown, its message loop run), with the user's
    /// settings folder and the working folder in a fresh temporary folder, and modal notices closed.
    /// </summary>
    internal static class FormMainHost
    {
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "sydefen-tests-" + Guid.NewGuid().ToString("N"));

        static FormMainHost()
        {
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "share"));
            Environment.CurrentDirectory = Home;
            // The project folder setting points at a folder of this machine (the default is a Windows path).
            string project = Path.Combine(Home, "project");
            string config = Path.Combine(Home, "share", "SydeFen", "config");
            Directory.CreateDirectory(project);
            Directory.CreateDirectory(config);
            File.WriteAllText(Path.Combine(config, "DataFolder.XML"), "<DataFolder><Path>" + project + "</Path></DataFolder>");
            File.WriteAllText(Path.Combine(config, "Project.xml"),
                "<DataFolder><Path>" + project + "</Path><Retention Enabled=\"false\" Days=\"5\" />" +
                "<Projects SelectedIndex=\"0\" AppliedProjectName=\"Default Project\"><Project Name=\"Default Project\" Folder=\"" + project + "\" Description=\"\" /></Projects></DataFolder>");
        }

        public static void Init() { }

        private static readonly System.Collections.Concurrent.BlockingCollection<Action> _uiWork = new System.Collections.Concurrent.BlockingCollection<Action>();
        private static Thread _uiThread;

        /// <summary>Runs the action on the one thread that owns every FormMain, as the program has one UI thread.</summary>
        public static void OnUi(Action action)
        {
            lock (_uiWork)
            {
                if (_uiThread == null)
                {
                    _uiThread = new Thread(() => { foreach (var a in _uiWork.GetConsumingEnumerable()) a(); }) { IsBackground = true };
                    _uiThread.SetApartmentState(ApartmentState.STA);
                    _uiThread.Start();
                }
            }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                _uiWork.Add(() => { try { action(); } catch (Exception e) { error = e; } finally { done.Set(); } });
                done.Wait();
            }
            if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>Shows a new FormMain, runs the action on it with the UI loop pumping, then closes it.</summary>
        public static System.Collections.Generic.List<string> Run(Action<FormMain> action)
        {
            System.Collections.Generic.List<string> texts = null;
            OnUi(() =>
            {
                FormMain form = null;
                texts = UiHelpers.DismissingDialogs(() =>
                {
                    form = new FormMain();
                    form.Show();
                    Pump(3000);
                    action?.Invoke(form);
                    form.Close();
                    Pump(300);
                });
                if (!form.IsDisposed) form.Dispose();
            });
            return texts;
        }

        public static void Pump(int ms)
        {
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(10); }
        }

        public static T Get<T>(object o, string name) => LibraryTests.Field<T>(o, name);

        public static object Call(object o, string name, params object[] args)
        {
            var m = o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            return m.Invoke(m.IsStatic ? null : o, args);
        }
    }
}
