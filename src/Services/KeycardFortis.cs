/*
 * Talks to a keycard encoder over TCP using a pipe-separated text protocol. Create encodes guest
 * cards, Read decodes the card on the encoder into room, stay dates and guest name, and Checkout
 * cancels a room's cards. Each public method opens its own connection, sends one command framed by
 * STX and ETX and built from two-letter field tags, reads a single reply and closes the socket, so
 * the calls share no state and need no particular order. Request values pass through ProtocolField
 * so they cannot break the framing. Failures inside the connection block are caught and turned
 * into Success false carrying the exception message.
 */
using NLog;
using SyteDor.Controllers;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace SyteDor.Services
{
    class KeycardFortis
    {
        /// <summary>
        /// Decodes the bytes with StreamReader's default, which is UTF-8 unless a byte order mark
        /// says otherwise. An empty array gives "".
        /// </summary>
        static string BytesToString(byte[] bytes)
        {
            using (MemoryStream stream = new MemoryStream(bytes))
            using (StreamReader streamReader = new StreamReader(stream))
                return streamReader.ReadToEnd();
        }
        /// <summary>
        /// Pads one-digit values to two characters: 7 gives "07" and 12 gives "12".
        /// </summary>
        static string GetAddress(int address)
        {
            return address < 10 ? $"0{address}" : address.ToString();
        }
        /// <summary>
        /// Null becomes "". Every '|' and control character is dropped, so a value cannot add a
        /// field or end the frame early. For example, "12|3" becomes "123".
        /// </summary>
        static string ProtocolField(object value)
        {
            if (value == null)
                return string.Empty;
            return new string(value.ToString().Where(c => c != '|' && !char.IsControl(c)).ToArray());
        }
        
        /// <summary>
        /// Writes NumberOfCard keycards for one room and stay. Success stays true unless the reply
        /// is empty, contains "|ASFX" or an exception is thrown, so any other reply counts as
        /// success.
        /// </summary>
        public static KeyCardResponse Create(KeyCardRequest request)
        {
            var logger = LogManager.GetCurrentClassLogger();

            // These are the frame markers that surround every command. RS holds the same '|' that
            // the command strings already contain as text.
            byte[] STX = new byte[] { 0x02 };
            byte[] ETX = new byte[] { 0x03 };
            byte[] RS = new byte[] { 0x7C };

            // Strips these punctuation marks, including '|', from the guest name before it is
            // placed in the GN field.
            Regex rgx = new Regex("[*'\".,_&#^@|]");
            // This runs before the try, so a null GuestName makes Regex.Replace throw to the
            // caller instead of producing a failed response.
            string guestName = rgx.Replace(request.GuestName, string.Empty).Trim();

            // Starts as success. Only the reply checks below or the catch block set it to false.
            var response = new KeyCardResponse
            {
                Success = true,
                Str = request.Str
            };

            TcpClient tcpClient = null;
            try
            {
                tcpClient = new TcpClient(request.DeviceIP, request.DevicePort);
                // Linger on with a zero timeout makes Close reset the connection at once, without
                // a graceful shutdown.
                LingerOption lingerOption = new LingerOption(true, 0);
                // As for Ventaza, the encoder gets a minute to answer, time for the card to be
                // presented; the send side is limited to 5 seconds.
                tcpClient.ReceiveTimeout = 60000;
                tcpClient.SendTimeout = 5000;
                tcpClient.LingerState = lingerOption;

                // Only the code "G" maps to key type "D". Anything else, including null, sends
                // "N".
                string CheckinCode = "N";
                if (request.CheckinCode == "G")
                {
                    CheckinCode = "D";
                }

                var networkStream = tcpClient.GetStream();
                string KR = "KR";
                // Sends the card count unfiltered. Because it is a number it cannot carry '|'.
                string K = "K#" + request.NumberOfCard.ToString();
                string KC = "KC" + ProtocolField(request.DestinationAddress);
                string RN = "RN" + ProtocolField(request.RoomNumber);
                string WS = "WS" + ProtocolField(request.WorkstationID);
                string KT = "KT" + CheckinCode;
                // GA and GD carry the stay dates as six digits, two each for year, month and day.
                // DT carries only the checkout time as hours and minutes.
                string GA = "GA" + request.CheckIn.ToString("yyMMdd");
                string GD = "GD" + request.CheckOut.ToString("yyMMdd");
                string DT = "DT" + request.CheckOut.ToString("HHmm");
                string GN = "GN" + guestName;
                // DA and TI stamp the command with the local time it was built, not with the stay.
                DateTime dt = DateTime.Now;
                string DA = "DA" + dt.ToString("yyMMdd");
                string TI = "TI" + dt.ToString("HHmmss");

                // Fields are joined by '|' and the command ends with a trailing '|'. The field
                // order here is the order the encoder receives.
                string command = $"{KR}|{K}|{KC}|{RN}|{WS}|{KT}|{GA}|{GD}|{DT}|{GN}|{DA}|{TI}|";
                // ASCII encoding turns any non-ASCII letter left in the guest name into '?'.
                byte[] commandBytes = Encoding.ASCII.GetBytes(command);
                Console.WriteLine("Sending Create Card: " + command);
                // Wraps the command as STX, the command text, then ETX.
                var commandToSend = STX.Concat(commandBytes).Concat(ETX).ToArray();
                networkStream.Write(commandToSend, 0, commandToSend.Length);

                // Only one Read is made. It returns whatever has arrived, up to ReceiveBufferSize
                // bytes, and only that text is judged. A read that passes ReceiveTimeout throws
                // and ends in the catch block.
                byte[] fbytes = new byte[tcpClient.ReceiveBufferSize];
                int fbytesRead = networkStream.Read(fbytes, 0, tcpClient.ReceiveBufferSize);
                string receivedData = Encoding.ASCII.GetString(fbytes, 0, fbytesRead);

                response.Message = "Received : " + receivedData;
                // An encoder that closes the connection without a reply has confirmed nothing.
                if (fbytesRead == 0 || receivedData.IndexOf("|ASFX") > -1)
                {
                    response.Success = false;
                    response.Message = "Failed: command return " + receivedData;
                }

                // On the normal path the socket is shut down and released here, before the pause
                // below.
                tcpClient.Client.Disconnect(false);
                tcpClient.Close();
                tcpClient.Dispose();
            }
            catch (Exception ex)
            {
                // Cleanup here runs on any failure after the connection opened. A socket that the
                // encoder already reset is not connected, and Disconnect would throw on it.
                if(tcpClient != null)
                {
                    if (tcpClient.Connected)
                        tcpClient.Client.Disconnect(false);
                    tcpClient.Close();
                    tcpClient.Dispose();
                }
                response.Success = false;
                response.Message = ex.Message;
                logger.Info(ex.Message);
            }

            // Every return from Create waits 500 ms, whether the call succeeded or failed.
            System.Threading.Thread.Sleep(500);
            return response;
        }

        /// <summary>
        /// Reads the card on the encoder and fills RoomNumber, Checkout, Checkin, FirstName and
        /// LastName from the reply. Success needs "|ASOK" in the reply.
        /// </summary>
        public static KeyCardReadResponse Read(KeyCardReadRequest request)
        {
            var logger = LogManager.GetCurrentClassLogger();

            byte[] STX = new byte[] { 0x02 };
            byte[] ETX = new byte[] { 0x03 };
            byte[] RS = new byte[] { 0x7C };

            var response = new KeyCardReadResponse
            {
                Success = true,
                Str = request.Str
            };

            TcpClient tcpClient = null;
            try
            {
                tcpClient = new TcpClient(request.DeviceIP, request.DevicePort);
                LingerOption lingerOption = new LingerOption(true, 0);
                tcpClient.ReceiveTimeout = 60000;
                tcpClient.SendTimeout = 5000;
                tcpClient.LingerState = lingerOption;

                
                var networkStream = tcpClient.GetStream();
                
                // The same local timestamp supplies both DA and TI, so the two fields agree.
                DateTime dt = DateTime.Now;
                string KZ = "KZ";
                string KC = "KC" + ProtocolField(request.DestinationAddress);
                string WS = "WS" + ProtocolField(request.WorkstationID);
                string DA = "DA" + dt.ToString("yyMMdd");
                string TI = "TI" + dt.ToString("HHmmss");

                // The read command carries no room or guest. It asks the encoder for the card it
                // holds.
                string command = $"{KZ}|{KC}|{WS}|{DA}|{TI}|";
                byte[] commandBytes = Encoding.ASCII.GetBytes(command);
                Console.WriteLine("Sending Fortis Read : " + command);
                var commandToSend = STX.Concat(commandBytes).Concat(ETX).ToArray();
                networkStream.Write(commandToSend, 0, commandToSend.Length);
                byte[] fbytes = new byte[tcpClient.ReceiveBufferSize];
                int fbytesRead = networkStream.Read(fbytes, 0, tcpClient.ReceiveBufferSize);
                string receivedData = Encoding.ASCII.GetString(fbytes, 0, fbytesRead);
                response.Message = "Received : " + receivedData;

                // Drops one leading character and the last two, which removes the framing around
                // the reply. A reply shorter than three characters makes Substring throw, and the
                // catch block reports failure.
                receivedData = receivedData.Substring(1, receivedData.Length - 2 - 1);
                // Fields are found by searching for a '|' followed by the tag, so each tag matches
                // at its first occurrence anywhere in the reply.
                if (receivedData.IndexOf("|ASOK") > -1)
                {
                    // The room number is the text after "|RN" up to the next '|'. If no '|'
                    // follows, the room is treated as empty.
                    if (receivedData.IndexOf("|RN") > -1)
                    {
                        response.RoomNumber = receivedData.Substring(receivedData.IndexOf("|RN") + 3);
                        if (response.RoomNumber.IndexOf("|") > -1)
                        {
                            response.RoomNumber = response.RoomNumber.Substring(0, response.RoomNumber.IndexOf("|"));
                        }
                        else
                        {
                            response.RoomNumber = "";
                        }
                    }
                    // With no room number, the method returns at once with Success still true.
                    // Dates and name stay unset, and the pause below is skipped.
                    if (response.RoomNumber.Length == 0)
                    {
                        tcpClient.Close();
                        
                        return response;
                    }
                    
                        
                    // The checkout time is built only when both GD and DT are present. The year is
                    // "20" plus the two-digit year, followed by month and day, and DT supplies the
                    // hour and minute. Digits that do not parse, or a date that does not exist,
                    // throw into the catch block.
                    if (receivedData.IndexOf("|GD") > -1 && receivedData.IndexOf("|DT") > -1)
                    {
                        string GD = receivedData.Substring(receivedData.IndexOf("|GD") + 3);
                        string DT = receivedData.Substring(receivedData.IndexOf("|DT") + 3);
                        if (GD.IndexOf("|") > -1)
                        {
                            GD = GD.Substring(0, GD.IndexOf("|"));
                        }
                        if (DT.IndexOf("|") > -1)
                        {
                            DT = DT.Substring(0, DT.IndexOf("|"));
                        }

                        DateTime checkOut = new DateTime(Convert.ToInt32("20" + GD.Substring(0, 2)),
                                Convert.ToInt32(GD.Substring(2, 2)),
                                Convert.ToInt32(GD.Substring(4, 2)),
                                Convert.ToInt32(DT.Substring(0, 2)),
                                Convert.ToInt32(DT.Substring(3, 2)),
                                0
                            );
                        
                        response.Checkout = checkOut;
                    }
                    // Here DA and TI are reused to hold the card's own issue fields, which become
                    // Checkin. They are parsed the same way as GD and DT.
                    if (receivedData.IndexOf("|DA") > -1 && receivedData.IndexOf("|TI") > -1)
                    {
                        DA = receivedData.Substring(receivedData.IndexOf("|DA") + 3);
                        TI = receivedData.Substring(receivedData.IndexOf("|TI") + 3);
                        if (DA.IndexOf("|") > -1)
                        {
                            DA = DA.Substring(0, DA.IndexOf("|"));
                        }
                        if (TI.IndexOf("|") > -1)
                        {
                            TI = TI.Substring(0, TI.IndexOf("|"));
                        }

                        DateTime checkIn = new DateTime(Convert.ToInt32("20" + DA.Substring(0, 2)),
                                Convert.ToInt32(DA.Substring(2, 2)),
                                Convert.ToInt32(DA.Substring(4, 2)),
                                Convert.ToInt32(TI.Substring(0, 2)),
                                Convert.ToInt32(TI.Substring(3, 2)),
                                0
                            );

                        response.Checkin = checkIn;
                    }

                    // Name
                    if (receivedData.IndexOf("|GN") > -1)
                    {
                        // The name is split at its first space. For "X Y Z", FirstName is "X" and
                        // LastName is "Y Z". The name is set only when a '|' ends the GN field.
                        string GN = receivedData.Substring(receivedData.IndexOf("|GN") + 3);
                        if (GN.IndexOf("|") > -1)
                        {
                            GN = GN.Substring(0, GN.IndexOf("|"));
                            if (GN.IndexOf(" ") > -1)
                            {
                                response.FirstName = GN.Substring(0, GN.IndexOf(" "));
                                response.LastName = GN.Substring(GN.IndexOf(" ") + 1);
                            }
                            else
                            {
                                response.FirstName = GN;
                                response.LastName = "";
                            }
                        }
                    }
                }
                else {
                    // Any reply without "|ASOK" counts as a failure, and Message shows the trimmed
                    // reply.
                    response.Success = false;
                    response.Message = "Failed: command return " + receivedData;
                }

               
                tcpClient.Client.Disconnect(false);
                tcpClient.Close();
                tcpClient.Dispose();
            
            }
            catch (Exception ex)
            {
                if (tcpClient != null)
                {
                    if (tcpClient.Connected)
                        tcpClient.Client.Disconnect(false);
                    tcpClient.Close();
                    tcpClient.Dispose();
                }
                response.Success = false;
                response.Message = ex.Message;
                logger.Info(ex.Message);
            }

            System.Threading.Thread.Sleep(500);
            return response;
        }

        /// <summary>
        /// Cancels the cards for a room. Success is judged only by a reply that came and holds no
        /// "|ASFX", as in Create.
        /// </summary>
        public static KeyCardResponse Checkout(KeyCardCheckoutRequest request)
        {
            var logger = LogManager.GetCurrentClassLogger();

            byte[] STX = new byte[] { 0x02 };
            byte[] ETX = new byte[] { 0x03 };
            byte[] RS = new byte[] { 0x7C };

            // A KeyCardReadResponse is built and returned as a KeyCardResponse. The compiler
            // accepts this only if the first type derives from the second, so no read fields are
            // filled here.
            var response = new KeyCardReadResponse
            {
                Success = true,
                Str = request.Str
            };

            TcpClient tcpClient = null;
            try
            {
                tcpClient = new TcpClient(request.DeviceIP, request.DevicePort);
                LingerOption lingerOption = new LingerOption(true, 0);
                tcpClient.ReceiveTimeout = 60000;
                tcpClient.SendTimeout = 5000;
                tcpClient.LingerState = lingerOption;

                var networkStream = tcpClient.GetStream();
                string KD = "KD";
                string KC = "KC" + ProtocolField(request.DestinationAddress);
                string RN = "RN" + ProtocolField(request.RoomNumber);
                string WS = "WS" + ProtocolField(request.WorkstationID);
                DateTime dt = DateTime.Now;
                string DA = "DA" + dt.ToString("yyMMdd");
                string TI = "TI" + dt.ToString("HHmmss");

                // In this command WS comes before KC, while Create and Read send KC first.
                string command = $"{KD}|{WS}|{KC}|{RN}|{DA}|{TI}|";
                byte[] commandBytes = Encoding.ASCII.GetBytes(command);
                Console.WriteLine("Sending Fortis Checkout : " + command);
                var commandToSend = STX.Concat(commandBytes).Concat(ETX).ToArray();
                networkStream.Write(commandToSend, 0, commandToSend.Length);

                byte[] fbytes = new byte[tcpClient.ReceiveBufferSize];
                int fbytesRead = networkStream.Read(fbytes, 0, tcpClient.ReceiveBufferSize);
                string receivedData = Encoding.ASCII.GetString(fbytes, 0, fbytesRead);

                response.Message = "Received : " + receivedData;
                // An encoder that closes the connection without a reply has confirmed nothing.
                if (fbytesRead == 0 || receivedData.IndexOf("|ASFX") > -1)
                {
                    response.Success = false;
                    response.Message = "Failed: command return " + receivedData;
                }

               
                tcpClient.Client.Disconnect(false);
                tcpClient.Close();
                tcpClient.Dispose();
            }
            catch (Exception ex)
            {
                if (tcpClient != null)
                {
                    if (tcpClient.Connected)
                        tcpClient.Client.Disconnect(false);
                    tcpClient.Close();
                    tcpClient.Dispose();
                }
                response.Success = false;
                response.Message = ex.Message;
                logger.Info(ex.Message);
            }

            System.Threading.Thread.Sleep(500);
            return response;
        }
    }
}
