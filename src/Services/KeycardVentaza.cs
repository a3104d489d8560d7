/*
 * Drives a Ventaza card encoder over one shared TCP connection kept in static fields. Create, Read
 * and Checkout each take _lock and call EnsureConnected. Each then writes a pipe-separated ASCII
 * command framed by STX and ETX, reads one reply and maps its status code to text through
 * ParseResponseMessage. A one-shot idle timer, pushed back after most exchanges, closes the socket
 * after IdleTimeoutSeconds without use, and the next call reconnects. Exceptions are caught and
 * returned as Success false with the exception message.
 */
using System;
using System.Net.Sockets;
using System.Text;
using SyteDor.Controllers;
using NLog;
using System.Threading;
using System.Linq;
using System.Text.RegularExpressions;

namespace SyteDor.Services
{
    public static class KeycardVentaza
    {
        private static readonly byte[] STX = { 0x02 };
        private static readonly byte[] ETX = { 0x03 };
        private static readonly byte[] RS = { 0x7C };

        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Guards every static connection field. The public methods, EnsureConnected and the idle
        /// timer callback all take it, and because lock is reentrant the nested take in
        /// EnsureConnected does not block.
        /// </summary>
        private static readonly object _lock = new object();

        private static TcpClient _client;
        private static NetworkStream _stream;
        // The encoder that _client is connected to, as "ip:port".
        private static string _endpoint;
        private const int IdleTimeoutSeconds = 30;
        /// <summary>
        /// Replaced on each reset. A callback from a disposed timer that is already running still
        /// rechecks _lastUsed, so recent use keeps the connection open.
        /// </summary>
        private static Timer _idleTimer;
        private static DateTime _lastUsed;

        // TCP connection management

        private static void EnsureConnected(string ip, int port)
        {
            // The callers hold the same lock from here through their command exchange, so two
            // requests never interleave their writes and reads on the shared stream, another
            // request cannot swap the connection under them and the idle timer cannot close it.
            lock (_lock)
            {
                // Connected reflects the last socket operation, so a peer that closed silently
                // still looks connected until a write or read fails. A request for another
                // encoder gets a connection of its own.
                if (_client?.Connected == true && _endpoint == ip + ":" + port)
                {
                    return;
                }

                _client?.Dispose();
                // A 60000 ms ReceiveTimeout gives the encoder a minute to answer before Read
                // throws. LingerOption(true, 0) makes closing reset the connection at once instead
                // of flushing and lingering.
                _client = new TcpClient(ip, port)
                {
                    ReceiveTimeout = 60000,
                    SendTimeout = 5000,
                    LingerState = new LingerOption(true, 0)
                };
                _stream = _client.GetStream();
                _endpoint = ip + ":" + port;
                Logger.Info("Connected to Ventaza device.");
                ResetIdleTimer();
            }
        }

        private static void ResetIdleTimer()
        {
            _lastUsed = DateTime.UtcNow;
            _idleTimer?.Dispose();
            // Fires once after IdleTimeoutSeconds. Taking _lock makes it wait for a running
            // exchange, and it closes only if nothing recorded a use in the meantime. Nulling
            // _client makes the next EnsureConnected reconnect.
            _idleTimer = new Timer(_ =>
            {
                lock (_lock)
                {
                    if ((DateTime.UtcNow - _lastUsed).TotalSeconds >= IdleTimeoutSeconds)
                    {
                        Logger.Info("Idle timeout reached. Closing connection.");
                        _stream?.Close();
                        _client?.Close();
                        _stream = null;
                        _client = null;
                    }
                }
            }, null, IdleTimeoutSeconds * 1000, Timeout.Infinite);
        }


        // Utility functions

        private static string GetAddress(int address) => address < 10 ? "0" + address : address.ToString();

        /// <summary>
        /// Drops * ' " . , _ &amp; # ^ @ | and control characters, then trims, which keeps the pipe
        /// delimiter and STX/ETX out of the N field. A null name throws, and Create reports that as
        /// a failure.
        /// </summary>
        private static string SanitizeGuestName(string name)
        {
            var badChars = new Regex("[*'\".,_&#^@|\\u0000-\\u001F]");
            return badChars.Replace(name, string.Empty).Trim();
        }

        /// <summary>
        /// Drops pipes and control characters so the room number cannot split the command or end
        /// the frame early. A null value becomes an empty string.
        /// </summary>
        private static string StripDelimiters(object value) =>
            Regex.Replace(Convert.ToString(value) ?? string.Empty, @"[|\u0000-\u001F]", string.Empty);

