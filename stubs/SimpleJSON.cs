// Stand-in for SimpleJSON (not served by NuGet), not part of this project: a thin layer over
// Newtonsoft.Json with only the members that src/ calls. A missing or null key reads without
// throwing: it == null, its AsArray is empty, AsInt 0, AsBool false and its string null.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SimpleJSON
{
    public static class JSON
    {
        public static JSONNode Parse(string texto)
        {
            JsonTextReader lector = new JsonTextReader(new StringReader(texto)) { DateParseHandling = DateParseHandling.None };
            return JSONNode.Envolver(JToken.ReadFrom(lector));
        }
    }

#pragma warning disable CS0660, CS0661
    public class JSONNode
    {
        public JToken token;

        public JSONNode(JToken token) { this.token = token; }

        public static JSONNode Envolver(JToken token)
        {
            if (token is JObject) return new JSONObject(token);
            if (token is JArray) return new JSONArray(token);
            return new JSONNode(token);
        }

        public JSONNode this[string clave]
        {
            get { return Envolver(token is JObject ? token[clave] : null); }
        }

        public int AsInt
        {
            get
            {
                double valor;
                double.TryParse((string)this, NumberStyles.Float, CultureInfo.InvariantCulture, out valor);
                return (int)valor;
            }
        }

        public bool AsBool
        {
            get
            {
                bool valor;
                // Any text other than true or false gives false here, while SimpleJSON's AsBool
                // gives true for any other non-empty value.
                bool.TryParse((string)this, out valor);
                return valor;
            }
        }

        public JSONArray AsArray
        {
            get { return this as JSONArray ?? new JSONArray(new JArray()); }
        }

        public override string ToString() { return token == null ? "null" : token.ToString(Formatting.None); }

        public static bool operator ==(JSONNode nodo, object otro)
        {
            if (otro != null) return ReferenceEquals(nodo, otro);
            return ReferenceEquals(nodo, null) || nodo.token == null || nodo.token.Type == JTokenType.Null;
        }

        public static bool operator !=(JSONNode nodo, object otro) { return !(nodo == otro); }

        public static implicit operator string(JSONNode nodo)
        {
            if (nodo == null) return null;
            // An object or array converts to its JSON text here, while in SimpleJSON its Value,
            // and therefore its string, is empty.
            return nodo.token is JValue ? (string)nodo.token : nodo.ToString();
        }

        public static implicit operator int(JSONNode nodo) { return nodo.AsInt; }
        public static implicit operator bool(JSONNode nodo) { return nodo.AsBool; }
        public static implicit operator JSONNode(string valor) { return new JSONNode(new JValue(valor)); }
        public static implicit operator JSONNode(int valor) { return new JSONNode(new JValue(valor)); }
        public static implicit operator JSONNode(bool valor) { return new JSONNode(new JValue(valor)); }
    }

    public class JSONObject : JSONNode
    {
        public JSONObject() : base(new JObject()) { }
        public JSONObject(JToken token) : base(token) { }

        public void Add(string clave, JSONNode valor) { token[clave] = valor.token; }
    }

    public class JSONArray : JSONNode
    {
        public JSONArray(JToken token) : base(token) { }

        public IEnumerator<JSONNode> GetEnumerator()
        {
            foreach (JToken elemento in token) yield return Envolver(elemento);
        }
    }
}
