/*
 * Runs a websocket agent: it opens a reconnecting client to wsUrl with the token appended,
 * subscribes to every topic in events, and answers incoming commands by dispatching them to POS
 * and keycard services. Each message is parsed twice, first as an envelope and then its content
 * string, and handleEvent's result goes back through Send on the topic named in that content. The
 * static fields are shared state for all methods, so setEnvAndToken must run before setUrls and
 * before anything that logs, and events must be filled by getAgentTaskList before
 * handleSubscription runs. HTTP failures in refreshToken and getAgentTaskList wait two seconds and
 * hand over to Init with the current env, token and dev flag.
 */
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Threading.Tasks;
using Websocket.Client;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using SyteDor.Controllers;
using Jose;

namespace SyteDor.WSHandlerV2
{
    partial class Program
    {
        /// <summary>
        /// Topic names to subscribe to, filled from the task list response; handleSubscription
        /// walks it on start and on every reconnect.
        /// </summary>
        public static string[] events;
        /// <summary>
        /// Ends with "?token=" after setUrls, so doConnect only has to append the token.
        /// </summary>
        public static string wsUrl;
        public static string pmsBackendUrl;
        public static string elnetixEnv;
        public static string elnetixToken;
        public static bool isDevelopment;
        public static NLog.ILogger _logger;
        public static HttpClient clientHttp;
        public static Websocket.Client.WebsocketClient clientWs;
        public static string pingString = "ping_" + Guid.NewGuid().ToString("n").Substring(0, 8);

        #region NET WebSocket V2
        /// <summary>
        /// Public entry point that only awaits doConnect.
        /// </summary>
        public static async Task Connect() {
            await doConnect();
        }
        public static async Task doConnect() {
            // The websocket client calls this factory to build the socket it connects with, so
            // every connection gets a 30-second keep-alive.
            var factory = new Func<ClientWebSocket>(() =>
            {
                var cws = new ClientWebSocket
                {
                    Options =
                    {
                        KeepAliveInterval = TimeSpan.FromSeconds(30),
                    }
                };
                return cws;
            });

            // Assigning clientWs here replaces any earlier client, and doSend always uses
            // whichever client was assigned last.
            clientWs = new Websocket.Client.WebsocketClient(new Uri(wsUrl + elnetixToken), factory);
            // With no message for 120 seconds the client treats the link as dead and reconnects;
            // after an error or a lost link it waits 1 second before trying again.
            clientWs.ReconnectTimeout = TimeSpan.FromSeconds(120);
            clientWs.ErrorReconnectTimeout = TimeSpan.FromSeconds(1);
            clientWs.LostReconnectTimeout = TimeSpan.FromSeconds(1);

            // Every reconnection except Initial resubscribes. Initial is skipped because doConnect
            // calls handleSubscription itself right after Start.
            clientWs.ReconnectionHappened.Subscribe(async info =>
            {
                Console.WriteLine($"Reconnection happened, type: {info.Type}");
                _logger.Info($"Reconnection happened, type: {info.Type}");
                if (info.Type == ReconnectionType.Lost)
                {
                    await handleSubscription();
                }
                else if (info.Type != ReconnectionType.Initial)
                {
                    await handleSubscription();
                }
            });

            // Disconnections are only logged; reconnecting is left to the client's own timeouts
            // set above.
            clientWs.DisconnectionHappened.Subscribe(async info =>
            {
                Console.WriteLine($"Disconnection happened, type: {info.Type}");
                _logger.Info($"Disconnection happened, type: {info.Type}");
            });

            clientWs.MessageReceived.Subscribe(async msg => {
                string message = msg.Text;
                Console.WriteLine(message);
                try {
                    WSResponse obj = JsonConvert.DeserializeObject<WSResponse>(message);
                    // content is a JSON string inside the envelope. For example,
                    // {"content":"{\"t\":\"ping\",\"e\":\"x\"}"} gives commandType "ping" and ev
                    // "x".
                    WSContentObj co = JsonConvert.DeserializeObject<WSContentObj>(obj.content);
                    string commandType = co.t;
                    string ev = co.e;
                    (bool status, string response) = handleEvent(commandType, obj);
                    if (status)
                    {
                        // The reply goes out only when handleEvent knows the command. "restart"
                        // counts as known and sends an empty m, while unknown commands get no
                        // reply.
                        Send(ev, response);
                    }
                } catch (Exception ex) {
                    // A parse error or a service exception is logged and the message is dropped
                    // with no reply; the subscription stays active.
                    handleError(ex);
                }

            });
            await clientWs.Start();
            // Subscribing needs the socket started, so this runs after Start.
            await handleSubscription();
        }

