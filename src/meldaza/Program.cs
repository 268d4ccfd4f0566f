/*
 * Initializes the database, shows the login dialog, and runs the main window only after an OK
 * login, passing the role from the form's Tag.
 */
namespace Meldaza;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Database.Inicializar();

        using var login = new LoginForm();
        if (login.ShowDialog() == DialogResult.OK)
            Application.Run(new PrincipalForm(login.UsuarioLogueado, login.Tag?.ToString() ?? ""));
    }
}
