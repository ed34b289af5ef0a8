/*
 * Runs the accessor's archive, search, download, delete and connection jobs against a SharePoint
 * Online site served in-process. The constructor starts the site, points the registry's
 * TokenEndPoint value at it and gives the accessor matching tokens. Dispose stops the site and
 * puts the registry value back. xUnit creates a new instance for every test, so each test gets its
 * own site, accessor and registry setup, run in that order. The helpers turn "name=value" strings
 * into archive metadata, run recursive searches and read one metadata field from a result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Dalmevel.DataModel.Data;
using Dalmevel.DataModel.Enums;
using Dalmevel.Exceptions;
using Dalmevel.Exceptions.ExceptionTypes;
using Dalmevel.SharePointOnline;
using Microsoft.Win32;
using SharePointOnlineServer;
using Xunit;

namespace Dalmevel.Tests
{
    /// <summary>
    /// The accessor's jobs, as the host calls them, against the stand-in site started in-process.
    /// </summary>
    public class SharePointOnlineTests : IDisposable
    {
        /// <summary>
        /// A LocalMachine key, so running these tests needs rights to write there.
        /// </summary>
        private const string SettingsKey = @"SOFTWARE\Pribevel\Dalmevel";
        /// <summary>
        /// Port 0 lets the system choose a free port. The library arguments decide which content
        /// types archiving can use: archiving into Invoices with and without DocumentType yields
        /// different content type ids, and plain archiving into Plain fails.
        /// </summary>
        private readonly SharePointOnlineSite site = new SharePointOnlineSite("http://127.0.0.1:0/sites/dalmevel", "access", "refresh", "Documents:Dalmevel", "Invoices:Dalmevel,Invoice", "Plain:Other");
        private readonly SharePointDataStoreAccessor accessor;
        /// <summary>
        /// The registry value found before the test, restored by Dispose. Null means there was
        /// none.
        /// </summary>
        private readonly object previousTokenEndPoint;

        public SharePointOnlineTests()
        {
            // With port 0 the port is only known once the site is started, so Start must come
            // before TokenEndPoint and WebUrl are used.
            site.Start();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SettingsKey))
            {
                previousTokenEndPoint = key.GetValue("TokenEndPoint");
                // The accessor's token refresh goes to this end point, which is how the refresh
                // tests reach the local site.
                key.SetValue("TokenEndPoint", site.TokenEndPoint);
            }

            accessor = new SharePointDataStoreAccessor();
            // These tokens match those the site was built with, so the first call needs no
            // refresh.
            accessor.SetCredentials(null, site.WebUrl, "access", "refresh", "", "");
        }

        public void Dispose()
        {
            site.Dispose();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SettingsKey))
            {
                if (previousTokenEndPoint == null)
                {
                    // Passing false stops DeleteValue from throwing when the value is already
                    // gone.
                    key.DeleteValue("TokenEndPoint", false);
                }
                else
                {
                    key.SetValue("TokenEndPoint", previousTokenEndPoint);
                }
            }
        }

        /// <summary>
        /// Each metadata pair is split on '='. A value holding '=' is cut at it, and a repeated
        /// name makes ToDictionary throw.
        /// </summary>
        private string Archive(string relativePath, string content, params string[] metadata)
        {
            return accessor.Archive(new MemoryStream(Encoding.UTF8.GetBytes(content)), site.WebUrl, relativePath, metadata.ToDictionary(pair => pair.Split('=')[0], pair => (object)pair.Split('=')[1]));
        }

        private IList<DataStoreDocument> Search(string library, QueryStatement query, int resultsToFetch = 0)
        {
            // Recursive lets files in subfolders match. A null library searches across all
            // libraries, and a count of 0 means the default limit.
            return accessor.Search(site.WebUrl, new DataStoreQuery(site.WebUrl, library, query, resultsToFetch) { Recursive = true });
        }

        private static QueryConditionStatement Eq(string field, string value)
        {
            return new QueryConditionStatement(field, value, QueryConditionStatementTypes.Eq);
        }

        private static object Field(DataStoreDocument document, string name)
        {
            // Single throws when the field is missing or appears twice, which fails the test.
            return document.Metadata.Single(item => item.FieldName == name).Value;
        }

        [Fact]
        public void CredentialsAndLocation()
        {
            Assert.True(accessor.IsDataStoreLocationValid(site.WebUrl));
            Assert.False(accessor.IsDataStoreLocationValid("not a url"));
            // False because credentials were set in the constructor.
            Assert.False(accessor.RequiresCredentials(site.WebUrl));
            Assert.Equal("access", accessor.GetCredentials()["AccessToken"]);
            Assert.Equal("refresh", accessor.GetCredentials()["RefreshToken"]);
        }

        [Fact]
        public void TestConnectionRefreshesAnExpiredToken()
        {
            Assert.True(accessor.TestConnection(site.WebUrl));

            // Changing the site's token makes the accessor's token stale. TestConnection is
            // expected to refresh it, store the new pair, and end up with a refresh token the site
            // has replaced.
            site.AccessToken = "another";
            Assert.True(accessor.TestConnection(site.WebUrl));
            Assert.Equal(site.AccessToken, accessor.GetCredentials()["AccessToken"]);
            Assert.Equal(site.RefreshToken, accessor.GetCredentials()["RefreshToken"]);
            Assert.NotEqual("refresh", site.RefreshToken);
        }

        [Fact]
        public void TestConnectionFailsWhenTheRefreshTokenIsRefused()
        {
            // A refresh token the site does not know makes the refresh fail. That is reported as
            // the refresh-token exception with a connection message for the user.
            accessor.SetCredentials(null, site.WebUrl, "stale", "refused", "", "");
            var exception = Assert.Throws<SharePointOnlineRefreshTokenInvalidException>(() => accessor.TestConnection(site.WebUrl));
            Assert.Contains("Failed to connect to SharePoint Online", exception.Context.UserMessages);
        }

        [Fact]
        public void ArchiveSetsFoldersContentTypeAndMetadata()
        {
            // Archive returns the file URL and creates the year and month folders on the way.
            string reference = Archive("Documents/2026/Dec/report.txt", "first", "Due=2026-12-01T10:00:00", "DalmevelRecordLink=R1", "DalmevelRecordLinkType=Case", "ArchivedBy=me");
            Assert.Equal(site.WebUrl + "/Documents/2026/Dec/report.txt", reference);
            // A second file at the same path gets "(1)" before the extension instead of replacing
            // the first.
            Assert.Equal(site.WebUrl + "/Documents/2026/Dec/report(1).txt", Archive("Documents/2026/Dec/report.txt", "second"));

            // The drive is dropped, backslashes become slashes, and '#' and '&' become '_'.
            Assert.Equal(site.WebUrl + "/Documents/sub/a_b_c.txt", Archive(@"c:\Documents\sub\a#b&c.txt", "third"));

            // Only the first file has this Due value. Title comes from the file name without its
            // extension, and ArchivedBy is not stored as a field.
            DataStoreDocument document = Search("Documents", Eq("Due", "2026-12-01T10:00:00")).Single();
            Assert.Equal(reference, document.DocumentReference);
            Assert.Equal("2026-12-01T10:00:00", Field(document, "Due"));
            Assert.Equal("R1", Field(document, "DalmevelRecordLink"));
            Assert.Equal("Case", Field(document, "DalmevelRecordLinkType"));
            Assert.Equal("report", Field(document, "Title"));
            Assert.DoesNotContain(document.Metadata, item => item.FieldName == "ArchivedBy");

            Archive("Invoices/plain.txt", "x");
            Archive("Invoices/invoice.txt", "x", "DocumentType=Invoice");
            // BeginsWith with an empty value matches every file in the library, so both files come
            // back.
            var invoices = Search("Invoices", new QueryConditionStatement("FileLeafRef", "", QueryConditionStatementTypes.BeginsWith));
            Assert.NotEqual(Field(invoices[0], "ContentTypeId"), Field(invoices[1], "ContentTypeId"));
            Assert.Throws<ContentTypeNotFoundException>(() => Archive("Plain/a.txt", "x"));
        }

        [Fact]
        public void ArchiveOfALargeFileTakesTheChunkedUpload()
        {
            // 2,500,000 characters, one UTF-8 byte each, large enough to send the upload through
            // the chunked path. Content and metadata must still arrive whole.
            var content = new string('x', 2500000);
            string reference = Archive("Documents/big.txt", content, "Customer=Big");

            Assert.Equal(content, new StreamReader(accessor.Download(site.WebUrl, reference)).ReadToEnd());
            Assert.Equal("Big", Field(Search("Documents", Eq("FileLeafRef", "big.txt")).Single(), "Customer"));
        }

        [Fact]
        public void ArchiveToAMissingLibraryFailsWithItsContext()
        {
            // A library that does not exist surfaces as a DataAccessException or subtype carrying
            // the list-or-field message.
            var exception = Assert.ThrowsAny<DataAccessException>(() => Archive("Missing/a.txt", "x"));
            Assert.Contains("ExceptionMessage_ListOrFieldDoesntExist", exception.Context.UserMessages);
        }

        [Fact]
        public void SearchOfAllLibrariesIsNewestFirstAndCut()
        {
            // Archive order sets the age, so d.txt is the newest and a.txt the oldest. d.txt
            // differs by Customer only.
            Archive("Documents/a.txt", "a", "Customer=Acme");
            Archive("Plain/x.txt", "x", "Customer=Acme", "DocumentType=Other");
            Archive("Invoices/b.txt", "b", "Customer=Acme");
            Archive("Documents/sub/c.txt", "c", "Customer=Acme");
            Archive("Documents/d.txt", "d", "Customer=Other");

            var or = new QueryLogicStatement(QueryLogicStatementTypes.Or);
            or.QueryStatements.AddRange(new[] { Eq("FileLeafRef", "a.txt"), Eq("FileLeafRef", "b.txt"), Eq("FileLeafRef", "c.txt"), Eq("FileLeafRef", "x.txt") });
            var query = new QueryLogicStatement(QueryLogicStatementTypes.And);
            query.QueryStatements.AddRange(new QueryStatement[] { Eq("Customer", "Acme"), or });

            // Results come newest first. x.txt in Plain is expected to be absent even though its
            // values match the query.
            Assert.Equal(new[] { "c.txt", "b.txt", "a.txt" }, Search(null, query).Select(document => document.FileName));
            // A count of 2 keeps only the two newest matches.
            IList<DataStoreDocument> newest = Search(null, Eq("Customer", "Acme"), 2);
            Assert.Equal(new[] { "c.txt", "b.txt" }, newest.Select(document => document.FileName));
            // Each result carries a 16-pixel-wide icon, the list id as a Guid and a positive item
            // id.
            Assert.Equal(16, newest[0].Icon.Width);
            Assert.IsType<Guid>(newest[0].DataStoreProperties[SharePointItemPropertyNames.ListId]);
            Assert.True((int)newest[0].DataStoreProperties[SharePointItemPropertyNames.Id] > 0);
        }

        [Fact]
        public void DownloadAndDeleteByReference()
        {
            string reference = Archive("Documents/sub/doc.txt", "content");
            Assert.Equal("content", new StreamReader(accessor.Download(site.WebUrl, reference)).ReadToEnd());
            // Reads the same file directly through an authenticated context, apart from the
            // accessor.
            using (var context = new AuthenticatedSPOnlineContext(new Uri(site.WebUrl), "access"))
            {
                Assert.Equal("content", new StreamReader(context.GetFileInformation(new Uri(reference)).Stream).ReadToEnd());
            }

            accessor.Delete(site.WebUrl, reference);
            // After Delete, a search for the name finds nothing.
            Assert.Empty(Search("Documents", Eq("FileLeafRef", "doc.txt")));

            // Deleting again fails. The server's "File Not Found." falls through to the
            // unknown-server-error admin message, and a download by that reference fails too.
            var exception = Assert.ThrowsAny<DataAccessException>(() => accessor.Delete(site.WebUrl, reference));
            Assert.Contains("Delete failed.", exception.Context.UserMessages);
            Assert.Contains("ExceptionMessage_ServerExcpetionUnknownServerErrorCode File Not Found.", exception.Context.AdminMessages);
            Assert.ThrowsAny<DataAccessException>(() => accessor.Download(site.WebUrl, reference));
        }
    }
}
