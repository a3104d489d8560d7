// Stand-in for the PMS cloud and the installer site, on the host names the program calls (mapped
// to this machine by hosts.sh, which also makes the certificate it serves): token refresh, the
// agent's task list, the pub/sub WebSocket and version.xml, on https port 443, and on
// http://localhost:6060 for the agent in development. Tokens it gives out are JWTs whose payload
// holds exp as a date string and hotel_id; a refreshed token replaces the old one.
// Start: dotnet run --project stubs/Cloud -- --Version 1.2.0
// Beside them, for a person or a test in the PMS's place: POST /stub/token?days=N gives a token,
// POST /stub/publish/{topic} publishes the request body on a topic, GET /stub/messages/{topic}
// lists what was published there, GET /stub/subscribers/{topic} counts its subscribers.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Jose;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SyteDor.Stubs
{
    public class Cloud
    {
        private const string CertificateFolder = "/usr/local/share/sytedor-cloud";
        private static readonly byte[] Secret = Encoding.UTF8.GetBytes("cloud stand-in secret");

        private readonly WebApplication _app;
        private readonly ConcurrentDictionary<string, DateTime> _tokens = new();
        private readonly ConcurrentDictionary<string, string> _hotels = new();
        private readonly ConcurrentDictionary<WebSocket, ConcurrentDictionary<string, bool>> _subscribers = new();
        private readonly ConcurrentDictionary<string, List<string>> _published = new();
        private readonly SemaphoreSlim _sending = new(1);
        private int _messageId;

        public string Version { get; set; }

        public static void Main(string[] args)
        {
            var cloud = new Cloud(args);
            cloud._app.Run();
        }

        public Cloud(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            Version = builder.Configuration["Version"] ?? "1.0.0";
            var certificate = X509Certificate2.CreateFromPemFile(Path.Combine(CertificateFolder, "cert.pem"), Path.Combine(CertificateFolder, "key.pem"));
            builder.WebHost.ConfigureKestrel(k =>
            {
                k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(certificate));
                k.Listen(IPAddress.Loopback, 6060);
            });
            _app = builder.Build();
            _app.UseWebSockets();
            _app.MapPost("/sm/auth/token/refresh", Refresh);
            _app.MapGet("/sm/my/agent-task-list/{prefix}/v1", TaskList);
            _app.MapGet("/version.xml", () => Results.Text($"<item><version>{Version}</version></item>", "application/xml"));
            _app.MapPost("/stub/token", (int days) => Issue("hotel-1", days));
            _app.MapPost("/stub/publish/{topic}", async (string topic, HttpRequest request) =>
                await Publish(topic, await new StreamReader(request.Body).ReadToEndAsync()));
            _app.MapGet("/stub/messages/{topic}", (string topic) => Messages(topic));
            _app.MapGet("/stub/subscribers/{topic}", (string topic) => Subscribers(topic));
            _app.Map("/", PubSub);
        }

        public Task StartAsync() => _app.StartAsync();

        public Task StopAsync() => _app.StopAsync();

        /// <summary>
        /// A token for the hotel that expires in the given number of days.
        /// </summary>
        public string Issue(string hotelId, double days)
        {
            DateTime exp = DateTime.Now.AddDays(days);
            string token = JWT.Encode(new Dictionary<string, object> { ["exp"] = exp.ToString("s"), ["hotel_id"] = hotelId }, Secret, JwsAlgorithm.HS256);
            _tokens[token] = exp;
            _hotels[token] = hotelId;
            return token;
        }

        private bool Valid(string token) => token != null && _tokens.TryGetValue(token, out DateTime exp) && exp > DateTime.Now;

        private async Task<IResult> Refresh(HttpRequest request)
        {
            string token = JObject.Parse(await new StreamReader(request.Body).ReadToEndAsync())["token"]?.ToString();
            if (!Valid(token))
                return Results.Json(new { Success = false, Data = new object[0] });
            string hotelId = _hotels[token];
            _tokens.TryRemove(token, out _);
            return Results.Json(new { Success = true, Data = new[] { new { hotel_id = hotelId, token = Issue(hotelId, 30) } } });
        }

        private IResult TaskList(string prefix, HttpRequest request)
        {
            string token = request.Headers["Token"];
            if (!Valid(token) || !token.StartsWith(prefix))
                return Results.Json(new { Success = false, Message = "Invalid token" });
            string hotelId = _hotels[token];
            return Results.Json(new { Success = true, Data = new { hotel_id = hotelId, tasks = new[] { $"{hotelId}-pos", $"{hotelId}-keycard" } } });
        }

        public List<string> Messages(string topic) => _published.GetOrAdd(topic, _ => new List<string>()).ToList();

        public int Subscribers(string topic) => _subscribers.Values.Count(topics => topics.ContainsKey(topic));

        /// <summary>
        /// Sends m to every subscriber of the topic as {content, event, ...}, and keeps it.
        /// </summary>
        public async Task<int> Publish(string topic, string m)
        {
            var list = _published.GetOrAdd(topic, _ => new List<string>());
            lock (list)
                list.Add(m);
            string message = JsonConvert.SerializeObject(new
            {
                content = m,
                created = DateTime.Now.ToString("s"),
                @event = topic,
                id = Interlocked.Increment(ref _messageId),
                sender_user_id = 0,
                status = 1
            });
            var to = _subscribers.Where(s => s.Value.ContainsKey(topic)).Select(s => s.Key).ToList();
            foreach (var socket in to)
            {
                await _sending.WaitAsync();
                try
                {
                    await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
                }
                finally
                {
                    _sending.Release();
                }
            }
            return to.Count;
        }

        /// <summary>
        /// The pub/sub socket, for a valid token: {t: 2, e} subscribes to topic e, {t: 3, e}
        /// unsubscribes, {t: 1, e, m} publishes m on e.
        /// </summary>
        private async Task PubSub(HttpContext context)
        {
            if (!context.WebSockets.IsWebSocketRequest || !Valid(context.Request.Query["token"]))
            {
                context.Response.StatusCode = 401;
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var topics = _subscribers[socket] = new ConcurrentDictionary<string, bool>();
            var buffer = new byte[1 << 16];
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    var text = new StringBuilder();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                        text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    } while (!result.EndOfMessage);
                    if (result.MessageType == WebSocketMessageType.Close)
                        break;

                    var payload = JObject.Parse(text.ToString());
                    string topic = payload["e"]?.ToString();
                    switch ((int?)payload["t"])
                    {
                        case 1:
                            await Publish(topic, payload["m"]?.ToString());
                            break;
                        case 2:
                            topics[topic] = true;
                            break;
                        case 3:
                            topics.TryRemove(topic, out _);
                            break;
                    }
                }
            }
            catch (WebSocketException)
            {
                // The agent went away.
            }
            finally
            {
                _subscribers.TryRemove(socket, out _);
            }
        }
    }
}