        /// <summary>
        /// Takes the text after the first match of prefix, up to the next pipe or the end:
        /// "…|R101|D…" with "|R" gives "101". A missing prefix gives an empty string.
        /// </summary>
        private static string ExtractField(string data, string prefix)
        {
            int start = data.IndexOf(prefix);
            if (start == -1) return string.Empty;
            string val = data[(start + prefix.Length)..];
            return val.Contains('|') ? val[..val.IndexOf('|')] : val;
        }

        /// <summary>
        /// Splits at the first space only: "X Y Z" gives ("X", "Y Z"). A name with no space gets an
        /// empty last name.
        /// </summary>
        private static (string firstName, string lastName) ParseGuestName(string name)
        {
            int spaceIndex = name.IndexOf(' ');
            if (spaceIndex > -1)
            {
                return (name.Substring(0, spaceIndex), name[(spaceIndex + 1)..]);
            }
            else
            {
                return (name, string.Empty);
            }
        }
        /// <summary>
        /// Reads the first 12 characters as yyyyMMddHHmm, the layout Create writes, and ignores the
        /// rest. Shorter, non-numeric or out-of-range input yields null instead of throwing.
        /// </summary>
        static DateTime? ParseDateTime(string raw)
        {
            if (raw.Length < 12) return null;
            try
            {
                return new DateTime(
                    int.Parse(raw.Substring(0, 4)),
                    int.Parse(raw.Substring(4, 2)),
                    int.Parse(raw.Substring(6, 2)),
                    int.Parse(raw.Substring(8, 2)),
                    int.Parse(raw.Substring(10, 2)),
                    0
                );
            }
            catch
            {
                return null;
            }
        }

        private static string BuildCommand(params string[] segments) =>
            string.Join("|", segments);

        /// <summary>
        /// Strips STX and ETX bytes anywhere in the reply before it is parsed or returned.
        /// </summary>
        private static string RemoveControlCharacters(string input) =>
            Regex.Replace(input, @"[\u0002-\u0003]+", string.Empty);

        // Create keycard

