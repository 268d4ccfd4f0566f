/*
 * Edits the business data and print settings of settings row 1 and saves them through
 * Database.GuardarConfiguracionCompleta.
 */
using System.Data.SQLite;

namespace Meldaza;

public class ConfiguracionForm : Form
{
    /// <summary>
    /// Each box holds one text column of settings row 1, and its value is sent trimmed to
    /// Database.GuardarConfiguracionCompleta when saved.
    /// </summary>
    private readonly TextBox txtNombre = new(), txtTelefono = new(), txtDireccion = new(), txtMensaje = new(), txtLogo = new(), txtImpresora = new(), txtPapel = new(), txtFuente = new();
    /// <summary>
    /// Assigning a Value outside Minimum..Maximum throws, so a stored TamanoFuente outside 6–72 or
    /// AnchoPapel outside 0–5000 makes the constructor fail at the read below.
    /// </summary>
    private readonly NumericUpDown nudTamano = new() { Minimum = 6, Maximum = 72 }, nudAncho = new() { Minimum = 0, Maximum = 5000 };
    private readonly CheckBox chkLogo = new() { Text = "Mostrar logo" }, chkFactura = new() { Text = "Factura grande" };

    public ConfiguracionForm()
    {
        PrincipalForm.AplicarEstilo(this, "Configuracion", new Size(560, 620));
        FormBorderStyle = FormBorderStyle.FixedDialog;

        // If row 1 is missing, every box stays empty, both numbers stay at their minimums (6 and
        // 0) and both checkboxes stay unchecked.
        using (SQLiteConnection conn = Database.ObtenerConexion())
        {
            conn.Open();
            using var cmd = new SQLiteCommand("SELECT * FROM Configuracion WHERE Id=1", conn);
            using var r = cmd.ExecuteReader();
            if (r.Read())
            {
                txtNombre.Text = r["NombreNegocio"].ToString();
                txtTelefono.Text = r["Telefono"].ToString();
                txtDireccion.Text = r["Direccion"].ToString();
                txtMensaje.Text = r["MensajeTicket"].ToString();
                txtLogo.Text = r["RutaLogo"].ToString();
                txtImpresora.Text = r["Impresora"].ToString();
                txtPapel.Text = r["Papel"].ToString();
                txtFuente.Text = r["Fuente"].ToString();
                nudTamano.Value = Convert.ToDecimal(r["TamanoFuente"]);
                nudAncho.Value = Convert.ToDecimal(r["AnchoPapel"]);
                // The flags are stored as integers: only 1 checks the box, and any other value
                // leaves it unchecked.
                chkLogo.Checked = Convert.ToInt32(r["MostrarLogo"]) == 1;
                chkFactura.Checked = Convert.ToInt32(r["FacturaGrande"]) == 1;
            }
        }

        var btnLogo = PrincipalForm.CrearBoton("...", Color.FromArgb(30, 58, 138));
        btnLogo.Size = new Size(40, 28);
        btnLogo.Click += (s, e) =>
        {
            // Only the chosen file's path is kept in txtLogo; the image itself is not read here.
            using var dialogo = new OpenFileDialog { Filter = "Imagenes|*.png;*.jpg;*.jpeg;*.bmp;*.gif" };
            if (dialogo.ShowDialog(this) == DialogResult.OK) txtLogo.Text = dialogo.FileName;
        };
        // The path box and its browse button share one panel so that together they take a single
        // cell of the two-column table.
        var logo = new FlowLayoutPanel { Height = 34, Margin = Padding.Empty };
        txtLogo.Width = 280;
        logo.Controls.AddRange(new Control[] { txtLogo, btnLogo });

        var tabla = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(20), BackColor = Color.FromArgb(20, 25, 45), AutoScroll = true };
        tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // With two columns the table places each label in column 0 and its control in column 1, so
        // these 12 pairs fill rows 0–11; the checkboxes get empty labels to keep that pairing.
        foreach (var (etiqueta, control) in new (string, Control)[]
        {
            ("Nombre", txtNombre), ("Telefono", txtTelefono), ("Direccion", txtDireccion), ("Mensaje", txtMensaje), ("Logo", logo),
            ("Impresora", txtImpresora), ("Papel", txtPapel), ("Fuente", txtFuente), ("Tamano de fuente", nudTamano),
            ("Ancho de papel", nudAncho), ("", chkLogo), ("", chkFactura)
        })
        {
            tabla.Controls.Add(new Label { Text = etiqueta, AutoSize = true, Margin = new Padding(0, 8, 0, 0) });
            control.Dock = DockStyle.Fill;
            tabla.Controls.Add(control);
        }

        var btnGuardar = PrincipalForm.CrearBoton("GUARDAR", Color.FromArgb(40, 190, 110));
        btnGuardar.Click += (s, e) =>
        {
            // The numeric boxes show no decimal places, so the int casts keep the values as shown,
            // e.g. 12 stays 12.
            Database.GuardarConfiguracionCompleta(txtNombre.Text.Trim(), txtTelefono.Text.Trim(), txtDireccion.Text.Trim(), txtMensaje.Text.Trim(), txtLogo.Text.Trim(),
                txtImpresora.Text.Trim(), txtPapel.Text.Trim(), txtFuente.Text.Trim(), (int)nudTamano.Value, (int)nudAncho.Value, chkLogo.Checked, chkFactura.Checked);
            MessageBox.Show("Configuracion guardada. El nombre y el logo se muestran al iniciar sesion.", "Configuracion", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
        };
        // Row 12 is the first row after the 12 label and control pairs, and column 1 puts the
        // button under the inputs.
        tabla.Controls.Add(btnGuardar, 1, 12);
        Controls.Add(tabla);
    }
}
