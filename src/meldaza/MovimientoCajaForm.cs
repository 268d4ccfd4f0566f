/*
 * Records a cash entrada or salida of the open register through Database.RegistrarMovimientoCaja.
 * A monto that does not parse, or is not above zero, is refused and the dialog stays open.
 */
namespace Meldaza;

public class MovimientoCajaForm : Form
{
    /// <summary>
    /// These exact strings are stored, and CalcularCierre sums Monto by Tipo 'ENTRADA' and
    /// 'SALIDA'.
    /// </summary>
    private readonly ComboBox cboTipo = new() { DropDownStyle = ComboBoxStyle.DropDownList, Items = { "ENTRADA", "SALIDA" } };
    private readonly TextBox txtMonto = new() { Text = "0.00" };
    private readonly TextBox txtMotivo = new();
    /// <summary>
    /// Only movements stored with MetodoPago 'EFECTIVO' change the cash total computed at closing.
    /// </summary>
    private readonly ComboBox cboMetodo = new() { DropDownStyle = ComboBoxStyle.DropDownList, Items = { "EFECTIVO", "TARJETA", "TRANSFERENCIA" } };

    public MovimientoCajaForm(int cajaId, string usuario)
    {
        PrincipalForm.AplicarEstilo(this, "Entrada / salida de caja", new Size(420, 360));
        FormBorderStyle = FormBorderStyle.FixedDialog;
        cboTipo.SelectedIndex = 0;
        cboMetodo.SelectedIndex = 0;

        var tabla = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(20), BackColor = Color.FromArgb(20, 25, 45) };
        tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The four pairs fill rows 0–3, which is why the button is placed at column 1, row 4.
        foreach (var (etiqueta, control) in new (string, Control)[] { ("Tipo", cboTipo), ("Monto (RD$)", txtMonto), ("Motivo", txtMotivo), ("Metodo", cboMetodo) })
        {
            tabla.Controls.Add(new Label { Text = etiqueta, AutoSize = true, Margin = new Padding(0, 10, 0, 0) });
            control.Dock = DockStyle.Fill;
            control.Margin = new Padding(0, 6, 0, 6);
            tabla.Controls.Add(control);
        }

        var btnAceptar = PrincipalForm.CrearBoton("REGISTRAR", Color.FromArgb(40, 190, 110));
        btnAceptar.Click += (s, e) =>
        {
            // Parsing uses the current culture. The default "0.00", "-5" and text that is not a
            // number are all refused here.
            if (!decimal.TryParse(txtMonto.Text, out decimal monto) || monto <= 0)
            {
                MessageBox.Show("Ingrese un monto mayor que cero", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The motivo is only trimmed, so an empty reason is also recorded.
            Database.RegistrarMovimientoCaja(cajaId, cboTipo.Text, monto, txtMotivo.Text.Trim(), usuario, cboMetodo.Text);
            // OK is set only after a recorded movement, so PrincipalForm shows its confirmation
            // only then. A refused amount returns earlier and leaves the dialog open.
            DialogResult = DialogResult.OK;
            Close();
        };
        tabla.Controls.Add(btnAceptar, 1, 4);
        Controls.Add(tabla);
    }
}
