/*
 * Outcome of one print job: a success flag, plus an error message when it fails.
 */
namespace PDVPrinterWebView2
{
    internal class PrintResult
    {
        public bool   Success { get; set; }
        public string Error   { get; set; }
    }
}
