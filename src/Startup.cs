using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Rewrite;
using Microsoft.AspNetCore.SpaServices.ReactDevelopmentServer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Net.Sockets;
using Websocket.Client;
using Newtonsoft.Json;
using Microsoft.Extensions.Logging;
using System.Net.WebSockets;
using System.Reflection;
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using Microsoft.Extensions.Logging.Abstractions;
using NLog;

using AspNetCoreVueStarter.Models;
using SQLite;
using Jose;
using System.Text;
using System.Security.Cryptography;
using System.Net;
using System.Net.NetworkInformation;
using Microsoft.AspNetCore.Hosting;
using SyteDor;
using System.Runtime.InteropServices;
using System.IO;
using System.Drawing.Imaging;
using Microsoft.AspNetCore.HttpsPolicy;
using Microsoft.AspNetCore.Mvc.Controllers;
using CommandLine;
using VueCliMiddleware;

namespace SyteDor;
public class Startup
{
    public static bool PrintToFile;
    public static string PrintToFilePrinterName;
    public static string PrintToFileOutput;
    public static int SyronPort;

    private NLog.ILogger _logger = NLog.LogManager.GetCurrentClassLogger();

    public Startup(IConfiguration configuration)
    {

        Configuration = configuration;
    }

    public class ElnetixConfig
    {
        public string token { get; set; }
        public string env { get; set; }
    }
    public class WSPayload
    {
        public int t { get; set; }
        public string e { get; set; }
    }


    public IConfiguration Configuration { get; }

    public void ConfigureServices(IServiceCollection services)
    {
        services.AddCors(o => o.AddPolicy("CorsPolicy", builder =>
        {
            builder.AllowAnyOrigin()
                   .AllowAnyMethod()
                   .AllowAnyHeader();

        }));
        services.AddControllersWithViews();
        var BASE_PATH = AppDomain.CurrentDomain.BaseDirectory;
        var DB_FINAL = Path.Combine(BASE_PATH, "sytedor.db");
        var DB_BACKUP = Path.Combine(BASE_PATH, "sytedor-backup.db");
        var assembly = Assembly.GetExecutingAssembly();
        var fileVersionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);

        _logger.Info($"Internal name: {fileVersionInfo.InternalName}");
        Console.WriteLine($"Internal name: {fileVersionInfo.InternalName}");

        _logger.Info($"DB full path: {Path.GetFullPath(DB_FINAL)}");
        Console.WriteLine($"DB full path: {Path.GetFullPath(DB_FINAL)}");

        bool firstStart = !File.Exists(DB_FINAL);
        // FullMutex serialises access so this one connection can be shared as a singleton across
        // request threads; the third argument stores DateTime values as ticks.
        SQLiteConnection Db = new SQLite.SQLiteConnection(DB_FINAL, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex, true);
        // CreateTable creates each table if it is absent and keeps the rows of an existing one.
        Db.CreateTable<Token>();
        Db.CreateTable<User>();
        if (firstStart)
            InitDb(Db);
        App.Db = Db;

