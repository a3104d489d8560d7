/*
 * Talks to a key card encoder over TCP using a pipe-separated text protocol. Create encodes a
 * guest card, Read asks the encoder for the card's fields, and Checkout sends a checkout for a
 * room. Each call opens its own connection and sends one frame: STX (0x02), a header of a
 * two-digit destination and source address plus a command letter, optional pipe-separated fields,
 * then ETX (0x03). It then takes a single read of the reply, strips the STX/ETX bytes and passes
 * the reply to checkReturn. checkReturn turns the status code that follows the echoed header into
 * text, and only "successful" counts as success. No state is shared between calls, and sockets are
 * closed with zero linger.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Net.WebSockets;
using System.Threading;
using System.Linq;
using System.Net.Sockets;

using SyteDor.Controllers;

using NLog;

namespace SyteDor.Services
{
    internal static class KeycardAdel
    {
        /// <summary>
        /// Decodes the whole array through a StreamReader, which detects a byte-order mark and
        /// otherwise reads it as UTF-8.
        /// </summary>
        private static string BytesToString(byte[] bytes)
        {
            using (MemoryStream stream = new MemoryStream(bytes))
            {
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Builds one address field of the header: 0 to 9 get a leading zero (7 gives "07") and 10
        /// to 99 pass through. 100 or more gives three digits, which moves the four-character
        /// offset that checkReturn relies on.
        /// </summary>
        private static string GetAddress(int address)
        {
            if (address < 10)
            {
                return "0" + address;
            }
            else
            {
                return address.ToString();
            }
        }

        /// <summary>
        /// Encodes a guest card. Success starts true and is cleared on any status other than
        /// "successful" or on any exception inside the try.
        /// </summary>
        public static KeyCardResponse Create(KeyCardRequest request)
        {
            var log = NLog.LogManager.GetCurrentClassLogger();

            byte[] start = new byte[] { 0x02 };
            byte[] stop = new byte[] { 0x03 };
            byte[] pipe = new byte[] { 0x7C };

            // Removes the characters * ' " , . _ & # ^ @ and then trims, so "Room's Guest."
            // becomes "Rooms Guest"; pipes are not removed. GuestName must not be null: this line
            // runs before the try, so the exception would reach the caller.
            var rgx = new Regex("[*'\",._&#^@]");
            var parsedGuestName = rgx.Replace(request.GuestName, string.Empty).Trim();

            var r = new KeyCardResponse() { Success = true, Str = request.Str };
            TcpClient client = null;
            try
            {
                client = new TcpClient(request.DeviceIP, request.DevicePort);
                // Linger on with zero seconds makes Close reset the connection at once instead of
                // shutting down gracefully, and any unsent data is dropped.
                LingerOption lingerOption = new LingerOption(true, 0);
                // As for Ventaza, Create gives the encoder a minute to answer, which covers the time
                // the card takes to be presented and written. Read and Checkout use 5000 ms
                // instead.
                client.ReceiveTimeout = 60000;
                client.SendTimeout = 5000;
                client.LingerState = lingerOption;

                string checkin = "G";
                // An empty or missing CheckinCode falls back to command "G".
                if (!string.IsNullOrEmpty(request.CheckinCode)) { checkin = request.CheckinCode; }

                NetworkStream stream = client.GetStream();

                var d = GetAddress(request.DestinationAddress);
                var s = GetAddress(request.SourceAddress);

                // ddss is the four-character header, destination then source: destination 1 and
                // source 2 give "0102". checkReturn later searches the reply for this same string.
                var ddss = d + s;
                // With the default command, destination 1 and source 2 give "0102G".
                var packetType = ddss + checkin;
                var room = "R" + request.RoomNumber;
                var name = "N" + parsedGuestName;
                // Dates are sent as 12 digits, year down to minute, with no seconds.
                var cin = "D" + request.CheckIn.ToString("yyyyMMddHHmm");
                var cout = "O" + request.CheckOut.ToString("yyyyMMddHHmm");

                // Encoding.ASCII replaces any non-ASCII character, such as an accented letter in
                // the name, with '?'.
                byte[] bpacketType = System.Text.Encoding.ASCII.GetBytes(packetType);
                byte[] broom = System.Text.Encoding.ASCII.GetBytes(room);
                byte[] bname = System.Text.Encoding.ASCII.GetBytes(name);
                byte[] bcin = System.Text.Encoding.ASCII.GetBytes(cin);
                byte[] bcout = System.Text.Encoding.ASCII.GetBytes(cout);

                Console.WriteLine("Sending Create Card: " + packetType + "|" + room + "|" + name + "|" + cin + "|" + cout);

                // Field order is R, N, D, O, each after a pipe: STX 0102G|R101|NRooms Guest|D<12
                // digits>|O<12 digits> ETX.
                byte[] bmsg = start.Concat(bpacketType).Concat(pipe).Concat(broom).Concat(pipe).Concat(bname).Concat(pipe).Concat(bcin).Concat(pipe).Concat(bcout).Concat(stop).ToArray();
                stream.Write(bmsg, 0, bmsg.Length);

                // A single Read returns whatever has arrived, up to ReceiveBufferSize bytes, and
                // blocks for at most the receive timeout. br is the byte count; 0 means the
                // encoder closed the connection, which leaves an empty reply and so a failed
                // status.
                byte[] bdata = new byte[client.ReceiveBufferSize];
                int br = stream.Read(bdata, 0, client.ReceiveBufferSize);

                var data = System.Text.Encoding.ASCII.GetString(bdata, 0, br);

                // Removes every run of STX/ETX bytes wherever it occurs, which leaves the header
                // and the fields as plain text.
                data = System.Text.RegularExpressions.Regex.Replace(data, "[\x02-\x03]+", string.Empty);

                // Any result other than "successful", including "" for a missing or unlisted
                // status, marks the call failed and keeps the status text as Message.
                r.Message = checkReturn(data, ddss);
                if (r.Message != "successful")
                {
                    r.Success = false;
                }
                else
                {
                    // On success the status text is replaced by the raw reply with STX/ETX
                    // removed.
                    r.Message = "Received : " + data;
                }

                // Disconnect(false) marks the socket as not reusable; Close and Dispose then
                // release it.
                client.Client.Disconnect(false);
                client.Close();
                client.Dispose();
            }
            catch (Exception ex)
            {
                // client is null only when the TcpClient constructor failed, for example on a
                // refused connection or an unknown host.
                if (client != null)
                {
                    // A socket that the encoder already reset is not connected, and Disconnect
                    // would throw on it.
                    if (client.Connected)
                        client.Client.Disconnect(false);
                    client.Close();
                    client.Dispose();
                }

                // Timeouts, refused connections and socket errors all end up here and are reported
                // as Success false with the exception text.
                r.Success = false;
                r.Message = ex.Message;

                log.Info(ex.Message);
            }

            // Every path that reaches this line waits 500 ms, failed calls included, so
            // consecutive calls from one thread are at least half a second apart.
            Thread.Sleep(500);

            return r;
        }

        /// <summary>
        /// Sends command "E" and parses the card fields out of the reply. The status is checked
        /// first, so a failed read returns only the status message.
        /// </summary>
        public static KeyCardReadResponse Read(KeyCardReadRequest request)
        {
            var log = NLog.LogManager.GetCurrentClassLogger();

            byte[] start = new byte[] { 0x02 };
            byte[] stop = new byte[] { 0x03 };
            byte[] pipe = new byte[] { 0x7C };

            var r = new KeyCardReadResponse() { Success = true, Str = request.Str };
            TcpClient client = null;
            try
            {
                client = new TcpClient(request.DeviceIP, request.DevicePort);
                LingerOption lingerOption = new LingerOption(true, 0);
                client.ReceiveTimeout = 5000;
                client.SendTimeout = 5000;
                client.LingerState = lingerOption;

                NetworkStream stream = client.GetStream();

                var d = GetAddress(request.DestinationAddress);
                var s = GetAddress(request.SourceAddress);

                var ddss = d + s;

                // A read frame has no fields, just STX, for example "0102E", then ETX.
                var packetType = ddss + "E";

                byte[] bpacketType = System.Text.Encoding.ASCII.GetBytes(packetType);

                Console.WriteLine("Sending Adel Read : " + packetType);

                byte[] bmsg = start.Concat(bpacketType).Concat(stop).ToArray();
                stream.Write(bmsg, 0, bmsg.Length);

                byte[] bdata = new byte[client.ReceiveBufferSize];
                int br = stream.Read(bdata, 0, client.ReceiveBufferSize);

                var data = System.Text.Encoding.ASCII.GetString(bdata, 0, br);
                data = System.Text.RegularExpressions.Regex.Replace(data, "[\x02-\x03]+", string.Empty);
                r.Message = checkReturn(data, ddss);
                if (r.Message != "successful")
                {
                    r.Success = false;
                    // On a failed status this returns immediately and skips the 500 ms wait.
                    client.Client.Disconnect(false);
                    client.Close();
                    client.Dispose();
                    return r;
                }
                else
                {
                    r.Message = "Received : " + data;
                }

                //room number
                if (data.IndexOf("|R") > -1)
                {
                    // Each field is taken from just after the first occurrence of its marker up to
                    // the next pipe, so "...|R101|NRooms Guest" gives "101". A field with no pipe
                    // after it, such as the last one once ETX is stripped, is not read; for the
                    // room, RoomNumber becomes "".
                    r.RoomNumber = data.Substring(data.IndexOf("|R") + 2);
                    if (r.RoomNumber.IndexOf("|") > -1)
                    {
                        r.RoomNumber = r.RoomNumber.Substring(0, r.RoomNumber.IndexOf("|"));
                    }
                    else
                    {
                        r.RoomNumber = "";
                    }
                }

                // With no room the read stops here with Success still true, no dates or name, and
                // no 500 ms wait.
                if (r.RoomNumber.Length == 0)
                {
                    client.Close();
                    return r;
                }

                //checkin
                if (data.IndexOf("|D") > -1)
                {
                    var CheckIn = data.Substring(data.IndexOf("|D") + 2);
                    if (CheckIn.IndexOf("|") > -1)
                    {
                        CheckIn = CheckIn.Substring(0, CheckIn.IndexOf("|"));
                        // The 12 characters split as year 4, month 2, day 2, hour 2 and minute 2.
                        // Fewer characters, non-digits, or a month or day out of range make this
                        // throw, and the catch below reports Success false.
                        DateTime CheckinDate = new DateTime(Convert.ToInt32(CheckIn.Substring(0, 4)), Convert.ToInt32(CheckIn.Substring(4, 2)), Convert.ToInt32(CheckIn.Substring(6, 2)), Convert.ToInt32(CheckIn.Substring(8, 2)), Convert.ToInt32(CheckIn.Substring(10, 2)), 0);
                        r.Checkin = CheckinDate;
                    }
                }

                //checkout
                if (data.IndexOf("|O") > -1)
                {
                    var CheckOut = data.Substring(data.IndexOf("|O") + 2);
                    if (CheckOut.IndexOf("|") > -1)
                    {
                        CheckOut = CheckOut.Substring(0, CheckOut.IndexOf("|"));
                        // Uses the same 12-digit layout as the check-in field.
                        DateTime CheckoutDate = new DateTime(Convert.ToInt32(CheckOut.Substring(0, 4)), Convert.ToInt32(CheckOut.Substring(4, 2)), Convert.ToInt32(CheckOut.Substring(6, 2)), Convert.ToInt32(CheckOut.Substring(8, 2)), Convert.ToInt32(CheckOut.Substring(10, 2)), 0);
                        r.Checkout = CheckoutDate;
                    }
                }

                //guest name
                if (data.IndexOf("|N") > -1)
                {
                    var name = data.Substring(data.IndexOf("|N") + 2);
                    if (name.IndexOf("|") > -1)
                    {
                        name = name.Substring(0, name.IndexOf("|"));
                        // The name is split at its first space only: "Rooms Guest Two" gives
                        // FirstName "Rooms" and LastName "Guest Two". Without a space, LastName is
                        // empty.
                        if (name.IndexOf(" ") > -1)
                        {
                            r.FirstName = name.Substring(0, name.IndexOf(" "));
                            r.LastName = name.Substring(name.IndexOf(" ") + 1);
                        }
                        else
                        {
                            r.FirstName = name;
                            r.LastName = "";
                        }
                    }
                }

                client.Client.Disconnect(false);
                client.Close();
                client.Dispose();
            }
            catch (Exception ex)
            {
                if (client != null)
                {
                    if (client.Connected)
                        client.Client.Disconnect(false);
                    client.Close();
                    client.Dispose();
                }

                r.Success = false;
                r.Message = ex.Message;

                log.Info(ex.Message);
            }

            Thread.Sleep(500);

            return r;
        }

        /// <summary>
        /// Sends command "B" with the room as the only field, STX 0102B|R101 ETX. The status is
        /// handled as in Create, but with a 5000 ms receive timeout.
        /// </summary>
        public static KeyCardResponse Checkout(KeyCardCheckoutRequest request)
        {
            var log = NLog.LogManager.GetCurrentClassLogger();

            byte[] start = new byte[] { 0x02 };
            byte[] stop = new byte[] { 0x03 };
            byte[] pipe = new byte[] { 0x7C };

            var r = new KeyCardReadResponse() { Success = true, Str = request.Str };
            TcpClient client = null;
            try
            {
                client = new TcpClient(request.DeviceIP, request.DevicePort);
                LingerOption lingerOption = new LingerOption(true, 0);
                client.ReceiveTimeout = 5000;
                client.SendTimeout = 5000;
                client.LingerState = lingerOption;

                NetworkStream stream = client.GetStream();

                var d = GetAddress(request.DestinationAddress);
                var s = GetAddress(request.SourceAddress);

                var ddss = d + s;
                var packetType = ddss + "B";

                // A null room still produces the field "R", because interpolation writes null as
                // empty.
                var roomnumber = $"R{request.RoomNumber}";

                byte[] bpacketType = System.Text.Encoding.ASCII.GetBytes(packetType);
                byte[] broomnumber = System.Text.Encoding.ASCII.GetBytes(roomnumber);

                Console.WriteLine("Sending Adel Checkout : " + packetType + "|" + roomnumber);

                byte[] bmsg = start.Concat(bpacketType).Concat(pipe).Concat(broomnumber).Concat(stop).ToArray();
                stream.Write(bmsg, 0, bmsg.Length);

                byte[] bdata = new byte[client.ReceiveBufferSize];
                int br = stream.Read(bdata, 0, client.ReceiveBufferSize);

                var data = System.Text.Encoding.ASCII.GetString(bdata, 0, br);
                data = System.Text.RegularExpressions.Regex.Replace(data, "[\x02-\x03]+", string.Empty);
                r.Message = checkReturn(data, ddss);
                if (r.Message != "successful")
                {
                    r.Success = false;
                }
                else
                {
                    r.Message = "Received : " + data;
                }

                client.Client.Disconnect(false);
                client.Close();
                client.Dispose();
            }
            catch (Exception ex)
            {
                if (client != null)
                {
                    if (client.Connected)
                        client.Client.Disconnect(false);
                    client.Close();
                    client.Dispose();
                }

                r.Success = false;
                r.Message = ex.Message;

                log.Info(ex.Message);
            }

            Thread.Sleep(500);

            return r;
        }

        /// <summary>
        /// Finds the request's header in the reply and reads the status after it: the text from
        /// four characters past the header's start up to the next pipe, or to the end. With ddss
        /// "0102", the reply "01020|R101" yields "0" and so "successful". A reply without the
        /// header gives "".
        /// </summary>
        public static string checkReturn(string str, string ddss)
        {
            string res = "";
            if (str.IndexOf(ddss) > -1)
            {
                res = str.Substring(str.IndexOf(ddss) + 4);
                if (res.IndexOf("|") > -1)
                {
                    res = res.Substring(0, res.IndexOf("|"));
                }
            }
            else
            {
                return "";
            }

            // Codes 0 to 8 and 10 have messages; 9 and any other text fall to the default "",
            // which callers treat as a failure.
            switch (res)
            {
                case "0":
                    return "successful";
                case "1":
                    return "unconfirmed error";
                case "2":
                    return "wrong (invalid) target address";
                case "3":
                    return "invalid command code";
                case "4":
                    return "the room is occupied";
                case "5":
                    return "the encoder is busy";
                case "6":
                    return "invalid room number";
                case "7":
                    return "key code already exits";
                case "8":
                    return "the encoder waits overtime";
                case "10":
                    return "invalid time";
                default:
                    return "";
            }
        }
    }
}
