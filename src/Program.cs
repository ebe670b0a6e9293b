using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace LogHarvest.Setup
{
    static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length != 1) { Console.WriteLine("Usage: LogHarvestSetup.exe PAYLOAD.zip"); return 1; }
            using (var cts = new CancellationTokenSource())
            {
                // Ctrl+C cancels the install instead of killing the process, so the download is still deleted.
                Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
                try
                {
                    RuntimeRequirement req;
                    using (var payload = File.OpenRead(args[0])) req = Runtime.FromPayload(payload);
                    if (!Runtime.NeedsInstall(req)) { Console.WriteLine("Nothing needs installing."); return 0; }
                    await Runtime.InstallAsync(req, new ConsoleProgress(), cts.Token);
                    Console.WriteLine("The runtime is installed.");
                    return 0;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    return 1;
                }
            }
        }

        /// <summary>Prints each report as one line when it is made. Progress&lt;T&gt; would post it to the thread pool.</summary>
        sealed class ConsoleProgress : IProgress<(int Percent, string Status)>
        {
            public void Report((int Percent, string Status) value) => Console.WriteLine("{0,3}% {1}", value.Percent, value.Status);
        }
    }
}
