// Replacement for the engine launcher library, which can't be had here. It starts an engine
// executable from the engine folder on a free 127.0.0.1 port with a new API key, once per
// executable, and ends the engines it started when the program exits.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace AcDasLocalLauncherLib
{
    /// <summary>
    /// What the launcher needs to start one engine.
    /// </summary>
    public class DasLocalConfiguration
    {
        /// <summary>The engine's executable name within the engine folder.</summary>
        public string Executable { get; set; }
    }

    public class AcDasLocalLauncher
    {
        public static AcDasLocalLauncher Instance { get; } = new AcDasLocalLauncher();

        private readonly Dictionary<string, (string, string, Process)> engines = new Dictionary<string, (string, string, Process)>();

        private AcDasLocalLauncher()
        {
            AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
            {
                lock (engines)
                {
                    foreach (var (_, _, process) in engines.Values)
                    {
                        process.Kill();
                    }
                }
            };
        }

        public (string wsHost, string apiKey, Process process) Launch(string engineFolder, DasLocalConfiguration config)
        {
            var executable = Path.GetFullPath(Path.Combine(engineFolder, config.Executable));
            lock (engines)
            {
                if (engines.TryGetValue(executable, out var engine) && !engine.Item3.HasExited)
                {
                    return engine;
                }

                var portFinder = new TcpListener(IPAddress.Loopback, 0);
                portFinder.Start();
                var port = ((IPEndPoint)portFinder.LocalEndpoint).Port;
                portFinder.Stop();
                var apiKey = Guid.NewGuid().ToString("N");

                // The engine holds our standard input and ends when it closes, that is when this
                // program is gone.
                var startInfo = new ProcessStartInfo(executable) { RedirectStandardInput = true };
                startInfo.ArgumentList.Add("--port");
                startInfo.ArgumentList.Add(port.ToString());
                startInfo.ArgumentList.Add("--api-key");
                startInfo.ArgumentList.Add(apiKey);
                var process = Process.Start(startInfo);

                var deadline = DateTime.UtcNow.AddSeconds(30);
                while (true)
                {
                    try
                    {
                        using (var probe = new TcpClient())
                        {
                            probe.Connect(IPAddress.Loopback, port);
                        }
                        break;
                    }
                    catch (SocketException) when (!process.HasExited && DateTime.UtcNow < deadline)
                    {
                        Thread.Sleep(100);
                    }
                }

                engines[executable] = ($"ws://127.0.0.1:{port}/", apiKey, process);
                return engines[executable];
            }
        }
    }
}
