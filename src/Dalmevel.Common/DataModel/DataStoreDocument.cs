using System;
using System.Collections.Generic;
using System.Drawing;

namespace Dalmevel.DataModel.Data
{
    /// <summary>
    /// A document found in a data store.
    /// </summary>
    public class DataStoreDocument
    {
        public string DocumentReference { get; set; }
        public string FileName { get; set; }
        public DateTime Modified { get; set; }
        public Uri Url { get; set; }
        public Uri StreamUrl { get; set; }
        public string DataStoreLocation { get; set; }
        public string DocumentType { get; set; }
        public Dictionary<string, object> DataStoreProperties { get; } = new Dictionary<string, object>();
        public List<MetadataItem> Metadata { get; } = new List<MetadataItem>();
        public Bitmap Icon { get; set; }
    }

    /// <summary>
    /// The documents a search returns.
    /// </summary>
    public class DataStoreDocumentCollection : List<DataStoreDocument>
    {
    }

    /// <summary>
    /// One metadata field and its value.
    /// </summary>
    public class MetadataItem
    {
        public MetadataItem()
        {
        }

        public MetadataItem(string fieldName, object value)
        {
            FieldName = fieldName;
            Value = value;
        }

        public string FieldName { get; set; }
        public object Value { get; set; }
    }

    /// <summary>
    /// What an upload needs: the local file, where it goes and the metadata to set on it.
    /// </summary>
    public class RecordUploadData
    {
        public string DataStoreLocation { get; set; }
        public string TargetLibrary { get; set; }
        public string RemoteSubfolders { get; set; }
        public string RemoteFileName { get; set; }
        public string RecordLink { get; set; }
        public string RecordLinkType { get; set; }
        public string ContentType { get; set; }
        public string LocalFilePath { get; set; }
        public bool AutoFileRename { get; set; }
        public List<MetadataItem> Metadata { get; } = new List<MetadataItem>();
    }

    /// <summary>
    /// A credential handed to a data store accessor.
    /// </summary>
    public class UserCredential
    {
    }
}
