using System;

namespace SyteDor.Controllers
{
    /// <summary>
    /// In the order KeyCardController tests them; 1 to 5 and 7 to 9 match WSHandlerV2's
    /// keycard-N commands (it has no keycard-6).
    /// </summary>
    public enum KeyCardVendor
    {
        OnIndo = 1,
        VingCard,
        Onity,
        Adel,
        Fortis,
        Dekkson,
        Syron,
        FortisJvd,
        Deluns,
        Onassis,
        Ventaza
    }

    public class KeyCardResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string Str { get; set; }
        public int Code { get; set; }
        public string CardSnr { get; set; }
    }

    public class KeyCardReadResponse : KeyCardResponse
    {
        // Adel and Fortis report a card without a room as a success and test RoomNumber.Length.
        public string RoomNumber { get; set; } = "";
        public DateTime Checkin { get; set; }
        public DateTime Checkout { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }
}
