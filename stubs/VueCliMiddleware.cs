// Stand-in for the VueCliMiddleware package, which is not served: UseVueCli runs the client's npm
// script on the given port in spa.Options.SourcePath and proxies to it once that port answers.
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SpaServices;

namespace VueCliMiddleware
{
    public static class VueCliMiddlewareExtensions
    {
        public static void UseVueCli(this ISpaBuilder spa, string npmScript, int port, bool https = false)
        {
            var info = new ProcessStartInfo("npm") { WorkingDirectory = spa.Options.SourcePath };
            foreach (var arg in new[] { "run", npmScript, "--", "--port", port.ToString() })
                info.ArgumentList.Add(arg);
            Process.Start(info);

            var uri = new Uri($"{(https ? "https" : "http")}://localhost:{port}");
            var ready = WaitForPort(port, spa.Options.StartupTimeout);
            spa.UseProxyToSpaDevelopmentServer(async () =>
            {
                await ready;
                return uri;
            });
        }

        private static async Task WaitForPort(int port, TimeSpan timeout)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    using var client = new TcpClient();
                    await client.ConnectAsync("localhost", port);
                    return;
                }
                catch (SocketException) when (watch.Elapsed < timeout)
                {
                    await Task.Delay(500);
                }
            }
        }
    }
}