        public static KeyCardResponse Create(KeyCardRequest request)
        {
            var response = new KeyCardResponse { Success = true, Str = request.Str };

            try
            {
                lock (_lock)
                {
                    EnsureConnected(request.DeviceIP, request.DevicePort);
                    // Destination then source, two digits each: addresses 1 and 5 give "0105".
                    // ParseResponseMessage finds the status code right after this string.
                    string ddss = GetAddress(request.DestinationAddress) + GetAddress(request.SourceAddress);
                    string packetType = ddss + "0I";
                    string guest = SanitizeGuestName(request.GuestName);

                    // Door numbers run together with no separator. The value is null when there
                    // are none, so the Where below drops it.
                    string commonArea = request.CommonDoorAccess?.Any() == true
                        ? "C" + string.Join("", request.CommonDoorAccess.Select(cd => cd.interface_door_number))
                        : null;

                    // Each entry is the building number followed by the floor number, and entries
                    // are comma-separated.
                    string liftArea = request.LiftAccess?.Any() == true
                        ? "L" + string.Join(",", request.LiftAccess.Select(cd => cd.interface_building_number + cd.interface_floor_number))
                        : null;

                    //Generate Guest Key String
                    string[] parts = new[]
                    {
                        packetType,
                        "R" + StripDelimiters(request.RoomNumber),
                        "T04",
                        $"D{request.CheckIn:yyyyMMddHHmm}",
                        $"O{request.CheckOut:yyyyMMddHHmm}",
                        "N" + guest,
                        liftArea,
                        commonArea,
                        request.CheckinCode == "G" ? "VD" : "VN" //Generate Card Type
                    }.Where(s => !string.IsNullOrEmpty(s)).ToArray();

                    // Null or empty parts were filtered out above, so unrequested lift and door
                    // fields leave no empty slot between pipes. N stays even for an empty name
                    // because it still holds its letter.
                    string command = BuildCommand(parts);
                    byte[] packet = STX.Concat(Encoding.ASCII.GetBytes(command)).Concat(ETX).ToArray();

                    _stream.Write(packet, 0, packet.Length);
                    _stream.Flush();

                    // One Read of up to ReceiveBufferSize bytes is treated as the whole reply. It
                    // blocks until data arrives or ReceiveTimeout makes it throw.
                    byte[] buffer = new byte[_client.ReceiveBufferSize];
                    int bytes = _stream.Read(buffer, 0, buffer.Length);
                    string received = RemoveControlCharacters(Encoding.ASCII.GetString(buffer, 0, bytes));

                    string result = ParseResponseMessage(received, ddss);
                    // On success the message is the raw reply minus STX and ETX. On failure it is
                    // the code's text.
                    response.Message = result == "successful" ? "Received: " + received : result;
                    response.Success = result == "successful";

                    ResetIdleTimer();
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = ex.Message;
                Logger.Error(ex);
            }

            return response;
        }

        // Read keycard

        public static KeyCardReadResponse Read(KeyCardReadRequest request)
        {
            var response = new KeyCardReadResponse { Success = true, Str = request.Str };

            try
            {
                lock (_lock)
                {
                    EnsureConnected(request.DeviceIP, request.DevicePort);
                    string ddss = GetAddress(request.DestinationAddress) + GetAddress(request.SourceAddress);
                    string packetType = ddss + "0E";
                    byte[] packet = STX.Concat(Encoding.ASCII.GetBytes(packetType)).Concat(ETX).ToArray();

                    _stream.Write(packet, 0, packet.Length);
                    _stream.Flush();

                    byte[] buffer = new byte[_client.ReceiveBufferSize];
                    int bytes = _stream.Read(buffer, 0, buffer.Length);
                    string received = RemoveControlCharacters(Encoding.ASCII.GetString(buffer, 0, bytes));

                    string result = ParseResponseMessage(received, ddss);
                    // An empty card counts as a successful read with no fields filled. This branch
                    // and the failure branch both return before ResetIdleTimer.
                    if (result == "empty card")
                    {
                        response.Success = true;
                        response.Message = result;
                        return response;
                    }

                    if (result != "successful")
                    {
                        response.Success = false;
                        response.Message = result;
                        return response;
                    }

                    response.Message = "Received: " + received;
                    response.RoomNumber = ExtractField(received, "|R");
                    // A missing or malformed D or O field yields DateTime.MinValue rather than an
                    // error.
                    response.Checkin = ParseDateTime(ExtractField(received, "|D")) ?? DateTime.MinValue;
                    response.Checkout = ParseDateTime(ExtractField(received, "|O")) ?? DateTime.MinValue;
                    string guestName = ExtractField(received, "|N");
                    (response.FirstName, response.LastName) = ParseGuestName(guestName);

                    ResetIdleTimer();
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = ex.Message;
                Logger.Error(ex);
            }

            return response;
        }

        // Checkout keycards

        public static KeyCardResponse Checkout(KeyCardCheckoutRequest request)
        {
            var response = new KeyCardResponse { Success = true, Str = request.Str };

            try
            {
                lock (_lock)
                {
                    EnsureConnected(request.DeviceIP, request.DevicePort);
                    string ddss = GetAddress(request.DestinationAddress) + GetAddress(request.SourceAddress);
                    string packetType = ddss + "0B";
                    byte[] packet = STX.Concat(Encoding.ASCII.GetBytes(packetType)).Concat(ETX).ToArray();

                    _stream.Write(packet, 0, packet.Length);
                    _stream.Flush();

                    byte[] buffer = new byte[_client.ReceiveBufferSize];
                    int bytes = _stream.Read(buffer, 0, buffer.Length);
                    string received = RemoveControlCharacters(Encoding.ASCII.GetString(buffer, 0, bytes));

                    string result = ParseResponseMessage(received, ddss);
                    response.Message = result == "successful" ? "Received: " + received : result;
                    response.Success = result == "successful";

                    ResetIdleTimer();
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = ex.Message;
                Logger.Error(ex);
            }

            return response;
        }

        /// <summary>
        /// The code is the text right after ddss, up to the next pipe. With ddss "0105", the reply
        /// "010500|R101" gives "00", which is successful. The +4 matches the length of ddss only
        /// while both addresses are 0 to 99. A reply lacking ddss is matched whole. Codes 0 to 9
        /// map the same with or without a leading zero.
        /// </summary>
        private static string ParseResponseMessage(string response, string ddss)
        {
            string code = response.Contains(ddss)
                ? response.Substring(response.IndexOf(ddss) + 4).Split('|').FirstOrDefault()
                : response;

            return code switch
            {
                "00" or "0" => "successful",
                "01" or "1" => "no card",
                "02" or "2" => "no encoder found",
                "03" or "3" => "invalid card",
                "04" or "4" => "card type error",
                "05" or "5" => "card read/write error",
                "06" or "6" => "com port is not open",
                "07" or "7" => "read query card ok",
                "08" or "8" => "invalid parameter",
                "09" or "9" => "operation not supported",
                "10" => "other error",
                "11" => "port is in use",
                "12" => "communication error",
                "13" => "card is not empty, revoke it first",
                "14" => "failed! card encryption unknown",
                "15" => "operation failed",
                "16" => "unknown error",
                "17" => "room is occupied",
                "18" => "invalid room number",
                "20" => "empty card",
                _ => "unrecognized response"
            };
        }
    }
}
