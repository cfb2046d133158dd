/*
 * Defines the request bodies sent to the voucher microservice. Each body is placed in
 * RequestRootEntity, which adds the initiator from settings, and the JsonProperty names fix the
 * wire field names.
 */
using System;
using Newtonsoft.Json;

namespace LormeDor.Front.Plugin.Zavod.Models.Zavod
{
    public class RequestRootEntity
    {
        public RequestRootEntity(object request)
        {
            // The initiator is read once at construction, so a settings change affects only
            // requests built afterwards.
            Initiator = ZavodPlugin.Settings.Microservice.Initiator;
            Request = request;
        }

        [JsonProperty("initiator")]
        public string Initiator { get; set; }
        [JsonProperty("request")]
        public object Request { get; set; }
    }
    public class RequestEmployeeByPassId
    {
        public RequestEmployeeByPassId(string passId)
        {
            PassId = passId;
        }

        [JsonProperty("passId")]
        public string PassId { get; set; }
    }
    
    public class RequestEmployeeByPersonalNumber
    {
        public RequestEmployeeByPersonalNumber(int personnelNumber)
        {
            // The number is sent as a string; 42 becomes "42".
            PersonnelNumber = personnelNumber.ToString();
        }

        [JsonProperty("personnelNumber")]
        public string PersonnelNumber { get; set; }
    }
    
    public class RequestVoucher
    {
        public RequestVoucher(int employeeId)
        {
            EmployeeId = employeeId;
            // Every request built this way asks for state "new"; there is no parameter to change
            // it.
            State = "new";
        }

        [JsonProperty("employeeId")]
        public int EmployeeId { get; set; }
        [JsonProperty("state")]
        public string State { get; set; }
    }
    
    public class RequestCreateVoucher
    {
        public RequestCreateVoucher(int employeeId, 
            string type)
        {
            EmployeeId = employeeId;
            Type = type;
        }

        [JsonProperty("employeeId")]
        public int EmployeeId { get; set; }
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("creatorName")]
        public string CreatorName => "iiko";
    }
    
    public class RequestUseVouchers
    {
        public RequestUseVouchers(ResponseVoucher voucher, int orderNumber)
        {
            // A voucher already in state "illegal" keeps that state; any other state, including
            // null, is sent as "used".
            State = voucher.State == "illegal" ? voucher.State : "used";
            TicketId = voucher.TicketId;
            // An existing reason is kept and followed by "; ". Local time, the terminal group name
            // and the order number are then appended, and a null or empty reason gets no prefix.
            Reason = (string.IsNullOrEmpty(voucher.Reason)?"":voucher.Reason+"; ") + DateTime.Now.ToString("dd.MM.yyyy HH:mm ") + $"Списан в iiko. Группа:{Resto.Front.Api.PluginContext.Operations.GetHostTerminalsGroup().Name}. Заказ № {orderNumber}";
            // DateTime.Now is read again here, so this timestamp can fall a minute after the one
            // in Reason.
            Used = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }

        [JsonProperty("ticketId")]
        public int TicketId { get; set; }
        [JsonProperty("state")]
        public string State { get; set; }
        [JsonProperty("reason")]
        public string Reason { get; set; }
        [JsonProperty("used")]
        public string Used { get; set; }
    }
}
