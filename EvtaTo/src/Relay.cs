using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;

namespace Ixrovo
{
    /// <summary>
    /// Client of the company's server: a JSON POST, and readers for the answer's fields.
    /// </summary>
    internal static class Relay
    {
        public static Dictionary<string, object> Post(string url, object body, out string error)
        {
            return Post(url, body, out error, null);
        }

        /// <summary>
        /// The answer when its "ok" is true; else null, with the server's own error text, or a
        /// sentence saying the server couldn't be reached.
        /// </summary>
        public static Dictionary<string, object> Post(string url, object body, out string error, string token)
        {
            error = "";
            string answer;
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/json";
                req.UserAgent = "EvtaTo/" + Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
                req.Timeout = 30000;
                // The same header the Helper's help requests carry.
                if (!string.IsNullOrEmpty(token)) req.Headers["X-Helper-Token"] = token;
                byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                try
                {
                    using (var resp = (HttpWebResponse)req.GetResponse()) answer = Read(resp);
                }
                // A refusal (a wrong code, an unknown token) comes with an error status and a
                // JSON body that says why.
                catch (WebException we) when (we.Response != null)
                {
                    using (var resp = (HttpWebResponse)we.Response) answer = Read(resp);
                }
            }
            catch (Exception e)
            {
                Log.Warn("POST " + url + ": " + e.Message);
                error = "Couldn't reach the server at " + url + ". Check the address and that this computer is online.";
                return null;
            }

            Dictionary<string, object> d = null;
            try { d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(answer); } catch { }
            if (d == null) { error = "The server at " + url + " gave an answer Setup couldn't read."; return null; }
            if (Bool(d, "ok")) return d;
            error = Str(d, "error");
            if (error.Length == 0) error = "The server at " + url + " refused the request.";
            return null;
        }

        private static string Read(HttpWebResponse resp)
        {
            using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return r.ReadToEnd();
        }

        /// <summary>"" when the key is missing or null.</summary>
        public static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : "";
        }

        /// <summary>The nested object, or null.</summary>
        public static Dictionary<string, object> Obj(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) ? v as Dictionary<string, object> : null;
        }

        /// <summary>True only for a JSON true.</summary>
        public static bool Bool(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) && v is bool && (bool)v;
        }
    }
}
