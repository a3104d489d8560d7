using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NLog;
using SyteDor.Controllers;

namespace SyteDor.Services
{
    /// <summary>
    /// The exchange that KeycardOnindo, KeycardOnity and KeycardSyron share: a new TCP connection
    /// per call, one STX/ETX-framed command and one reply. A reply starts with its status, then
    /// pipe-separated fields: R room, D check-in, O check-out (yyyyMMddHHmm), N guest name, or E
    /// the encoder's error text.
    /// </summary>
    internal static class KeycardTcp
    {
        public static T Send<T>(T r, string ip, int port, string command, string okStatus) where T : KeyCardResponse
        {
            var log = LogManager.GetCurrentClassLogger();
            try
            {
                // As for Ventaza, the encoder gets a minute to answer, time for the card to be
                // presented.
                using var client = new TcpClient(ip, port) { ReceiveTimeout = 60000, SendTimeout = 5000 };
                NetworkStream stream = client.GetStream();
                byte[] frame = Encoding.ASCII.GetBytes("\x02" + command + "\x03");
                Console.WriteLine("Sending: " + command);
                stream.Write(frame, 0, frame.Length);

                byte[] buffer = new byte[client.ReceiveBufferSize];
                int read = stream.Read(buffer, 0, buffer.Length);
                string reply = Encoding.ASCII.GetString(buffer, 0, read).Trim('\x02', '\x03');

                r.Success = reply.Split('|')[0] == okStatus;
                r.Message = r.Success ? "Received : " + reply : Field(reply, "E") ?? reply;
                if (r.Success && r is KeyCardReadResponse card)
                {
                    card.RoomNumber = Field(reply, "R") ?? "";
                    card.Checkin = Date(Field(reply, "D"));
                    card.Checkout = Date(Field(reply, "O"));
                    // Split at the first space, as for Adel: "Ann Marie Lee" is Ann, Marie Lee.
                    string[] name = (Field(reply, "N") ?? "").Split(' ', 2);
                    card.FirstName = name[0];
                    card.LastName = name.Length > 1 ? name[1] : "";
                }
            }
            catch (Exception ex)
            {
                r.Success = false;
                r.Message = ex.Message;
                log.Info(ex.Message);
            }

            Thread.Sleep(500);
            return r;
        }

        public static string Date(DateTime date) => date.ToString("yyyyMMddHHmm");

        private static DateTime Date(string field) =>
            DateTime.TryParseExact(field, "yyyyMMddHHmm", null, System.Globalization.DateTimeStyles.None, out DateTime date) ? date : DateTime.MinValue;

        /// <summary>
        /// The text of the field after "|" + name up to the next pipe; null when it is absent.
        /// </summary>
        private static string Field(string reply, string name)
        {
            int start = reply.IndexOf("|" + name);
            if (start < 0)
                return null;
            string value = reply.Substring(start + 1 + name.Length);
            return value.Split('|')[0];
        }
    }
}
