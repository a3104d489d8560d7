using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;

namespace SyteDor
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var host = CreateHostBuilder(args).Build();

            // With elnetix-config.json beside the program, the PMS agent runs in the background.
            string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "elnetix-config.json");
            if (File.Exists(configPath))
            {
                // Invalid JSON throws here, before host.Run, so the web host does not start
                // either.
                var config = JsonConvert.DeserializeObject<Startup.ElnetixConfig>(File.ReadAllText(configPath));
                // Services come from the built host, so this has to follow Build.
                bool isDevelopment = host.Services.GetRequiredService<IHostEnvironment>().IsDevelopment();
                // This task is not awaited, so the agent runs beside the web host and nothing here
                // observes its exceptions.
                Task.Run(() => SyteDor.WSHandlerV2.Program.Init(config.env, config.token, isDevelopment));
            }

            // Run blocks until shutdown, so the agent has to be started before this call.
            host.Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args).ConfigureWebHostDefaults(web => web.UseStartup<Startup>());
    }
}
