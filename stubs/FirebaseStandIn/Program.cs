// Stand-in for Firebase Auth and Cloud Firestore in local runs and tests: a small REST server on
// 127.0.0.1 that serves only the calls the program makes (email/password sign-in, sign-up, account
// deletion and password reset; document get, patch and create; runQuery with one EQUAL field
// filter). Users and documents live in memory, seeded from seed.json beside it. As a licence server
// it always refuses: it holds no licencias document and refuses every write there.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

// Every request is answered from three in-memory maps filled once here, so accounts and documents
// written during a run are gone when the process stops, unlike the persistent Firebase services it
// imitates.
var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")))!;
string apiKey = seed["apiKey"]!.GetValue<string>();
string projectId = seed["projectId"]!.GetValue<string>();
var users = new ConcurrentDictionary<string, (string Uid, string Password)>();
var tokens = new ConcurrentDictionary<string, string>();
var documents = new ConcurrentDictionary<string, JsonObject>();
foreach (var user in seed["users"]!.AsArray())
    users[user!["email"]!.GetValue<string>().ToLowerInvariant()] = (user["uid"]!.GetValue<string>(), user["password"]!.GetValue<string>());
foreach (var (path, fields) in seed["documents"]!.AsObject())
    if (!path.StartsWith("licencias/"))
        documents[path] = (JsonObject)fields!.DeepClone();

var app = WebApplication.CreateBuilder(args).Build();
string documentsRoot = $"/firestore/v1/projects/{projectId}/databases/(default)/documents";

