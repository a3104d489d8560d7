/*
 * Wraps four functions of the native LockSDK.dll in the Libraries folder to create, read and
 * cancel guest cards. Each public method first calls config, which passes lock type 5, and
 * continues only if it returns 1. Every native call here uses 1 as its success code. Any other
 * code goes to logError, which writes text to the log and the console; that text is not put into
 * the returned response. Times are exchanged with the library as "yyyy-MM-dd HH:mm:ss" strings.
 */
using System;
using System.Text;
using System.Net.WebSockets;
using System.Net.Sockets;

using SyteDor.Controllers;

using NLog;
using System.Runtime.InteropServices;


namespace SyteDor.Services
{
    class KeycardDekkson
    {

        [DllImport("Libraries\\LockSDK.dll", EntryPoint = "TP_Configuration")]
        public static extern int TP_Configuration(short lockType);

        /// <summary>
        /// cardSnr is an output buffer the library may fill; the room and both times go in as
        /// strings, and Create always passes 0 for iflags.
        /// </summary>
        [DllImport("Libraries\\LockSDK.dll", EntryPoint = "TP_MakeGuestCard")]
        public static extern int TP_MakeGuestCard(StringBuilder cardSnr,
            string roomNo, string checkinTime, string checkoutTime, short iflags);

        [DllImport("Libraries\\LockSDK.dll", EntryPoint = "TP_ReadGuestCard")]
        public static extern int TP_ReadGuestCard(StringBuilder cardSnr,
            StringBuilder roomNo, StringBuilder checkinTime, StringBuilder checkoutTime);

        [DllImport("Libraries\\LockSDK.dll", EntryPoint = "TP_CancelCard")]
        public static extern int TP_CancelCard(StringBuilder cardSnr);

        public static KeyCardResponse Create(KeyCardRequest request)
        {
            var configRes = config();
            if (configRes != 1)
            {
                logError(configRes);
                return new KeyCardReadResponse();
            }

            var res = new KeyCardResponse { Success = false, Str = request.Str };
            // A null or empty room is rejected after configuration but before any card is written,
            // with Success false.
            if (request.RoomNumber == null || request.RoomNumber == "")
            {
                res.Message = "Invalid room number";
                return res;
            }

            StringBuilder cardSnr = new StringBuilder();
            string roomNo = request.RoomNumber;
            // Seconds are part of this format, unlike the 12-digit year-to-minute format that
            // KeycardAdel sends over TCP.
            string checkinTime = request.CheckIn.ToString("yyyy-MM-dd HH:mm:ss");
            string checkoutTime = request.CheckOut.ToString("yyyy-MM-dd HH:mm:ss");

            int writeRes = TP_MakeGuestCard(cardSnr, roomNo, checkinTime, checkoutTime, 0);
            // A write failure returns res with Success false and no Message; the code is only
            // logged.
            if (writeRes != 1)
            {
                logError(writeRes);
                return res;
            }

            res.Success = true;
            res.Message = "Keycard created successfully";

            return res;
        }


        /// <summary>
        /// Reads the room and stay times from the card. Message and Str are not set on any path.
        /// </summary>
        public static KeyCardReadResponse Read(KeyCardReadRequest request)
        {

            var configRes = config();
            if (configRes != 1)
            {
                logError(configRes);
                return new KeyCardReadResponse();
            }

            // The native read fills the out buffers, dates as 19 characters, so each has room
            // for 64.
            StringBuilder cardSnr = new StringBuilder(64);
            StringBuilder roomNo = new StringBuilder(64);
            StringBuilder checkinTime = new StringBuilder(64);
            StringBuilder checkoutTime = new StringBuilder(64);

            int readRes = TP_ReadGuestCard(cardSnr, roomNo, checkinTime, checkoutTime);

            if (readRes != 1)
            {
                logError(readRes);
                return new KeyCardReadResponse();
            }

            string checkinTimeStr = checkinTime.ToString();
            // The value with month and day 00 cannot be parsed, so it is replaced with 2000-01-01
            // 00:00:00.
            if (checkinTimeStr == "2000-00-00 00:00:00")
            {
                checkinTimeStr = "2000-01-01 00:00:00";
            }

            string checkoutTimeStr = checkoutTime.ToString();
            if (checkoutTimeStr == "2000-00-00 00:00:00")
            {
                checkoutTimeStr = "2000-01-01 00:00:00";
            }

            var res = new KeyCardReadResponse();
            res.Success = true;
            res.RoomNumber = roomNo.ToString();
            // Time text that does not match the pattern exactly makes ParseExact throw to the
            // caller, because nothing here catches it.
            res.Checkin = DateTime.ParseExact(checkinTimeStr, "yyyy-MM-dd HH:mm:ss", null);
            res.Checkout = DateTime.ParseExact(checkoutTimeStr, "yyyy-MM-dd HH:mm:ss", null);
            return res;
        }

        public static KeyCardResponse Checkout(KeyCardCheckoutRequest request)
        {
            var configRes = config();
            if (configRes != 1)
            {
                logError(configRes);
                return new KeyCardReadResponse();
            }

            StringBuilder cardSnr = new StringBuilder();
            // cardSnr starts empty, and its contents after the call are not read.
            int cancelRes = TP_CancelCard(cardSnr);
            if (cancelRes != 1)
            {
                logError(cancelRes);
                return new KeyCardResponse();
            }


            var res = new KeyCardResponse();
            res.Success = true;
            return res;
        }

        /// <summary>
        /// Maps the known negative codes to text. Any other value, including 0, logs "Operation
        /// failed" without the code itself.
        /// </summary>
        private static void logError(int code)
        {
            var log = NLog.LogManager.GetCurrentClassLogger();

            switch (code)
            {
                case -1:
                    log.Error("No card detected");
                    Console.WriteLine("No card detected");
                    break;
                case -2:
                    log.Error("No encoder device detected");
                    Console.WriteLine("No encoder device detected");
                    break;
                case -3:
                    log.Error("Invalid card");
                    Console.WriteLine("Invalid card");
                    break;
                case -4:
                    log.Error("Invalid card type");
                    Console.WriteLine("Invalid card type");
                    break;
                case -5:
                    log.Error("Error while reading/writing");
                    Console.WriteLine("Error while reading/writing");
                    break;
                case -8:
                    log.Error("Invalid parameter");
                    Console.WriteLine("Invalid parameter");
                    break;
                case -29:
                    log.Error("The device is not registered");
                    Console.WriteLine("The device is not registered");
                    break;
                default:
                    log.Error("Operation failed");
                    Console.WriteLine("Operation failed");
                    break;

            }
        }

        private static int config()
        {
            short lockType = 5;
            return TP_Configuration(lockType);
        }
    }
}
