using SyteDor.Controllers;

namespace SyteDor.Services
{
    /// <summary>
    /// Syron encoder at DeviceIP on Startup.SyronPort: NEW writes a card, GET reads it and DEL
    /// cancels the room's card; the encoder answers "ACK" when it succeeded.
    /// </summary>
    public static class KeycardSyron
    {
        public static KeyCardResponse Create(KeyCardRequest request) =>
            KeycardTcp.Send(new KeyCardResponse { Str = request.Str }, request.DeviceIP, Startup.SyronPort,
                $"NEW|R{request.RoomNumber}|D{KeycardTcp.Date(request.CheckIn)}|O{KeycardTcp.Date(request.CheckOut)}|N{request.GuestName}|C{request.NumberOfCard}", "ACK");

        public static KeyCardReadResponse Read(KeyCardReadRequest request) =>
            KeycardTcp.Send(new KeyCardReadResponse { Str = request.Str }, request.DeviceIP, Startup.SyronPort, "GET", "ACK");

        public static KeyCardResponse Checkout(KeyCardCheckoutRequest request) =>
            KeycardTcp.Send(new KeyCardResponse { Str = request.Str }, request.DeviceIP, Startup.SyronPort, $"DEL|R{request.RoomNumber}", "ACK");
    }
}
