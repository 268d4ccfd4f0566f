/*
 * Keeps the point-of-sale app's local SQLite database in the user's local application data folder,
 * creates the file on first use and hands out new connections that are not yet open. Inicializar
 * has to run before other code relies on the schema. It backs up an existing non-empty file,
 * creates every table, adds the columns that older files lack, installs the product sync triggers,
 * seeds a first settings row and two users, and then hashes any stored password that is not
 * already a hash. Most other public methods open their own connection to read or write the
 * settings row with Id 1, record cash-drawer movements or erase sale history. EnqueueSaleSync is
 * the exception: it runs inside the caller's connection and transaction to mark a sale for cloud
 * upload.
 */
using System;
using System.Data.SQLite;
using System.IO;

namespace Meldaza
{
    /// <summary>
    /// All members are static and share the three path fields below, so every caller in the process
    /// works against the same single database file.
    /// </summary>
    public static class Database
    {
        /// <summary>
        /// Per-user folder that holds the database file; the static constructor creates it when it
        /// is absent.
        /// </summary>
        private static readonly string folderPath =
            Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                "POP POS");

        /// <summary>
        /// Full path of the database file; the static constructor and the pre-migration backup
        /// check both test it.
        /// </summary>
        private static readonly string dbPath =
            Path.Combine(folderPath, "pos_system.db");

        /// <summary>
        /// Built once from dbPath; every connection from ObtenerConexion uses it, so changing this
        /// value moves all reads and writes at once.
        /// </summary>
        private static readonly string connectionString =
            "Data Source=" + dbPath + ";Version=3;";

        /// <summary>
        /// Runs once, before the first use of any member, so the folder and a file always exist by
        /// the time a connection opens. The file may still be empty at that point. An exception
        /// thrown here surfaces as a TypeInitializationException on every later use of the class.
        /// </summary>
        static Database()
        {
            if (!Directory.Exists(folderPath))
                Directory.CreateDirectory(folderPath);

            // The file is created only when it is absent, so an existing database is never
            // replaced. On a first run the new file is zero-length, and the backup step relies on
            // that to skip it.
            if (!File.Exists(dbPath))
                SQLiteConnection.CreateFile(dbPath);
        }

