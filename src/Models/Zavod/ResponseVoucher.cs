/*
 * Describes a voucher returned by the service, with its ticket id, state, type, reason and expiry.
 * Voucher links it to the local voucher definition used for pricing and payment type.
 */
using System;
using Newtonsoft.Json;

namespace LormeDor.Front.Plugin.Zavod.Models.Zavod
{
    public class ResponseVoucher
    {
        [JsonProperty("ticketId")]
        public int TicketId { get; set; }
        [JsonProperty("state")]
        public string State { get; set; }
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("reason")]
        public string Reason { get; set; }
        /// <summary>
        /// Has no JsonProperty, so Newtonsoft binds it under its own property name;
        /// PaymentProcessor reads its payment type name and dish price.
        /// </summary>
        public Voucher Voucher { get; set; }
        [JsonProperty("expired")]
        public DateTime Expired { get; set; }
    } 
}
