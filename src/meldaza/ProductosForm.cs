/*
 * Lists the local products, adds a blank row to type a new one into (NUEVO), and saves the rows
 * added or edited in the grid through a data adapter whose commands take parameters.
 * Database's triggers stamp UpdatedAt and SyncStatus.
 */
using System.Data;
using System.Data.SQLite;

namespace Meldaza;

public class ProductosForm : Form
{
    /// <summary>
    /// One query both fills the table and serves as the adapter's select, from which
    /// SQLiteCommandBuilder derives the insert, update and delete commands; the key column Id must
    /// stay in it.
    /// </summary>
    private const string Consulta = "SELECT Id, Codigo, CodigoBarras, Nombre, Costo, Precio, Stock, Activo FROM Productos";

    internal readonly DataTable Productos = new();
    private readonly DataGridView grid = PrincipalForm.CrearGrid();

    public ProductosForm()
    {
        PrincipalForm.AplicarEstilo(this, "Productos", new Size(900, 560));
        Cargar();

        grid.DataSource = Productos;
        Controls.Add(grid);

        var btnGuardar = PrincipalForm.CrearBoton("GUARDAR", Color.FromArgb(40, 190, 110));
        btnGuardar.Dock = DockStyle.Bottom;
        btnGuardar.Click += (s, e) =>
        {
            try
            {
                Guardar();
                // Rebinds after Guardar's reload so the grid shows the refreshed rows.
                grid.DataSource = null;
                grid.DataSource = Productos;
                MessageBox.Show("Productos guardados.", "Productos", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudieron guardar los productos: " + ex.Message, "Productos", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };
        Controls.Add(btnGuardar);

        var btnNuevo = PrincipalForm.CrearBoton("NUEVO", Color.FromArgb(30, 58, 138));
        btnNuevo.Dock = DockStyle.Bottom;
        btnNuevo.Click += (s, e) => Nuevo();
        Controls.Add(btnNuevo);
        // Grid columns exist only once the bound grid has generated them, hence Load. Id is set by
        // the database, so it is never typed.
        Load += (s, e) => grid.Columns["Id"].ReadOnly = true;
    }

    internal void Nuevo()
    {
        DataRow fila = Productos.NewRow();
        Productos.Rows.Add(fila);
        grid.Focus();
        // Moves the cursor to the Codigo cell of the grid row bound to the new DataRow; First
        // throws if no row is bound to it.
        grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().First(r => ((DataRowView)r.DataBoundItem).Row == fila).Cells["Codigo"];
    }

    internal void Guardar()
    {
        using (SQLiteConnection conn = Database.ObtenerConexion())
        using (var adapter = new SQLiteDataAdapter(Consulta, conn))
        using (var builder = new SQLiteCommandBuilder(adapter) { ConflictOption = ConflictOption.OverwriteChanges })
        {
            // The adapter opens and closes the connection itself and writes each row according to
            // its RowState.
            adapter.Update(Productos);
        }

        // The reload brings database-assigned Ids and trigger values into the table and leaves
        // every row Unchanged.
        Cargar();
    }

    private void Cargar()
    {
        // Cleared first so that a reload replaces the old rows instead of appending to them.
        Productos.Clear();
        using (SQLiteConnection conn = Database.ObtenerConexion())
        using (var adapter = new SQLiteDataAdapter(Consulta, conn))
            adapter.Fill(Productos);
    }
}
