/*
 * Keeps the SQLite Productos table and the Firestore "productos" collection of the current
 * business in step, using the Firestore REST API. SynchronizeAsync downloads every cloud document
 * whose negocio_id matches CloudSession.NegocioId and pairs each with at most one local row
 * through FindLocalMatch. For each pair, CompareByUpdatedAt decides which side is copied onto the
 * other. Local rows that no cloud document claimed are then created or patched in the cloud. Each
 * SQLite helper opens its own connection, while every HTTP call shares one static HttpClient and a
 * bearer token from CloudSession.Session. Timestamps move as UTC ISO strings, and
 * DateTime.MinValue stands for "no known time" throughout.
 */
using System.Data.SQLite;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Meldaza;

internal sealed class FirebaseProductSyncService
{
    /// <summary>
    /// Static, so all instances share one client and its connection pool. The 30-second timeout
    /// applies to every Firestore call, and a timeout surfaces as an exception in the awaiting
    /// method.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(30)
    };

    private readonly FirebaseSettings settings;

    public FirebaseProductSyncService(FirebaseSettings settings)
    {
        this.settings = settings;
    }

    /// <summary>
    /// Works in two passes. The first pass walks the cloud products and inserts, links or copies
    /// each one. The second pass walks the local rows that no cloud product claimed and pushes them
    /// up. An exception anywhere stops the remaining items and ends in the catch below.
    /// </summary>
    public async Task<ProductSyncResult> SynchronizeAsync()
    {
        var readiness = ValidateReady();
        if (!readiness.Success)
        {
            return readiness;
        }

        // The catch block sets Success to false and replaces Message, but it leaves the counters
        // alone. They still show the work finished before the failure.
        var result = new ProductSyncResult { Success = true, Message = "Sincronizacion de productos completada." };

        try
        {
            var negocioId = CloudSession.NegocioId;
            // The download runs before the local table is read, so a failed query throws before
            // any SQLite write happens.
            var cloudProducts = await DownloadProductsFromFirestoreAsync().ConfigureAwait(true);
            var localProducts = LoadLocalProducts();

            result.CloudDownloaded = cloudProducts.Count;

            // Holds the local Ids already paired, so one local row can never absorb two cloud
            // documents. The second pass also uses it to find the rows that were never paired.
            var matchedLocalIds = new HashSet<int>();
            var cloudIds = new HashSet<string>(cloudProducts.Select(c => c.CloudId), StringComparer.Ordinal);

            foreach (var cloudProduct in cloudProducts)
            {
                var localProduct = FindLocalMatch(cloudProduct, cloudIds, localProducts, matchedLocalIds);

                if (localProduct == null)
                {
                    // An inactive cloud product with no local match is not recreated locally; it
                    // is only counted as skipped.
                    if (cloudProduct.Activo)
                    {
                        InsertLocalProduct(cloudProduct);
                        result.LocalInserted++;
                    }
                    else
                    {
                        result.Skipped++;
                    }

                    continue;
                }

                matchedLocalIds.Add(localProduct.LocalId);

                // A match found by barcode, code or name may carry a different or empty CloudId.
                // LinkLocalToCloud stores the cloud id and also copies the cloud time into
                // UpdatedAt on disk. The in-memory UpdatedAtUtc keeps its original value, so the
                // comparison below still sees the original local time.
                if (!string.Equals(localProduct.CloudId, cloudProduct.CloudId, StringComparison.Ordinal))
                {
                    localProduct.CloudId = cloudProduct.CloudId;
                    LinkLocalToCloud(localProduct.LocalId, cloudProduct.CloudId, cloudProduct.UpdatedAtUtc);
                    result.Linked++;
                }

                // Example: local 10:00:05 and cloud 10:00:00 differ by 5 s, which gives 1, so the
                // local row is pushed up. Local 10:00:01 differs by 1 s, which is under the 2 s
                // tolerance, so it gives 0 and the row is skipped.
                var comparison = CompareByUpdatedAt(localProduct.UpdatedAtUtc, cloudProduct.UpdatedAtUtc);

                if (comparison < 0)
                {
                    // Cloud models are built without a LocalId. Copying the matched row's Id here
                    // lets the UPDATE target that row.
                    cloudProduct.LocalId = localProduct.LocalId;
                    UpdateLocalProductFromCloud(cloudProduct);
                    result.LocalUpdated++;
                }
                else if (comparison > 0)
                {
                    localProduct.NegocioId = negocioId;
                    // A positive comparison means the local time is not MinValue, so the payload
                    // sends this same time. MarkLocalSynced then stores it, and the next run
                    // compares both sides as equal.
                    await UpsertCloudProductAsync(localProduct).ConfigureAwait(true);
                    MarkLocalSynced(localProduct.LocalId, localProduct.CloudId, localProduct.UpdatedAtUtc);
                    result.CloudUpdated++;
                }
                else
                {
                    // Within tolerance, the cloud time is written locally so both sides hold
                    // exactly the same timestamp.
                    MarkLocalSynced(localProduct.LocalId, cloudProduct.CloudId, cloudProduct.UpdatedAtUtc);
                    result.Skipped++;
                }
            }

            // These rows had no cloud document in the download. Rows that already carry a CloudId
            // are still patched by that id rather than created again.
            foreach (var localProduct in localProducts.Where(p => !matchedLocalIds.Contains(p.LocalId)))
            {
                if (!localProduct.Activo)
                {
                    result.Skipped++;
                    continue;
                }

                // A row with neither a parseable UpdatedAt nor a CloudUpdatedAt gets the current
                // time here. The upload and the local mark then both use that one value.
                if (localProduct.UpdatedAtUtc == DateTime.MinValue)
                {
                    localProduct.UpdatedAtUtc = DateTime.UtcNow;
                }

                localProduct.NegocioId = negocioId;

                if (localProduct.HasCloudId)
                {
                    await UpsertCloudProductAsync(localProduct).ConfigureAwait(true);
                    result.CloudUpdated++;
                }
                else
                {
                    var cloudId = await CreateCloudProductAsync(localProduct).ConfigureAwait(true);
                    localProduct.CloudId = cloudId;
                    result.CloudCreated++;
                }

                MarkLocalSynced(localProduct.LocalId, localProduct.CloudId, localProduct.UpdatedAtUtc);
            }
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Errors++;
            result.Message = "No se pudo sincronizar con Firebase. SQLite sigue funcionando localmente. Detalle: " + ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Throws instead of returning a result object, because its callers need the product list. Any
    /// readiness, HTTP or JSON failure reaches the caller as an exception.
    /// </summary>
    public async Task<List<ProductSyncModel>> DownloadProductsFromFirestoreAsync()
    {
        var readiness = ValidateReady();
        if (!readiness.Success)
        {
            throw new InvalidOperationException(readiness.Message);
        }

        // runQuery is called on the documents root, and the "from" clause limits it to the
        // top-level productos collection.
        var url = FirestoreDocumentsUrl() + ":runQuery";
        var query = new
        {
            structuredQuery = new
            {
                from = new[]
                {
                    new { collectionId = "productos" }
                },
                where = new
                {
                    // Only documents whose negocio_id string equals the session's business id are
                    // returned. Documents from other businesses are never seen, so they can never
                    // be matched or overwritten.
                    fieldFilter = new
                    {
                        field = new { fieldPath = "negocio_id" },
                        op = "EQUAL",
                        value = new { stringValue = CloudSession.NegocioId }
                    }
                }
            }
        };

        var payload = JsonSerializer.Serialize(query);

        using var request = CreateJsonRequest(HttpMethod.Post, url, payload);
        using var response = await Http.SendAsync(request).ConfigureAwait(true);
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(true);

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(ParseFirestoreError(body, response.StatusCode));
        }

        var products = new List<ProductSyncModel>();

        using var json = JsonDocument.Parse(body);
        // runQuery answers with a JSON array. An element without "document" only carries query
        // metadata; for example, an empty result is a single element with just a read time, so the
        // list comes back empty.
        foreach (var item in json.RootElement.EnumerateArray())
        {
            if (!item.TryGetProperty("document", out var document))
            {
                continue;
            }

            products.Add(ProductFromFirestoreDocument(document));
        }

        return products;
    }

    /// <summary>
    /// Pushes every active local row without downloading or comparing timestamps, so cloud copies
    /// are overwritten even when they are newer. Inactive rows are left out entirely.
    /// </summary>
    public async Task<ProductSyncResult> UploadLocalProductsToFirestoreAsync()
    {
        var readiness = ValidateReady();
        if (!readiness.Success)
        {
            return readiness;
        }

        var result = new ProductSyncResult { Success = true, Message = "Subida de productos locales completada." };

        try
        {
            foreach (var localProduct in LoadLocalProducts().Where(p => p.Activo))
            {
                if (localProduct.UpdatedAtUtc == DateTime.MinValue)
                {
                    localProduct.UpdatedAtUtc = DateTime.UtcNow;
                }

                localProduct.NegocioId = CloudSession.NegocioId;

                if (localProduct.HasCloudId)
                {
                    await UpsertCloudProductAsync(localProduct).ConfigureAwait(true);
                    result.CloudUpdated++;
                }
                else
                {
                    var cloudId = await CreateCloudProductAsync(localProduct).ConfigureAwait(true);
                    localProduct.CloudId = cloudId;
                    result.CloudCreated++;
                }

                MarkLocalSynced(localProduct.LocalId, localProduct.CloudId, localProduct.UpdatedAtUtc);
            }
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Errors++;
            result.Message = "No se pudieron subir los productos locales: " + ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Sends the new stock to Firestore only; the local Stock column is not written here. On
    /// success the row's CloudId, CloudUpdatedAt and UpdatedAt are set. A failure returns before
    /// any SQLite write.
    /// </summary>
    public async Task<ProductSyncResult> UpdateStockInFirestoreAsync(int localProductId, int stock)
    {
        var readiness = ValidateReady();
        if (!readiness.Success)
        {
            return readiness;
        }

        // Loads the whole table and picks the row by Id. An unknown Id returns a Disabled result
        // without contacting Firestore.
        var product = LoadLocalProducts().FirstOrDefault(p => p.LocalId == localProductId);
        if (product == null)
        {
            return ProductSyncResult.Disabled("No se encontro el producto local para actualizar stock.");
        }

        product.Stock = stock;
        product.NegocioId = CloudSession.NegocioId;
        // Uses the current time so that the cloud updatedAt and the local UpdatedAt saved by
        // MarkLocalSynced are identical afterwards.
        product.UpdatedAtUtc = DateTime.UtcNow;

        try
        {
            if (product.HasCloudId)
            {
                // With a CloudId, only the masked stock and timestamp fields change, and the rest
                // of the cloud document stays as it was.
                await PatchCloudStockAsync(product).ConfigureAwait(true);
                MarkLocalSynced(product.LocalId, product.CloudId, product.UpdatedAtUtc);
                return new ProductSyncResult { Success = true, Message = "Stock actualizado en Firestore.", CloudUpdated = 1 };
            }

            // Without a CloudId, a full document is created from the local row carrying the new
            // stock. The returned id is saved locally so later calls can patch it.
            var cloudId = await CreateCloudProductAsync(product).ConfigureAwait(true);
            MarkLocalSynced(product.LocalId, cloudId, product.UpdatedAtUtc);
            return new ProductSyncResult { Success = true, Message = "Producto creado en Firestore con stock actualizado.", CloudCreated = 1 };
        }
        catch (Exception ex)
        {
            return ProductSyncResult.Disabled("No se pudo actualizar stock en Firebase. SQLite queda intacto. Detalle: " + ex.Message);
        }
    }

    /// <summary>
    /// Checks run in order: enabled, configured, signed in with a session, and a non-blank
    /// NegocioId. The first failing check returns its result. CreateJsonRequest dereferences
    /// CloudSession.Session without a null check, so this must pass before any request is built.
    /// </summary>
    private ProductSyncResult ValidateReady()
    {
        if (!settings.Enabled)
        {
            return ProductSyncResult.Disabled("FirebaseEnabled=false. La sincronizacion de productos esta desactivada.");
        }

        if (!settings.IsConfigured)
        {
            return ProductSyncResult.Disabled(settings.MissingConfigurationMessage);
        }

        if (!CloudSession.IsAuthenticated || CloudSession.Session == null)
        {
            return ProductSyncResult.Disabled("Inicia sesion con Firebase para sincronizar productos.");
        }

        if (string.IsNullOrWhiteSpace(CloudSession.NegocioId))
        {
            return ProductSyncResult.Disabled("No hay negocio_id en la sesion cloud.");
        }

        return new ProductSyncResult { Success = true, Message = "Listo para sincronizar." };
    }

    /// <summary>
    /// IFNULL turns missing text into empty strings and missing numbers into 0, and it treats a
    /// null Activo as active. UpdatedAt falls back to CloudUpdatedAt. When both are blank or
    /// unparseable the time is MinValue, which CompareByUpdatedAt ranks older than any real cloud
    /// time.
    /// </summary>
    private List<ProductSyncModel> LoadLocalProducts()
    {
        var products = new List<ProductSyncModel>();

        using (var conn = Database.ObtenerConexion())
        {
            conn.Open();

            using (var cmd = new SQLiteCommand(@"
SELECT
    Id,
    IFNULL(Codigo,'') AS Codigo,
    IFNULL(CodigoBarras,'') AS CodigoBarras,
    IFNULL(Nombre,'') AS Nombre,
    IFNULL(Costo,0) AS Costo,
    IFNULL(Precio,0) AS Precio,
    IFNULL(Stock,0) AS Stock,
    IFNULL(Imagen,'') AS Imagen,
    IFNULL(CloudId,'') AS CloudId,
    IFNULL(CloudUpdatedAt,'') AS CloudUpdatedAt,
    IFNULL(SyncStatus,'') AS SyncStatus,
    IFNULL(UpdatedAt,'') AS UpdatedAt,
    IFNULL(Activo,1) AS Activo
FROM Productos;", conn))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    var updatedAt = ParseDate(reader["UpdatedAt"].ToString() ?? "");
                    if (updatedAt == DateTime.MinValue)
                    {
                        updatedAt = ParseDate(reader["CloudUpdatedAt"].ToString() ?? "");
                    }

                    products.Add(new ProductSyncModel
                    {
                        LocalId = Convert.ToInt32(reader["Id"]),
                        CloudId = reader["CloudId"].ToString() ?? "",
                        Codigo = reader["Codigo"].ToString() ?? "",
                        CodigoBarras = reader["CodigoBarras"].ToString() ?? "",
                        Nombre = reader["Nombre"].ToString() ?? "",
                        Costo = Convert.ToDecimal(reader["Costo"]),
                        Precio = Convert.ToDecimal(reader["Precio"]),
                        Stock = Convert.ToInt32(reader["Stock"]),
                        ImagenUrl = reader["Imagen"].ToString() ?? "",
                        Activo = Convert.ToInt32(reader["Activo"]) != 0,
                        UpdatedAtUtc = updatedAt,
                        SyncStatus = reader["SyncStatus"].ToString() ?? ""
                    });
                }
            }
        }

        return products;
    }

    /// <summary>
    /// The new row is marked 'synced' and keeps the cloud id. If the cloud document had no
    /// timestamp, AddProductParameters stamps the current time instead.
    /// </summary>
    private void InsertLocalProduct(ProductSyncModel product)
    {
        using var conn = Database.ObtenerConexion();
        conn.Open();

        using var cmd = new SQLiteCommand(@"
INSERT INTO Productos
(Codigo, CodigoBarras, Nombre, Costo, Precio, Stock, Imagen, CloudId, CloudUpdatedAt, SyncStatus, UpdatedAt, Activo)
VALUES
(@codigo, @codigoBarras, @nombre, @costo, @precio, @stock, @imagen, @cloudId, @cloudUpdatedAt, 'synced', @updatedAt, @activo);", conn);

        AddProductParameters(cmd, product);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Overwrites every product column of the row with that Id, including Activo, so a cloud
    /// deactivation reaches the local row.
    /// </summary>
    private void UpdateLocalProductFromCloud(ProductSyncModel product)
    {
        using var conn = Database.ObtenerConexion();
        conn.Open();

        using var cmd = new SQLiteCommand(@"
UPDATE Productos
SET
    Codigo=@codigo,
    CodigoBarras=@codigoBarras,
    Nombre=@nombre,
    Costo=@costo,
    Precio=@precio,
    Stock=@stock,
    Imagen=@imagen,
    CloudId=@cloudId,
    CloudUpdatedAt=@cloudUpdatedAt,
    SyncStatus='synced',
    UpdatedAt=@updatedAt,
    Activo=@activo
WHERE Id=@id;", conn);

        AddProductParameters(cmd, product);
        cmd.Parameters.AddWithValue("@id", product.LocalId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// UpdatedAt is set equal to CloudUpdatedAt, so after this call the row looks unchanged since
    /// its last sync. FormatDate turns a MinValue time into the current time.
    /// </summary>
    private void LinkLocalToCloud(int localId, string cloudId, DateTime cloudUpdatedAt)
    {
        using var conn = Database.ObtenerConexion();
        conn.Open();

        using var cmd = new SQLiteCommand(@"
UPDATE Productos
SET CloudId=@cloudId,
    CloudUpdatedAt=@cloudUpdatedAt,
    UpdatedAt=@cloudUpdatedAt,
    SyncStatus='synced'
WHERE Id=@id;", conn);

        cmd.Parameters.AddWithValue("@cloudId", cloudId);
        cmd.Parameters.AddWithValue("@cloudUpdatedAt", FormatDate(cloudUpdatedAt));
        cmd.Parameters.AddWithValue("@id", localId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Delegates entirely to LinkLocalToCloud, so marking a row synced also overwrites its
    /// UpdatedAt with the given time.
    /// </summary>
    private void MarkLocalSynced(int localId, string cloudId, DateTime cloudUpdatedAt)
    {
        LinkLocalToCloud(localId, cloudId, cloudUpdatedAt);
    }

    /// <summary>
    /// A POST to the collection lets Firestore choose the document id. The response "name" is the
    /// full resource path, and its last segment is the id. A response without a name gives "".
    /// </summary>
    private async Task<string> CreateCloudProductAsync(ProductSyncModel product)
    {
        var url = FirestoreDocumentsUrl() + "/productos";
        var payload = BuildFirestoreProductPayload(product);

        using var request = CreateJsonRequest(HttpMethod.Post, url, payload);
        using var response = await Http.SendAsync(request).ConfigureAwait(true);
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(true);

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(ParseFirestoreError(body, response.StatusCode));
        }

        using var json = JsonDocument.Parse(body);
        var name = json.RootElement.TryGetProperty("name", out var nameElement)
            ? nameElement.GetString() ?? ""
            : "";

        return ExtractDocumentId(name);
    }

    /// <summary>
    /// A PATCH without an update mask replaces all of the document's fields with the payload. A
    /// blank CloudId creates a new document instead and stores the new id back on the product.
    /// </summary>
    private async Task UpsertCloudProductAsync(ProductSyncModel product)
    {
        if (string.IsNullOrWhiteSpace(product.CloudId))
        {
            product.CloudId = await CreateCloudProductAsync(product).ConfigureAwait(true);
            return;
        }

        var url = FirestoreDocumentsUrl() + "/productos/" + Uri.EscapeDataString(product.CloudId);
        var payload = BuildFirestoreProductPayload(product);

        using var request = CreateJsonRequest(new HttpMethod("PATCH"), url, payload);
        using var response = await Http.SendAsync(request).ConfigureAwait(true);
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(true);

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(ParseFirestoreError(body, response.StatusCode));
        }
    }

    private async Task PatchCloudStockAsync(ProductSyncModel product)
    {
        // The update mask names four fields, so the PATCH changes only those and leaves the others
        // untouched. BuildFirestoreStockPayload must send exactly these keys.
        var url = FirestoreDocumentsUrl() + "/productos/" + Uri.EscapeDataString(product.CloudId) + "?updateMask.fieldPaths=stock&updateMask.fieldPaths=updatedAt&updateMask.fieldPaths=actualizado_en&updateMask.fieldPaths=origen";
        var payload = BuildFirestoreStockPayload(product);

        using var request = CreateJsonRequest(new HttpMethod("PATCH"), url, payload);
        using var response = await Http.SendAsync(request).ConfigureAwait(true);
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(true);

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(ParseFirestoreError(body, response.StatusCode));
        }
    }

    /// <summary>
    /// Tries CloudId first, then barcode, then code, then name, and returns the first unclaimed row
    /// at the highest level that matches. Values are trimmed and upper-cased, so a local barcode "
    /// 750abc " matches a cloud "750ABC". Local rows with a blank value never match at that level,
    /// and below CloudId a row linked to another downloaded document is left for that document.
    /// </summary>
    private ProductSyncModel? FindLocalMatch(ProductSyncModel cloudProduct, HashSet<string> cloudIds, List<ProductSyncModel> localProducts, HashSet<int> matchedLocalIds)
    {
        var byCloudId = localProducts.FirstOrDefault(p => !matchedLocalIds.Contains(p.LocalId) &&
            !string.IsNullOrWhiteSpace(p.CloudId) &&
            string.Equals(p.CloudId, cloudProduct.CloudId, StringComparison.Ordinal));
        if (byCloudId != null)
        {
            return byCloudId;
        }

        var byBarcode = localProducts.FirstOrDefault(p => !matchedLocalIds.Contains(p.LocalId) &&
            !string.IsNullOrWhiteSpace(p.CodigoBarras) &&
            !cloudIds.Contains(p.CloudId) &&
            string.Equals(Normalize(p.CodigoBarras), Normalize(cloudProduct.CodigoBarras), StringComparison.Ordinal));
        if (byBarcode != null)
        {
            return byBarcode;
        }

        var byCode = localProducts.FirstOrDefault(p => !matchedLocalIds.Contains(p.LocalId) &&
            !string.IsNullOrWhiteSpace(p.Codigo) &&
            !cloudIds.Contains(p.CloudId) &&
            string.Equals(Normalize(p.Codigo), Normalize(cloudProduct.Codigo), StringComparison.Ordinal));
        if (byCode != null)
        {
            return byCode;
        }

        return localProducts.FirstOrDefault(p => !matchedLocalIds.Contains(p.LocalId) &&
            !string.IsNullOrWhiteSpace(p.Nombre) &&
            !cloudIds.Contains(p.CloudId) &&
            string.Equals(Normalize(p.Nombre), Normalize(cloudProduct.Nombre), StringComparison.Ordinal));
    }

    /// <summary>
    /// When UpdatedAtUtc is MinValue, the current time is written back onto the product. The
    /// caller's later MarkLocalSynced then stores the same time that was sent. Both updatedAt and
    /// actualizado_en carry that time, and the reader prefers updatedAt.
    /// </summary>
    private string BuildFirestoreProductPayload(ProductSyncModel product)
    {
        var updatedAt = product.UpdatedAtUtc == DateTime.MinValue ? DateTime.UtcNow : product.UpdatedAtUtc;
        product.UpdatedAtUtc = updatedAt;

        var document = new
        {
            fields = new Dictionary<string, object>
            {
                ["negocio_id"] = StringValue(CloudSession.NegocioId),
                ["codigo"] = StringValue(product.Codigo),
                ["codigo_barras"] = StringValue(product.CodigoBarras),
                ["nombre"] = StringValue(product.Nombre),
                ["costo"] = DoubleValue(product.Costo),
                ["precio"] = DoubleValue(product.Precio),
                ["stock"] = IntegerValue(product.Stock),
                ["imagen_url"] = StringValue(product.ImagenUrl),
                ["activo"] = BooleanValue(product.Activo),
                ["updatedAt"] = TimestampValue(updatedAt),
                ["actualizado_en"] = TimestampValue(updatedAt),
                ["origen"] = StringValue("desktop")
            }
        };

        return JsonSerializer.Serialize(document);
    }

    /// <summary>
    /// Its keys must match the update mask in PatchCloudStockAsync. Like the full payload, it
    /// writes a defaulted time back onto the product.
    /// </summary>
    private string BuildFirestoreStockPayload(ProductSyncModel product)
    {
        var updatedAt = product.UpdatedAtUtc == DateTime.MinValue ? DateTime.UtcNow : product.UpdatedAtUtc;
        product.UpdatedAtUtc = updatedAt;

        var document = new
        {
            fields = new Dictionary<string, object>
            {
                ["stock"] = IntegerValue(product.Stock),
                ["updatedAt"] = TimestampValue(updatedAt),
                ["actualizado_en"] = TimestampValue(updatedAt),
                ["origen"] = StringValue("desktop")
            }
        };

        return JsonSerializer.Serialize(document);
    }

    /// <summary>
    /// GetProperty throws when a document has no "fields" object, and that aborts the whole
    /// download. When updatedAt is missing, actualizado_en is used instead. A document without an
    /// activo field counts as active.
    /// </summary>
    private ProductSyncModel ProductFromFirestoreDocument(JsonElement document)
    {
        var name = document.TryGetProperty("name", out var nameElement)
            ? nameElement.GetString() ?? ""
            : "";
        var fields = document.GetProperty("fields");

        var updatedAt = ReadFieldDate(fields, "updatedAt");
        if (updatedAt == DateTime.MinValue)
        {
            updatedAt = ReadFieldDate(fields, "actualizado_en");
        }

        return new ProductSyncModel
        {
            CloudId = ExtractDocumentId(name),
            NegocioId = ReadFieldString(fields, "negocio_id"),
            Codigo = ReadFieldString(fields, "codigo"),
            CodigoBarras = ReadFieldString(fields, "codigo_barras"),
            Nombre = ReadFieldString(fields, "nombre"),
            Costo = ReadFieldDecimal(fields, "costo"),
            Precio = ReadFieldDecimal(fields, "precio"),
            Stock = ReadFieldInt(fields, "stock"),
            ImagenUrl = ReadFieldString(fields, "imagen_url"),
            Activo = ReadFieldBool(fields, "activo", true),
            UpdatedAtUtc = updatedAt
        };
    }

    /// <summary>
    /// Every request carries the session IdToken as a bearer token and a UTF-8 JSON body. The token
    /// is read when each request is built.
    /// </summary>
    private HttpRequestMessage CreateJsonRequest(HttpMethod method, string url, string payload)
    {
        return new HttpRequestMessage(method, url)
        {
            Headers =
            {
                Authorization = new AuthenticationHeaderValue("Bearer", CloudSession.Session!.IdToken)
            },
            Content = new StringContent(payload, Encoding.UTF8, "application/json")
        };
    }

    /// <summary>
    /// Always targets the "(default)" database of the configured project. The project id is escaped
    /// because it becomes part of the path.
    /// </summary>
    private string FirestoreDocumentsUrl()
    {
        return settings.FirestoreBaseUrl + "/projects/" + Uri.EscapeDataString(settings.ProjectId) + "/databases/(default)/documents";
    }

    /// <summary>
    /// CloudUpdatedAt and UpdatedAt get the same time, or the current time when none is known, so a
    /// row written from the cloud compares equal on the next run.
    /// </summary>
    private static void AddProductParameters(SQLiteCommand cmd, ProductSyncModel product)
    {
        var updatedAt = product.UpdatedAtUtc == DateTime.MinValue ? DateTime.UtcNow : product.UpdatedAtUtc;

        cmd.Parameters.AddWithValue("@codigo", product.Codigo);
        cmd.Parameters.AddWithValue("@codigoBarras", product.CodigoBarras);
        cmd.Parameters.AddWithValue("@nombre", product.Nombre);
        cmd.Parameters.AddWithValue("@costo", product.Costo);
        cmd.Parameters.AddWithValue("@precio", product.Precio);
        cmd.Parameters.AddWithValue("@stock", product.Stock);
        cmd.Parameters.AddWithValue("@imagen", product.ImagenUrl);
        cmd.Parameters.AddWithValue("@cloudId", product.CloudId);
        cmd.Parameters.AddWithValue("@cloudUpdatedAt", FormatDate(updatedAt));
        cmd.Parameters.AddWithValue("@updatedAt", FormatDate(updatedAt));
        cmd.Parameters.AddWithValue("@activo", product.Activo ? 1 : 0);
    }

    /// <summary>
    /// Returns a positive value when local is newer, negative when the cloud is newer, and 0 when
    /// they are equal. A known time always beats MinValue, and two MinValues compare equal.
    /// Differences under 2 seconds count as equal, which absorbs the millisecond rounding in
    /// FormatDate.
    /// </summary>
    private static int CompareByUpdatedAt(DateTime localUpdatedAt, DateTime cloudUpdatedAt)
    {
        if (localUpdatedAt == DateTime.MinValue && cloudUpdatedAt == DateTime.MinValue)
        {
            return 0;
        }

        if (localUpdatedAt == DateTime.MinValue)
        {
            return -1;
        }

        if (cloudUpdatedAt == DateTime.MinValue)
        {
            return 1;
        }

        var diff = (localUpdatedAt.ToUniversalTime() - cloudUpdatedAt.ToUniversalTime()).TotalSeconds;
        if (Math.Abs(diff) < 2)
        {
            return 0;
        }

        return diff > 0 ? 1 : -1;
    }

    /// <summary>
    /// The body may not be JSON, so parse errors are swallowed and the message falls back to the
    /// status code. For example, a plain-text 403 gives "...Codigo HTTP: 403".
    /// </summary>
    private static string ParseFirestoreError(string body, HttpStatusCode statusCode)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var error) &&
                error.TryGetProperty("message", out var message))
            {
                return "Firestore rechazo la solicitud: " + message.GetString();
            }
        }
        catch
        {
        }

        return "Firestore rechazo la solicitud. Codigo HTTP: " + (int)statusCode;
    }

    /// <summary>
    /// Example: "projects/p/databases/(default)/documents/productos/abc" gives "abc". A name
    /// without '/' is returned whole, and a blank name gives "".
    /// </summary>
    private static string ExtractDocumentId(string documentName)
    {
        if (string.IsNullOrWhiteSpace(documentName))
        {
            return "";
        }

        var index = documentName.LastIndexOf('/');
        return index < 0 ? documentName : documentName.Substring(index + 1);
    }

    private static string Normalize(string value)
    {
        return (value ?? "").Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Text without an offset is treated as UTC. The result always has Kind Utc, and any text that
    /// cannot be parsed gives MinValue.
    /// </summary>
    private static DateTime ParseDate(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return DateTime.MinValue;
        }

        if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var result))
        {
            return result.UtcDateTime;
        }

        return DateTime.MinValue;
    }

    /// <summary>
    /// Formats the time as UTC with milliseconds and a trailing Z, and turns MinValue into the
    /// current time. A value of Kind Unspecified is treated as local time by ToUniversalTime.
    /// </summary>
    private static string FormatDate(DateTime value)
    {
        var normalized = value == DateTime.MinValue ? DateTime.UtcNow : value.ToUniversalTime();
        return normalized.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
    }

    private static Dictionary<string, object> StringValue(string value)
    {
        return new Dictionary<string, object> { ["stringValue"] = value ?? "" };
    }

    /// <summary>
    /// Firestore's JSON form sends 64-bit integers as strings, which is why the value is formatted
    /// with the invariant culture.
    /// </summary>
    private static Dictionary<string, object> IntegerValue(int value)
    {
        return new Dictionary<string, object> { ["integerValue"] = value.ToString(CultureInfo.InvariantCulture) };
    }

    /// <summary>
    /// Converting from decimal to double can lose digits beyond about 15 significant figures.
    /// </summary>
    private static Dictionary<string, object> DoubleValue(decimal value)
    {
        return new Dictionary<string, object> { ["doubleValue"] = Convert.ToDouble(value) };
    }

    private static Dictionary<string, object> BooleanValue(bool value)
    {
        return new Dictionary<string, object> { ["booleanValue"] = value };
    }

    private static Dictionary<string, object> TimestampValue(DateTime value)
    {
        return new Dictionary<string, object> { ["timestampValue"] = FormatDate(value) };
    }

    /// <summary>
    /// Returns the first of stringValue, integerValue, doubleValue or timestampValue that is
    /// present. Any other value type, or a missing field, gives "". A doubleValue is read as a JSON
    /// number and printed with the invariant culture, so it can be parsed back.
    /// </summary>
    private static string ReadFieldString(JsonElement fields, string fieldName)
    {
        if (!fields.TryGetProperty(fieldName, out var field))
        {
            return "";
        }

        if (field.TryGetProperty("stringValue", out var str))
        {
            return str.GetString() ?? "";
        }

        if (field.TryGetProperty("integerValue", out var integer))
        {
            return integer.GetString() ?? "";
        }

        if (field.TryGetProperty("doubleValue", out var dbl))
        {
            return dbl.GetDouble().ToString(CultureInfo.InvariantCulture);
        }

        if (field.TryGetProperty("timestampValue", out var timestamp))
        {
            return timestamp.GetString() ?? "";
        }

        return "";
    }

    /// <summary>
    /// Example: a doubleValue 5 gives "5", which parses to 5. A doubleValue 5.5 gives "5.5", which
    /// fails int parsing, so the result is 0, as it is for a missing field.
    /// </summary>
    private static int ReadFieldInt(JsonElement fields, string fieldName)
    {
        var value = ReadFieldString(fields, fieldName);
        return int.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
    }

    /// <summary>
    /// Example: a doubleValue 12.5 gives "12.5", which parses to 12.5. NumberStyles.Any also
    /// accepts exponent forms such as "1E-05".
    /// </summary>
    private static decimal ReadFieldDecimal(JsonElement fields, string fieldName)
    {
        var value = ReadFieldString(fields, fieldName);
        return decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
    }

    /// <summary>
    /// A booleanValue is used directly. Otherwise the string form is parsed as "true" or "false"
    /// without regard to case. A missing field or any other text gives the fallback.
    /// </summary>
    private static bool ReadFieldBool(JsonElement fields, string fieldName, bool fallback)
    {
        if (!fields.TryGetProperty(fieldName, out var field))
        {
            return fallback;
        }

        if (field.TryGetProperty("booleanValue", out var boolValue))
        {
            return boolValue.GetBoolean();
        }

        var value = ReadFieldString(fields, fieldName);
        return bool.TryParse(value, out var parsed) ? parsed : fallback;
    }

    /// <summary>
    /// A timestampValue string passes through ParseDate, so a missing or unparseable field gives
    /// MinValue.
    /// </summary>
    private static DateTime ReadFieldDate(JsonElement fields, string fieldName)
    {
        return ParseDate(ReadFieldString(fields, fieldName));
    }
}

/// <summary>
/// One product as it moves between the Productos table and the productos collection. LocalId is
/// the Productos row id; CloudId is the Firestore document id.
/// </summary>
internal sealed class ProductSyncModel
{
    public int LocalId { get; set; }
    public string CloudId { get; set; } = "";
    public string NegocioId { get; set; } = "";
    public string Codigo { get; set; } = "";
    public string CodigoBarras { get; set; } = "";
    public string Nombre { get; set; } = "";
    public decimal Costo { get; set; }
    public decimal Precio { get; set; }
    public int Stock { get; set; }
    public string ImagenUrl { get; set; } = "";
    public bool Activo { get; set; } = true;
    public DateTime UpdatedAtUtc { get; set; }
    public string SyncStatus { get; set; } = "";
    public bool HasCloudId => !string.IsNullOrWhiteSpace(CloudId);
}

/// <summary>
/// Carries the outcome of one product sync call and what it did in each direction.
/// </summary>
internal sealed class ProductSyncResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public int CloudDownloaded { get; set; }
    public int LocalInserted { get; set; }
    public int LocalUpdated { get; set; }
    public int Linked { get; set; }
    public int CloudCreated { get; set; }
    public int CloudUpdated { get; set; }
    public int Skipped { get; set; }
    public int Errors { get; set; }

    public static ProductSyncResult Disabled(string message) => new() { Success = false, Message = message };

    /// <summary>
    /// Puts the message and the counters on separate lines for showing to the user.
    /// </summary>
    public string ToUserMessage()
    {
        return Message + Environment.NewLine +
               "Descargados: " + CloudDownloaded + Environment.NewLine +
               "Insertados local: " + LocalInserted + Environment.NewLine +
               "Actualizados local: " + LocalUpdated + Environment.NewLine +
               "Vinculados: " + Linked + Environment.NewLine +
               "Creados en nube: " + CloudCreated + Environment.NewLine +
               "Actualizados en nube: " + CloudUpdated + Environment.NewLine +
               "Omitidos: " + Skipped + Environment.NewLine +
               "Errores: " + Errors;
    }
}
