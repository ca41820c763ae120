/*
 * Installs global error handlers that show exceptions in a message box, allows only one running
 * instance through a named mutex, and then runs the hidden MainForm until Application.Exit.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace PDVPrinterWebView2
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.ThreadException += (s, e) =>
                ShowFatal("ThreadException", e.Exception);
            // ExceptionObject may not be an Exception, in which case null reaches ShowFatal, which
            // then shows a generic message.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                ShowFatal("UnhandledException", e.ExceptionObject as Exception);

            bool created;
            // The using block holds the mutex for the whole run; a second process gets created
            // false, shows a notice and returns.
            using (new Mutex(true, "PDVPrinterWebView2_SingleInstance", out created))
            {
                if (!created)
                {
                    MessageBox.Show("PDV Printer WebView2 ya está en ejecución.",
                        "PDV Printer WebView2", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new MainForm());
                }
                catch (Exception ex)
                {
                    ShowFatal("Error de inicio", ex);
                }
            }
        }

        static void ShowFatal(string titulo, Exception ex)
        {
            MessageBox.Show(
                ex == null ? "Error desconocido" : ex.GetType().Name + ": " + ex.Message + "\n\n" + ex.StackTrace,
                "PDV Printer WebView2 — " + titulo,
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
