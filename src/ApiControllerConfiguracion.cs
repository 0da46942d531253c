/*
 * Holds ApiController's server address, route paths and event assets, a request builder that
 * attaches an optional JSON body, a reader for withdrawal arrays, and the coroutine that lists
 * branches. ListarSucursalesAPI yields until its request completes, clears
 * DataManager.Instance.Sucursales, then refills it from objetoGenerico. It raises OffCargaScreen
 * first, then either ListaSucursalesRecibida or Modal with the error text.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
using SimpleJSON;
using System;

public partial class ApiController : MonoBehaviour
{
    /// <summary>
    /// Each route is appended to this by plain concatenation, so the address must end with a slash;
    /// it is public so a host can point calls at another server.
    /// </summary>
    public string DEFAULT_API = "http://localhost:5000/";

    /// <summary>
    /// These paths are relative to DEFAULT_API; a leading slash would give a double slash in the
    /// URL.
    /// </summary>
    private const string CONSULTA_CLIENTE = "api/cliente/ConsultaCliente";
    private const string DATA_EMPRESA = "api/cliente/DatosEmpresa";
    private const string ALTA_CLIENTE_EMPRESA = "api/cliente/AltaClienteEmpresa";
    private const string ALTA_CLIENTE_PERSONA = "api/cliente/AltaClienteParticular";
    private const string DATA_PERSONA = "api/cliente/DatosParticular";
    private const string ACTUALIZAR_ESTADO_CLIENTE = "api/cliente/ActualizarEstadoCredito";
    private const string CONSULTAR_CREDITO_CLIENTE = "api/credito/ConsultarCreditoPorRut";
    private const string GET_CARGOS = "api/cargo/ListarCargos";
    private const string GET_RETIROS_MES_CAJA = "api/retiro/RetirosPorMesYCaja";
    private const string GET_CAJAS_POR_SUCURSAL = "api/caja/CajasPorSucursal";
    private const string ALTA_CAJA = "api/caja/AltaCaja";
    private const string GET_SUCURSALES = "api/sucursal/ListarSucursales";

    public enum RequestType { GET, POST }

    /// <summary>
    /// The host must assign every event asset before a call raises it, because raising through a
    /// null field throws a null reference.
    /// </summary>
    public Evento OffCargaScreen;
    public Evento RespuestaDatosEmpresa;
    public Evento AltaClientesExitosa;
    public Evento RespuestaDatosPersona;
    public Evento RespuestaActualizarCreditoCliente;
    public Evento RespuestaCreditoCliente;
    public Evento RespuestaHistorialCredito;
    public Evento PersonaConsultadaRecibida;
    public Evento ListaCargosRecibida;
    public Evento RetirosMensualesRecibidos;
    public Evento ListaCajasRecibida;
    public Evento CajaModificacionOAltaExitoso;
    public Evento ListaSucursalesRecibida;
    public EventoTexto Modal;
    public EventoTexto RespuestaConsultaCliente;
    public EventoTexto RespuestaConsultaPersona;
    public EventoTexto RespuestaConsultaCargos;

    /// <summary>
    /// Builds a request with a JSON body: an object is serialized, JSON text already made is sent as
    /// it is, and null sends no body.
    /// </summary>
    private UnityWebRequest CreateRequestData(string url, RequestType tipo, object datos)
    {
        // The enum names match the HTTP verbs, so ToString gives "GET" or "POST" as the method.
        UnityWebRequest request = new UnityWebRequest(url, tipo.ToString());
        if (datos != null)
        {
            // A string is taken as ready JSON and sent unchanged, while any other object goes
            // through Newtonsoft; a string is therefore never serialized a second time into a
            // quoted JSON string.
            string cuerpo = datos as string ?? JsonConvert.SerializeObject(datos);
            request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(cuerpo));
        }
        // The Content-Type header is set even when there is no body, as with the GET call below.
        request.downloadHandler = new DownloadHandlerBuffer();
        request.SetRequestHeader("Content-Type", "application/json");
        return request;
    }

    private List<RetiroResultViewModel> ConvertirJSONARetiros(JSONNode dataJson)
    {
        List<RetiroResultViewModel> retiros = new List<RetiroResultViewModel>();
        foreach (JSONNode retiroJson in dataJson.AsArray)
        {
            // monto is read as text and parsed with the invariant culture, so "150000.5" gives
            // 150000.5 even where the current culture uses a decimal comma; a missing monto makes
            // decimal.Parse throw.
            retiros.Add(new RetiroResultViewModel
            {
                Id = retiroJson["id"].AsInt,
                Fecha = retiroJson["fecha"],
                Monto = decimal.Parse((string)retiroJson["monto"], CultureInfo.InvariantCulture)
            });
        }
        return retiros;
    }

    /// <summary>
    /// Rebuilds DataManager.Instance.Sucursales from the server and raises ListaSucursalesRecibida.
    /// </summary>
    public IEnumerator ListarSucursalesAPI()
    {
        string url = DEFAULT_API + GET_SUCURSALES;
        UnityWebRequest sucursalesRequest = CreateRequestData(url, RequestType.GET, null);
        // The code after this line runs only once the request has finished, so
        // downloadHandler.text holds the whole answer.
        yield return sucursalesRequest.SendWebRequest();

        // The list is cleared before the answer is checked, so an error answer or an exception
        // leaves it empty rather than holding branches from an earlier call.
        DataManager.Instance.Sucursales.Clear();

        try
        {
            // Parsing happens inside the try, so empty text from a failed connection or malformed
            // JSON ends in the catch.
            var rawJson = JSON.Parse(sucursalesRequest.downloadHandler.text);
            // A success key that is false or missing reads as false here and takes the error path.
            if (!rawJson["success"].AsBool)
            {
                OffCargaScreen.Raise();
                Modal.Raise((string)rawJson["error"]);
                // Dispose is called here because yield break skips the Dispose at the end of the
                // method.
                sucursalesRequest.Dispose();
                yield break;
            }

            foreach (JSONNode JsonSucursal in rawJson["objetoGenerico"].AsArray)
            {
                Sucursal sucursalTemp = new Sucursal
                {
                    id = JsonSucursal["id"].AsInt,
                    nombre = JsonSucursal["nombre"]
                };
                DataManager.Instance.Sucursales.Add(sucursalTemp);
            }
            // OffCargaScreen is raised before the list event, and the tests check this order.
            OffCargaScreen.Raise();
            ListaSucursalesRecibida.Raise();
        }
        catch (Exception e)
        {
            OffCargaScreen.Raise();
            // The leading space in " Error : " puts two spaces after "Modal:" in the text the
            // tests expect.
            Modal.Raise(" Error : " + e.Message);
        }

        sucursalesRequest.Dispose();
    }
}