app.Run(async context =>
{
    var request = context.Request;
    string path = request.Path.Value ?? "";
    JsonNode? body = request.ContentLength > 0 ? await JsonNode.ParseAsync(request.Body) : null;

    async Task Reply(int status, object reply)
    {
        context.Response.StatusCode = status;
        await context.Response.WriteAsJsonAsync(reply);
    }

    Task AuthError(string code) => Reply(400, new { error = new { code = 400, message = code } });
    Task FirestoreError(int status, string state, string message) => Reply(status, new { error = new { code = status, message, status = state } });

    if (path.StartsWith("/identitytoolkit/v1/accounts:") && request.Method == "POST")
    {
        if (request.Query["key"] != apiKey)
        {
            await AuthError("API key not valid. Please pass a valid API key.");
            return;
        }

        string email = (body?["email"]?.GetValue<string>() ?? "").Trim().ToLowerInvariant();
        string password = body?["password"]?.GetValue<string>() ?? "";
        switch (path.Substring("/identitytoolkit/v1/accounts:".Length))
        {
            case "signInWithPassword":
                if (!users.TryGetValue(email, out var user) || user.Password != password)
                    await AuthError("INVALID_LOGIN_CREDENTIALS");
                else
                    await Reply(200, SignedIn(user.Uid, email));
                return;
            case "signUp":
                if (email.Length == 0 || password.Length < 6)
                    await AuthError(email.Length == 0 ? "MISSING_EMAIL" : "WEAK_PASSWORD : Password should be at least 6 characters");
                else if (!users.TryAdd(email, (Guid.NewGuid().ToString("N")[..28], password)))
                    await AuthError("EMAIL_EXISTS");
                else
                    await Reply(200, SignedIn(users[email].Uid, email));
                return;
            case "delete":
                string uid = tokens.TryGetValue(body?["idToken"]?.GetValue<string>() ?? "", out var owner) ? owner : "";
                if (users.FirstOrDefault(u => u.Value.Uid == uid) is { Key: not null } account && users.TryRemove(account.Key, out _))
                    await Reply(200, new { kind = "identitytoolkit#DeleteAccountResponse" });
                else
                    await AuthError("INVALID_ID_TOKEN");
                return;
            // Unlike Firebase, no reset email is sent and requestType is not read; a known address
            // only gets a reply echoing it.
            case "sendOobCode":
                if (users.ContainsKey(email))
                    await Reply(200, new { kind = "identitytoolkit#GetOobConfirmationCodeResponse", email });
                else
                    await AuthError("EMAIL_NOT_FOUND");
                return;
        }
    }

    if (!path.StartsWith(documentsRoot))
    {
        await FirestoreError(404, "NOT_FOUND", "Unknown path " + path);
        return;
    }

    string header = request.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ") || !tokens.ContainsKey(header.Substring(7)))
    {
        await FirestoreError(401, "UNAUTHENTICATED", "Request had invalid authentication credentials.");
        return;
    }

    string rest = path.Substring(documentsRoot.Length);
    string[] parts = rest.Trim('/').Split('/');
    string now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ");

    if (rest == ":runQuery" && request.Method == "POST")
    {
        var query = body!["structuredQuery"]!;
        string collection = query["from"]![0]!["collectionId"]!.GetValue<string>();
        // Only a single fieldFilter is read; a compositeFilter, orderBy and limit are ignored, so
        // such a query returns the whole collection, where Firestore would apply them.
        var filter = query["where"]?["fieldFilter"];
        string? field = filter?["field"]?["fieldPath"]?.GetValue<string>();
        if (filter != null && filter["op"]?.GetValue<string>() != "EQUAL")
        {
            await FirestoreError(400, "INVALID_ARGUMENT", "Only EQUAL field filters are served here.");
            return;
        }

        var found = documents
            .Where(d => d.Key.StartsWith(collection + "/") && d.Key.Count(c => c == '/') == 1)
            .Where(d => field == null || JsonNode.DeepEquals(d.Value[field], filter!["value"]))
            .OrderBy(d => d.Key)
            .Select(d => (object)new { document = Document(d.Key, d.Value), readTime = now })
            .ToList();
        await Reply(200, found.Count > 0 ? found : new List<object> { new { readTime = now } });
        return;
    }

    if (parts.Length == 2 && parts[0] != "licencias" && (request.Method == "GET" || request.Method == "PATCH"))
    {
        string key = parts[0] + "/" + parts[1];
        if (request.Method == "GET")
        {
            if (documents.TryGetValue(key, out var stored))
                await Reply(200, Document(key, stored));
            else
                await FirestoreError(404, "NOT_FOUND", "No document to update: " + key);
            return;
        }

        var sent = body?["fields"]?.AsObject() ?? new JsonObject();
        var mask = request.Query["updateMask.fieldPaths"];
        var fields = mask.Count == 0 || !documents.TryGetValue(key, out var current) ? new JsonObject() : (JsonObject)current.DeepClone();
        foreach (var (name, value) in sent)
            if (mask.Count == 0 || mask.Contains(name))
                fields[name] = value!.DeepClone();
        foreach (string name in mask.Where(m => m != null && !sent.ContainsKey(m!)))
            fields.Remove(name!);
        documents[key] = fields;
        await Reply(200, Document(key, fields));
        return;
    }

    if (parts.Length == 1 && parts[0].Length > 0 && parts[0] != "licencias" && request.Method == "POST")
    {
        string key = parts[0] + "/" + Guid.NewGuid().ToString("N")[..20];
        var fields = (JsonObject)(body?["fields"]?.DeepClone() ?? new JsonObject());
        documents[key] = fields;
        await Reply(200, Document(key, fields));
        return;
    }

    if (parts[0] == "licencias")
    {
        await FirestoreError(request.Method == "GET" ? 404 : 403, request.Method == "GET" ? "NOT_FOUND" : "PERMISSION_DENIED",
            request.Method == "GET" ? "No licence is served here." : "Missing or insufficient permissions.");
        return;
    }

    await FirestoreError(400, "INVALID_ARGUMENT", "Unsupported request " + request.Method + " " + path);
});

app.Run("http://127.0.0.1:" + (Environment.GetEnvironmentVariable("STANDIN_PORT") ?? "9399"));

object SignedIn(string uid, string email)
{
    // The idToken is random hex rather than a signed JWT, and it stays valid for the life of the
    // process although the reply says 3600 seconds.
    string idToken = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
    tokens[idToken] = uid;
    return new { kind = "identitytoolkit#VerifyPasswordResponse", localId = uid, email, idToken, refreshToken = Guid.NewGuid().ToString("N"), expiresIn = "3600", registered = true };
}

// createTime and updateTime are both the time of the reply, unlike Firestore, which keeps a
// document's original creation time.
object Document(string key, JsonObject fields) => new
{
    name = $"projects/{projectId}/databases/(default)/documents/{key}",
    fields,
    createTime = DateTime.UtcNow.ToString("o"),
    updateTime = DateTime.UtcNow.ToString("o")
};
