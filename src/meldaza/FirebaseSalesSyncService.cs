/*
 * Uploads up to 50 queued local sales per run from SQLite to Cloud Firestore and records the
 * outcome in both the sale tables and the sync queue. SyncPendingSalesAsync checks the settings
 * and the cloud session, reads the queue rows, and loads each sale with its lines. It stamps each
 * sale with the session's business and user, then sends it as a PATCH to a fixed document id. Only
 * after a successful response does it mark the sale, its lines and the queue row as synced. An
 * exception for one sale marks only that queue row as failed, and the loop moves on. The static
 * CloudSession supplies the business id, uid, email and bearer token throughout.
 */
using System.Globalization;
using System.Data;
using System.Data.SQLite;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Meldaza;

internal sealed class FirebaseSalesSyncService
{
    /// <summary>
    /// One client is shared by every instance. A request that runs past 30 seconds throws, and that
    /// sale is counted as an error in the loop's catch.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(30)
    };

    private readonly FirebaseSettings settings;

    public FirebaseSalesSyncService(FirebaseSettings settings)
    {
        this.settings = settings;
    }

    public async Task<SalesSyncResult> SyncPendingSalesAsync()
    {
        // The checks run before any database access. A failed check returns with Pending, Uploaded
        // and Errors all at zero.
        var readiness = ValidateReady();
        if (!readiness.Success) return readiness;

        var result = new SalesSyncResult { Success = true, Message = "Sincronizacion de ventas completada." };
        var queue = LoadPendingSales();
        result.Pending = queue.Count;

        // Each sale is handled on its own. One failure never stops the others, and queue rows left
        // as 'failed' are picked up again on the next run.
        foreach (var queueItem in queue)
        {
            try
            {
                var sale = LoadSale(queueItem.EntityId);
                // The queue row may point to a sale that has since been deleted. That row is
                // marked failed rather than synced, so it is counted as an error.
                if (sale == null)
                {
                    MarkQueueFailed(queueItem.QueueId, "La venta local ya no existe.");
                    result.Errors++;
                    continue;
                }

                // The current session's business id and uid always overwrite whatever LoadSale
                // read from the row, so the upload carries the signed-in business.
                sale.NegocioId = CloudSession.NegocioId;
                sale.FirebaseUid = CloudSession.Uid;
                sale.Cajero = string.IsNullOrWhiteSpace(sale.Cajero) ? CloudSession.Email : sale.Cajero;
                // An existing CloudId is reused. Otherwise the id is built from the business id
                // and the local id, so business "n1" with sale 42 gives "n1_venta_42". Because the
                // id is fixed, a retry after a partial failure overwrites the same document
                // instead of creating another.
                var cloudId = string.IsNullOrWhiteSpace(sale.CloudId) ? BuildCloudSaleId(sale.LocalId) : sale.CloudId;
                sale.CloudId = cloudId;
                sale.CloudUpdatedAtUtc = DateTime.UtcNow;

                // ConfigureAwait(true) resumes on the captured context, so the SQLite updates that
                // follow run where the caller started.
                await UpsertCloudSaleAsync(sale).ConfigureAwait(true);

                // The sale and its lines are marked before the queue row. If marking throws, the
                // catch sets the queue row to failed, and the next run uploads the same document
                // id again.
                MarkSaleSynced(sale);
                MarkQueueSynced(queueItem.QueueId);
                result.Uploaded++;
            }
            catch (Exception ex)
            {
                MarkQueueFailed(queueItem.QueueId, ex.Message);
                result.Errors++;
            }
        }

        // Success means at least one sale went up. For example, 47 uploaded and 3 failed keeps
        // Success true with the partial message, while 0 uploaded and 3 failed sets it false.
        if (result.Errors > 0)
        {
            result.Success = result.Uploaded > 0;
            result.Message = result.Uploaded > 0
                ? "Algunas ventas se subieron y otras quedaron pendientes."
                : "No se pudieron subir ventas. Quedaron pendientes en SQLite.";
        }

        return result;
    }

    /// <summary>
    /// The checks run in order, and the first unmet one decides the message. The session check also
    /// guards the null-forgiving Session access in CreateJsonRequest.
    /// </summary>
    private SalesSyncResult ValidateReady()
    {
        if (!settings.Enabled)
        {
            return SalesSyncResult.Fail("FirebaseEnabled=false. La sincronizacion de ventas esta desactivada.");
        }

        if (!settings.IsConfigured)
        {
            return SalesSyncResult.Fail(settings.MissingConfigurationMessage);
        }

        if (!CloudSession.IsAuthenticated || CloudSession.Session == null)
        {
            return SalesSyncResult.Fail("Inicia sesion con Firebase para sincronizar ventas.");
        }

        if (string.IsNullOrWhiteSpace(CloudSession.NegocioId))
        {
            return SalesSyncResult.Fail("La sesion actual no tiene negocio_id.");
        }

        return SalesSyncResult.Ok();
    }

    private List<SaleQueueItem> LoadPendingSales()
    {
        var pendientes = new List<SaleQueueItem>();
        using (var cn = Database.ObtenerConexion())
        {
            cn.Open();
            // Only sale entries that are pending or previously failed are read, oldest queue id
            // first, at most 50 per call. Larger backlogs take several runs.
            using (var cmd = new SQLiteCommand(@"
SELECT Id, EntityId
FROM SyncQueue
WHERE EntityType='venta'
  AND SyncStatus IN ('pending','failed')
ORDER BY Id
LIMIT 50;", cn))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    pendientes.Add(new SaleQueueItem
                    {
                        QueueId = Convert.ToInt64(reader["Id"]),
                        EntityId = Convert.ToInt64(reader["EntityId"])
                    });
                }
            }
        }

        return pendientes;
    }

    /// <summary>
    /// Returns null when the sale row is missing. Otherwise the result holds every detail line and
    /// a Subtotal summed from those lines. Total is read as stored and is not recomputed.
    /// </summary>
    private SaleSyncModel? LoadSale(long ventaId)
    {
        using var cn = Database.ObtenerConexion();
        cn.Open();

        SaleSyncModel? sale = null;
        // IFNULL defaults keep the string fields non-null. A missing payment type becomes
        // "EFECTIVO", and a missing cloud id becomes empty, which makes the caller build a new id.
        using (var cmd = new SQLiteCommand(@"
SELECT Id,
       Fecha,
       Total,
       IFNULL(TipoPago,'EFECTIVO') AS TipoPago,
       IFNULL(CloudId,'') AS CloudId,
       IFNULL(NegocioId,'') AS NegocioId,
       IFNULL(FirebaseUid,'') AS FirebaseUid
FROM Ventas
WHERE Id=@id
LIMIT 1;", cn))
        {
            cmd.Parameters.AddWithValue("@id", ventaId);
            using var reader = cmd.ExecuteReader();
            if (!reader.Read())
            {
                return null;
            }

            // An unparseable Fecha does not throw. ParseLocalDate falls back to the current UTC
            // time instead.
            sale = new SaleSyncModel
            {
                LocalId = Convert.ToInt64(reader["Id"]),
                Fecha = ParseLocalDate(reader["Fecha"].ToString() ?? ""),
                Total = Convert.ToDecimal(reader["Total"], CultureInfo.InvariantCulture),
                MetodoPago = reader["TipoPago"].ToString() ?? "EFECTIVO",
                CloudId = reader["CloudId"].ToString() ?? "",
                NegocioId = reader["NegocioId"].ToString() ?? "",
                FirebaseUid = reader["FirebaseUid"].ToString() ?? "",
                Cajero = CloudSession.Email
            };
        }

        // The LEFT JOIN keeps lines whose product row is gone. Their name, codes and product cloud
        // id come back as empty strings.
        using (var cmd = new SQLiteCommand(@"
SELECT dv.Id,
       dv.ProductoId,
       dv.Cantidad,
       dv.PrecioUnitario,
       IFNULL(p.Nombre,'') AS Nombre,
       IFNULL(p.Codigo,'') AS Codigo,
       IFNULL(p.CodigoBarras,'') AS CodigoBarras,
       IFNULL(p.CloudId,'') AS ProductoCloudId
FROM DetalleVentas dv
LEFT JOIN Productos p ON p.Id = dv.ProductoId
WHERE dv.VentaId=@ventaId
ORDER BY dv.Id;", cn))
        {
            cmd.Parameters.AddWithValue("@ventaId", ventaId);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var cantidad = Convert.ToInt32(reader["Cantidad"]);
                var precio = Convert.ToDecimal(reader["PrecioUnitario"], CultureInfo.InvariantCulture);
                // The line subtotal is computed here, not read from the row. For example, 3 units
                // at 12.50 give 37.50.
                var linea = new SaleLineSyncModel
                {
                    LocalDetalleId = Convert.ToInt64(reader["Id"]),
                    ProductoLocalId = Convert.ToInt64(reader["ProductoId"]),
                    ProductoCloudId = reader["ProductoCloudId"].ToString() ?? "",
                    Codigo = reader["Codigo"].ToString() ?? "",
                    CodigoBarras = reader["CodigoBarras"].ToString() ?? "",
                    Nombre = reader["Nombre"].ToString() ?? "",
                    Cantidad = cantidad,
                    PrecioUnitario = precio,
                    Subtotal = precio * cantidad
                };
                sale.Lineas.Add(linea);
            }
        }

        sale.Subtotal = sale.Lineas.Sum(l => l.Subtotal);
        return sale;
    }

    private async Task UpsertCloudSaleAsync(SaleSyncModel sale)
    {
        // PATCH on a document path writes the document at that id, creating it if needed. The id
        // is escaped because it goes into the URL path.
        var url = FirestoreDocumentsUrl() + "/ventas/" + Uri.EscapeDataString(sale.CloudId);
        var payload = BuildFirestoreSalePayload(sale);
        using var request = CreateJsonRequest(new HttpMethod("PATCH"), url, payload);
        using var response = await Http.SendAsync(request).ConfigureAwait(true);
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(true);
        // The body is read before the status check so that the service's error text can be turned
        // into the exception message.
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(ParseFirestoreError(body, response.StatusCode));
        }
    }

    private string BuildFirestoreSalePayload(SaleSyncModel sale)
    {
        // Each field is wrapped in a Firestore typed value. Discount and taxes are always sent as
        // zero, and estado_sync is always "synced" in the cloud copy.
        var root = new
        {
            fields = new Dictionary<string, object?>
            {
                ["negocio_id"] = StringValue(sale.NegocioId),
                ["usuario_id"] = StringValue(sale.FirebaseUid),
                ["usuario_uid"] = StringValue(sale.FirebaseUid),
                ["cajero"] = StringValue(sale.Cajero),
                ["fecha"] = TimestampValue(sale.Fecha),
                ["total"] = DoubleValue(sale.Total),
                ["metodo_pago"] = StringValue(sale.MetodoPago),
                ["productos"] = ArrayValue(sale.Lineas.Select(LineValue).ToList()),
                ["subtotal"] = DoubleValue(sale.Subtotal),
                ["descuento"] = DoubleValue(0),
                ["impuestos"] = DoubleValue(0),
                ["estado_sync"] = StringValue("synced"),
                ["origen"] = StringValue("desktop"),
                ["venta_local_id"] = IntegerValue(sale.LocalId),
                ["updatedAt"] = TimestampValue(sale.CloudUpdatedAtUtc)
            }
        };
        return JsonSerializer.Serialize(root);
    }

    /// <summary>
    /// producto_id prefers the product's cloud id. When that is blank it falls back to the local
    /// product id as text, so product 7 becomes "7". The line is wrapped as a mapValue so it can
    /// sit inside the productos array.
    /// </summary>
    private static Dictionary<string, object?> LineValue(SaleLineSyncModel line)
    {
        var fields = new Dictionary<string, object?>
        {
            ["detalle_local_id"] = IntegerValue(line.LocalDetalleId),
            ["producto_id"] = StringValue(string.IsNullOrWhiteSpace(line.ProductoCloudId) ? line.ProductoLocalId.ToString(CultureInfo.InvariantCulture) : line.ProductoCloudId),
            ["producto_local_id"] = IntegerValue(line.ProductoLocalId),
            ["codigo"] = StringValue(line.Codigo),
            ["codigo_barras"] = StringValue(line.CodigoBarras),
            ["nombre"] = StringValue(line.Nombre),
            ["cantidad"] = IntegerValue(line.Cantidad),
            ["precio_unitario"] = DoubleValue(line.PrecioUnitario),
            ["subtotal"] = DoubleValue(line.Subtotal)
        };
        return new Dictionary<string, object?>
        {
            ["mapValue"] = new Dictionary<string, object?> { ["fields"] = fields }
        };
    }

    /// <summary>
    /// The sale row and all of its detail rows are updated in one transaction, so they are either
    /// all marked synced with the same cloud id and timestamp or none are.
    /// </summary>
    private void MarkSaleSynced(SaleSyncModel sale)
    {
        using var cn = Database.ObtenerConexion();
        cn.Open();
        using var trx = cn.BeginTransaction();

        using (var cmd = new SQLiteCommand(@"
UPDATE Ventas
SET CloudId=@cloudId,
    CloudUpdatedAt=@cloudUpdatedAt,
    SyncStatus='synced',
    NegocioId=@negocioId,
    FirebaseUid=@firebaseUid
WHERE Id=@ventaId;", cn, trx))
        {
            cmd.Parameters.AddWithValue("@cloudId", sale.CloudId);
            cmd.Parameters.AddWithValue("@cloudUpdatedAt", FormatDate(sale.CloudUpdatedAtUtc));
            cmd.Parameters.AddWithValue("@negocioId", sale.NegocioId);
            cmd.Parameters.AddWithValue("@firebaseUid", sale.FirebaseUid);
            cmd.Parameters.AddWithValue("@ventaId", sale.LocalId);
            cmd.ExecuteNonQuery();
        }

        using (var detailCmd = new SQLiteCommand(@"
UPDATE DetalleVentas
SET CloudId=@cloudId,
    CloudUpdatedAt=@cloudUpdatedAt,
    SyncStatus='synced',
    NegocioId=@negocioId,
    FirebaseUid=@firebaseUid
WHERE VentaId=@ventaId;", cn, trx))
        {
            detailCmd.Parameters.AddWithValue("@cloudId", sale.CloudId);
            detailCmd.Parameters.AddWithValue("@cloudUpdatedAt", FormatDate(sale.CloudUpdatedAtUtc));
            detailCmd.Parameters.AddWithValue("@negocioId", sale.NegocioId);
            detailCmd.Parameters.AddWithValue("@firebaseUid", sale.FirebaseUid);
            detailCmd.Parameters.AddWithValue("@ventaId", sale.LocalId);
            detailCmd.ExecuteNonQuery();
        }

        trx.Commit();
    }

    private static void MarkQueueSynced(long queueId) => UpdateQueue(queueId, "synced", "");

    private static void MarkQueueFailed(long queueId, string error) => UpdateQueue(queueId, "failed", error);

    /// <summary>
    /// Attempts is incremented on success as well as on failure. A successful update stores an
    /// empty LastError, which clears any earlier message.
    /// </summary>
    private static void UpdateQueue(long queueId, string status, string error)
    {
        using var cn = Database.ObtenerConexion();
        cn.Open();
        using var cmd = new SQLiteCommand(@"
UPDATE SyncQueue
SET SyncStatus=@status,
    Attempts=Attempts + 1,
    LastError=@error,
    UpdatedAt=strftime('%Y-%m-%dT%H:%M:%fZ','now')
WHERE Id=@id;", cn);
        cmd.Parameters.AddWithValue("@status", status);
        cmd.Parameters.AddWithValue("@error", error);
        cmd.Parameters.AddWithValue("@id", queueId);
        cmd.ExecuteNonQuery();
    }

    private HttpRequestMessage CreateJsonRequest(HttpMethod method, string url, string payload)
    {
        return new HttpRequestMessage(method, url)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", CloudSession.Session!.IdToken) },
            Content = new StringContent(payload, Encoding.UTF8, "application/json")
        };
    }

    private string FirestoreDocumentsUrl()
    {
        // The path targets the "(default)" database of the configured project.
        return settings.FirestoreBaseUrl + "/projects/" + Uri.EscapeDataString(settings.ProjectId) + "/databases/(default)/documents";
    }

    private static string BuildCloudSaleId(long localId)
    {
        return CloudSession.NegocioId + "_venta_" + localId.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The stored text is read as local time and converted to UTC. Text that cannot be parsed
    /// yields the current UTC time.
    /// </summary>
    private static DateTime ParseLocalDate(string value)
    {
        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed))
        {
            return parsed.ToUniversalTime();
        }
        return DateTime.UtcNow;
    }

    /// <summary>
    /// DateTime.MinValue stands for an unset time and is replaced with the current time. Every
    /// other value is written as UTC with milliseconds and a Z suffix.
    /// </summary>
    private static string FormatDate(DateTime value)
    {
        return (value == DateTime.MinValue ? DateTime.UtcNow : value.ToUniversalTime())
            .ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
    }

    private static Dictionary<string, object?> StringValue(string? value) => new() { ["stringValue"] = value ?? "" };
    /// <summary>
    /// The Firestore REST format carries 64-bit integers as decimal strings, so the value is
    /// formatted with the invariant culture.
    /// </summary>
    private static Dictionary<string, object?> IntegerValue(long value) => new() { ["integerValue"] = value.ToString(CultureInfo.InvariantCulture) };
    /// <summary>
    /// Amounts leave decimal here and are sent as double.
    /// </summary>
    private static Dictionary<string, object?> DoubleValue(decimal value) => new() { ["doubleValue"] = Convert.ToDouble(value) };
    private static Dictionary<string, object?> TimestampValue(DateTime value) => new() { ["timestampValue"] = FormatDate(value) };
    private static Dictionary<string, object?> ArrayValue(List<Dictionary<string, object?>> values) => new() { ["arrayValue"] = new Dictionary<string, object?> { ["values"] = values } };

    /// <summary>
    /// The message is read from an {"error":{"message":...}} body when one is present. A body that
    /// is not JSON, or that lacks those properties, falls through to a message with only the
    /// numeric HTTP status, such as 403.
    /// </summary>
    private static string ParseFirestoreError(string body, HttpStatusCode statusCode)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var error) &&
                error.TryGetProperty("message", out var message))
            {
                return "Firestore rechazo la venta: " + message.GetString();
            }
        }
        catch
        {
        }

        return "Firestore rechazo la venta. Codigo HTTP: " + ((int)statusCode);
    }
}

