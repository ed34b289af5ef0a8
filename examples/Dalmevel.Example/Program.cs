/*
 * Runs one command-line verb against the licence accessors or a SharePoint Online data store
 * accessor and prints the result. Main handles the licence verbs itself and hands data store verbs
 * to RunDataStoreCall. RunDataStoreCall builds the accessor from the site URL and the two token
 * environment variables, runs the call, then prints the accessor's tokens, even when the call
 * threw. Exit codes are 0 for success, 1 for an exception and 2 for a usage error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dalmevel.DataModel.Data;
using Dalmevel.DataModel.Enums;
using Dalmevel.DataModel.Interfaces;
using Dalmevel.Exceptions;
using Dalmevel.Licencing;
using Dalmevel.SharePointOnline;

namespace Dalmevel.Example
{
    /// <summary>
    /// Does the host's part for the licencing and SharePoint Online accessors, and no more.
    /// </summary>
    public static class Program
    {
        private const string Usage = @"usage:
  licence <licence file>
  licence-number <number>
  valid <site url>
  test <site url>
  archive <site url> <local file> <relative path> [field=value ...]
  search <site url> <library, or - for all> <field>=<value> | <field>^=<value> ...
  download <site url> <reference> <out file>
  delete <site url> <reference>
The tokens come from DALMEVEL_ACCESS_TOKEN and DALMEVEL_REFRESH_TOKEN.";

        public static int Main(string[] args)
        {
            try
            {
                // With no arguments FirstOrDefault gives null, which matches no case; a known verb
                // with the wrong argument count also drops out of the switch, and both reach the
                // usage text.
                switch (args.FirstOrDefault())
                {
                    case "licence" when args.Length == 2:
                        // The server accessor is initialized before its data is read, as
                        // IServerLicenceDataAccessor requires.
                        var serverAccessor = new ServerLicenseDataAccessor(args[1]);
                        serverAccessor.Initialize();
                        PrintLicence(serverAccessor.GetLicenceData());
                        return 0;
                    case "licence-number" when args.Length == 2:
                        PrintLicence(new LicenceDataAccessor(args[1]).GetLicenceData());
                        return 0;
                    case "valid":
                    case "test":
                    case "archive":
                    case "search":
                    case "download":
                    case "delete":
                        // Only the site URL is checked here; RunDataStoreCall checks each verb's
                        // own count and prints the usage in its default case.
                        if (args.Length >= 2)
                        {
                            return RunDataStoreCall(args);
                        }

                        break;
                }

                Console.Error.WriteLine(Usage);
                return 2;
            }
            catch (Exception exception)
            {
                PrintException(exception);
                return 1;
            }
        }

        private static int RunDataStoreCall(string[] args)
        {
            string site = args[1];
            IDataStoreAccessor accessor = new SharePointDataStoreAccessor();
            accessor.SetCredentials(null, site, Environment.GetEnvironmentVariable("DALMEVEL_ACCESS_TOKEN"), Environment.GetEnvironmentVariable("DALMEVEL_REFRESH_TOKEN"), "", "");
            int result = 0;
            // An exception thrown before this try, in the constructor or SetCredentials, reaches
            // Main's catch instead and prints no tokens.
            try
            {
                switch (args[0])
                {
                    case "valid":
                        Console.WriteLine($"Location valid: {accessor.IsDataStoreLocationValid(site)}");
                        break;
                    case "test":
                        Console.WriteLine($"Connection: {accessor.TestConnection(site)}");
                        break;
                    case "archive" when args.Length >= 4:
                        // Each argument after the relative path is split at its first '=', so
                        // Title=a=b sets Title to a=b; an argument without '=', or a repeated
                        // field, throws and gives exit code 1.
                        var metadata = args.Skip(4).Select(pair => pair.Split(new[] { '=' }, 2)).ToDictionary(pair => pair[0], pair => (object)pair[1]);
                        using (FileStream file = File.OpenRead(args[2]))
                        {
                            Console.WriteLine($"Archived: {accessor.Archive(file, site, args[3], metadata)}");
                        }

                        break;
                    case "search" when args.Length >= 4:
                        Search(accessor, site, args[2], args.Skip(3).ToList());
                        break;
                    case "download" when args.Length == 4:
                        // The local file is created only once Download has returned a stream, and
                        // Length is read after CopyTo, so it counts the bytes copied.
                        using (Stream document = accessor.Download(site, args[2]))
                        using (FileStream file = File.Create(args[3]))
                        {
                            document.CopyTo(file);
                            Console.WriteLine($"Downloaded {file.Length} bytes to {args[3]}");
                        }

                        break;
                    case "delete" when args.Length == 3:
                        accessor.Delete(site, args[2]);
                        Console.WriteLine($"Deleted: {args[2]}");
                        break;
                    default:
                        Console.Error.WriteLine(Usage);
                        return 2;
                }
            }
            catch (Exception exception)
            {
                PrintException(exception);
                result = 1;
            }

            // This runs after a success or a caught failure; if the dictionary lacks either key,
            // the indexer throws into Main's catch.
            Dictionary<string, string> tokens = accessor.GetCredentials();
            Console.WriteLine($"Tokens: access {tokens["AccessToken"]}, refresh {tokens["RefreshToken"]}");
            return result;
        }

        private static void Search(IDataStoreAccessor accessor, string site, string library, List<string> conditions)
        {
            // "^=" is tested first because it also contains '=': Title^=Rep gives BeginsWith on
            // Title with Rep, while testing '=' first would yield the field Title^. A condition
            // with neither makes IndexOf return -1 and Substring throw.
            var statements = conditions.Select(condition => condition.Contains("^=")
                ? new QueryConditionStatement(condition.Substring(0, condition.IndexOf("^=")), condition.Substring(condition.IndexOf("^=") + 2), QueryConditionStatementTypes.BeginsWith)
                : new QueryConditionStatement(condition.Substring(0, condition.IndexOf('=')), condition.Substring(condition.IndexOf('=') + 1), QueryConditionStatementTypes.Eq)).ToList<QueryStatement>();
            // The caller passes at least one condition, so statements[0] exists; one condition is
            // used as is, two or more become children of one And.
            QueryStatement query = statements[0];
            if (statements.Count > 1)
            {
                var and = new QueryLogicStatement(QueryLogicStatementTypes.And);
                and.QueryStatements.AddRange(statements);
                query = and;
            }

            // "-" becomes a null library, meaning all libraries per the usage text; 0 is passed as
            // ResultsToFetch unchanged.
            var dataStoreQuery = new DataStoreQuery(site, library == "-" ? null : library, query, 0) { Recursive = true };
            IList<DataStoreDocument> documents = accessor.Search(site, dataStoreQuery);
            Console.WriteLine($"Found {documents.Count} document(s)");
            foreach (DataStoreDocument document in documents)
            {
                string icon = document.Icon == null ? "none" : $"{document.Icon.Width}x{document.Icon.Height}";
                Console.WriteLine($"{document.DocumentReference}  {document.FileName}  {document.Modified:u}  metadata {document.Metadata.Count}  icon {icon}");
            }
        }

        private static void PrintLicence(LicenceData licence)
        {
            Console.WriteLine($"Licence number: {licence.LicenceNumber}");
            Console.WriteLine($"Expiry date: {licence.ExpiryDate:u}");
            Console.WriteLine($"Registered: {licence.IsRegistered}");
            Console.WriteLine($"Valid: {licence.IsLicenceValid}");
            // An empty user list prints as (none) instead of an empty line.
            Console.WriteLine($"Users: {(licence.Users.Count == 0 ? "(none)" : String.Join(", ", licence.Users))}");
        }

        private static void PrintException(Exception exception)
        {
            Console.WriteLine($"{exception.GetType().FullName}: {exception.Message}");
            if (exception is DataAccessException dataAccessException)
            {
                // X8 pads to eight hex digits, one byte per ErrorCodes.Generate part, so
                // Generate(1, 2, 3, 4) prints as 0x01020304.
                Console.WriteLine($"  error code: 0x{dataAccessException.ErrorCode:X8}, context code: 0x{dataAccessException.Context.ErrorCode:X8}");
                dataAccessException.Context.UserMessages.ForEach(message => Console.WriteLine($"  user message: {message}"));
                dataAccessException.Context.AdminMessages.ForEach(message => Console.WriteLine($"  admin message: {message}"));
            }
        }
    }
}