        /// <summary>
        /// Outgoing frame: t is a numeric kind (1 from Send, 2 from registerEvent, 3 from
        /// unsubscribe), e the topic and m the message text.
        /// </summary>
        public class WSPayload
        {
            public int t { get; set; }
            public string e { get; set; }
            public string m { get; set; }
        }
        /// <summary>
        /// Incoming envelope; only content is read, and it is parsed again as WSContentObj and as
        /// the request type for the command.
        /// </summary>
        public class WSResponse
        {
            public string content { get; set; }
            public string created { get; set; }
            public string? @event { get; set; }
            public int id { get; set; }
            public int sender_user_id { get; set; }
            public int status { get; set; }
        }
        /// <summary>
        /// Command fields inside content: t selects the handleEvent case and e is the topic the
        /// reply is sent on. The same shape is serialized for the pong reply.
        /// </summary>
        public class WSContentObj
        {
            public string? t { get; set; }
            public string? r { get; set; }
            public string? s { get; set; }
            public string? e { get; set; }
        }
        /// <summary>
        /// Reads elnetixEnv and isDevelopment, so setEnvAndToken must come first. For any value
        /// other than "development" or "production", neither URL is assigned.
        /// </summary>
        public static void setUrls()
        {
            if (elnetixEnv == "development")
            {
                wsUrl = "wss://dev.pubsub.example?token=";
                // The local backend URL is chosen only in the development environment; production
                // ignores isDevelopment.
                if (isDevelopment) {
                    pmsBackendUrl = "http://localhost:6060/sm/";
                }
                else
                {
                    pmsBackendUrl = "https://dev.api.pms.example/sm/";
                }
            }
            else if (elnetixEnv == "production")
            {
                wsUrl = "wss://pubsub.example?token=";
                pmsBackendUrl = "https://api.pms.example/sm/";
            }
        }
        /// <summary>
        /// Stores the settings the other methods read and creates the logger, so nothing that logs
        /// may run before this.
        /// </summary>
        public static void setEnvAndToken(string env, string token, bool isDev) {
            elnetixEnv = env;
            elnetixToken = token;
            isDevelopment = isDev;

            _logger = NLog.LogManager.GetCurrentClassLogger();
        }
        /// <summary>
        /// Task list response; here Data is one object, unlike the array in the refresh response.
        /// </summary>
        public class PmsBackendResp
        {
            public bool Success { get; set; }
            public string Message { get; set; }
            public PmsBackendData Data { get; set; }
            public String History { get; set; }
            public int Total { get; set; }
            public string DebugInfo { get; set; }
        }
        /// <summary>
        /// Refresh response; only Data[0] is used, and an empty array counts as failure.
        /// </summary>
        public class PmsBackendRefreshTokenResp
        {
            public bool Success { get; set; }
            public PmsBackendData[] Data { get; set; }
        }
        public class TokenPayload
        {
            public DateTime exp { get; set; }
            public string hotel_id { get; set; }
        }


