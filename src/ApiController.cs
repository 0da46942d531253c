/*
 * Wraps backend lookups and updates for customers, companies, people, credit, positions,
 * withdrawals and cash registers as Unity coroutines that send JSON, parse the reply with
 * SimpleJSON and publish the result. The public void methods start the matching coroutine. Each
 * coroutine builds its URL from DEFAULT_API plus a route, creates the request through
 * CreateRequestData, yields until SendWebRequest completes and then reads the body text. Replies
 * share one envelope: a success flag, an error or mensaje string, and the payload in
 * objetoGenerico. Parsed results go into DataManager state, which many coroutines reset once the
 * reply arrives, and listeners are told through event objects such as OffCargaScreen, Modal and
 * the per-call response events.
 */
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using SimpleJSON;
using System;
using System.Globalization;

public partial class ApiController : MonoBehaviour
{
    /// <summary>
    /// Posts the RUT wrapped in CredencialesCliente and, on success, stores a Cliente in
    /// DataManager.clienteConsultado before raising RespuestaConsultaCliente with the server's
    /// mensaje. A success false reply sends the server's error text through the same
    /// RespuestaConsultaCliente event, so listeners get one event for both outcomes and can only
    /// tell them apart by clienteConsultado being null or set.
    /// </summary>
    public IEnumerator ConsultarClienteAPI(string _rut)
    {
        string url = DEFAULT_API + CONSULTA_CLIENTE;
        CredencialesCliente creds = new CredencialesCliente()
        {
            rut = _rut
        };
        UnityWebRequest ClientesRequest = CreateRequestData(url, RequestType.POST, creds);
        // Suspends the coroutine until the request finishes. The body is then read without
        // checking the request result, so every outcome is judged from the body's success flag
        // alone.
        yield return ClientesRequest.SendWebRequest();
        string jsonString = ClientesRequest.downloadHandler.text;


        // Reset only after the reply arrives, so the previous customer stays visible while the
        // request is in flight, and every failure path below leaves it null.
        DataManager.clienteConsultado = null;

        try
        {
            // A body that parses to something other than a JSON object makes this cast throw, and
            // a null parse result makes the indexer below throw. Both cases end in the outer
            // catch, which hides the loading screen and shows the message.
            var rawJson = (JSONObject)JSON.Parse(jsonString);
            bool success = rawJson["success"].AsBool;

            if (!success)
            {
                OffCargaScreen.Raise();

                RespuestaConsultaCliente.Raise((string)rawJson["error"]);
                // Disposed here because yield break skips the Dispose call at the end of the
                // method.
                ClientesRequest.Dispose();
                yield break;
            }

            // If mapping the customer throws, this inner catch logs it, hides the loading screen
            // and shows the error through Modal, and clienteConsultado stays null.
            try
            {
                var DatosClienteGenerico = rawJson["objetoGenerico"];

                // Each field is read by name from objetoGenerico and converted with SimpleJSON's
                // explicit casts or AsBool. Any exception from this mapping goes to the inner
                // catch before the assignment below runs.
                Cliente ClienteTraido = new Cliente
                {
                    id = (int)DatosClienteGenerico["id"],
                    id_rut = (string)DatosClienteGenerico["id_rut"],
                    nombre = (string)DatosClienteGenerico["nombre"],
                    fecha_alta = (string)DatosClienteGenerico["fecha_alta"],
                    fecha_baja = (string)DatosClienteGenerico["fecha_baja"],
                    estado = DatosClienteGenerico["estado"].AsBool,
                    posee_credito = DatosClienteGenerico["posee_credito"].AsBool,
                    id_credito = (int)DatosClienteGenerico["id_credito"],
                    id_tipoCliente = (int)DatosClienteGenerico["id_tipoCliente"],
                    email = (string)DatosClienteGenerico["email"],
                    telefono_principal = (string)DatosClienteGenerico["telefono_principal"],
                    id_direccion = (int)DatosClienteGenerico["id_direccion"],
                    id_contacto = (int)DatosClienteGenerico["id_contacto"]
                };

                // Stored before the events are raised, so handlers of RespuestaConsultaCliente
                // already find the new customer.
                DataManager.clienteConsultado = ClienteTraido;
                OffCargaScreen.Raise();
                RespuestaConsultaCliente.Raise((string)rawJson["mensaje"]);
            }
            catch (Exception ex)
            {
                Debug.Log("Error " + ex);
                OffCargaScreen.Raise();
                Modal.Raise(" Error : " + ex.Message);
            }
        }
        catch (Exception e)
        {
            OffCargaScreen.Raise();
            Modal.Raise(" Error : " + e.Message);
        }

        ClientesRequest.Dispose();
    }

    /// <summary>
    /// Returns at once. The result arrives later through DataManager.ParticularConsultado and
    /// RespuestaDatosPersona. StartCoroutine ties the work to this component, so it stops if the
    /// GameObject is deactivated or destroyed before the reply arrives.
    /// </summary>
    public void ConsultarDatosPersona(string rut ){
        StartCoroutine(ConsultarDataPersonaAPI(rut));
    }

