/*
 * Owns the data folder layout under the user's local application data and every copy of the SQLite
 * database: a reported copy, silent copies taken before a migration or an update, restore, listing
 * and deletion. Copies go to Backups/yyyy/MM, with migraciones and actualizaciones subfolders for
 * the silent kinds, and every name carries a timestamp to the second. AutoBackupService and
 * UpdateService call in here, and the paths are recomputed on every read.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using System.Data.SQLite;

public static class BackupManager
{
    public static string DataRoot =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "POP POS"
        );

    public static string DbPath =>
        Path.Combine(DataRoot, "pos_system.db");

    public static string BackupRoot =>
        Path.Combine(DataRoot, "Backups");
    public static string ConfigBackupRoot =>
     Path.Combine(DataRoot, "ConfigBackups");

    // ===============================
    // 📀 CREAR BACKUP
    // ===============================
    public static void CrearBackup()
    {
        try
        {
            // 📁 Estructura por fecha
            string year = DateTime.Now.ToString("yyyy");
            string month = DateTime.Now.ToString("MM");

            string folder = Path.Combine(BackupRoot, year, month);
            Directory.CreateDirectory(folder);

            // 📄 Nombre archivo
            string dest = Path.Combine(
                folder,
                $"backup_{DateTime.Now:yyyyMMdd_HHmmss}.db"
            );

            // 🔥 COPIA REAL SQLITE (SEGURA)
            using (var source = new SQLiteConnection("Data Source=" + DbPath + ";Version=3;"))
            using (var target = new SQLiteConnection("Data Source=" + dest + ";Version=3;"))
            {
                source.Open();
                target.Open();

                // SQLite's online backup copies the database page by page even while other
                // connections hold it open; -1 copies every page in one step, and opening target
                // has already created the destination file.
                source.BackupDatabase(target, "main", "main", -1, null, 0);
            }

            MessageBox.Show("Respaldo creado correctamente", "BACKUP",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error backup: " + ex.Message);
        }
    }

    public static string CrearBackupMigracionSilencioso(string dbPath)
    {
        // Returns an empty string instead of throwing when there is nothing to copy, so callers
        // must check the result.
        if (string.IsNullOrWhiteSpace(dbPath) || !File.Exists(dbPath))
            return "";

        string year = DateTime.Now.ToString("yyyy");
        string month = DateTime.Now.ToString("MM");

        string folder = Path.Combine(BackupRoot, year, month, "migraciones");
        Directory.CreateDirectory(folder);

        string dest = Path.Combine(
            folder,
            $"pre_migracion_{DateTime.Now:yyyyMMdd_HHmmss}.db"
        );

        // A plain file copy with overwrite off: a second call within the same second throws an
        // IOException to the caller.
        File.Copy(dbPath, dest, false);
        return dest;
    }

    public static string CrearBackupPreActualizacionSilencioso()
    {
        string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        string year = DateTime.Now.ToString("yyyy");
        string month = DateTime.Now.ToString("MM");

        // Each update gets its own timestamped folder holding pos_system.db, a config subfolder
        // and backup-info.txt, and the folder path is what gets returned.
        string folder = Path.Combine(
            BackupRoot,
            year,
            month,
            "actualizaciones",
            $"pre_actualizacion_{stamp}");

        Directory.CreateDirectory(folder);

        string dest = Path.Combine(folder, "pos_system.db");

        // A missing or zero-length database is skipped, but the config copy and the info file are
        // still written.
        if (File.Exists(DbPath) && new FileInfo(DbPath).Length > 0)
        {
            try
            {
                using (var source = new SQLiteConnection("Data Source=" + DbPath + ";Version=3;"))
                using (var target = new SQLiteConnection("Data Source=" + dest + ";Version=3;"))
                {
                    source.Open();
                    target.Open();

                    source.BackupDatabase(target, "main", "main", -1, null, 0);
                }
            }
            catch
            {
                // If the online backup throws, the raw file is copied over whatever the failed
                // attempt left at dest.
                File.Copy(DbPath, dest, true);
            }
        }

        CopiarConfiguracionPreActualizacion(folder);

        File.WriteAllText(
            Path.Combine(folder, "backup-info.txt"),
            $"POP Punto de Venta pre-update backup{Environment.NewLine}" +
            $"Fecha: {DateTime.Now:yyyy-MM-dd HH:mm:ss}{Environment.NewLine}" +
            $"Version: {System.Reflection.Assembly.GetExecutingAssembly().GetName().Version}{Environment.NewLine}");

        return folder;
    }

    private static void CopiarConfiguracionPreActualizacion(string carpeta)
    {
        string configFolder = Path.Combine(carpeta, "config");
        Directory.CreateDirectory(configFolder);

        // All patterns land in one flat folder, so a .config from the program folder overwrites a
        // same-named one copied from DataRoot.
        CopiarArchivosSiExisten(DataRoot, configFolder, "*.config");
        CopiarArchivosSiExisten(DataRoot, configFolder, "*.json");
        CopiarArchivosSiExisten(DataRoot, configFolder, "*.settings");
        CopiarArchivosSiExisten(AppContext.BaseDirectory, configFolder, "*.config");
    }

    private static void CopiarArchivosSiExisten(string origen, string destino, string patron)
    {
        if (!Directory.Exists(origen))
            return;

        // Only the top level of origen is read; subfolders such as Backups are not copied.
        foreach (var archivo in Directory.GetFiles(origen, patron, SearchOption.TopDirectoryOnly))
        {
            string nombre = Path.GetFileName(archivo);
            string copia = Path.Combine(destino, nombre);
            File.Copy(archivo, copia, true);
        }
    }

    // ===============================
    // 🔄 RESTAURAR
    // ===============================
    public static void RestaurarBackup(string file)
    {
        try
        {
            var confirm = MessageBox.Show(
                "⚠ Esto reemplazará todos los datos actuales. ¿Continuar?",
                "CONFIRMACIÓN CRÍTICA",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);

            if (confirm != DialogResult.Yes)
                return;

            // cerrar todo
            GC.Collect();
            // Together with the collection above, waiting for finalizers releases file handles
            // held by SQLite connections that were never disposed, before the database file is
            // overwritten.
            GC.WaitForPendingFinalizers();

            // restaurar
            File.Copy(file, DbPath, true);

            MessageBox.Show("Respaldo restaurado correctamente. El sistema se reiniciará.");

            // Restart relaunches the program so every later connection opens the restored file.
            Application.Restart();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error restaurar: " + ex.Message);
        }
    }

    // ===============================
    // 📂 LISTAR BACKUPS
    // ===============================
    public static string[] ObtenerBackups()
    {
        if (!Directory.Exists(BackupRoot))
            return Array.Empty<string>();

        // Sorted by full path descending, which puts newer years and months first. Within a month,
        // migraciones entries come before backup_ files, and actualizaciones entries come last.
        return Directory.GetFiles(
            BackupRoot,
            "*.db",
            SearchOption.AllDirectories
        )
        .OrderByDescending(f => f)
        .ToArray();
    }

    // ===============================
    // 🗑 ELIMINAR
    // ===============================
    public static void EliminarBackup(string file)
    {
        // A path that does not exist is ignored.
        if (File.Exists(file))
            File.Delete(file);
    }
}
