// Stand-in for the back office's REST back end, which is not part of this project: an ASP.NET Core
// minimal API that answers every route that src/ApiController calls. Its data lives in memory,
// seeded at start from datos.json beside it. Each answer but GET api/sucursal has the shape
// {success, mensaje, error, objetoGenerico} that the client reads.
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
var datos = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "datos.json")))!.AsObject();

JsonArray Tabla(string nombre) => datos[nombre]!.AsArray();
JsonArray Filtrar(string tabla, Func<JsonNode, bool> condicion) =>
    new(Tabla(tabla).Where(fila => condicion(fila!)).Select(fila => fila!.DeepClone()).ToArray());
JsonObject? Buscar(string tabla, string clave, JsonNode? valor) =>
    Tabla(tabla).FirstOrDefault(fila => valor != null && fila![clave]?.ToString() == valor.ToString())?.AsObject();
int NuevoId(string tabla) => Tabla(tabla).Max(fila => (int)fila!["id"]!) + 1;
object Ok(JsonNode? objeto, string mensaje) => new { success = true, mensaje, error = (string?)null, objetoGenerico = objeto };
object Error(string error) => new { success = false, mensaje = (string?)null, error, objetoGenerico = (JsonNode?)null };

JsonObject Copiar(JsonObject origen, params string[] claves)
{
    var copia = new JsonObject();
    foreach (var clave in claves) copia[clave] = origen[clave]?.DeepClone();
    return copia;
}

// Creates or changes a private (personas) or company (empresas) customer by its RUT, and its
// customer record.
object Alta(JsonObject datosCliente, string tabla, string campoNombre, int tipoCliente)
{
    string rut = (string?)datosCliente["id_rut"] ?? "", nombre = (string?)datosCliente[campoNombre] ?? "";
    if (rut.Trim() == "" || nombre.Trim() == "") return Error("El RUT y el nombre son obligatorios");
    var anterior = Buscar(tabla, "id_rut", rut);
    if (anterior != null) Tabla(tabla).Remove(anterior);
    Tabla(tabla).Add(datosCliente);
    var cliente = Buscar("clientes", "id_rut", rut);
    if (cliente == null)
        Tabla("clientes").Add(cliente = new JsonObject
        {
            ["id"] = NuevoId("clientes"), ["id_rut"] = rut, ["fecha_alta"] = DateTime.Today.ToString("yyyy-MM-dd"),
            ["fecha_baja"] = null, ["estado"] = true, ["posee_credito"] = false, ["id_credito"] = 0,
            ["id_tipoCliente"] = tipoCliente, ["id_direccion"] = 0, ["id_contacto"] = 0
        });
    cliente["nombre"] = nombre;
    cliente["email"] = datosCliente["email"]?.DeepClone();
    cliente["telefono_principal"] = datosCliente["telefono_principal"]?.DeepClone();
    return Ok(null, anterior == null ? "Cliente creado" : "Cliente actualizado");
}

app.MapPost("api/cliente/ConsultaCliente", (JsonObject c) =>
    Buscar("clientes", "id_rut", c["rut"]) is { } cliente ? Ok(cliente, "Cliente encontrado") : Error("Cliente no encontrado"));
app.MapPost("api/cliente/DatosEmpresa", (JsonObject c) =>
    Buscar("empresas", "id_rut", c["rut"]) is { } empresa ? Ok(empresa, "Empresa encontrada") : Error("Empresa no encontrada"));
app.MapPost("api/cliente/DatosParticular", (JsonObject c) =>
    Buscar("personas", "id_rut", c["rut"]) is { } persona ? Ok(persona, "Persona encontrada") : Error("Persona no encontrada"));