        services.AddSingleton(Db);
        _logger.Info("DB ready. Used db file: " + DB_FINAL);
        // In production, the client app files will be served from this directory
        services.AddSpaStaticFiles(configuration =>
        {
            configuration.RootPath = "ClientApp/dist";
        });
    }

    public static string JWTSecret = "CHANGE_ME_JWT_SECRET";

    private void InitDb(SQLiteConnection Db)
    {

        var now = DateTime.Now;
        // The same Guid is the token row's Id and the "id" claim inside the token, which ties a
        // signed token back to its database row.
        var tokenId = Guid.NewGuid().ToString();
        var password = GetHashString("CHANGE_ME_ADMIN_PASSWORD");
        var user = new User()
        {
            Id = 1,
            Name = "admin",
            Password = password,
            UserName = "admin"
        };
        Db.Insert(user);
        // The "uid" claim of 1 matches the admin user's Id set above.
        var dict = new Dictionary<string, object>
        {
            { "id", tokenId },
            { "uid", 1 }
        };
        var token = SyteDor.Controllers.BaseController.CreateToken(dict);
        var row = new Token()
        {
            Id = tokenId,
            TokenString = token,
            Created = now,
            LastUsage = now,
            UsageCount = 0
        };
        Db.Insert(row);
    }

    public static string GetHashString(string inputString)
    {
        var sb = new StringBuilder();
        // Each hash byte becomes two uppercase hex digits, so a SHA-256 hash always yields a
        // 64-character string; stored passwords must be compared in this exact form.
        foreach (byte b in GetHash(inputString))
            _ = sb.Append(b.ToString("X2"));

        return sb.ToString();
    }
    public static byte[] GetHash(string inputString)
    {
        using HashAlgorithm algorithm = SHA256.Create();
        return algorithm.ComputeHash(Encoding.UTF8.GetBytes(inputString));
    }
    public static string CreateToken(object payload)
    {
        // The secret is turned into bytes as UTF-16 (Encoding.Unicode), two bytes per character,
        // so anything that verifies these tokens must derive the key the same way or signatures
        // will not match.
        var secret = Encoding.Unicode.GetBytes(JWTSecret);
        return JWT.Encode(payload, secret, Jose.JwsAlgorithm.HS256);
    }
    public async void Configure(IApplicationBuilder app, IWebHostEnvironment env)
    {
        // These statics are set once at startup; a missing key leaves false, null or 0.
        PrintToFile = Configuration.GetValue<Boolean>("PrintToFile");
        PrintToFilePrinterName = Configuration.GetValue<string>("PrintToFilePrinterName");
        PrintToFileOutput = Configuration.GetValue<string>("PrintToFileOutput");
        SyronPort = Configuration.GetValue<int>("SyronPort");
        var args = Environment.GetCommandLineArgs();
        // mode, port and https are used below: https switches on redirection, and mode and port
        // only matter for the development SPA server.
        Arguments.TryGetOptions(args, false, out var mode, out var port, out var https);
        // First, so that every later step sees the client's address and scheme from a proxy.
        app.UseForwardedHeaders(new ForwardedHeadersOptions
        {
            ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto
        });
        app.UseCors("CorsPolicy");
        if (env.IsDevelopment())
        {
            app.UseDeveloperExceptionPage();
        }
        else
        {
            app.UseExceptionHandler("/Error");
            app.UseHsts();
        }

        if (https)
            app.UseHttpsRedirection();

        app.UseStaticFiles();

        // In development the client files come from the Vue dev server configured in UseSpa
        // instead.
        if (!env.IsDevelopment()) app.UseSpaStaticFiles();

        app.UseRouting();
        // This runs after routing and before the endpoints, so the download path is handled here
        // before any controller or SPA fallback sees it.
        app.Use(async (context, next) =>
        {
            if (context.Request.Path == "/download/agent")
            {
                // Every stored token is loaded on each download request and compared in memory.
                var allTokens = App.Db.Table<Token>().ToList();
                var allTokensString = allTokens.ConvertAll(t => t.TokenString);
                string[] cookie = context.Request.Headers["Cookie"].ToList().ToArray();
                if (cookie.Length > 0)
                {

                    // The value of the "token" cookie must equal a stored TokenString exactly;
                    // other cookies in the same header are left aside.
                    var tokenCookie = context.Request.Cookies["token"];
                    if (allTokensString.Contains(tokenCookie))
                    {
                        // The path is resolved against the current working directory, which can
                        // differ from the base directory used for the database.
                        var CLIENT_EXE = Path.Combine(Directory.GetCurrentDirectory(), "ClientApp/dist", "SyteDor.exe");
                        System.Console.WriteLine("CLIENT EXE: " + CLIENT_EXE);
                        if (System.IO.File.Exists(CLIENT_EXE))
                        {
                            // Range processing lets a client resume or split the download of the
                            // executable.
                            await new PhysicalFileResult(CLIENT_EXE,
                                "application/vnd.microsoft.portable-executable")
                            {
                                FileDownloadName = "SyteDor.exe",
                                EnableRangeProcessing = true
                            }.ExecuteResultAsync(new ActionContext
                            {
                                HttpContext = context
                            });
                            return;

                        }

                        // A valid token with no executable on disk falls through to the rest of
                        // the pipeline.
                        await next();
                        return;
                    }
                    await context.Response.WriteAsJsonAsync("Cookie not found: " + tokenCookie);
                    return;
                }
                // A request with no Cookie header gets this JSON string and never reaches later
                // middleware.
                await context.Response.WriteAsJsonAsync("Cookie not found ");
            }
            else
                await next();


        });

        app.UseEndpoints(endpoints =>
        {
            endpoints.MapControllerRoute(name: "default", pattern: "{controller}/{action=Index}/{id?}");
        });

        app.UseSpa(spa =>
        {
            spa.Options.SourcePath = "ClientApp";

            if (env.IsDevelopment())
            {
                // "start" launches the Vue CLI serve script on the given port, while "attach"
                // proxies to a dev server that is already running there.
                if (mode == "start")
                {
                    spa.UseVueCli(npmScript: "serve", port: port, https: https);
                }
                if (mode == "attach")
                {
                    spa.UseProxyToSpaDevelopmentServer(baseUri: $"{(https ? "https" : "http")}://localhost:{port}");
                }
            }
        });
    }

}
