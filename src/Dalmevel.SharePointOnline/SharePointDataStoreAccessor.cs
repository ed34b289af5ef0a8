using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;

using Microsoft.SharePoint.Client;

using Dalmevel.DataModel.Data;
using Dalmevel.DataModel.Enums;
using Dalmevel.Exceptions;
using Dalmevel.Exceptions.ExceptionTypes;
using Dalmevel.FileSystem;
using Dalmevel.Utilities;

namespace Dalmevel.SharePointOnline
{
    /// <summary>
    /// This is the SharePoint Data store accessor. 
    /// </summary>
    public class SharePointDataStoreAccessor : Dalmevel.DataModel.Interfaces.IDataStoreAccessor
    {
        #region Private Constant/Static Fields

        private const int maximumFileNameLength = 128;

        private const string APPID = "YOUR_APP_ID";
        private const string REFRESH_SECRET = "YOUR_REFRESH_SECRET";

        private const string TokenEndPointKey = "TokenEndPoint";

        private const string DalmevelContentTypeName = "Dalmevel";     // Content type to apply to uploaded documents

        private const string ContentTypeId = "ContentTypeId";
        private const string LargeFileThresholdKey = "LargeFileThreshold";

        private static char[] invalidFileNameCharacters = new char[] { '#', '%', '&', '*', ':', '<', '>', '?', '/', '{', '|', '}', '~' };

        private static string regKey = @"SOFTWARE\Pribevel\Dalmevel";

        private const char InvalidCharReplacement = '_';

        private const string WIFIdentifier = "Microsoft.IdentityModel";

        #endregion

        #region Private Properties

        private string AccessToken { get; set; }
        private string RefreshToken { get; set; }

        private string _appId = APPID;
        private int LargeFileThreshold = 1000000;
        private string TokenEndPoint = "https://login.microsoftonline.com/common/oauth2/token";

        private string _refreshSecret = REFRESH_SECRET;
        #endregion

        #region Public Properties

        private string AppId
        {
            get { return _appId; }
            set { _appId = value; }
        }

        public string RefreshSecret
        {
            get { return _refreshSecret; }
            set { _refreshSecret = value; }
        }

        #endregion  

        #region Constructors (and Destructor)