/// <summary>
/// Carries the outcome of one sync run. Pending counts the queue rows read in that run, not all
/// rows waiting in the queue.
/// </summary>
internal sealed class SalesSyncResult
{
    public bool Success { get; set; }
    public int Pending { get; set; }
    public int Uploaded { get; set; }
    public int Errors { get; set; }
    public string Message { get; set; } = "";

    /// <summary>
    /// Ok leaves Message empty. SyncPendingSalesAsync only checks Success on this value and then
    /// builds its own result.
    /// </summary>
    public static SalesSyncResult Ok() => new() { Success = true };
    public static SalesSyncResult Fail(string message) => new() { Success = false, Message = message };

    /// <summary>
    /// Puts the message and the three counters on separate lines for showing to the user.
    /// </summary>
    public string ToUserMessage()
    {
        return Message + Environment.NewLine +
               "Pendientes revisadas: " + Pending + Environment.NewLine +
               "Subidas: " + Uploaded + Environment.NewLine +
               "Errores: " + Errors;
    }
}

/// <summary>
/// EntityId is the Ventas row id that the queue entry refers to.
/// </summary>
internal sealed class SaleQueueItem
{
    public long QueueId { get; set; }
    public long EntityId { get; set; }
}

/// <summary>
/// Holds a sale while it is being uploaded. CloudUpdatedAtUtc is set just before the upload and is
/// written both to the cloud document and to the local rows.
/// </summary>
internal sealed class SaleSyncModel
{
    public long LocalId { get; set; }
    public string CloudId { get; set; } = "";
    public string NegocioId { get; set; } = "";
    public string FirebaseUid { get; set; } = "";
    public string Cajero { get; set; } = "";
    public DateTime Fecha { get; set; }
    public decimal Total { get; set; }
    public decimal Subtotal { get; set; }
    public string MetodoPago { get; set; } = "EFECTIVO";
    public DateTime CloudUpdatedAtUtc { get; set; }
    /// <summary>
    /// The list is get-only and filled in place by LoadSale.
    /// </summary>
    public List<SaleLineSyncModel> Lineas { get; } = new();
}

/// <summary>
/// Holds one detail line. Subtotal is always PrecioUnitario times Cantidad, as set in LoadSale.
/// </summary>
internal sealed class SaleLineSyncModel
{
    public long LocalDetalleId { get; set; }
    public long ProductoLocalId { get; set; }
    public string ProductoCloudId { get; set; } = "";
    public string Codigo { get; set; } = "";
    public string CodigoBarras { get; set; } = "";
    public string Nombre { get; set; } = "";
    public int Cantidad { get; set; }
    public decimal PrecioUnitario { get; set; }
    public decimal Subtotal { get; set; }
}
