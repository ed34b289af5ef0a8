// Stand-in SharePoint Online site and token endpoint, started from the command line.
using System;
using System.Linq;
using System.Threading;

namespace SharePointOnlineServer
{
    /// <summary>
    /// With fewer than three arguments it prints usage and exits with 2; otherwise it serves until
    /// the process stops.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: SharePointOnlineServer.exe <web url> <access token> <refresh token> <library>[:<content type>[,...]] ...");
                return 2;
            }

            using (var site = new SharePointOnlineSite(args[0], args[1], args[2], args.Skip(3).ToArray()))
            {
                site.Start();
                Console.WriteLine($"Serving {args[0]}, token endpoint {site.TokenEndPoint}; Ctrl+C stops it.");
                Thread.Sleep(Timeout.Infinite);
            }

            return 0;
        }
    }
}
