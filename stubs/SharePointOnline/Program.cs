// Stand-in for SharePoint Online: starts the server with a port, a folder of documents, and one
// user name and password, and runs until it is stopped.
using System;
using System.Threading;

namespace SharePointOnline
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: SharePointOnline.exe <port> <folder> <user name> <password>");
                return 2;
            }
            new SharePointServer(int.Parse(args[0]), args[1], args[2], args[3]).Start();
            Console.WriteLine("SharePoint Online stand-in on http://127.0.0.1:" + args[0] + "/, sign-in at http://127.0.0.1:" + args[0] + "/extSTS.srf");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