        /// <summary>
        /// Default constructor that is called by the BI. 
        /// Will write the default large file threshold to the registry if not there.
        /// </summary>
        public SharePointDataStoreAccessor()
        {
            // A registry failure is logged as a warning and swallowed, so the accessor still
            // builds with the default 1,000,000-byte threshold.
            ExceptionHandler.Execute(() => { 
                LargeFileThreshold = CommonFunctions.ReadHKLMRegistryValueOrWriteIfNotThere(regKey, LargeFileThresholdKey, LargeFileThreshold);
                TokenEndPoint = CommonFunctions.ReadHKLMRegistryValueOrWriteIfNotThere(regKey, TokenEndPointKey, TokenEndPoint);
            }, null,
            exception => { 
                Logger.Log(LogLevels.Warning, exception);
                return true;
            });
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Determines if the datastore location should be considered valid.
        /// </summary>
        /// <param name="dataStoreLocation">The data store location, e.g. http://SomeSharePointSite/.</param>
        /// <returns>True if the datastore location is valid</returns>
        public bool IsDataStoreLocationValid(string dataStoreLocation)
        {
            Logger.LogMethodStart();

            if (String.IsNullOrEmpty(dataStoreLocation))
            {
                throw new ArgumentNullException("dataStoreLocation");
            }

            bool isLocationValid = false;

            ExceptionHandler.Execute(
                () =>
                {
                    if (!Uri.IsWellFormedUriString(dataStoreLocation, UriKind.Absolute))
                    {
                        isLocationValid = false;
                        return;
                    }

                    isLocationValid = true;
                },
                (exception, exceptionContext) => 
                    { 
                        exceptionContext.AddToAdminMessage("Datastore locataion not valid", "", "");
                        exceptionContext.AddToUserMessage("Datastore locataion not valid", "", "");
                    });

            return isLocationValid;
        }

        /// <summary>
        /// Determines if the specified datastore location requires a UserCredential to access it.
        /// </summary>
        /// <param name="dataStoreLocation">The datastore to check.</param>
        /// <returns>True if the datastore requires a UserCredential.</returns>
        public bool RequiresCredentials(string dataStoreLocation)
        {
            Logger.LogMethodStart();
            return false;
        }

        public void SetCredentials(UserCredential userCredential, string dataStoreLocation)
        {
            SetCredentials(userCredential, dataStoreLocation, "", "", "", "");
        }

        /// <summary>
        /// Passes the credentials to the DataStore Accessor implementation.
        /// </summary>
        /// <param name="userCredential">Credentials for connection</param>
        /// <param name="dataStoreLocation">The datastore to pass them to.</param>
        /// <param name="accessToken">The accessToken used for OAUTH connections.</param>
        /// <param name="refreshToken">The refreshToken used for OAUTH connections.</param>
        /// <param name="appid">The SharePoint OAUTH AppId for the App</param>
        /// <param name="refreshSecret">The SharePoint OAUTH AppSecret for the App</param>
        public void SetCredentials(UserCredential userCredential, string dataStoreLocation, 
                                   string accessToken, string refreshToken, string appid, string refreshSecret)
        {
            Logger.LogMethodStart();

            AccessToken = accessToken;
            RefreshToken = refreshToken;

            // An empty app id or secret falls back to the built-in constants, so those defaults
            // are always used for refresh unless real values are passed in.
            AppId = String.IsNullOrEmpty(appid) ? APPID : appid;

            RefreshSecret = String.IsNullOrEmpty(refreshSecret) ? REFRESH_SECRET : refreshSecret;
        }

        /// <summary>
        /// Returns the current access and refresh tokens.
        /// </summary>
        /// <returns>A dictionary holding the AccessToken and RefreshToken.</returns>
        public Dictionary<string, string> GetCredentials()
        {
            return new Dictionary<string, string>()
                {
                    { "AccessToken", AccessToken },
                    { "RefreshToken", RefreshToken }
                };
        }

        /// <summary>
        /// Uploads a document and then returns the location reference of where the document has been
        /// uploaded to.
        /// </summary>
        /// <param name="fileStream">The document to upload.</param>
        /// <param name="dataStoreLocation">The datastore to archive the document to.</param>
        /// <param name="relativePath">The location to archive the file to, including the file's name.</param>
        /// <param name="metadata">Dictionary Metadata to store with the document.</param>
        /// <returns>The location/reference of the file that has been uploaded.</returns>
        public string Archive(Stream fileStream, string dataStoreLocation, string relativePath, IDictionary<string, object> metadata)
        {
            Logger.LogMethodStart();

            if (fileStream == null)
            {
                throw new ArgumentNullException("fileStream");
            }

            if (!fileStream.CanRead)
            {
                throw new ArgumentException("The stream has to be readable", "fileStream");
            }

            if (string.IsNullOrEmpty(dataStoreLocation))
            {
                throw new ArgumentNullException("dataStoreLocation");
            }

            if (string.IsNullOrEmpty(relativePath))
            {
                throw new ArgumentNullException("relativePath");
            }

            if (metadata == null)
            {
                throw new ArgumentNullException("metadata");
            }

            string remoteLibrary;
            string remoteSubfolders;
            string remoteFile;

            // remote file path can take following forms:
            // subfolder1/subfolder2/file.doc
            // file.doc
            // c:\subfolder1\subfolder2\file.doc
            UrlBuilder.SplitRelativePath(relativePath, out remoteLibrary, out remoteSubfolders, out remoteFile);

            // Inflate the metadata I need to upload        
            RecordUploadData recordUploadData = new RecordUploadData()
                {
                    DataStoreLocation = dataStoreLocation,
                    TargetLibrary = remoteLibrary,
                    RemoteSubfolders = remoteSubfolders,
                    RemoteFileName = remoteFile,
                    RecordLink = metadata.ContainsKey("DalmevelRecordLink") ? (metadata["DalmevelRecordLink"] as string) ?? string.Empty : string.Empty,
                    RecordLinkType = metadata.ContainsKey("DalmevelRecordLinkType") ? (metadata["DalmevelRecordLinkType"] as string) ?? string.Empty : string.Empty,
                    ContentType = metadata.ContainsKey("DocumentType") ? (metadata["DocumentType"] as string) ?? string.Empty : string.Empty
                };

            // Copy the rest into metadata collection
            var excludedMetadataKeys = new[] { "DalmevelRecordLink", "DalmevelRecordLinkType", "DocumentType", "ArchivedBy" };
            // The record link, link type and document type go to dedicated fields and ArchivedBy
            // is dropped; all other keys are written as list item fields of the same name.
            foreach (KeyValuePair<string, object> meta in metadata)
            {
                if (excludedMetadataKeys.Contains(meta.Key))
                    continue;

                recordUploadData.Metadata.Add(new MetadataItem() { FieldName = meta.Key, Value = meta.Value });
            }

            string remoteFilePath = string.Empty;

            // The stream is copied to a temp file that lives only for this using block, so the
            // rename and the upload must both finish inside it.
            using (TemporaryFileManager temporaryFileManager = new TemporaryFileManager())
            {
                temporaryFileManager.Initialize(new FileNaming().GetRandomTempPath());

                recordUploadData.LocalFilePath = temporaryFileManager.AddFile(fileStream, remoteFile);

                // The rename must run before the upload, because it chooses the final
                // RemoteFileName and may change RemoteSubfolders.
                AutoRename(recordUploadData);

                remoteFilePath = Upload(recordUploadData);
            }

            return remoteFilePath;
        }

        /// <summary>
        /// Searches the datastore at the specified location with the specified query.
        /// </summary>
        /// <param name="dataStoreLocation">The datastore to search.</param>
        /// <param name="dataStoreQuery">The query with which to carry out the search.</param>
        /// <returns>Returns a list of the documents found.</returns>
        public IList<DataStoreDocument> Search(string dataStoreLocation, DataStoreQuery dataStoreQuery)
        {
            DataStoreDocumentCollection dataStoreDocuments = new DataStoreDocumentCollection();

            // Convert the query to CAML so we can search using it
            var caml = DataStoreQueryToCamlConverter.ConvertDataStoreQueryToCaml(dataStoreQuery);

            using (var clientContext = new AuthenticatedSPOnlineContext(new Uri(dataStoreLocation), AccessToken))
            {
                // If the target document library isn't specified search all the document libraries on the target site
                if (String.IsNullOrEmpty(dataStoreQuery.TargetLibrary))
                {
                    Logger.Log(LogLevels.Info, "No target document library specified for search. Searching all document libraries on the site.");
                    var allDocumentLibrariesInWeb = clientContext.Web.Lists;
                    clientContext.Load(allDocumentLibrariesInWeb, lists => lists.Where(list => list.BaseType == BaseType.DocumentLibrary));

                    // This pattern is used throughout the class: the first failure of any kind is
                    // taken as a possibly expired token, the token is refreshed, and the same
                    // query is run once more. A second failure is not caught.
                    bool needsUpdate = false;
                    try
                    {
                        clientContext.ExecuteQuery();
                    }
                    catch (Exception exception)
                    {
                        Logger.Log(LogLevels.Warning, exception);

                        // Refresh our Access Token as it has possibly expired
                        UpdateTokenFromRefreshToken();

                        // The refreshed token must be copied onto the open context, because the
                        // context keeps the token it was built with.
                        clientContext.AccessToken = this.AccessToken;

                        needsUpdate = true;
                    }

                    if (needsUpdate)
                    {
                        clientContext.ExecuteQuery();
                    }

                    // Iterate the collection of document libraries, searching for ones that are
                    // Dalmevel enabled
                    ContentTypeCollection documentLibraryContentTypes = null;
                    // All the libraries' content-type filters are queued and sent in one
                    // ExecuteQuery and not one per library; that batch has no token retry.
                    foreach (List documentLibrary in allDocumentLibrariesInWeb)
                    {
                        // Check to see whether the document library is Dalmevel enabled
                        documentLibraryContentTypes = documentLibrary.ContentTypes; // Get the content types available

                        // Load the document library
                        clientContext.Load(documentLibrary);

                        // Restrict the properties we bring back to just the content type
                        clientContext.Load(
                            documentLibraryContentTypes,
                            ctypes => ctypes.Where(ct => ct.Name == DalmevelContentTypeName));
                    }

                    clientContext.ExecuteQuery();

                    List<ListItem> resultItems = new List<ListItem>();

                    // Iterate the collection of document libraries, searching for ones that are
                    // Dalmevel enabled
                    foreach (List documentLibrary in allDocumentLibrariesInWeb)
                    {
                        // Check to see whether the document library is Dalmevel enabled
                        if (documentLibrary.ContentTypes.Count == 1)
                        {
                            Logger.Log(LogLevels.Info, string.Format("Document library: {0}, has the Dalmevel content type enabled. Searching...", documentLibrary.Title));

                            // Found a Dalmevel enabled document library, let's search it.
                            dataStoreQuery.TargetLibrary = documentLibrary.Title;

                            var queryResults = clientContext.SearchDocumentLibrary(dataStoreQuery.TargetLibrary, dataStoreQuery.TargetSubfolder, caml, dataStoreQuery.ResultsToFetch);

                            // If we have some results pack them into the master results collection
                            if (queryResults.Count() > 0)
                            {
                                resultItems.AddRange(queryResults);
                            }
                        }
                    }

                    // Now massage the results into what BI is expecting
                    // Flatten the results
                    var dataStoreDocumentCollection = ListItemListToDataStoreDocumentCollection(resultItems);

                    // Sort them by date modified descending so we return the most recently modified first
                    var orderedDataStoreDocumentCollection = dataStoreDocumentCollection.OrderByDescending(dsd => dsd.Modified);

                    // Only copy in the requested number of results
                    for (int i = 0; i < orderedDataStoreDocumentCollection.Count() && (i < dataStoreQuery.ResultsToFetch || dataStoreQuery.ResultsToFetch == 0); i++)
                    {
                        dataStoreDocuments.Add(orderedDataStoreDocumentCollection.ElementAt(i));
                    }
                }
                else  // Search just the target document library
                {
                    // The single-library branch returns results in the order the search gives them
                    // and does not sort by date.
                    Logger.Log(LogLevels.Info, "Searching target document library: {0}.", dataStoreQuery.TargetLibrary);
                    IEnumerable<ListItem> enumerable = null;
                    bool needsUpdate = false;
                    try
                    {
                        enumerable = clientContext.SearchDocumentLibrary(
                            dataStoreQuery.TargetLibrary, dataStoreQuery.TargetSubfolder, caml, dataStoreQuery.ResultsToFetch);
                    }
                    catch (Exception exception)
                    {
                        Logger.Log(LogLevels.Warning, "Failed to search target library. Refreshing Token.", exception);
                        UpdateTokenFromRefreshToken();
                        clientContext.AccessToken = this.AccessToken;
                        needsUpdate = true;
                    }

                    if (needsUpdate)
                    {
                        enumerable = clientContext.SearchDocumentLibrary(
                            dataStoreQuery.TargetLibrary, dataStoreQuery.TargetSubfolder, caml, dataStoreQuery.ResultsToFetch);
                    }

                    // Flatten the results into a collection the BI can understand.
                    dataStoreDocuments = ListItemListToDataStoreDocumentCollection(enumerable);
                }
            }

            return dataStoreDocuments;
        }

        /// <summary>
        /// Removes the specified document from the datastore - by removal, the intention is that 
        /// the document be deleted permanently.
        /// </summary>
        /// <param name="dataStoreLocation">The location of the datastore to remove the file from.</param>
        /// <param name="documentReference">The document to remove.</param>
        public void Delete(string dataStoreLocation, string documentReference)
        {
            Logger.LogMethodStart();

            if (string.IsNullOrEmpty(documentReference))
            {
                throw new ArgumentNullException("documentReference");
            }

            ExceptionHandler.Execute<SharePointExceptionContextProvider>(
                () =>
                    {
                        try
                        {
                            Logger.OperationStart("SharePoint delete");

                            using (var authenticatedClientContext = new AuthenticatedSPOnlineContext(
                                new Uri(dataStoreLocation), AccessToken))
                            {
                            // Read Web and Document
                            authenticatedClientContext.Load(authenticatedClientContext.Web);

                                var document = GetDocument(dataStoreLocation, documentReference, authenticatedClientContext);

                                document.DeleteObject();
                                authenticatedClientContext.ExecuteQuery();
                            }
                        }
                        finally
                        {
                            Logger.OperationEnd("SharePoint delete");
                        }
                    },
                (exception, exceptionContext) =>
                    {
                        exceptionContext.AddToUserMessage("Delete failed.", "", "");
                    },
                (exception) =>
                {
                    // Both branches return false, so every delete failure goes on to the handler's
                    // default processing.
                    if (exception is FileNotFoundException)
                    {
                        if (exception.Message.Contains(WIFIdentifier))
                        {
                            Logger.Log(LogLevels.Info, "File not found!");
                            return false;
                        }
                    }

                    return false;
                });
        }

        private Microsoft.SharePoint.Client.File GetDocument(string dataStoreLocation, string documentReference,
                                                             AuthenticatedSPOnlineContext authenticatedClientContext)
        {
            bool needsUpdate = false;
            try
            {
                // The caller must have queued a Load of the Web, since ServerRelativeUrl is read
                // right after this query runs.
                authenticatedClientContext.ExecuteQuery();
            }
            catch (Exception exception)
            {
                Logger.Log(LogLevels.Warning, exception);

                // Refresh our Access Token as it has possibly expired
                UpdateTokenFromRefreshToken();

                authenticatedClientContext.AccessToken = this.AccessToken;

                needsUpdate = true;
            }

            if (needsUpdate)
            {
                authenticatedClientContext.ExecuteQuery();
            }
            
            var webRelativeUrl = authenticatedClientContext.Web.ServerRelativeUrl;
            string documentRelativeUrl = String.Empty;

            if (webRelativeUrl == "/")
            {
                int startIndex = 8;

                if(!documentReference.Contains("https"))
                {
                    startIndex = 7;
                }

                documentRelativeUrl = documentReference.Substring(documentReference.IndexOf("/", startIndex));                
            }
            else
            {
                // Below a root web, the path starts where the web's server-relative URL first
                // appears in the reference.
                documentRelativeUrl = documentReference.Substring(documentReference.IndexOf(webRelativeUrl));
            }

            Logger.Log(LogLevels.Info, "Found document from SharePoint, webRelativeUrl: {0}, docRelativeUrl: {1}, documentReference: {2}, dataStoreLocation: {3}", webRelativeUrl, documentRelativeUrl, documentReference, dataStoreLocation);

            Microsoft.SharePoint.Client.File file = authenticatedClientContext.Web.GetFileByServerRelativeUrl(documentRelativeUrl);

            return file;
        }

        /// <summary>
        /// Downloads the specified file from the datastore, downloading it into a stream.
        /// </summary>
        /// <param name="dataStoreLocation">The datastore to download the file from.</param>
        /// <param name="documentReference">The document to download.</param>
        /// <returns>The Stream containing the file that has been downloaded.</returns>
        public Stream Download(string dataStoreLocation, string documentReference)
        {
            Logger.LogMethodStart();

            if (string.IsNullOrEmpty(dataStoreLocation))
            {
                throw new ArgumentNullException("dataStoreLocation");
            }

            if (string.IsNullOrEmpty(documentReference))
            {
                throw new ArgumentNullException("documentReference");
            }

            Stream documentStream = null;

            Microsoft.SharePoint.Client.File document = null;

            Logger.OperationStart("SharePoint download.");
            
            ExceptionHandler.Execute<SharePointExceptionContextProvider>(
                () =>
                {
                    Logger.Log(LogLevels.Info, "Downloading \"{0}\" into a stream", documentReference);

                    using (var authenticatedClientContext = new AuthenticatedSPOnlineContext(new Uri(dataStoreLocation), AccessToken))
                    {
                        // Read Web and Document
                        authenticatedClientContext.Load(authenticatedClientContext.Web);

                        bool needsUpdate = false;
                        try
                        {
                            document = GetDocument(dataStoreLocation, documentReference, authenticatedClientContext);
                        }
                        catch (Exception exception)
                        {
                            Logger.Log(LogLevels.Warning, exception);

                            // Refresh our Access Token as it has possibly expired
                            UpdateTokenFromRefreshToken();

                            authenticatedClientContext.AccessToken = this.AccessToken;

                            needsUpdate = true;
                        }

                        if (needsUpdate)
                        {
                            document = GetDocument(dataStoreLocation, documentReference, authenticatedClientContext);
                        }

                        ClientResult<System.IO.Stream> stream = document.OpenBinaryStream();

                        // Reading operation needs explicitly Load operation
                        authenticatedClientContext.Load(document);

                        authenticatedClientContext.ExecuteQuery();

                        documentStream = new System.IO.MemoryStream();

                        // OpenBinaryStream and the file load share one ExecuteQuery, so the
                        // content is only there after that call. It is copied into memory and
                        // rewound so callers can read it after the context is disposed.
                        if (stream != null)
                        {
                            stream.Value.Seek(0, System.IO.SeekOrigin.Begin);
                            stream.Value.CopyTo(documentStream);
                            stream.Value.Close();
                            stream = null;
                            documentStream.Seek(0, System.IO.SeekOrigin.Begin);
                        }
                    }
                },
                (exception, exceptionContext) =>
                {
                    exceptionContext.AddToUserMessage("Download Failed", "", "");
                },
                (exception) =>
                {
                    if (exception is FileNotFoundException)
                    {
                        if (exception.Message.Contains(WIFIdentifier))
                        {
                            // WIF Exception could indicate that we need to throw a 
                            // MissingDependencies exception
                            Logger.Log(LogLevels.Info, "WIF dependency missing, throwing our own exception");
                            return true;
                        }
                    }

                    return false;
                });

            Logger.OperationEnd("SharePoint download.");

            return documentStream;
        }

        /// <summary>
        /// Checks the viability of the specified connection.
        /// </summary>
        /// <param name="dataStoreLocation">The data store location to check.</param>
        /// <returns>Whether or not the connection is viable.</returns>
        public bool TestConnection(string dataStoreLocation)
        {
            Logger.LogMethodStart();

            if (string.IsNullOrEmpty(dataStoreLocation))
            {
                throw new ArgumentNullException("dataStoreLocation");
            }

            bool result = false;

            ExceptionHandler.Execute(
                () =>
                {
                    using (var authenticatedClientContext = new AuthenticatedSPOnlineContext(new Uri(dataStoreLocation), AccessToken))
                    {
                        // Try getting a reference to the web.
                        authenticatedClientContext.Load(authenticatedClientContext.Web);

                        bool needsUpdate = false;
                        try
                        {
                            authenticatedClientContext.ExecuteQuery();
                        }
                        catch (Exception exception)
                        {
                            Logger.Log(LogLevels.Warning, exception);

                            // Refresh our Access Token as it has possibly expired
                            UpdateTokenFromRefreshToken();

                            authenticatedClientContext.AccessToken = this.AccessToken;

                            needsUpdate = true;
                        }

                        if (needsUpdate)
                        {
                            authenticatedClientContext.ExecuteQuery();
                        }

                        result = true;
                    }
                },
                (exception, exceptionContext) =>
                {
                    result = false;
                    exceptionContext.AddToAdminMessage("Failed to connect to SharePoint Online", "", "");
                    exceptionContext.AddToUserMessage("Failed to connect to SharePoint Online", "", "");
                });

            return result;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Uploads the specified file to the remote target location.
        /// </summary>
        private string Upload(RecordUploadData recordUploadData)
        {
            Logger.LogMethodStart();

            if (recordUploadData == null)
            {
                throw new ArgumentNullException("recordUploadData");
            }

            if (!System.IO.File.Exists(recordUploadData.LocalFilePath)) 
            {
                DataAccessException dataAccessException = new DataAccessException();
                dataAccessException.Context.AddToUserMessage("", string.Format("", recordUploadData.LocalFilePath), "");
                throw dataAccessException;
            }

            if (string.IsNullOrEmpty(recordUploadData.DataStoreLocation))
            {
                throw new ArgumentException("The DataStoreLocation is null or empty", "recordUploadData");
            }

            if (string.IsNullOrEmpty(recordUploadData.TargetLibrary))
            {
                throw new ArgumentException("The TargetLibrary is null or empty", "recordUploadData");
            }

            string uri = string.Empty;

            // Exception handler here, to wrap exceptions thrown and allow logging of exceptions as they bubble up the call stack.
            ExceptionHandler.Execute<SharePointExceptionContextProvider>(
                () =>
                    {
                        Logger.OperationStart("SharePoint upload");

                        try
                        {
                            // An empty document type falls back to the Dalmevel content type.
                            string contentTypeName = string.IsNullOrEmpty(recordUploadData.ContentType) ? SharePointDataStoreAccessor.DalmevelContentTypeName : recordUploadData.ContentType;

                            // Initialize SharePoint Online connection
                            using (var clientContext = new AuthenticatedSPOnlineContext(new Uri(recordUploadData.DataStoreLocation), AccessToken))
                            {
                                // Get the id of the content type we need to set for record uploads
                                ContentType contentType = clientContext.GetContentType(recordUploadData.TargetLibrary, contentTypeName);

                                // Need to set the ID to be a string for the assignment we're about to do.
                                string contentTypeId = contentType.Id.ToString();

                                // Get a reference to the list you are uploading the record to
                                List list = clientContext.GetList(recordUploadData.TargetLibrary);

                                // Initialises folder heirarchy if needed.
                                bool needsUpdate = false;
                                try
                                {
                                    // Create sub folders
                                    CreateSubFolders(recordUploadData.RemoteSubfolders, list, clientContext);
                                }
                                catch (Exception exception)
                                {
                                    Logger.Log(LogLevels.Warning, exception);

                                    // Refresh our Access Token as it has possibly expired
                                    UpdateTokenFromRefreshToken();

                                    clientContext.AccessToken = this.AccessToken;

                                    needsUpdate = true;
                                }

                                if (needsUpdate)
                                {
                                    // Create sub folders
                                    CreateSubFolders(recordUploadData.RemoteSubfolders, list, clientContext);
                                }

                                System.IO.FileInfo record = new System.IO.FileInfo(recordUploadData.LocalFilePath);
                                // Only files between the registry threshold and 104857600 bytes
                                // (100 MB) take the chunked path; files of 100 MB or more, and
                                // every file when the threshold is zero or less, go through the
                                // single-request path, where a 400 response is reported as a
                                // size-limit error.
                                if (LargeFileThreshold > 0 && record.Length > LargeFileThreshold && record.Length < 104857600)
                                {
                                    Logger.Log(LogLevels.Info, "Uploading large file");

                                    uri = CreateLargeFile(recordUploadData, contentTypeId, clientContext, list);
                                }
                                else
                                {
                                    // Get information about the source file and prepare what we need to do the upload
                                    Logger.Log(LogLevels.Info, "Preparing the information needed for the upload.");
                                    var fileCreationInformation = GetFileCreationInformation(recordUploadData);

                                    // Create file / set the values that need to be set
                                    CreateFile(recordUploadData, contentTypeId, list, fileCreationInformation, clientContext);

                                    uri = fileCreationInformation.Url;
                                }
                            }
                        }
                        finally
                        {
                            Logger.OperationEnd("SharePoint upload");
                        }
                    },
                (exception, exceptionContext) =>
                    {
                        exceptionContext.AddToUserMessage("Upload failed.", "", "");
                    },
                (exception) =>
                {
                    if (exception is FileNotFoundException)
                    {
                        if (exception.Message.Contains(WIFIdentifier))
                        {
                            // WIF Exception could indicate that we need to throw a 
                            // MissingDependencies exception
                            Logger.Log(LogLevels.Info, "WIF dependency missing, throwing our own exception");
                        }
                    }

                    return false;
                });
            return uri;
        }

        /// <summary>
        /// Convert a list of ListItem objects to a collection of DataStoreDocument objects.
        /// </summary>
        private DataStoreDocumentCollection ListItemListToDataStoreDocumentCollection(IEnumerable<ListItem> listItemCollection)
        {
            Logger.LogMethodStart();

            DataStoreDocumentCollection dataStoreDocumentCollection = new DataStoreDocumentCollection();

            foreach (ListItem item in listItemCollection)
            {
                Logger.OperationStart("Getting document metadata");

                // Construct an absolute Uri for the list item
                var webUri = new Uri(item.Context.Url);
                var docUri = new Uri(UrlBuilder.Combine(webUri.GetLeftPart(UriPartial.Authority), item["FileRef"].ToString()));

                // Convert the modified date and time to local time
                DateTime modified = (DateTime)item["Modified"];
                // The Modified value is taken to be UTC and changed to this machine's local time
                // zone.
                DateTime modifiedUTC = DateTime.SpecifyKind(modified, DateTimeKind.Utc);
                DateTime modifiedLocal = TimeZone.CurrentTimeZone.ToLocalTime(modifiedUTC);

                // Inflate a DataStoreDocument object for the record being viewed in the collection
                DataStoreDocument dataStoreDocument = new DataStoreDocument()
                    {
                        DocumentReference = docUri.ToString(),
                        FileName = item["FileLeafRef"].ToString(),
                        Modified = modifiedLocal,
                        Url = docUri,
                        StreamUrl = docUri, // SharePoint Online doesn't have a stream URL
                        DataStoreLocation = item.Context.Url, // base site collection URL
                        DocumentType = SharePointDataStoreAccessor.DalmevelContentTypeName  // DocumentType (Content Type) inflated during search
                    };

                GetPropertiesForItem(item, dataStoreDocument);

                // adding list ID here ... not sure whether we'll want this in the future but this prevents us
                // changing the entire workflow.
                dataStoreDocument.DataStoreProperties.Add(SharePointItemPropertyNames.ListId, item.ParentList.Id);

                GetMetadataForItem(item, dataStoreDocument);

                Logger.OperationEnd("Getting document metadata");

                dataStoreDocument.Icon = SharePointIconCache.Current.GetIconForFile(item.Context.Url, dataStoreDocument.Url.ToString(), AccessToken);

                // Add the now hydrated document to the collection
                dataStoreDocumentCollection.Add(dataStoreDocument);
            }

            return dataStoreDocumentCollection;
        }

        /// <summary>
        /// Extracts data stored in properties (such as listId) and stores them in the DataStoreDocument object.
        /// </summary>
        private static void GetPropertiesForItem(ListItem item, DataStoreDocument dataStoreDocument)
        {
            dataStoreDocument.DataStoreProperties.Add(SharePointItemPropertyNames.Id, item.Id);
        }

        /// <summary>
        /// Extracts the meta data associated with an item that has been returned as part of a
        /// SharePoint search.
        /// </summary>
        private static void GetMetadataForItem(ListItem item, DataStoreDocument dataStoreDocument)
        {
            foreach (var metaData in item.FieldValues)
            {
                dataStoreDocument.Metadata.Add(new MetadataItem(metaData.Key , metaData.Value));
            }
        }

        /// <summary>
        /// Gets the file creation information, file creation information is used in the upload, and
        /// needs to be filled in as part of the upload part of a method.
        /// </summary>
        private static FileCreationInformation GetFileCreationInformation(RecordUploadData recordUploadData)
        {
            FileCreationInformation fileCreationInformation = new FileCreationInformation();

            // Read the file to upload.
            ExceptionHandler.Execute<SharePointExceptionContextProvider>(
                () =>
                    {
                        fileCreationInformation.Content = System.IO.File.ReadAllBytes(recordUploadData.LocalFilePath); 
                    },
                (exception, exceptionContext) =>
                    {
                    });

            // Get the name of the file whose path has been provided.
            ExceptionHandler.Execute<SharePointExceptionContextProvider>(
                () =>
                    {
                        string localFileName = Path.GetFileName(recordUploadData.LocalFilePath);
                        string remoteFileName = localFileName;

                        if (String.IsNullOrEmpty(recordUploadData.RemoteFileName))
                        {
                            remoteFileName = Path.GetFileName(recordUploadData.LocalFilePath);
                        }
                        else
                        {
                            remoteFileName = recordUploadData.RemoteFileName;
                        }

                        // Overwrite false means a clash with an existing name surfaces as the
                        // already-exists server error and does not replace the file.
                        fileCreationInformation.Overwrite = false; // false, record names are unique.
                        fileCreationInformation.Url = String.IsNullOrEmpty(recordUploadData.RemoteSubfolders) ? UrlBuilder.Combine(recordUploadData.DataStoreLocation, recordUploadData.TargetLibrary, remoteFileName) : UrlBuilder.Combine(recordUploadData.DataStoreLocation, recordUploadData.TargetLibrary, recordUploadData.RemoteSubfolders, remoteFileName);
                    },
                (exception, exceptionContext) =>
                    {
                    });

            return fileCreationInformation;
        }

        /// <summary>
        /// This function creates all the specified sub folders and returns a reference to the last folder (the most nested) in the collection.
        /// </summary>
        /// <param name="subFolders">The sub folders to create, note that the trailing / of the list of sub folders should be omitted.</param>
        /// <param name="list">The list the sub folders should be created in.</param>
        /// <param name="clientContext">The context in which the sub folders should be created.</param>
        /// <returns>The reference to the last sub folder to be created in the collection (in the order specified in subFolders, i.e. / = [0] / = [1] / = [2] etc.).</returns>
        private Folder CreateSubFolders(string subFolders, List list, AuthenticatedSPOnlineContext clientContext)
        {
            if (list == null)
            {
                throw new ArgumentNullException("list");
            }

            if (String.IsNullOrEmpty(subFolders))
            {
                // This implies that we should just be returning the root folder.
                return list.RootFolder;
            }

            if (clientContext == null)
            {
                throw new ArgumentNullException("clientContext");
            }

            //we might have an extra / on the front or back, which we don't need and causes a mess
            string trimmedSubFolders = subFolders.Trim(new char[] { '/' });

            string[] subFolderCollection = trimmedSubFolders.Split('/');

            Folder subFolder = list.RootFolder;

            // Iterate through the sub folders given to us in the arguments
            foreach (string s in subFolderCollection)
            {
                Logger.Log(LogLevels.Info, "Creating new folder as it doesn't exist yet", s);

                subFolder = subFolder.Folders.Add(s);
            }

            // All the folders are queued and only the innermost one is updated; one ExecuteQuery
            // then creates the whole chain.
            subFolder.Update(); // Once all folders are created, save them down.

            // Use execute query to retrieve the part we've just created - i.e. to make sure its valid.
            bool needsUpdate = false;
            try
            {
                clientContext.ExecuteQuery();
            }
            catch (Exception exception)
            {
                Logger.Log(LogLevels.Warning, exception);

                // Refresh our Access Token as it has possibly expired
                UpdateTokenFromRefreshToken();

                clientContext.AccessToken = this.AccessToken;

                needsUpdate = true;
            }

            if (needsUpdate)
            {
                clientContext.ExecuteQuery();
            }

            // Finally, the last folder we created should be returned to the calling function, enables calling function to access sub folder
            return subFolder;
        }

        /// <summary>
        /// This function encapsulates the action of creating a file, and setting it's meta data.
        /// </summary>
        private void CreateFile(RecordUploadData recordUploadData, string contentTypeId, List list, FileCreationInformation fileCreationInformation, AuthenticatedSPOnlineContext clientContext)
        {
            ExceptionHandler.Execute<SharePointExceptionContextProvider>(
                () =>
                    {
                        // Create file.
                        Microsoft.SharePoint.Client.File file = list.RootFolder.Files.Add(fileCreationInformation);

                        Logger.Log(LogLevels.Info, "Specifying that the file should be uploaded with a content type of Dalmevel, and setting DalmevelRecordLink and DalmevelRecordLinkType.");
                        file.ListItemAllFields[ContentTypeId] = contentTypeId;
                        file.ListItemAllFields["DalmevelRecordLink"] = recordUploadData.RecordLink;
                        file.ListItemAllFields["DalmevelRecordLinkType"] = recordUploadData.RecordLinkType;

                        if (String.IsNullOrEmpty(recordUploadData.RemoteFileName))
                        {
                            file.ListItemAllFields["Title"] = Path.GetFileNameWithoutExtension(recordUploadData.LocalFilePath);
                        }
                        else
                        {
                            file.ListItemAllFields["Title"] = Path.GetFileNameWithoutExtension(recordUploadData.RemoteFileName);
                        }

                        Logger.Log(LogLevels.Info, "Setting file-specific meta data that should be uploaded.");
                        // Set meta data fields
                        foreach (MetadataItem metaDataObject in recordUploadData.Metadata)
                        {
                            file.ListItemAllFields[metaDataObject.FieldName] = metaDataObject.Value;
                        }

                        file.ListItemAllFields.Update();

                        Logger.Log(LogLevels.Info, "Carrying out the upload.");

                        // Execute query to upload the file, retry if we need to refresh a potentially expired token
                        bool needsUpdate = false;
                        try
                        {
                            clientContext.ExecuteQuery(); // Upload the file
                        }
                        catch (Exception exception)
                        {
                            Logger.Log(LogLevels.Warning, exception);

                            // Refresh our Access Token as it has possibly expired
                            UpdateTokenFromRefreshToken();

                            clientContext.AccessToken = this.AccessToken;

                            needsUpdate = true;
                        }
                        if (needsUpdate)
                        {
                            clientContext.ExecuteQuery();
                        }
                    },
                (exception, exceptionContext) =>
                    {
                    },
                (exception) =>
                {
                    ExceptionHandler.Execute(() =>
                    {
                        Logger.Log(LogLevels.Error, "Error uploading small file to SharePoint: {0}", exception);
                    }, null,
                        (ex) =>
                        {
                            Logger.Log(LogLevels.Error,
                                "Error writing Sharepoint upload error to log: {0}", ex);
                            return true;
                        });

                    ServerException serverException = exception as ServerException;

                    if (serverException != null)
                    {
                        Action output = () => Logger.Log(LogLevels.Error, "Error Code: {0}, Error Details: {1}, Error Value: {2}, Error Type Name: {3}, Stack Trace: {4}", serverException.ServerErrorCode, serverException.ServerErrorDetails, serverException.ServerErrorValue, serverException.ServerErrorTypeName, serverException.ServerStackTrace);

                        ExceptionHandler.Execute(output, null,
                        (ex) =>
                        {
                            Logger.Log(LogLevels.Error,
                                "Error writing Sharepoint upload serverException to log: {0}", ex);
                            return true;
                        });

                        // This server error code is turned into
                        // DataStoreFileAlreadyExistsException so callers can tell a name clash
                        // from other upload failures. Overwrite is false on this path, so an
                        // existing file of the same name raises this error.
                        if (serverException.ServerErrorCode == SharePointErrorCodeConstants.ServerExceptionFileAlreadyExists)
                        {
                            // File already Exists:
                            // https://msdn.microsoft.com/en-us/library/dn179358.aspx
                            throw new DataStoreFileAlreadyExistsException(String.Format("File already exists exception was throw from the Client Object Model: {0}", fileCreationInformation.Url));
                        }
                    }
                    else if (exception is System.Net.WebException)
                    {
                        // A 400 from the single-request upload is reported as a size-limit error;
                        // the status is found only by looking for "400" in the exception message.
                        if (exception.Message.Contains(SharePointErrorCodeConstants.WebExceptionBadRequest))
                        {
                            throw new DataStoreFileSizeLimitExceededException("WebException Bad Request was throw from the Client Object Model, it may be due to exceeding the file size limit for uploads.");
                        }
                    }

                    return false;
                }
                );
        }

        /// <summary>
        /// Uploads the file to SharePoint using the method that supports large file sizes up to 2GB.
        /// </summary>
        /// <param name="recordUploadData"></param>
        /// <param name="contentTypeId"></param>
        /// <param name="clientContext"></param>
        /// <param name="list"></param>
        /// <returns></returns>
        private string CreateLargeFile(RecordUploadData recordUploadData, string contentTypeId, AuthenticatedSPOnlineContext clientContext, List list)
        {
            Logger.LogMethodStart();
            string uri = string.Empty;

            ExceptionHandler.Execute<SharePointExceptionContextProvider>(
                () =>
                {
                    bool needsUpdate = false;
                    // Any queued request is flushed first so its failure is not blamed on the
                    // chunked upload.
                    if (clientContext.HasPendingRequest) // Should normally be empty but I've naively added this
                    {
                        try
                        {
                            clientContext.ExecuteQuery();
                        }
                        catch (Exception exception)
                        {
                            Logger.Log(LogLevels.Warning, exception);

                            // Refresh our Access Token as it has possibly expired
                            UpdateTokenFromRefreshToken();

                            clientContext.AccessToken = this.AccessToken;

                            needsUpdate = true;
                        }
                        if (needsUpdate)
                        {
                            clientContext.ExecuteQuery();
                        }
                    }

                    string remoteFileName = string.Empty;

                    if (String.IsNullOrEmpty(recordUploadData.RemoteFileName))
                    {
                        remoteFileName = Path.GetFileName(recordUploadData.LocalFilePath);
                    }
                    else
                    {
                        remoteFileName = recordUploadData.RemoteFileName;
                    }

                    // Construct the web relative path of the file
                    string webRelativeFileUrl = String.IsNullOrEmpty(recordUploadData.RemoteSubfolders) ? UrlBuilder.Combine(recordUploadData.TargetLibrary, remoteFileName) : UrlBuilder.Combine(recordUploadData.TargetLibrary, recordUploadData.RemoteSubfolders, remoteFileName);

                    // The path is made to start with a slash, so combining it with the site URL
                    // gives an absolute file URL and not one relative to the library.
                    if (!webRelativeFileUrl.StartsWith("/"))
                        webRelativeFileUrl = "/" + webRelativeFileUrl;

                    string fullUrl = UrlBuilder.Combine(recordUploadData.DataStoreLocation, webRelativeFileUrl);

                    try
                    {
                        UploadFileSlicePerSlice(clientContext, recordUploadData.TargetLibrary, recordUploadData.LocalFilePath, fullUrl);
                    }
                    catch (Exception exception)
                    {
                        Logger.Log(LogLevels.Warning, exception);

                        // Refresh our Access Token as it has possibly expired
                        UpdateTokenFromRefreshToken();

                        clientContext.AccessToken = this.AccessToken;

                        needsUpdate = true;
                    }
                    if (needsUpdate)
                    {
                        UploadFileSlicePerSlice(clientContext, recordUploadData.TargetLibrary, recordUploadData.LocalFilePath, fullUrl);
                    }

                    Logger.Log(LogLevels.Info, "Setting metadata");

                    // Set metadata fields
                    string spFileRelativeUrl = UrlBuilder.Combine(list.ParentWebUrl, webRelativeFileUrl);

                    if (!spFileRelativeUrl.StartsWith("/"))
                        spFileRelativeUrl = "/" + spFileRelativeUrl;

                    Microsoft.SharePoint.Client.File spFile = clientContext.Web.GetFileByServerRelativeUrl(spFileRelativeUrl);

                    clientContext.Load(spFile);

                    // The flag is reset because it may still be true from the upload retry above,
                    // and that would cause an extra query here.
                    needsUpdate = false;
                    try
                    {
                        clientContext.ExecuteQuery();
                    }
                    catch (Exception exception)
                    {
                        Logger.Log(LogLevels.Warning, exception);

                        // Refresh our Access Token as it has possibly expired
                        UpdateTokenFromRefreshToken();

                        clientContext.AccessToken = this.AccessToken;

                        needsUpdate = true;
                    }
                    if (needsUpdate)
                    {
                        clientContext.ExecuteQuery();
                    }

                    Logger.Log(LogLevels.Info, "Specifying that the file should be uploaded with a content type of Dalmevel, and setting DalmevelRecordLink and DalmevelRecordLinkType.");
                    spFile.ListItemAllFields[ContentTypeId] = contentTypeId;
                    spFile.ListItemAllFields["DalmevelRecordLink"] = recordUploadData.RecordLink;
                    spFile.ListItemAllFields["DalmevelRecordLinkType"] = recordUploadData.RecordLinkType;

                    if (String.IsNullOrEmpty(recordUploadData.RemoteFileName))
                    {
                        spFile.ListItemAllFields["Title"] = Path.GetFileNameWithoutExtension(recordUploadData.LocalFilePath);
                    }
                    else
                    {
                        spFile.ListItemAllFields["Title"] = Path.GetFileNameWithoutExtension(recordUploadData.RemoteFileName);
                    }

                    Logger.Log(LogLevels.Info, "Setting file-specific meta data that should be uploaded.");
                    // Set meta data fields
                    foreach (MetadataItem metaDataObject in recordUploadData.Metadata)
                    {
                        spFile.ListItemAllFields[metaDataObject.FieldName] = metaDataObject.Value;
                    }

                    spFile.ListItemAllFields.Update();

                    Logger.Log(LogLevels.Info, "Carrying out the upload.");

                    // Unlike the earlier steps, this final metadata save is not retried after a
                    // token refresh.
                    clientContext.ExecuteQuery();
                    uri = fullUrl;
                },
                (exception, exceptionContext) =>
                {
                },
                (exception) =>
                {
                    ExceptionHandler.Execute(() =>
                    {
                        Logger.Log(LogLevels.Error, "Error uploading LARGE file to SharePoint: {0}", exception);
                    }, null,
                        (ex) =>
                        {
                            Logger.Log(LogLevels.Error,
                                "Error writing Sharepoint LARGE upload error to log: {0}", ex);
                            return true;
                        });

                    ServerException serverException = exception as ServerException;

                    if (serverException != null)
                    {
                        Action output =
                            () =>
                                Logger.Log(LogLevels.Error,
                                    "Error Code: {0}, Error Details: {1}, Error Value: {2}, Error Type Name: {3}, Stack Trace: {4}",
                                    serverException.ServerErrorCode, serverException.ServerErrorDetails,
                                    serverException.ServerErrorValue, serverException.ServerErrorTypeName,
                                    serverException.ServerStackTrace);

                        ExceptionHandler.Execute(output, null,
                        (ex) =>
                        {
                            Logger.Log(LogLevels.Error,
                                "Error writing Sharepoint upload serverException to log: {0}", ex);
                            return true;
                        });

                        if (serverException.ServerErrorCode == SharePointErrorCodeConstants.ServerExceptionFileAlreadyExists)
                        {
                            // File already Exists:
                            // https://msdn.microsoft.com/en-us/library/dn179358.aspx
                            throw new DataStoreFileAlreadyExistsException(String.Format("File already exists exception was throw from the Client Object Model: {0}", ""));
                        }
                    }
                    else if (exception is System.Net.WebException)
                    {
                        // LargeFiles give 400s
                        if (exception.Message.Contains(SharePointErrorCodeConstants.WebExceptionBadRequest))
                        {
                            throw new DataStoreFileSizeLimitExceededException("WebException Bad Request was throw from the Client Object Model, it may be due to exceeding the file size limit for uploads.");
                        }

                        // Look for a 401 if the token is invalid
                        System.Net.WebException webException = exception as System.Net.WebException;
                        // A 401 raises DataStoreAuthenticationException, so the caller sees a
                        // sign-in failure here and not a generic upload error.
                        if(webException.Response is System.Net.HttpWebResponse)
                        {
                            if ((webException.Response as System.Net.HttpWebResponse).StatusCode == System.Net.HttpStatusCode.Unauthorized)
                            {
                                throw new DataStoreAuthenticationException("", webException);
                            }
                        }
                    }

                    return false;
                }
                );

            return uri;
        }

        /// <summary>
        /// Gets all the invalid characters.
        /// </summary>
        /// <returns>All invalid characters.</returns>
        private char[] GetInvalidFileNameCharacters()
        {
            return invalidFileNameCharacters;
        }

        /// <summary>
        /// Gets the maximum file name length.
        /// </summary>
        /// <returns>The maximum file name length.</returns>
        private int GetMaximumFileNameLength()
        {
            return maximumFileNameLength;
        }

        /// <summary>
        /// This function deals with the auto renaming of files to be uploaded by setting the RemoteFilename
        /// in record upload data to an appropriate value based on the information within record upload data.
        /// </summary>
        private void AutoRename(RecordUploadData recordUploadData)
        {
            if (recordUploadData == null)
            {
                throw new ArgumentNullException("recordUploadData");
            }

            // If the search throws a query exceeded exception then
            // attempt to upload the file to a new subfolder
            bool alreadyCompleted = false;
            int subfolderOffset = 1;
            string originalSubfolderName = recordUploadData.RemoteSubfolders;
            do
            {
                try
                {
                    Logger.Log(LogLevels.Info, "Starting to find a unique name for the file being uploaded");

                    // Auto Rename the file.
                    AutoRenameFile(recordUploadData);

                    alreadyCompleted = true;
                }
                catch (DataStoreQueryViewExceededException)
                {
                    Logger.Log(LogLevels.Warning, "The target library search threw a View Threshold exception. Attempting to try upload to backup folder. e.g. subfolder(1).");
                    recordUploadData.RemoteSubfolders = originalSubfolderName.TrimEnd(new char[] { '/' }) + string.Format("({0})", subfolderOffset);
                    subfolderOffset++;

                    // After five threshold failures, the last one having tried folder "(5)", the
                    // rename gives up with AutoRenameException.
                    if (subfolderOffset > 5)
                    {
                        Logger.Log(LogLevels.Error, "The target library search keeps throwing a View Threshold exception (>5 times). Aborting AutoRename operation.");
                        throw new AutoRenameException();
                    }
                }
            } while (!alreadyCompleted);
        }

        /// <summary>
        /// This function works out the next available name an uploaded file can have,
        /// it sets the RemoteFileName in recordUploadData to it's result,
        /// or just the file name if there are no other relevant files.
        /// </summary>
        private void AutoRenameFile(RecordUploadData recordUploadData)
        {
            if (recordUploadData == null)
            {
                throw new ArgumentNullException("recordUploadData");
            }

            if (string.IsNullOrEmpty(recordUploadData.DataStoreLocation))
            {
                Logger.Log(LogLevels.Error, "The data store location to search is blank.");
                throw new ArgumentException("The data store location must be filled in for recordUploadData.", "recordUploadData");
            }

            if (string.IsNullOrEmpty(recordUploadData.RemoteFileName))
            {
                recordUploadData.RemoteFileName = new FileNaming().Path.GetFileName(recordUploadData.LocalFilePath);
            }

            Logger.Log(LogLevels.Info, "Auto renaming file");

            recordUploadData.AutoFileRename = false; // Set this to false to avoid the DataStore Accessor (this one) from auto renaming for us again. 

            // The unique name is always built from the local temp file's name. Any RemoteFileName
            // set earlier is replaced by it, after invalid characters become '_' and the name is
            // cut to 128 characters.
            var validFileName = new FileNaming().ConvertToValidFileName(new FileNaming().Path.GetFileName(recordUploadData.LocalFilePath), GetInvalidFileNameCharacters(), InvalidCharReplacement, GetMaximumFileNameLength());

            // Get a collection of all the items near enough the file name we wish to upload
            QueryConditionStatement query = new QueryConditionStatement("FileLeafRef", new FileNaming().Path.GetFileNameWithoutExtension(validFileName), QueryConditionStatementTypes.BeginsWith);
            // A result limit of 0 means no limit; Search copies every result when ResultsToFetch
            // is 0.
            DataStoreQuery dataStoreQuery = new DataStoreQuery(recordUploadData.DataStoreLocation, recordUploadData.TargetLibrary, query, 0);
            dataStoreQuery.TargetSubfolder = recordUploadData.RemoteSubfolders;
            dataStoreQuery.Recursive = false;
            IList<DataStoreDocument> dataStoreDocumentCollection = null;

            ExceptionHandler.Execute(() =>
            {
                dataStoreDocumentCollection = this.Search(dataStoreQuery.DataStoreLocation, dataStoreQuery);
            },
                                     (exception, exceptionContext) =>
                                         {
                                         },
                                     (exception) =>
                                         {
                                             // If the query cannot be run, AutoFileRename is set
                                             // again and the error is swallowed; the null result
                                             // then counts as no clashes and the name is kept.
                                             if (exception is UnsupportedQueryException)
                                             {
                                                 recordUploadData.AutoFileRename = true;
                                                 return true;
                                             }

                                             return false;
                                         }
                );

            // Handle exceptions - or no file name
            if (dataStoreDocumentCollection == null)
            {
                dataStoreDocumentCollection = new DataStoreDocumentCollection();
            }

            // Assign the filename to this, if there are none found this will keep the original filename.
            recordUploadData.RemoteFileName = GetUniqueName(dataStoreDocumentCollection, validFileName);
        }

        /// <summary>
        /// This function examines the collection of files provided, looking for one that is good to be used
        /// for the next unique name for our file.
        /// </summary>
        private static string GetUniqueName(IList<DataStoreDocument> dataStoreDocumentCollection, string fileName)
        {
            if (dataStoreDocumentCollection == null)
            {
                throw new ArgumentNullException("dataStoreDocumentCollection");
            }

            if (String.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException("fileName");
            }

            if (dataStoreDocumentCollection.Count > 0)
            {
                var fileNames = from dataStoreDocument in dataStoreDocumentCollection select dataStoreDocument.FileName;

                return new FileNaming().GetNextUniqueFileName(fileName, fileNames.ToArray());
            }

            // If there are no files assume our file name is already unique
            return new FileNaming().Path.GetFileName(fileName);
        }

        private void UpdateTokenFromRefreshToken()
        {
            Logger.Log(LogLevels.Info, "Refreshing Token");

            bool result;
            Exception refreshException = null;

            try
            {
                // The refresh runs synchronously by blocking on Result; failures inside the task
                // come wrapped in an AggregateException, whose message and inner exception are
                // carried into the token exception.
                result = UpdateAccessAndRefreshTokenAsync().Result;
            }
            catch (Exception exception)
            {
                result = false;
                refreshException = new SharePointOnlineRefreshTokenInvalidException(exception.Message, exception.InnerException);
            }

            if (!result)
            {
                Logger.Log(LogLevels.Warning,"Could not refresh AccessToken using RefreshToken");
                // Failing to refresh always throws, so each retry pattern in this class makes only
                // one extra attempt and never loops.
                throw refreshException ?? new SharePointOnlineRefreshTokenInvalidException();
            }
        }

        public async System.Threading.Tasks.Task<bool> UpdateAccessAndRefreshTokenAsync()
        {
            var bodyParams = new Dictionary<string, string>();
            bodyParams.Add("grant_type", "refresh_token");
            // The form posts the standard OAuth2 refresh_token grant to the common token endpoint,
            // using the app id and secret set in SetCredentials or the built-in defaults.
            bodyParams.Add("client_id", AppId);
            bodyParams.Add("refresh_token", RefreshToken);
            bodyParams.Add("client_secret", RefreshSecret);

            var bodyContent = new FormUrlEncodedContent(bodyParams);

            HttpResponseMessage response;

            try
            {
                using (var client = new Dalmevel.Utilities.System_Dependency.HttpClientWrapper(new System.Net.Http.HttpClient()))
                {
                    response = await client.PostAsync(TokenEndPoint, bodyContent);
                }
            }
            catch (Exception exception)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("Failed calling the OAuth endpoint.{0}",
                    exception.Message));
                return false;
            }

            var responseString = await response.Content.ReadAsStringAsync();

            // The response body is parsed no matter what the HTTP status is; an error is found
            // only by the "error" field in the JSON.
            var oAuthResponse = Newtonsoft.Json.Linq.JObject.Parse(responseString);

            if (oAuthResponse["error"] != null)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("The OAuth endpoint returned an error.{0}\n{1}",
                    oAuthResponse["error"], oAuthResponse["error_description"]));
                return false;
            }

