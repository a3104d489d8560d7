/*
 * Keeps a long-running WebSocket link to a pub/sub service and answers the commands it delivers.
 * Init starts ConnectWebSocketAsync. That method picks endpoints, reads the token expiry,
 * refreshes a near-expiry token over REST and saves it, then fetches the agent's task list. It
 * opens the socket, subscribes to each task name and to a per-token ping channel, and sends a
 * heartbeat every two minutes until the link drops. Incoming commands go by action name to the POS
 * and keycard services and are answered on the event they name. Failures wait half a second and
 * call Init again.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading.Tasks;
using System.Threading;
using SyteDor.Controllers;
using Websocket.Client;
using Newtonsoft.Json;
using Jose;
using NLog;
using SyteDor.Services;

namespace SyteDor.WSHandler
{
    /// <summary>
    /// Holds only private JSON shapes and static methods; all connection state lives in locals of
    /// ConnectWebSocketAsync and in the closures it builds, so nothing carries over between
    /// attempts except the token passed to Init.
    /// </summary>
    class Program
    {

        /// <summary>
        /// Outgoing frame for the socket. During setup the code sends t = 3 and then t = 2 with a
        /// channel name in e; for replies and heartbeats it sends t = 1, with the message text in
        /// m.
        /// </summary>
        private class WSPayload {
            public int t {get; set;}
            public string e {get; set;}
            public string m {get; set;}
        }

        /// <summary>
        /// Incoming frame, deserialized from each socket message. Only content is read, and it
        /// holds a second JSON document that is parsed again, once as WSContentObj and once as the
        /// request type of the chosen action.
        /// </summary>
        private class WSResponse {
            public string content {get;set;}
            public string created {get;set;}
            /// <summary>
            /// The @ prefix lets the C# keyword event serve as the property name, so it binds to
            /// the JSON key event.
            /// </summary>
            public string @event {get;set;}
            public int id {get;set;}
            public int sender_user_id {get;set;}
            public int status {get;set;}
        }

        /// <summary>
        /// Inner command carried in WSResponse.content: t selects the switch case and e names the
        /// event the reply is published to. The same type builds the pong reply and the heartbeat
        /// body, with only t set.
        /// </summary>
        private class WSContentObj {
            public string t {get; set;}
            public string r {get; set;}
            public string s {get; set;}
            public string e {get; set;}
        }

        /// <summary>
        /// Shape of the agent task list reply; Success and Data.tasks decide what happens next.
        /// </summary>
        private class PMSBackendResp {
            public bool Success {get;set;}
            public string Message {get; set;}
            public PMSBackendData Data {get; set;}
            public string History {get; set;}
            public int Total {get;set;}
            public string DebugInfo {get; set;}
        }

        /// <summary>
        /// Refresh reply. Data is an array and only the first element's token is used; an empty
        /// array counts as a failed refresh.
        /// </summary>
        private class PMSBackendRefreshTokenResp {
            public bool Success {get;set;}
            public PMSBackendData[] Data {get; set;}  
        }

        /// <summary>
        /// Fields read from the token payload; Json.NET binds exp straight into a DateTime.
        /// </summary>
        private class TokenPayload {
            public DateTime exp {get;set;}
            public string hotel_id {get;set;}
        }

        /// <summary>
        /// Shared by both backend replies: the refresh reply fills token and the task list reply
        /// fills tasks.
        /// </summary>
        private class PMSBackendData {
            public string hotel_id {get;set;}
            public string[] tasks {get; set;}
            public string token {get; set;}
        }

        /// <summary>
        /// Public entry point and the target of every retry. Most failure paths await a fresh call
        /// to this method from inside the failing attempt, so those attempts nest. The disconnect
        /// handler starts its call from an event callback instead.
        /// </summary>
        public static async Task Init(string elnetixEnv, string elnetixToken, bool isDevelopment){
            await ConnectWebSocketAsync(elnetixEnv, elnetixToken, isDevelopment);
        }

        /// <summary>
        /// Runs one attempt: choose endpoints, maybe refresh the token, fetch tasks, then connect
        /// and serve until disconnected. elnetixEnv chooses between the two endpoint sets.
        /// isDevelopment only matters in development, where it points REST at a backend on the
        /// local machine.
        /// </summary>
        static async Task ConnectWebSocketAsync(string elnetixEnv, string elnetixToken, bool isDevelopment)
        {
            string WS_CONNECTION_URI = "";
            string REST_CONNECTION_URI = "";

            if (elnetixEnv == "development") {
                WS_CONNECTION_URI = $"wss://dev.pubsub.elnetix.example?token=";
                // Only the REST base changes here; the socket still goes to the development
                // pub/sub host.
                if (isDevelopment){
                    REST_CONNECTION_URI = "http://localhost:6060/sm/";
                } else {
                    REST_CONNECTION_URI = "https://apse1.dev.api.pms.elnetix.example/sm/";
                }
            } else if (elnetixEnv == "production") {
                WS_CONNECTION_URI = $"wss://pubsub.elnetix.example?token=";
                REST_CONNECTION_URI = "https://apse1.api.pms.elnetix.example/sm/";
            }

            NLog.ILogger _logger = LogManager.GetCurrentClassLogger();

            // Reads the payload JSON out of the token. These lines sit outside the try below, so a
            // token whose payload cannot be parsed throws out of Init instead of taking the retry
            // path.
            string request_payload = Jose.JWT.Payload(elnetixToken, true);
            TokenPayload deserialized = JsonConvert.DeserializeObject<TokenPayload>(request_payload);
            DateTime elnetixTokenExpiry = deserialized.exp;
            string elnetixTokenHotelId = deserialized.hotel_id;
            // Days until expiry as a fraction, measured against local time. A token expiring in 3
            // days 12 hours gives 3.5, which is at most 4 and triggers the refresh; 5.0 skips it.
            // An already expired token gives a negative value and also refreshes.
            double timeLeft = (elnetixTokenExpiry - DateTime.Now).TotalDays;
            bool isRefreshToken = timeLeft <= 4; // 4 Days

            // One HttpClient serves both the refresh and the task list requests. Its Token header
            // is set once, from the token passed in, and stays unchanged after a refresh within
            // this attempt.
            using (var httpClient = new HttpClient())
            {   
                try {
                    httpClient.DefaultRequestHeaders.Add("User-Agent", ".NET SyteDor");
                    httpClient.DefaultRequestHeaders.Add("Token", elnetixToken);
                    // HttpClient's own default of 100 seconds, so a stalled backend request fails
                    // into the reinitialize path instead of waiting indefinitely.
                    httpClient.Timeout = TimeSpan.FromSeconds(100);

                    if (isRefreshToken) {
                        Console.Write("Refreshing Token");
                        _logger.Info("Refreshing Token");
                        // POST to auth/token/refresh with a JSON body holding the current token
                        // under the key token.
                        var refreshTokenReq = new HttpRequestMessage(HttpMethod.Post, $"{REST_CONNECTION_URI}auth/token/refresh");

                        Dictionary<string, string> refreshStrToken = new Dictionary<string, string>{
                            {"token", elnetixToken}
                        };

                        var refreshStrToken_json = JsonConvert.SerializeObject(refreshStrToken, Formatting.Indented);
                        var refreshStrToken_content = new StringContent(refreshStrToken_json, Encoding.UTF8, "application/json");
                        refreshTokenReq.Content = refreshStrToken_content; 

                        // Added to the client's default headers, so the task list request later in
                        // this attempt also asks for JSON. It is only added when a refresh
                        // happens.
                        httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                        
                        HttpResponseMessage refreshTokenResp = new HttpResponseMessage();
                        try {
                            refreshTokenResp = await httpClient.SendAsync(refreshTokenReq);
                        } catch (System.Exception ex) {
                            Console.Write(ex);
                            _logger.Info(ex);
                            // Any send failure restarts the whole flow with the old token after
                            // the same short delay as a failed reply.
                            await Task.Delay(500);
                            await Init(elnetixEnv, elnetixToken, isDevelopment);
                            return;
                        }
                        
                        // The body is read whatever the HTTP status; a non-success reply is still
                        // deserialized and judged by its Success field.
                        string refreshTokenRespJsonString = await refreshTokenResp.Content.ReadAsStringAsync();

                        PMSBackendRefreshTokenResp refreshTokenRespDeserialized = JsonConvert.DeserializeObject<PMSBackendRefreshTokenResp>(refreshTokenRespJsonString);

                        // Counts as failure when the body deserializes to null, when Success is
                        // false, or when Data is empty. A missing Data throws on Length and ends
                        // in the outer catch instead.
                        if (refreshTokenRespDeserialized == null || !refreshTokenRespDeserialized.Success || refreshTokenRespDeserialized.Data.Length < 1) {
                            Console.WriteLine("Failed fetch fetch token. Reinitializing.");
                            _logger.Info("Failed fetch fetch token. Reinitializing.");

                            await Task.Delay(500);
                            await Init(elnetixEnv, elnetixToken, isDevelopment);
                            return;
                        } else {
                            // The refreshed token is written back to elnetix-config.json next to
                            // the executable, so the next start reads the new token; every other
                            // key in that file is kept as read.
                            var filePath = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "elnetix-config.json");
                            var json = File.ReadAllText(filePath);
                            // Parsed as a dynamic JSON object, so the token key can be set without
                            // a type for the rest of the file. A missing or unreadable file throws
                            // into the outer catch.
                            dynamic jsonObj = JsonConvert.DeserializeObject(json);
                            
                            PMSBackendData dataRes = refreshTokenRespDeserialized.Data[0];

                            jsonObj["token"] = dataRes.token;
                            // From here on this attempt uses the new token: the task list URL, the
                            // socket URI, the ping channel name and every later retry all take it
                            // from this variable.
                            elnetixToken = dataRes.token;

                            string jsonObjStrRewritten = JsonConvert.SerializeObject(jsonObj, Formatting.Indented);
                            File.WriteAllText(filePath, jsonObjStrRewritten);

                            Console.Write("Token refreshed");
                            _logger.Info("Token refreshed");
                        }
                    }

                    // The path carries only the first 8 characters of the token; a token shorter
                    // than 8 characters throws here and lands in the outer catch, which
                    // reinitializes.
                    var req = new HttpRequestMessage(HttpMethod.Get, $"{REST_CONNECTION_URI}my/agent-task-list/{elnetixToken.Substring(0,8)}/v1");

                    HttpResponseMessage agentTaskListResp = new HttpResponseMessage();
                    // A failed send retries with the token as it now stands, which is the
                    // refreshed one if a refresh just succeeded.
                    try {
                        agentTaskListResp = await httpClient.SendAsync(req);
                    } catch (System.Exception ex) {
                        Console.Write(ex);
                        _logger.Info(ex);
                        await Task.Delay(500);
                        await Init(elnetixEnv, elnetixToken, isDevelopment);
                        return;
                    }
                    
                    // The whole body, task list included, is written to the console and the log
                    // before parsing.
                    string agentTaskListRespJsonString = await agentTaskListResp.Content.ReadAsStringAsync();
                    
                    Console.Write(agentTaskListRespJsonString);
                    _logger.Info(agentTaskListRespJsonString);
                    

                    PMSBackendResp responseData = JsonConvert.DeserializeObject<PMSBackendResp>(agentTaskListRespJsonString);

                    // A null Data or null tasks in a successful response is not guarded and ends
                    // in the outer catch, which retries.
                    if (responseData != null && responseData.Success) {
                        // Init tasks.
                        PMSBackendData agentTaskListData = responseData.Data;

                        // Each name here becomes a channel this connection subscribes to.
                        string[] agentTaskList = agentTaskListData.tasks;

                        List<Task> _runningTasks = new List<Task>();

                        // Websocket.Client calls this factory to build each underlying socket. The
                        // 10 second keep-alive makes the runtime send protocol pings on an idle
                        // link, separate from the two-minute heartbeat sent below.
                        Func<ClientWebSocket> factory = () => new ClientWebSocket
                            {
                                Options =
                                {
                                    KeepAliveInterval = TimeSpan.FromSeconds(10),
                                }
                            };
                        // The token is appended to the query string of the socket URI. Disposing
                        // the client at the end of this block closes it once the heartbeat loop
                        // has ended.
                        using (var clientWs = new WebsocketClient(new Uri($"{WS_CONNECTION_URI}{elnetixToken}"), factory))
                        {

                            // Per-token channel name built from the first 8 characters; a token
                            // beginning abcdefgh12 gives ping_abcdefgh.
                            string pingString = "ping_"+elnetixToken.Substring(0,8);

                            // Flag shared by the disconnect handler and the heartbeat loop: unset
                            // while the connection is live and set on the first disconnect.
                            ManualResetEvent exitEvent = new ManualResetEvent(false);

                            // Null turns off Websocket.Client's reconnect-on-silence timer, so a
                            // quiet link is not dropped for lack of incoming messages.
                            clientWs.ReconnectTimeout = null;
                            // Reconnections only write a log entry; they do not resend any
                            // subscriptions.
                            clientWs.ReconnectionHappened.Subscribe(info =>
                                _logger.Info($"Reconnection happened, type: {info.Type}"));
                            clientWs.DisconnectionHappened.Subscribe( async info => {
                                Console.WriteLine($"Disconnection happened, type: {info.Type}");
                                // The first disconnect ends this connection: it does not
                                // reconnect, the ping loop below stops and a fresh Init makes the
                                // next connection after the same short delay as other retries.
                                if (exitEvent.WaitOne(0))
                                    return;
                                exitEvent.Set();
                                clientWs.IsReconnectionEnabled = false;
                                await Task.Delay(500);
                                await Init(elnetixEnv, elnetixToken, isDevelopment);
                            });
                            // Each text frame is handled on its own: parsed, dispatched by
                            // content.t and answered with one frame. Any parse or service error is
                            // logged, and that frame gets no reply.
                            clientWs.MessageReceived.Subscribe(async msg =>
                            {
                                Console.WriteLine("Done Receive Async..");
                                _logger.Info("Done Receive Async..");
                                string body = msg.Text;

                                Console.WriteLine("Received: " + body);
                                _logger.Info("Received: " + body);

                                try {
                                    WSResponse response = JsonConvert.DeserializeObject<WSResponse>(body);
                                    // content is a JSON string inside the outer JSON, so it is
                                    // parsed a second time; the chosen case parses the same string
                                    // a third time as its typed request.
                                    WSContentObj content = JsonConvert.DeserializeObject<WSContentObj>(response.content);
                                    
                                    Console.WriteLine(content.t);
                                    _logger.Info(content.t);

                                    string responseAction = content.t;
                                    string responseSender = content.s;
                                    string responseEvent = content.e;

                                    bool doResponse = true;
                                    // Each message has its own reply; "restart" answers "success".
                                    string responseMessage = "success";

                                    // Each service call runs inside this handler, and its whole
                                    // result object is serialized as the reply text. The number in
                                    // each keycard action name picks one of three keycard
                                    // services, and all three take the same create, read and
                                    // checkout request types.
                                    switch (responseAction)
                                    {
                                        case "ping":
                                            // The reply to ping is a WSContentObj with only t set
                                            // to pong, sent as JSON text inside m.
                                            WSContentObj pongResObj = new WSContentObj(){
                                                t = "pong"
                                            };
                                            responseMessage = JsonConvert.SerializeObject(pongResObj);
                                            break;
                                        case "pos-send-order":
                                            PrintSendOrderRequest requestPrt1 = JsonConvert.DeserializeObject<PrintSendOrderRequest>(response.content);
                                            responseMessage = JsonConvert.SerializeObject(PosSendOrder.Invoke(requestPrt1));
                                            break;
                                        case "pos-print-bill":
                                            PrintBillRequest requestPrt2 = JsonConvert.DeserializeObject<PrintBillRequest>(response.content);
                                            responseMessage = JsonConvert.SerializeObject(PosPrintBill.Invoke(requestPrt2));
                                            break;
                                        case "keycard-1-create":     //ONINDO
                                            KeyCardRequest requestKey11 = JsonConvert.DeserializeObject<KeyCardRequest>(response.content);
                                            responseMessage = JsonConvert.SerializeObject(KeycardOnindo.Create(requestKey11));
                                            break;
                                        case "keycard-1-read":     //ONINDO
                                            KeyCardReadRequest requestKey21 = JsonConvert.DeserializeObject<KeyCardReadRequest>(response.content);
                                            responseMessage = JsonConvert.SerializeObject(KeycardOnindo.Read(requestKey21));
                                            break;
                                        case "keycard-1-checkout":     //ONINDO
                                            KeyCardCheckoutRequest requestKey31 = JsonConvert.DeserializeObject<KeyCardCheckoutRequest>(response.content);
                                            responseMessage = JsonConvert.SerializeObject(KeycardOnindo.Checkout(requestKey31));
                                            break;
                                        case "keycard-2-create":
                                            KeyCardRequest requestKey12 = JsonConvert.DeserializeObject<KeyCardRequest>(response.content);
                                            responseMessage = JsonConvert.SerializeObject(KeycardVingCard.Create(requestKey12));
                                            break;
                                        case "keycard-2-read":
                                            KeyCardReadRequest requestKey22 = JsonConvert.DeserializeObject<KeyCardReadRequest>(response.content);
                                            responseMessage = JsonConvert.SerializeObject(KeycardVingCard.Read(requestKey22));
                                            break;
                                        case "keycard-2-checkout":
                                            KeyCardCheckoutRequest requestKey32 = JsonConvert.DeserializeObject<KeyCardCheckoutRequest>(response.content);
                                            responseMessage = JsonConvert.SerializeObject(KeycardVingCard.Checkout(requestKey32));
                                            break;
                                        case "keycard-3-create":
                                            KeyCardRequest requestKey13 = JsonConvert.DeserializeObject<KeyCardRequest>(response.content);
                                            responseMessage = JsonConvert.SerializeObject(KeycardOnity.Create(requestKey13));
                                            break;
                                        case "keycard-3-read":
                                            KeyCardReadRequest requestKey23 = JsonConvert.DeserializeObject<KeyCardReadRequest>(response.content);
                                            responseMessage = JsonConvert.SerializeObject(KeycardOnity.Read(requestKey23));
                                            break;
                                        case "keycard-3-checkout":
                                            KeyCardCheckoutRequest requestKey33 = JsonConvert.DeserializeObject<KeyCardCheckoutRequest>(response.content);
                                            responseMessage = JsonConvert.SerializeObject(KeycardOnity.Checkout(requestKey33));
                                            break;
                                        case "restart":
                                            break;
                                        default:
                                            // Unknown actions are logged on receipt but never
                                            // answered.
                                            doResponse = false;
                                            break;
                                    }

                                    if (doResponse) {
                                        // The reply goes out with t = 1 to the event named by the
                                        // incoming content.e. A ping whose e is evt-42 is answered
                                        // with t 1, e evt-42 and m
                                        // {"t":"pong","r":null,"s":null,"e":null}.
                                        WSPayload sendResponseObj = new WSPayload(){
                                            t = 1,
                                            e = responseEvent,
                                            m = responseMessage
                                        };

                                        string sendResponseObjText = JsonConvert.SerializeObject(sendResponseObj);

                                        Console.WriteLine("Sending response");
                                        _logger.Info("Sending response");
                                        // Send queues the text and Websocket.Client writes queued
                                        // messages in the background, so the log line after it
                                        // does not mean the frame has left.
                                        clientWs.Send(sendResponseObjText);
                                        Console.WriteLine("Response sent");
                                        _logger.Info("Response sent");
                                    }
                                } catch (Exception e) {
                                    Console.Write(e);
                                    _logger.Info(e);
                                }
                            });

                            // The handlers above are attached before Start connects, so they are
                            // in place for the first frames and for any early disconnect.
                            await clientWs.Start();

                            // Each Task.Run is awaited before the next, so the channels are set up
                            // one after another at about a second each. Three task names take
                            // about three seconds before the ping channel starts.
                            foreach (var agentTask in agentTaskList)
                            {
                                await Task.Run(async () => {
                                    WSPayload unsubscribeObj = new WSPayload(){
                                        t = 3,
                                        e = $"{agentTask}"
                                    };

                                    string jsonStringUnsub = JsonConvert.SerializeObject(unsubscribeObj);
                                    await Task.Delay(500); // Allowing 'Subscribe' start
                                    clientWs.Send(jsonStringUnsub);
                                    
                                    Console.WriteLine("Unsubscription sent");
                                    _logger.Info("Unsubscription sent");

                                    WSPayload subscribeObj = new WSPayload(){
                                        t = 2,
                                        e = $"{agentTask}"
                                    };

                                    string jsonString = JsonConvert.SerializeObject(subscribeObj);
                                    var data = Encoding.UTF8.GetBytes(jsonString);
                                    await Task.Delay(500); // Allowing 'Subscribe' start

                                    clientWs.Send(jsonString);

                                    Console.WriteLine("SendAsync WS " + jsonString + " ----- " + data);
                                    _logger.Info("SendAsync WS " + jsonString + " ----- " + data);
                                });
                            }

                            // The ping channel gets the same 3-then-2 pair as the task channels,
                            // but with 250 ms waits.
                            WSPayload unsubscribePingObj = new WSPayload(){
                                t = 3,
                                e = $"{pingString}"
                            };

                            string jsonStringPing = JsonConvert.SerializeObject(unsubscribePingObj);
                            await Task.Delay(250);
                            clientWs.Send(jsonStringPing);
                                
                            Console.WriteLine("Unsubscription Ping sent");
                            _logger.Info("Unsubscription Ping sent");

                            WSPayload subscribePingObj = new WSPayload(){
                                t = 2,
                                e = $"{pingString}"
                            };

                            string jsonStringPingAck = JsonConvert.SerializeObject(subscribePingObj);
                            var pingData = Encoding.UTF8.GetBytes(jsonStringPingAck);
                            await Task.Delay(250); // Allowing 'Subscribe' start

                            clientWs.Send(jsonStringPingAck);

                            Console.WriteLine("Register and Subscribe Ping WS " + jsonStringPingAck + " ----- " + pingData);
                            _logger.Info("Register and Subscribe Ping WS " + jsonStringPingAck + " ----- " + pingData);

                            // Looping start; it ends after the next ping once this connection is
                            // disconnected.
                            while (!exitEvent.WaitOne(0))
                            {
                                // Each pass waits two minutes and then sends one heartbeat to the
                                // ping channel, with the channel name as the inner t. Awaiting the
                                // pass keeps only one in flight, so the flag is checked once every
                                // two minutes.
                                await Task.Run(async () => {
                                    WSPayload pingObj = new WSPayload(){
                                        t = 1,
                                        e = $"{pingString}",
                                        m = JsonConvert.SerializeObject(new WSContentObj(){
                                            t = $"{pingString}"
                                        })
                                    };

                                    string jsonString = JsonConvert.SerializeObject(pingObj);
                                    var data = Encoding.UTF8.GetBytes(jsonString);
                                    // 120000 ms is two minutes.
                                    await Task.Delay(120000);

                                    clientWs.Send(jsonString);

                                    Console.WriteLine("SendPING WS " + jsonString + " ----- " + data);
                                    _logger.Info("SendPING WS " + jsonString + " ----- " + data);
                                });
                            }
                        }
                    } else {
                        // Reached when the body parses to null or Success is false; the retry uses
                        // the token as it now stands.
                        Console.WriteLine("Failed fetch task list. Reinitializing.");
                        _logger.Info("Failed fetch task list. Reinitializing.");
                        await Task.Delay(500);
                        await Init(elnetixEnv, elnetixToken, isDevelopment);
                    }
                } catch (Exception e)  {
                    // Catches anything thrown inside the try, from the config file update through
                    // the heartbeat loop, and retries with the token held at that point.
                    Console.Write(e);
                    _logger.Info(e);
                    // A failed setup is retried as a failed task list is.
                    await Task.Delay(500);
                    await Init(elnetixEnv, elnetixToken, isDevelopment);
                }
            }     
        }
    }

}
