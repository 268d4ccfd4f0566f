/*
 * Checks what startup leaves in the database: every table, two Productos_Sync triggers, one
 * configuration row and the two seeded users with hashed passwords. A second Database.Inicializar
 * call must add one copy to this month's migraciones backup folder and must not seed anything
 * again.
 */
using Meldaza;

namespace Meldaza.Tests;

[Collection("POP")]
public class InicioTests
{
    [Fact]
    public void PrimerInicioCreaTablasDatosBaseYContrasenasConHash()
    {
        foreach (string tabla in new[] { "Productos", "Ventas", "DetalleVentas", "Usuarios", "Configuracion", "Caja", "MovimientosCaja", "SyncQueue" })
            Assert.Equal(1, Db.Escalar("SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=@0", tabla));
        Assert.Equal(2, Db.Escalar("SELECT COUNT(*) FROM sqlite_master WHERE type='trigger' AND name LIKE 'Productos_Sync_%'"));
        Assert.Equal(1, Db.Escalar("SELECT COUNT(*) FROM Configuracion"));
        // Passwords beginning with $2 are bcrypt hashes; the next line checks that 1234 is not
        // kept in plain text.
        Assert.Equal(2, Db.Escalar("SELECT COUNT(*) FROM Usuarios WHERE Usuario IN ('admin','empleado') AND Password LIKE '$2%'"));
        Assert.Equal(0, Db.Escalar("SELECT COUNT(*) FROM Usuarios WHERE Password = '1234'"));

        using var login = new LoginForm();
        Assert.Equal(Database.ObtenerDatosNegocio().NombreNegocio, Ui.Campo<Label>(login, "title").Text);
    }

    [Fact]
    public void SegundoInicioCopiaLaBaseAntesDeMigrarYNoSiembraDosVeces()
    {
        string carpeta = Path.Combine(BackupManager.BackupRoot, DateTime.Now.ToString("yyyy"), DateTime.Now.ToString("MM"), "migraciones");
        int antes = Directory.Exists(carpeta) ? Directory.GetFiles(carpeta).Length : 0;
        Thread.Sleep(1100);

        Database.Inicializar();

        Assert.Equal(antes + 1, Directory.GetFiles(carpeta).Length);
        Assert.Equal(1, Db.Escalar("SELECT COUNT(*) FROM Configuracion"));
        Assert.Equal(1, Db.Escalar("SELECT COUNT(*) FROM Usuarios WHERE Usuario='admin'"));
        Assert.Equal(1, Db.Escalar("SELECT COUNT(*) FROM Usuarios WHERE Usuario='empleado'"));
    }
}
