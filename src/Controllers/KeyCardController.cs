/*
 * Exposes three POST endpoints, create, read and checkout. Each one picks a handler by the
 * request's Vendor, hands the whole request to that vendor's static Keycard service class and
 * returns the result unchanged. The request types nest by inheritance: a read request carries the
 * device connection fields, a checkout request adds the room and checkout time, and a create
 * request adds guest details, card count and access lists, so one create body holds everything.
 * The private wrappers, grouped by vendor, only forward the call, and the controller keeps no
 * fields.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using NLog;
using SyteDor.Services;
using LogLevel = NLog.LogLevel;

namespace SyteDor.Controllers
{
    /// <summary>
    /// One floor and building pair for a created card; both are strings, so whatever text the
    /// client sends binds unchanged.
    /// </summary>
    public class LiftAccess
    {
        public string interface_floor_number { get; set; }
        public string interface_building_number { get; set; }
    }
    
    /// <summary>
    /// One common door for a created card, listed in CommonDoorAccess.
    /// </summary>
    public class CommonDoorAccess
    {
        public string interface_door_number { get; set; }
    }

    /// <summary>
    /// Body for create; through KeyCardCheckoutRequest and KeyCardReadRequest it also carries the
    /// room, the checkout time and the device connection fields.
    /// </summary>
    public class KeyCardRequest: KeyCardCheckoutRequest
    {
        public string GuestName { get; set; }
        public DateTime CheckIn { get; set; }
        public int NumberOfCard { get; set; }
        public bool IsJoin { get; set; }
        public string CheckinCode { get; set; }
        /// <summary>
        /// Redeclares Str and hides the one in KeyCardReadRequest, so code holding this object as a
        /// KeyCardReadRequest reads the base property, not this one.
        /// </summary>
        public string Str { get; set; }
        /// <summary>
        /// Null when the body omits it, like CommonDoorAccess; the controller passes the request on
        /// without checking either list.
        /// </summary>
        public List<LiftAccess> LiftAccess { get; set; }
        public List<CommonDoorAccess> CommonDoorAccess { get; set; }
    }

    /// <summary>
    /// Body for checkout and base of the create body; it adds the room and checkout time to the
    /// read fields.
    /// </summary>
    public class KeyCardCheckoutRequest : KeyCardReadRequest
    {
        public string RoomNumber { get; set; }
        public DateTime CheckOut { get; set; }
    }
    /// <summary>
    /// Base of all three bodies: the vendor that selects the handler, plus the device address, port
    /// and the other fields that the vendor services receive.
    /// </summary>
    public class KeyCardReadRequest
    {
        /// <summary>
        /// The only field this controller reads itself; every other field goes untouched to the
        /// vendor service.
        /// </summary>
        public KeyCardVendor Vendor { get; set; }
        public string DeviceIP { get; set; }
        public int DevicePort { get; set; }
        public int DestinationAddress { get; set; }
        public int SourceAddress { get; set; }
        public int Qty { get; set; }
        public string WorkstationID { get; set; }
        public string Str { get; set; }
    }


    /// <summary>
    /// Route base is api/KeyCard, and each action adds its own path, such as create/v1.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class KeyCardController : BaseController
    {
        /// <summary>
        /// A Vendor value with no branch leaves res as the freshly made default KeyCardResponse,
        /// and that is what the endpoint returns.
        /// </summary>
        [HttpPost("create/v1")]
        public KeyCardResponse CreateV1([FromBody] KeyCardRequest request)
        {
            KeyCardResponse res = new KeyCardResponse();
            
            // Onassis goes to the FortisJvd handler, not to one of its own; every other vendor has
            // a handler of the same name.
            if (request.Vendor == KeyCardVendor.OnIndo)
                res = OnIndoCreate(request);
            else if (request.Vendor == KeyCardVendor.VingCard)
                res = VingCardCreate(request);
            else if (request.Vendor == KeyCardVendor.Onity)
                res = OnityCreate(request);
            else if(request.Vendor == KeyCardVendor.Adel)
                res = AdelCreate(request);
            else if(request.Vendor == KeyCardVendor.Fortis)
                res = FortisCreate(request);
            else if(request.Vendor == KeyCardVendor.Dekkson)
                res = DekksonCreate(request);
            else if(request.Vendor == KeyCardVendor.Syron)
                res = SyronCreate(request);
            else if(request.Vendor == KeyCardVendor.FortisJvd)
                res = FortisJvdCreate(request);
            else if(request.Vendor == KeyCardVendor.Deluns)
                res = DelunsCreate(request);
            else if(request.Vendor == KeyCardVendor.Onassis)
                res = FortisJvdCreate(request);
            else if(request.Vendor == KeyCardVendor.Ventaza)
                res = VentazaCreate(request);
            return res;
        }

        /// <summary>
        /// KeyCardReadResponse is a KeyCardResponse, so the read result fits the declared return
        /// type, and an unmatched vendor returns a default KeyCardReadResponse.
        /// </summary>
        [HttpPost("read/v1")]
        public KeyCardResponse ReadV1([FromBody] KeyCardReadRequest request)
        {
            KeyCardReadResponse res = new KeyCardReadResponse();
            
            if (request.Vendor == KeyCardVendor.OnIndo)
                res = OnIndoRead(request);
            else if (request.Vendor == KeyCardVendor.VingCard)
                res = VingCardRead(request);
            else if (request.Vendor == KeyCardVendor.Onity)
                res = OnityRead(request);
            else if(request.Vendor == KeyCardVendor.Adel)
                res = AdelRead(request);
            else if(request.Vendor == KeyCardVendor.Fortis)
                res = FortisRead(request);
            else if(request.Vendor == KeyCardVendor.Dekkson)
                res = DekksonRead(request);
            else if(request.Vendor == KeyCardVendor.Syron)
                res = SyronRead(request);
            else if(request.Vendor == KeyCardVendor.FortisJvd)
                res = FortisJvdRead(request);
            else if(request.Vendor == KeyCardVendor.Deluns)
                res = DelunsRead(request);
            else if(request.Vendor == KeyCardVendor.Onassis)
                res = FortisJvdRead(request);
            else if(request.Vendor == KeyCardVendor.Ventaza)
                res = VentazaRead(request);
            return res;
        }

        /// <summary>
        /// Uses the same dispatch as CreateV1: Onassis again goes to FortisJvd, and an unknown
        /// vendor gets a default KeyCardResponse.
        /// </summary>
        [HttpPost("checkout/v1")]
        public KeyCardResponse CheckoutV1([FromBody] KeyCardCheckoutRequest request)
        {
            KeyCardResponse res = new KeyCardResponse();
            
            if (request.Vendor == KeyCardVendor.OnIndo)
                res = OnIndoCheckout(request);
            else if (request.Vendor == KeyCardVendor.VingCard)
                res = VingCardCheckout(request);
            else if (request.Vendor == KeyCardVendor.Onity)
                res = OnityCheckout(request);
            else if(request.Vendor == KeyCardVendor.Adel)
                res = AdelCheckout(request);
            else if(request.Vendor == KeyCardVendor.Fortis)
                res = FortisCheckout(request);
            else if(request.Vendor == KeyCardVendor.Dekkson)
                res = DekksonCheckout(request);
            else if(request.Vendor == KeyCardVendor.Syron)
                res = SyronCheckout(request);
            else if(request.Vendor == KeyCardVendor.FortisJvd)
                res = FortisJvdCheckout(request);
            else if(request.Vendor == KeyCardVendor.Deluns)
                res = DelunsCheckout(request);
            else if(request.Vendor == KeyCardVendor.Onassis)
                res = FortisJvdCheckout(request);
            else if(request.Vendor == KeyCardVendor.Ventaza)
                res = VentazaCheckout(request);
            return res;
        }

        #region OnIndo

        /// <summary>
        /// Each wrapper forwards the request unchanged to KeycardOnindo; the read wrapper's
        /// narrower return type is what lets ReadV1 assign its result to a KeyCardReadResponse.
        /// </summary>
        private KeyCardResponse OnIndoCreate(KeyCardRequest request)
        {
            return KeycardOnindo.Create(request);
        }
        private KeyCardReadResponse OnIndoRead(KeyCardReadRequest request)
        {
            return KeycardOnindo.Read(request);
        }
        private KeyCardResponse OnIndoCheckout(KeyCardCheckoutRequest request)
        {
            return KeycardOnindo.Checkout(request);
        }

        #endregion

        #region VingCard

        /// <summary>
        /// Follows the same forwarding pattern against KeycardVingCard; the order of the wrappers
        /// in the region has no effect on dispatch.
        /// </summary>
        private KeyCardResponse VingCardCreate(KeyCardRequest request)
        {
            return KeycardVingCard.Create(request);
        }
        
        private KeyCardResponse VingCardCheckout(KeyCardCheckoutRequest request)
        {
            return KeycardVingCard.Checkout(request);
        }
        
        private KeyCardReadResponse VingCardRead(KeyCardReadRequest request)
        {
            return KeycardVingCard.Read(request);
        }

        #endregion

        #region Onity

        /// <summary>
        /// Forwards each call unchanged to KeycardOnity.
        /// </summary>
        private KeyCardResponse OnityCreate(KeyCardRequest request)
        {
            return KeycardOnity.Create(request);
        }

        private KeyCardReadResponse OnityRead(KeyCardReadRequest request)
        {
            return KeycardOnity.Read(request);
        }

        private KeyCardResponse OnityCheckout(KeyCardCheckoutRequest request)
        {
            return KeycardOnity.Checkout(request);
        }
        
        #endregion

        #region Adel
        /// <summary>
        /// Forwards each call unchanged to KeycardAdel.
        /// </summary>
        private KeyCardResponse AdelCreate(KeyCardRequest request)
        {
            return KeycardAdel.Create(request);
        }

        private KeyCardReadResponse AdelRead(KeyCardReadRequest request)
        {
            return KeycardAdel.Read(request);
        }

        private KeyCardResponse AdelCheckout(KeyCardCheckoutRequest request)
        {
            return KeycardAdel.Checkout(request);
        }

        #endregion

        #region Fortis

        /// <summary>
        /// Forwards each call unchanged to KeycardFortis, which is a different class from
        /// KeycardFortisJvd.
        /// </summary>
        private KeyCardResponse FortisCreate(KeyCardRequest request)
        {
            return KeycardFortis.Create(request);
        }

        private KeyCardReadResponse FortisRead(KeyCardReadRequest request)
        {
            return KeycardFortis.Read(request);
        }

        private KeyCardResponse FortisCheckout(KeyCardCheckoutRequest request)
        {
            return KeycardFortis.Checkout(request);
        }


        #endregion
        
        #region Syron

        /// <summary>
        /// Forwards each call unchanged to KeycardSyron.
        /// </summary>
        private KeyCardResponse SyronCreate(KeyCardRequest request)
        {
            return KeycardSyron.Create(request);
        }

        private KeyCardReadResponse SyronRead(KeyCardReadRequest request)
        {
            return KeycardSyron.Read(request);
        }
        
        private KeyCardResponse SyronCheckout(KeyCardCheckoutRequest request)
        {
            return KeycardSyron.Checkout(request);
        }


        #endregion

        #region Dekkson

        /// <summary>
        /// Forwards each call unchanged to KeycardDekkson.
        /// </summary>
        private KeyCardResponse DekksonCreate(KeyCardRequest request)
        {
            return KeycardDekkson.Create(request);
        }

        private KeyCardReadResponse DekksonRead(KeyCardReadRequest request)
        {
            return KeycardDekkson.Read(request);
        }

        private KeyCardResponse DekksonCheckout(KeyCardCheckoutRequest request)
        {
            return KeycardDekkson.Checkout(request);
        }

        #endregion
        
        
        #region FortisJvd

        /// <summary>
        /// Every FortisJvd call passes false as a second argument; Onassis requests land here too,
        /// so they get the same false.
        /// </summary>
        private KeyCardResponse FortisJvdCreate(KeyCardRequest request)
        {
            return KeycardFortisJvd.Create(request, false);
        }

        private KeyCardReadResponse FortisJvdRead(KeyCardReadRequest request)
        {
            return KeycardFortisJvd.Read(request, false);
        }

        private KeyCardResponse FortisJvdCheckout(KeyCardCheckoutRequest request)
        {
            return KeycardFortisJvd.Checkout(request, false);
        }


        #endregion
        

        #region Deluns

        /// <summary>
        /// Forwards each call unchanged to KeycardDeluns.
        /// </summary>
        private KeyCardResponse DelunsCreate(KeyCardRequest request)
        {
            return KeycardDeluns.Create(request);
        }

        private KeyCardReadResponse DelunsRead(KeyCardReadRequest request)
        {
            return KeycardDeluns.Read(request);
        }

        private KeyCardResponse DelunsCheckout(KeyCardCheckoutRequest request)
        {
            return KeycardDeluns.Checkout(request);
        }
        
        #endregion

        #region Ventaza

        /// <summary>
        /// Forwards each call unchanged to KeycardVentaza.
        /// </summary>
        private KeyCardResponse VentazaCreate(KeyCardRequest request)
        {
            return KeycardVentaza.Create(request);
        }

        private KeyCardReadResponse VentazaRead(KeyCardReadRequest request)
        {
            return KeycardVentaza.Read(request);
        }

        private KeyCardResponse VentazaCheckout(KeyCardCheckoutRequest request)
        {
            return KeycardVentaza.Checkout(request);
        }

        #endregion
    }
}
