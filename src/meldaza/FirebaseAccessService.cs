/*
 * Decides whether a signed-in session may use the POS by reading up to three Firestore documents
 * over REST: usuarios/{uid}, empleados/{uid} for non-owner roles, and a licencias document for the
 * owner. ValidateAccessAsync runs its checks in a fixed order and returns the first failure as a
 * Spanish message, or an Ok result carrying the profile and license. Each loader goes through
 * GetDocumentFieldsAsync, which returns null for a missing or field-less document and throws on
 * any other HTTP error. The loaders then turn typed Firestore values into plain strings through
 * ReadFieldString and its bool, int and date wrappers, filling gaps with defaults.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Meldaza;

internal sealed class FirebaseAccessService
{
    private readonly FirebaseSettings settings;
    /// <summary>
    /// Shared by all instances so connections are reused; a request slower than 20 seconds raises
    /// TaskCanceledException, which nothing here catches, so it reaches the caller of
    /// ValidateAccessAsync.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public FirebaseAccessService(FirebaseSettings settings)
    {
        this.settings = settings;
    }

    /// <summary>
    /// Checks run in this order: the profile exists and is active; for non-owners, the employee
    /// record exists, is active and has the same negocio; then the license exists, belongs to the
    /// right uid, has the same negocio, has status activo and has not expired. The first failing
    /// check returns, so later documents are never read. Firestore errors other than 404 come out
    /// as exceptions, not Fail results.
    /// </summary>
    public async Task<FirebaseAccessResult> ValidateAccessAsync(FirebaseSession session)
    {
        // ConfigureAwait(true) resumes on the captured context, so under Windows Forms each
        // continuation runs back on the UI thread.
        FirebaseUserProfile? profile = await LoadUserProfileAsync(session).ConfigureAwait(true);
        if (profile == null)
        {
            return FirebaseAccessResult.Fail("Tu usuario existe en Firebase Auth, pero no tiene perfil en Firestore. Debe existir usuarios/" + session.LocalId + ".");
        }

        if (!profile.Activo)
        {
            return FirebaseAccessResult.Fail("Tu usuario esta desactivado para este negocio. Contacta al dueno o administrador.");
        }

        FirebaseEmployeeRecord? employee = null;
        // Roles "owner" and "dueno" (any case, trimmed) skip the employee lookup; a profile
        // without rol defaults to "empleado" and so needs an employee record.
        bool isOwner = IsOwnerRole(profile.Rol);
        if (!isOwner)
        {
            employee = await LoadEmployeeAsync(session).ConfigureAwait(true);
            if (employee == null)
            {
                return FirebaseAccessResult.Fail("Tu usuario no tiene ficha en empleados/{uid}. Contacta al dueno para completar tu acceso.");
            }

            if (!employee.Activo)
            {
                return FirebaseAccessResult.Fail("Tu empleado esta desactivado. Contacta al dueno o administrador.");
            }

            if (!string.Equals(profile.NegocioId, employee.NegocioId, StringComparison.Ordinal))
            {
                return FirebaseAccessResult.Fail("Tu perfil y tu ficha de empleado pertenecen a negocios distintos. Acceso bloqueado por seguridad.");
            }
        }

        // The owner uid comes from the profile's owner_uid, else the employee's, else the session
        // uid for owners. A non-owner whose documents both lack owner_uid gets "", and
        // LoadLicenseAsync then looks the license up under the session uid.
        string ownerUid = Coalesce(profile.OwnerUid, employee?.OwnerUid ?? "", isOwner ? session.LocalId : "");
        FirebaseLicenseInfo? license = await LoadLicenseAsync(session, ownerUid).ConfigureAwait(true);
        if (license == null)
        {
            return FirebaseAccessResult.Fail("No encontramos una licencia asociada a este usuario. Contacta a soporte para activar tu cuenta.");
        }

        if (string.IsNullOrWhiteSpace(license.OwnerUid))
        {
            // Fills in the owner when the license has none, preferring the resolved owner uid over
            // usuario_id.
            license.OwnerUid = string.IsNullOrWhiteSpace(ownerUid) ? license.UsuarioId : ownerUid;
        }

        // usuario_id is taken as the license holder, with owner_uid standing in when it is blank.
        // For a non-owner the license passes if that holder equals either the license's own
        // owner_uid or the owner uid resolved from the profile or employee record.
        string licenseOwnerUid = string.IsNullOrWhiteSpace(license.UsuarioId) ? license.OwnerUid : license.UsuarioId;
        bool licenseMatchesOwner = string.Equals(licenseOwnerUid, license.OwnerUid, StringComparison.Ordinal)
            || string.Equals(licenseOwnerUid, ownerUid, StringComparison.Ordinal);

        if (!isOwner && !licenseMatchesOwner)
        {
            return FirebaseAccessResult.Fail("La licencia encontrada no pertenece al dueno del negocio. Acceso bloqueado por seguridad.");
        }

        // Owners get a stricter rule: the license holder must be exactly the signed-in uid.
        if (isOwner && !string.Equals(licenseOwnerUid, session.LocalId, StringComparison.Ordinal))
        {
            return FirebaseAccessResult.Fail("La licencia encontrada no pertenece al dueno autenticado. Acceso bloqueado por seguridad.");
        }

        string profileNegocio = profile.NegocioId ?? "";
        string licenseNegocio = license.NegocioId ?? "";
        // Both negocio ids must be non-blank before comparing, so two empty ids never count as a
        // match.
        if (string.IsNullOrWhiteSpace(profileNegocio) || string.IsNullOrWhiteSpace(licenseNegocio))
        {
            return FirebaseAccessResult.Fail("Tu perfil o licencia no tiene negocio_id. Completa la configuracion del negocio antes de entrar al POS.");
        }

        if (!string.Equals(profileNegocio, licenseNegocio, StringComparison.Ordinal))
        {
            return FirebaseAccessResult.Fail("Tu perfil y tu licencia pertenecen a negocios distintos. Acceso bloqueado por seguridad.");
        }

        // Status is trimmed and lower-cased, so " Activo " passes; an empty status falls through
        // to the generic message with an empty state.
        string status = (license.EstadoLicencia ?? "").Trim().ToLowerInvariant();
        if (status != "activo")
        {
            if (status == "vencido")
            {
                return FirebaseAccessResult.Fail("Tu licencia POP esta vencida. Renueva tu plan para volver a usar el sistema.");
            }

            if (status == "suspendido")
            {
                return FirebaseAccessResult.Fail("Tu licencia POP esta suspendida. Contacta a soporte para revisar tu cuenta.");
            }

            return FirebaseAccessResult.Fail("Tu licencia POP no esta activa. Estado actual: " + license.EstadoLicencia + ".");
        }

        if (license.FechaVencimiento == null)
        {
            return FirebaseAccessResult.Fail("Tu licencia no tiene fecha_vencimiento. Contacta a soporte para corregirla.");
        }

        // Compares calendar days in local time, so the license still works on its expiry day and
        // fails from the next day on.
        if (license.FechaVencimiento.Value.Date < DateTime.Now.Date)
        {
            return FirebaseAccessResult.Fail("Tu licencia POP vencio el " + license.FechaVencimiento.Value.ToString("yyyy-MM-dd") + ". Renueva tu plan para continuar.");
        }

        return FirebaseAccessResult.Ok(profile, license);
    }

    private async Task<FirebaseUserProfile?> LoadUserProfileAsync(FirebaseSession session)
    {
        // A missing usuarios document and one with no fields both give null. Email falls back to
        // the session email, rol to "empleado", and activo counts as true when absent or
        // unparsable.
        JsonElement? fields = await GetDocumentFieldsAsync("usuarios", session.LocalId, session.IdToken).ConfigureAwait(true);
        if (fields == null)
        {
            return null;
        }

        JsonElement f = fields.Value;
        return new FirebaseUserProfile
        {
            Uid = session.LocalId,
            Email = Coalesce(ReadFieldString(f, "email"), session.Email),
            Nombre = ReadFieldString(f, "nombre"),
            Rol = Coalesce(ReadFieldString(f, "rol"), "empleado"),
            NegocioId = ReadFieldString(f, "negocio_id"),
            OwnerUid = ReadFieldString(f, "owner_uid"),
            Activo = ReadFieldBool(f, "activo", true)
        };
    }

    private async Task<FirebaseEmployeeRecord?> LoadEmployeeAsync(FirebaseSession session)
    {
        // Same defaults as the profile, except that rol falls back to "cajero".
        JsonElement? fields = await GetDocumentFieldsAsync("empleados", session.LocalId, session.IdToken).ConfigureAwait(true);
        if (fields == null)
        {
            return null;
        }

        JsonElement f = fields.Value;
        return new FirebaseEmployeeRecord
        {
            Id = session.LocalId,
            Email = Coalesce(ReadFieldString(f, "email"), session.Email),
            Nombre = ReadFieldString(f, "nombre"),
            Rol = Coalesce(ReadFieldString(f, "rol"), "cajero"),
            NegocioId = ReadFieldString(f, "negocio_id"),
            OwnerUid = ReadFieldString(f, "owner_uid"),
            Activo = ReadFieldBool(f, "activo", true),
            Origen = ReadFieldString(f, "origen")
        };
    }

    private async Task<FirebaseLicenseInfo?> LoadLicenseAsync(FirebaseSession session, string ownerUid)
    {
        // The document id is the owner uid, or the session uid when no owner is known; usuario_id
        // and owner_uid default to that same id when the document lacks them.
        string licenseId = string.IsNullOrWhiteSpace(ownerUid) ? session.LocalId : ownerUid;
        JsonElement? fields = await GetDocumentFieldsAsync("licencias", licenseId, session.IdToken).ConfigureAwait(true);
        if (fields == null)
        {
            return null;
        }

        JsonElement f = fields.Value;
        string plan = ReadFieldString(f, "plan");
        // max_empleados is used when it parses as an integer, otherwise the plan default applies;
        // plan "Pro" with no max_empleados gives 3.
        int maxEmpleados = ReadFieldInt(f, "max_empleados", GetDefaultMaxEmployees(plan));

        return new FirebaseLicenseInfo
        {
            UsuarioId = Coalesce(ReadFieldString(f, "usuario_id"), licenseId),
            NegocioId = ReadFieldString(f, "negocio_id"),
            OwnerUid = Coalesce(ReadFieldString(f, "owner_uid"), licenseId),
            Plan = plan,
            EstadoLicencia = ReadFieldString(f, "estado_licencia"),
            MaxEmpleados = maxEmpleados,
            FechaInicio = ReadFieldDate(f, "fecha_inicio"),
            FechaVencimiento = ReadFieldDate(f, "fecha_vencimiento")
        };
    }

    private async Task<JsonElement?> GetDocumentFieldsAsync(string collection, string documentId, string idToken)
    {
        // Each path segment is escaped, so an id containing "/" becomes %2F and stays one document
        // id; "(default)" names Firestore's default database.
        string url = settings.FirestoreBaseUrl
            + "/projects/"
            + Uri.EscapeDataString(settings.ProjectId)
            + "/databases/(default)/documents/"
            + Uri.EscapeDataString(collection)
            + "/"
            + Uri.EscapeDataString(documentId);

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);

        using HttpResponseMessage response = await Http.SendAsync(request).ConfigureAwait(true);
        // 404 means the document does not exist and maps to null before the body is read.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        string responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(true);
        if (!response.IsSuccessStatusCode)
        {
            // Any other non-success status, such as 401 or 403, throws with Firestore's own
            // message when it can be found.
            throw new InvalidOperationException(ParseFirestoreError(responseBody, response.StatusCode));
        }

        using JsonDocument doc = JsonDocument.Parse(responseBody);
        // A document that exists but has no fields has no "fields" property and is treated like a
        // missing one.
        if (!doc.RootElement.TryGetProperty("fields", out JsonElement root))
        {
            return null;
        }

        // Clone detaches the element from doc, which is disposed when the method returns; without
        // it the caller would read from a disposed document.
        return root.Clone();
    }

    private static string ParseFirestoreError(string body, HttpStatusCode statusCode)
    {
        // A body that is not JSON makes Parse throw; the empty catch turns that into the fallback
        // message with the numeric status, such as "Codigo HTTP: 503".
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out JsonElement error)
                && error.TryGetProperty("message", out JsonElement message))
            {
                return "Firestore rechazo la solicitud: " + message.GetString();
            }
        }
        catch
        {
        }

        return "Firestore rechazo la solicitud. Codigo HTTP: " + ((int)statusCode).ToString();
    }

    /// <summary>
    /// Firestore REST wraps each value in an object keyed by its type, like {"integerValue":"3"}.
    /// Types are tried in order; integers arrive as JSON strings, doubles are formatted in
    /// invariant culture (2.5 gives "2.5"), and booleans become "true" or "false". Missing fields
    /// and any other type, such as null, map or array, give "".
    /// </summary>
    private static string ReadFieldString(JsonElement fields, string fieldName)
    {
        if (!fields.TryGetProperty(fieldName, out JsonElement field))
        {
            return "";
        }

        if (field.TryGetProperty("stringValue", out JsonElement value))
        {
            return value.GetString() ?? "";
        }

        if (field.TryGetProperty("timestampValue", out JsonElement timestampValue))
        {
            return timestampValue.GetString() ?? "";
        }

        if (field.TryGetProperty("integerValue", out JsonElement intValue))
        {
            return intValue.GetString() ?? "";
        }

        if (field.TryGetProperty("doubleValue", out JsonElement doubleValue))
        {
            return doubleValue.GetDouble().ToString(CultureInfo.InvariantCulture);
        }

        if (field.TryGetProperty("booleanValue", out JsonElement boolValue))
        {
            return boolValue.GetBoolean() ? "true" : "false";
        }

        return "";
    }

    /// <summary>
    /// bool.TryParse ignores case, so booleanValue false and stringValue "False" both give false; a
    /// missing field or text like "si" gives the default.
    /// </summary>
    private static bool ReadFieldBool(JsonElement fields, string fieldName, bool defaultValue)
    {
        string raw = ReadFieldString(fields, fieldName);
        if (!bool.TryParse(raw, out bool parsed))
        {
            return defaultValue;
        }

        return parsed;
    }

    /// <summary>
    /// A doubleValue of 3.0 is read back as "3" and parses; 3.5 fails and the default is used.
    /// </summary>
    private static int ReadFieldInt(JsonElement fields, string fieldName, int defaultValue)
    {
        string raw = ReadFieldString(fields, fieldName);
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
        {
            return defaultValue;
        }

        return parsed;
    }

    /// <summary>
    /// Tries in order: an invariant DateTimeOffset parse (text without an offset is taken as UTC
    /// and then converted to the local date), three exact formats, then the current culture; the
    /// first success wins. A UTC timestamp near midnight may land on the neighbouring local day.
    /// </summary>
    private static DateTime? ReadFieldDate(JsonElement fields, string fieldName)
    {
        string raw = ReadFieldString(fields, fieldName);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        if (DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset dto))
        {
            return dto.LocalDateTime.Date;
        }

        // Reached only when the invariant parse fails, as with a day-first value whose day is
        // above 12, which dd/MM/yyyy then accepts.
        string[] formats =
        {
            "yyyy-MM-dd",
            "dd/MM/yyyy",
            "MM/dd/yyyy"
        };

        if (DateTime.TryParseExact(raw, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime exact))
        {
            return exact.Date;
        }

        if (DateTime.TryParse(raw, CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime value))
        {
            return value.Date;
        }

        return null;
    }

    /// <summary>
    /// Plan names are trimmed and matched without case: "pro" gives 3, "enterprise" gives -1, and
    /// any other or empty plan gives 1.
    /// </summary>
    private static int GetDefaultMaxEmployees(string plan)
    {
        plan = (plan ?? "").Trim().ToLowerInvariant();
        if (plan == "pro")
        {
            return 3;
        }

        if (plan == "enterprise")
        {
            return -1;
        }

        return 1;
    }

    private static bool IsOwnerRole(string role)
    {
        role = (role ?? "").Trim().ToLowerInvariant();
        return role == "owner" || role == "dueno";
    }

    /// <summary>
    /// Returns the first argument that is not null, empty or whitespace; Coalesce("", "  ", "a")
    /// returns "a", and all-blank input gives "".
    /// </summary>
    private static string Coalesce(params string[] values)
    {
        foreach (string value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return "";
    }
}
