/*
 * Tests how query trees become CAML text, including row limits, nesting of logic statements and
 * escaping. It also checks how SharePointExceptionContextProvider maps server and web exceptions
 * to error codes and messages, and how ExceptionHandler wraps foreign exceptions and passes its
 * own through. Every test builds fresh objects, so none depends on another.
 */
using System;
using System.Net;
using Dalmevel.DataModel.Constants;
using Dalmevel.DataModel.Data;
using Dalmevel.DataModel.Enums;
using Dalmevel.Exceptions;
using Dalmevel.SharePointOnline;
using Microsoft.SharePoint.Client;
using Xunit;

namespace Dalmevel.Tests
{
    /// <summary>
    /// The rules and error paths that the jobs rest on.
    /// </summary>
    public class RulesTests
    {
        /// <summary>
        /// Shorthand for an equality condition on a single field.
        /// </summary>
        private static QueryConditionStatement Eq(string field, object value)
        {
            return new QueryConditionStatement(field, value, QueryConditionStatementTypes.Eq);
        }

        /// <summary>
        /// Wraps the statement in a query with a fixed site and library and returns its CAML. The
        /// resultsToFetch value drives the RowLimit element.
        /// </summary>
        private static string Caml(QueryStatement query, int resultsToFetch)
        {
            return DataStoreQueryToCamlConverter.ConvertDataStoreQueryToCaml(new DataStoreQuery("http://site", "Lib", query, resultsToFetch));
        }

        [Fact]
        public void CamlRowLimitLogicAndValueTypes()
        {
            // A count of 0 falls back to a row limit of 1000, while a positive count such as 50 is
            // used as it is.
            Assert.Contains("<RowLimit>1000</RowLimit>", Caml(Eq("A", "1"), 0));
            Assert.Contains("<RowLimit>50</RowLimit>", Caml(Eq("A", "1"), 50));

            var or = new QueryLogicStatement(QueryLogicStatementTypes.Or);
            // With three Or children, the CAML is nested as binary Or elements. The last
            // condition, C, is the outer first operand, and A and B are paired inside it. The '<'
            // in C's value is escaped as &lt;, and string values get Type='Text'.
            or.QueryStatements.AddRange(new[] { Eq("A", "1"), Eq("B", "2"), Eq("C", "a<b") });
            Assert.Contains(
                "<Where><Or><Eq><FieldRef Name='C'/><Value Type='Text'>a&lt;b</Value></Eq><Or><Eq><FieldRef Name='A'/><Value Type='Text'>1</Value></Eq><Eq><FieldRef Name='B'/><Value Type='Text'>2</Value></Eq></Or></Or></Where>",
                Caml(or, 0));

            // An int value is refused, and so is a logic statement without children.
            Assert.Throws<ArgumentException>(() => Caml(Eq("A", 1), 0));
            Assert.Throws<ArgumentException>(() => Caml(new QueryLogicStatement(QueryLogicStatementTypes.And), 0));
        }

        [Fact]
        public void ServerErrorCodesGiveTheirContext()
        {
            var provider = new SharePointExceptionContextProvider();
            var invalidFile = new ExceptionContext();
            // The invalid-file server code maps to its own error code. The admin message is the
            // resource key followed by a space and the server's message.
            provider.GetContextForException(new ServerException("bad file", SharePointErrorCodeConstants.ServerExceptionInvalidFile, "x"), invalidFile);
            Assert.Equal(ErrorCodes.Generate(1, 19, 3, 2), invalidFile.ErrorCode);
            Assert.Equal(new[] { "ExceptionMessage_ServerExceptionInvalidFile bad file" }, invalidFile.AdminMessages);

            var pathTooLong = new ExceptionContext();
            // The code here is 1, so the path-too-long case is recognised by the server error type
            // name alone.
            provider.GetContextForException(new ServerException("long", 1, SharePointErrorCodeConstants.PathTooLongServerErrorTypeName), pathTooLong);
            Assert.Equal(ErrorCodes.Generate(1, 5, 3, 2), pathTooLong.ErrorCode);

            var unknown = new ExceptionContext();
            // An unknown code with an unknown type name falls back to the unknown-server-error
            // key, whose spelling is asserted as it stands.
            provider.GetContextForException(new ServerException("oops", 1, "x"), unknown);
            Assert.Equal(new[] { "ExceptionMessage_ServerExcpetionUnknownServerErrorCode oops" }, unknown.AdminMessages);
        }

        [Fact]
        public void WebExceptionStatusesGiveTheirContext()
        {
            var provider = new SharePointExceptionContextProvider();
            var forbidden = new ExceptionContext();
            // The status is taken from the WebException message text. 403 and 404 each give a user
            // message with a "-URL" suffix.
            provider.GetContextForException(new WebException("The remote server returned an error: (403) Forbidden."), forbidden);
            Assert.Equal(new[] { "ExceptionMessage_CommonWebException_403 -URL" }, forbidden.UserMessages);

            var notFound = new ExceptionContext();
            provider.GetContextForException(new WebException("(404) Not Found"), notFound);
            Assert.Equal(new[] { "ExceptionMessage_CommonWebException_404 -URL" }, notFound.UserMessages);
            // The 404 case adds nothing for the admin.
            Assert.Empty(notFound.AdminMessages);

            var other = new ExceptionContext();
            provider.GetContextForException(new WebException("timed out"), other);
            // Text with no recognised status gets the general web error code.
            Assert.Equal(ErrorCodes.Generate(1, 17, 3, 2), other.ErrorCode);
        }

        [Fact]
        public void ExceptionHandlerWrapsAndBuildsContext()
        {
            // Execute runs the action and wraps a thrown ArgumentException in a
            // DataAccessException. Its context holds the provider's admin messages, and the user
            // message comes from the callback, which receives the original exception.
            var wrapped = Assert.Throws<DataAccessException>(() => ExceptionHandler.Execute<SharePointExceptionContextProvider>(
                () => throw new ArgumentException("bad", "webFullUrl"),
                (exception, context) => context.AddToUserMessage("built", "", exception.GetType().Name)));
            Assert.IsType<ArgumentException>(wrapped.InnerException);
            // Carriage returns are stripped so the check does not depend on the line break the
            // ArgumentException message puts before the parameter name.
            Assert.Equal(new[] { "bad\nParameter name: webFullUrl", "-IsBadUrlMessage", "ExceptionMessage_BadUrl" }, wrapped.Context.AdminMessages.ConvertAll(message => message.Replace("\r", "")));
            Assert.Equal(new[] { "built ArgumentException" }, wrapped.Context.UserMessages);

            var own = new SharePointOnlineRefreshTokenInvalidException();
            // An exception of the program's own type is rethrown as the same instance rather than
            // wrapped, and the callback may be null here.
            Assert.Same(own, Assert.Throws<SharePointOnlineRefreshTokenInvalidException>(() => ExceptionHandler.Execute(() => throw own, null)));
            // The refresh-token exception carries a fixed error code of its own.
            Assert.Equal(ErrorCodes.Generate(2, 42, 11, 4), own.ErrorCode);
        }
    }
}
