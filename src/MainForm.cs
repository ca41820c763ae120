/*
 * Runs a hidden tray application that takes print jobs over a local HTTP server and prints them
 * through an off-screen WebView2 control. Requests arrive on thread-pool threads through
 * ListenLoop and HandleRequest. HandlePrint validates the JSON body and then posts the job to the
 * UI thread, where a one-slot semaphore lets DoPrint load and print one page at a time while the
 * request thread waits for the result. The shared ServiceConfig is read from a JSON file at
 * startup, edited in place through ConfigDialog, saved, and applied by restarting the listener.
 * The webViewReady flag tells request threads whether WebView2 has finished initializing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PDVPrinterWebView2
{
    public class MainForm : Form
    {
        private WebView2 webView;
        private NotifyIcon trayIcon;
        private ContextMenuStrip trayMenu;
        private HttpListener httpListener;
        private ServiceConfig config;
        /// <summary>
        /// Set only after WebView2 has finished initializing; /status reports it and /print answers
        /// 503 while it is false.
        /// </summary>
        private bool webViewReady = false;
        private readonly string configPath;
        private readonly string logPath;
        /// <summary>
        /// Initial and maximum count of 1, so only one job uses the single WebView at a time; a
        /// second navigation would otherwise replace the page that is still being printed.
        /// </summary>
        private readonly SemaphoreSlim printQueue = new SemaphoreSlim(1, 1);

        public MainForm()
        {
            // Config and log live in roaming AppData; the folder is created up front so later
            // reads and writes find it.
            string appData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ControlVentas", "WV2Printer");
            Directory.CreateDirectory(appData);
            configPath = Path.Combine(appData, "config.json");
            logPath = Path.Combine(appData, "printer.log");

            // The form only hosts the WebView2: zero opacity, 1x1 size, minimized and kept out of
            // the taskbar, leaving the tray icon as the only visible UI.
            Text = "PDV Printer WebView2";
            ShowInTaskbar = false;
            WindowState = FormWindowState.Minimized;
            FormBorderStyle = FormBorderStyle.None;
            Size = new System.Drawing.Size(1, 1);
            Opacity = 0;

            // Config must load first because the tray tooltip and the listener read the port and
            // printer from it. InitWebView is async void and returns at its first await, so the
            // HTTP server starts before WebView2 is ready.
            LoadConfig();
            InitTrayIcon();
            InitWebView();
            StartHttpListener();
        }

        // ── Config ────────────────────────────────────────────────────────────
        private void LoadConfig()
        {
            // Starts from defaults and overrides only keys that are present and non-null, so a
            // partial file keeps the defaults for the rest. Values are assigned one by one, so if
            // a conversion throws midway, keys applied before it stay and the rest keep their
            // defaults.
            config = new ServiceConfig();
            if (!File.Exists(configPath)) return;
            try
            {
                var ser = new JavaScriptSerializer();
                var dict = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(configPath));
                if (dict == null) return;
                if (dict.ContainsKey("Port") && dict["Port"] != null)
                    config.Port = Convert.ToInt32(dict["Port"]);
                if (dict.ContainsKey("DefaultPrinter"))
                    config.DefaultPrinter = dict["DefaultPrinter"]?.ToString() ?? "";
                if (dict.ContainsKey("DefaultPaperWidthMm") && dict["DefaultPaperWidthMm"] != null)
                    config.DefaultPaperWidthMm = Convert.ToInt32(dict["DefaultPaperWidthMm"]);
                if (dict.ContainsKey("RenderDelayMs") && dict["RenderDelayMs"] != null)
                    config.RenderDelayMs = Convert.ToInt32(dict["RenderDelayMs"]);
                if (dict.ContainsKey("MarginMm") && dict["MarginMm"] != null)
                    config.MarginMm = Convert.ToDouble(dict["MarginMm"]);
            }
            catch { }
        }

        private void SaveConfig()
        {
            try
            {
                var ser = new JavaScriptSerializer();
                // Serializes every public property of ServiceConfig under its own name, which
                // matches the keys LoadConfig reads. Write errors are ignored, so the in-memory
                // settings still apply for this run.
                File.WriteAllText(configPath, ser.Serialize(config));
            }
            catch { }
        }

        // ── Tray icon ─────────────────────────────────────────────────────────
        private void InitTrayIcon()
        {
            trayMenu = new ContextMenuStrip();
            trayMenu.Items.Add("Configurar", null, OnConfigClick);
            trayMenu.Items.Add("Impresoras", null, OnPrintersClick);
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add("Ver log", null, OnLogClick);
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add("Salir", null, OnExitClick);

            // Falls back to the stock Information icon when icono.ico is missing beside the
            // executable or fails to load.
            var icon = System.Drawing.SystemIcons.Information;
            try
            {
                var iconPath = Path.Combine(
                    Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),
                    "icono.ico");
                if (File.Exists(iconPath))
                    icon = new System.Drawing.Icon(iconPath);
            }
            catch { }

            Icon = icon;
            trayIcon = new NotifyIcon
            {
                Icon = icon,
                Text = BuildTrayTooltip(),
                ContextMenuStrip = trayMenu,
                Visible = true
            };
            // Double-clicking the tray icon opens the same settings dialog as the menu entry.
            trayIcon.DoubleClick += OnConfigClick;
        }

        private string BuildTrayTooltip()
        {
            var printer = string.IsNullOrEmpty(config.DefaultPrinter) ? "default" : config.DefaultPrinter;
            var raw = string.Format("PDV Printer :{0} | {1}", config.Port, printer);
            // Keeps the text within NotifyIcon's 63-character limit. For example, port 6677 with
            // no printer gives "PDV Printer :6677 | default" (27 characters), while a long printer
            // name is cut at 63.
            return raw.Length > 63 ? raw.Substring(0, 63) : raw;
        }

        // ── WebView2 init ─────────────────────────────────────────────────────
        private async void InitWebView()
        {
            try
            {
                webView = new WebView2();
                webView.Size = new System.Drawing.Size(900, 600);
                // Given a real size but placed far off-screen, so pages lay out at a normal width
                // without anything showing.
                webView.Location = new System.Drawing.Point(-2000, -2000);
                Controls.Add(webView);

                // The browser profile lives in local, non-roaming AppData, apart from the config
                // folder.
                var wv2Data = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ControlVentas", "WV2Printer", "userdata");
                var env = await CoreWebView2Environment.CreateAsync(null, wv2Data, null);
                await webView.EnsureCoreWebView2Async(env);

                webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                webView.CoreWebView2.Settings.IsStatusBarEnabled = false;

                // Set only after the environment and settings are in place, so /print never
                // reaches an uninitialized CoreWebView2.
                webViewReady = true;
                Log("WebView2 inicializado OK");
                trayIcon.Text = BuildTrayTooltip();
                trayIcon.ShowBalloonTip(2000, "PDV Printer",
                    string.Format("Listo en puerto {0}", config.Port),
                    ToolTipIcon.Info);
            }
            catch (Exception ex)
            {
                // On failure the flag stays false, so /print keeps answering 503 for the rest of
                // the run.
                Log("Error WebView2: " + ex.Message);
                MessageBox.Show(
                    "No se pudo inicializar WebView2:\n\n" + ex.Message +
                    "\n\nAsegúrese de tener instalado el runtime de Microsoft Edge (WebView2).\n" +
                    "Descarga: https://developer.microsoft.com/microsoft-edge/webview2/",
                    "PDV Printer WebView2 — Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ── HTTP Listener ─────────────────────────────────────────────────────
        private void StartHttpListener()
        {
            try
            {
                httpListener = new HttpListener();
                httpListener.Prefixes.Add(string.Format("http://localhost:{0}/", config.Port));
                httpListener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", config.Port));
                httpListener.Start();
                Log(string.Format("Escuchando en http://localhost:{0}/", config.Port));

                // GetContext blocks, so the accept loop runs on a pool thread instead of the UI
                // thread.
                ThreadPool.QueueUserWorkItem(_ => ListenLoop());
            }
            catch (Exception ex)
            {
                Log("Error iniciando servidor HTTP: " + ex.Message);
                MessageBox.Show(
                    string.Format("No se pudo iniciar el servidor en el puerto {0}.\n\n{1}", config.Port, ex.Message),
                    "PDV Printer WebView2 — Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ListenLoop()
        {
            // Captures the instance. After RestartHttpListener stops it and replaces the field,
            // this loop sees IsListening false on its own listener and ends, while the new
            // listener gets its own loop. The catch absorbs the exception GetContext throws when
            // its listener stops.
            var listener = httpListener;
            while (listener != null && listener.IsListening)
            {
                try
                {
                    var ctx = listener.GetContext();
                    // Each request gets its own pool thread, so a long print wait does not hold up
                    // accepting further requests.
                    ThreadPool.QueueUserWorkItem(_ => HandleRequest(ctx));
                }
                catch { }
            }
        }

        // ── Request handler ───────────────────────────────────────────────────
        private void HandleRequest(HttpListenerContext ctx)
        {
            var method = ctx.Request.HttpMethod.ToUpper();
            // Normalizes the path; for example "/Print/" becomes "/print", and the root "/"
            // becomes an empty string, which falls through to 404.
            var path = ctx.Request.Url.AbsolutePath.ToLower().TrimEnd('/');

            // Answers the CORS preflight with 204 and no body, so browser pages from other origins
            // can POST JSON.
            if (method == "OPTIONS")
            {
                ctx.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                ctx.Response.Headers.Add("Access-Control-Allow-Methods", "POST, GET, OPTIONS");
                ctx.Response.Headers.Add("Access-Control-Allow-Headers", "Content-Type");
                ctx.Response.StatusCode = 204;
                ctx.Response.Close();
                return;
            }

            if (path == "/print" && method == "POST") { HandlePrint(ctx); return; }
            if (path == "/status" && method == "GET")
            {
                Respond(ctx, 200,
                    string.Format("{{\"ready\":{0},\"port\":{1}}}", webViewReady.ToString().ToLower(), config.Port));
                return;
            }
            if (path == "/printers" && method == "GET")
            {
                var printers = new List<string>();
                foreach (string p in PrinterSettings.InstalledPrinters) printers.Add(p);
                var ser = new JavaScriptSerializer();
                // The installed printer names are returned as a JSON array of strings.
                Respond(ctx, 200, ser.Serialize(printers));
                return;
            }

            Respond(ctx, 404, "{\"error\":\"not found\"}");
        }

        private void HandlePrint(HttpListenerContext ctx)
        {
            string content;
            bool isHtml;
            string printer;
            int width;
            int delay;
            try
            {
                string body;
                using (var reader = new StreamReader(ctx.Request.InputStream))
                    body = reader.ReadToEnd();
                var serializer = new JavaScriptSerializer();
                var dict = serializer.Deserialize<Dictionary<string, object>>(body);

                // GetStr returns null only for a missing or null key, so only then does the
                // printer fall back to config; an empty string passes through, and DoPrint then
                // leaves PrinterName unset, so the system default is used.
                var url = GetStr(dict, "url");
                var html = GetStr(dict, "html");
                printer = GetStr(dict, "printer") ?? config.DefaultPrinter;
                width = GetInt(dict, "paper_width_mm", config.DefaultPaperWidthMm);
                delay = GetInt(dict, "delay_ms", config.RenderDelayMs);

                // html wins when both fields are given; url is used only when html is blank.
                isHtml = !string.IsNullOrWhiteSpace(html);
                content = isHtml ? html : url;

                if (string.IsNullOrWhiteSpace(content))
                {
                    Respond(ctx, 400, "{\"error\":\"Se requiere el campo 'url' o 'html'\"}");
                    return;
                }

                Uri uri;
                // Only absolute http or https URLs are navigated; for example a file: URI or a
                // relative path gets 400.
                if (!isHtml && !(Uri.TryCreate(url, UriKind.Absolute, out uri)
                    && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)))
                {
                    Respond(ctx, 400, "{\"error\":\"El campo 'url' debe ser http o https\"}");
                    return;
                }

                if (!webViewReady)
                {
                    Respond(ctx, 503, "{\"error\":\"WebView2 no está listo aún\"}");
                    return;
                }

                // For HTML only its length is logged, not the markup.
                var contenido = isHtml ? string.Format("<html {0} chars>", html.Length) : url;
                Log(string.Format("PRINT ← {0}  impresora={1}  papel={2}mm  delay={3}ms",
                    contenido, printer ?? "(default)", width, delay));

                // La cola serializa cada trabajo completo: espera a que el trabajo anterior
                // termine de imprimir antes de lanzar el siguiente.
                var tcs = new TaskCompletionSource<PrintResult>();
                // WebView2 is driven from the UI thread, so the job is posted there with
                // BeginInvoke; the semaphore wait inside makes later jobs wait for the current
                // one. Every path sets the TaskCompletionSource, so the waiting request thread is
                // always released.
                BeginInvoke(new Action(async () =>
                {
                    await printQueue.WaitAsync();
                    try
                    {
                        var r = await DoPrint(content, isHtml, printer, width, delay);
                        tcs.TrySetResult(r);
                    }
                    catch (Exception ex)
                    {
                        tcs.TrySetResult(new PrintResult { Success = false, Error = ex.Message });
                    }
                    finally
                    {
                        printQueue.Release();
                    }
                }));

                // Blocks this pool thread, not the UI thread, until the job ends; the HTTP
                // response is sent only after printing succeeds or fails.
                var result = tcs.Task.Result;
                if (result.Success)
                {
                    Log("OK → " + (isHtml ? "<html>" : url));
                    Respond(ctx, 200, "{\"success\":true}");
                }
                else
                {
                    Log("ERROR → " + result.Error);
                    // Serializing the message quotes and escapes it, so the error body stays valid
                    // JSON.
                    Respond(ctx, 500,
                        "{\"error\":" + new JavaScriptSerializer().Serialize(result.Error) + "}");
                }
            }
            catch (Exception ex)
            {
                // Reached for malformed JSON and any other failure before or while waiting; the
                // message is returned with status 500.
                Log("HandlePrint excepción: " + ex.Message);
                Respond(ctx, 500,
                    "{\"error\":" + new JavaScriptSerializer().Serialize(ex.Message) + "}");
            }
        }

        private async Task<PrintResult> DoPrint(string content, bool isHtml, string printerName, int paperWidthMm, int delayMs)
        {
            try
            {
                // Navegar y esperar carga
                var navDone = new TaskCompletionSource<bool>();
                // Declared before it is assigned so the lambda can unsubscribe itself after the
                // first completion. It is attached before navigating so a fast completion is not
                // missed.
                EventHandler<CoreWebView2NavigationCompletedEventArgs> onNav = null;
                onNav = (s, e) =>
                {
                    webView.CoreWebView2.NavigationCompleted -= onNav;
                    navDone.TrySetResult(e.IsSuccess);
                };
                webView.CoreWebView2.NavigationCompleted += onNav;

                if (isHtml)
                    webView.CoreWebView2.NavigateToString(content);
                else
                    webView.CoreWebView2.Navigate(content);

                // IsSuccess false (for example a network or HTTP failure) ends the job without
                // printing.
                var loaded = await navDone.Task;
                if (!loaded)
                    return new PrintResult { Success = false, Error = "Error al cargar la página" };

                // Esperar el delay configurable para que el CSS de @media print aplique
                await Task.Delay(delayMs);

                // Converts millimetres to inches: 80 mm / 25.4 ≈ 3.15 in, and 58 mm ≈ 2.28 in. The
                // height is fixed at 99 inches, giving one long page.
                double pageWidthIn = paperWidthMm / 25.4;
                double pageHeightIn = 99.0;

                var settings = webView.CoreWebView2.Environment.CreatePrintSettings();
                settings.ShouldPrintBackgrounds = true;
                settings.PageWidth = pageWidthIn;
                settings.PageHeight = pageHeightIn;
                // The default 3.0 mm gives about 0.118 in on each side, which leaves about 74 mm
                // of an 80 mm roll for content; top and bottom margins are zero.
                double marginIn = config.MarginMm / 25.4;
                settings.MarginTop = 0.0;
                settings.MarginBottom = 0.0;
                settings.MarginLeft = marginIn;
                settings.MarginRight = marginIn;
                settings.ScaleFactor = 1.0;
                settings.Copies = 1;

                // A null or blank name leaves PrinterName unset, so the system default printer is
                // used.
                if (!string.IsNullOrWhiteSpace(printerName))
                    settings.PrinterName = printerName;

                var status = await webView.CoreWebView2.PrintAsync(settings);

                // Any status other than Succeeded is reported as a failure carrying the status
                // name.
                return status == CoreWebView2PrintStatus.Succeeded
                    ? new PrintResult { Success = true }
                    : new PrintResult { Success = false, Error = string.Format("Estado de impresión: {0}", status) };
            }
            catch (Exception ex)
            {
                // Exceptions become a failed result, so the caller gets a value instead of a
                // fault.
                return new PrintResult { Success = false, Error = ex.Message };
            }
        }

        // ── Menú tray ─────────────────────────────────────────────────────────
        private void OnConfigClick(object sender, EventArgs e)
        {
            // The dialog writes into the shared config only when Save is clicked. After OK the
            // settings are saved, the tooltip is rebuilt and the listener restarts so a changed
            // port takes effect; printer, width, delay and margin are read per request and need no
            // restart.
            using (var dlg = new ConfigDialog(config))
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    SaveConfig();
                    trayIcon.Text = BuildTrayTooltip();
                    RestartHttpListener();
                }
            }
        }

        private void OnPrintersClick(object sender, EventArgs e)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Impresoras instaladas:\n");
            foreach (string p in PrinterSettings.InstalledPrinters)
                sb.AppendLine("  • " + p);
            MessageBox.Show(sb.ToString(), "Impresoras disponibles", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void OnLogClick(object sender, EventArgs e)
        {
            // The log file exists only after the first Log call has written to it.
            if (File.Exists(logPath))
                Process.Start("notepad.exe", logPath);
            else
                MessageBox.Show("El log está vacío.", "Log", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void OnExitClick(object sender, EventArgs e)
        {
            // The tray icon is hidden before exiting so it does not linger, and stopping the
            // listener ends the accept loop.
            trayIcon.Visible = false;
            if (httpListener != null) httpListener.Stop();
            Application.Exit();
        }

        private void RestartHttpListener()
        {
            // Errors from stopping and closing the old listener are ignored so the new one still
            // starts, on the port now in config.
            try { if (httpListener != null) { httpListener.Stop(); httpListener.Close(); } } catch { }
            StartHttpListener();
        }

        // ── Helpers ───────────────────────────────────────────────────────────
        private void Respond(HttpListenerContext ctx, int code, string json)
        {
            // Every response carries the CORS header. Failures, such as a client that has already
            // disconnected, are ignored.
            try
            {
                ctx.Response.StatusCode = code;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                byte[] buf = Encoding.UTF8.GetBytes(json);
                ctx.Response.OutputStream.Write(buf, 0, buf.Length);
                ctx.Response.Close();
            }
            catch { }
        }

        private void Log(string msg)
        {
            try
            {
                // Writes a timestamped line; failures are ignored so logging never breaks a
                // request.
                var line = string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1}", DateTime.Now, msg);
                File.AppendAllText(logPath, line + Environment.NewLine);
            }
            catch { }
        }

        private static string GetStr(Dictionary<string, object> d, string key)
        {
            // Non-string values come back as text, for example 58 becomes "58".
            return d.ContainsKey(key) ? d[key]?.ToString() : null;
        }

        private static int GetInt(Dictionary<string, object> d, string key, int fallback)
        {
            if (!d.ContainsKey(key) || d[key] == null) return fallback;
            int v;
            // Parses through text, so both 58 and "58" work, while "58.5" or "abc" return the
            // fallback.
            return int.TryParse(d[key].ToString(), out v) ? v : fallback;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A user close only hides the form, so the service keeps running; Application.Exit and
            // other close reasons go through normally.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Releases the tray icon, the browser control, the listener and the semaphore
                // together with the form.
                if (trayIcon != null) trayIcon.Dispose();
                if (webView != null) webView.Dispose();
                if (httpListener != null) httpListener.Stop();
                if (printQueue != null) printQueue.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
