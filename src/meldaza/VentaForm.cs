/*
 * A new sale: lines of active products and quantities, the total, the payment method and the cash
 * received or the client. Cobrar records the sale, its lines, the stock taken off and the sale's
 * sync mark in one transaction, then shows FrmVentaExitosa; with a cloud session it also sends the
 * new stock of each product sold to Firestore.
 */
using System.Data;
using System.Data.SQLite;

namespace Meldaza;

public class VentaForm : Form
{
    /// <summary>
    /// Subtotal is a DataTable expression column, e.g. Cantidad 3 × Precio 25.50 gives 76.50
    /// without any code setting it.
    /// </summary>
    internal readonly DataTable Lineas = new();
    /// <summary>
    /// Prices are loaded once, so each line uses the price the product had when the form opened.
    /// </summary>
    private readonly DataTable productos = new();
    private readonly ComboBox cboProducto = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320 };
    private readonly NumericUpDown nudCantidad = new() { Minimum = 1, Maximum = 100000, Value = 1, Width = 80 };
    private readonly ComboBox cboMetodo = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160, Items = { "EFECTIVO", "TARJETA", "TRANSFERENCIA", "CREDITO" } };
    private readonly TextBox txtEfectivo = new() { Width = 120 };
    private readonly TextBox txtCliente = new() { Width = 200 };
    private readonly Label lblTotal = new() { AutoSize = true, Font = new Font("Segoe UI", 16, FontStyle.Bold), ForeColor = Color.Lime };

    public VentaForm()
    {
        PrincipalForm.AplicarEstilo(this, "Nueva venta", new Size(900, 600));
        Lineas.Columns.Add("ProductoId", typeof(int));
        Lineas.Columns.Add("Producto");
        Lineas.Columns.Add("Cantidad", typeof(int));
        Lineas.Columns.Add("Precio", typeof(decimal));
        Lineas.Columns.Add("Subtotal", typeof(decimal), "Cantidad * Precio");

        using (SQLiteConnection conn = Database.ObtenerConexion())
        using (var adapter = new SQLiteDataAdapter("SELECT Id, Nombre, Precio FROM Productos WHERE IFNULL(Activo,1)=1 ORDER BY Nombre", conn))
            adapter.Fill(productos);
        cboProducto.DataSource = productos;
        cboProducto.DisplayMember = "Nombre";
        cboProducto.ValueMember = "Id";
        cboMetodo.SelectedIndex = 0;

        var btnAgregar = PrincipalForm.CrearBoton("AGREGAR", Color.FromArgb(30, 58, 138));
        btnAgregar.Click += (s, e) =>
        {
            // The null check covers an empty product list. Only a positive whole quantity adds a
            // line.
            if (cboProducto.SelectedValue != null && int.TryParse(nudCantidad.Text, out int cantidad) && cantidad > 0)
                AgregarLinea(Convert.ToInt32(cboProducto.SelectedValue), cantidad);
        };

        var btnCobrar = PrincipalForm.CrearBoton("COBRAR", Color.FromArgb(40, 190, 110));
        btnCobrar.Click += async (s, e) => await CobrarAsync();

        var arriba = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 52, Padding = new Padding(10) };
        arriba.Controls.AddRange(new Control[] { new Label { Text = "Producto", AutoSize = true }, cboProducto, new Label { Text = "Cantidad", AutoSize = true }, nudCantidad, btnAgregar });
        var abajo = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 104, Padding = new Padding(10) };
        abajo.Controls.AddRange(new Control[] { lblTotal, new Label { Text = "Metodo", AutoSize = true }, cboMetodo, new Label { Text = "Efectivo", AutoSize = true }, txtEfectivo, new Label { Text = "Cliente", AutoSize = true }, txtCliente, btnCobrar });

        var grid = PrincipalForm.CrearGrid();
        grid.DataSource = Lineas;
        Controls.Add(grid);
        Controls.Add(arriba);
        Controls.Add(abajo);
        MostrarTotal();
    }

    /// <summary>
    /// Sums the Subtotal column, giving 0 when the table is empty.
    /// </summary>
    internal decimal Total => Lineas.Rows.Cast<DataRow>().Sum(l => (decimal)l["Subtotal"]);

    internal void AgregarLinea(int productoId, int cantidad)
    {
        // Each click adds a separate line, so the same product may appear on several lines. First
        // throws if the Id is not in the loaded list.
        DataRow producto = productos.Rows.Cast<DataRow>().First(p => Convert.ToInt32(p["Id"]) == productoId);
        Lineas.Rows.Add(productoId, producto["Nombre"], cantidad, Convert.ToDecimal(producto["Precio"]));
        MostrarTotal();
    }

    private void MostrarTotal() => lblTotal.Text = $"Total: RD$ {Total:N2}";

    private async Task CobrarAsync()
    {
        string metodo = cboMetodo.Text;
        string error = RegistrarVenta(metodo, txtEfectivo.Text, txtCliente.Text, out decimal efectivo);
        if (error.Length > 0)
        {
            MessageBox.Show(error, "Venta", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The total is captured before Lineas is cleared below.
        decimal total = Total;
        if (CloudSession.IsAuthenticated)
        {
            var sync = new FirebaseProductSyncService(FirebaseSettings.Load());
            // Distinct sends each product once even when it is on several lines. The stock is read
            // after the commit, so it already includes every line.
            foreach (int productoId in Lineas.Rows.Cast<DataRow>().Select(l => (int)l["ProductoId"]).Distinct())
            {
                // A failed stock update is only reported; the sale is already committed locally.
                var resultado = await sync.UpdateStockInFirestoreAsync(productoId, LeerStock(productoId));
                if (!resultado.Success)
                    MessageBox.Show(resultado.Message, "Stock en la nube", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        Lineas.Clear();
        MostrarTotal();
        string detalle = metodo == "CREDITO" ? "Cliente: " + txtCliente.Text.Trim() : "";
        // Change is given only for cash, e.g. 500 received on a 376.50 total gives 123.50; other
        // methods pass 0.
        using var exito = new meldaza.FrmVentaExitosa(total, efectivo, metodo == "EFECTIVO" ? efectivo - total : 0, metodo, detalle);
        exito.ShowDialog(this);
        txtEfectivo.Clear();
        txtCliente.Clear();
    }

    /// <summary>
    /// Returns the reason a sale is refused, before anything is written, or "" once the sale is
    /// committed.
    /// </summary>
    internal string RegistrarVenta(string metodo, string efectivoTexto, string cliente, out decimal efectivo)
    {
        // efectivo stays 0 for methods other than EFECTIVO.
        efectivo = 0;
        decimal total = Total;
        if (Lineas.Rows.Count == 0)
            return "Agregue al menos un producto a la venta.";
        // Example: 350 received on a 376.50 total is refused, and so is text that is not a number.
        if (metodo == "EFECTIVO" && (!decimal.TryParse(efectivoTexto, out efectivo) || efectivo < total))
            return "El efectivo recibido no cubre el total.";
        if (metodo == "CREDITO" && string.IsNullOrWhiteSpace(cliente))
            return "Indique el cliente para la venta a credito.";

        using (SQLiteConnection conn = Database.ObtenerConexion())
        {
            conn.Open();
            using SQLiteTransaction transaction = conn.BeginTransaction();
            long ventaId;
            // The trailing SELECT in the same command returns the Id of the new Ventas row.
            using (var cmd = new SQLiteCommand("INSERT INTO Ventas (Fecha, Total, TipoPago, Cliente) VALUES (@f, @t, @m, @c); SELECT last_insert_rowid();", conn, transaction))
            {
                cmd.Parameters.AddWithValue("@f", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                cmd.Parameters.AddWithValue("@t", total);
                cmd.Parameters.AddWithValue("@m", metodo);
                // The client is stored only for credit sales; every other method stores "".
                cmd.Parameters.AddWithValue("@c", metodo == "CREDITO" ? cliente.Trim() : "");
                ventaId = Convert.ToInt64(cmd.ExecuteScalar());
            }

            foreach (DataRow linea in Lineas.Rows)
            {
                using var cmd = new SQLiteCommand(@"
INSERT INTO DetalleVentas (VentaId, ProductoId, Cantidad, PrecioUnitario) VALUES (@v, @p, @c, @pu);
UPDATE Productos SET Stock = IFNULL(Stock,0) - @c WHERE Id=@p;", conn, transaction);
                cmd.Parameters.AddWithValue("@v", ventaId);
                cmd.Parameters.AddWithValue("@p", linea["ProductoId"]);
                cmd.Parameters.AddWithValue("@c", linea["Cantidad"]);
                cmd.Parameters.AddWithValue("@pu", linea["Precio"]);
                cmd.ExecuteNonQuery();
            }

            // The sync mark is written inside the same transaction, so it exists only when the
            // sale itself commits.
            Database.EnqueueSaleSync(conn, transaction, ventaId);
            transaction.Commit();
        }

        return "";
    }

    /// <summary>
    /// Reads on a new connection after the commit. A null Stock gives 0, and a missing product
    /// makes ExecuteScalar return null, which Convert.ToInt32 also turns into 0.
    /// </summary>
    private static int LeerStock(int productoId)
    {
        using (SQLiteConnection conn = Database.ObtenerConexion())
        {
            conn.Open();
            using var cmd = new SQLiteCommand("SELECT IFNULL(Stock,0) FROM Productos WHERE Id=@id", conn);
            cmd.Parameters.AddWithValue("@id", productoId);
            return Convert.ToInt32(cmd.ExecuteScalar());
        }
    }
}
