using SyteDor.Controllers;

namespace SyteDor.Services
{
    /// <summary>
    /// Onity HT24 encoder. A command is the encoder number (DestinationAddress, two digits) and its
    /// code: CN a new guest card, which voids the previous guest's; CC a copy for a guest who shares
    /// the room (IsJoin); CO the room's check-out; LT reads the card. The reply echoes both and
    /// adds status 0 when it succeeded.
    /// </summary>
    public static class KeycardOnity
    {
        public static KeyCardResponse Create(KeyCardRequest request)
        {
            string command = $"{request.DestinationAddress:D2}{(request.IsJoin ? "CC" : "CN")}";
            return KeycardTcp.Send(new KeyCardResponse { Str = request.Str }, request.DeviceIP, request.DevicePort,
                $"{command}|R{request.RoomNumber}|C{request.NumberOfCard}|D{KeycardTcp.Date(request.CheckIn)}|O{KeycardTcp.Date(request.CheckOut)}|N{request.GuestName}", command + "0");
        }

        public static KeyCardReadResponse Read(KeyCardReadRequest request)
        {
            string command = $"{request.DestinationAddress:D2}LT";
            return KeycardTcp.Send(new KeyCardReadResponse { Str = request.Str }, request.DeviceIP, request.DevicePort, command, command + "0");
        }

        public static KeyCardResponse Checkout(KeyCardCheckoutRequest request)
        {
            string command = $"{request.DestinationAddress:D2}CO";
            return KeycardTcp.Send(new KeyCardResponse { Str = request.Str }, request.DeviceIP, request.DevicePort, $"{command}|R{request.RoomNumber}", command + "0");
        }
    }
}
