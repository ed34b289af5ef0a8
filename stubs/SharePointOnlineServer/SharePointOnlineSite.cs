// Stand-in for a SharePoint Online site and its sign-in service, for runs and tests on this machine:
// one web with its document libraries, folders, files and list items, held in memory. It answers the
// JSON batches of the client library stand-in (stubs/Microsoft.SharePoint.Client), file GETs, icons,
// and refresh_token grants at /common/oauth2/token.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SharePointOnlineServer
{
    /// <summary>
    /// Requests are handled one at a time on a single background thread, and all but the token
    /// grant and the icons need the current access token as a bearer header. ProcessQuery resolves
    /// each op's path step by step from the web and caches every path prefix, but only for the rest
    /// of that batch. A SetField and a later Update therefore reach the same Node and its Pending
    /// values only when both are in one batch. The op's call result, or else the object its path
    /// reaches, goes through Serialize into results in op order.
    /// </summary>
    public class SharePointOnlineSite : IDisposable
    {
        private const StringComparison IgnoreCase = StringComparison.OrdinalIgnoreCase;

        private readonly HttpListener listener = new HttpListener();
        private readonly Uri web;
        private readonly string webPath;
        private readonly List<Library> libraries = new List<Library>();
        private readonly HashSet<string> folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Dictionary<string, object>> items = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, byte[]> contents = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<Guid, MemoryStream> uploads = new Dictionary<Guid, MemoryStream>();
        /// <summary>
        /// Item IDs come from this one counter for the whole site, so they rise across libraries,
        /// whereas SharePoint numbers items per list.
        /// </summary>
        private int nextItemId = 1;

        /// <summary>
        /// A web at webUrl (a port of 0 takes a free one), with libraries given as Title[:ContentType,...].
        /// </summary>
        public SharePointOnlineSite(string webUrl, string accessToken, string refreshToken, params string[] libraryDefinitions)
        {
            var url = new UriBuilder(webUrl.TrimEnd('/'));
            if (url.Port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                url.Port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }

            web = url.Uri;
            webPath = web.AbsolutePath.TrimEnd('/');
            AccessToken = accessToken;
            RefreshToken = refreshToken;
            foreach (string definition in libraryDefinitions)
            {
                string[] parts = definition.Split(':');
                var library = new Library { Title = parts[0], RootFolder = webPath + "/" + parts[0] };
                foreach (string contentType in parts.Length > 1 ? parts[1].Split(',') : new string[0])
                {
                    library.ContentTypes[contentType] = "0x0101" + Guid.NewGuid().ToString("N").ToUpperInvariant();
                }

                libraries.Add(library);
                folders.Add(library.RootFolder);
            }
        }

        public string WebUrl
        {
            get { return web.ToString().TrimEnd('/'); }
        }

        private string WebServerRelativeUrl
        {
            get { return webPath.Length == 0 ? "/" : webPath; }
        }

        public string TokenEndPoint
        {
            // The token endpoint sits on the web's own host here, whereas SharePoint Online's
            // sign-in service runs on a separate host.
            get { return web.GetLeftPart(UriPartial.Authority) + "/common/oauth2/token"; }
        }

        /// <summary>
        /// The only access token that requests are let through with.
        /// </summary>
        public string AccessToken { get; set; }

        public string RefreshToken { get; private set; }

        public void Start()
        {
            listener.Prefixes.Add(web.GetLeftPart(UriPartial.Authority) + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                try
                {
                    Answer(context);
                }
                catch (Exception exception)
                {
                    Console.Error.WriteLine(exception);
                    context.Response.StatusCode = 500;
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            string body = new StreamReader(request.InputStream).ReadToEnd();
            if (path == "/common/oauth2/token" && request.HttpMethod == "POST")
            {
                Reply(context, "application/json", GrantToken(body));
            }
            else if (path.Contains("/_layouts/images/"))
            {
                // Any path containing /_layouts/images/ gets the same blank 16×16 PNG, with no
                // token check and whatever icon it names, where the real site serves the named
                // icon.
                using (var icon = new Bitmap(16, 16))
                using (var png = new MemoryStream())
                {
                    icon.Save(png, ImageFormat.Png);
                    Reply(context, "image/png", png.ToArray());
                }
            }
            else if (request.Headers["Authorization"] != "Bearer " + AccessToken)
            {
                context.Response.StatusCode = 401;
            }
            else if (path == webPath + "/_vti_bin/client.svc/ProcessQuery" && request.HttpMethod == "POST")
            {
                Reply(context, "application/json", Encoding.UTF8.GetBytes(ProcessQuery(JsonConvert.DeserializeObject<JObject>(body, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None })).ToString(Formatting.None)));
            }
            else if (contents.TryGetValue(path, out byte[] content))
            {
                Reply(context, "application/octet-stream", content);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
        }

        private static void Reply(HttpListenerContext context, string contentType, byte[] content)
        {
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = content.Length;
            context.Response.OutputStream.Write(content, 0, content.Length);
        }

        /// <summary>
        /// A refresh_token grant with the current refresh token gets a new token pair; the old access token stops working.
        /// </summary>
        private byte[] GrantToken(string form)
        {
            var fields = form.Split('&').Select(pair => pair.Split('=')).ToDictionary(pair => WebUtility.UrlDecode(pair[0]), pair => WebUtility.UrlDecode(pair.Length > 1 ? pair[1] : ""));
            JObject answer;
            // Only grant_type and refresh_token are read here; the real token endpoint also
            // requires a client id for this grant.
            if (fields.TryGetValue("grant_type", out string grantType) && grantType == "refresh_token" && fields.TryGetValue("refresh_token", out string refreshToken) && refreshToken == RefreshToken)
            {
                // The new pair replaces the old one at once, so an earlier access token gets 401
                // on its next request. The real sign-in service keeps an issued access token
                // usable until it expires.
                AccessToken = Guid.NewGuid().ToString("N");
                RefreshToken = Guid.NewGuid().ToString("N");
                answer = new JObject { ["token_type"] = "Bearer", ["expires_in"] = 3600, ["access_token"] = AccessToken, ["refresh_token"] = RefreshToken };
            }
            else
            {
                answer = new JObject { ["error"] = "invalid_grant", ["error_description"] = "The refresh token is not valid." };
            }

            return Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
        }

        /// <summary>
        /// Runs the batch's calls in order; the first failure stops it and is the answer.
        /// </summary>
        private JObject ProcessQuery(JObject batch)
        {
            var resolved = new Dictionary<string, object>();
            var results = new JArray();
            try
            {
                foreach (JToken op in batch["ops"])
                {
                    object target = web;
                    string key = "";
                    foreach (JArray step in op["path"])
                    {
                        key += step.ToString(Formatting.None);
                        if (!resolved.TryGetValue(key, out object next))
                        {
                            resolved[key] = next = Step(target, step);
                        }

                        target = next;
                    }

                    results.Add(Serialize(op["do"] is JArray action ? Step(target, action) : target));
                }
            }
            catch (SharePointError error)
            {
                return new JObject { ["error"] = new JObject { ["code"] = error.Code, ["type"] = error.Type, ["message"] = error.Message } };
            }

            return new JObject { ["results"] = results };
        }

        private object Step(object target, JArray step)
        {
            var node = target as Node;
            switch ((string)step[0])
            {
                case "Lists":
                    return libraries;
                case "GetByTitle":
                    return libraries.FirstOrDefault(library => library.Title.Equals((string)step[1], IgnoreCase))
                        ?? throw new SharePointError(-2147024809, "System.ArgumentException", $"List '{step[1]}' does not exist at site with URL '{WebUrl}'.");
                case "ContentTypes":
                    return ((Library)target).ContentTypes;
                case "RootFolder":
                    return new Node("folder", ((Library)target).RootFolder);
                case "Folders":
                case "Files":
                    return new Node((string)step[0], node.Url);
                case "Add" when node.Kind == "Folders":
                    folders.Add(node.Url + "/" + step[1]);
                    return new Node("folder", node.Url + "/" + step[1]);
                case "Add":
                    return AddFile(ToPath(node.Url, (string)step[1]), (bool)step[2], step[3].ToObject<byte[]>());
                case "ListItemAllFields":
                    return new Node("item", node.Url);
                case "SetField":
                    node.Pending[(string)step[1]] = ((JValue)step[2]).Value;
                    return null;
                case "Update":
                    foreach (var field in node.Pending)
                    {
                        items[node.Url][field.Key] = field.Value;
                    }

                    Touch(node.Url);
                    return null;
                case "GetFileByServerRelativeUrl":
                case "GetFileByUrl":
                    string filePath = ToPath("/", (string)step[1]);
                    return contents.ContainsKey(filePath) ? new Node("file", filePath) : throw new SharePointError(-2147024894, "System.IO.FileNotFoundException", "File Not Found.");
                case "DeleteObject":
                    contents.Remove(node.Url);
                    items.Remove(node.Url);
                    return null;
                case "OpenBinaryStream":
                    return contents[node.Url];
                case "StartUpload":
                    uploads[step[1].ToObject<Guid>()] = new MemoryStream();
                    return Append(step[1].ToObject<Guid>(), 0, step[2].ToObject<byte[]>());
                case "ContinueUpload":
                    return Append(step[1].ToObject<Guid>(), (long)step[2], step[3].ToObject<byte[]>());
                case "FinishUpload":
                    Guid uploadId = step[1].ToObject<Guid>();
                    Append(uploadId, (long)step[2], step[3].ToObject<byte[]>());
                    contents[node.Url] = uploads[uploadId].ToArray();
                    uploads.Remove(uploadId);
                    Touch(node.Url);
                    return node;
                case "MapToIcon":
                    string extension = Path.GetExtension((string)step[1]).TrimStart('.').ToLowerInvariant();
                    return extension.Length == 0 ? "icgen.png" : $"ic{extension}.png";
                case "GetItems":
                    return Query((Library)target, XElement.Parse((string)step[1]), (string)step[2]);
                default:
                    throw new SharePointError(-1, "Microsoft.SharePoint.Client.InvalidClientQueryException", $"Unknown call {step[0]}.");
            }
        }

        private object AddFile(string filePath, bool overwrite, byte[] content)
        {
            if (contents.ContainsKey(filePath) && !overwrite)
            {
                throw new SharePointError(-2130575257, "Microsoft.SharePoint.SPException", $"A file with the name {filePath} already exists.");
            }

            string folder = filePath.Substring(0, filePath.LastIndexOf('/'));
            Library library = LibraryOf(filePath);
            if (!folders.Contains(folder) || library == null)
            {
                throw new SharePointError(-2147024893, "System.IO.DirectoryNotFoundException", $"The folder {folder} does not exist.");
            }

            if (!items.ContainsKey(filePath))
            {
                // A file's item starts with only ID, FileLeafRef, FileRef, ContentTypeId and
                // Title, plus Modified from Touch, where SharePoint gives an item many more
                // fields.
                items[filePath] = new Dictionary<string, object>
                {
                    ["ID"] = nextItemId++,
                    ["FileLeafRef"] = filePath.Substring(folder.Length + 1),
                    ["FileRef"] = filePath,
                    ["ContentTypeId"] = library.ContentTypes.Values.FirstOrDefault() ?? "0x0101",
                    ["Title"] = ""
                };
            }

            contents[filePath] = content;
            Touch(filePath);
            return new Node("file", filePath);
        }

        private Library LibraryOf(string filePath)
        {
            return libraries.FirstOrDefault(library => filePath.StartsWith(library.RootFolder + "/", IgnoreCase));
        }

        private long Append(Guid uploadId, long offset, byte[] slice)
        {
            MemoryStream upload = uploads[uploadId];
            if (offset != upload.Length)
            {
                throw new SharePointError(-2147024809, "System.ArgumentOutOfRangeException", $"The offset {offset} does not match the upload's length {upload.Length}.");
            }

            upload.Write(slice, 0, slice.Length);
            return upload.Length;
        }

        private void Touch(string filePath)
        {
            if (items.ContainsKey(filePath))
            {
                items[filePath]["Modified"] = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// The server relative path of an absolute URL, a server relative one, or one relative to the folder.
        /// </summary>
        private static string ToPath(string folder, string url)
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri absolute) && absolute.Scheme.StartsWith("http"))
            {
                return Uri.UnescapeDataString(absolute.AbsolutePath);
            }

            return url.StartsWith("/") ? url : folder.TrimEnd('/') + "/" + url;
        }

        /// <summary>
        /// Evaluates the CAML view: Where (Eq, BeginsWith, And, Or), OrderBy, RowLimit and Scope='Recursive'.
        /// </summary>
        private List<string> Query(Library library, XElement view, string folder)
        {
            folder = String.IsNullOrEmpty(folder) ? library.RootFolder : folder.TrimEnd('/');
            bool recursive = (string)view.Attribute("Scope") == "Recursive";
            XElement where = view.Element("Query")?.Element("Where")?.Elements().FirstOrDefault();
            // Folders have no items here, so a query never returns them, while SharePoint also
            // lists a folder's subfolders as items.
            var found = items.Where(item => recursive ? item.Key.StartsWith(folder + "/", IgnoreCase) : item.Key.Substring(0, item.Key.LastIndexOf('/')).Equals(folder, IgnoreCase))
                .Where(item => where == null || Matches(where, item.Value));
            XElement order = view.Element("Query")?.Element("OrderBy")?.Element("FieldRef");
            if (order != null)
            {
                Func<KeyValuePair<string, Dictionary<string, object>>, object> field = item => item.Value.TryGetValue((string)order.Attribute("Name"), out object value) ? value : null;
                found = (string)order.Attribute("Ascending") == "FALSE" ? found.OrderByDescending(field) : found.OrderBy(field);
            }

            return found.Take((int?)view.Element("RowLimit") ?? int.MaxValue).Select(item => item.Key).ToList();
        }

        private static bool Matches(XElement condition, Dictionary<string, object> fields)
        {
            switch (condition.Name.LocalName)
            {
                case "And":
                    return condition.Elements().All(part => Matches(part, fields));
                case "Or":
                    return condition.Elements().Any(part => Matches(part, fields));
                case "Eq":
                case "BeginsWith":
                    fields.TryGetValue((string)condition.Element("FieldRef").Attribute("Name"), out object value);
                    string text = Convert.ToString(value);
                    string wanted = condition.Element("Value").Value;
                    return condition.Name.LocalName == "Eq" ? text.Equals(wanted, IgnoreCase) : text.StartsWith(wanted, IgnoreCase);
                default:
                    throw new SharePointError(-2147024809, "Microsoft.SharePoint.SPException", $"The CAML element {condition.Name} is not supported.");
            }
        }

        private JToken Serialize(object target)
        {
            switch (target)
            {
                case null:
                    return JValue.CreateNull();
                case Uri _:
                    return new JObject { ["Url"] = WebUrl, ["ServerRelativeUrl"] = WebServerRelativeUrl };
                case List<Library> all:
                    return new JObject { ["items"] = new JArray(all.Select(Serialize)) };
                case Library library:
                    return new JObject
                    {
                        ["Title"] = library.Title,
                        ["Id"] = library.Id,
                        ["BaseType"] = "DocumentLibrary",
                        ["ParentWebUrl"] = WebServerRelativeUrl,
                        ["_path"] = new JArray(new JArray("Lists"), new JArray("GetByTitle", library.Title))
                    };
                case Dictionary<string, string> contentTypes:
                    return new JObject { ["items"] = new JArray(contentTypes.Select(pair => new JObject { ["Name"] = pair.Key, ["Id"] = pair.Value })) };
                case List<string> found:
                    return new JObject { ["items"] = new JArray(found.Select(filePath => Serialize(new Node("item", filePath)))) };
                case Node node when node.Kind == "item":
                    return new JObject
                    {
                        ["Id"] = JToken.FromObject(items[node.Url]["ID"]),
                        ["Fields"] = new JObject(items[node.Url].Select(field => new JProperty(field.Key, field.Value is DateTime date ? new JObject { ["Date"] = date } : (JToken)new JValue(field.Value)))),
                        ["ParentList"] = Serialize(LibraryOf(node.Url)),
                        ["_path"] = new JArray(new JArray("GetFileByServerRelativeUrl", node.Url), new JArray("ListItemAllFields"))
                    };
                case Node node:
                    return new JObject { ["ServerRelativeUrl"] = node.Url, ["Name"] = node.Url.Substring(node.Url.LastIndexOf('/') + 1) };
                default:
                    return JToken.FromObject(target);
            }
        }

        private class Library
        {
            public Guid Id { get; } = Guid.NewGuid();
            public string Title { get; set; }
            public string RootFolder { get; set; }
            public Dictionary<string, string> ContentTypes { get; } = new Dictionary<string, string>();
        }

        /// <summary>
        /// A folder, a folder's Folders or Files, a file or a file's item, by its server relative URL.
        /// </summary>
        private class Node
        {
            public Node(string kind, string url)
            {
                Kind = kind;
                Url = url;
            }

            public string Kind { get; }
            public string Url { get; }
            public Dictionary<string, object> Pending { get; } = new Dictionary<string, object>();
        }

        private class SharePointError : Exception
        {
            public SharePointError(int code, string type, string message)
                : base(message)
            {
                Code = code;
                Type = type;
            }

            public int Code { get; }
            public string Type { get; }
        }
    }
}
