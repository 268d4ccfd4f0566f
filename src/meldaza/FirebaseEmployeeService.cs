/*
 * Manages a business's staff through the Firebase REST endpoints. Every operation first checks
 * CloudSession, and writes also check the signed-in profile's role. Each one then loads the
 * business's employees with a Firestore runQuery filtered on negocio_id and works from that list.
 * Creating an employee registers an Auth user and reuses its LocalId as the document id, and
 * updates and activation changes update that same record. Each save writes two documents with one
 * id, in empleados and in usuarios, and the records read back also feed a DataTable for display.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Meldaza
{
internal sealed class FirebaseEmployeeService
{
    /// <summary>
    /// One static client serves every instance and call, so the 25-second timeout applies to every
    /// request; a request that runs past it fails with an exception instead of returning a result.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
    private readonly FirebaseSettings settings;

    public FirebaseEmployeeService(FirebaseSettings settings)
    {
        this.settings = settings;
    }

    /// <summary>
    /// Returns every employee document whose negocio_id equals the session's NegocioId, in the
    /// order the server returns them. It throws when there is no session or Firestore rejects the
    /// query. Create, update, activation and table building all start from this list.
    /// </summary>
    public async Task<List<FirebaseEmployeeRecord>> ListEmployeesAsync()
    {
        EnsureCloudSession();

        // Posting to :runQuery on the documents root runs the structured query below rather than
        // fetching a single document.
        string url = DocumentsBaseUrl() + ":runQuery";
        string body = JsonSerializer.Serialize(new
        {
            structuredQuery = new
            {
                from = new[] { new { collectionId = "empleados" } },
                where = new
                {
                    // This is a single equality filter with no ordering or limit, so one call
                    // returns every matching document.
                    fieldFilter = new
                    {
                        field = new { fieldPath = "negocio_id" },
                        op = "EQUAL",
                        value = new { stringValue = CloudSession.NegocioId }
                    }
                }
            }
        });

        using HttpRequestMessage request = CreateAuthorizedRequest(HttpMethod.Post, url);
        request.Content = new StringContent(body, Encoding.UTF8, "application/json");

        using HttpResponseMessage response = await Http.SendAsync(request).ConfigureAwait(true);
        // The body is read before the status check so that an error response's message can be
        // parsed.
        string content = await response.Content.ReadAsStringAsync().ConfigureAwait(true);
        if (!response.IsSuccessStatusCode)
        {
            // Throws instead of returning a failure result, so the public methods that call this
            // surface Firestore errors as exceptions.
            throw new InvalidOperationException(ParseFirestoreError(content, response.StatusCode));
        }

        List<FirebaseEmployeeRecord> employees = new List<FirebaseEmployeeRecord>();
        using JsonDocument document = JsonDocument.Parse(content);
        // runQuery answers with a JSON array, and entries without a document are skipped. For
        // example, a query that matches nothing yields a single entry holding only readTime.
        foreach (JsonElement item in document.RootElement.EnumerateArray())
        {
            if (!item.TryGetProperty("document", out JsonElement doc))
            {
                continue;
            }

            if (!doc.TryGetProperty("fields", out JsonElement fields))
            {
                continue;
            }

            employees.Add(ReadEmployee(doc, fields));
        }

        return employees;
    }

    /// <summary>
    /// The checks run in this order: role, input, active license, plan limit, duplicate email, Auth
    /// registration, then the document writes. Any early failure returns Fail before anything is
    /// created, and a failed write deletes the new Auth user before its exception goes on.
    /// </summary>
    public async Task<FirebaseEmployeeResult> CreateEmployeeAsync(string email, string password, string nombre, string rol)
    {
        EnsureOwnerOrAdmin();

        // The email is lowercased here so the stored value and the duplicate comparison below see
        // the same text.
        email = (email ?? "").Trim().ToLowerInvariant();
        nombre = (nombre ?? "").Trim();
        rol = NormalizeRole(rol);

        // The password is neither trimmed nor checked for length here; only a blank or
        // whitespace-only value is rejected.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            return FirebaseEmployeeResult.Fail("Completa email y contrasena para crear el empleado.");
        }

        if (string.IsNullOrWhiteSpace(nombre))
        {
            nombre = email;
        }

        FirebaseLicenseInfo? license = CloudSession.License;
        // The license status must equal "activo", compared ignoring case; a missing license fails
        // the same way.
        if (license is null || !string.Equals(license.EstadoLicencia, "activo", StringComparison.OrdinalIgnoreCase))
        {
            return FirebaseEmployeeResult.Fail("La licencia debe estar activa para crear empleados.");
        }

        int maxEmployees = license.MaxEmpleados;
        List<FirebaseEmployeeRecord> current = await ListEmployeesAsync().ConfigureAwait(true);
        int activeEmployees = current.Count(x => x.Activo);
        // Only active employees count toward the limit. With MaxEmpleados 3 and 3 active
        // employees, 3 >= 3 fails, while 2 active would pass. A negative MaxEmpleados skips the
        // limit entirely.
        if (maxEmployees >= 0 && activeEmployees >= maxEmployees)
        {
            return FirebaseEmployeeResult.Fail("Tu plan " + license.Plan + " permite hasta " + maxEmployees.ToString(CultureInfo.InvariantCulture)
                + " empleado(s) activos. Desactiva un empleado o actualiza el plan para agregar otro.");
        }

        // Duplicates are searched only within this business's employees, and inactive ones count
        // too.
        if (current.Any(x => string.Equals(x.Email, email, StringComparison.OrdinalIgnoreCase)))
        {
            return FirebaseEmployeeResult.Fail("Ese email ya esta registrado como empleado de este negocio.");
        }

        FirebaseAuthResult auth = await RegisterAuthUserAsync(email, password).ConfigureAwait(true);
        if (!auth.Success || auth.Session is null)
        {
            return FirebaseEmployeeResult.Fail(auth.Message);
        }

        // The Auth user's LocalId becomes the document id in both collections, which ties the
        // records to that sign-in.
        string employeeId = auth.Session.LocalId;
        FirebaseEmployeeRecord employee = new FirebaseEmployeeRecord
        {
            Id = employeeId,
            NegocioId = CloudSession.NegocioId,
            OwnerUid = license.OwnerUid,
            Email = email,
            Nombre = nombre,
            Rol = rol,
            Activo = true,
            Origen = "pos"
        };

        try
        {
            await SaveEmployeeDocumentsAsync(employee).ConfigureAwait(true);
        }
        catch
        {
            // The new Auth user is deleted again, so a retry can register the same email.
            await DeleteAuthUserAsync(auth.Session.IdToken).ConfigureAwait(true);
            throw;
        }

        return FirebaseEmployeeResult.Ok("Empleado creado correctamente. Ya puede iniciar sesion con Firebase.");
    }

    /// <summary>
    /// Employees are looked up through the business-filtered list, so an id belonging to another
    /// business is reported as not found.
    /// </summary>
    public async Task<FirebaseEmployeeResult> UpdateEmployeeAsync(string employeeId, string nombre, string rol)
    {
        EnsureOwnerOrAdmin();
        if (string.IsNullOrWhiteSpace(employeeId))
        {
            return FirebaseEmployeeResult.Fail("Selecciona un empleado.");
        }

        List<FirebaseEmployeeRecord> records = await ListEmployeesAsync().ConfigureAwait(true);
        FirebaseEmployeeRecord? employee = records.FirstOrDefault(x => string.Equals(x.Id, employeeId, StringComparison.Ordinal));
        if (employee is null)
        {
            return FirebaseEmployeeResult.Fail("No se encontro el empleado en este negocio.");
        }

        // A blank name falls back to the stored email. The email itself is never changed here.
        employee.Nombre = string.IsNullOrWhiteSpace(nombre) ? employee.Email : nombre.Trim();
        // An unrecognised role is saved as "cajero".
        employee.Rol = NormalizeRole(rol);
        await SaveEmployeeDocumentsAsync(employee).ConfigureAwait(true);
        return FirebaseEmployeeResult.Ok("Empleado actualizado correctamente.");
    }

    public async Task<FirebaseEmployeeResult> SetEmployeeActiveAsync(string employeeId, bool active)
    {
        EnsureOwnerOrAdmin();

        // There is no blank-id check here; a blank id simply matches no record and returns the
        // failure below.
        List<FirebaseEmployeeRecord> records = await ListEmployeesAsync().ConfigureAwait(true);
        FirebaseEmployeeRecord? employee = records.FirstOrDefault(x => string.Equals(x.Id, employeeId, StringComparison.Ordinal));
        if (employee is null)
        {
            return FirebaseEmployeeResult.Fail("Selecciona un empleado valido.");
        }

        // Activating an employee does not recheck the plan limit that CreateEmployeeAsync
        // enforces.
        employee.Activo = active;
        await SaveEmployeeDocumentsAsync(employee).ConfigureAwait(true);
        return FirebaseEmployeeResult.Ok(active ? "Empleado activado." : "Empleado desactivado.");
    }

    /// <summary>
    /// Sends the request with the API key alone, without the bearer token, and reports errors as a
    /// failure result instead of throwing.
    /// </summary>
    public async Task<FirebaseEmployeeResult> SendPasswordResetAsync(string email)
    {
        email = (email ?? "").Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(email))
        {
            return FirebaseEmployeeResult.Fail("Selecciona un empleado para enviar recuperacion de clave.");
        }

        // sendOobCode with requestType PASSWORD_RESET asks Firebase Auth to mail a reset link to
        // the address.
        string url = settings.AuthBaseUrl + "/accounts:sendOobCode?key=" + Uri.EscapeDataString(settings.ApiKey);
        string payload = JsonSerializer.Serialize(new
        {
            requestType = "PASSWORD_RESET",
            email
        });

        using StringContent content = new StringContent(payload, Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await Http.PostAsync(url, content).ConfigureAwait(true);
        string body = await response.Content.ReadAsStringAsync().ConfigureAwait(true);
        if (!response.IsSuccessStatusCode)
        {
            return FirebaseEmployeeResult.Fail(ParseAuthError(body, response.StatusCode));
        }

        return FirebaseEmployeeResult.Ok("Se envio un correo de recuperacion de clave al empleado.");
    }

    /// <summary>
    /// Matches the filter as a case-insensitive substring of email, name or role. For example,
    /// "caj" keeps every employee whose role is "cajero". A null or blank filter keeps all rows.
    /// </summary>
    public async Task<DataTable> BuildEmployeesTableAsync(string? filter)
    {
        List<FirebaseEmployeeRecord> employees = await ListEmployeesAsync().ConfigureAwait(true);
        filter = (filter ?? "").Trim();

        if (!string.IsNullOrWhiteSpace(filter))
        {
            employees = employees.Where(x => x.Email.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
                || x.Nombre.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
                || x.Rol.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        }

        // Every column except Activo holds strings. Activo is typed bool, and Estado holds its
        // display text.
        DataTable dt = new DataTable();
        dt.Columns.Add("EmpleadoId");
        dt.Columns.Add("Usuario");
        dt.Columns.Add("Nombre");
        dt.Columns.Add("Rol");
        dt.Columns.Add("Estado");
        dt.Columns.Add("Activo", typeof(bool));

        foreach (FirebaseEmployeeRecord e in employees)
        {
            // The values are positional and must stay in the same order as the columns added
            // above.
            dt.Rows.Add(
                e.Id,
                e.Email,
                e.Nombre,
                e.Rol,
                e.Activo ? "Activo" : "Inactivo",
                e.Activo
            );
        }

        return dt;
    }

    /// <summary>
    /// Creates a fresh FirebaseAuthService with the same settings on every call.
    /// </summary>
    private async Task<FirebaseAuthResult> RegisterAuthUserAsync(string email, string password)
    {
        FirebaseAuthService authService = new FirebaseAuthService(settings);
        return await authService.RegisterWithEmailAndPasswordAsync(email, password).ConfigureAwait(true);
    }

    private async Task DeleteAuthUserAsync(string idToken)
    {
        string url = settings.AuthBaseUrl + "/accounts:delete?key=" + Uri.EscapeDataString(settings.ApiKey);
        using StringContent content = new StringContent(JsonSerializer.Serialize(new { idToken }), Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await Http.PostAsync(url, content).ConfigureAwait(true);
    }

    /// <summary>
    /// Writes the employee to empleados and a matching profile to usuarios, both keyed by
    /// employee.Id. The current user is recorded as creado_por_uid on every save, not only on
    /// creation.
    /// </summary>
    private async Task SaveEmployeeDocumentsAsync(FirebaseEmployeeRecord employee)
    {
        // One round-trip ISO 8601 UTC timestamp is shared by both documents, so their
        // actualizado_en values are identical.
        string now = DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        string creator = CloudSession.Uid;
        // The owner UID comes from the record first, then from the license, then from the current
        // user.
        string ownerUid = string.IsNullOrWhiteSpace(employee.OwnerUid)
            ? CloudSession.License?.OwnerUid ?? CloudSession.Uid
            : employee.OwnerUid;

        var employeeFields = new Dictionary<string, object>
        {
            ["negocio_id"] = StringValue(employee.NegocioId),
            ["owner_uid"] = StringValue(ownerUid),
            ["email"] = StringValue(employee.Email),
            ["nombre"] = StringValue(employee.Nombre),
            ["rol"] = StringValue(employee.Rol),
            ["activo"] = BoolValue(employee.Activo),
            ["creado_por_uid"] = StringValue(creator),
            ["origen"] = StringValue(employee.Origen),
            ["actualizado_en"] = TimestampValue(now)
        };

        var userFields = new Dictionary<string, object>
        {
            ["uid"] = StringValue(employee.Id),
            ["email"] = StringValue(employee.Email),
            ["nombre"] = StringValue(employee.Nombre),
            ["rol"] = StringValue(employee.Rol),
            ["negocio_id"] = StringValue(employee.NegocioId),
            ["owner_uid"] = StringValue(ownerUid),
            ["activo"] = BoolValue(employee.Activo),
            ["actualizado_en"] = TimestampValue(now)
        };

        // Existence is checked on empleados only. Its result decides whether both documents get
        // creado_en.
        if (!await DocumentExistsAsync("empleados", employee.Id).ConfigureAwait(true))
        {
            employeeFields["creado_en"] = TimestampValue(now);
            userFields["creado_en"] = TimestampValue(now);
        }

        // The writes run in sequence. If the usuarios write throws, the empleados write has
        // already been applied.
        await PatchDocumentAsync("empleados", employee.Id, employeeFields).ConfigureAwait(true);
        await PatchDocumentAsync("usuarios", employee.Id, userFields).ConfigureAwait(true);
    }

    /// <summary>
    /// Any non-success status, not just 404, is treated as a missing document.
    /// </summary>
    private async Task<bool> DocumentExistsAsync(string collection, string documentId)
    {
        string url = DocumentUrl(collection, documentId);
        using HttpRequestMessage request = CreateAuthorizedRequest(HttpMethod.Get, url);
        using HttpResponseMessage response = await Http.SendAsync(request).ConfigureAwait(true);
        return response.IsSuccessStatusCode;
    }

    private async Task PatchDocumentAsync(string collection, string documentId, Dictionary<string, object> fields)
    {
        // The update mask names the fields sent, so fields stored earlier and not sent now, such
        // as creado_en, stay in the document.
        string url = DocumentUrl(collection, documentId) + "?" + string.Join("&", fields.Keys.Select(k => "updateMask.fieldPaths=" + Uri.EscapeDataString(k)));
        // Serialises to a body of the form {"fields": {...}}, with each value wrapped in its
        // Firestore type object.
        string body = JsonSerializer.Serialize(new { fields });

        using HttpRequestMessage request = CreateAuthorizedRequest(HttpMethod.Patch, url);
        request.Content = new StringContent(body, Encoding.UTF8, "application/json");

        using HttpResponseMessage response = await Http.SendAsync(request).ConfigureAwait(true);
        string text = await response.Content.ReadAsStringAsync().ConfigureAwait(true);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(ParseFirestoreError(text, response.StatusCode));
        }
    }

    /// <summary>
    /// Throws before anything is built when there is no ID token. The returned request is disposed
    /// by each caller's using declaration.
    /// </summary>
    private HttpRequestMessage CreateAuthorizedRequest(HttpMethod method, string url)
    {
        if (CloudSession.Session is null || string.IsNullOrWhiteSpace(CloudSession.Session.IdToken))
        {
            throw new InvalidOperationException("No hay token Firebase activo.");
        }

        return new HttpRequestMessage(method, url)
        {
            Headers =
            {
                Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", CloudSession.Session.IdToken)
            }
        };
    }

    private string DocumentsBaseUrl()
    {
        // Targets the project's "(default)" database and escapes the project id.
        return settings.FirestoreBaseUrl + "/projects/" + Uri.EscapeDataString(settings.ProjectId) + "/databases/(default)/documents";
    }

    private string DocumentUrl(string collection, string documentId)
    {
        // Each path segment is escaped separately, so a slash inside an id is encoded instead of
        // adding another path level.
        return DocumentsBaseUrl() + "/" + Uri.EscapeDataString(collection) + "/" + Uri.EscapeDataString(documentId);
    }

    /// <summary>
    /// The id is the last segment of the document's resource name. For example,
    /// ".../documents/empleados/abc123" gives "abc123", and a document without a name gets an empty
    /// id.
    /// </summary>
    private static FirebaseEmployeeRecord ReadEmployee(JsonElement document, JsonElement fields)
    {
        string id = "";
        if (document.TryGetProperty("name", out JsonElement name))
        {
            string[] parts = (name.GetString() ?? "").Split('/');
            id = parts.LastOrDefault() ?? "";
        }

        return new FirebaseEmployeeRecord
        {
            Id = id,
            NegocioId = ReadFieldString(fields, "negocio_id"),
            OwnerUid = ReadFieldString(fields, "owner_uid"),
            Email = ReadFieldString(fields, "email"),
            Nombre = ReadFieldString(fields, "nombre"),
            Rol = ReadFieldString(fields, "rol"),
            Activo = ReadFieldBool(fields, "activo", true),
            Origen = ReadFieldString(fields, "origen")
        };
    }

    /// <summary>
    /// Trims and lowercases the role, then maps "administrador" to "admin". Only admin, cajero,
    /// inventario and reportes are kept. For example, " Administrador " becomes "admin", and
    /// "gerente" or null becomes "cajero".
    /// </summary>
    private static string NormalizeRole(string role)
    {
        role = (role ?? "").Trim().ToLowerInvariant();
        if (role == "administrador")
        {
            role = "admin";
        }

        if (role == "admin" || role == "cajero" || role == "inventario" || role == "reportes")
        {
            return role;
        }

        return "cajero";
    }

    /// <summary>
    /// These three helpers build the typed value objects that Firestore expects inside "fields". A
    /// null string is stored as "".
    /// </summary>
    private static object StringValue(string value)
    {
        return new { stringValue = value ?? "" };
    }

    private static object BoolValue(bool value)
    {
        return new { booleanValue = value };
    }

    private static object TimestampValue(string value)
    {
        return new { timestampValue = value };
    }

    /// <summary>
    /// Reads stringValue, integerValue or booleanValue as text and returns "" for a missing field
    /// or any other type. integerValue works with GetString because Firestore's REST API sends
    /// integers as JSON strings.
    /// </summary>
    private static string ReadFieldString(JsonElement fields, string fieldName)
    {
        if (!fields.TryGetProperty(fieldName, out JsonElement fieldObj))
        {
            return "";
        }

        if (fieldObj.TryGetProperty("stringValue", out JsonElement s))
        {
            return s.GetString() ?? "";
        }

        if (fieldObj.TryGetProperty("integerValue", out JsonElement i))
        {
            return i.GetString() ?? "";
        }

        if (fieldObj.TryGetProperty("booleanValue", out JsonElement b))
        {
            return b.GetBoolean() ? "true" : "false";
        }

        return "";
    }

    /// <summary>
    /// Parsing ignores case, so "False" gives false. A missing field reads as "", fails to parse
    /// and returns defaultValue, which is why an employee without activo counts as active.
    /// </summary>
    private static bool ReadFieldBool(JsonElement fields, string fieldName, bool defaultValue)
    {
        string value = ReadFieldString(fields, fieldName);
        if (!bool.TryParse(value, out bool parsed))
        {
            return defaultValue;
        }

        return parsed;
    }

    private static void EnsureCloudSession()
    {
        if (!CloudSession.IsAuthenticated || string.IsNullOrWhiteSpace(CloudSession.NegocioId))
        {
            throw new InvalidOperationException("Inicia sesion con Firebase para administrar empleados cloud.");
        }
    }

    /// <summary>
    /// Accepts owner, admin or administrador, ignoring case and spaces. A null profile becomes an
    /// empty role and is rejected.
    /// </summary>
    private static void EnsureOwnerOrAdmin()
    {
        EnsureCloudSession();

        string role = (CloudSession.Profile?.Rol ?? "").Trim().ToLowerInvariant();
        if (role != "owner" && role != "admin" && role != "administrador")
        {
            throw new InvalidOperationException("Solo owner o admin pueden administrar empleados.");
        }
    }

    /// <summary>
    /// A body that is not JSON, or has no error.message, falls back to the numeric status. For
    /// example, 503 gives "...Codigo HTTP: 503". The empty catch only absorbs parse failures.
    /// </summary>
    private static string ParseFirestoreError(string body, System.Net.HttpStatusCode statusCode)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            if (document.RootElement.TryGetProperty("error", out JsonElement err)
                && err.TryGetProperty("message", out JsonElement message))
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
    /// Same fallback as ParseFirestoreError, applied to Firebase Auth error bodies.
    /// </summary>
    private static string ParseAuthError(string body, System.Net.HttpStatusCode statusCode)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            if (document.RootElement.TryGetProperty("error", out JsonElement err)
                && err.TryGetProperty("message", out JsonElement message))
            {
                return "Firebase Auth rechazo la solicitud: " + message.GetString();
            }
        }
        catch
        {
        }

        return "Firebase Auth rechazo la solicitud. Codigo HTTP: " + ((int)statusCode).ToString();
    }
}
}