    public void ConsultarDatosEmpresa(string rut )
    {
        Debug.Log("ConsultarDatosEmpresa");
        StartCoroutine(ConsultarDataEmpresaAPI(rut));
    }

    /// <summary>
    /// Follows the same flow as ConsultarClienteAPI against DATA_EMPRESA. The company is kept on
    /// DataManager.Instance rather than a static field, and on success RespuestaDatosEmpresa
    /// follows the message event.
    /// </summary>
    public IEnumerator ConsultarDataEmpresaAPI(string _rut)
    {
        string url = DEFAULT_API + DATA_EMPRESA;
        CredencialesCliente creds = new CredencialesCliente()
        {
            rut = _rut
        };
        UnityWebRequest ClientesRequest = CreateRequestData(url, RequestType.POST, creds);
        yield return ClientesRequest.SendWebRequest();
        string jsonString = ClientesRequest.downloadHandler.text;

        DataManager.Instance.EmpresaConsultada = null ;
        try
        {
            var rawJson = (JSONObject)JSON.Parse(jsonString);
            bool success = rawJson["success"].AsBool;

            if (!success)
            {
                OffCargaScreen.Raise();

                RespuestaConsultaCliente.Raise((string)rawJson["error"]);
                ClientesRequest.Dispose();
                yield break;
            }

            try
            {
                var datosEmpresaGenerico = rawJson["objetoGenerico"];

                // The server sends the company as a flat object. This mapping regroups the address
                // and contact fields into nested Direccion and Contacto objects, and the values
                // are assigned through SimpleJSON's implicit string conversion.
                Empresa empresaTraida = new Empresa {
                    rut_empresa = datosEmpresaGenerico["id_rut"],
                    razon_social = datosEmpresaGenerico["razon_social"],  
                    giro = datosEmpresaGenerico["giro"],
                    
                    direccion = new Direccion{
                        direccion = datosEmpresaGenerico["direccion"],
                        comuna = datosEmpresaGenerico["comuna"],
                        ciudad = datosEmpresaGenerico["ciudad"]
                    },
                    contacto = new Contacto { 
                        telefono_principal = datosEmpresaGenerico["telefono_principal"],  
                        telefono_secundario = datosEmpresaGenerico["telefono_secundario"],  
                        email = datosEmpresaGenerico["email"]  
                    }
                };

                DataManager.Instance.EmpresaConsultada = empresaTraida;
                OffCargaScreen.Raise();

                RespuestaConsultaCliente.Raise((string)rawJson["mensaje"]);
                // Raised after RespuestaConsultaCliente, so by the time this event fires the
                // message listener has already run.
                RespuestaDatosEmpresa.Raise();
            }
            catch (Exception ex)
            {
                Debug.Log("Error " + ex);
                OffCargaScreen.Raise();
                Modal.Raise(" Error : " + ex.Message);
            }
        }
        catch (Exception e)
        {
            OffCargaScreen.Raise();
            Modal.Raise(" Error : " + e.Message);
        }

        ClientesRequest.Dispose();
    }

    /// <summary>
    /// Starts the coroutine that posts cp to ALTA_CLIENTE_PERSONA. The outcome is reported only
    /// through Modal and, on success, AltaClientesExitosa.
    /// </summary>
    public void AltaClienteParticular(ClienteParticular cp ){
        StartCoroutine(AltaOModificacionClienteParticularAPI(cp));
    }

    public void AltaClienteEmpresa(ClienteEmpresa ce ){
        StartCoroutine(AltaOModificacionClienteEmpresaAPI(ce));
    }

    /// <summary>
    /// Posts the ClienteEmpresa object as the body. Both outcomes are shown through Modal with the
    /// server's error or mensaje text, and only success also raises AltaClientesExitosa. No
    /// DataManager state is touched, and OffCargaScreen is raised only in the exception path.
    /// </summary>
    public IEnumerator AltaOModificacionClienteEmpresaAPI(ClienteEmpresa ce ){
        string url = DEFAULT_API + ALTA_CLIENTE_EMPRESA;

        UnityWebRequest ClientesRequest = CreateRequestData(url, RequestType.POST, ce);
        yield return ClientesRequest.SendWebRequest();
        string jsonString = ClientesRequest.downloadHandler.text;


        try{
            var rawJson = (JSONObject)JSON.Parse(jsonString);
            bool success = rawJson["success"].AsBool;

            if (!success)
            {
                Modal.Raise((string)rawJson["error"]);
            }
            else
            {
                Modal.Raise((string)rawJson["mensaje"]);
                AltaClientesExitosa.Raise();
            }
        }
        catch (Exception e)
        {
            OffCargaScreen.Raise();
            Modal.Raise(" Error : " + e.Message);
        }

        ClientesRequest.Dispose();
    }

