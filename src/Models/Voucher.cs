/*
 * Describes one kind of voucher: its display name, type, dish barcode, the product it pays for and
 * the payment type it is paid with. Product and payment type are stored as ids and resolved
 * through PluginContext.Operations on each GetDish or GetPaymentType call.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Payments;

namespace LormeDor.Front.Plugin.Zavod.Models
{
    public class Voucher
    {
        public IPaymentType GetPaymentType() => PluginContext.Operations.GetPaymentTypeById(PaymentTypeId);
        public IProduct GetDish() => PluginContext.Operations.GetProductById(DishId);
        public string DisplayName { get; set; }
        public string Type { get; set; }
        public string DishBarCode { get; set; }
        
        /// <summary>
        /// Private ids carry JsonProperty so Newtonsoft still writes and reads them, while callers
        /// only reach the resolved objects.
        /// </summary>
        [JsonProperty]
        private Guid DishId { get; set; }
        public string PaymentTypeName { get; set; }
        [JsonProperty]
        private Guid PaymentTypeId { get; set; }

        public Voucher(string displayName,
            string type,
            string dishCode,
            Guid productId,
            string defaultPaymentTypeName,
            Guid defaultPaymentTypeId,
            string additionalPaymentTypeName = null)
        {
            PaymentTypeName = defaultPaymentTypeName;
            PaymentTypeId = defaultPaymentTypeId;

            // An additional payment type replaces the default only when an exact name match exists
            // among GetPaymentTypes; the first match wins. Otherwise the default name and id stay
            // and a warning is logged.
            if (!string.IsNullOrEmpty(additionalPaymentTypeName))
            {
                var additionalPaymentType = PluginContext.Operations.GetPaymentTypes().FirstOrDefault(x => x.Name == additionalPaymentTypeName);
                if (additionalPaymentType != null)
                {
                    PaymentTypeName = additionalPaymentTypeName;
                    PaymentTypeId = additionalPaymentType.Id;
                }
                else
                {
                    PluginContext.Log.Warn($"Cannot finde payment type by name '{additionalPaymentTypeName}', for voucher '{displayName}' was added default payment type({defaultPaymentTypeId})");
                }
            }

            DisplayName = displayName;
            Type = type;
            DishBarCode = dishCode;
            DishId = productId;
        }   
    }
}
