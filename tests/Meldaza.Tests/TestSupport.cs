using System.Reflection;
using System.Text;
using System.Text.Json;
using Meldaza;

namespace Meldaza.Tests;

/// <summary>
/// Every test runs in this one collection, one at a time: they share the process's database file,
/// CloudSession and environment. The database is initialised once, before the first test.
/// </summary>
[CollectionDefinition("POP", DisableParallelization = true)]
public class PopCollection : ICollectionFixture<Inicio>
{
}

public class Inicio
{
    public Inicio()
    {
        Ui.EnHilo(() => SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext()));
        Environment.SetEnvironmentVariable("POP_FIREBASE_ENABLED", "false");
        Database.Inicializar();
    }
}

/// <summary>
/// Drives the program's modal message boxes: answers each one and keeps its text, and pumps the
/// UI thread while the program's async handlers run.
/// </summary>
internal static class Ui
{
    private static readonly System.Collections.Concurrent.BlockingCollection<(Action Accion, TaskCompletionSource<bool> Fin)> Trabajo = new();

    static Ui()
    {
        var hilo = new Thread(() =>
        {
            foreach (var (accion, fin) in Trabajo.GetConsumingEnumerable())
            {
                try { accion(); fin.SetResult(true); }
                catch (Exception ex) { fin.SetException(ex); }
            }
        }) { IsBackground = true };
        hilo.SetApartmentState(ApartmentState.STA);
        hilo.Start();
    }

    /// <summary>
    /// Runs a test's forms on the one UI thread whose queue the WinForms synchronization context posts
    /// to, so that the program's awaits come back to it.
    /// </summary>
    public static void EnHilo(Action accion)
    {
        var fin = new TaskCompletionSource<bool>();
        Trabajo.Add((accion, fin));
        fin.Task.GetAwaiter().GetResult();
    }

    public static List<string> Mensajes(Action accion, DialogResult respuesta = DialogResult.OK, Func<List<string>, bool>? hasta = null)
    {
        var mensajes = new List<string>();
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (s, e) =>
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                var texto = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                if (form.Visible && form is meldaza.FrmVentaExitosa)
                {
                    mensajes.Add(string.Join(" | ", form.Controls[0].Controls.OfType<Label>().Select(l => l.Text)));
                    form.Close();
                }
                if (texto == null || !form.Visible) continue;
                mensajes.Add((string)texto.GetValue(form));
                form.DialogResult = respuesta;
            }
        };
        timer.Start();
        accion();
        var limite = DateTime.Now.AddSeconds(20);
        while (hasta != null && !hasta(mensajes) && DateTime.Now < limite)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return mensajes;
    }

    public static T Campo<T>(object objeto, string nombre) =>
        (T)objeto.GetType().GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(objeto);

    public static object Invocar(object objeto, string metodo, params object[] argumentos) =>
        objeto.GetType().GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(objeto, argumentos);
}

internal static class Db
{
    public static long Escalar(string sql, params object[] valores) => Convert.ToInt64(Ejecutar(sql, valores));

    public static string Texto(string sql, params object[] valores) => Convert.ToString(Ejecutar(sql, valores));

    /// <summary>
    /// Runs every statement of the SQL with the values as its parameters @0, @1, ... and returns the
    /// first value read.
    /// </summary>
    public static object Ejecutar(string sql, params object[] valores)
    {
        using var conn = Database.ObtenerConexion();
        conn.Open();
        using var cmd = new SQLiteCommand(sql, conn);
        for (int i = 0; i < valores.Length; i++)
            cmd.Parameters.AddWithValue("@" + i, valores[i]);
        return cmd.ExecuteScalar();
    }
}

/// <summary>
/// The Firebase stand-in that the test command starts, reached through the POP_FIREBASE_* variables.
/// Cloud jobs begin behind the licence check: a real sign-in at the stand-in, its profile, and a
/// licence built here.
/// </summary>
internal static class Nube
{
    private static readonly HttpClient Http = new();

    public static FirebaseSettings Ajustes(bool enabled = true)
    {
        Environment.SetEnvironmentVariable("POP_FIREBASE_ENABLED", enabled ? "true" : "false");
        return FirebaseSettings.Load();
    }

    public static FirebaseSession Entrar(string email, string password)
    {
        var auth = new FirebaseAuthService(Ajustes()).SignInWithEmailAndPasswordAsync(email, password).GetAwaiter().GetResult();
        Assert.True(auth.Success, auth.Message);
        return auth.Session!;
    }

    /// <summary>
    /// A new account with its usuarios profile (and, for a non-owner, its empleados record).
    /// </summary>
    public static FirebaseSession Cuenta(string rol, string negocio, bool activo = true, bool ficha = true, string? negocioFicha = null, bool fichaActiva = true)
    {
        string email = Guid.NewGuid().ToString("N").Substring(0, 10) + "@pop.local";
        var auth = new FirebaseAuthService(Ajustes()).RegisterWithEmailAndPasswordAsync(email, "clave123").GetAwaiter().GetResult();
        Assert.True(auth.Success, auth.Message);
        var session = auth.Session!;
        if (rol.Length > 0)
            Escribir(session, "usuarios/" + session.LocalId, new { email = S(email), rol = S(rol), negocio_id = S(negocio), activo = new { booleanValue = activo } });
        if (rol != "owner" && ficha && rol.Length > 0)
            Escribir(session, "empleados/" + session.LocalId, new { email = S(email), rol = S(rol), negocio_id = S(negocioFicha ?? negocio), activo = new { booleanValue = fichaActiva } });
        return session;
    }

    /// <summary>
    /// Sets CloudSession for a new owner of a new business, with an active licence built here.
    /// </summary>
    public static string Dueno(int maxEmpleados = 2)
    {
        string negocio = "negocio-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        var session = Cuenta("owner", negocio);
        var profile = new FirebaseUserProfile { Uid = session.LocalId, Email = session.Email, Rol = "owner", NegocioId = negocio, Activo = true };
        var license = new FirebaseLicenseInfo { UsuarioId = session.LocalId, OwnerUid = session.LocalId, NegocioId = negocio, Plan = "Pro", EstadoLicencia = "activo", MaxEmpleados = maxEmpleados };
        CloudSession.Set(session, profile, license);
        return negocio;
    }

    public static object S(string value) => new { stringValue = value };

    public static JsonElement Leer(string documento)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Url(documento));
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", CloudSession.Session!.IdToken);
        using var response = Http.SendAsync(request).GetAwaiter().GetResult();
        string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        Assert.True(response.IsSuccessStatusCode, body);
        return JsonDocument.Parse(body).RootElement.GetProperty("fields").Clone();
    }

    public static void Escribir(FirebaseSession session, string documento, object fields)
    {
        using var request = new HttpRequestMessage(new HttpMethod("PATCH"), Url(documento));
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", session.IdToken);
        request.Content = new StringContent(JsonSerializer.Serialize(new { fields }), Encoding.UTF8, "application/json");
        using var response = Http.SendAsync(request).GetAwaiter().GetResult();
        Assert.True(response.IsSuccessStatusCode);
    }

    private static string Url(string documento)
    {
        var settings = FirebaseSettings.Load();
        return settings.FirestoreBaseUrl + "/projects/" + settings.ProjectId + "/databases/(default)/documents/" + documento;
    }
}