    /// <summary>
    /// Same as the company variant, with a ClienteParticular body sent to ALTA_CLIENTE_PERSONA.
    /// </summary>
    public IEnumerator AltaOModificacionClienteParticularAPI(ClienteParticular cp)
    {
        string url = DEFAULT_API + ALTA_CLIENTE_PERSONA;

        UnityWebRequest ClientesRequest = CreateRequestData(url, RequestType.POST, cp);
        yield return ClientesRequest.SendWebRequest();
        string jsonString = ClientesRequest.downloadHandler.text;


        try
        {
            var rawJson = (JSONObject)JSON.Parse(jsonString);
            bool success = rawJson["success"].AsBool;

            if (!success)
            {
                Modal.Raise((string)rawJson["error"]);
            }else{
                Modal.Raise((string)rawJson["mensaje"]);
                AltaClientesExitosa.Raise();
            }
        }
        catch (Exception e)
        {
            OffCargaScreen.Raise();
            Modal.Raise(" Error : " + e.Message);
        }

        ClientesRequest.Dispose();
    }

    /// <summary>
    /// Sends a GET with no body to DEFAULT_API plus the given route and only logs the reply, which
    /// it expects to be a JSON array. A reply that is a JSON object fails the cast and is logged as
    /// an error. It raises no events and stores nothing.
    /// </summary>
    public IEnumerator TestURI(string route)
    {
        string url = DEFAULT_API + route;
        UnityWebRequest ClientesRequest = CreateRequestData(url, RequestType.GET, null);
        yield return ClientesRequest.SendWebRequest();
        var jsonString = ClientesRequest.downloadHandler.text;

        try
        {
            var jsonRes = (JSONArray)JSON.Parse(jsonString);
            Debug.Log(jsonRes);
        }
        catch (Exception e)
        {
            Debug.Log("Error " + e);
        }

        ClientesRequest.Dispose();
    }

    // Rutina para consultar datos de persona
    public IEnumerator ConsultarDataPersonaAPI(string _rut)
    {
        // The person reply is flat like the company one and maps directly into DatosParticular. On
        // success the data lands in DataManager.ParticularConsultado, and RespuestaConsultaCliente
        // is followed by RespuestaDatosPersona.
        string url = DEFAULT_API + DATA_PERSONA;
        CredencialesCliente creds = new CredencialesCliente()
        {
            rut = _rut
        };
        UnityWebRequest ClientesRequest = CreateRequestData(url, RequestType.POST, creds);
        yield return ClientesRequest.SendWebRequest();
        string jsonString = ClientesRequest.downloadHandler.text;

        // Cleared before parsing, so a failed lookup leaves null here rather than the previously
        // consulted person.
        DataManager.ParticularConsultado = null;

        try
        {
            var rawJson = (JSONObject)JSON.Parse(jsonString);
            bool success = rawJson["success"].AsBool;

            if (!success)
            {
                OffCargaScreen.Raise();

                RespuestaConsultaCliente.Raise((string)rawJson["error"]);
                ClientesRequest.Dispose();
                yield break;
            }

            try
            {
                var datosClienteGenerico = rawJson["objetoGenerico"];

                DatosParticular particularTraido = new DatosParticular
                {
                    id_rut = datosClienteGenerico["id_rut"],
                    nombre = datosClienteGenerico["nombre"],
                    fecha_nacimiento = datosClienteGenerico["fecha_nacimiento"],
                    direccion = datosClienteGenerico["direccion"],
                    comuna = datosClienteGenerico["comuna"],
                    ciudad = datosClienteGenerico["ciudad"],
                    telefono_principal = datosClienteGenerico["telefono_principal"],
                    telefono_secundario = datosClienteGenerico["telefono_secundario"],
                    email = datosClienteGenerico["email"]
                };

                // Assigned before both events, so RespuestaDatosPersona handlers can read the new
                // person.
                DataManager.ParticularConsultado = particularTraido;
                OffCargaScreen.Raise();

                RespuestaConsultaCliente.Raise((string)rawJson["mensaje"]);
                RespuestaDatosPersona.Raise();
            }
            catch (Exception ex)
            {
                // Concatenating the exception itself, not its Message, puts the full exception
                // text including the stack trace into both the log and the modal. This path does
                // not raise OffCargaScreen.
                Debug.Log("Error " + ex);
                Modal.Raise("Error " + ex);
            }
        }
        catch (Exception e)
        {
            OffCargaScreen.Raise();
            // Also shows the full exception text, unlike the other lookups, which show only
            // e.Message.
            Modal.Raise("Error " + e);
        }

        ClientesRequest.Dispose();
    }


    // Método principal para iniciar la actualización
    public void ActualizarEstadoCreditoCliente(int idCliente, bool poseeCredito)
    {
        // Returns immediately. The updated customer arrives later in
        // DataManager.clienteConsultado, followed by RespuestaActualizarCreditoCliente.
        StartCoroutine(ActualizarEstadoCreditoClienteAPI(idCliente, poseeCredito));
    }

