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
    public class LiftAccess
    {
        public string interface_floor_number { get; set; }
        public string interface_building_number { get; set; }
    }
    
    public class CommonDoorAccess
    {
        public string interface_door_number { get; set; }
    }

    public class KeyCardRequest: KeyCardCheckoutRequest
    {
        public string GuestName { get; set; }
        public DateTime CheckIn { get; set; }
        public int NumberOfCard { get; set; }
        public bool IsJoin { get; set; }
        public string CheckinCode { get; set; }
        public string Str { get; set; }
        public List<LiftAccess> LiftAccess { get; set; }
        public List<CommonDoorAccess> CommonDoorAccess { get; set; }
    }

    public class KeyCardCheckoutRequest : KeyCardReadRequest
    {
        public string RoomNumber { get; set; }
        public DateTime CheckOut { get; set; }
    }
    public class KeyCardReadRequest
    {
        public KeyCardVendor Vendor { get; set; }
        public string DeviceIP { get; set; }
        public int DevicePort { get; set; }
        public int DestinationAddress { get; set; }
        public int SourceAddress { get; set; }
        public int Qty { get; set; }
        public string WorkstationID { get; set; }
        public string Str { get; set; }
    }


    [ApiController]
    [Route("api/[controller]")]
    public class KeyCardController : BaseController
    {
        [HttpPost("create/v1")]
        public KeyCardResponse CreateV1([FromBody] KeyCardRequest request)
        {
            KeyCardResponse res = new KeyCardResponse();
            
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

        private KeyCardResponse OnIndoCreate(KeyCardRequest request)
        {
            KeyCardResponse res = KeycardOnindo.Create(request);
            return res;
        }
        private KeyCardReadResponse OnIndoRead(KeyCardReadRequest request)
        {
            KeyCardReadResponse res = KeycardOnindo.Read(request);
            return res;
        }
        private KeyCardResponse OnIndoCheckout(KeyCardCheckoutRequest request)
        {
            KeyCardResponse res = KeycardOnindo.Checkout(request);
            return res;
        }

        #endregion

        #region VingCard

        private KeyCardResponse VingCardCreate(KeyCardRequest request)
        {
            KeyCardResponse res = KeycardVingCard.Create(request);
            return res;
        }
        
        private KeyCardResponse VingCardCheckout(KeyCardCheckoutRequest request)
        {
            KeyCardResponse res = KeycardVingCard.Checkout(request);
            return res;
        }
        
        private KeyCardReadResponse VingCardRead(KeyCardReadRequest request)
        {
            KeyCardReadResponse res = KeycardVingCard.Read(request);
            return res;
        }

        #endregion

        #region Onity

        private KeyCardResponse OnityCreate(KeyCardRequest request)
        {
            KeyCardResponse res = KeycardOnity.Create(request);
            return res;
        }

        private KeyCardReadResponse OnityRead(KeyCardReadRequest request)
        {
            KeyCardReadResponse res = KeycardOnity.Read(request);
            return res;
        }

        private KeyCardResponse OnityCheckout(KeyCardCheckoutRequest request)
        {
            KeyCardResponse res = KeycardOnity.Checkout(request);
            return res;
        }
        
        #endregion

        #region Adel
        private KeyCardResponse AdelCreate(KeyCardRequest request)
        {
            KeyCardResponse res = KeycardAdel.Create(request);
            return res;
        }

        private KeyCardReadResponse AdelRead(KeyCardReadRequest request)
        {
            KeyCardReadResponse res = KeycardAdel.Read(request);
            return res;
        }

        private KeyCardResponse AdelCheckout(KeyCardCheckoutRequest request)
        {
            KeyCardResponse res = KeycardAdel.Checkout(request);
            return res;
        }

        #endregion

        #region Fortis

        private KeyCardResponse FortisCreate(KeyCardRequest request)
        {
            KeyCardResponse res = KeycardFortis.Create(request);
            return res;
        }

        private KeyCardReadResponse FortisRead(KeyCardReadRequest request)
        {
            KeyCardReadResponse res = KeycardFortis.Read(request);
            return res;
        }

        private KeyCardResponse FortisCheckout(KeyCardCheckoutRequest request)
        {
            KeyCardResponse res = KeycardFortis.Checkout(request);
            return res;
        }


        #endregion
        
        #region Syron

        private KeyCardResponse SyronCreate(KeyCardRequest request)
        {
            KeyCardResponse res = KeycardSyron.Create(request);
            return res;
        }

        private KeyCardReadResponse SyronRead(KeyCardReadRequest request)
        {
            KeyCardReadResponse res = KeycardSyron.Read(request);
            return res;
        }
        
        private KeyCardResponse SyronCheckout(KeyCardCheckoutRequest request)
        {
            KeyCardResponse res = KeycardSyron.Checkout(request);
            return res;
        }


        #endregion

        #region Dekkson

        private KeyCardResponse DekksonCreate(KeyCardRequest request)
        {
            KeyCardResponse res = KeycardDekkson.Create(request);
            return res;
        }

        private KeyCardReadResponse DekksonRead(KeyCardReadRequest request)
        {
            KeyCardReadResponse res = KeycardDekkson.Read(request);
            return res;
        }

        private KeyCardResponse DekksonCheckout(KeyCardCheckoutRequest request)
        {
            KeyCardResponse res = KeycardDekkson.Checkout(request);
            return res;
        }

        #endregion
        
        
        #region FortisJvd

        private KeyCardResponse FortisJvdCreate(KeyCardRequest request)
        {
            KeyCardResponse res = KeycardFortisJvd.Create(request, false);
            return res;
        }

        private KeyCardReadResponse FortisJvdRead(KeyCardReadRequest request)
        {
            KeyCardReadResponse res = KeycardFortisJvd.Read(request, false);
            return res;
        }

        private KeyCardResponse FortisJvdCheckout(KeyCardCheckoutRequest request)
        {
            KeyCardResponse res = KeycardFortisJvd.Checkout(request, false);
            return res;
        }


        #endregion
        

        #region Deluns

        private KeyCardResponse DelunsCreate(KeyCardRequest request)
        {
            KeyCardResponse res = KeycardDeluns.Create(request);
            return res;
        }

        private KeyCardReadResponse DelunsRead(KeyCardReadRequest request)
        {
            KeyCardReadResponse res = KeycardDeluns.Read(request);
            return res;
        }

        private KeyCardResponse DelunsCheckout(KeyCardCheckoutRequest request)
        {
            KeyCardResponse res = KeycardDeluns.Checkout(request);
            return res;
        }
        
        #endregion

        #region Ventaza

        private KeyCardResponse VentazaCreate(KeyCardRequest request)
        {
            KeyCardResponse res = KeycardVentaza.Create(request);
            return res;
        }

        private KeyCardReadResponse VentazaRead(KeyCardReadRequest request)
        {
            KeyCardReadResponse res = KeycardVentaza.Read(request);
            return res;
        }

        private KeyCardResponse VentazaCheckout(KeyCardCheckoutRequest request)
        {
            KeyCardResponse res = KeycardVentaza.Checkout(request);
            return res;
        }

        #endregion
    }
}