        /// <summary>
        /// Refreshes the token only when its payload exp is within 4 days of now. For example, exp
        /// 3.5 days ahead gives diffDays 3.5, which requests a refresh, while 5 days ahead skips
        /// everything and returns.
        /// </summary>
        public static async Task refreshToken(HttpClient client)
        {
            string payloadStr = JWT.Payload(elnetixToken, true);
            TokenPayload tokenPayload = JsonConvert.DeserializeObject<TokenPayload>(payloadStr);
            DateTime exp = tokenPayload.exp;
            string hotelId = tokenPayload.hotel_id;
            double diffDays = (exp - DateTime.Now).TotalDays;
            bool requestRefreshToken = diffDays <= 4;
            if (requestRefreshToken)
            {
                _logger.Info("Refreshing Token");
                // The current token goes in the JSON body as {"token": ...}, and the client's
                // Token header is sent as well.
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, pmsBackendUrl + "auth/token/refresh");
                var postData = new Dictionary<string, string>
                {
                    { "token", elnetixToken }
                };
                var serializedJson = JsonConvert.SerializeObject(postData, Formatting.Indented);
                var byteContent = new StringContent(serializedJson, Encoding.UTF8, "application/json");
                request.Content = byteContent;
                HttpResponseMessage responseToken = new HttpResponseMessage();
                string strResp = "";
                PmsBackendRefreshTokenResp resp;

                try
                {
                    responseToken = await client.SendAsync(request);
                }
                catch (Exception ex)
                {
                    // A transport failure or timeout ends the refresh here: log, wait 2 seconds,
                    // then Init with the current settings.
                    handleError(ex);
                    //try await this again after exception
                    await Task.Delay(2000);
                    await Init(elnetixEnv, elnetixToken, isDevelopment);
                    return;
                }

                strResp = await responseToken.Content.ReadAsStringAsync();

                
                // A missing response, Success false, or an empty Data array all take the same
                // reinitialize path. Data being null is not checked before Length is read.
                resp = JsonConvert.DeserializeObject<PmsBackendRefreshTokenResp>(strResp);
                //update config token
                if (resp == null || (resp != null && !resp.Success) || resp.Data.Length < 1)
                {
                    _logger.Info("Failed fetch fetch token. Reinitializing.");
                    await Task.Delay(2000);
                    await Init(elnetixEnv, elnetixToken, isDevelopment);
                }
                else
                {
                    // The new token is written back into elnetix-config.json so that a restart
                    // starts with it. Other keys in the file are kept as they were.
                    string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                    string configPath = Path.Combine(baseDir, "elnetix-config.json");
                    // Throws if the config file is absent from the base directory; nothing here
                    // catches it.
                    string json = File.ReadAllText(configPath);
                    dynamic obj = JsonConvert.DeserializeObject(json);
                    PmsBackendData pmsJson = resp.Data[0];
                    // Only the "token" key is set on the parsed JSON object, and it is added if
                    // the file lacked it.
                    obj["token"] = pmsJson.token;

                    // The in-memory token changes too, but HttpClients built earlier by
                    // generateHttpClient still carry the old value in their Token header.
                    elnetixToken = pmsJson.token;

                    string newJson = JsonConvert.SerializeObject(obj, Formatting.Indented);
                    File.WriteAllText(configPath, newJson);
                }
            }

            return;
        }

        /// <summary>
        /// Builds a client whose headers copy elnetixToken as it is at call time. Call this after
        /// refreshToken if requests should use the refreshed token.
        /// </summary>
        public static HttpClient generateHttpClient()
        {
            HttpClient client = new HttpClient();
            client.DefaultRequestHeaders.Add("User-Agent", ".NET SyteDor");
            client.DefaultRequestHeaders.Add("Token", elnetixToken);
            // HttpClient's own default of 100 seconds, so a stalled request fails into the retry
            // path instead of waiting indefinitely.
            client.Timeout = TimeSpan.FromSeconds(100);
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            return client;
        }
        public class PmsBackendData
        {
            public string hotel_id { get; set; }
            public string[] tasks { get; set; }
            public string token { get; set; }
        }

        public static async Task getAgentTaskList(HttpClient client)
        {
            // The path uses the first 8 characters of the token, e.g. "abcdefgh12345" gives
            // .../my/agent-task-list/abcdefgh/v1. A token shorter than 8 characters throws here,
            // outside the try.
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, pmsBackendUrl + "my/agent-task-list/" + elnetixToken.Substring(0, 8) + "/v1");
            HttpResponseMessage response = new HttpResponseMessage();
            string strResp = "";
            try
            {
                response = await client.SendAsync(request);
            }
            catch (Exception ex)
            {
                handleError(ex);
                //try await this again after exception
                await Task.Delay(2000);
                await Init(elnetixEnv, elnetixToken, isDevelopment);
                return;
            }
            // The raw body is written to the console and the log before it is parsed.
            strResp = await response.Content.ReadAsStringAsync();
            Console.Write(strResp);
            _logger.Info(strResp);
            PmsBackendResp resp = JsonConvert.DeserializeObject<PmsBackendResp>(strResp);
            if (resp != null)
            {
                // Success false waits 2 seconds and hands over to Init, and events is left as it
                // was.
                if (!resp.Success)
                {
                    _logger.Info("Failed fetch task list. Reinitializing.");
                    await Task.Delay(2000);
                    await Init(elnetixEnv, elnetixToken, isDevelopment);
                    return;
                }
                PmsBackendData pmsJson = resp.Data;
                // Replaces the whole topic list; handleSubscription reads this field.
                events = pmsJson.tasks;
            }
            else
            {
                _logger.Info("Failed fetch task list. Reinitializing. Response null.");
                await Task.Delay(2000);
                await Init(elnetixEnv, elnetixToken, isDevelopment);
            }
            