    // Rutina para actualizar estado del cliente
    public IEnumerator ActualizarEstadoCreditoClienteAPI(int idCliente, bool poseeCredito)
    {
        // Builds the body by hand as a SimpleJSON object holding idCliente and poseeCredito, then
        // passes its serialized text to CreateRequestData instead of a view model. On success the
        // server's returned customer replaces DataManager.clienteConsultado. That field is not
        // cleared first, so on any failure the previously consulted customer stays in place.
        string url = DEFAULT_API + ACTUALIZAR_ESTADO_CLIENTE;

        JSONObject requestData = new JSONObject();
        requestData.Add("idCliente", idCliente);
        requestData.Add("poseeCredito", poseeCredito);

        UnityWebRequest request = CreateRequestData(url, RequestType.POST, requestData.ToString());
        yield return request.SendWebRequest();
        string jsonString = request.downloadHandler.text;

        try
        {
            
            var rawJson = (JSONObject)JSON.Parse(jsonString);

            // Manejo de errores explícito
            if (!rawJson["success"].AsBool)
            {
                OffCargaScreen.Raise();
                Modal.Raise((string)rawJson["error"]);
            }
            else
            {
                try
                {
                    var ClienteGenerico = rawJson["objetoGenerico"];

                    Cliente ClienteTraido = new Cliente
                    {
                        id = ClienteGenerico["id"].AsInt,
                        id_rut = (string)ClienteGenerico["id_rut"],
                        nombre = (string)ClienteGenerico["nombre"],
                        fecha_alta = (string)ClienteGenerico["fecha_alta"],
                        fecha_baja = (string)(string.IsNullOrEmpty((string)ClienteGenerico["fecha_baja"]) ? null : ClienteGenerico["fecha_baja"]),
                        estado = ClienteGenerico["estado"].AsBool,
                        posee_credito = ClienteGenerico["posee_credito"].AsBool,
                        id_credito = ClienteGenerico["id_credito"].AsInt,
                        id_tipoCliente = ClienteGenerico["id_tipoCliente"].AsInt,
                        email = (string)ClienteGenerico["email"],
                        telefono_principal = (string)ClienteGenerico["telefono_principal"],
                        id_direccion = ClienteGenerico["id_direccion"].AsInt,
                        id_contacto = ClienteGenerico["id_contacto"].AsInt
                    };

                    // Stored before RespuestaActualizarCreditoCliente, so its handlers read the
                    // refreshed posee_credito value.
                    DataManager.clienteConsultado = ClienteTraido;
                    OffCargaScreen.Raise();
                    RespuestaActualizarCreditoCliente.Raise();

                } catch (Exception ex)
                {
                    Debug.Log("Error al deserializar cliente actualizado: " + ex);
                    // This inner path shows the modal without raising OffCargaScreen.
                    Modal.Raise("Error al procesar cliente actualizado: " + ex.Message);
                }
            }
        }
        catch (Exception e)
        {
            OffCargaScreen.Raise();
            Modal.Raise("Error general: " + e.Message);
        }

        request.Dispose();
    }

    // Consultar Credito Por Rut de Persona

    public void ConsultarCreditoPorRut(string rut )
    {
        // Returns at once. The credit data arrives later in
        // DataManager.Instance.CreditoClienteConsultado, followed by RespuestaCreditoCliente.
        StartCoroutine(ConsultarCreditoPorRutAPI( rut ));
    }

