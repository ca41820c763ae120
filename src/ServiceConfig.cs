/*
 * Settings the tray dialog edits and MainForm saves as JSON; the initializers are the defaults
 * used when no saved value exists.
 */
namespace PDVPrinterWebView2
{
    public class ServiceConfig
    {
        public int    Port               { get; set; } = 6677;
        public string DefaultPrinter     { get; set; } = "";
        public int    DefaultPaperWidthMm{ get; set; } = 80;
        public int    RenderDelayMs      { get; set; } = 1500;
        public double MarginMm           { get; set; } = 3.0;
    }
}
