/*
 * Drives the sale form and the cash-register functions against the local database. It checks that
 * a cash sale stores its lines, lowers stock, queues the sale and sends the new stock to the
 * cloud, and that rejected sales write nothing. It also checks that the cash close adds sales by
 * payment method and cash movements, and that the products form marks new and edited rows pending.
 * Vender is shared with the cloud sales test.
 */
using System.Data;
using Meldaza;

namespace Meldaza.Tests;

/// <summary>
/// Test classes in the same xUnit collection run one at a time, which these tests need because they
/// share the database, CloudSession and environment variables.
/// </summary>
[Collection("POP")]
public class CajaVentaTests
{
    /// <summary>
    /// Deleting any row with the same code first lets reruns start from the given stock; returns
    /// the new row's Id.
    /// </summary>
    private static int Producto(string codigo, decimal precio, int stock)
    {
        Db.Ejecutar("DELETE FROM Productos WHERE Codigo=@0; INSERT INTO Productos (Codigo, Nombre, Precio, Stock) VALUES (@0, @1, @2, @3)", codigo, "Producto " + codigo, precio, stock);
        return (int)Db.Escalar("SELECT Id FROM Productos WHERE Codigo=@0", codigo);
    }

    /// <summary>
    /// Runs a whole sale on a new VentaForm and returns the error text from RegistrarVenta; an
    /// empty string means the sale was recorded.
    /// </summary>
    internal static string Vender(string metodo, string efectivo, string cliente, params (int Id, int Cantidad)[] lineas)
    {
        string error = "";
        Ui.EnHilo(() =>
        {
            var venta = new VentaForm();
            foreach (var (id, cantidad) in lineas)
                venta.AgregarLinea(id, cantidad);
            error = venta.RegistrarVenta(metodo, efectivo, cliente, out _);
        });
        return error;
    }

    [Fact]
    public void CobrarGuardaLineasDescuentaStockEncolaLaVentaYConSesionEnLaNubeSubeElStock()
    {
        string negocio = Nube.Dueno();
        // Expected total: 2 × 100 + 3 × 25.50 = 276.50, so 500 in cash leaves 223.50 change; stock
        // goes from 10 to 8 and from 5 to 2.
        int a = Producto("V-A", 100, 10), b = Producto("V-B", 25.5m, 5);
        long ventas = Db.Escalar("SELECT COUNT(*) FROM Ventas");
        var mensajes = new List<string>();
        int lineas = -1;
        Ui.EnHilo(() =>
        {
            var venta = new VentaForm();
            venta.AgregarLinea(a, 2);
            venta.AgregarLinea(b, 3);
            Ui.Campo<TextBox>(venta, "txtEfectivo").Text = "500";
            Task? cobro = null;
            // cobro is captured so the hasta condition can check whether the CobrarAsync task has
            // finished.
            mensajes = Ui.Mensajes(() => cobro = (Task)Ui.Invocar(venta, "CobrarAsync"), hasta: m => cobro!.IsCompleted);
            lineas = venta.Lineas.Rows.Count;
        });

        Assert.Equal("VENTA COMPLETADA | Total: RD$ 276.50 | Metodo: Efectivo | Efectivo recibido: RD$ 500.00 | Cambio: RD$ 223.50", Assert.Single(mensajes));
        Assert.Equal(0, lineas);
        long id = Db.Escalar("SELECT MAX(Id) FROM Ventas");
        Assert.Equal(ventas + 1, Db.Escalar("SELECT COUNT(*) FROM Ventas"));
        // Comparing Total × 100 as an integer (27650) checks the amount in whole cents.
        Assert.Equal(27650, Db.Escalar("SELECT CAST(Total*100 AS INTEGER) FROM Ventas WHERE Id=@0 AND TipoPago='EFECTIVO' AND SyncStatus='pending'", id));
        Assert.Equal(2, Db.Escalar("SELECT COUNT(*) FROM DetalleVentas WHERE VentaId=@0", id));
        Assert.Equal((8, 2), (Db.Escalar("SELECT Stock FROM Productos WHERE Id=@0", a), Db.Escalar("SELECT Stock FROM Productos WHERE Id=@0", b)));
        Assert.Equal(1, Db.Escalar("SELECT COUNT(*) FROM SyncQueue WHERE EntityType='venta' AND EntityId=@0 AND SyncStatus='pending'", id));
        // Firestore's REST encoding carries integerValue as a JSON string, so the cloud stock is
        // compared as "8".
        var campos = Nube.Leer("productos/" + Db.Texto("SELECT CloudId FROM Productos WHERE Id=@0", a));
        Assert.Equal(("8", negocio), (campos.GetProperty("stock").GetProperty("integerValue").GetString(), campos.GetProperty("negocio_id").GetProperty("stringValue").GetString()));
        CloudSession.Clear();
    }

