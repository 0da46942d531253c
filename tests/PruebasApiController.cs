/*
 * xUnit builds one fixture for the class and a new test-class instance for each test, so api and
 * eventos start empty in every test. DataManager's fields are static or sit on the static
 * Instance, so they carry over from test to test. Each test therefore captures a value before
 * acting, sets a field beforehand, or asserts only what its own call writes. Calls that return an
 * enumerator run through StartCoroutine, which here runs them to the end, so the asserts can
 * follow directly.
 */
using System.Globalization;
using Xunit;

// Each test creates ApiController and its event assets as the example does, runs calls against the
// stand-in server and reads DataManager and the events raised, in order, on a device whose locale
// writes decimals with a comma, while the server sends them with a dot.
public class PruebasApiController : IClassFixture<Servidor>
{
    readonly List<string> eventos = new();
    readonly ApiController api;

    public PruebasApiController(Servidor servidor)
    {
        // eventos.Add is the sink for every listener, so each raised event appends "name" or
        // "name: text" in the order it was raised.
        api = Anfitrion.Crear(eventos.Add);
        // Replacing DEFAULT_API sends every request to the fixture's address instead of the
        // default localhost port.
        api.DEFAULT_API = servidor.Url;
        // es-CL writes decimals with a comma, so any answer parsed with the current culture
        // instead of the invariant one would fail the decimal asserts.
        CultureInfo.CurrentCulture = new CultureInfo("es-CL");
    }

    [Fact]
    public void ConsultarCliente_GuardaElClienteDelRut()
    {
        // ConsultarClienteAPI returns an enumerator, so the test drives it with StartCoroutine
        // before reading DataManager.
        api.StartCoroutine(api.ConsultarClienteAPI("11111111-1"));
        Assert.Equal("Ana Rojas Díaz", DataManager.clienteConsultado.nombre);
        Assert.Equal(1, DataManager.clienteConsultado.id_credito);
        // The full list is compared, so both the events raised and their order are checked.
        Assert.Equal(new[] { "OffCargaScreen", "RespuestaConsultaCliente: Cliente encontrado" }, eventos);
    }

    [Fact]
    public void ConsultarDatosPersona_LlenaParticularConsultado()
    {
        api.ConsultarDatosPersona("22222222-2");
        Assert.Equal("Providencia", DataManager.ParticularConsultado.comuna);
        Assert.Equal("1990-09-30", DataManager.ParticularConsultado.fecha_nacimiento);
        Assert.Equal(new[] { "OffCargaScreen", "RespuestaConsultaCliente: Persona encontrada", "RespuestaDatosPersona" }, eventos);
    }

    [Fact]
    public void ConsultarDatosEmpresa_AgrupaDireccionYContacto()
    {
        api.ConsultarDatosEmpresa("76543210-K");
        var empresa = DataManager.Instance.EmpresaConsultada;
        Assert.Equal("Ferretería Sur SpA", empresa.razon_social);
        Assert.Equal("Temuco", empresa.direccion.comuna);
        Assert.Equal("ventas@ferresur.cl", empresa.contacto.email);
        Assert.Equal(new[] { "OffCargaScreen", "RespuestaConsultaCliente: Empresa encontrada", "RespuestaDatosEmpresa" }, eventos);
    }

    [Fact]
    public void AltaClienteParticular_SeGuardaSeModificaYSeLeeDeVuelta()
    {
        // This RUT must not be in the server's data before the test, otherwise the first call
        // would answer "Cliente actualizado".
        var cliente = new ClienteParticular { id_rut = "15555555-5", nombre = "Carla Muñoz", comuna = "La Florida", email = "carla@correo.cl" };
        api.AltaClienteParticular(cliente);
        cliente.nombre = "Carla Muñoz Vera";
        api.AltaClienteParticular(cliente);
        Assert.Equal(new[] { "Modal: Cliente creado", "AltaClientesExitosa", "Modal: Cliente actualizado", "AltaClientesExitosa" }, eventos);

        // The saved customer is read back through three separate lookups, each filling a different
        // DataManager field.
        api.StartCoroutine(api.ConsultarClienteAPI("15555555-5"));
        Assert.Equal("Carla Muñoz Vera", DataManager.clienteConsultado.nombre);
        api.ConsultarDatosPersona("15555555-5");
        Assert.Equal("La Florida", DataManager.ParticularConsultado.comuna);
        api.ConsultarRutPersona("15555555-5");
        Assert.Equal("carla@correo.cl", DataManager.Instance.PersonaConsultada.Contacto.email);
    }

