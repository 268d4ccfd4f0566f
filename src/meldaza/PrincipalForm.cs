/*
 * The main window: shows the business name and the signed-in user and role, starts the automatic
 * backups for the window's life, checks for updates once when first shown, and holds one button
 * per job. The cash-register figures are read and written here with parameters.
 */
using System.Data.SQLite;

namespace Meldaza;

public class PrincipalForm : Form
{
    /// <summary>
    /// Created with the window and started at the end of the constructor.
    /// </summary>
    private readonly AutoBackupService autoBackup = new();
    private readonly FlowLayoutPanel botones;
    /// <summary>
    /// The signed-in user is recorded on register openings, movements and closings.
    /// </summary>
    private readonly string usuario;

    public PrincipalForm(string usuario, string rol)
    {
        this.usuario = usuario;
        AplicarEstilo(this, "POP Punto de Venta", new Size(960, 600));
        Padding = new Padding(24);

        // Only the business name is used; the second value is discarded.
        var (nombreNegocio, _) = Database.ObtenerDatosNegocio();
        var encabezado = new Panel { Dock = DockStyle.Top, Height = 96, BackColor = Color.FromArgb(20, 25, 45) };
        encabezado.Controls.Add(new Label { Text = nombreNegocio, Font = new Font("Segoe UI", 18, FontStyle.Bold), ForeColor = Color.White, AutoSize = true, Location = new Point(20, 14) });
        encabezado.Controls.Add(new Label { Text = "Usuario: " + usuario + "    Rol: " + rol, ForeColor = Color.Silver, AutoSize = true, Location = new Point(22, 60) });

        botones = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(0, 18, 0, 0) };
        // botones is added before encabezado, so the header docks at the top first and the buttons
        // fill the space below it.
        Controls.Add(botones);
        Controls.Add(encabezado);

        AgregarBoton("ABRIR CAJA", Color.FromArgb(40, 190, 110), AbrirCaja);
        AgregarBoton("ENTRADA / SALIDA", Color.FromArgb(30, 58, 138), MovimientoCaja);
        AgregarBoton("CERRAR CAJA", Color.FromArgb(200, 50, 50), CerrarCaja);
        AgregarBoton("PRODUCTOS", Color.FromArgb(30, 58, 138), () => new ProductosForm().ShowDialog(this));
        AgregarBoton("NUEVA VENTA", Color.FromArgb(40, 190, 110), () => new VentaForm().ShowDialog(this));
        // The async lambda runs as an Action, so the click returns at the first await and the
        // message box appears when the sync ends. Each click builds a new service from freshly
        // loaded settings.
        AgregarBoton("SINCRONIZAR PRODUCTOS", Color.FromArgb(255, 140, 0), async () => Informar("Productos", (await new FirebaseProductSyncService(FirebaseSettings.Load()).SynchronizeAsync()).ToUserMessage()));
        AgregarBoton("SUBIR PRODUCTOS LOCALES", Color.FromArgb(255, 140, 0), async () => Informar("Productos", (await new FirebaseProductSyncService(FirebaseSettings.Load()).UploadLocalProductsToFirestoreAsync()).ToUserMessage()));
        AgregarBoton("SINCRONIZAR VENTAS", Color.FromArgb(255, 140, 0), async () => Informar("Ventas", (await new FirebaseSalesSyncService(FirebaseSettings.Load()).SyncPendingSalesAsync()).ToUserMessage()));
        AgregarBoton("EMPLEADOS", Color.FromArgb(30, 58, 138), () => new EmpleadosForm().ShowDialog(this));
        // Backups open modeless, unlike the other windows, so the main window stays usable.
        AgregarBoton("RESPALDOS", Color.FromArgb(30, 58, 138), () => new RespaldosForm().Show(this));
        // The manual check passes true; the check on Shown below passes false.
        AgregarBoton("BUSCAR ACTUALIZACIONES", Color.FromArgb(30, 58, 138), async () => await new UpdateService().CheckForUpdatesAsync(this, true));
        AgregarBoton("CONFIGURACION", Color.FromArgb(30, 58, 138), () => new ConfiguracionForm().ShowDialog(this));
        AgregarBoton("BORRAR HISTORIAL", Color.FromArgb(200, 50, 50), BorrarHistorial);

