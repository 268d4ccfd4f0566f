/*
 * Shows an end-of-shift summary and asks the cashier to confirm closing the register. Every figure
 * comes from the constructor arguments and is only formatted for display; nothing is added up or
 * checked here, so the total shown is exactly the one passed in. A nine-row, two-column table
 * pairs labels with amounts, the total is repeated in a large label, and the two buttons close the
 * form with OK or Cancel. Any further closing work is left to the caller, based on that result.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Meldaza;

public class CierreCajaForm : Form
{
    public CierreCajaForm(
        string usuario,
        decimal apertura,
        decimal ventas,
        decimal ventasEfectivo,
        decimal ventasTransferencia,
        decimal ventasCredito,
        decimal entradas,
        decimal salidas,
        decimal total)
    {
        Text = "Cierre de Caja";
        MinimumSize = new Size(620, 560);
        Size = new Size(680, 620);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.None;
        BackColor = Color.FromArgb(11, 17, 30);
        // DPI scaling together with the minimum size and AutoScroll keeps the fixed-height rows
        // usable on scaled displays, and scrollbars appear if the client area gets too small.
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScroll = true;
        DoubleBuffered = true;
        Padding = new Padding(24);

        TableLayoutPanel main = new()
        {
            BackColor = Color.FromArgb(20, 25, 45),
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new Padding(28, 18, 28, 22)
        };

        // Rows 0, 1, 3 and 4 have fixed heights, and the summary table in row 2 takes all the
        // remaining height.
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 66));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));

        Controls.Add(main);

        main.Controls.Add(new Label
        {
            Text = "RESUMEN DEL CORTE",
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            ForeColor = Color.FromArgb(96, 165, 250),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter
        }, 0, 0);

        main.Controls.Add(new Label
        {
            Text = "CIERRE DE CAJA",
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 16, FontStyle.Bold),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter
        }, 0, 1);

        TableLayoutPanel summary = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 9,
            Padding = new Padding(12, 14, 12, 10),
            BackColor = Color.FromArgb(15, 23, 42),
            Margin = new Padding(0, 14, 0, 10)
        };

        summary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
        summary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));

        // Splits the height evenly across the nine rows: 100 / 9 gives about 11.11 percent each.
        // RowCount must stay equal to the number of AddSummaryRow calls below.
        for (int row = 0; row < summary.RowCount; row++)
        {
            summary.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / summary.RowCount));
        }

        AddSummaryRow(summary, 0, "Usuario", usuario, Color.White);
        // N2 formats with two decimals and culture grouping, so 1234.5 shows as "RD$ 1,234.50"
        // under a culture with comma grouping.
        AddSummaryRow(summary, 1, "Monto inicial", $"RD$ {apertura:N2}", Color.White);
        AddSummaryRow(summary, 2, "Ventas registradas", $"RD$ {ventas:N2}", Color.White);
        AddSummaryRow(summary, 3, "Ventas en efectivo", $"RD$ {ventasEfectivo:N2}", Color.FromArgb(74, 222, 128));
        AddSummaryRow(summary, 4, "Ventas tarjeta / transferencia", $"RD$ {ventasTransferencia:N2}", Color.FromArgb(96, 165, 250));
        AddSummaryRow(summary, 5, "Ventas a credito", $"RD$ {ventasCredito:N2}", Color.FromArgb(251, 146, 60));
        AddSummaryRow(summary, 6, "Entradas / abonos", $"RD$ {entradas:N2}", Color.FromArgb(34, 197, 94));
        AddSummaryRow(summary, 7, "Salidas", $"RD$ {salidas:N2}", Color.FromArgb(248, 113, 113));
        AddSummaryRow(summary, 8, "Total en caja", $"RD$ {total:N2}", Color.Lime);

        main.Controls.Add(summary, 0, 2);

        // Repeats the same total argument as row 8 in a larger font, so the two always match.
        main.Controls.Add(new Label
        {
            Text = $"RD$ {total:N2}",
            ForeColor = Color.Lime,
            Font = new Font("Segoe UI", 21, FontStyle.Bold),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter
        }, 0, 3);

        TableLayoutPanel actions = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1
        };

        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

        main.Controls.Add(actions, 0, 4);

        Button btnClose = CreateActionButton("CERRAR CAJA", Color.FromArgb(40, 190, 110));
        btnClose.Click += (s, e) =>
        {
            DialogResult = DialogResult.OK;
            Close();
        };

        Button btnCancel = CreateActionButton("CANCELAR", Color.FromArgb(200, 50, 50));
        btnCancel.Click += (s, e) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        };

        actions.Controls.Add(btnClose, 0, 0);
        actions.Controls.Add(btnCancel, 1, 0);

        // Forces a fresh layout pass once the form is first shown and after every resize, so the
        // tables recompute their row and column sizes.
        Shown += (s, e) => PerformLayout();
        Resize += (s, e) => PerformLayout();
    }

    /// <summary>
    /// Places the label in column 0 and the value in column 1 of the given row. A row number
    /// already in use would add a second control to that cell.
    /// </summary>
    private static void AddSummaryRow(TableLayoutPanel panel, int row, string label, string value, Color valueColor)
    {
        panel.Controls.Add(CreateSummaryLabel(label, ContentAlignment.MiddleLeft, Color.FromArgb(203, 213, 225), FontStyle.Regular), 0, row);
        panel.Controls.Add(CreateSummaryLabel(value, ContentAlignment.MiddleRight, valueColor, FontStyle.Bold), 1, row);
    }

    /// <summary>
    /// AutoEllipsis truncates text that does not fit, such as a long user name, with an ellipsis
    /// instead of wrapping it.
    /// </summary>
    private static Label CreateSummaryLabel(string text, ContentAlignment alignment, Color color, FontStyle style)
    {
        return new Label
        {
            Text = text,
            ForeColor = color,
            Dock = DockStyle.Fill,
            TextAlign = alignment,
            Font = new Font("Segoe UI", 10, style),
            AutoEllipsis = true,
            Margin = new Padding(4, 2, 4, 2)
        };
    }

    /// <summary>
    /// Same flat button as in the opening dialog, but with wider margins and an explicit bold font.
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
            Margin = new Padding(7, 4, 7, 4),
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            FlatAppearance = { BorderSize = 0 }
        };
    }
}
