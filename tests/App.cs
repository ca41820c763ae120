/*
 * A test harness that runs the program's main form, one instance at a time, on a single STA thread
 * fed by a static queue. Each instance gets its own temp folder for config and spool. The
 * constructor points the XDG and spool variables at that folder, writes config.json with a free
 * port, queues a message loop for a new MainForm, and blocks until /status answers ready. Tests
 * then drive it over HTTP with Call and through the tray menu with Click, WaitForm and Press,
 * which marshal onto the UI thread. Dispose quits through "Salir" if the form is still open, then
 * deletes the folder.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PDVPrinterWebView2.Tests
{
    // Starts MainForm as Program does (Application.Run on an STA thread), with the user's
    // folders and the WebView2 spool under a temp folder of its own and a config.json written first.
    // All of them run on one UI thread, one after another: Mono posts every await's continuation
    // to the thread that made the first WinForms synchronization context.
    internal sealed class App : IDisposable
    {
        /// <summary>
        /// Each App adds one action that creates a form and blocks in Application.Run until it
        /// closes, so a second App's form only starts after the first one's loop has ended.
        /// </summary>
        private static readonly BlockingCollection<Action> runs = new BlockingCollection<Action>();

        static App()
        {
            // A background thread, so the test process can exit while this loop waits on the empty
            // queue.
            var ui = new Thread(() => { foreach (var run in runs.GetConsumingEnumerable()) run(); }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }

        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, so each App has its own folder.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "pdv-test-" + Guid.NewGuid().ToString("N"));
        public readonly string AppData;
        public readonly string Spool;
        public readonly int    Port = FreePort();
        public MainForm Form;
        private readonly ManualResetEventSlim ended = new ManualResetEventSlim();

        public App(string config = "")
        {
            // Mono resolves ApplicationData from XDG_CONFIG_HOME, so these variables must be set
            // before the lookup below for AppData to fall under Dir.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dir);
            Environment.SetEnvironmentVariable("WEBVIEW2_SPOOL", Spool = Path.Combine(Dir, "spool"));
            AppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ControlVentas", "WV2Printer");
            Directory.CreateDirectory(AppData);
            // The config argument is spliced inside the object, so it must start with a comma:
            // ",\"MarginMm\":4.5" gives {"Port":…,"RenderDelayMs":300,"MarginMm":4.5}.
            File.WriteAllText(Path.Combine(AppData, "config.json"), "{\"Port\":" + Port + ",\"RenderDelayMs\":300" + config + "}");

            var created = new ManualResetEventSlim();
            runs.Add(() =>
            {
                Form = new MainForm();
                // This is signalled before Application.Run, so the constructor does not wait for
                // the loop itself, only for the form to exist.
                created.Set();
                Application.Run(Form);
                ended.Set();
            });
            if (!created.Wait(10000))
                throw new TimeoutException("the UI thread still runs an earlier MainForm");
            // Until treats refused connections as "not yet", which covers the gap before the
            // listener starts.
            Until(() => Call("GET", "/status", port: Port).Body.Contains("\"ready\":true"));
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose a free port; stopping the listener releases it for the app
            // to bind.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static void Until(Func<bool> done)
        {
            for (int i = 0; i < 100; i++)
            {
                // Only WebException is retried; any other exception ends the wait at once. 100
                // tries of 100 ms give about ten seconds.
                try { if (done()) return; } catch (WebException) { }
                Thread.Sleep(100);
            }
            throw new TimeoutException();
        }

        public static (int Status, string Body, WebHeaderCollection Headers) Call(string method, string path, string body = null, int port = 0)
        {
            var req = (HttpWebRequest)WebRequest.Create("http://localhost:" + port + path);
            req.Method = method;
            if (body != null)
            {
                var bytes = Encoding.UTF8.GetBytes(body);
                req.ContentType = "application/json";
                using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            }
            HttpWebResponse res;
            try { res = (HttpWebResponse)req.GetResponse(); }
            catch (WebException ex) when (ex.Response != null) { res = (HttpWebResponse)ex.Response; }
            using (res)
            using (var reader = new StreamReader(res.GetResponseStream()))
                return ((int)res.StatusCode, reader.ReadToEnd(), res.Headers);
        }

        public (int Status, string Body, WebHeaderCollection Headers) Call(string method, string path, string body = null)
        {
            return Call(method, path, body, Port);
        }

        public T OnUi<T>(Func<T> f)
        {
            // Invoke runs f on the UI thread and blocks until it returns; its object result is
            // cast back.
            return (T)Form.Invoke(f);
        }

        // A click on the tray menu's item, as the user makes it: on the UI thread, without waiting for it.
        // Its handler has returned, and any box it opened is closed, when the result completes.
        public IAsyncResult Click(string item)
        {
            // The menu is a private field of MainForm, so it is read by reflection.
            var menu = (ContextMenuStrip)typeof(MainForm)
                .GetField("trayMenu", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
            // BeginInvoke returns at once, so a modal box opened by the handler does not block the
            // test. First throws if no item has that text.
            return Form.BeginInvoke(new Action(() => menu.Items.Cast<ToolStripItem>().First(i => i.Text == item).PerformClick()));
        }

        public static bool Returned(IAsyncResult click)
        {
            // This gives false if the handler has not finished within ten seconds.
            return click.AsyncWaitHandle.WaitOne(10000);
        }

        public Form WaitForm(string title)
        {
            Form found = null;
            // OpenForms is read on the UI thread, and a form is matched by its exact title.
            Until(() => (found = OnUi(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title))) != null);
            return found;
        }

        public void Press(Form dialog, string button = null)
        {
            // With no button text, the first button in the dialog's controls is pressed.
            Form.BeginInvoke(new Action(() =>
                dialog.Controls.OfType<Button>().First(b => button == null || b.Text == button).PerformClick()));
        }

        public bool Ended()
        {
            return ended.Wait(10000);
        }

        public void Dispose()
        {
            // ended is only set after Application.Run returns, so a test that already closed the
            // program skips this.
            if (!ended.IsSet)
            {
                Click("Salir");
                Ended();
            }
            // Only IOException is ignored; if a file is still held, the folder stays behind.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
