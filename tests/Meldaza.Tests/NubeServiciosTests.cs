using System.Net;
using System.Text;
using System.Text.Json;
using Meldaza;

namespace Meldaza.Tests;

/// <summary>
/// The cloud jobs, behind the licence check: each test signs a new owner in at the stand-in and
/// sets CloudSession with a licence built in test code.
/// </summary>
[Collection("POP")]
public class NubeServiciosTests
{
    /// <summary>
    /// Builds Firestore REST fields for one product; stock is always "5", which is where the local
    /// stock of 5 checked later comes from.
    /// </summary>
    private static object Producto(string negocio, string codigo, decimal precio, bool activo, string updatedAt) => new
    {
        negocio_id = Nube.S(negocio), codigo = Nube.S(codigo), nombre = Nube.S("Nube " + codigo),
        precio = new { doubleValue = precio }, stock = new { integerValue = "5" }, activo = new { booleanValue = activo },
        updatedAt = new { timestampValue = updatedAt }
    };

    /// <summary>
    /// Takes the one typed value inside a field and returns a string value as it is and any other
    /// as raw JSON, so {"doubleValue":45} gives "45" and {"booleanValue":false} gives "false".
    /// </summary>
    private static string Texto(JsonElement campos, string campo)
    {
        var valor = campos.GetProperty(campo).EnumerateObject().First().Value;
        return valor.ValueKind == JsonValueKind.String ? valor.GetString()! : valor.GetRawText();
    }

