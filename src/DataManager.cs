/*
 * Holds one shared set of lookup results. The three static fields are reached through the class,
 * and the rest through the static Instance. Both kinds keep their values between calls until a
 * call replaces or clears them. tareasCompletadas only grows, by one on each CompletarTarea call.
 */
using System.Collections.Generic;

// Keeps what ApiController read from the server, for the UI to show.
public class DataManager
{
    public static DataManager Instance = new DataManager();

    public static Cliente clienteConsultado;
    public static DatosParticular ParticularConsultado;
    public static List<Caja> cajasConsultadas = new List<Caja>();

    public Empresa EmpresaConsultada;
    public CreditoCliente CreditoClienteConsultado;
    public List<HistorialCreditoResult> HistorialCredito = new List<HistorialCreditoResult>();
    public Persona PersonaConsultada;
    public List<Cargo> Cargos = new List<Cargo>();
    public List<RetiroResultViewModel> retirosDelMes = new List<RetiroResultViewModel>();
    public List<Sucursal> Sucursales = new List<Sucursal>();
    public int tareasCompletadas;

    public void LimpiarCargos()
    {
        Cargos.Clear();
    }

    public void CompletarTarea()
    {
        tareasCompletadas++;
    }
}
