/*
 * Drives a second encoder protocol, in which a command is a six-character operation code followed
 * by pipe-separated fields, each tagged with one letter. Create, Read and Checkout each build
 * their payload with a generator helper, send it framed by STX and ETX over a new TCP connection,
 * read one reply and pass it to ParseMHLSResponse. That method maps the leading status code to
 * Success and a message, and Read then pulls the room and dates out with ExtractField and
 * ParseDate. With mockResponse set, no connection is made and a ready-made result is returned. The
 * Validate methods rebuild the same payloads, so a payload can be checked against a request
 * without a device.
 */
using NLog;
using SyteDor.Controllers;
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace SyteDor.Services
{
    public class KeycardFortisJvd
    {
        /// <summary>
        /// Gives twelve digits: four for the year, then two each for month, day, hour and minute.
        /// The D and O fields and ParseDate use this same layout.
        /// </summary>
        static string FormatDate(DateTime date)
        {
            return date.ToString("yyyyMMddHHmm");
        }

        /// <summary>
        /// Null becomes "". Every '|' and control character is removed, so a room value cannot add
        /// a field or end the frame early.
        /// </summary>
        static string ProtocolField(object value)
        {
            if (value == null)
                return string.Empty;
            return new string(value.ToString().Where(c => c != '|' && !char.IsControl(c)).ToArray());
        }

        private static readonly byte[] STX = new byte[] { 0x02 }; // Start command
        private static readonly byte[] ETX = new byte[] { 0x03 }; // End command
        private static readonly byte[] RS = new byte[] { 0x7C }; // Separator '|'

        // Issue a keycard for a guest
        public static KeyCardResponse Create(KeyCardRequest request, bool mockResponse = false)
        {
            var logger = LogManager.GetCurrentClassLogger();

            // If mocking is enabled, return a mock success response
            if (mockResponse)
            {
                // The mock path sends nothing. It returns the payload that would have been sent
                // inside Message, so callers can inspect it.
                var mockPayload = GenerateIssueCardPayload(request);
                return new KeyCardResponse
                {
                    Success = true,
                    Message = $"{mockPayload} ---- Mocked Issue Card success response",
                    Str = request.Str
                };
            }

            // This default is returned only when the try block fails before a reply is parsed. In
            // that case the catch block sets it to failed.
            var response = new KeyCardResponse { Success = true, Str = request.Str };
            try
            {
                // The using blocks close the stream and the client on every path, including
                // exceptions. A refused connection throws here and ends in the catch block.
                using (var tcpClient = new TcpClient(request.DeviceIP, request.DevicePort))
                {
                    // Unlike the other encoder class, replies here get only 5 seconds.
                    tcpClient.ReceiveTimeout = 5000;
                    tcpClient.SendTimeout = 5000;

                    using (var networkStream = tcpClient.GetStream())
                    {
                        var command = GenerateIssueCardPayload(request);
                        var commandToSend = STX.Concat(Encoding.ASCII.GetBytes(command)).Concat(ETX).ToArray();

                        logger.Info("Sending Issue Card Command: " + command);
                        networkStream.Write(commandToSend, 0, commandToSend.Length);

                        // Only one Read is made, and only the text it returns is parsed. The reply
                        // is passed on exactly as received.
                        byte[] responseBuffer = new byte[tcpClient.ReceiveBufferSize];
                        int bytesRead = networkStream.Read(responseBuffer, 0, responseBuffer.Length);
                        string receivedData = Encoding.ASCII.GetString(responseBuffer, 0, bytesRead);

                        logger.Info("Received Response: " + receivedData);
                        // The parsed result replaces the default response entirely. Str is copied
                        // back because ParseMHLSResponse does not set it.
                        response = ParseMHLSResponse(receivedData);
                        response.Str = request.Str;
                    }
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = ex.Message;
                logger.Error(ex);
            }

            return response;
        }

        // Read a keycard
        public static KeyCardReadResponse Read(KeyCardReadRequest request, bool mockResponse = false)
        {
            var logger = LogManager.GetCurrentClassLogger();

            if (mockResponse)
            {
                var mockPayload = GenerateReadCardPayload(request);
                // A made-up reply with a success code, room 152, a check-in one day ago and a
                // checkout one day ahead. It goes through the same parsing and extraction as a
                // real reply.
                var receivedData = $"000000|R152|D{DateTime.Now.AddDays(-1):yyyyMMddHHmm}|O{DateTime.Now.AddDays(1):yyyyMMddHHmm}";
                var parsedMockResponse = ParseMHLSResponse(receivedData);

                var mockSuccessResponse = new KeyCardReadResponse
                {
                    Success = parsedMockResponse.Success,
                    Message = parsedMockResponse.Message ?? ""
                };

                // Room and dates are filled only when the reply parsed as a success, the same rule
                // as on the live path.
                if (mockSuccessResponse != null && mockSuccessResponse.Success)
                {
                    mockSuccessResponse.RoomNumber = ExtractField(receivedData, "R");
                    mockSuccessResponse.Checkin = ParseDate(ExtractField(receivedData, "D"));
                    mockSuccessResponse.Checkout = ParseDate(ExtractField(receivedData, "O"));
                }

                return mockSuccessResponse;
            }

            // Kept only if the try block fails before the reply is parsed, and then marked failed
            // in the catch block.
            var response = new KeyCardReadResponse { Success = true, Str = request.Str };
            try
            {
                using (var tcpClient = new TcpClient(request.DeviceIP, request.DevicePort))
                {
                    tcpClient.ReceiveTimeout = 5000;
                    tcpClient.SendTimeout = 5000;

                    using (var networkStream = tcpClient.GetStream())
                    {
                        var command = GenerateReadCardPayload(request);
                        var commandToSend = STX.Concat(Encoding.ASCII.GetBytes(command)).Concat(ETX).ToArray();

                        logger.Info("Sending Read Card Command: " + command);
                        networkStream.Write(commandToSend, 0, commandToSend.Length);

                        byte[] responseBuffer = new byte[tcpClient.ReceiveBufferSize];
                        int bytesRead = networkStream.Read(responseBuffer, 0, responseBuffer.Length);
                        string receivedData = Encoding.ASCII.GetString(responseBuffer, 0, bytesRead);

                        logger.Info("Received Response: " + receivedData);

                        var parsedResponse = ParseMHLSResponse(receivedData);

                        // A fresh response replaces the earlier one, and carries the request's Str
                        // over.
                        response = new KeyCardReadResponse
                        {
                            Success = parsedResponse.Success,
                            Message = parsedResponse.Message,
                            Str = request.Str
                        };

                        // On success, fields missing from the reply leave RoomNumber as "" and
                        // each absent or malformed date as DateTime.MinValue.
                        if (response.Success)
                        {
                            response.RoomNumber = ExtractField(receivedData, "R");
                            response.Checkin = ParseDate(ExtractField(receivedData, "D"));
                            response.Checkout = ParseDate(ExtractField(receivedData, "O"));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = ex.Message;
                logger.Error(ex);
            }

            return response;
        }
        
        /// <summary>
        /// Cancels cards for request.RoomNumber with the "00000B" operation. Success depends only
        /// on the status code in the reply.
        /// </summary>
        public static KeyCardResponse Checkout(KeyCardCheckoutRequest request, bool mockResponse = false)
        {
            var logger = LogManager.GetCurrentClassLogger();

            // If mocking is enabled, return a mock success response
            if (mockResponse)
            {
                var mockPayload = GenerateCheckoutCardPayload(request);
                return new KeyCardResponse
                {
                    Success = true,
                    Message = $"{mockPayload} ---- Mocked Checkout Card success response",
                    Str = request.Str
                };
            }

            var response = new KeyCardResponse { Success = true, Str = request.Str };
            try
            {
                using (var tcpClient = new TcpClient(request.DeviceIP, request.DevicePort))
                {
                    tcpClient.ReceiveTimeout = 5000;
                    tcpClient.SendTimeout = 5000;

                    using (var networkStream = tcpClient.GetStream())
                    {
                        var command = GenerateCheckoutCardPayload(request);
                        var commandToSend = STX.Concat(Encoding.ASCII.GetBytes(command)).Concat(ETX).ToArray();

                        logger.Info("Sending Checkout Card Command: " + command);
                        networkStream.Write(commandToSend, 0, commandToSend.Length);

                        byte[] responseBuffer = new byte[tcpClient.ReceiveBufferSize];
                        int bytesRead = networkStream.Read(responseBuffer, 0, responseBuffer.Length);
                        string receivedData = Encoding.ASCII.GetString(responseBuffer, 0, bytesRead);

                        logger.Info("Received Response: " + receivedData);
                        // The parsed result replaces the default response, and Str is copied back
                        // onto it.
                        response = ParseMHLSResponse(receivedData);
                        response.Str = request.Str;
                    }
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = ex.Message;
                logger.Error(ex);
            }

            return response;
        }

        // Parse the MHLS response to determine success or failure
        private static KeyCardResponse ParseMHLSResponse(string receivedData)
        {
            // Every branch below overwrites both fields, so the raw reply appears in Message only
            // through the final branch.
            var response = new KeyCardResponse { Success = true, Message = receivedData };

            // Parsing based on the received response format
            if (receivedData.StartsWith("000000") || receivedData == "0" || receivedData == "00")
            {
                response.Success = true;
                response.Message = "Operation successful.";
            }
            else if (receivedData.StartsWith("000020") || receivedData.StartsWith("20") && receivedData.IndexOf('|', 0) < 0)
            {
                response.Success = false;
                response.Message = "The card is blank!";
            }
            else if (receivedData.StartsWith("000018") || receivedData.StartsWith("18") && receivedData.IndexOf('|', 0) < 0)
            {
                response.Success = false;
                response.Message = "Invalid room number!";
            }
            else if (receivedData.StartsWith("000017") || receivedData.StartsWith("17") && receivedData.IndexOf('|', 0) < 0)
            {
                response.Success = false;
                response.Message = "The room is occupied!";
            }
            else if (receivedData.StartsWith("000016") || receivedData.StartsWith("16") && receivedData.IndexOf('|', 0) < 0)
            {
                response.Success = false;
                response.Message = "Unknown error!";
            }
            else if (receivedData.StartsWith("000015") || receivedData.StartsWith("15") && receivedData.IndexOf('|', 0) < 0)
            {
                response.Success = false;
                response.Message = "Operating failed!";
            }
            else if (receivedData.StartsWith("000014") || receivedData.StartsWith("14") && receivedData.IndexOf('|', 0) < 0)
            {
                response.Success = false;
                response.Message = "Failed! Card encryption is unknown!";
            }
            else if (receivedData.StartsWith("000013") || receivedData.StartsWith("13") && receivedData.IndexOf('|', 0) < 0)
            {
                response.Success = false;
                response.Message = "Card is not empty, revoke it first!";
            }
            else if (receivedData.StartsWith("000012") || receivedData.StartsWith("12") && receivedData.IndexOf('|', 0) < 0)
            {
                response.Success = false;
                response.Message = "Communication error!";
            }
            else if (receivedData.StartsWith("000011") || receivedData.StartsWith("11") && receivedData.IndexOf('|', 0) < 0)
            {
                response.Success = false;
                response.Message = "Port is in use!";
            }
            else if (receivedData.StartsWith("000010") || receivedData.StartsWith("10") && receivedData.IndexOf('|', 0) < 0)
            {
                response.Success = false;
                response.Message = "Other error!";
            }
            else if (receivedData.StartsWith("000009") || (receivedData.StartsWith("9") || receivedData.StartsWith("09")) && receivedData.IndexOf('|', 0) < 0)
            {
                response.Success = false;
                response.Message = "Operation not supported!";
            }
            else if (receivedData.StartsWith("000008") || (receivedData.StartsWith("8") || receivedData.StartsWith("08")) && receivedData.IndexOf('|', 0) < 0)
            {
                response.Success = false;
                response.Message = "Invalid parameter!";
            }
            else if (receivedData.StartsWith("000007") || (receivedData.StartsWith("7") || receivedData.StartsWith("07")) && receivedData.IndexOf('|', 0) < 0)
            {
                response.Success = false;
                response.Message = "Read Query card ok!";
            }
            else if (receivedData.StartsWith("000006") || (receivedData.StartsWith("6") || receivedData.StartsWith("06")) && receivedData.IndexOf('|', 0) < 0)
            {
                response.Success = false;
                response.Message = "Com Port is not open!";
            }
            else if (receivedData.StartsWith("000005") || (receivedData.StartsWith("5") || receivedData.StartsWith("05")) && receivedData.IndexOf('|', 0) < 0)
            {
                response.Success = false;
                response.Message = "Card read/write error!";
            }
            else if (receivedData.StartsWith("000004") || (receivedData.StartsWith("4") || receivedData.StartsWith("04")) && receivedData.IndexOf('|', 0) < 0)
            {
                response.Success = false;
                response.Message = "Card type error!";
            }
            else if (receivedData.StartsWith("000003") || (receivedData.StartsWith("3") || receivedData.StartsWith("03")) && receivedData.IndexOf('|', 0) < 0)
            {
                response.Success = false;
                response.Message = "Invalid card!";
            }
            else if (receivedData.StartsWith("000002") || (receivedData.StartsWith("2") || receivedData.StartsWith("02")) && receivedData.IndexOf('|', 0) < 0)
            {
                response.Success = false;
                response.Message = "No encoder found!";
            }
            else if (receivedData.StartsWith("000001") || (receivedData.StartsWith("1") || receivedData.StartsWith("01")) && receivedData.IndexOf('|', 0) < 0)
            {
                response.Success = false;
                response.Message = "No card!";
            }
            else
            {
                response.Success = false;
                response.Message = "Unknown error: " + receivedData;
            }

            return response;
        }

        /// <summary>
        /// Returns the text after "|" plus the one-letter tag, up to the next '|' or the end of the
        /// string. The +2 covers the '|' and one tag letter, so longer tags would be cut wrongly.
        /// For example, "000000|R152|D..." with tag "R" gives "152".
        /// </summary>
        private static string ExtractField(string data, string field)
        {
            int index = data.IndexOf("|" + field) + 2;

            // IndexOf returns -1 when the tag is absent, so index becomes 1. Any value under 2
            // therefore means "not found", and "" is returned.
            if (index < 2)
            {
                return string.Empty;
            }

            int endIndex = data.IndexOf('|', index);
            // An empty field, where the next '|' comes straight after the name, gives "".
            return endIndex >= index ? data.Substring(index, endIndex - index) : data.Substring(index);
        }

        /// <summary>
        /// Needs exactly the twelve-digit FormatDate layout. Parsing uses the current culture
        /// because the provider is null.
        /// </summary>
        private static DateTime ParseDate(string dateString)
        {
            if (DateTime.TryParseExact(dateString, "yyyyMMddHHmm", null, System.Globalization.DateTimeStyles.None, out DateTime date))
            {
                return date;
            }

            // An empty or malformed string gives DateTime.MinValue rather than throwing, so
            // callers should treat MinValue as "no date".
            return DateTime.MinValue;
        }

        // Helper method to generate the payload for issuing a keycard
        static string GenerateIssueCardPayload(KeyCardRequest request)
        {
            // The room goes in through ProtocolField, and both dates use FormatDate. The T and C
            // fields are fixed and sent unchanged for every card.
            return $"00000I|R{ProtocolField(request.RoomNumber)}|T04|D{FormatDate(request.CheckIn)}|O{FormatDate(request.CheckOut)}|C010205060910";
        }

        // Helper method to generate the payload for reading a keycard
        static string GenerateReadCardPayload(KeyCardReadRequest request)
        {
            // The read command is a bare operation code. No field of the request is used.
            return $"00000E";
        }

        // Helper method to generate the payload for checking out a keycard
        static string GenerateCheckoutCardPayload(KeyCardCheckoutRequest request)
        {
            // A checkout names only the room.
            return $"00000B|R{ProtocolField(request.RoomNumber)}";
        }

        // Validate an issue card payload
        public static bool ValidatePayload(string payload, KeyCardRequest request)
        {
            var expectedPayload = GenerateIssueCardPayload(request);
            // The comparison ignores case, so a payload differing only in letter case, such as in
            // the room text, still matches.
            return string.Equals(payload, expectedPayload, StringComparison.OrdinalIgnoreCase);
        }

        // Validate a read card payload
        public static bool ValidateReadCardPayload(string payload, KeyCardReadRequest request)
        {
            var expectedPayload = GenerateReadCardPayload(request);
            // Because the read payload is fixed, this is true for any request whenever the payload
            // equals "00000E", ignoring case.
            return string.Equals(payload, expectedPayload, StringComparison.OrdinalIgnoreCase);
        }

        // Validate a checkout card payload
        public static bool ValidateCheckoutCardPayload(string payload, KeyCardCheckoutRequest request)
        {
            var expectedPayload = GenerateCheckoutCardPayload(request);
            // True when the payload is "00000B|R" plus the filtered room number, ignoring case.
            return string.Equals(payload, expectedPayload, StringComparison.OrdinalIgnoreCase);
        }
    }
}