    [Fact]
    public void AltaClienteEmpresa_SeGuardaYSeLeeDeVuelta()
    {
        api.AltaClienteEmpresa(new ClienteEmpresa { id_rut = "77777777-7", razon_social = "Panadería Los Andes Ltda", ciudad = "Los Andes", email = "contacto@panandes.cl" });
        Assert.Equal(new[] { "Modal: Cliente creado", "AltaClientesExitosa" }, eventos);

        api.StartCoroutine(api.ConsultarClienteAPI("77777777-7"));
        Assert.Equal("Panadería Los Andes Ltda", DataManager.clienteConsultado.nombre);
        api.ConsultarDatosEmpresa("77777777-7");
        Assert.Equal("Los Andes", DataManager.Instance.EmpresaConsultada.direccion.ciudad);
        Assert.Equal("contacto@panandes.cl", DataManager.Instance.EmpresaConsultada.contacto.email);
    }

    [Fact]
    public void TestURI_RegistraElArregloDeLaRuta()
    {
        var salida = new StringWriter();
        var consola = Console.Out;
        Console.SetOut(salida);
        // Console output is process-wide, so the original writer is restored in finally even if
        // the call throws.
        try { api.StartCoroutine(api.TestURI("api/sucursal")); }
        finally { Console.SetOut(consola); }
        // The expected text is a bare array, with no success wrapper around it.
        Assert.Equal("[{\"id\":1,\"nombre\":\"Casa Matriz\"},{\"id\":2,\"nombre\":\"Sucursal Temuco\"}]", salida.ToString().Trim());
    }

    [Fact]
    public void ActualizarEstadoCredito_GuardaYDevuelveLaCopiaDelServidor()
    {
        // Customer id 2 is expected to carry RUT 76543210-K in the server's data.
        api.ActualizarEstadoCreditoCliente(2, true);
        Assert.Equal("76543210-K", DataManager.clienteConsultado.id_rut);
        Assert.True(DataManager.clienteConsultado.posee_credito);
        Assert.Equal(new[] { "OffCargaScreen", "RespuestaActualizarCreditoCliente" }, eventos);

        // Clearing the field first proves that the next lookup fetched the value again rather than
        // leaving the old one.
        DataManager.clienteConsultado = null;
        api.StartCoroutine(api.ConsultarClienteAPI("76543210-K"));
        Assert.True(DataManager.clienteConsultado.posee_credito);
        // Setting the credit back to false keeps customer 2 in the state other tests assume.
        api.ActualizarEstadoCreditoCliente(2, false);
        Assert.False(DataManager.clienteConsultado.posee_credito);
    }

    [Fact]
    public void ConsultarCreditoPorRut_LeeElCreditoDeEseCliente()
    {
        api.ConsultarCreditoPorRut("11111111-1");
        var credito = DataManager.Instance.CreditoClienteConsultado;
        Assert.Equal("Ana Rojas Díaz", credito.NombreCompleto);
        Assert.Equal(500000m, credito.Cupo);
        // 120000.5 only comes through intact if the value is parsed independently of the es-CL
        // comma convention.
        Assert.Equal(120000.5m, credito.CupoUtilizado);
        Assert.Equal(1.5f, credito.Interez);
        Assert.Equal(new DateTime(2024, 6, 1), credito.CreditoFechaModificacion);
        Assert.Null(credito.CreditoFechaBaja);
        Assert.Equal(new[] { "OffCargaScreen", "RespuestaCreditoCliente" }, eventos);
    }

