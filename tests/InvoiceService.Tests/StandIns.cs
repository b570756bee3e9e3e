using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InvoiceService.Tests
{
    /// <summary>Runs stubs/StandIns as the README starts it, with a data file and a calls file of the test's own.</summary>
    sealed class StandIns : IDisposable
    {
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        readonly string callsFile = Path.GetTempFileName();
        readonly Process process;

        public StandIns(string data = "{}")
        {
            string dataFile = Path.GetTempFileName();
            File.WriteAllText(dataFile, data);
            process = Process.Start(new ProcessStartInfo("mono",
                string.Join(" ", new[] { Path.Combine(Folder, "StandIns.exe"), dataFile, callsFile }.Select(a => "\"" + a + "\"")))
            { UseShellExecute = false, RedirectStandardOutput = true });
            // Draining the redirected output stops the child from blocking once the pipe fills
            // with its per-request console lines.
            process.BeginOutputReadLine();
            // Polls up to 100 times at 100 ms apart, about ten seconds, and then returns even if a
            // port is still closed.
            for (int i = 0; i < 100 && !(Listening(14330) && Listening(8085)); i++)
                Thread.Sleep(100);
        }

        static bool Listening(int port)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>Runs the built InvoiceService.exe once, as the README does, and returns what it logged.</summary>
        public static string RunProgram()
        {
            string logs = Path.Combine(Folder, "Logs");
            if (Directory.Exists(logs))
                Directory.Delete(logs, true);
            Directory.CreateDirectory(logs);
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(Folder, "InvoiceService.exe") + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process program = Process.Start(start))
            {
                // Reading the output to its end before waiting stops a full pipe from stalling the
                // service.
                program.StandardOutput.ReadToEnd();
                Assert.True(program.WaitForExit(120000));
                Assert.Equal(0, program.ExitCode);
            }
            return string.Concat(Directory.GetFiles(logs).Select(File.ReadAllText));
        }

        public List<JObject> Calls()
        {
            return File.ReadAllLines(callsFile).Select(JObject.Parse).ToList();
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}
