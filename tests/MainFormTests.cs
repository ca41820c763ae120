/*
 * Tests of MainForm in which each test starts a fresh App and judges the program by what it leaves
 * behind: HTTP statuses and bodies, job files spooled by the WebView2 stub, the saved config.json,
 * and dialogs found by title. The stub writes page size and margins in inches, so the print tests
 * convert their millimetres with Inches and compare text. Dialog tests click a tray item without
 * waiting, press a button in the box it opens, and then check that the click's handler returned.
 */
using System;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace PDVPrinterWebView2.Tests
{
    public class MainFormTests
    {
        private static string Inches(double mm)
        {
            // There are 25.4 mm to an inch. The invariant culture and default double formatting
            // match the stub's string.Format, so the text compares exactly.
            return (mm / 25.4).ToString(CultureInfo.InvariantCulture);
        }

        private static string OnlyJob(App app)
        {
            // Single throws unless the spool holds exactly one file, so this also asserts that
            // exactly one job was printed.
            return File.ReadAllText(Directory.GetFiles(app.Spool).Single());
        }

        [Fact]
        public void Status_AnswersReadyOnTheConfiguredPort()
        {
            using (var app = new App())
            {
                var res = app.Call("GET", "/status");
                Assert.Equal(200, res.Status);
                Assert.Equal("{\"ready\":true,\"port\":" + app.Port + "}", res.Body);
            }
        }

        [Fact]
        public void Printers_ListsTheInstalledPrinters()
        {
            using (var app = new App())
            {
                var res = app.Call("GET", "/printers");
                Assert.Equal(200, res.Status);
                // Equal on sequences compares the order of the printers too.
                Assert.Equal(PrinterSettings.InstalledPrinters.Cast<string>(),
                    new JavaScriptSerializer().Deserialize<string[]>(res.Body));
            }
        }

        [Fact]
        public void PrintHtml_SpoolsTheJobWithTheRequestWidthAndTheConfiguredMargins()
        {
            using (var app = new App(",\"MarginMm\":4.5"))
            {
                // The request's width of 58 mm is expected in the job, while the margins come from
                // MarginMm in the config. The comma and euro sign check that the page text
                // survives unchanged.
                var res = app.Call("POST", "/print", "{\"html\":\"<p>Total: 12,50 €</p>\",\"paper_width_mm\":58,\"delay_ms\":100}");
                Assert.Equal(200, res.Status);
                Assert.Equal("{\"success\":true}", res.Body);
                var job = OnlyJob(app);
                // A height of 99 inches is expected, independent of the width.
                Assert.Contains("page: " + Inches(58) + " x 99 in", job);
                Assert.Contains("margins (top bottom left right): 0 0 " + Inches(4.5) + " " + Inches(4.5) + " in", job);
                // EndsWith works because the stub writes the page text last, after a blank line.
                Assert.EndsWith("<p>Total: 12,50 €</p>", job);
            }
        }

        [Fact]
        public void PrintUrl_SpoolsTheLoadedPage_AndRefusesALocalFile()
        {
            using (var app = new App())
            {
                // The URL is the app's own /status, so the printed page is that JSON. With no
                // width in the request, the 80 mm default is expected.
                var res = app.Call("POST", "/print", "{\"url\":\"http://localhost:" + app.Port + "/status\"}");
                Assert.Equal(200, res.Status);
                var job = OnlyJob(app);
                Assert.Contains("page: " + Inches(80) + " x 99 in", job);
                Assert.EndsWith("{\"ready\":true,\"port\":" + app.Port + "}", job);

                var page = Path.Combine(app.Dir, "ticket.html");
                File.WriteAllText(page, "<h1>Ticket 42</h1>");
                // A file URI to a real page must be refused with 400, leaving the spool with only
                // the first job.
                var file = app.Call("POST", "/print", new JavaScriptSerializer().Serialize(new { url = new Uri(page).AbsoluteUri }));
                Assert.Equal(400, file.Status);
                Assert.Single(Directory.GetFiles(app.Spool));
            }
        }

        [Fact]
        public void Print_RejectsAnEmptyJob_AndReportsAFailedLoadOrPrinter()
        {
            using (var app = new App())
            {
                // An empty url and a whitespace-only html are both expected to count as missing.
                var empty = app.Call("POST", "/print", "{\"url\":\"\",\"html\":\" \"}");
                Assert.Equal(400, empty.Status);
                Assert.Contains("'url' o 'html'", empty.Body);

                // The app's own listener answers 404 for this path, so the load fails and a 500 is
                // expected.
                var missing = app.Call("POST", "/print", "{\"url\":\"http://localhost:" + app.Port + "/no/such/ticket.html\"}");
                Assert.Equal(500, missing.Status);
                Assert.Contains("Error al cargar la página", missing.Body);

                // The stub returns PrinterUnavailable before creating the spool folder, hence the
                // check that the folder may not even exist.
                var printer = app.Call("POST", "/print", "{\"html\":\"<p>x</p>\",\"printer\":\"No Existe 9000\"}");
                Assert.Equal(500, printer.Status);
                Assert.Equal("{\"error\":\"Estado de impresión: PrinterUnavailable\"}", printer.Body);
                Assert.False(Directory.Exists(app.Spool) && Directory.GetFiles(app.Spool).Any());
            }
        }

        [Fact]
        public void Preflight_AllowsTheTill_AndUnknownPathsAreNotFound()
        {
            using (var app = new App())
            {
                var pre = app.Call("OPTIONS", "/print");
                Assert.Equal(204, pre.Status);
                Assert.Equal("*", pre.Headers["Access-Control-Allow-Origin"]);
                Assert.Equal("POST, GET, OPTIONS", pre.Headers["Access-Control-Allow-Methods"]);
                Assert.Equal("Content-Type", pre.Headers["Access-Control-Allow-Headers"]);

                Assert.Equal(404, app.Call("GET", "/nada").Status);
            }
        }

        [Fact]
        public void Configurar_SavesTheSettingsAndMovesTheListener()
        {
            using (var app = new App())
            {
                int port = App.FreePort();
                var click = app.Click("Configurar");
                var dlg = app.WaitForm("Configuración — PDV Printer WebView2");
                // OnUi needs a result, so the lambda returns the assignment. The first
                // NumericUpDown is taken to be the port field.
                app.OnUi(() =>
                {
                    dlg.Controls.OfType<NumericUpDown>().First().Value = port;
                    return dlg.Controls.OfType<RadioButton>().First(r => r.Text == "58 mm").Checked = true;
                });
                app.Press(dlg, "Guardar");
                // The click's result completing means the handler returned after the dialog
                // closed.
                Assert.True(App.Returned(click));

                // The listener moves after the save, so the new port is polled until it reports
                // itself.
                App.Until(() => App.Call("GET", "/status", port: port).Body.Contains("\"port\":" + port));
                var saved = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Path.Combine(app.AppData, "config.json")))
                    as System.Collections.Generic.Dictionary<string, object>;
                // JavaScriptSerializer gives whole numbers as int, so they compare equal to int
                // values.
                Assert.Equal(port, saved["Port"]);
                Assert.Equal(58, saved["DefaultPaperWidthMm"]);
                // The old port now refuses the connection, which has no response, so Call
                // rethrows.
                Assert.Throws<WebException>(() => app.Call("GET", "/status"));
            }
        }

        [Fact]
        public void Impresoras_ShowsTheBoxOfPrinters()
        {
            using (var app = new App())
            {
                var click = app.Click("Impresoras");
                app.Press(app.WaitForm("Impresoras disponibles"));
                Assert.True(App.Returned(click));
            }
        }

        [Fact]
        public void VerLog_OpensTheLogInNotepad_OrSaysItIsEmpty()
        {
            using (var app = new App())
            {
                var bin = Path.Combine(app.Dir, "bin");
                var opened = Path.Combine(app.Dir, "opened.txt");
                Directory.CreateDirectory(bin);
                // A shell script named notepad.exe is put first on PATH and records the argument
                // it gets. It has to be executable for Process.Start to run it.
                File.WriteAllText(Path.Combine(bin, "notepad.exe"), "#!/bin/sh\nprintf %s \"$1\" > '" + opened + "'\n");
                System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(bin, "notepad.exe")).WaitForExit();
                var path = Environment.GetEnvironmentVariable("PATH");
                Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
                try
                {
                    app.Click("Ver log");
                    App.Until(() => File.Exists(opened) && File.ReadAllText(opened) == Path.Combine(app.AppData, "printer.log"));
                }
                finally
                {
                    // PATH is process-wide, so it is restored even when the wait fails.
                    Environment.SetEnvironmentVariable("PATH", path);
                }

                // With the log gone, the same item is expected to show a "Log" box instead of
                // opening the editor.
                File.Delete(Path.Combine(app.AppData, "printer.log"));
                var click = app.Click("Ver log");
                app.Press(app.WaitForm("Log"));
                Assert.True(App.Returned(click));
            }
        }

        [Fact]
        public void Salir_EndsTheProgram()
        {
            using (var app = new App())
            {
                app.Click("Salir");
                // Once Salir ends the loop, Dispose skips its own Salir, and the listener no
                // longer accepts connections.
                Assert.True(app.Ended());
                Assert.Throws<WebException>(() => app.Call("GET", "/status"));
            }
        }
    }
}
