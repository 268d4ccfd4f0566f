/*
 * Lists the database backups of BackupManager, and backs up now, restores the selected file (the
 * program restarts on it) or deletes it after a confirmation; the list refreshes after each.
 */
namespace Meldaza;

public class RespaldosForm : Form
{
    private readonly ListBox lista = new() { Dock = DockStyle.Fill, BackColor = Color.FromArgb(15, 23, 42), ForeColor = Color.White, BorderStyle = BorderStyle.None };

    public RespaldosForm()
    {
        PrincipalForm.AplicarEstilo(this, "Respaldos", new Size(860, 480));
        var btnCrear = PrincipalForm.CrearBoton("RESPALDAR AHORA", Color.FromArgb(40, 190, 110));
        // Each action refreshes the list so a new, restored or deleted file is shown.
        btnCrear.Click += (s, e) => { BackupManager.CrearBackup(); Refrescar(); };
        var btnRestaurar = PrincipalForm.CrearBoton("RESTAURAR", Color.FromArgb(30, 58, 138));
        btnRestaurar.Click += (s, e) =>
        {
            // Runs only when a file is selected, and restores it without asking for confirmation.
            if (lista.SelectedItem is string archivo) BackupManager.RestaurarBackup(archivo);
            Refrescar();
        };
        var btnEliminar = PrincipalForm.CrearBoton("ELIMINAR", Color.FromArgb(200, 50, 50));
        btnEliminar.Click += (s, e) =>
        {
            // A delete needs both a selected file and a Yes answer.
            if (lista.SelectedItem is string archivo
                && MessageBox.Show("Eliminar el respaldo " + Path.GetFileName(archivo) + "?", "Respaldos", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                BackupManager.EliminarBackup(archivo);
            Refrescar();
        };

        var acciones = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(10) };
        acciones.Controls.AddRange(new Control[] { btnCrear, btnRestaurar, btnEliminar });
        // lista is added before acciones, so the bottom panel docks first and the list fills the
        // rest.
        Controls.Add(lista);
        Controls.Add(acciones);
        Refrescar();
    }

    private void Refrescar()
    {
        lista.Items.Clear();
        // The whole list is rebuilt each time, so the strings shown are exactly what
        // ObtenerBackups returns.
        lista.Items.AddRange(BackupManager.ObtenerBackups());
    }
}
