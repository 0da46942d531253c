/*
 * Plain classes with public fields. Newtonsoft.Json writes them into request bodies and fills them
 * from answers. Field names must match the JSON keys; when reading, Newtonsoft also accepts keys
 * that differ only in case.
 */
using System;

public class Cliente
{
    public int id;
    public string id_rut;
    public string nombre;
    public string fecha_alta;
    public string fecha_baja;
    public bool estado;
    public bool posee_credito;
    public int id_credito;
    public int id_tipoCliente;
    public string email;
    public string telefono_principal;
    public int id_direccion;
    public int id_contacto;
}

/// <summary>
/// A single-field class, so it serializes as a JSON object such as {"rut":"..."} rather than a bare
/// string.
/// </summary>
public class CredencialesCliente
{
    public string rut;
}

public class Direccion
{
    public string direccion;
    public string comuna;
    public string ciudad;
}

public class Contacto
{
    public string telefono_principal;
    public string telefono_secundario;
    public string email;
}

/// <summary>
/// Unlike the flat ClienteEmpresa, this nests address and contact data in their own objects.
/// </summary>
public class Empresa
{
    public string rut_empresa;
    public string razon_social;
    public string giro;
    public Direccion direccion;
    public Contacto contacto;
}

public class DatosParticular
{
    public string id_rut;
    public string nombre;
    public string fecha_nacimiento;
    public string direccion;
    public string comuna;
    public string ciudad;
    public string telefono_principal;
    public string telefono_secundario;
    public string email;
}

// Sent to create or change a private customer: the same fields as its data look-up answers.
public class ClienteParticular : DatosParticular { }

public class ClienteEmpresa
{
    public string id_rut;
    public string razon_social;
    public string giro;
    public string direccion;
    public string comuna;
    public string ciudad;
    public string telefono_principal;
    public string telefono_secundario;
    public string email;
}

/// <summary>
/// The DateTime? fields accept JSON null, for example a credit with no end date, while a
/// non-nullable DateTime needs a value. Money is held as decimal, so 120000.5 is kept exactly.
/// </summary>
public class CreditoCliente
{
    public string RutPersona;
    public string NombreCompleto;
    public int IdCliente;
    public DateTime ClienteFechaAlta;
    public DateTime? ClienteFechaBaja;
    public bool ClienteEstado;
    public bool ClientePoseeCredito;
    public int ClienteIdTipoCliente;
    public int IdCredito;
    public decimal Cupo;
    public decimal CupoUtilizado;
    public decimal VencimientoPeriodo;
    public DateTime? CreditoFechaAlta;
    public DateTime? CreditoFechaBaja;
    public DateTime? CreditoFechaModificacion;
    public int DiaPago;
    public float? Interez;
}

/// <summary>
/// IdDocumento is int? so a movement with no document keeps null instead of becoming 0.
/// </summary>
public class HistorialCreditoResult
{
    public int Id;
    public DateTime Fecha;
    public decimal Monto;
    public int? IdDocumento;
    public int IdTipoMovimiento;
    public string TipoMovimientoNombre;
    public int IdCredito;
    public int IdCajero;
    public string CajeroNombre;
    public int IdSucursal;
    public string SucursalNombre;
    public string Comentario;
}

/// <summary>
/// The capitalized Direccion and Contacto fields are still filled from lowercase "direccion" and
/// "contacto" keys, because Newtonsoft's case-insensitive matching applies.
/// </summary>
public class Persona
{
    public string rut_persona;
    public string nombre_completo;
    public string fecha_nacimiento;
    public Direccion Direccion;
    public Contacto Contacto;
}

/// <summary>
/// This also wraps a single rut so the body is a JSON object.
/// </summary>
public class ConsultaPersonaViewModel
{
    public string rut;
}

public class Cargo
{
    public int id;
    public string cargo;
}

public class Sucursal
{
    public int id;
    public string nombre;
}

public class RetirosPorMesYCajaRequest
{
    public int IdSucursal;
    public int IdCaja;
    public int Mes;
    public int Anio;
}

/// <summary>
/// Fecha is kept as the text the server sent, with no date parsing.
/// </summary>
public class RetiroResultViewModel
{
    public int Id;
    public string Fecha;
    public decimal Monto;
}

public class Caja
{
    public int Id;
    public string NombreCaja;
    public int IdSucursal;
}

/// <summary>
/// This wraps one branch id so it is sent as {"IdSucursal":n}.
/// </summary>
public class IdSucursalViewModel
{
    public int IdSucursal;
}

// Sent to create (Id 0) or change a register.
public class CajaViewModel : Caja { }