    public IEnumerator ConsultarCreditoPorRutAPI( string rut)
    {
        // Sent as a GET, with the RUT appended to the query string and no body.
        string url = DEFAULT_API + CONSULTAR_CREDITO_CLIENTE + "?rut=" + rut;

        UnityWebRequest creditoRequest = CreateRequestData(url, RequestType.GET, null);
        yield return creditoRequest.SendWebRequest();
        string jsonString = creditoRequest.downloadHandler.text;
        // Cleared once the reply arrives, so every failure path below leaves it null.
        DataManager.Instance.CreditoClienteConsultado = null;

        try
        {
            var rawJson = (JSONObject)JSON.Parse(jsonString);

            // Manejo de errores explícito
            if (!rawJson["success"].AsBool)
            {
                OffCargaScreen.Raise();
                Modal.Raise((string)rawJson["error"]);
            }
            else
            {
                try
                {
                    var creditoGenerico = rawJson["objetoGenerico"];

                    // Money fields go through decimal.Parse with the invariant culture, so
                    // "1500.50" becomes 1500.50 regardless of the device locale. Dates use
                    // DateTime.Parse with the current culture. The optional dates and
                    // credito_interez become null when their string is empty. cliente_fecha_alta
                    // has no such guard, so an empty value there throws into the inner catch.
                    CreditoCliente creditoTraido = new CreditoCliente
                    {
                        RutPersona = (string)creditoGenerico["rut_persona"],
                        NombreCompleto = (string)creditoGenerico["nombre_completo"],
                        IdCliente = creditoGenerico["id_cliente"].AsInt,
                        ClienteFechaAlta = DateTime.Parse((string)creditoGenerico["cliente_fecha_alta"]),
                        ClienteFechaBaja = !string.IsNullOrEmpty((string)creditoGenerico["cliente_fecha_baja"])
                            ? DateTime.Parse((string)creditoGenerico["cliente_fecha_baja"])
                            : (DateTime?)null,
                        ClienteEstado = creditoGenerico["cliente_estado"].AsBool,
                        ClientePoseeCredito = creditoGenerico["cliente_posee_credito"].AsBool,
                        ClienteIdTipoCliente = creditoGenerico["cliente_id_tipoCliente"].AsInt,
                        IdCredito = creditoGenerico["id_credito"].AsInt,
                        Cupo = decimal.Parse((string)creditoGenerico["credito_cupo"], CultureInfo.InvariantCulture),
                        CupoUtilizado = decimal.Parse((string)creditoGenerico["credito_cupo_utilizado"], CultureInfo.InvariantCulture),
                        VencimientoPeriodo = decimal.Parse((string)creditoGenerico["credito_vencimiento_periodo"], CultureInfo.InvariantCulture),
                        CreditoFechaAlta = !string.IsNullOrEmpty((string)creditoGenerico["credito_fecha_alta"])
                            ? DateTime.Parse((string)creditoGenerico["credito_fecha_alta"])
                            : (DateTime?)null,
                        CreditoFechaBaja = !string.IsNullOrEmpty((string)creditoGenerico["credito_fecha_baja"])
                            ? DateTime.Parse((string)creditoGenerico["credito_fecha_baja"])
                            : (DateTime?)null,
                        CreditoFechaModificacion = !string.IsNullOrEmpty((string)creditoGenerico["credito_fecha_modificacion"])
                            ? DateTime.Parse((string)creditoGenerico["credito_fecha_modificacion"])
                            : (DateTime?)null,
                        DiaPago = creditoGenerico["credito_dia_pago"].AsInt,
                        Interez = !string.IsNullOrEmpty((string)creditoGenerico["credito_interez"])
                            ? float.Parse((string)creditoGenerico["credito_interez"], CultureInfo.InvariantCulture)
                            : (float?)null
                    };

                    // Set before RespuestaCreditoCliente is raised, so its handlers see the new
                    // credit.
                    DataManager.Instance.CreditoClienteConsultado = creditoTraido;
                    OffCargaScreen.Raise();
                    RespuestaCreditoCliente.Raise();

                } catch (Exception ex)
                {
                    Debug.Log("Error: " + ex);
                    Modal.Raise("Error al deserializar crédito: " + ex.Message);
                }
            }
        }
        catch (Exception e)
        {
            OffCargaScreen.Raise();
            Modal.Raise("Error general: " + e.Message);
        }

        creditoRequest.Dispose();

    }

    // Método principal para iniciar la consulta al endpoint
    public void ConsultarHistorialCredito(int idCredito)
    {
        StartCoroutine(ConsultarHistorialCreditoAPI(idCredito)); // Inicia la corrutina
    }

