/*
 * Each public method builds a semicolon-separated command from the request, sends it and takes one
 * reply of at most 256 bytes. It splits the reply on semicolons and finds fields by their
 * two-letter prefixes, such as RC for the result code and ET for error text. Nothing is shared
 * between calls except the ETX array. Create judges success from RC0 alone, while Read and
 * Checkout accept codes 0 and 13 and fail a reply without RC. Every call, failed or not, ends with
 * a 500 ms sleep, and exceptions come back as Success false with their message.
 */
using NLog;
using SyteDor.Controllers;
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SyteDor.Services
{
    /// <summary>
    /// VingCard encoder client that opens a new TCP connection per call and sends
    /// semicolon-separated fields ending with ETX, with no STX. As for Ventaza, the encoder gets a
    /// minute to answer.
    /// </summary>
    class KeycardVingCard
    {
        /// <summary>
        /// Sent as its own one-byte write after every command.
        /// </summary>
        private static byte[] ETX = new byte[] { 0x3 };

        /// <summary>
        /// Removes semicolons and control characters so a room number or name cannot add a field or
        /// end the frame early. Unlike in the Ventaza client, pipes pass through.
        /// </summary>
        private static string StripDelimiters(object value) =>
            Regex.Replace(Convert.ToString(value) ?? string.Empty, @"[;\u0000-\u001F]", string.Empty);
        public static KeyCardResponse Create(KeyCardRequest request)
        {
            ILogger logger = LogManager.GetCurrentClassLogger();
            byte[] STX = new byte[] { 0x02 };
            byte[] RS = new byte[] { 0x7C };
            KeyCardResponse result = new KeyCardResponse { Success = true, Str = request.Str };
            try
            {
                // This sets IsJoin on the caller's own request object, so it stays set after the
                // call. It adds the JR1 field to the command.
                if (request.CheckinCode == "G")
                    request.IsJoin = true;

                // The using blocks close the connection even when a write, read or parse throws.
                using (TcpClient client = new TcpClient(request.DeviceIP, request.DevicePort) { ReceiveTimeout = 60000 })
                {
                    using (NetworkStream stream = client.GetStream())
                    {
                        // The name is split on single spaces. One word fills both first and last
                        // name, and "X Y Z" gives X and "Y Z". A doubled space leaves an empty
                        // entry, so "X  Y" gives the last name " Y". A null GuestName throws, and
                        // the catch reports it.
                        string[] p = request.GuestName.Trim().Split(" ");
                        string firstname = "";
                        string lastname = "";
                        if (p.Length == 1)
                        {
                            firstname = p[0];
                            lastname = p[0];
                        }
                        else if (p.Length > 1)
                        {
                            firstname = p[0];
                            lastname = string.Join(" ", p.Skip(1));
                        }

                        // Only the room and the names are stripped; the address and dates go in as
                        // formatted. A NumberOfCard below 2, zero and negatives included, becomes
                        // NC1.
                        string command = $"CCA;EA{request.DestinationAddress};" +
                            $"GR{StripDelimiters(request.RoomNumber)};" +
                            $"CI{request.CheckIn.ToString("yyyyMMddHHmm")};" +
                            $"UF{StripDelimiters(firstname)};" +
                            $"US{StripDelimiters(lastname)};" +
                            $"CO{request.CheckOut.ToString("yyyyMMddHHmm")};" +
                            $"{(request.IsJoin ? "JR1;" : string.Empty)}" +
                            $"NC{(request.NumberOfCard < 2 ? 1 : request.NumberOfCard)};" +
                            $"AM1;";

                        byte[] packet = Encoding.ASCII.GetBytes(command);
                        stream.Write(packet, 0, packet.Length);
                        stream.Write(ETX, 0, 1);

                        // The first Read of up to 256 bytes is taken as the whole reply. It blocks
                        // until data arrives or the 60 second ReceiveTimeout throws into the
                        // catch.
                        Byte[] response = new Byte[256];
                        String responseData = String.Empty;

                        int bytes = stream.Read(response, 0, response.Length);
                        responseData = System.Text.Encoding.ASCII.GetString(response, 0, bytes);

                        Console.WriteLine("Received: {0}", responseData);
                        // Success rests on the substring RC0 in the raw reply. Any other reply is
                        // split into fields to get its code and ET text.
                        if (responseData.Contains("RC0"))
                        {
                            result.Success = true;
                            result.Code = 0;
                        }
                        else
                        {
                            result.Success = false;
                            string[] r = responseData.Split(";");
                            string rc = r.Where(x => x.StartsWith("RC")).FirstOrDefault();
                            if (!string.IsNullOrEmpty(rc))
                            {
                                // rc[2..] drops the prefix, so "RC12" gives 12. A non-numeric
                                // remainder throws FormatException, which the catch turns into a
                                // failure carrying that exception's message.
                                result.Code = Convert.ToInt32(rc[2..]);
                            }
                            string et = r.Where(x => x.StartsWith("ET")).FirstOrDefault();
                            if (!string.IsNullOrEmpty(et))
                            {
                                result.Message = et[2..];
                            }
                            else
                            {
                                result.Message = "unknown error";
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, at Info level, without the stack trace.
                result.Success = false;
                result.Message = ex.Message;
                logger.Info(ex.Message);
            }
            // Runs after every call, failures included, and blocks the calling thread for 500 ms.
            Thread.Sleep(500);
            return result;
        }

        public static KeyCardReadResponse Read(KeyCardReadRequest request)
        {
            ILogger logger = LogManager.GetCurrentClassLogger();
            KeyCardReadResponse result = new KeyCardReadResponse { Success = true, Str = request.Str };
            try
            {
                using (TcpClient client = new TcpClient(request.DeviceIP, request.DevicePort) { ReceiveTimeout = 60000 })
                {
                    using (NetworkStream stream = client.GetStream())
                    {
                        // EA carries the destination address and TA the source address. Unlike in
                        // Create, the last field has no trailing semicolon before ETX.
                        string command = $"CCB" +
                            $";EA{request.DestinationAddress}" +
                            $";TA{request.SourceAddress}" +
                            $";AM1";

                        byte[] packet = Encoding.ASCII.GetBytes(command);
                        stream.Write(packet, 0, packet.Length);
                        stream.Write(ETX, 0, 1);

                        Byte[] response = new Byte[256];
                        String responseData = String.Empty;

                        int bytes = stream.Read(response, 0, response.Length);
                        responseData = System.Text.Encoding.ASCII.GetString(response, 0, bytes);

                        Console.WriteLine("Received: {0}", responseData);

                        string[] r = responseData.Split(";");
                        string rc = r.Where(x => x.StartsWith("RC")).FirstOrDefault();
                        if (!string.IsNullOrEmpty(rc))
                        {
                            result.Code = Convert.ToInt32(rc[2..]);
                        }
                        // Code 13 also counts as success here. A reply without an RC field
                        // confirms nothing and is a failure.
                        result.Success = !string.IsNullOrEmpty(rc) && (result.Code == 0 || result.Code == 13);

                        // Message is the ET text or "unknown", on success as well as failure.
                        string et = r.Where(x => x.StartsWith("ET")).FirstOrDefault();
                        if (!string.IsNullOrEmpty(et))
                        {
                            result.Message = et[2..];
                        }
                        else
                        {
                            result.Message = "unknown";
                        }

                        // CI and CO must match yyyyMMddHHmm exactly, and ParseExact with a null
                        // provider uses the current culture. A malformed value throws, which fails
                        // the whole read even after RC0 and leaves any fields set before it.
                        string ci = r.Where(x => x.StartsWith("CI")).FirstOrDefault();
                        if (!string.IsNullOrEmpty(ci))
                        {
                            result.Checkin = DateTime.ParseExact(ci[2..], "yyyyMMddHHmm", null);
                        }

                        string co = r.Where(x => x.StartsWith("CO")).FirstOrDefault();
                        if (!string.IsNullOrEmpty(co))
                        {
                            result.Checkout = DateTime.ParseExact(co[2..], "yyyyMMddHHmm", null);
                        }

                        // Each field takes the first segment with its prefix. A missing segment
                        // leaves the property at its default.
                        string gr = r.Where(x => x.StartsWith("GR")).FirstOrDefault();
                        if (!string.IsNullOrEmpty(gr))
                        {
                            result.RoomNumber = gr[2..];
                        }

                        string us = r.Where(x => x.StartsWith("US")).FirstOrDefault();
                        if (!string.IsNullOrEmpty(us))
                        {
                            result.LastName = us[2..];
                        }

                        string uf = r.Where(x => x.StartsWith("UF")).FirstOrDefault();
                        if (!string.IsNullOrEmpty(uf))
                        {
                            result.FirstName = uf[2..];
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                logger.Info(ex.Message);
            }
            Thread.Sleep(500);
            return result;
        }

        public static KeyCardResponse Checkout(KeyCardCheckoutRequest request)
        {
            ILogger logger = LogManager.GetCurrentClassLogger();
            KeyCardResponse result = new KeyCardResponse { Success = true, Str = request.Str };
            try
            {
                using (TcpClient client = new TcpClient(request.DeviceIP, request.DevicePort) { ReceiveTimeout = 60000 })
                {
                    using (NetworkStream stream = client.GetStream())
                    {
                        // EA is always 0 here rather than the request's address, and the room
                        // number is the only request value sent.
                        string command = $"CCG" +
                            $";EA0" +
                            $";GR{StripDelimiters(request.RoomNumber)}" +
                            $";AM1";

                        byte[] packet = Encoding.ASCII.GetBytes(command);
                        stream.Write(packet, 0, packet.Length);
                        stream.Write(ETX, 0, 1);

                        Byte[] response = new Byte[256];
                        String responseData = String.Empty;

                        int bytes = stream.Read(response, 0, response.Length);
                        responseData = System.Text.Encoding.ASCII.GetString(response, 0, bytes);

                        Console.WriteLine("Received: {0}", responseData);

                        string[] r = responseData.Split(";");
                        string rc = r.Where(x => x.StartsWith("RC")).FirstOrDefault();
                        if (!string.IsNullOrEmpty(rc))
                        {
                            result.Code = Convert.ToInt32(rc[2..]);
                        }
                        result.Success = !string.IsNullOrEmpty(rc) && (result.Code == 0 || result.Code == 13);


                        // On success without an ET field, Message stays unset; only failures fall
                        // back to "unknown".
                        string et = r.Where(x => x.StartsWith("ET")).FirstOrDefault();
                        if (!string.IsNullOrEmpty(et))
                        {
                            result.Message = et[2..];
                        }
                        else if (!result.Success)
                        {
                            result.Message = "unknown";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                logger.Info(ex.Message);
            }
            Thread.Sleep(500);
            return result;
        }
    }
}
