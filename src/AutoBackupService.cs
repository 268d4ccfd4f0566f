/*
 * Drives periodic backups. A Windows Forms timer ticks every minute on the UI thread. Once 120
 * minutes have passed since the last attempt, it calls BackupManager.CrearBackup and then prunes
 * the backup tree to the ten newest .db files.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

public class AutoBackupService
{
    private System.Windows.Forms.Timer timer;

    // 🔥 cada cuánto revisa (120 = cada 2h)
    private readonly int intervalMinutes = 120;

    /// <summary>
    /// MinValue makes the first tick after Iniciar back up at once.
    /// </summary>
    private DateTime lastBackup = DateTime.MinValue;

    public void Iniciar()
    {
        timer = new System.Windows.Forms.Timer();
        timer.Interval = 60000; // cada 1 minuto
        timer.Tick += (s, e) =>
        {
            EjecutarBackupSiEsNecesario();
        };

        timer.Start();
    }

    private void EjecutarBackupSiEsNecesario()
    {
        try
        {
            if ((DateTime.Now - lastBackup).TotalMinutes < intervalMinutes)
                return;

            // Set before CrearBackup, whose modal dialog lets the timer tick again while it is
            // open; CrearBackup catches its own errors, so the two-hour wait restarts even after
            // a failed copy.
            lastBackup = DateTime.Now;
            BackupManager.CrearBackup();

            LimpiarBackupsViejos();
        }
        catch
        {
        }
    }

    private void LimpiarBackupsViejos()
    {
        try
        {
            // Migration and pre-update copies in subfolders are counted, ranked by creation time
            // and deleted along with the rest.
            var files = Directory.GetFiles(
                BackupManager.BackupRoot,
                "*.db",
                SearchOption.AllDirectories
            )
            .OrderByDescending(f => File.GetCreationTime(f))
            .ToList();

            if (files.Count <= 10)
                return;

            foreach (var file in files.Skip(10))
            {
                File.Delete(file);
            }
        }
        catch
        {
        }
    }
}