        /// <summary>
        /// Obtiene el nombre del negocio y ruta del logo desde la configuración.
        /// </summary>
        public static (string NombreNegocio, string RutaLogo) ObtenerDatosNegocio()
        {
            // Reads only the settings row with Id 1 and falls back to the hard-coded defaults when
            // that row does not exist.
            using (SQLiteConnection conn = ObtenerConexion())
            {
                conn.Open();

                using (SQLiteCommand cmd = new SQLiteCommand(@"
        SELECT NombreNegocio, RutaLogo
        FROM Configuracion
        WHERE Id = 1", conn))
                using (SQLiteDataReader r = cmd.ExecuteReader())
                {
                    if (r.Read())
                    {
                        // A NULL column comes back as DBNull, which converts to an empty string,
                        // so the ?? default here applies only when the indexer itself returns
                        // null.
                        string nombre = r["NombreNegocio"]?.ToString() ?? "MI NEGOCIO";
                        string logo = r["RutaLogo"]?.ToString() ?? "";
                        return (nombre, logo);
                    }
                }
            }

            // Reached when the query returns no row, for example if the seed row was never
            // inserted or has been deleted.
            return ("MI NEGOCIO", "");
        }

        /// <summary>
        /// Elimina todas las ventas, sus detalles, las cajas y el historial de usuarios.
        /// No borra Productos, Usuarios ni Clientes.
        /// </summary>
        public static void BorrarHistorial()
        {
            // Each statement runs on its own, with no transaction. If a delete fails partway
            // through, the tables handled before it are already empty.
            using (SQLiteConnection conn = ObtenerConexion())
            {
                conn.Open();

                // Only these four tables are emptied. Rows in MovimientosCaja, Devoluciones,
                // SyncQueue and the purchase tables are kept, even where they refer to sale or
                // cash-drawer ids that no longer exist.
                string[] tablas = new[] { "DetalleVentas", "Ventas", "Caja", "HistorialUsuarios" };

                foreach (var tabla in tablas)
                {
                    ExecuteNonQuery(conn, $"DELETE FROM {tabla};");
                    // Removing the table's sqlite_sequence entry resets its AUTOINCREMENT counter,
                    // so the next sale, detail or cash-drawer row starts again at Id 1. For a
                    // table that never had a row, nothing is deleted.
                    ExecuteNonQuery(conn, $"DELETE FROM sqlite_sequence WHERE name='{tabla}';");
                }
            }
        }

        /// <summary>
        /// Returns a new connection that is not yet open. The caller owns it, must call Open and
        /// should dispose it.
        /// </summary>
        public static SQLiteConnection ObtenerConexion()
        {
            return new SQLiteConnection(connectionString);
        }

        /// <summary>
        /// The order matters: backup, then table creation, then column migration, then triggers,
        /// then seed data, then password hashing. Each step depends on the schema the earlier steps
        /// leave behind. Every step is guarded by IF NOT EXISTS, an existence check or a row count,
        /// so calling this on every start is meant to change only what is missing.
        /// </summary>
        public static void Inicializar()
        {
            // Runs before the connection opens and before any DDL, so the copy reflects the
            // database as it was before this run's schema changes.
            CrearBackupAntesDeMigracion();

            using (SQLiteConnection conn = ObtenerConexion())
            {
                conn.Open();

                // Bitácora de reapertura/retiro de caja
                using (SQLiteCommand cmd = new SQLiteCommand(@"
CREATE TABLE IF NOT EXISTS MovimientosCaja (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    CajaId INTEGER,
    Fecha TEXT,
    Tipo TEXT,
    Monto REAL,
    Motivo TEXT,
    Usuario TEXT,
    MetodoPago TEXT DEFAULT 'EFECTIVO'
);", conn))
                    cmd.ExecuteNonQuery();

                // Historial de usuarios
                using (SQLiteCommand cmd = new SQLiteCommand(@"
CREATE TABLE IF NOT EXISTS HistorialUsuarios (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Usuario TEXT,
    Accion TEXT,
    Fecha TEXT
);", conn))
                    cmd.ExecuteNonQuery();

                // ============================
                // 🔥 MOVIMIENTOS DE INVENTARIO
                // ============================
                string movimientosInventario = @"
CREATE TABLE IF NOT EXISTS MovimientosInventario(
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ProductoId INTEGER,
    Producto TEXT,
    Tipo TEXT,
    Cantidad INTEGER,
    Fecha TEXT
);";
                // The first three tables are created with inline command blocks, and the rest are
                // collected as strings and run further down through ExecuteNonQuery. Both paths
                // issue the same kind of CREATE TABLE IF NOT EXISTS statement.
                using (SQLiteCommand cmd = new SQLiteCommand(movimientosInventario, conn))
                    cmd.ExecuteNonQuery();

                // ============================
                // TABLA PRODUCTOS
                // ============================
                string productos = @"
CREATE TABLE IF NOT EXISTS Productos (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Codigo TEXT UNIQUE,
    CodigoBarras TEXT,
    Nombre TEXT,
    Costo REAL DEFAULT 0,
    Precio REAL,
    Stock INTEGER
);";

                // The base sale row; payment type, customer, return state and cloud columns are
                // added later through EnsureColumn.
                string ventas = @"
                CREATE TABLE IF NOT EXISTS Ventas (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Fecha TEXT,
                    Total REAL
                );";

                // One row per product line of a sale, linked only by VentaId, with no declared
                // foreign key.
                string detalleVentas = @"
                CREATE TABLE IF NOT EXISTS DetalleVentas (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    VentaId INTEGER,
                    ProductoId INTEGER,
                    Cantidad INTEGER,
                    PrecioUnitario REAL
                );";

                // One row per returned line, carrying the sale and detail ids plus copies of the
                // product name and price at the time of the return.
                string devoluciones = @"
CREATE TABLE IF NOT EXISTS Devoluciones (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    VentaId INTEGER NOT NULL,
    DetalleVentaId INTEGER,
    ProductoId INTEGER,
    ProductoNombre TEXT,
    Cantidad INTEGER DEFAULT 0,
    PrecioUnitario REAL DEFAULT 0,
    Monto REAL DEFAULT 0,
    Motivo TEXT,
    TipoPago TEXT,
    Cliente TEXT,
    Fecha TEXT,
    Usuario TEXT
);";

                // Usuario is UNIQUE, so inserting a second account with the same login fails.
                // Password starts as whatever is inserted and is rewritten to a hash by
                // MigrateUserPasswordHashes.
                string usuarios = @"
                CREATE TABLE IF NOT EXISTS Usuarios (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Nombre TEXT,
                    Usuario TEXT UNIQUE,
                    Password TEXT,
                    Rol TEXT,
                    Activo INTEGER
                );";

                // The code reads and updates only the row with Id 1. In an empty table, the seed
                // insert in InsertarDatosBase receives that Id from AUTOINCREMENT.
                string configuracionNueva = @"
                CREATE TABLE IF NOT EXISTS Configuracion (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    NombreNegocio TEXT,
                    Telefono TEXT,
                    Direccion TEXT,
                    MensajeTicket TEXT,
                    RutaLogo TEXT,
                    Impresora TEXT,
                    Papel TEXT,
                    Fuente TEXT,
                    TamanoFuente INTEGER,
                    AnchoPapel INTEGER,
                    MostrarLogo INTEGER,
                    FacturaGrande INTEGER
                );";

                // One row per cash-drawer session. The running totals default to 0, so a newly
                // opened drawer reads as zero until the amounts are written.
                string cajaNueva = @"
CREATE TABLE IF NOT EXISTS Caja (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    FechaApertura TEXT,
    FechaCierre TEXT,
    Usuario TEXT,

    MontoInicial REAL DEFAULT 0,
    Ventas REAL DEFAULT 0,

    Entradas REAL DEFAULT 0,
    Salidas REAL DEFAULT 0,

    MontoReal REAL DEFAULT 0,
    Diferencia REAL DEFAULT 0,

    MontoFinal REAL DEFAULT 0,

    Estado TEXT
);";
                // LimiteCredito and BalancePendiente default to 0, so a customer created without
                // them has no credit limit and owes nothing.
                string clientes = @"
CREATE TABLE IF NOT EXISTS Clientes (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Nombre TEXT,
    Telefono TEXT,
    Cedula TEXT,
    Direccion TEXT,
    LimiteCredito REAL DEFAULT 0,
    BalancePendiente REAL DEFAULT 0
);";


                // Estado starts at 'Recibido' for each new repair unless the insert gives another
                // value.
                string reparaciones = @"
CREATE TABLE IF NOT EXISTS Reparaciones (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Cliente TEXT,
    Telefono TEXT,
    TipoEquipo TEXT,
    Marca TEXT,
    Modelo TEXT,
    ImeiSerial TEXT,
    TipoReparacion TEXT,
    DescripcionProblema TEXT,
    ObservacionesTecnico TEXT,
    PrecioTotal REAL DEFAULT 0,
    MontoAbonado REAL DEFAULT 0,
    MontoPendiente REAL DEFAULT 0,
    Estado TEXT DEFAULT 'Recibido',
    FechaRecepcion TEXT,
    FechaEstimadaEntrega TEXT,
    FechaEntrega TEXT,
    UsuarioRecibio TEXT,
    FechaActualizacion TEXT
);";

                // Activo defaults to 1, so a supplier counts as active unless the insert says
                // otherwise.
                string proveedores = @"
CREATE TABLE IF NOT EXISTS Proveedores (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Nombre TEXT NOT NULL,
    Telefono TEXT,
    RncCedula TEXT,
    Direccion TEXT,
    Contacto TEXT,
    BalancePendiente REAL DEFAULT 0,
    Activo INTEGER DEFAULT 1,
    FechaCreacion TEXT,
    FechaActualizacion TEXT
);";

                // A purchase defaults to cash terms, a cash method and the state 'PENDIENTE' when
                // the insert leaves those columns out.
                string compras = @"
CREATE TABLE IF NOT EXISTS Compras (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ProveedorId INTEGER,
    ProveedorNombre TEXT,
    Fecha TEXT,
    Total REAL DEFAULT 0,
    MontoPagado REAL DEFAULT 0,
    MontoPendiente REAL DEFAULT 0,
    TipoPago TEXT DEFAULT 'CONTADO',
    MetodoPago TEXT DEFAULT 'EFECTIVO',
    Estado TEXT DEFAULT 'PENDIENTE',
    Nota TEXT,
    Usuario TEXT,
    FechaActualizacion TEXT
);";

                // Line items of a purchase, linked by CompraId; Subtotal is a stored value, not a
                // computed column.
                string detalleCompras = @"
CREATE TABLE IF NOT EXISTS DetalleCompras (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    CompraId INTEGER,
    ProductoId INTEGER,
    ProductoNombre TEXT,
    CostoUnitario REAL DEFAULT 0,
    Cantidad INTEGER DEFAULT 0,
    Subtotal REAL DEFAULT 0
);";

                // Payments made to a supplier, optionally tied to one purchase through CompraId.
                string abonosProveedores = @"
CREATE TABLE IF NOT EXISTS AbonosProveedores (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ProveedorId INTEGER,
    CompraId INTEGER,
    Fecha TEXT,
    Monto REAL DEFAULT 0,
    MetodoPago TEXT DEFAULT 'EFECTIVO',
    Nota TEXT,
    Usuario TEXT
);";

                // Outbound cloud sync queue. CreatedAt and UpdatedAt default to the current UTC
                // time as ISO-8601 text with milliseconds, using strftime's %f. EnqueueSaleSync
                // adds rows with EntityType 'venta' and Action 'upsert'.
                string syncQueue = @"
CREATE TABLE IF NOT EXISTS SyncQueue (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    EntityType TEXT NOT NULL,
    EntityId INTEGER NOT NULL,
    Action TEXT NOT NULL,
    Payload TEXT,
    SyncStatus TEXT NOT NULL DEFAULT 'pending',
    Attempts INTEGER NOT NULL DEFAULT 0,
    LastError TEXT,
    CreatedAt TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ','now')),
    UpdatedAt TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ','now'))
);";

                // CREATE TABLE IF NOT EXISTS leaves an existing table exactly as it is, so a table
                // created by an older definition keeps its old column set. The EnsureColumn calls
                // that follow add what it lacks.
                ExecuteNonQuery(conn, productos);
                ExecuteNonQuery(conn, ventas);
                ExecuteNonQuery(conn, detalleVentas);
                ExecuteNonQuery(conn, devoluciones);
                ExecuteNonQuery(conn, usuarios);
                ExecuteNonQuery(conn, configuracionNueva);
                ExecuteNonQuery(conn, cajaNueva);
                ExecuteNonQuery(conn, clientes);
                ExecuteNonQuery(conn, reparaciones);
                ExecuteNonQuery(conn, proveedores);
                ExecuteNonQuery(conn, compras);
                ExecuteNonQuery(conn, detalleCompras);
                ExecuteNonQuery(conn, abonosProveedores);
                ExecuteNonQuery(conn, syncQueue);

                // Each call adds a column only when it is missing, so on a database that is
                // already current these are all no-ops. SQLite applies a constant DEFAULT to rows
                // that already exist when the column is added.
                EnsureColumn(conn, "Productos", "Costo", "REAL DEFAULT 0");
                EnsureColumn(conn, "Productos", "Imagen", "TEXT");
                EnsureColumn(conn, "Productos", "CodigoBarras", "TEXT");
                EnsureColumn(conn, "Productos", "CloudId", "TEXT");
                EnsureColumn(conn, "Productos", "CloudUpdatedAt", "TEXT");
                // Products that existed before this column read 'local'; the sync triggers switch
                // rows to 'pending' when they are inserted or updated later.
                EnsureColumn(conn, "Productos", "SyncStatus", "TEXT DEFAULT 'local'");
                EnsureColumn(conn, "Productos", "UpdatedAt", "TEXT");
                EnsureColumn(conn, "Productos", "Activo", "INTEGER DEFAULT 1");
                EnsureColumn(conn, "Caja", "Entradas", "REAL DEFAULT 0");
                EnsureColumn(conn, "Caja", "Salidas", "REAL DEFAULT 0");
                EnsureColumn(conn, "Caja", "MontoReal", "REAL DEFAULT 0");
                EnsureColumn(conn, "Caja", "Diferencia", "REAL DEFAULT 0");
                // Sales recorded before this column existed are treated as 'EFECTIVO'.
                EnsureColumn(conn, "Ventas", "TipoPago", "TEXT DEFAULT 'EFECTIVO'");
                EnsureColumn(conn, "Ventas", "CloudId", "TEXT");
                EnsureColumn(conn, "Ventas", "CloudUpdatedAt", "TEXT");
                EnsureColumn(conn, "Ventas", "SyncStatus", "TEXT DEFAULT 'local'");
                EnsureColumn(conn, "Ventas", "NegocioId", "TEXT");
                EnsureColumn(conn, "Ventas", "FirebaseUid", "TEXT");
                // Sales that existed before this column read 'Sin devolucion' until a return
                // updates them.
                EnsureColumn(conn, "Ventas", "EstadoDevolucion", "TEXT DEFAULT 'Sin devolucion'");
                EnsureColumn(conn, "Ventas", "Cliente", "TEXT");
                EnsureColumn(conn, "DetalleVentas", "CloudId", "TEXT");
                EnsureColumn(conn, "DetalleVentas", "CloudUpdatedAt", "TEXT");
                EnsureColumn(conn, "DetalleVentas", "SyncStatus", "TEXT DEFAULT 'local'");
                EnsureColumn(conn, "DetalleVentas", "NegocioId", "TEXT");
                EnsureColumn(conn, "DetalleVentas", "FirebaseUid", "TEXT");
                // Starts at 0 for every existing detail line.
                EnsureColumn(conn, "DetalleVentas", "CantidadDevuelta", "INTEGER DEFAULT 0");
                EnsureColumn(conn, "Clientes", "Cedula", "TEXT");
                EnsureColumn(conn, "MovimientosCaja", "MetodoPago", "TEXT DEFAULT 'EFECTIVO'");
                // Barcode and label settings; because each column has a default, the existing
                // settings row receives a full set of values without an UPDATE.
                EnsureColumn(conn, "Configuracion", "CodigoBarrasAuto", "INTEGER DEFAULT 1");
                EnsureColumn(conn, "Configuracion", "CodigoBarrasPrefijo", "TEXT DEFAULT 'POP'");
                EnsureColumn(conn, "Configuracion", "CodigoBarrasLongitud", "INTEGER DEFAULT 12");
                EnsureColumn(conn, "Configuracion", "CodigoBarrasImprimirEtiquetas", "INTEGER DEFAULT 1");
                EnsureColumn(conn, "Configuracion", "CodigoBarrasTamanoEtiqueta", "TEXT DEFAULT '58x30'");
                EnsureColumn(conn, "Configuracion", "CodigoBarrasMostrarNombre", "INTEGER DEFAULT 1");
                EnsureColumn(conn, "Configuracion", "CodigoBarrasMostrarPrecio", "INTEGER DEFAULT 1");
                EnsureColumn(conn, "Configuracion", "CodigoBarrasCantidadEtiquetas", "INTEGER DEFAULT 1");
                // These repeat every column in the Reparaciones definition, so a table created by
                // an earlier, shorter definition gains the rest. On a new database each check
                // finds the column and adds nothing.
                EnsureColumn(conn, "Reparaciones", "Cliente", "TEXT");
                EnsureColumn(conn, "Reparaciones", "Telefono", "TEXT");
                EnsureColumn(conn, "Reparaciones", "TipoEquipo", "TEXT");
                EnsureColumn(conn, "Reparaciones", "Marca", "TEXT");
                EnsureColumn(conn, "Reparaciones", "Modelo", "TEXT");
                EnsureColumn(conn, "Reparaciones", "ImeiSerial", "TEXT");
                EnsureColumn(conn, "Reparaciones", "TipoReparacion", "TEXT");
                EnsureColumn(conn, "Reparaciones", "DescripcionProblema", "TEXT");
                EnsureColumn(conn, "Reparaciones", "ObservacionesTecnico", "TEXT");
                EnsureColumn(conn, "Reparaciones", "PrecioTotal", "REAL DEFAULT 0");
                EnsureColumn(conn, "Reparaciones", "MontoAbonado", "REAL DEFAULT 0");
                EnsureColumn(conn, "Reparaciones", "MontoPendiente", "REAL DEFAULT 0");
                EnsureColumn(conn, "Reparaciones", "Estado", "TEXT DEFAULT 'Recibido'");
                EnsureColumn(conn, "Reparaciones", "FechaRecepcion", "TEXT");
                EnsureColumn(conn, "Reparaciones", "FechaEstimadaEntrega", "TEXT");
                EnsureColumn(conn, "Reparaciones", "FechaEntrega", "TEXT");
                EnsureColumn(conn, "Reparaciones", "UsuarioRecibio", "TEXT");
                EnsureColumn(conn, "Reparaciones", "FechaActualizacion", "TEXT");
                // Added after the fact, Nombre has no NOT NULL constraint here, unlike in the
                // CREATE statement. SQLite does not allow ADD COLUMN NOT NULL without a non-null
                // default.
                EnsureColumn(conn, "Proveedores", "Nombre", "TEXT");
                EnsureColumn(conn, "Proveedores", "Telefono", "TEXT");
                EnsureColumn(conn, "Proveedores", "RncCedula", "TEXT");
                EnsureColumn(conn, "Proveedores", "Direccion", "TEXT");
                EnsureColumn(conn, "Proveedores", "Contacto", "TEXT");
                EnsureColumn(conn, "Proveedores", "BalancePendiente", "REAL DEFAULT 0");
                EnsureColumn(conn, "Proveedores", "Activo", "INTEGER DEFAULT 1");
                EnsureColumn(conn, "Proveedores", "FechaCreacion", "TEXT");
                EnsureColumn(conn, "Proveedores", "FechaActualizacion", "TEXT");
                EnsureColumn(conn, "Compras", "ProveedorId", "INTEGER");
                EnsureColumn(conn, "Compras", "ProveedorNombre", "TEXT");
                EnsureColumn(conn, "Compras", "Fecha", "TEXT");
                EnsureColumn(conn, "Compras", "Total", "REAL DEFAULT 0");
                EnsureColumn(conn, "Compras", "MontoPagado", "REAL DEFAULT 0");
                EnsureColumn(conn, "Compras", "MontoPendiente", "REAL DEFAULT 0");
                EnsureColumn(conn, "Compras", "TipoPago", "TEXT DEFAULT 'CONTADO'");
                EnsureColumn(conn, "Compras", "MetodoPago", "TEXT DEFAULT 'EFECTIVO'");
                EnsureColumn(conn, "Compras", "Estado", "TEXT DEFAULT 'PENDIENTE'");
                EnsureColumn(conn, "Compras", "Nota", "TEXT");
                EnsureColumn(conn, "Compras", "Usuario", "TEXT");
                EnsureColumn(conn, "Compras", "FechaActualizacion", "TEXT");
                EnsureColumn(conn, "DetalleCompras", "CompraId", "INTEGER");
                EnsureColumn(conn, "DetalleCompras", "ProductoId", "INTEGER");
                EnsureColumn(conn, "DetalleCompras", "ProductoNombre", "TEXT");
                EnsureColumn(conn, "DetalleCompras", "CostoUnitario", "REAL DEFAULT 0");
                EnsureColumn(conn, "DetalleCompras", "Cantidad", "INTEGER DEFAULT 0");
                EnsureColumn(conn, "DetalleCompras", "Subtotal", "REAL DEFAULT 0");
                EnsureColumn(conn, "AbonosProveedores", "ProveedorId", "INTEGER");
                EnsureColumn(conn, "AbonosProveedores", "CompraId", "INTEGER");
                EnsureColumn(conn, "AbonosProveedores", "Fecha", "TEXT");
                EnsureColumn(conn, "AbonosProveedores", "Monto", "REAL DEFAULT 0");
                EnsureColumn(conn, "AbonosProveedores", "MetodoPago", "TEXT DEFAULT 'EFECTIVO'");
                EnsureColumn(conn, "AbonosProveedores", "Nota", "TEXT");
                EnsureColumn(conn, "AbonosProveedores", "Usuario", "TEXT");
                // Runs after the UpdatedAt, SyncStatus and Activo columns have been ensured,
                // because the trigger bodies write to them.
                EnsureProductSyncTriggers(conn);

                // Seeding comes after all schema steps. Password hashing comes after seeding, so
                // the plain-text passwords of the seeded users are hashed in the same run.
                InsertarDatosBase(conn);
                MigrateUserPasswordHashes(conn);
            }
        }

        /// <summary>
        /// Creates and disposes one command per statement on the given connection. No transaction
        /// is opened, so each statement commits on its own.
        /// </summary>
        private static void ExecuteNonQuery(SQLiteConnection conn, string sql)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                cmd.ExecuteNonQuery();
        }

        private static void CrearBackupAntesDeMigracion()
        {
            // Skips the backup when the file is missing or zero-length, which is what the static
            // constructor leaves on a first run, so there is no data to copy.
            if (!File.Exists(dbPath) || new FileInfo(dbPath).Length == 0)
                return;

            BackupManager.CrearBackupMigracionSilencioso(dbPath);
        }

        /// <summary>
        /// Works in two passes: it reads every user first and writes afterwards. This way no row is
        /// rewritten while the same table is still being read. Rows that already hold a hash are
        /// skipped, so running it again changes nothing.
        /// </summary>
        private static void MigrateUserPasswordHashes(SQLiteConnection conn)
        {
            // Holds the id and the new hash of each user whose password still needs hashing; it is
            // applied only after the reader is disposed.
            var updates = new System.Collections.Generic.List<(long Id, string Hash)>();

            using (SQLiteCommand cmd = new SQLiteCommand(
                "SELECT Id, IFNULL(Password,'') AS Password FROM Usuarios;",
                conn))
            using (SQLiteDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // IFNULL in the query turns a NULL password into an empty string, and an empty
                    // string is hashed like any other value.
                    string password = reader["Password"].ToString() ?? "";
                    // Values that PasswordSecurity.IsHash accepts are left as they are; every
                    // other value is passed to HashPassword.
                    if (PasswordSecurity.IsHash(password))
                        continue;

                    updates.Add((Convert.ToInt64(reader["Id"]), PasswordSecurity.HashPassword(password)));
                }
            }

            // Each user is updated by a separate statement with no transaction, so a failure
            // partway through leaves the earlier users already hashed.
            foreach (var update in updates)
            {
                using SQLiteCommand cmd = new SQLiteCommand(
                    "UPDATE Usuarios SET Password=@p WHERE Id=@id",
                    conn);
                cmd.Parameters.AddWithValue("@p", update.Hash);
                cmd.Parameters.AddWithValue("@id", update.Id);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Uses the caller's connection and transaction, so the sync marks and the queue row commit
        /// or roll back together with the sale they belong to. The caller keeps ownership of both
        /// and must commit. When there is no authenticated cloud session or no business id, nothing
        /// changes, and the sale keeps its default SyncStatus of 'local'.
        /// </summary>
        public static void EnqueueSaleSync(SQLiteConnection conn, SQLiteTransaction transaction, long ventaId)
        {
            if (!CloudSession.IsAuthenticated || string.IsNullOrWhiteSpace(CloudSession.NegocioId))
                return;

            // Stamps the sale with the current business and user ids and marks it 'pending', even
            // when it was already marked before.
            using (SQLiteCommand cmd = new SQLiteCommand(@"
UPDATE Ventas
SET SyncStatus='pending',
    NegocioId=@negocioId,
    FirebaseUid=@firebaseUid
WHERE Id=@ventaId;", conn, transaction))
            {
                cmd.Parameters.AddWithValue("@negocioId", CloudSession.NegocioId);
                cmd.Parameters.AddWithValue("@firebaseUid", CloudSession.Uid);
                cmd.Parameters.AddWithValue("@ventaId", ventaId);
                cmd.ExecuteNonQuery();
            }

            // Marks every detail line of the same sale in the same way, matched by VentaId.
            using (SQLiteCommand cmd = new SQLiteCommand(@"
UPDATE DetalleVentas
SET SyncStatus='pending',
    NegocioId=@negocioId,
    FirebaseUid=@firebaseUid
WHERE VentaId=@ventaId;", conn, transaction))
            {
                cmd.Parameters.AddWithValue("@negocioId", CloudSession.NegocioId);
                cmd.Parameters.AddWithValue("@firebaseUid", CloudSession.Uid);
                cmd.Parameters.AddWithValue("@ventaId", ventaId);
                cmd.ExecuteNonQuery();
            }

            // Skips adding a queue row when this sale already has one that is 'pending' or
            // 'failed'. For example, calling this twice for sale 42 stamps the rows again but
            // leaves only one queue entry. A sale whose earlier entry has any other status gets a
            // new row.
            using (SQLiteCommand cmd = new SQLiteCommand(@"
SELECT COUNT(*)
FROM SyncQueue
WHERE EntityType='venta'
  AND EntityId=@ventaId
  AND SyncStatus IN ('pending','failed');", conn, transaction))
            {
                cmd.Parameters.AddWithValue("@ventaId", ventaId);
                if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    return;
            }

            // Payload is left NULL and Attempts takes its default of 0. Both timestamps are set
            // explicitly to the same UTC ISO-8601 format the column defaults use.
            using (SQLiteCommand cmd = new SQLiteCommand(@"
INSERT INTO SyncQueue (EntityType, EntityId, Action, SyncStatus, CreatedAt, UpdatedAt)
VALUES ('venta', @ventaId, 'upsert', 'pending', strftime('%Y-%m-%dT%H:%M:%fZ','now'), strftime('%Y-%m-%dT%H:%M:%fZ','now'));", conn, transaction))
            {
                cmd.Parameters.AddWithValue("@ventaId", ventaId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The table, column and definition text are placed directly into the ALTER TABLE
        /// statement. Every call in this class passes fixed literals.
        /// </summary>
        private static void EnsureColumn(SQLiteConnection conn, string table, string column, string definition)
        {
            if (ColumnExists(conn, table, column))
                return;

            ExecuteNonQuery(conn, $"ALTER TABLE {table} ADD COLUMN {column} {definition};");
        }

        private static bool ColumnExists(SQLiteConnection conn, string table, string column)
        {
            using (SQLiteCommand cmd = new SQLiteCommand($"PRAGMA table_info({table});", conn))
            using (SQLiteDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    string name = reader["name"].ToString() ?? "";
                    if (string.Equals(name, column, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Keeps each product's UpdatedAt and SyncStatus current without the calling code having to
        /// set them. IF NOT EXISTS means an existing trigger with the same name is kept as it is
        /// and not redefined.
        /// </summary>
        private static void EnsureProductSyncTriggers(SQLiteConnection conn)
        {
            // Fires only when an insert leaves UpdatedAt NULL or empty. It stamps the current UTC
            // time, marks the row 'pending' and sets Activo to 1 when the insert gave NULL. An
            // insert that supplies its own UpdatedAt keeps whatever SyncStatus it wrote.
            string insertTrigger = @"
CREATE TRIGGER IF NOT EXISTS Productos_Sync_Insert
AFTER INSERT ON Productos
FOR EACH ROW
WHEN NEW.UpdatedAt IS NULL OR NEW.UpdatedAt = ''
BEGIN
    UPDATE Productos
    SET UpdatedAt = strftime('%Y-%m-%dT%H:%M:%fZ','now'),
        SyncStatus = 'pending',
        Activo = IFNULL(Activo, 1)
    WHERE Id = NEW.Id;
END;";

            // IS compares values with NULL counting as equal to NULL, so this fires whenever an
            // update leaves UpdatedAt unchanged, including NULL to NULL. An update that writes a
            // new UpdatedAt itself does not fire it, so that writer's SyncStatus stays as written.
            string updateTrigger = @"
CREATE TRIGGER IF NOT EXISTS Productos_Sync_Update
AFTER UPDATE ON Productos
FOR EACH ROW
WHEN NEW.UpdatedAt IS OLD.UpdatedAt
BEGIN
    UPDATE Productos
    SET UpdatedAt = strftime('%Y-%m-%dT%H:%M:%fZ','now'),
        SyncStatus = 'pending'
    WHERE Id = NEW.Id;
END;";

            ExecuteNonQuery(conn, insertTrigger);
            ExecuteNonQuery(conn, updateTrigger);
        }

        private static void InsertarDatosBase(SQLiteConnection conn)
        {
            // The counts decide whether to seed; every command here is disposed.
            using var configCount = new SQLiteCommand(
                        "SELECT COUNT(*) FROM Configuracion;",
                        conn);
            long config = Convert.ToInt64(configCount.ExecuteScalar());

            // Inserts a settings row only when the table is empty, so values saved later are never
            // overwritten by the defaults. The empty-string printer and the numeric print settings
            // become the initial values.
            if (config == 0)
            {
                ExecuteNonQuery(conn,
                    @"
                INSERT INTO Configuracion
                (NombreNegocio, Telefono, Direccion, MensajeTicket, Impresora, Papel, Fuente, TamanoFuente, AnchoPapel, MostrarLogo, FacturaGrande)
                VALUES
                ('MI NEGOCIO', '000-000-0000', 'Santiago RD', 'Gracias por su compra', '', '80mm', 'Arial', 10, 320, 1, 0);
                ");
            }

            using var usuariosCount = new SQLiteCommand(
                        "SELECT COUNT(*) FROM Usuarios;",
                        conn);
            long usuarios = Convert.ToInt64(usuariosCount.ExecuteScalar());

            // Adds the two default accounts only when no user exists at all. Their passwords are
            // stored as given here and are hashed by MigrateUserPasswordHashes later in the same
            // Inicializar.
            if (usuarios == 0)
            {
                ExecuteNonQuery(conn,
                    @"
                INSERT INTO Usuarios (Nombre, Usuario, Password, Rol, Activo)
                VALUES
                ('Administrador', 'admin', '1234', 'admin', 1),
                ('Empleado', 'empleado', '1234', 'empleado', 1);
                ");
            }
        }

        /// <summary>
        /// Changes only the four text fields of settings row 1 and leaves the logo and print
        /// settings untouched. When no row with Id 1 exists, the UPDATE matches nothing and no
        /// error is raised.
        /// </summary>
        public static void ActualizarConfiguracion(
            string nombre,
            string telefono,
            string direccion,
            string mensaje)
        {
            using (SQLiteConnection conn = ObtenerConexion())
            {
                conn.Open();

                using (SQLiteCommand cmd = new SQLiteCommand(@"
                UPDATE Configuracion
                SET
                    NombreNegocio=@n,
                    Telefono=@t,
                    Direccion=@d,
                    MensajeTicket=@m
                WHERE Id=1;
                ", conn))
                {
                    cmd.Parameters.AddWithValue("@n", nombre);
                    cmd.Parameters.AddWithValue("@t", telefono);
                    cmd.Parameters.AddWithValue("@d", direccion);
                    cmd.Parameters.AddWithValue("@m", mensaje);

                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Overwrites every editable field of settings row 1 in one statement. As with
        /// ActualizarConfiguracion, a missing row 1 makes this a silent no-op.
        /// </summary>
        public static void GuardarConfiguracionCompleta(
            string nombre,
            string telefono,
            string direccion,
            string mensaje,
            string logo,
            string impresora,
            string papel,
            string fuente,
            int tamanoFuente,
            int anchoPapel,
            bool mostrarLogo,
            bool facturaGrande)
        {
            using (SQLiteConnection conn = ObtenerConexion())
            {
                conn.Open();

                using (SQLiteCommand cmd = new SQLiteCommand(@"
        UPDATE Configuracion SET
            NombreNegocio=@n,
            Telefono=@t,
            Direccion=@d,
            MensajeTicket=@m,
            RutaLogo=@logo,
            Impresora=@imp,
            Papel=@papel,
            Fuente=@fuente,
            TamanoFuente=@tam,
            AnchoPapel=@ancho,
            MostrarLogo=@show,
            FacturaGrande=@fac
        WHERE Id=1;", conn))
                {
                    cmd.Parameters.AddWithValue("@n", nombre);
                    cmd.Parameters.AddWithValue("@t", telefono);
                    cmd.Parameters.AddWithValue("@d", direccion);
                    cmd.Parameters.AddWithValue("@m", mensaje);
                    cmd.Parameters.AddWithValue("@logo", logo);
                    cmd.Parameters.AddWithValue("@imp", impresora);
                    cmd.Parameters.AddWithValue("@papel", papel);
                    cmd.Parameters.AddWithValue("@fuente", fuente);
                    cmd.Parameters.AddWithValue("@tam", tamanoFuente);
                    cmd.Parameters.AddWithValue("@ancho", anchoPapel);
                    // The two flags are stored as 1 or 0 in INTEGER columns, which matches the
                    // values the seed row uses.
                    cmd.Parameters.AddWithValue("@show", mostrarLogo ? 1 : 0);
                    cmd.Parameters.AddWithValue("@fac", facturaGrande ? 1 : 0);

                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Convenience overload that records the movement with the payment method "EFECTIVO".
        /// </summary>
        public static void RegistrarMovimientoCaja(
            int cajaId,
            string tipo,
            decimal monto,
            string motivo,
            string usuario)
        {
            RegistrarMovimientoCaja(cajaId, tipo, monto, motivo, usuario, "EFECTIVO");
        }

        /// <summary>
        /// Opens its own connection, so the row is committed on its own and is not part of any
        /// transaction the caller may hold on another connection.
        /// </summary>
        public static void RegistrarMovimientoCaja(
            int cajaId,
            string tipo,
            decimal monto,
            string motivo,
            string usuario,
            string metodoPago)
        {
            using (SQLiteConnection conn = ObtenerConexion())
            {
                conn.Open();

                // Normalizes the method so stored values compare consistently. For example, "
                // tarjeta " is stored as "TARJETA", and null or whitespace becomes "EFECTIVO".
                string metodo = string.IsNullOrWhiteSpace(metodoPago) ? "EFECTIVO" : metodoPago.Trim().ToUpperInvariant();

                using (SQLiteCommand cmd = new SQLiteCommand(@"
        INSERT INTO MovimientosCaja
        (
            CajaId,
            Fecha,
            Tipo,
            Monto,
            Motivo,
            Usuario,
            MetodoPago
        )
        VALUES
        (
            @caja,
            @fecha,
            @tipo,
            @monto,
            @motivo,
            @usuario,
            @metodoPago
        )", conn))
                {
                    cmd.Parameters.AddWithValue("@caja", cajaId);
                    // Stores local time as "yyyy-MM-dd HH:mm:ss" text, which sorts chronologically
                    // as a string. This differs from the UTC ISO-8601 format the sync columns use.
                    cmd.Parameters.AddWithValue(
                        "@fecha",
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.Parameters.AddWithValue("@tipo", tipo);
                    // The amount is passed as a decimal parameter but lands in a REAL column, so
                    // it is read back as a floating-point value.
                    cmd.Parameters.AddWithValue("@monto", monto);
                    cmd.Parameters.AddWithValue("@motivo", motivo);
                    cmd.Parameters.AddWithValue("@usuario", usuario);
                    cmd.Parameters.AddWithValue("@metodoPago", metodo);

                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
