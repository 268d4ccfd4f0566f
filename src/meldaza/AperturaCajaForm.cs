/*
 * Collects the opening cash amount for a register shift in a borderless modal form. The
 * constructor builds a one-column layout with an icon, titles, a text box and two action buttons.
 * Confirming parses the text box, stores the result in MontoInicial and closes with OK. Cancelling
 * closes with Cancel and leaves MontoInicial at its default of zero, so callers should read it
 * only after an OK result.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Meldaza;

public class AperturaCajaForm : Form
{
    /// <summary>
    /// Holds the only user input. It is assigned once in the constructor and read back when the
    /// cashier confirms.
    /// </summary>
    private readonly TextBox txtMonto;
    /// <summary>
    /// Written only by ConfirmarApertura after a successful parse.
    /// </summary>
    public decimal MontoInicial { get; private set; }

    public AperturaCajaForm()
    {
        Text = "Apertura de Caja";
        MinimumSize = new Size(430, 330);
        Size = new Size(500, 350);
        StartPosition = FormStartPosition.CenterScreen;
        // With no title bar there is no caption close button, so the two action buttons are the
        // visible way to end the dialog.
        FormBorderStyle = FormBorderStyle.None;
        BackColor = Color.FromArgb(11, 17, 30);
        Padding = new Padding(30);

        TableLayoutPanel main = new()
        {
            BackColor = Color.FromArgb(20, 25, 45),
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 6,
            Padding = new Padding(35, 15, 35, 20)
        };

        // The first five rows have fixed heights of 55, 36, 32, 28 and 52 pixels, 203 in total;
        // the last row takes whatever height is left for the buttons.
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 55));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        Controls.Add(main);

        main.Controls.Add(new Label
        {
            Text = "💰",
            Font = new Font("Segoe UI Emoji", 28),
            ForeColor = Color.White,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter
        }, 0, 0);

        main.Controls.Add(new Label
        {
            Text = "APERTURA DE CAJA",
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 16, FontStyle.Bold),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter
        }, 0, 1);

        main.Controls.Add(new Label
        {
            Text = "Ingrese el efectivo inicial",
            ForeColor = Color.Silver,
            Font = new Font("Segoe UI", 10),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter
        }, 0, 2);

        main.Controls.Add(new Label
        {
            Text = "Monto Inicial (RD$)",
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.BottomLeft
        }, 0, 3);

        // Starts at "0.00", so confirming without typing opens the register with zero.
        txtMonto = new TextBox
        {
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 16, FontStyle.Bold),
            TextAlign = HorizontalAlignment.Center,
            Text = "0.00",
            Margin = new Padding(0, 4, 0, 8)
        };

        main.Controls.Add(txtMonto, 0, 4);

        // The buttons are docked to the bottom of the last row at 48 pixels high, so extra height
        // in that row appears above them.
        TableLayoutPanel actions = new()
        {
            Dock = DockStyle.Bottom,
            ColumnCount = 2,
            RowCount = 1,
            Height = 48
        };

        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

        main.Controls.Add(actions, 0, 5);

        Button btnConfirm = CreateActionButton("🟢 ABRIR CAJA", Color.FromArgb(40, 190, 110));
        btnConfirm.Click += (s, e) => ConfirmarApertura();

        Button btnCancel = CreateActionButton("❌ CANCELAR", Color.FromArgb(200, 50, 50));
        // Sets Cancel explicitly before closing so the caller's ShowDialog returns Cancel.
        btnCancel.Click += (s, e) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        };

        actions.Controls.Add(btnConfirm, 0, 0);
        actions.Controls.Add(btnCancel, 1, 0);
    }

    /// <summary>
    /// Builds a flat, borderless button that fills its cell. The closing form has its own variant
    /// with different margins and font.
    /// </summary>
    private static Button CreateActionButton(string text, Color backColor)
    {
        return new Button
        {
            Text = text,
            BackColor = backColor,
            ForeColor = Color.White,
            Dock = DockStyle.Fill,
            FlatStyle = FlatStyle.Flat,
            Margin = new Padding(5, 0, 5, 0),
            FlatAppearance = { BorderSize = 0 }
        };
    }

    private void ConfirmarApertura()
    {
        // TryParse uses the current culture's number format, so under a culture with comma
        // grouping "1,500.50" parses to 1500.50. Text that fails to parse shows a warning and
        // keeps the dialog open for another try.
        if (!decimal.TryParse(txtMonto.Text, out decimal monto))
        {
            MessageBox.Show("Ingrese un monto válido", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The amount is stored before DialogResult is set, so it is already in place when
        // ShowDialog returns OK.
        MontoInicial = monto;
        DialogResult = DialogResult.OK;
        Close();
    }
}
