using SyteDor.Controllers;

namespace SyteDor.Services
{
    /// <summary>
    /// OnIndo encoder at DeviceIP:DevicePort: WR writes a card, RD reads the card on the encoder
    /// and CL clears the room's card; the encoder answers "00" when it succeeded.
    /// </summary>
    public static class KeycardOnindo
    {
        public static KeyCardResponse Create(KeyCardRequest request) =>
            KeycardTcp.Send(new KeyCardResponse { Str = request.Str }, request.DeviceIP, request.DevicePort,
                $"WR|R{request.RoomNumber}|D{KeycardTcp.Date(request.CheckIn)}|O{KeycardTcp.Date(request.CheckOut)}|N{request.GuestName}|C{request.NumberOfCard}", "00");

        public static KeyCardReadResponse Read(KeyCardReadRequest request) =>
            KeycardTcp.Send(new KeyCardReadResponse { Str = request.Str }, request.DeviceIP, request.DevicePort, "RD", "00");

        public static KeyCardResponse Checkout(KeyCardCheckoutRequest request) =>
            KeycardTcp.Send(new KeyCardResponse { Str = request.Str }, request.DeviceIP, request.DevicePort, $"CL|R{request.RoomNumber}", "00");
    }
}
