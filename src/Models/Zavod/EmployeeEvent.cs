/*
 * Ties one employee to one order and the vouchers found for them. PaymentProcessor.Pay compares
 * VouchersWriteOffCount with Vouchers.Count to decide when the event can leave the cache.
 */
using System;
using System.Collections.Generic;

namespace LormeDor.Front.Plugin.Zavod.Models.Zavod
{
    public class EmployeeEvent
    {
        public ResponseEmployee Employee { get; set; }
        public List<ResponseVoucher> Vouchers { get; set; }
        public int VouchersWriteOffCount { get; set; }
        public Guid OrderId { get; set; }
        public int OrderNumber { get; set; }
        /// <summary>
        /// Defaults to true; Pay writes vouchers off through the API only when this is set.
        /// </summary>
        public bool IsCreatedByFoundInACS { get; set; }

        public EmployeeEvent(ResponseEmployee employee, Guid orderId, int orderNumber, bool isCreatedByFoundInACS = true)
        {
            Employee = employee;
            OrderId = orderId;
            OrderNumber = orderNumber;
            IsCreatedByFoundInACS = isCreatedByFoundInACS;
            // Starting with an empty list lets callers add vouchers without a null check.
            Vouchers = new List<ResponseVoucher>();
        }

        public static void NewEmployeeEvent(ResponseVoucher responseVouchers)
        { 
        }
    }
}
