/*
 * Cloud employees of the business through FirebaseEmployeeService: a filtered grid, and create,
 * save name and role, activate or deactivate, and password reset. Every result's message and every
 * refusal of the service is shown, and the grid is filled again.
 */
namespace Meldaza;

public class EmpleadosForm : Form
{
    /// <summary>
    /// One service is created per form from freshly loaded settings, and every grid load and action
    /// goes through it.
    /// </summary>
    private readonly FirebaseEmployeeService servicio = new(FirebaseSettings.Load());
    private readonly DataGridView grid = PrincipalForm.CrearGrid();
    private readonly TextBox txtFiltro = new() { Width = 200 };
    private readonly TextBox txtEmail = new() { Width = 200 };
    private readonly TextBox txtContrasena = new() { Width = 140, UseSystemPasswordChar = true };
    private readonly TextBox txtNombre = new() { Width = 180 };
    private readonly ComboBox cboRol = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120, Items = { "admin", "cajero", "inventario", "reportes" } };

    public EmpleadosForm()
    {
        PrincipalForm.AplicarEstilo(this, "Empleados", new Size(1000, 600));
        // Index 1 makes "cajero" the default role for a new employee.
        cboRol.SelectedIndex = 1;
        grid.ReadOnly = true;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        // Copies the selected row's name and role into the edit fields, so GUARDAR sends the row's
        // values with any edits made to them.
        grid.SelectionChanged += (s, e) =>
        {
            if (grid.CurrentRow == null) return;
            txtNombre.Text = Celda("Nombre");
            cboRol.SelectedItem = Celda("Rol");
        };
        var btnBuscar = PrincipalForm.CrearBoton("BUSCAR", Color.FromArgb(30, 58, 138));
        btnBuscar.Click += async (s, e) => await RefrescarAsync();

        var btnCrear = PrincipalForm.CrearBoton("CREAR", Color.FromArgb(40, 190, 110));
        // Creating uses the typed email and password and takes nothing from the grid.
        btnCrear.Click += async (s, e) => await EjecutarAsync(() => servicio.CreateEmployeeAsync(txtEmail.Text, txtContrasena.Text, txtNombre.Text, cboRol.Text));
        var btnGuardar = PrincipalForm.CrearBoton("GUARDAR", Color.FromArgb(30, 58, 138));
        // Celda gives "" when no row is selected, so the service then receives an empty id.
        btnGuardar.Click += async (s, e) => await EjecutarAsync(() => servicio.UpdateEmployeeAsync(Celda("EmpleadoId"), txtNombre.Text, cboRol.Text));
        var btnActivo = PrincipalForm.CrearBoton("ACTIVAR / DESACTIVAR", Color.FromArgb(255, 140, 0));
        btnActivo.Width = 230;
        // A true Activo cell renders as "True"; anything else, including "False" or "", sends
        // true, so an inactive employee is activated and an active one is deactivated.
        btnActivo.Click += async (s, e) => await EjecutarAsync(() => servicio.SetEmployeeActiveAsync(Celda("EmpleadoId"), Celda("Activo") != "True"));
        var btnClave = PrincipalForm.CrearBoton("RECUPERAR CLAVE", Color.FromArgb(200, 50, 50));
        // The reset goes to the Usuario column of the selected row, not to txtEmail.
        btnClave.Click += async (s, e) => await EjecutarAsync(() => servicio.SendPasswordResetAsync(Celda("Usuario")));

        var arriba = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 60, Padding = new Padding(10) };
        arriba.Controls.AddRange(new Control[] { new Label { Text = "Filtro", AutoSize = true }, txtFiltro, btnBuscar });
        var campos = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(10) };
        campos.Controls.AddRange(new Control[] { new Label { Text = "Email", AutoSize = true }, txtEmail, new Label { Text = "Contrasena", AutoSize = true }, txtContrasena, new Label { Text = "Nombre", AutoSize = true }, txtNombre, new Label { Text = "Rol", AutoSize = true }, cboRol });
        var acciones = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(10) };
        acciones.Controls.AddRange(new Control[] { btnCrear, btnGuardar, btnActivo, btnClave });

        // Docking runs in reverse order of addition: acciones takes the very bottom, campos sits
        // above it, arriba takes the top, and the grid, added first, fills what is left.
        Controls.Add(grid);
        Controls.Add(arriba);
        Controls.Add(campos);
        Controls.Add(acciones);
        // Loading on Shown lets the window appear before the first service call finishes.
        Shown += async (s, e) => await RefrescarAsync();
    }

    private string Celda(string columna) => grid.CurrentRow?.Cells[columna].Value?.ToString() ?? "";

    /// <summary>
    /// A returned result shows its message, with a warning icon when Success is false, and the grid
    /// is reloaded either way. A thrown exception shows only its message and skips the reload.
    /// </summary>
    private async Task EjecutarAsync(Func<Task<FirebaseEmployeeResult>> accion)
    {
        try
        {
            var resultado = await accion();
            MessageBox.Show(resultado.Message, "Empleados", MessageBoxButtons.OK, resultado.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            await RefrescarAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Empleados", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Reloads with the current filter text. On an exception the grid keeps the rows it already
    /// had.
    /// </summary>
    private async Task RefrescarAsync()
    {
        try
        {
            grid.DataSource = await servicio.BuildEmployeesTableAsync(txtFiltro.Text);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Empleados", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