    [Fact]
    public void VentaRechazadaNoEscribeNada()
    {
        int a = Producto("V-C", 100, 10);
        long ventas = Db.Escalar("SELECT COUNT(*) FROM Ventas");

        Assert.Equal("Agregue al menos un producto a la venta.", Vender("EFECTIVO", "500", ""));
        Assert.Equal("El efectivo recibido no cubre el total.", Vender("EFECTIVO", "99", "", (a, 1)));
        // A non-numeric amount is refused with the same message as a short one.
        Assert.Equal("El efectivo recibido no cubre el total.", Vender("EFECTIVO", "cien", "", (a, 1)));
        Assert.Equal("Indique el cliente para la venta a credito.", Vender("CREDITO", "", " ", (a, 1)));

        Assert.Equal(ventas, Db.Escalar("SELECT COUNT(*) FROM Ventas"));
        Assert.Equal(10, Db.Escalar("SELECT Stock FROM Productos WHERE Id=@0", a));
    }

    [Fact]
    public void CierreDeCajaSumaVentasPorMetodoYMovimientosDeEfectivo()
    {
        // Emptying cash movements and the sale history first keeps earlier tests' records out of
        // the sums checked below.
        Db.Ejecutar("DELETE FROM MovimientosCaja");
        Database.BorrarHistorial();
        int a = Producto("C-A", 100, 50);
        PrincipalForm.AbrirCaja("admin", 1000);
        long caja = PrincipalForm.ObtenerCajaAbierta()!.Value;

        Assert.Equal("", Vender("EFECTIVO", "400", "", (a, 3)));
        Assert.Equal("", Vender("TARJETA", "", "", (a, 1)));
        Assert.Equal("", Vender("TRANSFERENCIA", "", "", (a, 1)));
        Assert.Equal("", Vender("CREDITO", "", "Juan Perez", (a, 2)));
        Database.RegistrarMovimientoCaja((int)caja, "SALIDA", 200, "Pago", "admin");
        Database.RegistrarMovimientoCaja((int)caja, "ENTRADA", 50, "Abono", "admin", "tarjeta");
        Database.RegistrarMovimientoCaja((int)caja, "ENTRADA", 30, "Cambio", "admin");

        var cierre = PrincipalForm.CalcularCierre(caja);
        // Traced: opening 1000; cash sales 3 × 100 = 300, card and transfer 100 each, credit 2 ×
        // 100 = 200, total 700; entries 50 + 30 = 80; exits 200. The final 1130 is 1000 + 300 + 30
        // − 200, because card, transfer and credit sales stay out of the drawer, as does the 50
        // entry marked tarjeta.
        Assert.Equal((1000m, 700m, 300m, 200m, 200m, 80m, 200m, 1130m), cierre);

        PrincipalForm.CerrarCaja(caja, cierre);
        Assert.Null(PrincipalForm.ObtenerCajaAbierta());
        Assert.Equal(1, Db.Escalar("SELECT COUNT(*) FROM Caja WHERE Id=@0 AND Estado='CERRADA' AND FechaCierre IS NOT NULL AND Ventas=700 AND Entradas=80 AND Salidas=200 AND MontoFinal=1130", caja));
        Assert.Equal(1, Db.Escalar("SELECT COUNT(*) FROM Ventas WHERE TipoPago='CREDITO' AND Cliente='Juan Perez'"));
    }

    /// <summary>
    /// Nuevo adds an Added row bound to the grid's current row. After the save, the row is forced
    /// back to synced with an old UpdatedAt, so the edit can be seen to mark it pending again with
    /// a later stamp.
    /// </summary>
    [Fact]
    public void ProductosGuardaAltasYCambiosYLosMarcaParaSincronizar() => Ui.EnHilo(() =>
    {
        Db.Ejecutar("DELETE FROM Productos WHERE Codigo LIKE 'P-%'");
        var form = new ProductosForm();
        form.Show();
        form.Nuevo();
        DataRow nuevo = ((DataRowView)Ui.Campo<DataGridView>(form, "grid").CurrentRow.DataBoundItem).Row;
        Assert.Equal(DataRowState.Added, nuevo.RowState);
        nuevo["Codigo"] = "P-1";
        nuevo["Nombre"] = "Pan";
        nuevo["Precio"] = 20;
        nuevo["Stock"] = 7;
        form.Guardar();
        form.Close();

        Assert.Equal(1, Db.Escalar("SELECT COUNT(*) FROM Productos WHERE Codigo='P-1' AND Nombre='Pan' AND Stock=7 AND Activo=1 AND SyncStatus='pending' AND UpdatedAt IS NOT NULL"));
        Db.Ejecutar("UPDATE Productos SET SyncStatus='synced', UpdatedAt='2020-01-01T00:00:00.000Z' WHERE Codigo='P-1'");

        form = new ProductosForm();
        form.Productos.Select("Codigo='P-1'")[0]["Precio"] = 22.5;
        form.Guardar();
        // UpdatedAt is compared as text, which orders ISO timestamps correctly, so > '2021' means
        // the stamp was renewed.
        Assert.Equal(1, Db.Escalar("SELECT COUNT(*) FROM Productos WHERE Codigo='P-1' AND Precio=22.5 AND SyncStatus='pending' AND UpdatedAt > '2021'"));
    });
}
