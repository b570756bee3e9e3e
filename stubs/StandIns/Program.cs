// Stand-ins for the servers that the invoice service talks to and that can't be had here.
// Usage: StandIns.exe [DATA_FILE] [CALLS_FILE]; runs until the process is ended.
using System;
using System.IO;
using System.Threading;

namespace StandIns
{
    static class Program
    {
        static void Main(string[] args)
        {
            string dataFile = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");
            string callsFile = args.Length > 1 ? args[1] : "calls.jsonl";
            new SqlServerStandIn(Path.GetFullPath(callsFile)).Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1:14330, calls recorded in " + callsFile);
            new WebApiStandIn(dataFile).Start();
            Console.WriteLine("Web API stand-ins on http://127.0.0.1:8085/, serving " + dataFile);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
