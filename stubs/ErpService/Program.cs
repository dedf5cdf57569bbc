// Stand-in for the ERP's web service: dotnet run --project stubs/ErpService -- <prefix> <data file>
using System;
using System.Threading;
using System.Xml.Linq;

namespace ErpService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using var server = new ErpServer(args[0], XDocument.Load(args[1]));
            server.Start();
            Console.WriteLine("ERP stand-in listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