    [Fact]
    public async Task SincronizacionDeProductosEnAmbosSentidosSubidaYStock()
    {
        string negocio = Nube.Dueno();
        var session = CloudSession.Session!;
        string nuevo = "c-nuevo-" + negocio, local = "c-local-" + negocio;
        Nube.Escribir(session, "productos/c-a-" + negocio, Producto(negocio, "S-A", 20, true, "2026-01-01T00:00:00.000Z"));
        Nube.Escribir(session, "productos/" + nuevo, Producto(negocio, "S-NUEVO", 10, true, "2026-01-01T00:00:00.000Z"));
        Nube.Escribir(session, "productos/c-inactivo-" + negocio, Producto(negocio, "S-INACT", 10, false, "2026-01-01T00:00:00.000Z"));
        Nube.Escribir(session, "productos/c-vincular-" + negocio, Producto(negocio, "S-VINC", 30, true, "2026-01-01T00:00:00.000Z"));
        Nube.Escribir(session, "productos/" + local, Producto(negocio, "S-LOCAL", 40, true, "2025-01-01T00:00:00.000Z"));
        // ' s-vinc ' has no CloudId and an older UpdatedAt than its cloud twin. S-LOCAL points at
        // the cloud document local and is newer than it, and S-SOLO exists only here. S-LOCAL is
        // named like the cloud S-A, yet S-A must still get its own row.
        Db.Ejecutar(@"DELETE FROM Productos;
INSERT INTO Productos (Codigo, Nombre, Precio, Stock, UpdatedAt) VALUES (' s-vinc ', 'Local vinc', 31, 1, '2025-01-01T00:00:00.000Z');
INSERT INTO Productos (Codigo, Nombre, Precio, Stock, UpdatedAt, CloudId) VALUES ('S-LOCAL', 'Nube S-A', 45, 2, '2026-06-01T00:00:00.000Z', @0);
INSERT INTO Productos (Codigo, Nombre, Precio, Stock) VALUES ('S-SOLO', 'Solo local', 50, 3);", local);
        var servicio = new FirebaseProductSyncService(Nube.Ajustes());

        var r = await servicio.SynchronizeAsync();

        Assert.True(r.Success, r.Message);
        // Traced: five cloud documents belong to this business. S-A and S-NUEVO are inserted, and
        // inactive S-INACT is skipped and not stored. S-VINC is linked to ' s-vinc ' despite
        // spaces and case and takes the cloud code and price. S-LOCAL's newer local price 45
        // updates the cloud, and S-SOLO is created there.
        Assert.Equal((5, 2, 1, 1, 1, 1, 1, 0), (r.CloudDownloaded, r.LocalInserted, r.LocalUpdated, r.Linked, r.CloudCreated, r.CloudUpdated, r.Skipped, r.Errors));
        Assert.Equal(1, Db.Escalar("SELECT COUNT(*) FROM Productos WHERE Codigo='S-NUEVO' AND CloudId=@0 AND Precio=10 AND SyncStatus='synced'", nuevo));
        Assert.Equal(0, Db.Escalar("SELECT COUNT(*) FROM Productos WHERE Codigo='S-INACT'"));
        Assert.Equal(1, Db.Escalar("SELECT COUNT(*) FROM Productos WHERE Codigo='S-VINC' AND Precio=30 AND CloudId=@0", "c-vincular-" + negocio));
        Assert.Equal("45", Texto(Nube.Leer("productos/" + local), "precio"));
        Assert.Equal(1, Db.Escalar("SELECT COUNT(*) FROM Productos WHERE Codigo='S-A' AND CloudId=@0", "c-a-" + negocio));
        Assert.Equal(1, Db.Escalar("SELECT COUNT(*) FROM Productos WHERE Codigo='S-SOLO' AND LENGTH(CloudId) > 0"));

        Db.Ejecutar("INSERT INTO Productos (Codigo, Nombre, Precio, Stock) VALUES ('S-SUBIR', 'Para subir', 5, 1)");
        // Every local row now has a CloudId except the new S-SUBIR, so one document is created and
        // the five linked ones are rewritten.
        var subida = await servicio.UploadLocalProductsToFirestoreAsync();
        Assert.True(subida.Success, subida.Message);
        Assert.Equal((1, 5), (subida.CloudCreated, subida.CloudUpdated));

        int id = (int)Db.Escalar("SELECT Id FROM Productos WHERE Codigo='S-NUEVO'");
        // Pushing stock changes only the cloud stock field: name and price stay, and the local
        // stock stays 5.
        Assert.True((await servicio.UpdateStockInFirestoreAsync(id, 2)).Success);
        var campos = Nube.Leer("productos/" + nuevo);
        Assert.Equal(("2", "Nube S-NUEVO", "10"), (Texto(campos, "stock"), Texto(campos, "nombre"), Texto(campos, "precio")));
        Assert.Equal(5, Db.Escalar("SELECT Stock FROM Productos WHERE Id=@0", id));
        CloudSession.Clear();
    }

    [Fact]
    public async Task SincronizacionDeVentasSubeLaColaYMarcaFallidaLaVentaQueFalta()
    {
        // Marking the whole queue synced first leaves only this test's two items pending.
        Db.Ejecutar("UPDATE SyncQueue SET SyncStatus='synced'");
        string negocio = Nube.Dueno();
        Db.Ejecutar("DELETE FROM Productos WHERE Codigo='SV-1'; INSERT INTO Productos (Codigo, Nombre, Precio, Stock) VALUES ('SV-1', 'Venta nube', 12.5, 9)");
        Assert.Equal("", CajaVentaTests.Vender("TARJETA", "", "", ((int)Db.Escalar("SELECT Id FROM Productos WHERE Codigo='SV-1'"), 2)));
        long ventaId = Db.Escalar("SELECT MAX(Id) FROM Ventas");
        // A queue item for a sale that does not exist locally is the one that must fail.
        Db.Ejecutar("INSERT INTO SyncQueue (EntityType, EntityId, Action) VALUES ('venta', 999999, 'upsert')");

        var r = await new FirebaseSalesSyncService(Nube.Ajustes()).SyncPendingSalesAsync();

        // Two pending, one uploaded, one error, yet Success stays true: the failed item is
        // recorded on its queue row instead of failing the run.
        Assert.Equal((true, 2, 1, 1), (r.Success, r.Pending, r.Uploaded, r.Errors));
        Assert.Contains("Subidas: 1", r.ToUserMessage());
        var campos = Nube.Leer($"ventas/{negocio}_venta_{ventaId}");
        // The sale document id joins the business id, "_venta_" and the local id; 2 × 12.50 gives
        // a total of 25.
        Assert.Equal(("25", "TARJETA", negocio), (Texto(campos, "total"), Texto(campos, "metodo_pago"), Texto(campos, "negocio_id")));
        Assert.Single(campos.GetProperty("productos").GetProperty("arrayValue").GetProperty("values").EnumerateArray());
        Assert.Equal(1, Db.Escalar("SELECT COUNT(*) FROM Ventas WHERE Id=@0 AND SyncStatus='synced' AND CloudId=@1", ventaId, $"{negocio}_venta_{ventaId}"));
        Assert.Equal(0, Db.Escalar("SELECT COUNT(*) FROM DetalleVentas WHERE VentaId=@0 AND SyncStatus<>'synced'", ventaId));
        Assert.Equal(1, Db.Escalar("SELECT COUNT(*) FROM SyncQueue WHERE EntityId=@0 AND SyncStatus='synced'", ventaId));
        Assert.Equal(1, Db.Escalar("SELECT COUNT(*) FROM SyncQueue WHERE EntityId=999999 AND SyncStatus='failed' AND LastError='La venta local ya no existe.'"));
        CloudSession.Clear();
    }

    [Fact]
    public async Task EmpleadosDentroDelPlanDuplicadosCambiosYRecuperacion()
    {
        // A plan of one employee makes the second creation below exceed the limit.
        string negocio = Nube.Dueno(maxEmpleados: 1);
        var servicio = new FirebaseEmployeeService(Nube.Ajustes());
        string email = "ana-" + negocio + "@pop.local";

        var creado = await servicio.CreateEmployeeAsync(email, "clave123", "Ana", "cajero");
        Assert.True(creado.Success, creado.Message);
        var ana = Nube.Entrar(email, "clave123");
        Assert.Equal((negocio, "cajero"), (Texto(Nube.Leer("empleados/" + ana.LocalId), "negocio_id"), Texto(Nube.Leer("usuarios/" + ana.LocalId), "rol")));
        Assert.Contains("permite hasta 1", (await servicio.CreateEmployeeAsync("otro-" + email, "clave123", "Otro", "cajero")).Message);

        Assert.True((await servicio.UpdateEmployeeAsync(ana.LocalId, "Ana Maria", "inventario")).Success);
        Assert.True((await servicio.SetEmployeeActiveAsync(ana.LocalId, false)).Success);
        // Filtering by "maria" must give exactly the renamed Ana, shown inactive with her new
        // role.
        var fila = (await servicio.BuildEmployeesTableAsync("maria")).Rows.Cast<System.Data.DataRow>().Single();
        Assert.Equal(("Ana Maria", "inventario", "Inactivo"), (fila["Nombre"], fila["Rol"], fila["Estado"]));
        Assert.Equal("false", Texto(Nube.Leer("usuarios/" + ana.LocalId), "activo"));
        Assert.All(new[] { "empleados/", "usuarios/" }, c => Assert.True(Nube.Leer(c + ana.LocalId).TryGetProperty("creado_en", out _)));
        Assert.Equal("Ese email ya esta registrado como empleado de este negocio.", (await servicio.CreateEmployeeAsync(email, "clave123", "Ana", "cajero")).Message);

        // A document write that fails leaves no Auth account behind, so the same email can be created again.
        string firestore = Environment.GetEnvironmentVariable("POP_FIREBASE_FIRESTORE_BASE_URL")!;
        // This listener answers every POST, such as runQuery, with 200 and an empty array, and any
        // other method with 503, so queries find nothing and PATCH writes fail.
        using var caida = new HttpListener { Prefixes = { "http://127.0.0.1:9396/" } };
        caida.Start();
        _ = Task.Run(() =>
        {
            while (caida.IsListening)
            {
                var contexto = caida.GetContext();
                contexto.Response.StatusCode = contexto.Request.HttpMethod == "POST" ? 200 : 503;
                contexto.Response.Close(Encoding.UTF8.GetBytes(contexto.Request.HttpMethod == "POST" ? "[]" : ""), false);
            }
        });
        Environment.SetEnvironmentVariable("POP_FIREBASE_FIRESTORE_BASE_URL", "http://127.0.0.1:9396");
        var sinFirestore = new FirebaseEmployeeService(Nube.Ajustes());
        Environment.SetEnvironmentVariable("POP_FIREBASE_FIRESTORE_BASE_URL", firestore);
        var fallo = await Assert.ThrowsAsync<InvalidOperationException>(() => sinFirestore.CreateEmployeeAsync("eva-" + email, "clave123", "Eva", "cajero"));
        Assert.Equal("Firestore rechazo la solicitud. Codigo HTTP: 503", fallo.Message);
        Assert.True((await servicio.CreateEmployeeAsync("eva-" + email, "clave123", "Eva", "cajero")).Success);
        caida.Stop();

        Assert.True((await servicio.SendPasswordResetAsync(email)).Success);
        Assert.Contains("EMAIL_NOT_FOUND", (await servicio.SendPasswordResetAsync("nadie@pop.local")).Message);

        // Acting as Ana with the cajero role, the same service refuses to manage employees.
        CloudSession.Set(ana, new FirebaseUserProfile { Uid = ana.LocalId, Rol = "cajero", NegocioId = negocio }, CloudSession.License!);
        var rechazo = await Assert.ThrowsAsync<InvalidOperationException>(() => servicio.CreateEmployeeAsync("x@pop.local", "clave123", "X", "cajero"));
        Assert.Equal("Solo owner o admin pueden administrar empleados.", rechazo.Message);
        CloudSession.Clear();
    }

    [Fact]
    public async Task EnModoLocalLosServiciosDeLaNubeRespondenConSuNegativa()
    {
        CloudSession.Clear();
        var ajustes = Nube.Ajustes(enabled: false);
        Assert.Equal("FirebaseEnabled=false. La sincronizacion de productos esta desactivada.", (await new FirebaseProductSyncService(ajustes).SynchronizeAsync()).Message);
        Assert.Equal("FirebaseEnabled=false. La sincronizacion de ventas esta desactivada.", (await new FirebaseSalesSyncService(ajustes).SyncPendingSalesAsync()).Message);
        var empleados = await Assert.ThrowsAsync<InvalidOperationException>(() => new FirebaseEmployeeService(ajustes).BuildEmployeesTableAsync(""));
        Assert.Equal("Inicia sesion con Firebase para administrar empleados cloud.", empleados.Message);
        // Firebase is enabled here but no session is open, so the upload asks the user to sign in.
        Assert.Equal("Inicia sesion con Firebase para sincronizar productos.", (await new FirebaseProductSyncService(Nube.Ajustes()).UploadLocalProductsToFirestoreAsync()).Message);
        Nube.Ajustes(enabled: false);
    }
}
