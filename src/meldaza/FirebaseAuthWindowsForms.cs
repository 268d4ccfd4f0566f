/*
 * Loads the cloud sign-in settings, calls the identity service's email and password endpoints, and
 * holds the signed-in user's data for the rest of the app. FirebaseSettings.Load resolves each
 * value from ConfigurationManager, then from candidate .config files read as plain XML, then from
 * environment variables. A FirebaseAuthService built from those settings posts the credentials and
 * turns each reply into a FirebaseAuthResult. Requests, failures and successes are appended to a
 * local log that never throws. CloudSession is process-wide static state, filled in one step by
 * Set with a session, profile and license, and emptied by Clear.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;

namespace Meldaza;

/// <summary>
/// Immutable after Load, because every property has a private setter and is only assigned inside
/// Load's object initializer.
/// </summary>
internal sealed class FirebaseSettings
{
    /// <summary>
    /// Values that IsConfigured treats as not configured, compared after trimming and ignoring
    /// case.
    /// </summary>
    private const string ApiKeyPlaceholder = "PON_AQUI_TU_WEB_API_KEY";
    private const string ProjectIdPlaceholder = "PON_AQUI_TU_PROJECT_ID";

    public bool Enabled { get; private set; }
    public bool AllowLocalFallback { get; private set; }
    public string ApiKey { get; private set; } = "";
    public string ProjectId { get; private set; } = "";
    public string AuthBaseUrl { get; private set; } = "https://identitytoolkit.googleapis.com/v1";
    public string FirestoreBaseUrl { get; private set; } = "https://firestore.googleapis.com/v1";
    public string LoadedFrom { get; private set; } = "";

    /// <summary>
    /// Both values must be non-blank and differ from their placeholder: an ApiKey of "
    /// pon_aqui_tu_web_api_key " counts as missing, just like an empty one.
    /// </summary>
    public bool IsConfigured =>
        HasRealValue(ApiKey, ApiKeyPlaceholder)
        && HasRealValue(ProjectId, ProjectIdPlaceholder);

    public string MissingConfigurationMessage =>
        "Firebase esta activado, pero falta configurar FirebaseApiKey o FirebaseProjectId en App.config.";

    /// <summary>
    /// Each value is resolved on its own through ReadSetting, so different settings may come from
    /// different sources. The base URLs lose any trailing slash, so ".../v1/" becomes ".../v1" and
    /// the request URL built later does not get a double slash.
    /// </summary>
    public static FirebaseSettings Load()
    {
        return new FirebaseSettings
        {
            Enabled = ReadBool("FirebaseEnabled", "POP_FIREBASE_ENABLED", false),
            AllowLocalFallback = ReadBool("FirebaseAllowLocalFallback", "POP_FIREBASE_ALLOW_LOCAL_FALLBACK", false),
            ApiKey = ReadSetting("FirebaseApiKey", "POP_FIREBASE_API_KEY", ""),
            ProjectId = ReadSetting("FirebaseProjectId", "POP_FIREBASE_PROJECT_ID", ""),
            AuthBaseUrl = ReadSetting("FirebaseAuthBaseUrl", "POP_FIREBASE_AUTH_BASE_URL", "https://identitytoolkit.googleapis.com/v1").TrimEnd('/'),
            FirestoreBaseUrl = ReadSetting("FirebaseFirestoreBaseUrl", "POP_FIREBASE_FIRESTORE_BASE_URL", "https://firestore.googleapis.com/v1").TrimEnd('/'),
            LoadedFrom = GetLoadedFrom()
        };
    }

    /// <summary>
    /// Returns false for null, empty or whitespace before calling Trim, so a null value never
    /// reaches Trim.
    /// </summary>
    private static bool HasRealValue(string value, string placeholder)
    {
        return !string.IsNullOrWhiteSpace(value)
            && !string.Equals(value.Trim(), placeholder, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any text that bool.TryParse rejects falls back to the default, so "yes" or "1" reads as
    /// false when the default is false. The parse ignores case, so "TRUE" is accepted.
    /// </summary>
    private static bool ReadBool(string appKey, string envKey, bool defaultValue)
    {
        return bool.TryParse(ReadSetting(appKey, envKey, defaultValue ? "true" : "false"), out var parsed)
            ? parsed
            : defaultValue;
    }

    /// <summary>
    /// Precedence is ConfigurationManager first, then each candidate config file in order, then the
    /// environment variable, then the default. A blank value at any stage falls through to the next
    /// source, and every returned value except the default is trimmed.
    /// </summary>
    internal static string ReadSetting(string appKey, string envKey, string defaultValue)
    {
        var appSetting = ReadConfigurationManagerValue(appKey);
        if (!string.IsNullOrWhiteSpace(appSetting))
        {
            return appSetting.Trim();
        }

        // Each file is parsed as XML so the key can still be found when ConfigurationManager is
        // bound to a different file. Keys match regardless of case, and the first file with a
        // non-blank value wins.
        foreach (var path in GetCandidateConfigPaths())
        {
            if (!File.Exists(path)) continue;
            try
            {
                var doc = XDocument.Load(path);
                var value = doc.Descendants("appSettings").Elements("add")
                    .FirstOrDefault(x => string.Equals((string?)x.Attribute("key"), appKey, StringComparison.OrdinalIgnoreCase))
                    ?.Attribute("value")?.Value;
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }
            catch
            {
                // Si el config esta danado, seguimos con la siguiente fuente.
            }
        }

        // Reached only when no config source holds a non-blank value, so an environment variable
        // cannot override a value set in a config file.
        var envValue = Environment.GetEnvironmentVariable(envKey);
        return string.IsNullOrWhiteSpace(envValue) ? defaultValue : envValue.Trim();
    }

    /// <summary>
    /// Any exception from the configuration system becomes an empty string, and so does a missing
    /// key. ReadSetting then moves on to the XML files.
    /// </summary>
    public static string ReadConfigurationManagerValue(string appKey)
    {
        try
        {
            return ConfigurationManager.AppSettings[appKey] ?? "";
        }
        catch
        {
            return "";
        }
    }

    public static string GetAppDomainConfigurationFile()
    {
        try
        {
            // The ConfigurationFile property is looked up by reflection, so if it is absent the
            // null from GetProperty ends up as an empty string instead of an exception.
            var setupInfo = AppDomain.CurrentDomain.SetupInformation;
            var value = setupInfo.GetType().GetProperty("ConfigurationFile")?.GetValue(setupInfo);
            return value?.ToString() ?? "";
        }
        catch
        {
            return "";
        }
    }

    public static string GetConfigurationManagerFilePath()
    {
        try
        {
            // Returns an empty string when the exe configuration cannot be opened.
            // GetCandidateConfigPaths skips blank entries.
            return ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Reports only where the settings appear to come from: the first existing candidate file that
    /// declares a FirebaseEnabled key. Otherwise it reports the environment variables if any of
    /// three of them is set, and otherwise returns an empty string.
    /// </summary>
    private static string GetLoadedFrom()
    {
        foreach (var path in GetCandidateConfigPaths())
        {
            if (!File.Exists(path)) continue;
            try
            {
                var hasKeys = XDocument.Load(path).Descendants("appSettings").Elements("add")
                    .Any(x => string.Equals((string?)x.Attribute("key"), "FirebaseEnabled", StringComparison.OrdinalIgnoreCase));
                if (hasKeys)
                {
                    return path;
                }
            }
            catch
            {
                // Ignorar archivos malformados al reportar origen
            }
        }

        // Only these three variables are checked. A value set only through another POP_FIREBASE_*
        // variable still gives an empty result here.
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("POP_FIREBASE_ENABLED"))
            || !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("POP_FIREBASE_API_KEY"))
            || !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("POP_FIREBASE_PROJECT_ID")))
        {
            return "Variables de entorno POP_FIREBASE_*";
        }

        return "";
    }

    /// <summary>
    /// Lazily turns the raw candidates into full paths and yields each path once. The comparison
    /// ignores case, so the same file reached through two routes is read only once. Blank paths and
    /// paths that GetFullPath rejects are skipped.
    /// </summary>
    private static IEnumerable<string> GetCandidateConfigPaths()
    {
        var yielded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var raw in GetRawCandidateConfigPaths())
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            string full;
            try
            {
                full = Path.GetFullPath(raw);
            }
            catch
            {
                continue;
            }

            if (yielded.Add(full))
            {
                yield return full;
            }
        }
    }

    /// <summary>
    /// Order sets precedence in ReadSetting: the AppDomain configuration file, then the
    /// ConfigurationManager exe file, then names derived from the process path, the entry assembly
    /// and the AppDomain friendly name.
    /// </summary>
    private static IEnumerable<string> GetRawCandidateConfigPaths()
    {
        yield return GetAppDomainConfigurationFile();
        yield return GetConfigurationManagerFilePath();

        var processPath = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(processPath))
        {
            yield return processPath + ".config";
            // Covers a native launcher next to a managed dll. For a process "Pos.exe" this yields
            // "Pos.dll.config" in the base directory.
            yield return Path.Combine(AppContext.BaseDirectory, Path.GetFileNameWithoutExtension(processPath) + ".dll.config");
        }

        var entryPath = System.Reflection.Assembly.GetEntryAssembly()?.Location;
        if (!string.IsNullOrWhiteSpace(entryPath))
        {
            yield return entryPath + ".config";
            yield return Path.Combine(AppContext.BaseDirectory, Path.GetFileNameWithoutExtension(entryPath) + ".dll.config");
        }

        yield return Path.Combine(AppContext.BaseDirectory, AppDomain.CurrentDomain.FriendlyName + ".config");
    }
}

/// <summary>
/// ExpiresAt is set in UTC by SendAuthRequestAsync, so compare it with DateTime.UtcNow.
/// </summary>
internal sealed class FirebaseSession
{
    public string LocalId { get; set; } = "";
    public string Email { get; set; } = "";
    public string IdToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public DateTime ExpiresAt { get; set; }
}

/// <summary>
/// Built only through Ok or Fail. Ok leaves Message and ErrorCode empty, and Fail leaves Session
/// null.
/// </summary>
internal sealed class FirebaseAuthResult
{
    public bool Success { get; private set; }
    public string Message { get; private set; } = "";
    public string ErrorCode { get; private set; } = "";
    public FirebaseSession? Session { get; private set; }

    public static FirebaseAuthResult Ok(FirebaseSession session) =>
        new FirebaseAuthResult { Success = true, Session = session };

    public static FirebaseAuthResult Fail(string message, string errorCode = "") =>
        new FirebaseAuthResult { Success = false, Message = message, ErrorCode = errorCode };
}

internal static class FirebaseLoginDiagnostics
{
    /// <summary>
    /// Appends one line per call, stamped with local time in invariant format, to
    /// firebase-login.log under the LocalApplicationData folder. The folder is created on demand.
    /// Every exception, including a locked or unwritable file, is swallowed, so a failed write
    /// loses only that line.
    /// </summary>
    public static void Write(string message)
    {
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "POP POS");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "firebase-login.log");
            File.AppendAllText(path,
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                + " | " + message + Environment.NewLine,
                Encoding.UTF8);
        }
        catch
        {
            // El diagnostico no debe bloquear el login.
        }
    }
}

internal sealed class FirebaseUserProfile
{
    public string Uid { get; set; } = "";
    public string Email { get; set; } = "";
    public string Nombre { get; set; } = "";
    /// <summary>
    /// A profile with no role defaults to "empleado", and RolPOS maps that to "cajero".
    /// </summary>
    public string Rol { get; set; } = "empleado";
    public string NegocioId { get; set; } = "";
    public string OwnerUid { get; set; } = "";
    public bool Activo { get; set; } = true;

    /// <summary>
    /// A Nombre that is only whitespace also falls back to Email.
    /// </summary>
    public string DisplayName
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Nombre)) return Nombre;
            return Email;
        }
    }

    /// <summary>
    /// Normalizes the stored role to one of five POS roles. Trimming and lowercasing make " Dueno "
    /// give "owner" and "Administrador" give "admin". Any unknown or null role, such as "gerente",
    /// becomes "cajero".
    /// </summary>
    public string RolPOS
    {
        get
        {
            var raw = (Rol ?? "").Trim().ToLowerInvariant();
            if (raw == "owner" || raw == "dueno") return "owner";
            if (raw == "admin" || raw == "administrador") return "admin";
            if (raw == "cajero" || raw == "inventario" || raw == "reportes") return raw;
            return "cajero";
        }
    }
}

internal sealed class FirebaseLicenseInfo
{
    public string UsuarioId { get; set; } = "";
    public string NegocioId { get; set; } = "";
    public string OwnerUid { get; set; } = "";
    public string Plan { get; set; } = "";
    public string EstadoLicencia { get; set; } = "";
    /// <summary>
    /// Defaults to 1, the same value CloudSession.MaxEmpleados returns when no license is held.
    /// </summary>
    public int MaxEmpleados { get; set; } = 1;
    public DateTime? FechaInicio { get; set; }
    public DateTime? FechaVencimiento { get; set; }
}

/// <summary>
/// Shared by the whole process with no locking. Callers are expected to use it from the UI thread.
/// </summary>
internal static class CloudSession
{
    public static FirebaseSession? Session { get; private set; }
    public static FirebaseUserProfile? Profile { get; private set; }
    public static FirebaseLicenseInfo? License { get; private set; }

    /// <summary>
    /// True only when all three parts are present. Set takes all three at once, and Clear removes
    /// all three.
    /// </summary>
    public static bool IsAuthenticated => Session != null && Profile != null && License != null;
    /// <summary>
    /// The license's business id takes precedence. The profile's id is used only when no license is
    /// held, because a license with an empty NegocioId still wins over the profile.
    /// </summary>
    public static string NegocioId => License?.NegocioId ?? Profile?.NegocioId ?? "";
    public static string Uid => Session?.LocalId ?? Profile?.Uid ?? "";
    public static string Email => Session?.Email ?? Profile?.Email ?? "";
    public static string Plan => License?.Plan ?? "";
    public static int MaxEmpleados => License?.MaxEmpleados ?? 1;
    public static string EstadoLicencia => License?.EstadoLicencia ?? "";

    /// <summary>
    /// Replaces all three references together, so readers never see a session paired with an
    /// earlier user's profile or license.
    /// </summary>
    public static void Set(FirebaseSession session, FirebaseUserProfile profile, FirebaseLicenseInfo license)
    {
        Session = session;
        Profile = profile;
        License = license;
    }

    public static void Clear()
    {
        Session = null;
        Profile = null;
        License = null;
    }
}

internal sealed class FirebaseAccessResult
{
    public bool Success { get; private set; }
    public string Message { get; private set; } = "";
    public FirebaseUserProfile? Profile { get; private set; }
    public FirebaseLicenseInfo? License { get; private set; }

    public static FirebaseAccessResult Ok(FirebaseUserProfile profile, FirebaseLicenseInfo license) =>
        new FirebaseAccessResult { Success = true, Profile = profile, License = license };

    public static FirebaseAccessResult Fail(string message) =>
        new FirebaseAccessResult { Success = false, Message = message };
}

internal sealed class FirebaseAuthService
{
    /// <summary>
    /// One static client is shared by every service instance, so repeated sign-ins reuse
    /// connections. After 20 seconds a request is cancelled and surfaces as TaskCanceledException.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(20)
    };

    private readonly FirebaseSettings settings;

    public FirebaseAuthService(FirebaseSettings settings)
    {
        this.settings = settings;
    }

    public Task<FirebaseAuthResult> SignInWithEmailAndPasswordAsync(string email, string password) =>
        SendAuthRequestAsync("accounts:signInWithPassword", email, password);

    public Task<FirebaseAuthResult> RegisterWithEmailAndPasswordAsync(string email, string password) =>
        SendAuthRequestAsync("accounts:signUp", email, password);

    /// <summary>
    /// Shared by sign-in and registration, which differ only in the endpoint path. The result is
    /// always a FirebaseAuthResult and never an exception: validation, HTTP, parse and network
    /// failures all become Fail with a user-facing message.
    /// </summary>
    private async Task<FirebaseAuthResult> SendAuthRequestAsync(string endpoint, string email, string password)
    {
        // The email is trimmed and lowercased before validation and sending, but the password is
        // sent exactly as typed.
        email = (email ?? "").Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            return FirebaseAuthResult.Fail("Escribe tu email y contrasena.");
        }

        // The API key travels as an escaped query parameter, and AuthBaseUrl was already stripped
        // of its trailing slash by Load.
        var url = $"{settings.AuthBaseUrl}/{endpoint}?key={Uri.EscapeDataString(settings.ApiKey)}";
        FirebaseLoginDiagnostics.Write(
            $"Auth request | FirebaseEnabled={settings.Enabled} | ProjectId={settings.ProjectId} | Endpoint={endpoint} | Email={email} | PasswordLength={password.Length}");
        // The anonymous type's property names become the JSON field names, so renaming these
        // variables changes the request body. returnSecureToken asks the service to return the ID
        // and refresh tokens.
        var body = JsonSerializer.Serialize(new
        {
            email,
            password,
            returnSecureToken = true
        });

        try
        {
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            // ConfigureAwait(true) resumes on the captured context, so a Windows Forms caller
            // continues on the UI thread.
            using var response = await Http.PostAsync(url, content).ConfigureAwait(true);
            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(true);

            // Error replies carry the service's code in error.message. The code is logged and
            // mapped to a message, and it is also returned raw in ErrorCode so callers can branch
            // on it.
            if (!response.IsSuccessStatusCode)
            {
                var errorCode = ExtractAuthErrorCode(json);
                FirebaseLoginDiagnostics.Write(
                    $"Auth failed | Endpoint={endpoint} | FirebaseEnabled={settings.Enabled} | ProjectId={settings.ProjectId} | Http={(int)response.StatusCode} | Code={(string.IsNullOrWhiteSpace(errorCode) ? "(sin codigo)" : errorCode)} | Email={email}");
                return FirebaseAuthResult.Fail(ParseAuthError(errorCode, response.StatusCode), errorCode);
            }

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var localId = ReadRootString(root, "localId");
            var idToken = ReadRootString(root, "idToken");
            var refreshToken = ReadRootString(root, "refreshToken");
            var returnedEmail = ReadRootString(root, "email");
            var expiresIn = ReadRootString(root, "expiresIn");

            // Without a user id or ID token the reply cannot build a usable session, so it fails
            // even though the HTTP status was success.
            if (string.IsNullOrWhiteSpace(localId) || string.IsNullOrWhiteSpace(idToken))
            {
                return FirebaseAuthResult.Fail("Firebase respondio sin token valido.");
            }

            if (!int.TryParse(expiresIn, out var seconds))
                seconds = 3600;
            // ExpiresAt subtracts a 60-second margin and keeps at least 60 seconds: expiresIn
            // "3600" gives now plus 3540 seconds, and "30" gives now plus 60.
            var session = new FirebaseSession
            {
                LocalId = localId,
                Email = string.IsNullOrWhiteSpace(returnedEmail) ? email : returnedEmail,
                IdToken = idToken,
                RefreshToken = refreshToken,
                ExpiresAt = DateTime.UtcNow.AddSeconds(Math.Max(60, seconds - 60))
            };
            FirebaseLoginDiagnostics.Write(
                $"Auth success | FirebaseEnabled={settings.Enabled} | ProjectId={settings.ProjectId} | Endpoint={endpoint} | Email={session.Email} | Uid={session.LocalId}");
            return FirebaseAuthResult.Ok(session);
        }
        catch (TaskCanceledException)
        {
            // The HttpClient timeout surfaces here, so this catch must stay ahead of the general
            // Exception catch.
            return FirebaseAuthResult.Fail("La validacion con Firebase tardo demasiado. Revisa tu conexion e intenta de nuevo.");
        }
        catch (HttpRequestException)
        {
            return FirebaseAuthResult.Fail("No se pudo conectar con Firebase. Revisa tu conexion a internet.");
        }
        catch (Exception ex)
        {
            // Catches everything else, including malformed success JSON and a non-string token
            // field, and returns the exception text to the user.
            return FirebaseAuthResult.Fail("Error validando Firebase Auth: " + ex.Message);
        }
    }

    /// <summary>
    /// A missing property gives an empty string. A JSON null also gives an empty string, through
    /// the null-coalescing operator.
    /// </summary>
    private static string ReadRootString(JsonElement root, string propertyName)
    {
        return root.TryGetProperty(propertyName, out var value) ? value.GetString() ?? "" : "";
    }

    /// <summary>
    /// Checks are substring matches in a fixed order, and the first match wins. A code such as
    /// "TOO_MANY_ATTEMPTS_TRY_LATER : Access disabled" still maps to the retry message. An empty
    /// code falls back to the HTTP status, for example "Codigo HTTP: 400".
    /// </summary>
    private static string ParseAuthError(string code, System.Net.HttpStatusCode statusCode)
    {
        code = (code ?? "").Trim();
        if (code.Contains("EMAIL_NOT_FOUND")) return "Firebase rechazo el login (EMAIL_NOT_FOUND): el correo no existe en Firebase Authentication.";
        if (code.Contains("INVALID_PASSWORD")) return "Firebase rechazo el login (INVALID_PASSWORD): la contrasena no coincide.";
        if (code.Contains("INVALID_LOGIN_CREDENTIALS")) return "Firebase rechazo el login (INVALID_LOGIN_CREDENTIALS): correo o contrasena incorrectos.";
        if (code.Contains("API_KEY_INVALID") || code.Contains("INVALID_API_KEY") || code.Contains("API key not valid"))
            return "Firebase rechazo el login (API_KEY_INVALID): la API key configurada no es valida para este proyecto.";
        if (code.Contains("USER_DISABLED")) return "Firebase rechazo el login (USER_DISABLED): este usuario esta deshabilitado. Contacta al administrador.";
        if (code.Contains("OPERATION_NOT_ALLOWED") || code.Contains("ADMIN_ONLY_OPERATION"))
            return $"Firebase rechazo el login ({code}): el login por email/contrasena no esta habilitado en Firebase Authentication.";
        if (code.Contains("TOO_MANY_ATTEMPTS_TRY_LATER")) return "Firebase rechazo el login (TOO_MANY_ATTEMPTS_TRY_LATER): demasiados intentos. Espera unos minutos e intenta otra vez.";
        if (!string.IsNullOrWhiteSpace(code)) return $"Firebase rechazo el login ({code}).";
        return "Firebase rechazo el login. Codigo HTTP: " + (int)statusCode;
    }

    /// <summary>
    /// Returns an empty string when the body is not JSON or lacks error.message, so a proxy's HTML
    /// error page produces the HTTP-code message.
    /// </summary>
    private static string ExtractAuthErrorCode(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var error)
                && error.TryGetProperty("message", out var message))
            {
                return message.GetString() ?? "";
            }
        }
        catch
        {
        }

        return "";
    }
}
