/*
 * Calls the same four native card functions as KeycardDekkson, but from the copy of LockSDK.dll
 * under Libraries\deluns, to create, read and cancel guest cards. Every public method runs config
 * first (lock type 5) and continues only if it returns 1, which is also the success code of each
 * card call. Any other code goes through parseResponse, which logs the error and builds a failed
 * KeyCardResponse whose Message names it. Failures therefore reach the caller as text. On success
 * the serial the library wrote into cardSnr is returned in CardSnr.
 */
using System;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using NLog;
using SyteDor.Controllers;

namespace SyteDor.Services
{
    public class KeycardDeluns
    {
        /// <summary>
        /// The constructor sets this per instance; the static methods below get their own logger
        /// from LogManager in parseResponse.
        /// </summary>
        private readonly NLog.ILogger _logger;

        [DllImport(@"Libraries\deluns\LockSDK.dll", EntryPoint = "TP_Configuration")]
        public static extern int TP_Configuration(short LockType);

        [DllImport(@"Libraries\deluns\LockSDK.dll", EntryPoint = "TP_MakeGuestCard")]
        public static extern int TP_MakeGuestCard(StringBuilder card_snr, string room_no, string checkin_time, string checkout_time, short iflags);

        [DllImport(@"Libraries\deluns\LockSDK.dll", EntryPoint = "TP_ReadGuestCard")]
        public static extern int TP_ReadGuestCard(StringBuilder card_snr, StringBuilder room_no, StringBuilder checkin_time, StringBuilder checkout_time);

        [DllImport(@"Libraries\deluns\LockSDK.dll", EntryPoint = "TP_CancelCard")]
        public static extern int TP_CancelCard(StringBuilder card_snr);

        public KeycardDeluns()
        {
            _logger = NLog.LogManager.GetCurrentClassLogger();
        }

        public static KeyCardResponse Create(KeyCardRequest request)
        {
            var res = new KeyCardResponse { Success = false, Str = request.Str };

            var configRes = config();
            if (configRes != 1)
            {
                // parseResponse's result replaces res, so this failure carries its Message but not
                // the request's Str.
                res = parseResponse(configRes);
                return res;
            }

            if (request.RoomNumber == null || request.RoomNumber == "")
            {
                res.Message = "Invalid room number";
                return res;
            }

            // Output buffer for the serial that TP_MakeGuestCard writes back and that is copied
            // into CardSnr on success.
            StringBuilder cardSnr = new StringBuilder();
            string roomNo = request.RoomNumber;
            string checkinTime = request.CheckIn.ToString("yyyy-MM-dd HH:mm:ss");
            string checkoutTime = request.CheckOut.ToString("yyyy-MM-dd HH:mm:ss");

            int writeRes = TP_MakeGuestCard(cardSnr, roomNo, checkinTime, checkoutTime, 0);
            if (writeRes != 1)
            {
                res = parseResponse(writeRes);
                return res;
            }

            res.Success = true;
            res.CardSnr = cardSnr.ToString();
            res.Message = "Keycard created successfully";

            return res;
        }


        /// <summary>
        /// On failure only the Message from parseResponse is copied, because parseResponse returns
        /// a KeyCardResponse rather than a read response.
        /// </summary>
        public static KeyCardReadResponse Read(KeyCardReadRequest request)
        {
            KeyCardReadResponse res = new KeyCardReadResponse();

            var configRes = config();
            if (configRes != 1)
            {
                KeyCardResponse resConfig = parseResponse(configRes);
                res.Message = resConfig.Message;
                return res;
            }

            // Each capacity sets how many characters the library may write into that buffer.
            StringBuilder cardSnr = new StringBuilder(64);
            StringBuilder roomNo = new StringBuilder(64);
            StringBuilder checkinTime = new StringBuilder(64);
            StringBuilder checkoutTime = new StringBuilder(64);

            int readRes = TP_ReadGuestCard(cardSnr, roomNo, checkinTime, checkoutTime);

            if (readRes != 1)
            {
                KeyCardResponse resConfig = parseResponse(readRes);
                res.Message = resConfig.Message;
                return res;
            }

            string checkinTimeStr = checkinTime.ToString();
            // Month and day 00 cannot be parsed, so that value becomes 2000-01-01 00:00:00. Any
            // other text must match the pattern exactly or ParseExact throws to the caller.
            if (checkinTimeStr == "2000-00-00 00:00:00")
            {
                checkinTimeStr = "2000-01-01 00:00:00";
            }

            string checkoutTimeStr = checkoutTime.ToString();
            if (checkoutTimeStr == "2000-00-00 00:00:00")
            {
                checkoutTimeStr = "2000-01-01 00:00:00";
            }

            res.Success = true;
            res.Message = "Keycard read successfully";
            res.RoomNumber = roomNo.ToString();
            res.Checkin = DateTime.ParseExact(checkinTimeStr, "yyyy-MM-dd HH:mm:ss", null);
            res.Checkout = DateTime.ParseExact(checkoutTimeStr, "yyyy-MM-dd HH:mm:ss", null);
            res.CardSnr = cardSnr.ToString();

            return res;
        }

        /// <summary>
        /// Cancels the card through the library. On success the response carries only Success and
        /// the serial from cardSnr, with no Message or Str.
        /// </summary>
        public static KeyCardResponse Checkout(KeyCardCheckoutRequest request)
        {
            var res = new KeyCardResponse();

            var configRes = config();
            if (configRes != 1)
            {
                res = parseResponse(configRes);
                return res;
            }

            StringBuilder cardSnr = new StringBuilder();
            int cancelRes = TP_CancelCard(cardSnr);
            if (cancelRes != 1)
            {
                res = parseResponse(cancelRes);
                return res;
            }

            res.Success = true;
            res.CardSnr = cardSnr.ToString();
            return res;
        }

        /// <summary>
        /// Every code gives Success false. The codes -1 to -5, -8 and -29 have their own message.
        /// Any other code, 1 included, gives "Operation failed", and only the log line shows the
        /// actual code.
        /// </summary>
        private static KeyCardResponse parseResponse(int code)
        {
            var log = NLog.LogManager.GetCurrentClassLogger();

            KeyCardResponse res = new KeyCardResponse { Success = false };

            switch (code)
            {
                case -1:
                    res.Message = "No card detected";
                    log.Error(res.Message);
                    break;
                case -2:
                    res.Message = "No encoder device detected";
                    log.Error(res.Message);
                    break;
                case -3:
                    res.Message = "Invalid card";
                    log.Error(res.Message);
                    break;
                case -4:
                    res.Message = "Invalid card type";
                    log.Error(res.Message);
                    break;
                case -5:
                    res.Message = "Error while reading/writing";
                    log.Error(res.Message);
                    break;
                case -8:
                    res.Message = "Invalid parameter";
                    log.Error(res.Message);
                    break;
                case -29:
                    res.Message = "The device is not registered";
                    log.Error(res.Message);
                    break;
                default:
                    res.Message = "Operation failed";
                    log.Error($"Operation failed with code: {code}");
                    break;
            }

            return res;
        }

        private static int config()
        {
            short lockType = 5;
            return TP_Configuration(lockType);
        }
    }
}