            bool returnValue = false;
            try
            {
                // Set access token and refresh token
                AccessToken = oAuthResponse["access_token"].ToString();
                // If the response has no refresh_token field, this throws after the new access
                // token has already been stored, and the method reports failure with the access
                // token changed.
                RefreshToken = oAuthResponse["refresh_token"].ToString();
                returnValue = true;
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevels.Error, ex);
            }

            return returnValue;
        }
        #endregion

        /// <summary>
        /// Method to upload a (large) file in slices/chunks into an sharepoint list.
        /// </summary>
        /// <param name="ctx">Client context</param>
        /// <param name="libraryName">The name of the document library to upload to</param>
        /// <param name="fileName">The name of the file to upload</param>
        /// <param name="fullUrl">The full remote URL to upload to</param>
        /// <param name="fileChunkSizeInMB">What size chunk should we upload in?</param>
        private Microsoft.SharePoint.Client.File UploadFileSlicePerSlice(ClientContext ctx, string libraryName, string fileName, string fullUrl, int fileChunkSizeInMB = 1)
        {
            Logger.LogMethodStart();

            // Each sliced upload requires a unique ID.
            Guid uploadId = Guid.NewGuid();

            // Get list and root folder
            List docs = ctx.Web.Lists.GetByTitle(libraryName);
            ctx.Load(docs, l => l.RootFolder);
            ctx.Load(docs.RootFolder, f => f.ServerRelativeUrl);
            ctx.ExecuteQuery();
            
            // A zero or negative chunk size would make the buffer empty, so Read would return 0 at
            // once and nothing would be uploaded; it is forced up to 1 MB.
            if (fileChunkSizeInMB <= 0)
            {
                fileChunkSizeInMB = 1;
            }

            Microsoft.SharePoint.Client.File uploadFile;
            // Define the buffer/chunk size in MB.
            int blockSize = fileChunkSizeInMB * 1024 * 1024;

            // Get the information about the folder that will hold the file
            ctx.Load(docs.RootFolder, f => f.ServerRelativeUrl);
            ctx.ExecuteQuery();

            // Get the size of the file.
            long fileSize = new FileInfo(fileName).Length;

            // Files no bigger than one chunk are sent in a single request because a sliced upload
            // needs at least a start slice and a finish slice.
            if (fileSize <= blockSize)
            {
                // Use regular approach
                using (FileStream fs = new FileStream(fileName, FileMode.Open))
                {
                    FileCreationInformation fileInfo = new FileCreationInformation();
                    fileInfo.ContentStream = fs;
                    fileInfo.Url =
                        fullUrl; // entire url should be passed in, including base URL and relative path from the base.
                    fileInfo.Overwrite = true;

                    uploadFile = docs.RootFolder.Files.Add(fileInfo);

                    ctx.Load(uploadFile); // Load the content of the uploaded file.

                    ctx.ExecuteQuery();

                    return uploadFile;
                }
            }
            else
            {
                // Use large file upload approach
                ClientResult<long> bytesUploaded = null;

                FileStream fs = null;

                try
                {
                    fs = System.IO.File.Open(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                    using (BinaryReader br = new BinaryReader(fs))
                    {

                        byte[] buffer = new byte[blockSize];
                        byte[] lastBuffer = null;
                        // Offsets are server-reported: each StartUpload/ContinueUpload result
                        // becomes the offset passed on the next call, so the slices must be sent
                        // strictly in file order and none may be skipped or sent twice.
                        long fileoffset = 0;
                        long totalBytesRead = 0;
                        int bytesRead;
                        bool first = true;
                        bool last = false;

                        // Read data from filesystem in blocks.
                        while ((bytesRead = br.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            totalBytesRead = totalBytesRead + bytesRead;

                            // You've reached the end of the file.
                            if (totalBytesRead == fileSize)
                            {
                                last = true;
                                // Copy to a new buffer that has the correct size.
                                lastBuffer = new byte[bytesRead];

                                Array.Copy(buffer, 0, lastBuffer, 0, bytesRead);
                            }

                            // This branch only runs when the file is larger than one block, so the
                            // first slice is never also the last one; that is why the first branch
                            // never checks for the end of the file.
                            if (first)
                            {
                                using (MemoryStream contentStream = new MemoryStream())
                                {
                                    // Add an empty file.
                                    FileCreationInformation fileInfo = new FileCreationInformation();
                                    fileInfo.ContentStream = contentStream;
                                    fileInfo.Url = fullUrl; // one time where we do require the full url.
                                    fileInfo.Overwrite = true;
                                    // The empty file has to exist at the target URL before
                                    // StartUpload can attach the upload session to it; Overwrite
                                    // replaces any file of that name already there.
                                    uploadFile = docs.RootFolder.Files.Add(fileInfo);

                                    // Start upload by uploading the first slice.
                                    using (MemoryStream s = new MemoryStream(buffer))
                                    {
                                        // Call the start upload method on the first slice.
                                        bytesUploaded = uploadFile.StartUpload(uploadId, s);
                                        ctx.ExecuteQuery();
                                        // fileoffset is the pointer where the next slice will be added.
                                        fileoffset = bytesUploaded.Value;
                                    }

                                    // You can only start the upload once.
                                    first = false;
                                }
                            }
                            else
                            {
                                // Get another reference to the file.
                                Microsoft.SharePoint.Client.File uploadFile2 = ctx.Web.GetFileByUrl(fullUrl);

                                if (last)
                                {
                                    // Is this the last slice of data?
                                    using (MemoryStream s = new MemoryStream(lastBuffer))
                                    {
                                        // End sliced upload by calling FinishUpload.
                                        uploadFile = uploadFile2.FinishUpload(uploadId, fileoffset, s);
                                        ctx.ExecuteQuery();

                                        // Return the file object for the uploaded file.
                                        return uploadFile;
                                    }
                                }
                                else
                                {
                                    // Middle slices are full reads, so the whole buffer is sent as
                                    // it is.
                                    using (MemoryStream s = new MemoryStream(buffer))
                                    {
                                        // Continue sliced upload
                                        bytesUploaded = uploadFile2.ContinueUpload(uploadId, fileoffset, s);
                                        ctx.ExecuteQuery();
                                        // update fileoffset for the next slice
                                        fileoffset = bytesUploaded.Value;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    Logger.Log(LogLevels.Error, exception, "Failed to upload chunked file to SharePoint On line");
                    throw;
                }
                finally
                {
                    // The stream is disposed here as well as by the BinaryReader, so it is closed
                    // even when the file opens but the reader is never created.
                    if (fs != null)
                    {
                        fs.Dispose();
                    }
                }
            }

            // If you reach here, you have failed!
            return null;
        }
    }
}