app.MapPost("api/Persona/ConsultaPersona", (JsonObject c) =>
{
    var datosPersona = Buscar("personas", "id_rut", c["rut"]);
    if (datosPersona == null) return Error("Persona no encontrada");
    var persona = Copiar(datosPersona, "fecha_nacimiento");
    persona["rut_persona"] = datosPersona["id_rut"]!.DeepClone();
    persona["nombre_completo"] = datosPersona["nombre"]!.DeepClone();
    persona["direccion"] = Copiar(datosPersona, "direccion", "comuna", "ciudad");
    persona["contacto"] = Copiar(datosPersona, "telefono_principal", "telefono_secundario", "email");
    return Ok(persona, "Persona encontrada");
});
app.MapPost("api/cliente/AltaClienteParticular", (JsonObject c) => Alta(c, "personas", "nombre", 1));
app.MapPost("api/cliente/AltaClienteEmpresa", (JsonObject c) => Alta(c, "empresas", "razon_social", 2));
app.MapPost("api/cliente/ActualizarEstadoCredito", (JsonObject c) =>
{
    var cliente = Buscar("clientes", "id", c["idCliente"]);
    if (cliente == null) return Error("Cliente no encontrado");
    cliente["posee_credito"] = (bool)c["poseeCredito"]!;
    return Ok(cliente, "Estado de crédito actualizado");
});
app.MapGet("api/credito/ConsultarCreditoPorRut", (string? rut) =>
{
    var cliente = Buscar("clientes", "id_rut", rut);
    if (cliente == null) return Error("Cliente no encontrado");
    var credito = Buscar("creditos", "id", cliente["id_credito"]);
    if (credito == null) return Error("El cliente no posee crédito");
    var respuesta = new JsonObject
    {
        ["rut_persona"] = rut, ["nombre_completo"] = (Buscar("personas", "id_rut", rut) ?? cliente)["nombre"]!.DeepClone(),
        ["id_cliente"] = cliente["id"]!.DeepClone(), ["id_credito"] = credito["id"]!.DeepClone()
    };
    foreach (var clave in new[] { "fecha_alta", "fecha_baja", "estado", "posee_credito", "id_tipoCliente" })
        respuesta["cliente_" + clave] = cliente[clave]?.DeepClone();
    foreach (var (clave, valor) in credito)
        if (clave != "id") respuesta["credito_" + clave] = valor?.DeepClone();
    return Ok(respuesta, "Crédito encontrado");
});
app.MapGet("api/credito/ObtenerHistorialCredito", (int idCredito) =>
    Ok(Filtrar("movimientos", movimiento => (int)movimiento["id_credito"]! == idCredito), "Historial obtenido"));
app.MapGet("api/cargo/ListarCargos", () => Ok(Tabla("cargos"), "Cargos obtenidos"));
app.MapGet("api/sucursal/ListarSucursales", () => Ok(Tabla("sucursales"), "Sucursales obtenidas"));
app.MapGet("api/sucursal", () => Tabla("sucursales"));
app.MapPost("api/retiro/RetirosPorMesYCaja", (JsonObject c) => Ok(Filtrar("retiros", retiro =>
    retiro["idSucursal"]!.ToString() == c["IdSucursal"]?.ToString() && retiro["idCaja"]!.ToString() == c["IdCaja"]?.ToString()
    && ((string)retiro["fecha"]!).StartsWith($"{c["Anio"]}-{(int)c["Mes"]!:D2}-")), "Retiros obtenidos"));
app.MapPost("api/caja/CajasPorSucursal", (JsonObject c) =>
    Ok(Filtrar("cajas", caja => caja["idSucursal"]!.ToString() == c["IdSucursal"]?.ToString()), "Cajas obtenidas"));
app.MapPost("api/caja/AltaCaja", (JsonObject c) =>
{
    if (string.IsNullOrWhiteSpace((string?)c["NombreCaja"])) return Error("El nombre de la caja es obligatorio");
    var caja = Buscar("cajas", "id", c["Id"]);
    if (caja == null) Tabla("cajas").Add(caja = new JsonObject { ["id"] = NuevoId("cajas") });
    caja["nombreCaja"] = c["NombreCaja"]!.DeepClone();
    caja["idSucursal"] = c["IdSucursal"]?.DeepClone();
    return Ok(caja, "Caja guardada");
});

app.Run();