    // Rutina para consultar endpoint
    public IEnumerator ConsultarHistorialCreditoAPI(int idCredito)
    {
        // This route is written inline rather than taken from a constant. For idCredito 42 the
        // endpoint is "api/credito/ObtenerHistorialCredito?idCredito=42".
        string endpoint = string.Format("api/credito/ObtenerHistorialCredito?idCredito={0}",idCredito);
        string url = DEFAULT_API + endpoint;

        UnityWebRequest historialRequest = CreateRequestData(url, RequestType.GET, null);
        yield return historialRequest.SendWebRequest();
        string jsonString = historialRequest.downloadHandler.text;
        // Cleared in place rather than replaced, so references to this list held elsewhere see it
        // emptied now and refilled below.
        DataManager.Instance.HistorialCredito.Clear();

        try
        {
            var rawJson = (JSONObject)JSON.Parse(jsonString);

            // Manejo de errores explícito
            if (!rawJson["success"].AsBool)
            {
                OffCargaScreen.Raise();
                Modal.Raise((string)rawJson["error"]);
            }
            else
            {
                try
                {
                    var arrayGenerico = rawJson["objetoGenerico"];

                    // Each entry is appended as soon as it is mapped. If one entry throws, the
                    // entries before it stay in HistorialCredito and RespuestaHistorialCredito is
                    // not raised. Empty id_documento and comentario strings become null.
                    foreach (JSONNode creditoGenerico in arrayGenerico.AsArray)
                    {
                        HistorialCreditoResult creditoHistorial = new HistorialCreditoResult
                        {
                            Id = creditoGenerico["id"].AsInt,
                            Fecha = DateTime.Parse((string)creditoGenerico["fecha"]),
                            Monto = decimal.Parse((string)creditoGenerico["monto"], CultureInfo.InvariantCulture),
                            IdDocumento = !string.IsNullOrEmpty((string)creditoGenerico["id_documento"])
                                ? creditoGenerico["id_documento"].AsInt
                                : (int?)null,
                            IdTipoMovimiento = creditoGenerico["id_tipoMovimiento"].AsInt,
                            TipoMovimientoNombre = (string)creditoGenerico["TipoMovimientoNombre"],
                            IdCredito = creditoGenerico["id_credito"].AsInt,
                            IdCajero = creditoGenerico["id_cajero"].AsInt,
                            CajeroNombre = (string)creditoGenerico["CajeroNombre"],
                            IdSucursal = creditoGenerico["id_sucursal"].AsInt,
                            SucursalNombre = (string)creditoGenerico["SucursalNombre"],
                            Comentario = !string.IsNullOrEmpty((string)creditoGenerico["comentario"])
                                ? (string)creditoGenerico["comentario"]
                                : null
                        };

                        DataManager.Instance.HistorialCredito.Add(creditoHistorial);
                    }

                    OffCargaScreen.Raise();
                    // Raised only after the whole array has been mapped, so handlers see the
                    // complete history.
                    RespuestaHistorialCredito.Raise();

                } catch (Exception ex)
                {
                    Debug.Log("Error al deserializar historial: " + ex);
                    Modal.Raise("Error al procesar historial: " + ex.Message);
                }
            }
        }
        catch (Exception e)
        {
            OffCargaScreen.Raise();
            Modal.Raise("Error general: " + e.Message);
        }

        historialRequest.Dispose();
    }

    public void ConsultarRutPersona(string rut)
    {
        // Returns at once. Results arrive through DataManager.Instance.PersonaConsultada,
        // PersonaConsultadaRecibida and RespuestaConsultaPersona.
        StartCoroutine(ConsultarPersonaRoutine(rut));
    }

    /// <summary>
    /// Posts the RUT in a ConsultaPersonaViewModel to a route written inline. Unlike the other
    /// lookups, the parsed reply is not cast to JSONObject, and the payload nests address and
    /// contact as sub-objects that are read through chained indexers.
    /// </summary>
    private IEnumerator ConsultarPersonaRoutine(string _rut)
    {
        string url = DEFAULT_API + "api/Persona/ConsultaPersona";
        ConsultaPersonaViewModel credenciales = new ConsultaPersonaViewModel()
        {
            rut = _rut
        };
        UnityWebRequest personaRequest = CreateRequestData(url, RequestType.POST, credenciales);
        yield return personaRequest.SendWebRequest();

        // Cleared after the reply arrives, so every failure path leaves no person stored.
        DataManager.Instance.PersonaConsultada = null;

        try
        {
            var rawJson = JSON.Parse(personaRequest.downloadHandler.text);
            bool success = rawJson["success"].AsBool;


            // A failed lookup shows a fixed "Persona no encontrada" modal instead of the server's
            // error, and also raises RespuestaConsultaPersona with "Persona no registrada".
            if (!success)
            {
                OffCargaScreen.Raise();
                Modal.Raise("Persona no encontrada");
                RespuestaConsultaPersona.Raise("Persona no registrada");
                personaRequest.Dispose();
                yield break;
            }

            var personaGenerica = rawJson["objetoGenerico"];
            // Guards a successful reply that has no payload. It shows the same modal as the branch
            // above but does not raise RespuestaConsultaPersona.
            if (personaGenerica == null)
            {
                OffCargaScreen.Raise();
                Modal.Raise("Persona no encontrada");
                personaRequest.Dispose();
                yield break;
            }

            // Instanciar persona
            Persona personaTraida = new Persona
            {
                rut_persona = personaGenerica["rut_persona"],
                nombre_completo = personaGenerica["nombre_completo"],
                fecha_nacimiento = personaGenerica["fecha_nacimiento"],

                // Instanciar dirección directamente con los datos
                Direccion = new Direccion
                {
                    direccion = personaGenerica["direccion"]["direccion"],
                    comuna = personaGenerica["direccion"]["comuna"],
                    ciudad = personaGenerica["direccion"]["ciudad"]
                },

                // Instanciar contacto directamente con los datos
                Contacto = new Contacto
                {
                    telefono_principal = personaGenerica["contacto"]["telefono_principal"],
                    telefono_secundario = personaGenerica["contacto"]["telefono_secundario"],
                    email = personaGenerica["contacto"]["email"]
                }
            };

            DataManager.Instance.PersonaConsultada = personaTraida;
            OffCargaScreen.Raise();

            // PersonaConsultadaRecibida fires before RespuestaConsultaPersona, and both fire after
            // PersonaConsultada is set.
            PersonaConsultadaRecibida.Raise();
            RespuestaConsultaPersona.Raise("Persona encontrada");
        }
        catch (Exception e)
        {
            // Manejo de excepciones
            Debug.Log("Error " + e);
            // There is no inner catch in this method, so envelope and mapping failures alike end
            // here and show the full exception text.
            OffCargaScreen.Raise();
            Modal.Raise("Error " + e);
        }

        personaRequest.Dispose();
    }

