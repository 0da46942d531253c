// The host's part, which Unity and its UI do in the game: creates ApiController with its event
// assets, runs one public call with the arguments given and prints what DataManager then holds.
//   dotnet run --project example -- <call> [arguments]
using System.Collections;
using Newtonsoft.Json;

var metodo = args.Length == 0 ? null : typeof(ApiController).GetMethods()
    .FirstOrDefault(m => m.Name == args[0] && m.GetParameters().Length == args.Length - 1);
if (metodo == null)
{
    Console.WriteLine("Uso: dotnet run --project example -- <llamada pública de ApiController> [argumentos]");
    return 1;
}

var api = Anfitrion.Crear(Console.WriteLine);
// Text goes as it is; numbers, true/false and the JSON objects of ClienteParticular, ClienteEmpresa
// and CajaViewModel are converted to the parameter's type.
var parametros = metodo.GetParameters().Select((parametro, i) => parametro.ParameterType == typeof(string)
    ? args[i + 1] : JsonConvert.DeserializeObject(args[i + 1], parametro.ParameterType)).ToArray();
if (metodo.Invoke(api, parametros) is IEnumerator rutina) api.StartCoroutine(rutina);

Console.WriteLine("-- DataManager");
foreach (var campo in typeof(DataManager).GetFields().Where(campo => campo.Name != "Instance"))
    Console.WriteLine(campo.Name + ": " + JsonConvert.SerializeObject(campo.GetValue(DataManager.Instance)));
return 0;

public static class Anfitrion
{
    // Gives each event field of ApiController a new event asset whose listener tells the field's
    // name and the text raised.
    public static ApiController Crear(Action<string> avisar)
    {
        var api = new ApiController();
        foreach (var campo in typeof(ApiController).GetFields())
        {
            string nombre = campo.Name;
            if (campo.FieldType == typeof(Evento))
            {
                var evento = new Evento();
                evento.oyentes.Add(() => avisar(nombre));
                campo.SetValue(api, evento);
            }
            else if (campo.FieldType == typeof(EventoTexto))
            {
                var evento = new EventoTexto();
                evento.oyentes.Add(texto => avisar(nombre + ": " + texto));
                campo.SetValue(api, evento);
            }
        }
        return api;
    }
}
