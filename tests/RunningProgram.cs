using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;

namespace SyteDor.Tests
{
    /// <summary>
    /// The built program started as its start runs it, in the test's output folder, on a free port.
    /// </summary>
    public sealed class RunningProgram : IDisposable
    {
        private readonly Process _process;

        public string Url { get; }

        public RunningProgram()
        {
            // Binding port 0 makes the OS pick a free port; the listener is stopped at once so the
            // program can bind that same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
            listener.Stop();

            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true };
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "sytedor.dll"), "--urls", Url })
                info.ArgumentList.Add(arg);
            info.Environment["ASPNETCORE_ENVIRONMENT"] = "Production";
            _process = Process.Start(info);
            // Standard output is redirected, so it must be read and discarded, or a full pipe
            // buffer would block the program's writes.
            _process.OutputDataReceived += (_, _) => { };
            _process.BeginOutputReadLine();

            using var client = new HttpClient();
            // Retries the list endpoint every 200 ms; on the hundredth failure (about 20 seconds)
            // the filter no longer matches and the exception leaves the constructor.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    client.GetStringAsync(Url + "/api/printer/list").Wait();
                    return;
                }
                catch (AggregateException) when (tries < 100)
                {
                    Thread.Sleep(200);
                }
            }
        }

        public void Dispose()
        {
            // Passing true also ends processes the program started itself.
            _process.Kill(true);
            _process.WaitForExit();
        }
    }
}
