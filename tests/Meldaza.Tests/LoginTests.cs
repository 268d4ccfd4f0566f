/*
 * Checks local sign-in with Firebase disabled: the seeded admin logs in with 1234 and the main
 * form shows user and role, while a wrong password and an inactive user get the same refusal.
 */
using Meldaza;

namespace Meldaza.Tests;

[Collection("POP")]
public class LoginTests
{
    /// <summary>
    /// antes runs after the credentials are typed and before Login is called.
    /// </summary>
    private static (LoginForm Form, List<string> Mensajes) Entrar(string usuario, string contrasena, Action<LoginForm>? antes = null)
    {
        var login = new LoginForm();
        Ui.Campo<TextBox>(login, "txtUser").Text = usuario;
        Ui.Campo<TextBox>(login, "txtPass").Text = contrasena;
        antes?.Invoke(login);
        var mensajes = Ui.Mensajes(() => Ui.Invocar(login, "Login", login, EventArgs.Empty), hasta: m => m.Count > 0 || login.DialogResult == DialogResult.OK);
        return (login, mensajes);
    }

    [Fact]
    public void LoginLocalAceptaContrasenaConHashYRechazaIncorrectaEInactivo() => Ui.EnHilo(() =>
    {
        Nube.Ajustes(enabled: false);
        var (ok, mensajes) = Entrar("admin", "1234");
        Assert.Empty(mensajes);
        Assert.Equal(DialogResult.OK, ok.DialogResult);
        Assert.Equal("admin", ok.UsuarioLogueado);
        // Tag carries the role that is passed on to PrincipalForm.
        Assert.Equal("admin", ok.Tag);
        using (var principal = new PrincipalForm(ok.UsuarioLogueado, (string)ok.Tag))
            Assert.Contains(principal.Controls[1].Controls.Cast<Control>(), c => c.Text == "Usuario: admin    Rol: admin");

        Assert.Equal(new[] { "Credenciales incorrectas" }, Entrar("admin", "9999").Mensajes);

        // The inactive user is stored with a hash of the correct password, so its refusal can only
        // come from Activo = 0.
        Db.Ejecutar("DELETE FROM Usuarios WHERE Usuario='inactivo'; INSERT INTO Usuarios (Nombre, Usuario, Password, Rol, Activo) VALUES ('Inactivo', 'inactivo', @0, 'admin', 0)", PasswordSecurity.HashPassword("1234"));
        var (inactivo, rechazo) = Entrar("inactivo", "1234");
        Assert.Equal(new[] { "Credenciales incorrectas" }, rechazo);
        Assert.NotEqual(DialogResult.OK, inactivo.DialogResult);
    });
}
