// Stand-in for the WebView2 browser control (Microsoft.Web.WebView2), which needs Windows and
// the Edge runtime. It renders nothing: it loads the page's text and "prints" each job as a
// text file into the folder named by WEBVIEW2_SPOOL (the temp folder's webview2-spool when unset).
// Only the members that MainForm calls are here.
using System;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PrintStatus
    {
        Succeeded,
        PrinterUnavailable,
        OtherError
    }

    public class CoreWebView2EnvironmentOptions
    {
    }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            // All three arguments are ignored here, whereas WebView2 uses them to choose the
            // runtime folder, the user data folder and the browser options.
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2PrintSettings CreatePrintSettings()
        {
            // Every field of these settings starts at zero, false or null here; WebView2 starts
            // from its own defaults instead, such as a letter-size page, a scale of 1.0 and one
            // copy.
            return new CoreWebView2PrintSettings();
        }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// These three flags default to false in this stub, while in WebView2 each of them defaults
        /// to true.
        /// </summary>
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled            { get; set; }
        public bool IsStatusBarEnabled            { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess)
        {
            IsSuccess = isSuccess;
        }

        public bool IsSuccess { get; }
    }

    public class CoreWebView2PrintSettings
    {
        public bool   ShouldPrintBackgrounds { get; set; }
        public double PageWidth              { get; set; }
        public double PageHeight             { get; set; }
        public double MarginTop              { get; set; }
        public double MarginBottom           { get; set; }
        public double MarginLeft             { get; set; }
        public double MarginRight            { get; set; }
        public double ScaleFactor            { get; set; }
        public int    Copies                 { get; set; }
        public string PrinterName            { get; set; }
    }

    public class CoreWebView2
    {
        private string document = "";

        internal CoreWebView2(CoreWebView2Environment environment)
        {
            Environment = environment;
        }

        public CoreWebView2Settings    Settings    { get; } = new CoreWebView2Settings();
        public CoreWebView2Environment Environment { get; }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public void Navigate(string uri)
        {
            Load(() =>
            {
                using (var client = new WebClient { Encoding = Encoding.UTF8 })
                    return client.DownloadString(uri);
            });
        }

        public void NavigateToString(string htmlContent)
        {
            Load(() => htmlContent);
        }

        // Like the browser, the event comes after the call returns, on the caller's thread.
        private async void Load(Func<string> read)
        {
            bool ok = true;
            try
            {
                document = await Task.Run(read);
            }
            catch (Exception)
            {
                ok = false;
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok));
        }

        /// <summary>
        /// Unlike WebView2, nothing is rendered or sent to a printer: the settings become a text
        /// header, and the loaded page's raw text follows it in a file.
        /// </summary>
        public Task<CoreWebView2PrintStatus> PrintAsync(CoreWebView2PrintSettings printSettings)
        {
            string text = document;
            return Task.Run(() =>
            {
                string printer = printSettings.PrinterName;
                if (!string.IsNullOrEmpty(printer)
                    && !PrinterSettings.InstalledPrinters.Cast<string>().Contains(printer))
                    return CoreWebView2PrintStatus.PrinterUnavailable;
                if (string.IsNullOrEmpty(printer))
                    printer = new PrinterSettings().PrinterName;

                string folder = System.Environment.GetEnvironmentVariable("WEBVIEW2_SPOOL");
                if (string.IsNullOrEmpty(folder))
                    folder = Path.Combine(Path.GetTempPath(), "webview2-spool");
                Directory.CreateDirectory(folder);

                var job = string.Format(CultureInfo.InvariantCulture,
                    "printer: {0}\npage: {1} x {2} in\nmargins (top bottom left right): {3} {4} {5} {6} in\n" +
                    "backgrounds: {7}\nscale: {8}\ncopies: {9}\n\n{10}",
                    printer, printSettings.PageWidth, printSettings.PageHeight,
                    printSettings.MarginTop, printSettings.MarginBottom, printSettings.MarginLeft, printSettings.MarginRight,
                    printSettings.ShouldPrintBackgrounds, printSettings.ScaleFactor, printSettings.Copies, text);
                File.WriteAllText(Path.Combine(folder, "job-" + DateTime.Now.Ticks + ".txt"), job);
                return CoreWebView2PrintStatus.Succeeded;
            });
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        // The browser lives in the control's window, so it starts once the handle exists.
        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (!IsHandleCreated)
            {
                var created = new TaskCompletionSource<bool>();
                HandleCreated += (s, e) => created.TrySetResult(true);
                await created.Task;
            }
            if (CoreWebView2 == null)
                CoreWebView2 = new CoreWebView2(environment ?? await CoreWebView2Environment.CreateAsync());
        }
    }
}
