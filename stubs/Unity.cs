// Stand-in for the Unity engine, not part of this project: only the members that src/ calls.
// StartCoroutine runs a coroutine to its end, waiting for each request that it yields, and
// UnityWebRequest makes the real HTTP request through HttpClient.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        public void StartCoroutine(IEnumerator rutina)
        {
            try
            {
                while (rutina.MoveNext())
                {
                    Task espera = rutina.Current as Task;
                    if (espera != null) espera.Wait();
                }
            }
            catch (Exception e)
            {
                // As in Unity, an exception ends the coroutine and is logged.
                Debug.LogError(e);
            }
        }
    }

    public class ScriptableObject { }

    public static class Debug
    {
        public static void Log(object mensaje) { Console.WriteLine(mensaje); }
        public static void LogError(object mensaje) { Console.Error.WriteLine(mensaje); }
    }
}

namespace UnityEngine.UI { }

namespace UnityEngine.Networking
{
    public class UploadHandler { public byte[] data; }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class DownloadHandler { public string text; }

    public class DownloadHandlerBuffer : DownloadHandler { }

    public class UnityWebRequest : IDisposable
    {
        static readonly HttpClient cliente = new HttpClient();
        public string url, method;
        public UploadHandler uploadHandler;
        public DownloadHandler downloadHandler;
        Dictionary<string, string> cabeceras = new Dictionary<string, string>();

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public void SetRequestHeader(string nombre, string valor) { cabeceras[nombre] = valor; }

        public Task SendWebRequest()
        {
            return Task.Run(() =>
            {
                HttpRequestMessage mensaje = new HttpRequestMessage(new HttpMethod(method), url);
                if (uploadHandler != null) mensaje.Content = new ByteArrayContent(uploadHandler.data);
                foreach (KeyValuePair<string, string> cabecera in cabeceras)
                    if (!mensaje.Headers.TryAddWithoutValidation(cabecera.Key, cabecera.Value) && mensaje.Content != null)
                        mensaje.Content.Headers.TryAddWithoutValidation(cabecera.Key, cabecera.Value);
                try
                {
                    downloadHandler.text = cliente.Send(mensaje).Content.ReadAsStringAsync().Result;
                }
                catch (HttpRequestException)
                {
                    // A request that cannot connect ends with empty text.
                    downloadHandler.text = "";
                }
            });
        }

        public void Dispose() { }
    }
}
