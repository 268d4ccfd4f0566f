using Meldaza;

namespace Meldaza.Tests;

[Collection("POP")]
public class LoginNubeTests
{
    /// <summary>
    /// Fills the two text boxes and calls the form's Login handler; the hasta condition is met by a
    /// first message or by the dialog result turning OK, and login hands back the form for later
    /// checks.
    /// </summary>
    private static List<string> Entrar(string email, string contrasena, out LoginForm login)
    {
        var form = login = new LoginForm();
        Ui.Campo<TextBox>(form, "txtUser").Text = email;
        Ui.Campo<TextBox>(form, "txtPass").Text = contrasena;
        return Ui.Mensajes(() => Ui.Invocar(form, "Login", form, EventArgs.Empty), hasta: m => m.Count > 0 || form.DialogResult == DialogResult.OK);
    }

    /// <summary>
    /// Sets a variable only for the call and restores it in finally, even if the call throws; when
    /// it was unset, anterior is null and setting null removes it again.
    /// </summary>
    private static T ConVariable<T>(string nombre, string valor, Func<T> accion)
    {
        string? anterior = Environment.GetEnvironmentVariable(nombre);
        Environment.SetEnvironmentVariable(nombre, valor);
        try { return accion(); }
        finally { Environment.SetEnvironmentVariable(nombre, anterior); }
    }

    [Fact]
    public void LoginNubeSeDetieneEnLaLicenciaYCadaFalloDaSuMensaje() => Ui.EnHilo(() =>
    {
        Nube.Ajustes();
        foreach (var (email, clave) in new[] { ("dueno@pop.local", "dueno123"), ("cajero@pop.local", "cajero123") })
        {
            var mensajes = Entrar(email, clave, out var login);
            // Bad credentials give a different message, so the licence refusal comes after sign-in
            // succeeds, yet it leaves no session and no OK result.
            Assert.StartsWith("Licencia no activa. No encontramos una licencia", Assert.Single(mensajes));
            Assert.NotEqual(DialogResult.OK, login.DialogResult);
            Assert.False(CloudSession.IsAuthenticated);
        }

        Assert.Contains("(INVALID_LOGIN_CREDENTIALS): correo o contrasena incorrectos", Assert.Single(Entrar("dueno@pop.local", "otra", out _)));
        Assert.Equal("Escribe tu email y contrasena.", Assert.Single(Entrar("", "dueno123", out _)));

        // With the API key empty the form reports missing configuration instead of signing in, but
        // adding POP_FIREBASE_ALLOW_LOCAL_FALLBACK=true lets the local admin account in with no
        // message.
        var sinClave = ConVariable("POP_FIREBASE_API_KEY", "", () => Entrar("dueno@pop.local", "dueno123", out _));
        Assert.Equal(FirebaseSettings.Load().MissingConfigurationMessage, Assert.Single(sinClave));
        LoginForm local = null!;
        var respaldo = ConVariable("POP_FIREBASE_API_KEY", "", () => ConVariable("POP_FIREBASE_ALLOW_LOCAL_FALLBACK", "true", () => Entrar("admin", "1234", out local)));
        Assert.Empty(respaldo);
        Assert.Equal(DialogResult.OK, local.DialogResult);

        var diagnostico = Ui.Mensajes(() => Ui.Invocar(new LoginForm(), "MostrarDiagnosticoLogin"));
        Assert.StartsWith("Modo de login: Firebase", Assert.Single(diagnostico));
        Nube.Ajustes(enabled: false);
    });

    [Fact]
    public async Task AuthDevuelveSesionYTraduceLosErroresDelServicio()
    {
        var auth = new FirebaseAuthService(Nube.Ajustes());
        var ok = await auth.SignInWithEmailAndPasswordAsync("dueno@pop.local", "dueno123");
        Assert.True(ok.Success);
        Assert.Equal("owner-demo", ok.Session!.LocalId);
        Assert.Equal("dueno@pop.local", ok.Session.Email);
        Assert.False(string.IsNullOrEmpty(ok.Session.IdToken));
        Assert.InRange((ok.Session.ExpiresAt - DateTime.UtcNow).TotalSeconds, 3500, 3541);

        Assert.Contains("EMAIL_EXISTS", (await auth.RegisterWithEmailAndPasswordAsync("cajero@pop.local", "cajero123")).Message);
        Assert.Equal("Escribe tu email y contrasena.", (await auth.SignInWithEmailAndPasswordAsync(" ", "x")).Message);

        var otraClave = ConVariable("POP_FIREBASE_API_KEY", "otra", () => new FirebaseAuthService(FirebaseSettings.Load()));
        Assert.Contains("(API_KEY_INVALID)", (await otraClave.SignInWithEmailAndPasswordAsync("dueno@pop.local", "dueno123")).Message);
    }

    [Fact]
    public async Task AccesoRechazaPerfilFichaONegocioQueNoCuadranYLaLicenciaQueFalta()
    {
        var acceso = new FirebaseAccessService(Nube.Ajustes());
        async Task<string> Mensaje(FirebaseSession session)
        {
            var resultado = await acceso.ValidateAccessAsync(session);
            Assert.False(resultado.Success);
            return resultado.Message;
        }

        Assert.Contains("no tiene perfil en Firestore", await Mensaje(Nube.Cuenta("", "n1")));
        Assert.Contains("Tu usuario esta desactivado", await Mensaje(Nube.Cuenta("cajero", "n1", activo: false)));
        Assert.Contains("no tiene ficha en empleados", await Mensaje(Nube.Cuenta("cajero", "n1", ficha: false)));
        Assert.Contains("Tu empleado esta desactivado", await Mensaje(Nube.Cuenta("cajero", "n1", fichaActiva: false)));
        Assert.Contains("negocios distintos", await Mensaje(Nube.Cuenta("cajero", "n1", negocioFicha: "n2")));
        // An owner with everything else in place passes every other check and fails only on the
        // missing licence.
        Assert.StartsWith("No encontramos una licencia", await Mensaje(Nube.Cuenta("owner", "n1")));
    }
}