        autoBackup.Iniciar();
        Shown += async (s, e) => await new UpdateService().CheckForUpdatesAsync(this, false);
    }

    /// <summary>
    /// Buttons appear in the order of these calls, each 210×56 with 14-pixel right and bottom gaps.
    /// </summary>
    private void AgregarBoton(string texto, Color color, Action accion)
    {
        var boton = CrearBoton(texto, color);
        boton.Size = new Size(210, 56);
        boton.Margin = new Padding(0, 0, 14, 14);
        boton.Click += (s, e) => accion();
        botones.Controls.Add(boton);
    }

    private static void Informar(string titulo, string mensaje)
    {
        MessageBox.Show(mensaje, titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void BorrarHistorial()
    {
        // Any answer other than Yes leaves the history untouched.
        if (MessageBox.Show("Se borraran todas las ventas, cajas e historial de usuarios. Continuar?", "Borrar historial", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;

        Database.BorrarHistorial();
        Informar("Borrar historial", "Historial borrado.");
    }

    private void AbrirCaja()
    {
        // At most one register is opened through this path: it refuses while one is open.
        if (ObtenerCajaAbierta() != null)
        {
            MessageBox.Show("Ya hay una caja abierta.", "Caja", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var apertura = new AperturaCajaForm();
        // A cancelled opening dialog writes nothing.
        if (apertura.ShowDialog(this) != DialogResult.OK)
            return;

        AbrirCaja(usuario, apertura.MontoInicial);
        MessageBox.Show("Caja abierta.", "Caja", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void MovimientoCaja()
    {
        var caja = CajaAbiertaOAviso();
        if (caja == null)
            return;

        // The open register's Id is a SQLite long and is narrowed to int for the dialog.
        using var movimiento = new MovimientoCajaForm((int)caja.Value, usuario);
        if (movimiento.ShowDialog(this) == DialogResult.OK)
            MessageBox.Show("Movimiento registrado.", "Caja", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void CerrarCaja()
    {
        var caja = CajaAbiertaOAviso();
        if (caja == null)
            return;

        // The figures are computed before the dialog, and the same tuple is written on
        // confirmation, so the stored closing matches what the cashier saw. A cancel leaves the
        // register ABIERTA.
        var c = CalcularCierre(caja.Value);
        using var cierre = new CierreCajaForm(usuario, c.MontoInicial, c.Ventas, c.Efectivo, c.TarjetaTransferencia, c.Credito, c.Entradas, c.Salidas, c.Total);
        if (cierre.ShowDialog(this) != DialogResult.OK)
            return;

        CerrarCaja(caja.Value, c);
        MessageBox.Show("Caja cerrada.", "Caja", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private static long? CajaAbiertaOAviso()
    {
        var caja = ObtenerCajaAbierta();
        if (caja == null)
            MessageBox.Show("No hay una caja abierta.", "Caja", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return caja;
    }

    /// <summary>
    /// The register still open (Estado 'ABIERTA'), or null when there is none.
    /// </summary>
    internal static long? ObtenerCajaAbierta()
    {
        using (SQLiteConnection conn = Database.ObtenerConexion())
        {
            conn.Open();
            // If several registers are open, the one with the highest Id wins. With no row
            // ExecuteScalar gives null, and the pattern match returns null.
            using var cmd = new SQLiteCommand("SELECT Id FROM Caja WHERE Estado='ABIERTA' ORDER BY Id DESC LIMIT 1", conn);
            return cmd.ExecuteScalar() is long id ? id : null;
        }
    }

    internal static void AbrirCaja(string usuario, decimal montoInicial)
    {
        using (SQLiteConnection conn = Database.ObtenerConexion())
        {
            conn.Open();
            using var cmd = new SQLiteCommand("INSERT INTO Caja (FechaApertura, Usuario, MontoInicial, Estado) VALUES (@f, @u, @m, 'ABIERTA')", conn);
            // This fixed-width format makes text comparison chronological. CalcularCierre depends
            // on it when it compares Ventas.Fecha, which VentaForm writes the same way, with
            // FechaApertura.
            cmd.Parameters.AddWithValue("@f", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            cmd.Parameters.AddWithValue("@u", usuario);
            cmd.Parameters.AddWithValue("@m", montoInicial);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Sales since the register opened, by payment type, its entradas and salidas, and the cash in
    /// the drawer: opening amount plus cash sales plus cash entradas less cash salidas.
    /// </summary>
    internal static (decimal MontoInicial, decimal Ventas, decimal Efectivo, decimal TarjetaTransferencia, decimal Credito, decimal Entradas, decimal Salidas, decimal Total) CalcularCierre(long cajaId)
    {
        using (SQLiteConnection conn = Database.ObtenerConexion())
        {
            conn.Open();
            // Sales are matched by time since the opening, not by register, while movements are
            // matched by CajaId. IFNULL turns an empty sum into 0.
            using var cmd = new SQLiteCommand(@"
SELECT c.MontoInicial,
       (SELECT IFNULL(SUM(Total),0) FROM Ventas WHERE Fecha >= c.FechaApertura) AS Ventas,
       (SELECT IFNULL(SUM(Total),0) FROM Ventas WHERE Fecha >= c.FechaApertura AND TipoPago='EFECTIVO') AS Efectivo,
       (SELECT IFNULL(SUM(Total),0) FROM Ventas WHERE Fecha >= c.FechaApertura AND TipoPago IN ('TARJETA','TRANSFERENCIA')) AS Tarjeta,
       (SELECT IFNULL(SUM(Total),0) FROM Ventas WHERE Fecha >= c.FechaApertura AND TipoPago='CREDITO') AS Credito,
       (SELECT IFNULL(SUM(Monto),0) FROM MovimientosCaja WHERE CajaId=c.Id AND Tipo='ENTRADA') AS Entradas,
       (SELECT IFNULL(SUM(Monto),0) FROM MovimientosCaja WHERE CajaId=c.Id AND Tipo='SALIDA') AS Salidas,
       (SELECT IFNULL(SUM(CASE WHEN Tipo='ENTRADA' THEN Monto ELSE -Monto END),0) FROM MovimientosCaja WHERE CajaId=c.Id AND MetodoPago='EFECTIVO') AS NetoEfectivo
FROM Caja c
WHERE c.Id=@id", conn);
            cmd.Parameters.AddWithValue("@id", cajaId);
            using var r = cmd.ExecuteReader();
            r.Read();
            // Each call converts one column of the current row; MontoInicial is read twice.
            decimal D(string columna) => Convert.ToDecimal(r[columna]);
            // Example: opening 1000, cash sales 2500, cash entrada 300 and cash salida 200 give
            // NetoEfectivo 100 and Total 3600. Card, transfer and credit sales, and movements not
            // paid in EFECTIVO, stay out of Total.
            return (D("MontoInicial"), D("Ventas"), D("Efectivo"), D("Tarjeta"), D("Credito"), D("Entradas"), D("Salidas"), D("MontoInicial") + D("Efectivo") + D("NetoEfectivo"));
        }
    }

    internal static void CerrarCaja(long cajaId, (decimal MontoInicial, decimal Ventas, decimal Efectivo, decimal TarjetaTransferencia, decimal Credito, decimal Entradas, decimal Salidas, decimal Total) cierre)
    {
        using (SQLiteConnection conn = Database.ObtenerConexion())
        {
            conn.Open();
            // MontoFinal stores the cash total. Setting Estado to CERRADA stops ObtenerCajaAbierta
            // from returning this register.
            using var cmd = new SQLiteCommand("UPDATE Caja SET FechaCierre=@f, Ventas=@v, Entradas=@e, Salidas=@s, MontoFinal=@t, Estado='CERRADA' WHERE Id=@id", conn);
            cmd.Parameters.AddWithValue("@f", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            cmd.Parameters.AddWithValue("@v", cierre.Ventas);
            cmd.Parameters.AddWithValue("@e", cierre.Entradas);
            cmd.Parameters.AddWithValue("@s", cierre.Salidas);
            cmd.Parameters.AddWithValue("@t", cierre.Total);
            cmd.Parameters.AddWithValue("@id", cajaId);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// The dark palette and Segoe UI font of the login and cash-register forms, for the forms of
    /// the main window.
    /// </summary>
    internal static void AplicarEstilo(Form form, string titulo, Size tamano)
    {
        // Sets only title, size, centering, colors and font; callers such as ConfiguracionForm set
        // their own border style.
        form.Text = titulo;
        form.Size = tamano;
        form.StartPosition = FormStartPosition.CenterScreen;
        form.BackColor = Color.FromArgb(11, 17, 30);
        form.ForeColor = Color.White;
        form.Font = new Font("Segoe UI", 10);
    }

    internal static Button CrearBoton(string texto, Color color)
    {
        // The 170×40 default is overridden by callers that need other sizes.
        return new Button
        {
            Text = texto,
            BackColor = color,
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            Size = new Size(170, 40),
            FlatAppearance = { BorderSize = 0 }
        };
    }

    /// <summary>
    /// The grid is built with AllowUserToAddRows off, which is why ProductosForm adds rows through
    /// its NUEVO button.
    /// </summary>
    internal static DataGridView CrearGrid()
    {
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            BackgroundColor = Color.FromArgb(15, 23, 42),
            GridColor = Color.FromArgb(30, 58, 138),
            BorderStyle = BorderStyle.None,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            AllowUserToAddRows = false,
            EnableHeadersVisualStyles = false
        };
        grid.DefaultCellStyle.BackColor = Color.FromArgb(20, 25, 45);
        grid.DefaultCellStyle.ForeColor = Color.White;
        grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(30, 58, 138);
        grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
        return grid;
    }
}
