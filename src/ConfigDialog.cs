/*
 * Modal settings dialog that edits a ServiceConfig handed in by the caller. The constructor builds
 * the controls and then LoadValues copies the current settings into them. Only the Save button's
 * click handler writes values back into that same object, so cancelling leaves it unchanged. The
 * caller decides whether to persist and apply the object once ShowDialog returns OK.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace PDVPrinterWebView2
{
    public class ConfigDialog : Form
    {
        /// <summary>
        /// Shared instance owned by the caller; it is modified in place rather than copied.
        /// </summary>
        private readonly ServiceConfig config;

        private NumericUpDown numPort;
        private ComboBox      cboPrinter;
        private RadioButton   rb58;
        private RadioButton   rb80;
        private NumericUpDown numDelay;
        private NumericUpDown numMargin;
        private Button        btnOk;
        private Button        btnCancel;

        public ConfigDialog(ServiceConfig config)
        {
            this.config = config;
            BuildUI();
            LoadValues();
        }

        private void BuildUI()
        {
            Text            = "Configuración — PDV Printer WebView2";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox     = false;
            MinimizeBox     = false;
            StartPosition   = FormStartPosition.CenterScreen;
            ClientSize      = new Size(360, 300);

            // x is the label column, rx the control column and dy the row step; y moves down one
            // row per setting.
            int x = 16, rx = 160, dy = 36, y = 16;

            // Puerto
            AddLabel("Puerto HTTP:", x, y);
            numPort = new NumericUpDown { Location = new Point(rx, y), Width = 80, Minimum = 1024, Maximum = 65535 };
            Controls.Add(numPort);
            y += dy;

            // Impresora
            AddLabel("Impresora:", x, y);
            cboPrinter = new ComboBox
            {
                Location = new Point(rx, y), Width = 175,
                DropDownStyle = ComboBoxStyle.DropDown
            };
            // Item 0 is a placeholder meaning "use the system default", and the installed printers
            // follow it; DropDown style also lets a name that is not in the list be typed.
            cboPrinter.Items.Add("(predeterminada del sistema)");
            foreach (string p in PrinterSettings.InstalledPrinters)
                cboPrinter.Items.Add(p);
            Controls.Add(cboPrinter);
            y += dy;

            // Ancho papel
            AddLabel("Ancho de papel:", x, y);
            // Both radio buttons sit directly on the form, so checking one clears the other.
            rb58 = new RadioButton { Text = "58 mm", Location = new Point(rx, y),    Width = 70 };
            rb80 = new RadioButton { Text = "80 mm", Location = new Point(rx + 75, y), Width = 70 };
            Controls.Add(rb58);
            Controls.Add(rb80);
            y += dy;

            // Delay
            AddLabel("Delay render (ms):", x, y);
            // Render delay is limited to 300–10000 ms in steps of 100 ms.
            numDelay = new NumericUpDown { Location = new Point(rx, y), Width = 80, Minimum = 300, Maximum = 10000, Increment = 100 };
            var lblHint = new Label { Text = "tiempo que espera antes de imprimir", Location = new Point(rx + 88, y + 3), Width = 250, ForeColor = Color.Gray };
            Controls.Add(numDelay);
            Controls.Add(lblHint);
            y += dy;

            // Margen lateral (mm a cada lado del rollo)
            AddLabel("Margen izq/der (mm):", x, y);
            // Side margin ranges from 0 to 10 mm in 0.5 mm steps, shown with one decimal.
            numMargin = new NumericUpDown { Location = new Point(rx, y), Width = 70, Minimum = 0, Maximum = 10, DecimalPlaces = 1, Increment = 0.5m };
            var lblMarginHint = new Label { Text = "ajustar si hay recorte en bordes", Location = new Point(rx + 78, y + 3), Width = 220, ForeColor = Color.Gray };
            Controls.Add(numMargin);
            Controls.Add(lblMarginHint);
            y += dy;

            // Botones
            y += 8;
            // Setting DialogResult lets each button close the dialog; Save's Click handler runs
            // first, so the values are copied before ShowDialog returns OK.
            btnOk     = new Button { Text = "Guardar", DialogResult = DialogResult.OK,  Location = new Point(rx, y),      Width = 85 };
            btnCancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Location = new Point(rx + 93, y), Width = 85 };
            btnOk.Click += OnOkClick;
            Controls.Add(btnOk);
            Controls.Add(btnCancel);

            // Enter triggers Save and Escape triggers Cancel.
            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }

        private void AddLabel(string text, int x, int y)
        {
            // Shifted 3 px down so the label text lines up with the control beside it.
            Controls.Add(new Label { Text = text, Location = new Point(x, y + 3), Width = 140 });
        }

        private void LoadValues()
        {
            numPort.Value  = config.Port;
            numDelay.Value = config.RenderDelayMs;
            numMargin.Value = (decimal)config.MarginMm;

            // An empty printer selects the placeholder; otherwise setting Text selects a matching
            // item or shows the name as typed text.
            if (string.IsNullOrEmpty(config.DefaultPrinter))
                cboPrinter.SelectedIndex = 0;
            else
                cboPrinter.Text = config.DefaultPrinter;

            // Any stored width other than 58 is shown as 80 mm.
            if (config.DefaultPaperWidthMm == 58)
                rb58.Checked = true;
            else
                rb80.Checked = true;
        }

        private void OnOkClick(object sender, EventArgs e)
        {
            config.Port              = (int)numPort.Value;
            config.RenderDelayMs     = (int)numDelay.Value;
            config.DefaultPaperWidthMm = rb58.Checked ? 58 : 80;
            config.MarginMm          = (double)numMargin.Value;
            // The placeholder is stored as an empty string, meaning the system default; a typed
            // name (SelectedIndex -1) is stored as typed.
            config.DefaultPrinter    = cboPrinter.SelectedIndex == 0 ? "" : cboPrinter.Text;
        }
    }
}
