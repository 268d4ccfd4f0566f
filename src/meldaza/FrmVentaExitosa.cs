/*
 * Builds, entirely in code, a borderless confirmation window for a finished sale. The constructor
 * turns the payment method into a list of text lines and lays them out one per row in a
 * single-column table under a title, ending with an Aceptar button that closes the window. Cash
 * sales show the amount received and the change, credit sales an optional detail and a debt
 * notice, and other methods a plain confirmation.
 */
namespace meldaza;

public class FrmVentaExitosa : Form
{
    private System.ComponentModel.IContainer? components = null;

    /// <summary>
    /// Cash-only entry point; it forwards EFECTIVO and an empty detail.
    /// </summary>
    public FrmVentaExitosa(decimal total, decimal efectivo, decimal cambio)
        : this(total, efectivo, cambio, "EFECTIVO", "")
    {
    }

    public FrmVentaExitosa(decimal total, decimal efectivo, decimal cambio, string metodoPago, string detalle)
    {
        // Runs first, so the size, text and AutoScaleMode set below replace its values.
        InitializeComponent();

        // Blank input means cash; otherwise the value is trimmed and upper-cased, so " tarjeta "
        // becomes TARJETA before the comparisons below.
        string metodo = string.IsNullOrWhiteSpace(metodoPago) ? "EFECTIVO" : metodoPago.Trim().ToUpperInvariant();

        Text = "Venta completada";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;
        MinimumSize = new Size(430, 330);
        Size = new Size(480, 380);
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScroll = true;
        DoubleBuffered = true;
        Padding = new Padding(28);

        var lineas = new List<string>
        {
            $"Total: RD$ {total:N2}",
            "Metodo: " + ObtenerNombreMetodo(metodo)
        };

        if (metodo == "EFECTIVO")
        {
            lineas.Add($"Efectivo recibido: RD$ {efectivo:N2}");
            lineas.Add($"Cambio: RD$ {cambio:N2}");
        }
        else if (metodo == "CREDITO")
        {
            if (!string.IsNullOrWhiteSpace(detalle))
                lineas.Add(detalle);

            lineas.Add("Deuda registrada correctamente.");
        }
        else
        {
            lineas.Add("Pago confirmado correctamente.");
        }

        var contenedor = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = lineas.Count + 2,
            BackColor = Color.White
        };

        contenedor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // One row holds the title, one each line and one the button. A cash sale has four lines,
        // giving six rows: 58 + 4 × 42 = 226 fixed pixels, and the last row takes the rest.
        contenedor.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
        foreach (var _ in lineas)
            contenedor.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
        contenedor.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        Controls.Add(contenedor);

        var titulo = CrearLabelVentaExitosa(
            metodo == "CREDITO" ? "VENTA A CREDITO REGISTRADA" : "VENTA COMPLETADA",
            16,
            FontStyle.Bold,
            Color.FromArgb(15, 23, 42));
        contenedor.Controls.Add(titulo, 0, 0);

        for (int i = 0; i < lineas.Count; i++)
        {
            // The change line is found by its text prefix and drawn larger, bold and green.
            bool esCambio = lineas[i].StartsWith("Cambio:", StringComparison.OrdinalIgnoreCase);
            var label = CrearLabelVentaExitosa(
                lineas[i],
                esCambio ? 13 : 12,
                esCambio ? FontStyle.Bold : FontStyle.Regular,
                esCambio ? Color.Green : Color.FromArgb(30, 41, 59));
            contenedor.Controls.Add(label, 0, i + 1);
        }

        var btn = new Button
        {
            Text = "Aceptar",
            Dock = DockStyle.Top,
            Height = 42,
            Margin = new Padding(70, 12, 70, 0),
            BackColor = Color.FromArgb(0, 120, 215),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 10F, FontStyle.Bold)
        };
        btn.FlatAppearance.BorderSize = 0;
        btn.Click += (s, e) => Close();

        contenedor.Controls.Add(btn, 0, lineas.Count + 1);
        // Enter presses this button through AcceptButton, which matters because the borderless
        // window has no close box.
        AcceptButton = btn;

        Shown += (s, e) => PerformLayout();
        Resize += (s, e) => PerformLayout();
    }

    private static string ObtenerNombreMetodo(string metodoPago)
    {
        // Any value not listed here, cash included, shows as Efectivo.
        return metodoPago switch
        {
            "CREDITO" => "Credito",
            "TRANSFERENCIA" => "Transferencia",
            "TARJETA" => "Tarjeta",
            _ => "Efectivo"
        };
    }

    private static Label CrearLabelVentaExitosa(string texto, int tamano, FontStyle estilo, Color color)
    {
        return new Label
        {
            Text = texto,
            Font = new Font("Segoe UI", tamano, estilo),
            ForeColor = color,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            AutoEllipsis = true
        };
    }

    protected override void Dispose(bool disposing)
    {
        // Disposes the container created in InitializeComponent; the labels and button are
        // released as child controls by the base Dispose.
        if (disposing && components != null)
            components.Dispose();

        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(800, 450);
        Text = "FrmVentaExitosa";
    }
}
