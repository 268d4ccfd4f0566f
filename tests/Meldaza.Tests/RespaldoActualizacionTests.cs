/*
 * Integration tests for the shared database and data folder: manual and automatic backups, the
 * silent pre-update backup, the update check against a local HTTP listener, saved business
 * settings shown on the login form, and clearing the history. Tests that open forms run on the
 * single UI thread through Ui.EnHilo. Ui.Mensajes answers each message box and returns its text,
 * so the assertions compare the dialogs' messages. The tests share the database, the data root and
 * environment variables, so they depend on running one at a time.
 */
using System.Drawing;
using System.Net;
using System.Text;
using Meldaza;

namespace Meldaza.Tests;

/// <summary>
/// Joining this collection runs these tests one at a time with every other test, after the fixture
/// has initialised the database.
/// </summary>
[Collection("POP")]
public class RespaldoActualizacionTests
{
    [Fact]
    public void RespaldoAhoraSeListaPrimeroYSeElimina() => Ui.EnHilo(() =>
    {
        // Waits over a second before creating the backup because the newest one is found by the
        // largest name, not by file time.
        Thread.Sleep(1100);
        Assert.Equal(new[] { "Respaldo creado correctamente" }, Ui.Mensajes(BackupManager.CrearBackup));
        string[] lista = BackupManager.ObtenerBackups();
        string nuevo = lista.Where(f => Path.GetFileName(f).StartsWith("backup_")).Max()!;
        // The list must already come back newest-first, which is descending string order of the
        // paths.
        Assert.Equal(lista.OrderByDescending(f => f).ToArray(), lista);
        Assert.True(new FileInfo(nuevo).Length > 0);

        // Deletes the new backup so that later tests and later runs do not count it.
        BackupManager.EliminarBackup(nuevo);
        Assert.DoesNotContain(nuevo, BackupManager.ObtenerBackups());
    });

    [Fact]
    public void RespaldoAutomaticoUnaVezAunqueSuAvisoSigaAbierto() => Ui.EnHilo(() =>
    {
        var servicio = new AutoBackupService();
        // Windows delivers the timer's ticks inside the success dialog's modal loop; Mono holds
        // them back, so a second timer ticks in their place.
        using var tick = new System.Windows.Forms.Timer { Interval = 10 };
        tick.Tick += (s, e) => Ui.Invocar(servicio, "EjecutarBackupSiEsNecesario");
        var mensajes = Ui.Mensajes(() =>
        {
            servicio.Iniciar();
            // Shortens the service's private timer so that its first backup starts within the
            // wait.
            Ui.Campo<System.Windows.Forms.Timer>(servicio, "timer").Interval = 10;
            tick.Start();
        }, hasta: m => m.Count > 0);
        // Stops both timers before leaving the UI thread so that no tick lands in a later test.
        tick.Stop();
        Ui.Campo<System.Windows.Forms.Timer>(servicio, "timer").Stop();
        // Both timers keep ticking while the first success dialog is open, yet only one message
        // may appear.
        Assert.Equal(new[] { "Respaldo creado correctamente" }, mensajes);
    });

    [Fact]
    public void RespaldoAntesDeActualizarGuardaBaseConfiguracionEInformacion()
    {
        string carpeta = BackupManager.CrearBackupPreActualizacionSilencioso();
        Assert.StartsWith("pre_actualizacion_", Path.GetFileName(carpeta));
        Assert.True(new FileInfo(Path.Combine(carpeta, "pos_system.db")).Length > 0);
        Assert.True(Directory.Exists(Path.Combine(carpeta, "config")));
        Assert.Contains("Version:", File.ReadAllText(Path.Combine(carpeta, "backup-info.txt")));
        // The pre-update copy of the database must be listed together with the ordinary backups.
        Assert.Contains(Path.Combine(carpeta, "pos_system.db"), BackupManager.ObtenerBackups());
    }

