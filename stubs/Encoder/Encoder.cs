// Stand-in for a hotel key-card encoder on the network: it listens on a port as one vendor's
// encoder (adel, fortis, fortisjvd, ventaza, vingcard, onity, onindo, syron), keeps the card last
// written, answers a read with it in that vendor's reply form and empties it on checkout.
// Start: dotnet run --project stubs/Encoder -- VENDOR PORT
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SyteDor.Stubs
{
    public class Encoder
    {
        private const string STX = "\x02", ETX = "\x03";

        private readonly string _vendor;
        private readonly TcpListener _listener;
        private bool _held;
        private string _room, _name;
        private DateTime _checkIn, _checkOut;

        public static void Main(string[] args)
        {
            var encoder = new Encoder(args[0], int.Parse(args[1]));
            Console.WriteLine($"{args[0]} encoder listening on 127.0.0.1:{encoder.Port}");
            Thread.Sleep(Timeout.Infinite);
        }

        public Encoder(string vendor, int port)
        {
            _vendor = vendor;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            _ = Accept();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        private async Task Accept()
        {
            while (true)
                _ = Serve(await _listener.AcceptTcpClientAsync());
        }

        /// <summary>
        /// Every command ends with ETX; a connection may carry several (Ventaza keeps one open).
        /// </summary>
        private async Task Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var frame = new StringBuilder();
                    var buffer = new byte[4096];
                    int read;
                    while ((read = await stream.ReadAsync(buffer)) > 0)
                    {
                        foreach (char c in Encoding.ASCII.GetString(buffer, 0, read))
                        {
                            if (c != ETX[0])
                            {
                                frame.Append(c);
                                continue;
                            }
                            string reply;
                            lock (this)
                                reply = Answer(frame.ToString().TrimStart(STX[0]));
                            Console.WriteLine($"{_vendor}: {frame} -> {reply}");
                            await stream.WriteAsync(Encoding.ASCII.GetBytes(reply));
                            frame.Clear();
                        }
                    }
                }
                catch (IOException)
                {
                    // The services close with a reset.
                }
            }
        }

        private string Answer(string command) => _vendor switch
        {
            "adel" => Adel(command),
            "fortis" => Fortis(command),
            "fortisjvd" => FortisJvd(command),
            "ventaza" => Ventaza(command),
            "vingcard" => VingCard(command),
            "onity" => Onity(command),
            "onindo" => Status(command, command.StartsWith("WR"), command == "RD", "00", "01"),
            "syron" => Status(command, command.StartsWith("NEW"), command == "GET", "ACK", "NAK"),
            _ => throw new ArgumentException("Unknown vendor " + _vendor)
        };

        private static string Field(IEnumerable<string> fields, string name) =>
            fields.Skip(1).FirstOrDefault(f => f.StartsWith(name))?.Substring(name.Length) ?? "";

        private static DateTime Date(string text, string format) => DateTime.ParseExact(text, format, CultureInfo.InvariantCulture);

        private void Write(string room, string name, DateTime checkIn, DateTime checkOut)
        {
            (_held, _room, _name, _checkIn, _checkOut) = (true, room, name, checkIn, checkOut);
        }

        private string Card(string format) =>
            $"|R{_room}|D{_checkIn.ToString(format)}|O{_checkOut.ToString(format)}|N{_name}";

        /// <summary>
        /// Address (4 digits) and command letter; the reply is the address and a status: 0 done, 3
        /// no command letter, 4 the room already has a card (only G, a new guest, replaces it).
        /// </summary>
        private string Adel(string command)
        {
            string address = command.Substring(0, 4);
            string[] fields = command.Split('|');
            switch (command[4])
            {
                case 'E':
                    return STX + address + "0" + (_held ? Card("yyyyMMddHHmm") : "|R") + "|" + ETX;
                case 'B':
                    _held = false;
                    break;
                default:
                    if (!char.IsLetter(command[4]))
                        return STX + address + "3|" + ETX;
                    if (_held && _room == Field(fields, "R") && command[4] != 'G')
                        return STX + address + "4|" + ETX;
                    Write(Field(fields, "R"), Field(fields, "N"), Date(Field(fields, "D"), "yyyyMMddHHmm"), Date(Field(fields, "O"), "yyyyMMddHHmm"));
                    break;
            }
            return STX + address + "0|" + ETX;
        }

        /// <summary>
        /// KR writes, KZ reads, KD cancels; AS OK or FX (a card needs a room).
        /// </summary>
        private string Fortis(string command)
        {
            string[] fields = command.Split('|');
            string code = fields[0];
            if (code == "KR")
            {
                if (Field(fields, "RN") == "")
                    return STX + "KR|ASFX|" + ETX;
                Write(Field(fields, "RN"), Field(fields, "GN"),
                    Date(Field(fields, "GA") + Field(fields, "TI").Substring(0, 4), "yyMMddHHmm"),
                    Date(Field(fields, "GD") + Field(fields, "DT"), "yyMMddHHmm"));
            }
            else if (code == "KZ")
            {
                return STX + "KZ|RN" + (_held ? $"{_room}|GD{_checkOut:yyMMdd}|DT{_checkOut:HH:mm}|DA{_checkIn:yyMMdd}|TI{_checkIn:HH:mm}|GN{_name}" : "") + "|ASOK|" + ETX;
            }
            else
            {
                _held = false;
            }
            return STX + code + "|ASOK|" + ETX;
        }

        /// <summary>
        /// Unframed replies: 000000 done, 000001 no card.
        /// </summary>
        private string FortisJvd(string command)
        {
            string[] fields = command.Split('|');
            if (fields[0] == "00000I")
                Write(Field(fields, "R"), "", Date(Field(fields, "D"), "yyyyMMddHHmm"), Date(Field(fields, "O"), "yyyyMMddHHmm"));
            else if (fields[0] == "00000E")
                return _held ? "000000" + Card("yyyyMMddHHmm") : "000001";
            else
                _held = false;
            return "000000";
        }

        /// <summary>
        /// Address and 0I, 0E or 0B; status 00 done, 13 a card is still on the encoder, 20 empty card.
        /// </summary>
        private string Ventaza(string command)
        {
            string address = command.Substring(0, 4);
            string[] fields = command.Split('|');
            switch (command.Substring(4, 2))
            {
                case "0I":
                    if (_held)
                        return STX + address + "13" + ETX;
                    Write(Field(fields, "R"), Field(fields, "N"), Date(Field(fields, "D"), "yyyyMMddHHmm"), Date(Field(fields, "O"), "yyyyMMddHHmm"));
                    break;
                case "0E":
                    return STX + address + (_held ? "00" + Card("yyyyMMddHHmm") : "20") + ETX;
                default:
                    _held = false;
                    break;
            }
            return STX + address + "00" + ETX;
        }

        /// <summary>
        /// Semicolon fields: CCA writes, CCB reads, CCG checks out; RC0 done, else RC and ET text.
        /// </summary>
        private string VingCard(string command)
        {
            string[] fields = command.Split(';');
            switch (fields[0])
            {
                case "CCA":
                    if (Field(fields, "GR") == "")
                        return "RC5;ETRoom number missing";
                    Write(Field(fields, "GR"), Field(fields, "UF") + " " + Field(fields, "US"), Date(Field(fields, "CI"), "yyyyMMddHHmm"), Date(Field(fields, "CO"), "yyyyMMddHHmm"));
                    break;
                case "CCB":
                    if (!_held)
                        return "RC1;ETNo card";
                    string[] name = _name.Split(' ', 2);
                    return $"RC0;GR{_room};CI{_checkIn:yyyyMMddHHmm};CO{_checkOut:yyyyMMddHHmm};UF{name[0]};US{name[1]}";
                default:
                    _held = false;
                    break;
            }
            return "RC0";
        }

        /// <summary>
        /// HT24: encoder number and CN, CC, CO or LT; the reply echoes both with status 0, or 1
        /// and an E text when there is no card to read.
        /// </summary>
        private string Onity(string command)
        {
            string head = command.Split('|')[0];
            bool write = head.EndsWith("CN") || head.EndsWith("CC");
            return Status(command, write, head.EndsWith("LT"), head + "0", head + "1");
        }

        /// <summary>
        /// The reply form of OnIndo, Onity and Syron: a status, then the card's R, D, O, N fields on
        /// a read, or an E text when there is no card.
        /// </summary>
        private string Status(string command, bool write, bool read, string ok, string failed)
        {
            string[] fields = command.Split('|');
            if (write)
                Write(Field(fields, "R"), Field(fields, "N"), Date(Field(fields, "D"), "yyyyMMddHHmm"), Date(Field(fields, "O"), "yyyyMMddHHmm"));
            else if (read)
                return STX + (_held ? ok + Card("yyyyMMddHHmm") : failed + "|ENo card") + ETX;
            else
                _held = false;
            return STX + ok + ETX;
        }
    }
}