    public void ListarCargos()
    {
        StartCoroutine(ListarCargosAPI());
    }

    /// <summary>
    /// Fetches the position list with a GET and rebuilds DataManager.Instance.Cargos. The finally
    /// block runs on every exit from the try, including the success false yield break and both
    /// catches, so CompletarTarea is called once per reply whatever the outcome.
    /// </summary>
    public IEnumerator ListarCargosAPI()
    {
        string url = DEFAULT_API + GET_CARGOS;
        UnityWebRequest cargosRequest = CreateRequestData(url, RequestType.GET, null);
        yield return cargosRequest.SendWebRequest();

        // Cleared through LimpiarCargos before parsing. Items are then added straight into Cargos,
        // so a failure part-way through the loop leaves a partial list.
        DataManager.Instance.LimpiarCargos();

        try
        {
            var rawJson = JSON.Parse(cargosRequest.downloadHandler.text);
            // Read before success is checked. On a failure reply this value is never used.
            var dataJson = rawJson["objetoGenerico"].AsArray;

            bool success = rawJson["success"].AsBool;
            if (!success)
            {
                OffCargaScreen.Raise();

                // Failure text goes through RespuestaConsultaCargos rather than Modal, so the
                // screen that requested the list handles it.
                RespuestaConsultaCargos.Raise((string)rawJson["error"]);
                cargosRequest.Dispose();
                yield break;
            }
            try
            {
                foreach (JSONNode JsonCargo in dataJson)
                {
                    Cargo cargoTemp = new Cargo
                    {
                        id = JsonCargo["id"].AsInt,
                        cargo = JsonCargo["cargo"]
                    };
                    DataManager.Instance.Cargos.Add(cargoTemp);
                }
                OffCargaScreen.Raise();
                ListaCargosRecibida.Raise();
            }
            catch (Exception ex)
            {
                Debug.Log("Error " + ex);
                OffCargaScreen.Raise();
                // Mapping failures are reported through RespuestaConsultaCargos with the full
                // exception text. Envelope failures below use Modal with only the message.
                RespuestaConsultaCargos.Raise("Error " + ex);
            }
        }
        catch (Exception e)
        {
            OffCargaScreen.Raise();
            Modal.Raise(" Error : " + e.Message);
        }
        finally
        {
            DataManager.Instance.CompletarTarea();
        }

        // Skipped on the yield break path, which disposes before leaving.
        cargosRequest.Dispose();
    }

    //Retiros
    public void TraerRetirosPorMesYCaja(int idSucursal, int idCaja, int mes,int anio)
    {
        // Returns at once. The withdrawals arrive later in DataManager.Instance.retirosDelMes,
        // followed by RetirosMensualesRecibidos.
        StartCoroutine(TraerRetirosPorMesYCajaAPI(idSucursal, idCaja,mes,anio));
    }

    /// <summary>
    /// Posts sucursal, caja, month and year in a RetirosPorMesYCajaRequest and hands objetoGenerico
    /// to ConvertirJSONARetiros, whose result becomes the month's withdrawal list. Here the finally
    /// block hides the loading screen and disposes the request on every exit from the try, so the
    /// early yield break needs no Dispose of its own.
    /// </summary>
    private IEnumerator TraerRetirosPorMesYCajaAPI(int idSucursal, int idCaja, int mes, int anio)
    {
        string url = DEFAULT_API + GET_RETIROS_MES_CAJA;
        RetirosPorMesYCajaRequest _retirosCajaMesRequest = new RetirosPorMesYCajaRequest()
        {
            IdSucursal = idSucursal,
            IdCaja = idCaja,
            Mes = mes,
            Anio = anio
        };
        UnityWebRequest retirosRequest = CreateRequestData(url, RequestType.POST, _retirosCajaMesRequest);
        yield return retirosRequest.SendWebRequest();
        string jsonString = retirosRequest.downloadHandler.text;

        // Cleared first. The assignment below then puts a new list object in its place, so code
        // holding the old list reference does not see the new data.
        DataManager.Instance.retirosDelMes.Clear();

        try
        {
            var rawJson = (JSONObject)JSON.Parse(jsonString);

            if (!rawJson["success"].AsBool)
            {
                // Shows the server's error and leaves the list cleared. RetirosMensualesRecibidos
                // is not raised, and the finally block still hides the loading screen.
                Modal.Raise((string)rawJson["error"]);
                yield break;
            }

            // Parsear los datos de los retiros directamente en la lista
            var dataJson = rawJson["objetoGenerico"];
            var retirosList = ConvertirJSONARetiros(dataJson); // Convertir JSON a RetiroResultViewModel

            DataManager.Instance.retirosDelMes = retirosList; // Actualizar la lista de retiros

            // Raised before the finally block hides the loading screen.
            RetirosMensualesRecibidos.Raise();
        }
        catch (Exception e)
        {
            OffCargaScreen.Raise();
            Modal.Raise("Error en TraerRetirosPorMesYCajaAPI: " + e.Message);
        }
        finally
        {
            OffCargaScreen.Raise();
            retirosRequest.Dispose();
        }
    }