    [Fact]
    public void BusquedaDeActualizacionesContraUnManifiestoLocal()
    {
        string respuesta = "";
        int status = 200, pedidos = 0;
        // Listens on the scheme, host and port of POP_UPDATE_MANIFEST_URL, so every manifest
        // request reaches this loop whatever its path.
        using var servidor = new HttpListener { Prefixes = { new Uri(Environment.GetEnvironmentVariable("POP_UPDATE_MANIFEST_URL")!).GetLeftPart(UriPartial.Authority) + "/" } };
        servidor.Start();
        // Each request gets the respuesta and status that are set at that moment, and pedidos
        // counts the requests.
        Task.Run(() =>
        {
            while (servidor.IsListening)
            {
                var contexto = servidor.GetContext();
                pedidos++;
                byte[] cuerpo = Encoding.UTF8.GetBytes(respuesta);
                contexto.Response.StatusCode = status;
                contexto.Response.OutputStream.Write(cuerpo, 0, cuerpo.Length);
                contexto.Response.Close();
            }
        });

        // Sets the reply and runs one check on the UI thread, answering Yes to every dialog until
        // the update task finishes.
        List<string> Buscar(string manifiesto, int codigo = 200)
        {
            (respuesta, status) = (manifiesto, codigo);
            var mensajes = new List<string>();
            Ui.EnHilo(() =>
            {
                Task? tarea = null;
                mensajes = Ui.Mensajes(() => tarea = new UpdateService().CheckForUpdatesAsync(null!, true), DialogResult.Yes, m => tarea!.IsCompleted);
            });
            return mensajes;
        }

        Assert.Equal(new[] { "Ya tienes la version mas reciente (1.0.0.0)." }, Buscar("{\"Version\":\"1.0.0\",\"DownloadUrl\":\"https://updates.example/pop.exe\"}"));
        Assert.Equal(new[] { "No se pudo leer la informacion de actualizacion." }, Buscar("{\"Version\":\"uno\"}"));
        Assert.StartsWith("No se pudo buscar actualizaciones:", Assert.Single(Buscar("no disponible", 404)));

        var ofertaYRechazo = Buscar("{\"Version\":\"9.0.0\",\"DownloadUrl\":\"http://127.0.0.1:9397/pop.exe\",\"Sha256\":\"00\"}");
        Assert.StartsWith("Hay una nueva version de POP Punto de Venta.", ofertaYRechazo[0]);
        Assert.Equal("La URL del instalador no es confiable. Actualizacion cancelada.", ofertaYRechazo[1]);
        // Four requests, one for each Buscar call, and no Updates folder is left behind after the
        // cancelled update.
        Assert.Equal(4, pedidos);
        Assert.False(Directory.Exists(Path.Combine(BackupManager.DataRoot, "Updates")));
        servidor.Stop();
    }

    [Fact]
    public void ConfiguracionGuardadaSeVeEnElLogin() => Ui.EnHilo(() =>
    {
        // A 40×30 image lets the test check that the login form loaded this exact file.
        string logo = Path.Combine(BackupManager.DataRoot, "logo.png");
        using (var imagen = new Bitmap(40, 30))
            imagen.Save(logo);

        Database.GuardarConfiguracionCompleta("Colmado La Esquina", "809-555-0101", "Calle 1", "Vuelva pronto", logo, "", "58mm", "Arial", 9, 220, true, false);

        Assert.Equal(("Colmado La Esquina", logo), Database.ObtenerDatosNegocio());
        using var login = new LoginForm();
        Assert.Equal("Colmado La Esquina", Ui.Campo<Label>(login, "title").Text);
        Assert.Equal(new Size(40, 30), Ui.Campo<PictureBox>(login, "logo").Image.Size);
    });

    [Fact]
    public void BorrarHistorialVaciaVentasCajasEHistorialYReiniciaSusIds()
    {
        // Adds one row to each history table and a product with a code that is new on each run,
        // which must survive the clear.
        Db.Ejecutar(@"INSERT INTO Ventas (Fecha, Total) VALUES ('2026-01-01 10:00:00', 5);
INSERT INTO DetalleVentas (VentaId, ProductoId, Cantidad, PrecioUnitario) VALUES (1, 1, 1, 5);
INSERT INTO Caja (FechaApertura, Usuario, Estado) VALUES ('2026-01-01 09:00:00', 'admin', 'CERRADA');
INSERT INTO HistorialUsuarios (Usuario, Accion, Fecha) VALUES ('admin', 'login', '2026-01-01');
INSERT INTO Productos (Codigo, Nombre, Precio, Stock) VALUES ('H-' || hex(randomblob(4)), 'Queda', 1, 1);");
        long productos = Db.Escalar("SELECT COUNT(*) FROM Productos"), usuarios = Db.Escalar("SELECT COUNT(*) FROM Usuarios");

        Database.BorrarHistorial();

        Assert.Equal(0, Db.Escalar("SELECT (SELECT COUNT(*) FROM Ventas) + (SELECT COUNT(*) FROM DetalleVentas) + (SELECT COUNT(*) FROM Caja) + (SELECT COUNT(*) FROM HistorialUsuarios)"));
        Assert.Equal((productos, usuarios), (Db.Escalar("SELECT COUNT(*) FROM Productos"), Db.Escalar("SELECT COUNT(*) FROM Usuarios")));
        Db.Ejecutar("INSERT INTO Ventas (Fecha, Total) VALUES ('2026-01-02 10:00:00', 1)");
        // Id 1 after the clear shows that the id counters were reset too.
        Assert.Equal(1, Db.Escalar("SELECT MAX(Id) FROM Ventas"));
        // Clears again so the sale inserted here does not remain for other tests.
        Database.BorrarHistorial();
    }
}