    [Fact]
    public void ConsultarHistorialCredito_LeeLosMovimientosDelCredito()
    {
        api.ConsultarHistorialCredito(1);
        var historial = DataManager.Instance.HistorialCredito;
        Assert.Equal(new[] { "Compra", "Abono", "Compra" }, historial.Select(movimiento => movimiento.TipoMovimientoNombre));
        Assert.Equal(50000.5m, historial[1].Monto);
        // A null document id must stay null instead of turning into 0.
        Assert.Null(historial[1].IdDocumento);
        Assert.Equal("Pago en efectivo", historial[1].Comentario);
        Assert.Equal(new[] { "OffCargaScreen", "RespuestaHistorialCredito" }, eventos);
    }

    [Fact]
    public void ConsultarRutPersona_LeeDireccionYContactoAnidados()
    {
        api.ConsultarRutPersona("22222222-2");
        var persona = DataManager.Instance.PersonaConsultada;
        Assert.Equal("Pedro Soto Muñoz", persona.nombre_completo);
        Assert.Equal("Providencia", persona.Direccion.comuna);
        Assert.Equal("+56227654321", persona.Contacto.telefono_secundario);
        Assert.Equal(new[] { "OffCargaScreen", "PersonaConsultadaRecibida", "RespuestaConsultaPersona: Persona encontrada" }, eventos);
    }

    [Fact]
    public void ListarCargos_RehaceLaListaYCompletaLaTarea()
    {
        // tareasCompletadas is shared and never reset, so the test takes the count first: two
        // calls must add exactly 2.
        int tareas = DataManager.Instance.tareasCompletadas;
        api.ListarCargos();
        api.ListarCargos();
        // Three names after two calls show that the list is rebuilt on each call; appending would
        // give six.
        Assert.Equal(new[] { "Cajero", "Supervisor", "Administrador" }, DataManager.Instance.Cargos.Select(cargo => cargo.cargo));
        Assert.Equal(tareas + 2, DataManager.Instance.tareasCompletadas);
        Assert.Contains("ListaCargosRecibida", eventos);
    }

    [Fact]
    public void TraerRetiros_LeeLosDeLaCajaYElMes()
    {
        api.TraerRetirosPorMesYCaja(1, 1, 11, 2026);
        Assert.Equal(new[] { 150000.5m, 200000m }, DataManager.Instance.retirosDelMes.Select(retiro => retiro.Monto));
        // Here the data event comes before OffCargaScreen, the reverse of the order in the other
        // calls.
        Assert.Equal(new[] { "RetirosMensualesRecibidos", "OffCargaScreen" }, eventos);
    }

    [Fact]
    public void TraerCajasPorSucursal_LeeLasCajasDeLaSucursal()
    {
        api.TraerCajasPorSucursal(1);
        Assert.Equal(new[] { "Caja 1", "Caja 2" }, DataManager.cajasConsultadas.Select(caja => caja.NombreCaja));
        Assert.Equal(new[] { "OffCargaScreen", "ListaCajasRecibida" }, eventos);
    }

    [Fact]
    public void ActualizarCaja_CreaYModificaLaCaja()
    {
        // Id is left at 0 to create the register; its new Id is then found by name and reused to
        // change it.
        api.ActualizarCaja(new CajaViewModel { NombreCaja = "Caja Express", IdSucursal = 2 });
        Assert.Equal(new[] { "CajaModificacionOAltaExitoso" }, eventos);
        api.TraerCajasPorSucursal(2);
        int id = DataManager.cajasConsultadas.Single(caja => caja.NombreCaja == "Caja Express").Id;

        api.ActualizarCaja(new CajaViewModel { Id = id, NombreCaja = "Caja Express 2", IdSucursal = 2 });
        api.TraerCajasPorSucursal(2);
        // Only the renamed register should remain next to the branch's existing one, so the change
        // replaced it rather than adding another.
        Assert.Equal(new[] { "Caja Temuco", "Caja Express 2" }, DataManager.cajasConsultadas.Select(caja => caja.NombreCaja));
    }

