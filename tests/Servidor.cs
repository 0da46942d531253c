/*
 * The constructor takes a free port from the OS, finds the stubs folder by walking up from the
 * test output directory, runs the project with dotnet run, and blocks until its output says it is
 * listening.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

// Starts the stand-in server from stubs/ApiServer on a free loopback port and stops it at the end.
public class Servidor : IDisposable
{
    public readonly string Url;
    readonly Process proceso;

    public Servidor()
    {
        // Port 0 lets the OS pick a free port; the listener stops right away so the server can
        // bind that port.
        var escucha = new TcpListener(IPAddress.Loopback, 0);
        escucha.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)escucha.LocalEndpoint).Port}/";
        escucha.Stop();
        string raiz = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(raiz, "stubs"))) raiz = Path.GetDirectoryName(raiz)!;
        var argumentos = new[] { "run", "--project", Path.Combine(raiz, "stubs", "ApiServer"), "--", "--urls", Url };
        proceso = new Process { StartInfo = new ProcessStartInfo("dotnet", argumentos) { RedirectStandardOutput = true } };
        var listo = new ManualResetEventSlim();
        // Readiness is signalled by the first output line containing "Now listening".
        proceso.OutputDataReceived += (_, linea) => { if (linea.Data?.Contains("Now listening") == true) listo.Set(); };
        proceso.Start();
        proceso.BeginOutputReadLine();
        // Three minutes leaves room for dotnet run to build the project first.
        if (!listo.Wait(TimeSpan.FromMinutes(3))) throw new TimeoutException("El servidor de pruebas no arrancó");
    }

    /// <summary>
    /// Kill(true) ends the whole process tree, including the server that dotnet run started.
    /// </summary>
    public void Dispose() => proceso.Kill(true);
}
