// Stand-in for the SharePoint client library (no registry here serves it): only the members that
// Dalmevel calls. Each ExecuteQuery sends the queued calls as one JSON batch to the site's
// ProcessQuery address (see stubs/SharePointOnlineServer), through ExecutingWebRequest.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.SharePoint.Client
{
    /// <summary>
    /// Load, LoadQuery and the objects' calls each queue an operation with its own callback.
    /// ExecuteQuery gives the i-th entry of the answer's results to the i-th callback, so loaded
    /// data and ClientResult values exist only after that call. In this stub the request body is
    /// JSON, while the library sends its ProcessQuery request as XML.
    /// </summary>
    public class ClientContext : IDisposable
    {
        private readonly List<KeyValuePair<JObject, Action<JToken>>> queue = new List<KeyValuePair<JObject, Action<JToken>>>();

        public ClientContext(Uri webFullUrl)
        {
            Url = webFullUrl.ToString().TrimEnd('/');
            Web = new Web();
            Web.Init(this, new JArray());
        }

        public event EventHandler<WebRequestEventArgs> ExecutingWebRequest;

        public string Url { get; private set; }

        public Web Web { get; private set; }

        public bool HasPendingRequest
        {
            get { return queue.Count > 0; }
        }

        /// <summary>
        /// Loads the object; a retrieval that filters a collection (Where) is applied to what comes back.
        /// </summary>
        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            Enqueue(clientObject.Path, data => clientObject.Fill(data, retrievals));
        }

        /// <summary>
        /// Loads the collection that the query filters; enumerating it then gives the items that match.
        /// </summary>
        public IEnumerable<T> LoadQuery<T>(ClientObjectCollection<T> query) where T : ClientObject, new()
        {
            Load(query);
            return query;
        }

        /// <summary>
        /// Sends the queued calls. They stay queued when the call fails, so that it can be sent again.
        /// </summary>
        public void ExecuteQuery()
        {
            var body = new JObject { ["ops"] = new JArray(queue.Select(entry => entry.Key)) };
            JObject answer = JsonConvert.DeserializeObject<JObject>(Encoding.UTF8.GetString(Send("POST", Url + "/_vti_bin/client.svc/ProcessQuery", body.ToString())), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            if (answer["error"] is JObject error)
            {
                throw new ServerException((string)error["message"], (int)error["code"], (string)error["type"]);
            }

            var sent = queue.ToList();
            queue.Clear();
            for (int i = 0; i < sent.Count; i++)
            {
                sent[i].Value?.Invoke(answer["results"][i]);
            }
        }

        public void Dispose()
        {
        }

        internal void Enqueue(JArray path, Action<JToken> onResult, params object[] action)
        {
            var op = new JObject { ["path"] = path };
            if (action.Length > 0)
            {
                op["do"] = new JArray(action);
            }

            queue.Add(new KeyValuePair<JObject, Action<JToken>>(op, onResult));
        }

        internal ClientResult<T> Result<T>(JArray path, params object[] action)
        {
            var result = new ClientResult<T>();
            Enqueue(path, value => result.Value = typeof(T) == typeof(Stream) ? (T)(object)new MemoryStream(value.ToObject<byte[]>()) : value.ToObject<T>(), action);
            return result;
        }

        internal byte[] Send(string method, string url, string body)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            ExecutingWebRequest?.Invoke(this, new WebRequestEventArgs(new WebRequestExecutor(request)));
            if (body != null)
            {
                request.ContentType = "application/json";
                using (var writer = new StreamWriter(request.GetRequestStream()))
                {
                    writer.Write(body);
                }
            }

            using (WebResponse response = request.GetResponse())
            {
                return ClientObject.ReadAll(response.GetResponseStream());
            }
        }
    }

    public class WebRequestEventArgs : EventArgs
    {
        public WebRequestEventArgs(WebRequestExecutor webRequestExecutor)
        {
            WebRequestExecutor = webRequestExecutor;
        }

        public WebRequestExecutor WebRequestExecutor { get; private set; }
    }

    public class WebRequestExecutor
    {
        public WebRequestExecutor(HttpWebRequest webRequest)
        {
            WebRequest = webRequest;
        }

        public HttpWebRequest WebRequest { get; private set; }
    }

    public class ClientResult<T>
    {
        public T Value { get; internal set; }
    }

    /// <summary>
    /// ServerErrorDetails, ServerErrorValue and ServerStackTrace are never set in this stub and
    /// stay null, whereas the library can fill them from the server's error answer.
    /// </summary>
    public class ServerException : Exception
    {
        public ServerException(string message, int serverErrorCode, string serverErrorTypeName)
            : base(message)
        {
            ServerErrorCode = serverErrorCode;
            ServerErrorTypeName = serverErrorTypeName;
        }

        public int ServerErrorCode { get; private set; }
        public string ServerErrorTypeName { get; private set; }
        public string ServerErrorDetails { get; private set; }
        public string ServerErrorValue { get; private set; }
        public string ServerStackTrace { get; private set; }
    }

    public class ClientRequestException : Exception
    {
    }

    public class PropertyOrFieldNotInitializedException : Exception
    {
        public PropertyOrFieldNotInitializedException(string name)
            : base($"The property or field '{name}' has not been initialized. It has not been requested or the request has not been executed.")
        {
        }
    }
}

namespace Microsoft.SharePoint.Client.Utilities
{
    public enum IconSize
    {
        Size16
    }
}
