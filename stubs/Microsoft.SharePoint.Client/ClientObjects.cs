// Stand-in for the SharePoint client library's objects that Dalmevel uses. Each object holds the path
// that the site resolves it by, and the data of its last Load.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.SharePoint.Client.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.SharePoint.Client
{
    /// <summary>
    /// Every object is a path of steps from the web. Child appends a step to a deep copy of its
    /// parent's path and keeps one cached object per step. Get reads the JObject that Fill stores
    /// when ExecuteQuery delivers a Load result. A collection turns its items into objects through
    /// FromData, then drops those that fail its Predicate or a Where retrieval.
    /// </summary>
    public class ClientObject
    {
        private readonly Dictionary<string, ClientObject> children = new Dictionary<string, ClientObject>();
        private JObject data;

        public ClientContext Context { get; private set; }

        internal JArray Path { get; private set; }

        internal void Init(ClientContext context, JArray path)
        {
            Context = context;
            Path = path;
        }

        internal virtual void Fill(JToken loaded, LambdaExpression[] retrievals)
        {
            data = (JObject)loaded;
        }

        internal T Get<T>(string name)
        {
            JToken value = data?[name];
            if (value == null)
            {
                throw new PropertyOrFieldNotInitializedException(name);
            }

            return value.ToObject<T>();
        }

        /// <summary>
        /// The object that a step from this one leads to, the same one each time.
        /// </summary>
        internal T Child<T>(params object[] step) where T : ClientObject, new()
        {
            string key = JsonConvert.SerializeObject(step);
            if (!children.TryGetValue(key, out ClientObject child))
            {
                children[key] = child = Make<T>(step);
            }

            return (T)child;
        }

        /// <summary>
        /// A new object that a step with side effects makes; the step is queued.
        /// </summary>
        internal T Added<T>(params object[] step) where T : ClientObject, new()
        {
            T added = Make<T>(step);
            Context.Enqueue(added.Path, null);
            return added;
        }

        internal static T FromData<T>(ClientContext context, JToken loaded) where T : ClientObject, new()
        {
            var item = new T();
            item.Init(context, (JArray)loaded["_path"] ?? new JArray());
            item.Fill(loaded, new LambdaExpression[0]);
            return item;
        }

        internal static byte[] ReadAll(Stream stream)
        {
            using (var content = new MemoryStream())
            {
                stream.CopyTo(content);
                return content.ToArray();
            }
        }

        private T Make<T>(object[] step) where T : ClientObject, new()
        {
            var path = (JArray)Path.DeepClone();
            path.Add(new JArray(step));
            var made = new T();
            made.Init(Context, path);
            return made;
        }
    }

    public class ClientObjectCollection<T> : ClientObject, IEnumerable<T> where T : ClientObject, new()
    {
        private List<T> items;

        public int Count
        {
            get { return Items.Count; }
        }

        internal Func<T, bool> Predicate { get; set; }

        private List<T> Items
        {
            get { return items ?? throw new PropertyOrFieldNotInitializedException("Items"); }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal override void Fill(JToken loaded, LambdaExpression[] retrievals)
        {
            // In this stub, filters from Where run on the client over every item the site sends,
            // while the library passes such a LINQ filter to the server as part of the query.
            IEnumerable<T> loadedItems = loaded["items"].Select(item => FromData<T>(Context, item)).Where(Predicate ?? (item => true));
            foreach (LambdaExpression retrieval in retrievals)
            {
                Expression body = retrieval.Body is UnaryExpression convert ? convert.Operand : retrieval.Body;
                if (body is MethodCallExpression call && call.Method.Name == "Where")
                {
                    Delegate predicate = ((LambdaExpression)((UnaryExpression)call.Arguments[1]).Operand).Compile();
                    loadedItems = loadedItems.Where(item => (bool)predicate.DynamicInvoke(item));
                }
            }

            items = loadedItems.ToList();
        }
    }

    public static class ClientObjectQueryableExtension
    {
        /// <summary>
        /// A view of the collection that keeps, once loaded, only the items that match.
        /// </summary>
        public static ClientObjectCollection<T> Where<T>(this ClientObjectCollection<T> source, Expression<Func<T, bool>> predicate) where T : ClientObject, new()
        {
            var view = new ClientObjectCollection<T>();
            view.Init(source.Context, source.Path);
            view.Predicate = predicate.Compile();
            return view;
        }
    }

    public class Web : ClientObject
    {
        public ListCollection Lists
        {
            get { return Child<ListCollection>("Lists"); }
        }

        public string ServerRelativeUrl
        {
            get { return Get<string>("ServerRelativeUrl"); }
        }

        public ClientResult<string> MapToIcon(string fileName, string progId, IconSize size)
        {
            return Context.Result<string>(Path, "MapToIcon", fileName, progId, size.ToString());
        }

        public File GetFileByServerRelativeUrl(string serverRelativeUrl)
        {
            return Child<File>("GetFileByServerRelativeUrl", serverRelativeUrl);
        }

        public File GetFileByUrl(string fileUrl)
        {
            return Child<File>("GetFileByUrl", fileUrl);
        }
    }

    public class ListCollection : ClientObjectCollection<List>
    {
        public List GetByTitle(string title)
        {
            return Child<List>("GetByTitle", title);
        }
    }

    public enum BaseType
    {
        DocumentLibrary
    }

    public class List : ClientObject
    {
        public string Title
        {
            get { return Get<string>("Title"); }
        }

        public Guid Id
        {
            get { return Get<Guid>("Id"); }
        }

        public BaseType BaseType
        {
            get { return Get<BaseType>("BaseType"); }
        }

        public string ParentWebUrl
        {
            get { return Get<string>("ParentWebUrl"); }
        }

        public ContentTypeCollection ContentTypes
        {
            get { return Child<ContentTypeCollection>("ContentTypes"); }
        }

        public Folder RootFolder
        {
            get { return Child<Folder>("RootFolder"); }
        }

        public ListItemCollection GetItems(CamlQuery query)
        {
            return Child<ListItemCollection>("GetItems", query.ViewXml, query.FolderServerRelativeUrl);
        }
    }

    public class ContentType : ClientObject
    {
        public string Name
        {
            get { return Get<string>("Name"); }
        }

        public string Id
        {
            get { return Get<string>("Id"); }
        }
    }

    public class ContentTypeCollection : ClientObjectCollection<ContentType>
    {
    }

    public class CamlQuery
    {
        public string ViewXml { get; set; }
        public string FolderServerRelativeUrl { get; set; }
    }

    public class Folder : ClientObject
    {
        public FolderCollection Folders
        {
            get { return Child<FolderCollection>("Folders"); }
        }

        public FileCollection Files
        {
            get { return Child<FileCollection>("Files"); }
        }

        public string ServerRelativeUrl
        {
            get { return Get<string>("ServerRelativeUrl"); }
        }

        public void Update()
        {
            Context.Enqueue(Path, null, "Update");
        }
    }

    public class FolderCollection : ClientObject
    {
        public Folder Add(string url)
        {
            return Added<Folder>("Add", url);
        }
    }

    public class FileCollection : ClientObject
    {
        public File Add(FileCreationInformation parameters)
        {
            return Added<File>("Add", parameters.Url, parameters.Overwrite, parameters.Content ?? ReadAll(parameters.ContentStream));
        }
    }

    public class FileCreationInformation
    {
        public byte[] Content { get; set; }
        public Stream ContentStream { get; set; }
        public string Url { get; set; }
        public bool Overwrite { get; set; }
    }

    public class FileInformation
    {
        public Stream Stream { get; internal set; }
    }

    public class File : ClientObject
    {
        public ListItem ListItemAllFields
        {
            get { return Child<ListItem>("ListItemAllFields"); }
        }

        /// <summary>
        /// Reads the file at the server relative URL with a GET of its own, outside the batch.
        /// </summary>
        public static FileInformation OpenBinaryDirect(ClientContext context, string serverRelativeUrl)
        {
            return new FileInformation { Stream = new MemoryStream(context.Send("GET", new Uri(new Uri(context.Url), serverRelativeUrl).ToString(), null)) };
        }

        public void DeleteObject()
        {
            Context.Enqueue(Path, null, "DeleteObject");
        }

        public ClientResult<Stream> OpenBinaryStream()
        {
            return Context.Result<Stream>(Path, "OpenBinaryStream");
        }

        public ClientResult<long> StartUpload(Guid uploadId, Stream stream)
        {
            return Context.Result<long>(Path, "StartUpload", uploadId, ReadAll(stream));
        }

        public ClientResult<long> ContinueUpload(Guid uploadId, long fileOffset, Stream stream)
        {
            return Context.Result<long>(Path, "ContinueUpload", uploadId, fileOffset, ReadAll(stream));
        }

        public File FinishUpload(Guid uploadId, long fileOffset, Stream stream)
        {
            return Added<File>("FinishUpload", uploadId, fileOffset, ReadAll(stream));
        }
    }

    public class ListItem : ClientObject
    {
        public int Id
        {
            get { return Get<int>("Id"); }
        }

        /// <summary>
        /// The loaded fields. The site sends a date as {"Date": value}, so that text stays text.
        /// </summary>
        public Dictionary<string, object> FieldValues
        {
            get { return Get<JObject>("Fields").Properties().ToDictionary(pair => pair.Name, pair => pair.Value is JObject date ? date["Date"].ToObject<DateTime>() : ((JValue)pair.Value).Value); }
        }

        /// <summary>
        /// In this stub, ParentList is rebuilt from the item's own loaded data and throws
        /// PropertyOrFieldNotInitializedException before the item is loaded. The library's
        /// ParentList is an object that can be used without loading the item first.
        /// </summary>
        public List ParentList
        {
            get { return FromData<List>(Context, Get<JObject>("ParentList")); }
        }

        /// <summary>
        /// A field's loaded value; setting one is queued, and saved by Update.
        /// </summary>
        public object this[string fieldName]
        {
            get { return FieldValues[fieldName]; }
            set { Context.Enqueue(Path, null, "SetField", fieldName, value); }
        }

        public void Update()
        {
            Context.Enqueue(Path, null, "Update");
        }
    }

    public class ListItemCollection : ClientObjectCollection<ListItem>
    {
    }
}