    [Fact]
    public void ListarSucursales_LlenaLaListaDeSucursales()
    {
        api.ListarSucursales();
        Assert.Equal(new[] { "Casa Matriz", "Sucursal Temuco" }, DataManager.Instance.Sucursales.Select(sucursal => sucursal.nombre));
        Assert.Equal(new[] { "OffCargaScreen", "ListaSucursalesRecibida" }, eventos);
    }

    [Fact]
    public void RutDesconocido_ElErrorLlegaAlEventoYNoQuedaElDatoAnterior()
    {
        // The fields are first given non-null values, so Assert.Null shows that each failed lookup
        // cleared its field rather than leaving it untouched.
        DataManager.clienteConsultado = new Cliente();
        DataManager.ParticularConsultado = new DatosParticular();
        DataManager.Instance.EmpresaConsultada = new Empresa();
        DataManager.Instance.CreditoClienteConsultado = new CreditoCliente();
        DataManager.Instance.PersonaConsultada = new Persona();
        api.StartCoroutine(api.ConsultarClienteAPI("99999999-9"));
        api.ConsultarDatosPersona("99999999-9");
        api.ConsultarDatosEmpresa("99999999-9");
        api.ConsultarCreditoPorRut("99999999-9");
        api.ConsultarRutPersona("");

        Assert.Null(DataManager.clienteConsultado);
        Assert.Null(DataManager.ParticularConsultado);
        Assert.Null(DataManager.Instance.EmpresaConsultada);
        Assert.Null(DataManager.Instance.CreditoClienteConsultado);
        Assert.Null(DataManager.Instance.PersonaConsultada);
        // OffCargaScreen is filtered out, so only the error events and their order are compared.
        Assert.Equal(new[]
        {
            "RespuestaConsultaCliente: Cliente no encontrado", "RespuestaConsultaCliente: Persona no encontrada",
            "RespuestaConsultaCliente: Empresa no encontrada", "Modal: Cliente no encontrado",
            "Modal: Persona no encontrada", "RespuestaConsultaPersona: Persona no registrada"
        }, eventos.Where(evento => evento != "OffCargaScreen"));
    }

    [Fact]
    public void AltaSinRutONombre_ModalRecibeElErrorYNadaSeGuarda()
    {
        // One call has an empty RUT and the other an empty company name; both must be refused with
        // the same message.
        api.AltaClienteParticular(new ClienteParticular { id_rut = "", nombre = "Sin Rut" });
        api.AltaClienteEmpresa(new ClienteEmpresa { id_rut = "78888888-8", razon_social = "" });
        Assert.Equal(new[] { "Modal: El RUT y el nombre son obligatorios", "Modal: El RUT y el nombre son obligatorios" }, eventos);

        // Both lookups must miss, which shows that neither refused request stored a customer.
        api.StartCoroutine(api.ConsultarClienteAPI(""));
        api.StartCoroutine(api.ConsultarClienteAPI("78888888-8"));
        Assert.Equal(2, eventos.Count(evento => evento == "RespuestaConsultaCliente: Cliente no encontrado"));
    }

    [Fact]
    public void ServidorInalcanzable_ModalLoDice()
    {
        // Nothing is expected to listen on port 1 of the loopback address, so the request fails to
        // connect.
        api.DEFAULT_API = "http://127.0.0.1:1/";
        api.StartCoroutine(api.ConsultarClienteAPI("11111111-1"));
        Assert.StartsWith("Modal:  Error : ", eventos.Last());
        // Since DataManager keeps values from earlier tests, this passes only if the failure path
        // itself leaves the field null.
        Assert.Null(DataManager.clienteConsultado);
    }
}
