/*
 * Supplies the user agent string carried by outgoing SharePoint requests, built from a fixed
 * company name, the application name and this assembly's version.
 */
using System;
using System.Reflection;

namespace Dalmevel.SharePointOnline
{
    internal class SharePointContext : ISharePointContext
    {
        private string Company = "Pribevel";
        private string ApplicationName = "Dalmevel";
        private Version ApplicationVersion = Assembly.GetExecutingAssembly().GetName().Version;

        public string UserAgent { get { return $"ISV|{Company}|{ApplicationName}/{ApplicationVersion}"; } }
    }
}
