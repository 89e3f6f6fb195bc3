/*
 * Starts the built DocTouristServer as a dotnet child process on a loopback port, waits until it
 * answers, and exposes its API URL, its feed URL and the feed file that tests rewrite. The
 * constructor writes the feed file and starts the process with both output streams gathered into a
 * queue. It then polls the feed every 200 ms for up to 30 seconds; on timeout or early exit it
 * disposes and throws with the gathered output. Dispose kills the process tree and deletes the
 * feed file.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace QuadaTec.DocTourist.Tests
{
    /// <summary>
    /// Runs the built stubs/DocTouristServer on a free loopback port with a temporary feed file.
    /// Shared is started once, on first use, and killed when the test process exits.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        /// <summary>
        /// Only tests that touch Shared start the server. Lazy's default thread-safe mode gives
        /// concurrent first uses one shared instance.
        /// </summary>
        static readonly Lazy<ServerFixture> shared = new Lazy<ServerFixture>(() =>
        {
            var server = new ServerFixture();
            // Disposing on ProcessExit kills the child and removes the feed file when the test run
            // ends.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => server.Dispose();
            return server;
        });
        public static ServerFixture Shared => shared.Value;

        readonly Process process;
        public string ApiUrl { get; }
        public string FeedUrl { get; }
        /// <summary>
        /// GetTempFileName creates an empty file here, before the constructor overwrites it.
        /// </summary>
        public string FeedFile { get; } = Path.GetTempFileName();

        public ServerFixture()
        {
            var port = FreePort();
            // The API and the feed share one port and differ only by their /api/ and /releases/
            // paths.
            ApiUrl = $"http://127.0.0.1:{port}/api/";
            FeedUrl = $"http://127.0.0.1:{port}/releases/";
            File.WriteAllText(FeedFile, "{\"doctourist\":{\"version\":\"1.0.0\",\"notes\":\"First release\",\"link\":\"http://127.0.0.1/doctourist.apk\"}}");
            // Redirecting both streams lets the startup failure message include what the server
            // printed.
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (var arg in new[] { ServerDll(), "--urls", $"http://127.0.0.1:{port}", "--feed", FeedFile })
            {
                info.ArgumentList.Add(arg);
            }
            // In ASP.NET Core configuration the double underscores map to
            // Logging:LogLevel:Default.
            info.Environment["Logging__LogLevel__Default"] = "Warning";
            var output = new System.Collections.Concurrent.ConcurrentQueue<string>();
            process = Process.Start(info);
            // The handlers are attached before BeginOutputReadLine, so no line is missed.
            process.OutputDataReceived += (s, e) => output.Enqueue(e.Data);
            process.ErrorDataReceived += (s, e) => output.Enqueue(e.Data);
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            using (var client = new HttpClient())
            {
                for (var start = DateTime.Now; ; Thread.Sleep(200))
                {
                    try
                    {
                        // GetAsync throws only when the request fails, not on an error status, so
                        // any response counts as started.
                        Task.Run(() => client.GetAsync(FeedUrl + "doctourist")).GetAwaiter().GetResult();
                        return;
                    }
                    catch (Exception) when (!process.HasExited && DateTime.Now - start < TimeSpan.FromSeconds(30))
                    {
                    }
                    catch (Exception)
                    {
                        Dispose();
                        throw new Exception("DocTouristServer did not start:\n" + string.Join("\n", output));
                    }
                }
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose a free port, which is read back and released.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// bin/CONFIG/net10.0 of the server, CONFIG being the test assembly's own.
        /// </summary>
        static string ServerDll()
        {
            // BaseDirectory ends with a separator. Trimming it makes Name the framework folder and
            // Parent the configuration; for .../bin/Debug/net10.0/ these are net10.0 and Debug.
            var binDir = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            var config = binDir.Parent.Name;
            // Walks up from the test's bin folder to the root, looking for the same configuration
            // and framework under stubs/DocTouristServer/bin.
            for (var dir = binDir; dir != null; dir = dir.Parent)
            {
                var dll = Path.Combine(dir.FullName, "stubs", "DocTouristServer", "bin", config, binDir.Name, "DocTouristServer.dll");
                if (File.Exists(dll))
                {
                    return dll;
                }
            }
            throw new FileNotFoundException("Build stubs/DocTouristServer first: DocTouristServer.dll not found above " + binDir.FullName);
        }

        public void Dispose()
        {
            try
            {
                // HasExited throws InvalidOperationException when the process object has no
                // process, which the catch absorbs. Kill(true) also ends child processes.
                if (!process.HasExited)
                {
                    process.Kill(true);
                }
            }
            catch (InvalidOperationException)
            {
            }
            // File.Delete does not throw if the file is already gone.
            File.Delete(FeedFile);
        }
    }
}