    public void TraerCajasPorSucursal(int idSucursal)
    {
        // Returns at once. The boxes arrive in DataManager.cajasConsultadas, followed by
        // ListaCajasRecibida.
        StartCoroutine(TraerCajasPorSucursalAPI(idSucursal));
    }

    /// <summary>
    /// Posts the sucursal id wrapped in IdSucursalViewModel and refills
    /// DataManager.cajasConsultadas in place. That list is reached through the type rather than the
    /// instance.
    /// </summary>
    private IEnumerator TraerCajasPorSucursalAPI(int idSucursal)
    {
        string url = DEFAULT_API + GET_CAJAS_POR_SUCURSAL;
        IdSucursalViewModel idSucursalViewModel = new IdSucursalViewModel
        {
            IdSucursal = idSucursal
        };

        UnityWebRequest cajasRequest = CreateRequestData(url, RequestType.POST, idSucursalViewModel);
        yield return cajasRequest.SendWebRequest();

        // Cleared after the reply arrives. A failure leaves the list empty, or, if it happens
        // mid-loop, holding the boxes mapped so far.
        DataManager.cajasConsultadas.Clear();

        try
        {
            var rawJson = JSON.Parse(cajasRequest.downloadHandler.text);
            // Verificar si la respuesta fue exitosa
            if (!rawJson["success"].AsBool)
            {
                OffCargaScreen.Raise();
                Modal.Raise((string)rawJson["error"]);
                cajasRequest.Dispose();
                yield break;
            }

            // Parsear directamente las cajas a la lista
            var dataJson = rawJson["objetoGenerico"].AsArray;
            try
            {
                foreach (JSONNode cajaJson in dataJson)
                {
                    Caja caja = new Caja
                    {
                        Id = cajaJson["id"].AsInt,
                        NombreCaja = cajaJson["nombreCaja"],
                        IdSucursal = cajaJson["idSucursal"].AsInt
                    };
                    DataManager.cajasConsultadas.Add(caja); // Añadir directamente a cajasConsultadas
                }

                OffCargaScreen.Raise();
                ListaCajasRecibida.Raise(); // Notificar que se han recibido las cajas
            }
            catch (Exception ex)
            {
                // Manejar excepciones durante la deserialización de cajas
                OffCargaScreen.Raise();
                Modal.Raise("Error al procesar las cajas: " + ex);
            }
        }
        catch (Exception e)
        {
            // Caso general de error al obtener las cajas
            Debug.LogError("Error al obtener cajas: " + e.Message);
            // This outer path only logs and hides the loading screen, and shows no modal to the
            // user.
            OffCargaScreen.Raise();
        }

        cajasRequest.Dispose();
    }

    public void ActualizarCaja(CajaViewModel caja)
    {
        // Returns at once. Success is signalled only by CajaModificacionOAltaExitoso.
        StartCoroutine(ActualizarCajaAPI(caja));
    }

    /// <summary>
    /// Posts the CajaViewModel to ALTA_CAJA and uses only the success flag of the reply, storing
    /// nothing. A failure reply shows the server's error. A parse exception logs the detail and
    /// shows a fixed message. No branch here raises OffCargaScreen.
    /// </summary>
    private IEnumerator ActualizarCajaAPI(CajaViewModel caja)
    {
        string url = DEFAULT_API + ALTA_CAJA;
        UnityWebRequest cajaRequest = CreateRequestData(url, RequestType.POST, caja);
        yield return cajaRequest.SendWebRequest();
        string jsonString = cajaRequest.downloadHandler.text;

        try
        {
            var rawJson = JSON.Parse(jsonString);

            bool success = rawJson["success"].AsBool;
            if (!success)
            {
                Modal.Raise((string)rawJson["error"]);
                cajaRequest.Dispose();
                yield break;
            }

            CajaModificacionOAltaExitoso.Raise();
        }
        catch (Exception e)
        {
            Debug.LogError("Error al procesar la respuesta de la caja: " + e.Message);
            Modal.Raise("Error al procesar la respuesta de la caja.");
        }

        cajaRequest.Dispose();
    }

    public void ListarSucursales(){
        // Starts ListarSucursalesAPI on this component and returns immediately.
        StartCoroutine(ListarSucursalesAPI());
    }
}