            return;
        }

        /// <summary>
        /// Sends a t = 2 frame for the topic; subscribe reaches this through On.
        /// </summary>
        public static void registerEvent(string topic)
        {
            WSPayload subRequest = new WSPayload() {
                t = 2,
                e = topic
            };
            string json = JsonConvert.SerializeObject(subRequest);
            doSend(json);
        }
        public static void doSend(string payload) {
            // Sends on the current clientWs, so this needs doConnect to have assigned it.
            clientWs.Send(payload);
        }
        #endregion

        #region NET WebSocket V1
        /// <summary>
        /// Sends a t = 3 frame for the topic; handleSubscription sends it before every subscribe.
        /// </summary>
        public static void unsubscribe(string topic)
        {
            WSPayload subRequest = new WSPayload();
            subRequest.t = 3;
            subRequest.e = topic; //set the topic name
            string json = JsonConvert.SerializeObject(subRequest);
            doSend(json);
        }
        #endregion
        #region Ws Subscriptions
        public static void subscribe(string ev)
        {
            On(ev);
        }
        public static void On(string ev)
        {
            registerEvent(ev);
        }
        #endregion
        #region Ws Actions
        /// <summary>
        /// Wraps a reply in a t = 1 frame on topic ev, with m carrying handleEvent's JSON string.
        /// </summary>
        public static void Send(string ev, string message)
        {
            WSPayload newMessage = new WSPayload() {
                t = 1,
                m = message,
                e = ev
            };
            string newMessageJson = JsonConvert.SerializeObject(newMessage);
            doSend(newMessageJson);
        }
        /// <summary>
        /// Maps a command type to a service call and returns (known, reply JSON). Every request
        /// case deserializes the whole content string, the same one that supplied t and e, into its
        /// request type and serializes the service's result.
        /// </summary>
        public static (bool, string) handleEvent(string commandType, WSResponse ob)
        {
            bool isValid = true;
            string response = "";

            switch (commandType)
            {
                case "ping":
                    // Newtonsoft keeps null members by default, so the reply is
                    // {"t":"pong","r":null,"s":null,"e":null}.
                    WSContentObj pongContent = new WSContentObj() {
                        t = "pong"
                    };
                    response = JsonConvert.SerializeObject(pongContent);
                    break;
                case "pos-send-order":
                    PrintSendOrderRequest dPso= JsonConvert.DeserializeObject<PrintSendOrderRequest>(ob.content);
                    response = JsonConvert.SerializeObject(SyteDor.Services.PosSendOrder.Invoke(dPso));
                    break;
                case "pos-print-bill":
                    PrintBillRequest dPb = JsonConvert.DeserializeObject<PrintBillRequest>(ob.content);
                    response = JsonConvert.SerializeObject(SyteDor.Services.PosPrintBill.Invoke(dPb));
                    break;
                // The number after "keycard-" picks the service class, and each number has create,
                // read and checkout cases. There is no keycard-6 case, so it falls to default.
                case "keycard-1-create":
                    KeyCardRequest dKCRC = JsonConvert.DeserializeObject<KeyCardRequest>(ob.content);
                    response = JsonConvert.SerializeObject(SyteDor.Services.KeycardOnindo.Create(dKCRC));
                    break;
                case "keycard-1-read":
                    KeyCardReadRequest dKCRR = JsonConvert.DeserializeObject<KeyCardReadRequest>(ob.content);
                    response = JsonConvert.SerializeObject(SyteDor.Services.KeycardOnindo.Read(dKCRR));
                    break;
                case "keycard-1-checkout":
                    KeyCardCheckoutRequest dKCCO = JsonConvert.DeserializeObject<KeyCardCheckoutRequest>(ob.content);
                    response = JsonConvert.SerializeObject(SyteDor.Services.KeycardOnindo.Checkout(dKCCO));
                    break;
                case "keycard-2-create":
                    KeyCardRequest dKC2RC = JsonConvert.DeserializeObject<KeyCardRequest>(ob.content); 
                    response = JsonConvert.SerializeObject(SyteDor.Services.KeycardVingCard.Create(dKC2RC));
                    break;
                case "keycard-2-read":
                    KeyCardReadRequest dKC2RR = JsonConvert.DeserializeObject<KeyCardReadRequest>(ob.content);
                    response = JsonConvert.SerializeObject(SyteDor.Services.KeycardVingCard.Read(dKC2RR));
                    break;
                case "keycard-2-checkout":
                    KeyCardCheckoutRequest dKC2CO = JsonConvert.DeserializeObject<KeyCardCheckoutRequest>(ob.content);
                    response = JsonConvert.SerializeObject(SyteDor.Services.KeycardVingCard.Checkout(dKC2CO));
                    break;

                case "keycard-3-create":
                    KeyCardRequest dKC3RC = JsonConvert.DeserializeObject<KeyCardRequest>(ob.content); 
                    response = JsonConvert.SerializeObject(SyteDor.Services.KeycardOnity.Create(dKC3RC));
                    break;
                case "keycard-3-read":
                    KeyCardReadRequest dKC3RR = JsonConvert.DeserializeObject<KeyCardReadRequest>(ob.content);
                    response = JsonConvert.SerializeObject(SyteDor.Services.KeycardOnity.Read(dKC3RR));
                    break;
                case "keycard-3-checkout":
                    KeyCardCheckoutRequest dKC3CO = JsonConvert.DeserializeObject<KeyCardCheckoutRequest>(ob.content);
                    response = JsonConvert.SerializeObject(SyteDor.Services.KeycardOnity.Checkout(dKC3CO));
                    break;

                case "keycard-4-create":
                    KeyCardRequest dKC4RC = JsonConvert.DeserializeObject<KeyCardRequest>(ob.content);
                    response = JsonConvert.SerializeObject(SyteDor.Services.KeycardAdel.Create(dKC4RC));
                    break;
                case "keycard-4-read":
                    KeyCardReadRequest dKC4RR = JsonConvert.DeserializeObject<KeyCardReadRequest>(ob.content);
                    response = JsonConvert.SerializeObject(SyteDor.Services.KeycardAdel.Read(dKC4RR));
                    break;
                case "keycard-4-checkout":
                    KeyCardCheckoutRequest dKC4CO = JsonConvert.DeserializeObject<KeyCardCheckoutRequest>(ob.content);
                    response = JsonConvert.SerializeObject(SyteDor.Services.KeycardAdel.Checkout(dKC4CO));
                    break;
                case "keycard-5-create":
                    KeyCardRequest dKC5RC = JsonConvert.DeserializeObject<KeyCardRequest>(ob.content);
                    response = JsonConvert.SerializeObject(SyteDor.Services.KeycardFortis.Create(dKC5RC));
                    break;
                case "keycard-5-read":
                    KeyCardReadRequest dKC5RR = JsonConvert.DeserializeObject<KeyCardReadRequest>(ob.content);
                    response = JsonConvert.SerializeObject(SyteDor.Services.KeycardFortis.Read(dKC5RR));
                    break;
                case "keycard-5-checkout":
                    KeyCardCheckoutRequest dKC5CO = JsonConvert.DeserializeObject<KeyCardCheckoutRequest>(ob.content);
                    response = JsonConvert.SerializeObject(SyteDor.Services.KeycardFortis.Checkout(dKC5CO));
                    break;
                
                case "keycard-7-create":
                    KeyCardRequest dKC7RC = JsonConvert.DeserializeObject<KeyCardRequest>(ob.content);
                    response = JsonConvert.SerializeObject(SyteDor.Services.KeycardSyron.Create(dKC7RC));
                    break;
                case "keycard-7-read":
                    KeyCardReadRequest dKC7RR = JsonConvert.DeserializeObject<KeyCardReadRequest>(ob.content);
                    response = JsonConvert.SerializeObject(SyteDor.Services.KeycardSyron.Read(dKC7RR));
                    break;
                case "keycard-7-checkout":
                    KeyCardCheckoutRequest dKC7CO = JsonConvert.DeserializeObject<KeyCardCheckoutRequest>(ob.content);
                    response = JsonConvert.SerializeObject(SyteDor.Services.KeycardSyron.Checkout(dKC7CO));
                    break;

                case "keycard-8-create":
                    KeyCardRequest dKC8RC = JsonConvert.DeserializeObject<KeyCardRequest>(ob.content);
                    // This service takes a second argument, passed as false in all three of its
                    // cases.
                    response = JsonConvert.SerializeObject(SyteDor.Services.KeycardFortisJvd.Create(dKC8RC, false));
                    break;
                case "keycard-8-read":
                    KeyCardReadRequest dKC8RR = JsonConvert.DeserializeObject<KeyCardReadRequest>(ob.content);
                    response = JsonConvert.SerializeObject(SyteDor.Services.KeycardFortisJvd.Read(dKC8RR, false));
                    break;
                case "keycard-8-checkout":
                    KeyCardCheckoutRequest dKC8CO = JsonConvert.DeserializeObject<KeyCardCheckoutRequest>(ob.content);
                    response = JsonConvert.SerializeObject(SyteDor.Services.KeycardFortisJvd.Checkout(dKC8CO, false));
                    break;
                case "keycard-9-create":
                    KeyCardRequest dKC9RC = JsonConvert.DeserializeObject<KeyCardRequest>(ob.content);
                    response = JsonConvert.SerializeObject(SyteDor.Services.KeycardDeluns.Create(dKC9RC));
                    break;
                case "keycard-9-read":
                    KeyCardReadRequest dKC9RR = JsonConvert.DeserializeObject<KeyCardReadRequest>(ob.content);
                    response = JsonConvert.SerializeObject(SyteDor.Services.KeycardDeluns.Read(dKC9RR));
                    break;
                case "keycard-9-checkout":
                    KeyCardCheckoutRequest dKC9CO = JsonConvert.DeserializeObject<KeyCardCheckoutRequest>(ob.content);
                    response = JsonConvert.SerializeObject(SyteDor.Services.KeycardDeluns.Checkout(dKC9CO));
                    break;

                // keycard-9, keycard-10 and keycard-11 call the same service class with the same
                // arguments.
                case "keycard-10-create":
                    KeyCardRequest dKC10RC = JsonConvert.DeserializeObject<KeyCardRequest>(ob.content);
                    response = JsonConvert.SerializeObject(SyteDor.Services.KeycardDeluns.Create(dKC10RC));
                    break;
                case "keycard-10-read":
                    KeyCardReadRequest dKC10RR = JsonConvert.DeserializeObject<KeyCardReadRequest>(ob.content);
                    response = JsonConvert.SerializeObject(SyteDor.Services.KeycardDeluns.Read(dKC10RR));
                    break;
                case "keycard-10-checkout":
                    KeyCardCheckoutRequest dKC10CO = JsonConvert.DeserializeObject<KeyCardCheckoutRequest>(ob.content);
                    response = JsonConvert.SerializeObject(SyteDor.Services.KeycardDeluns.Checkout(dKC10CO));
                    break;

                case "keycard-11-create":
                    KeyCardRequest dKC11RC = JsonConvert.DeserializeObject<KeyCardRequest>(ob.content);
                    response = JsonConvert.SerializeObject(SyteDor.Services.KeycardDeluns.Create(dKC11RC));
                    break;
                case "keycard-11-read":
                    KeyCardReadRequest dKC11RR = JsonConvert.DeserializeObject<KeyCardReadRequest>(ob.content);
                    response = JsonConvert.SerializeObject(SyteDor.Services.KeycardDeluns.Read(dKC11RR));
                    break;
                case "keycard-11-checkout":
                    KeyCardCheckoutRequest dKC11CO = JsonConvert.DeserializeObject<KeyCardCheckoutRequest>(ob.content);
                    response = JsonConvert.SerializeObject(SyteDor.Services.KeycardDeluns.Checkout(dKC11CO));
                    break;
                // Known but does nothing: isValid stays true and response stays empty.
                case "restart":
                    break;
                default:
                    // Unknown or null command types return false, so the message handler sends
                    // nothing.
                    isValid = false;
                    break;

            }
            return (isValid, response);
        }
        #endregion
        /// <summary>
        /// Writes the exception to the console and logs it at Info level; it does not rethrow.
        /// </summary>
        public static void handleError(Exception ex)
        {
            Console.Write(ex);
            _logger.Info(ex);
        }

        /// <summary>
        /// For each topic it sends an unsubscribe, waits 500 ms, sends a subscribe and waits 500 ms
        /// again, so 3 topics take about 3 seconds. The unsubscribe always comes first, so each
        /// reconnect sends a matched pair per topic. A null events list throws inside Task.Run, and
        /// the exception is caught below and logged.
        /// </summary>
        public static async Task handleSubscription() {
            int delay = 500;
            try
            {
                await Task.Run(async () => {
                    foreach (string topic in events)
                    {
                        unsubscribe(topic);
                        await Task.Delay(delay);
                        subscribe(topic);
                        await Task.Delay(delay);
                    }
                });
            } catch (Exception ex) {
                handleError(ex);
            }
        }
    }
}
