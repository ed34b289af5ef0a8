namespace Dalmevel.SharePointOnline
{
    using System;
    using Utilities;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Net;
    using Exceptions;
    using Microsoft.SharePoint.Client;
    using Microsoft.SharePoint.Client.Utilities;

    /// <summary>
    /// Process-wide cache of file-type icons, keyed by file extension, with one shared instance.
    /// </summary>
    public class SharePointIconCache
    {
        private static SharePointIconCache sharePointIconCache;

        public static SharePointIconCache Current
        {
            get
            {
                // The instance is created on first access without a lock.
                if (sharePointIconCache == null)
                {
                    sharePointIconCache = new SharePointIconCache();
                }

                return sharePointIconCache;
            }
        }

        /// <summary>
        ///     Cache of icon bitmaps retrieved from SharePoint, so that
        ///     repeated requests for the same file extension are not
        ///     resolved and downloaded again.
        ///
        ///     Keys on common file extension.
        /// </summary>
        private readonly Dictionary<string, Bitmap> fileIconsCache = new Dictionary<string, Bitmap>();

        /// <summary>
        /// Retrieve the icon associated with the file whose URL is given.
        /// </summary>
        /// <param name="siteUrl"></param>
        /// <param name="fileUrl"></param>
        /// <param name="accessToken"></param>
        /// <returns></returns>
        public Bitmap GetIconForFile(string siteUrl, string fileUrl, string accessToken)
        {
            Logger.LogMethodStart();
            if (string.IsNullOrEmpty(siteUrl))
            {
                throw new ArgumentNullException("siteUrl");
            }

            if (string.IsNullOrEmpty(fileUrl))
            {
                throw new ArgumentNullException("fileUrl");
            }

            try
            {
                Logger.OperationStart("Getting Icon File");
                // The key is the extension as Path.GetExtension returns it, with the leading dot
                // and original case. So ".DOCX" and ".docx" are cached separately, and a file with
                // no extension uses the empty-string key.
                string extension = Path.GetExtension(fileUrl);

                // Our icon cache stores the icon for this extension, return early.
                if (fileIconsCache.ContainsKey(extension))
                {
                    Logger.Log(DataModel.Enums.LogLevels.Verbose, "Returning cached icon bitmap");

                    return fileIconsCache[extension];
                }

                string iconUrl = string.Empty;

                using (AuthenticatedSPOnlineContext clientContext = new AuthenticatedSPOnlineContext(new Uri(siteUrl), accessToken))
                {
                    // Ask SharePoint which icon belongs to the file
                    ClientResult<string> image = clientContext.Web.MapToIcon(fileUrl, string.Empty, IconSize.Size16);
                    // ExecuteQuery makes the server round trip; image.Value is only filled in
                    // after this call.
                    clientContext.ExecuteQuery();
                    if (image != null && !string.IsNullOrEmpty(image.Value))
                    {
                        // The icon file name returned by SharePoint is resolved under the site's
                        // /_layouts/images/ folder.
                        iconUrl = siteUrl + "/_layouts/images/" + image.Value;
                    }
                }

                // If the icon is still null we can not get it, or it doesn't exist.
                if (string.IsNullOrEmpty(iconUrl))
                {
                    Logger.Log(DataModel.Enums.LogLevels.Verbose, "Failed to get Icon URL from SharePoint. Returning no bitmap (null).");
                    // When no icon name comes back, nothing is cached, so the next request for
                    // this extension asks SharePoint again.
                    return null;
                }

                // First try without credentials. Only if that attempt fails is it retried with the
                // process's default credentials.
                bool iconIsInCache = DownloadIconToCache(extension, iconUrl, false);
                if (!iconIsInCache)
                {
                    iconIsInCache = DownloadIconToCache(extension, iconUrl, true);

                    // If the icon is not in the cache it could not be downloaded.
                    if (!iconIsInCache)
                    {
                        return null;
                    }
                }

                return fileIconsCache[extension];
            }
            finally
            {
                Logger.OperationEnd("Getting Icon File");
            }
        }

        /// <summary>
        /// Download an icon bitmap from SharePoint and store it in the cache.
        /// </summary>
        /// <param name="fileExtension"></param>
        /// <param name="iconUrl"></param>
        /// <param name="useDefaultCredentials"></param>
        /// <returns></returns>
        private bool DownloadIconToCache(string fileExtension, string iconUrl, bool useDefaultCredentials)
        {
            bool returnValue = false;
            // Every exception is handled by the filter below, which returns true. A failed
            // download therefore returns false instead of throwing.
            ExceptionHandler.Execute(
            () =>
            {
                Logger.Log(DataModel.Enums.LogLevels.Verbose, $"Trying to download icon from SharePoint with UseDefaultCredentials = {useDefaultCredentials}.");
                WebRequest iconRequest = WebRequest.Create(iconUrl);

                // If we've had an authentication failure we can't authenticate directly, revert back to
                // default credentials and use those.
                if (useDefaultCredentials)
                {
                    iconRequest.UseDefaultCredentials = true;
                }

                using (WebResponse resp = iconRequest.GetResponse())
                using (Stream iconStream = resp.GetResponseStream())
                using (Bitmap downloadedIcon = new Bitmap(iconStream))
                {
                    Logger.Log(DataModel.Enums.LogLevels.Verbose, $"Adding icon for extension '{fileExtension}' to the icon cache.");
                    // Add throws if the extension is already cached; that exception is caught by
                    // the handler and reported as false. The cached copy does not need the stream.
                    fileIconsCache.Add(fileExtension, new Bitmap(downloadedIcon));
                    returnValue = true;
                }
            },
            null,
            exception =>
            {
                return true;
            });
            return returnValue;
        }
    }
}
