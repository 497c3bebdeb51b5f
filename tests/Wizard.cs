using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using QFUtil;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QFUtil.Tests
{
    /// <summary>
    /// Runs the program's own Main on a UI thread and drives its main window as a user would.
    /// </summary>
    sealed class Wizard : IDisposable
    {
        // Mono's forms post their async completions to the thread that first made a form, so all
        // the program's runs share one UI thread, as the program itself has.
        private static readonly BlockingCollection<Action> UiWork = new BlockingCollection<Action>();
        private static readonly Thread UiThread = new Thread(() => { foreach (Action work in UiWork.GetConsumingEnumerable()) work(); });
        private readonly ManualResetEventSlim _ended = new ManualResetEventSlim();
        public Form Main { get; private set; }

        static Wizard()
        {
            UiThread.IsBackground = true;
            UiThread.SetApartmentState(ApartmentState.STA);
            UiThread.Start();
        }

        public static T OnUiThread<T>(Func<T> f)
        {
            var done = new TaskCompletionSource<T>();
            UiWork.Add(() =>
            {
                try { done.SetResult(f()); }
                catch (Exception ex) { done.SetException(ex); }
            });
            return done.Task.GetAwaiter().GetResult();
        }

        public Wizard()
        {
            var shown = new ManualResetEventSlim();
            Form earlier = QFUtilMain.Instance.MainForm;
            EventHandler idle = null;
            // Once the new main window is up and its message loop idle, the test may drive it.
            idle = (sender, e) =>
            {
                if (QFUtilMain.Instance.MainForm != earlier && QFUtilMain.Instance.MainForm.Visible)
                {
                    Application.Idle -= idle;
                    Main = QFUtilMain.Instance.MainForm;
                    shown.Set();
                }
            };
            UiWork.Add(() =>
            {
                Application.Idle += idle;
                try { typeof(QFUtilMain).Assembly.EntryPoint.Invoke(null, null); }
                finally { _ended.Set(); }
            });
            Assert.True(shown.Wait(20000), "the main window did not open");
        }

        /// <summary>
        /// Runs f on the UI thread, as the window's own events do.
        /// </summary>
        public T On<T>(Func<T> f)
        {
            if (Thread.CurrentThread == UiThread)
            {
                return f();
            }
            IAsyncResult result = Main.BeginInvoke(f);
            Assert.True(result.AsyncWaitHandle.WaitOne(60000), "the UI thread is stuck");
            return (T)Main.EndInvoke(result);
        }

        public Control Find(string name) => On(() => Main.Controls.Find(name, true).First());

        public string Page => On(() => QFUtilMain.Instance.Current.Name);

        public string Title => On(() => Find("lblTitle").Text);

        public bool NextEnabled => On(() => Find("btnNext").Enabled);

        public void Click(string button) => On(() => { ((Button)Find(button)).PerformClick(); return 0; });

        /// <summary>
        /// Next with the Next button, once the page has enabled it.
        /// </summary>
        public void Next()
        {
            Until(() => NextEnabled, 30);
            Click("btnNext");
        }

        /// <summary>
        /// True when Main has returned, i.e. the program has ended.
        /// </summary>
        public bool Ended(int seconds) => _ended.Wait(seconds * 1000);

        public static void Until(Func<bool> condition, int seconds)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out");
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// The device list the WMI stand-in reads: one line a device, Name, Caption and PNPDeviceID.
        /// </summary>
        public static void Devices(params string[] lines) =>
            File.WriteAllLines("Win32_PnPEntity.txt", new[] { "Name\tCaption\tPNPDeviceID" }.Concat(lines));

        /// <summary>
        /// What action prints to the console.
        /// </summary>
        public static string Printed(Action action)
        {
            var console = Console.Out;
            var text = new StringWriter();
            Console.SetOut(text);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return text.ToString();
        }

        public static string UsbSerial(string port) =>
            $"USB Serial Device ({port})\tUSB Serial Device ({port})\tUSB\\VID_0403&PID_6001\\{port}";

        public void Dispose()
        {
            if (!_ended.IsSet)
            {
                On(() => { Main.Close(); return 0; });
                _ended.Wait(30000);
            }
        }
    }
}
