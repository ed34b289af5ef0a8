using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Dalmevel.Exceptions;
using Dalmevel.Exceptions.ExceptionTypes;
using Dalmevel.Utilities;

namespace Dalmevel.SharePointOnline
{
    /// <summary>
    /// Provides an authenticated context to SharePoint Online.
    /// </summary>
    public class AuthenticatedSPOnlineContext : ClientContext
    {
        public string AccessToken { get; set; }
        public ISharePointContext SharePointContext = new SharePointContext();

        /// <summary>
        /// Creates a new instance of the AuthenticatedSPOnlineContext class.
        /// </summary>
        /// <param name="webFullUrl">
        /// A url to the SharePoint Online instance and web to connect to.</param>
        /// <param name="accessToken">The access token used to authorize requests.</param>
        public AuthenticatedSPOnlineContext(Uri webFullUrl, string accessToken) : base(webFullUrl)
        {
            AccessToken = accessToken;

            // Every request this context sends passes through this handler, so the bearer token
            // and user agent are attached to each call, including file downloads made with this
            // context.
            ExecutingWebRequest += AuthenticatedSPOnlineContext_ExecutingWebRequest;
        }

        /// <summary>
        /// Gets a List object based on a given name of a SharePoint List
        /// </summary>
        /// <param name="targetLibrary">Name of the SharePoint List</param>
        /// <returns>SharePoint List object</returns>
        public List GetList(string targetLibrary)
        {
            List list = null;

            ExceptionHandler.Execute<SharePointExceptionContextProvider>(() =>
            {
                list = Web.Lists.GetByTitle(targetLibrary);
                // Loading one property is enough to make ExecuteQuery fetch the list, so a missing
                // title fails here rather than on later use.
                Load(list, l => l.ParentWebUrl);
                ExecuteQuery();
            },
            (exception, exceptionContext) =>
            {
                exceptionContext.AddToUserMessage(
                    "Error retrieving list from SharePoint Library",
                    $"Error retrieving list from SharePoint Library: {targetLibrary}",
                    "Please Contact your administrator."
                );

                exceptionContext.AddToAdminMessage(
                    "",
                    "",
                    ""
                );
            });

            return list;
        }

        /// <summary>
        /// Runs a CAML view over a document library, or over one of its subfolders when one is given.
        /// </summary>
        /// <param name="targetLibrary">Name of the SharePoint List</param>
        /// <param name="targetSubfolder">The subfolder below the library's root folder, or empty</param>
        /// <param name="caml">The view XML to run</param>
        /// <param name="resultsToFetch">The most items to return; zero or less returns all</param>
        /// <returns>The items found</returns>
        public IEnumerable<ListItem> SearchDocumentLibrary(string targetLibrary, string targetSubfolder, string caml, int resultsToFetch)
        {
            List list = GetList(targetLibrary);
            CamlQuery camlQuery = new CamlQuery() { ViewXml = caml };
            if (!String.IsNullOrEmpty(targetSubfolder))
            {
                Load(list.RootFolder, f => f.ServerRelativeUrl);
                ExecuteQuery();
                camlQuery.FolderServerRelativeUrl = UrlBuilder.Combine(list.RootFolder.ServerRelativeUrl, targetSubfolder);
            }

            ListItemCollection items = list.GetItems(camlQuery);
            Load(items);
            ExecuteQuery();
            return resultsToFetch > 0 ? items.Take(resultsToFetch).ToList() : items.ToList();
        }

        public ContentType GetContentType(string targetLibrary, string contentTypeName)
        {
            ContentType resultContentType = null;

            ExceptionHandler.Execute<SharePointExceptionContextProvider>(() =>
            {
                List targetList = GetList(targetLibrary);
                // The name filter runs on the server, so only matching content types come back,
                // and only after the ExecuteQuery below.
                IEnumerable<ContentType> matchingContentType = LoadQuery(targetList.ContentTypes.Where(c => c.Name == contentTypeName));
                ExecuteQuery();
                // If several content types share the name, the first one returned is used.
                resultContentType = matchingContentType.FirstOrDefault();
                // A missing content type is raised as an error rather than returned as null.
                if (resultContentType == null)
                {
                    throw new ContentTypeNotFoundException( $"Error could not find the Content Type: {targetLibrary}");
                }
            },
            (exception, exceptionContext) =>
            {
            });

            return resultContentType;
        }

        /// <summary>
        /// Gets a file information object for the file at the given url.
        /// </summary>
        /// <param name="fileUrl">The url of the file.</param>
        public FileInformation GetFileInformation(Uri fileUrl)
        {
            FileInformation fileInformation = null;

            ExceptionHandler.Execute<SharePointExceptionContextProvider>(() =>
            {
                // Only the absolute path is passed, so the host part of fileUrl is ignored and the
                // file is read from the site this context points to.
                fileInformation = File.OpenBinaryDirect(this, fileUrl.AbsolutePath);
            },
            (exception, exceptionContext) =>
            {
            });

            return fileInformation;
        }
        /// <summary>
        /// Handles the ExecutingWebRequest event of the ClientContext.
        /// Configures the authorization headers for the outgoing web
        /// request, setting the access token for authorization.
        /// </summary>
        /// <param name="sender">the sender of the event.</param>
        /// <param name="e">the web request event arguments.</param>
        void AuthenticatedSPOnlineContext_ExecutingWebRequest(object sender, WebRequestEventArgs e)
        {
            // Append the OAuth token to the authorization header.
            e.WebRequestExecutor.WebRequest.Headers[HttpRequestHeader.Authorization] = "Bearer " + AccessToken;
            // The token is read on every request, so a new value set on AccessToken applies to
            // later calls without building a new context.
            e.WebRequestExecutor.WebRequest.KeepAlive = true;
            // Each outgoing request identifies itself with the product user agent.
            e.WebRequestExecutor.WebRequest.UserAgent = SharePointContext.UserAgent;
        }

    }
}
