/*
 * Implements the front-end payment processor for voucher payments, using the per-order
 * EmployeeEvent held in ZavodPlugin.DataCache as its only state. OnPaymentAdded pins the new
 * payment item to the total dish price of the order's vouchers whose payment type name matches the
 * item. If the order has no event, it zeroes the item instead. Pay repeats that total, refuses any
 * other amount, and then either writes each matching voucher off through ApiClient or just drops
 * the event. Other interface members are empty or return fixed answers, so silent payment and
 * returns do nothing here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LormeDor.Front.Plugin.Zavod.Models.Zavod;
using LormeDor.Front.Plugin.Zavod.Properties;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace LormeDor.Front.Plugin.Zavod.Models
{
    public class PaymentProcessor : MarshalByRefObject, Resto.Front.Api.IPaymentProcessor
    {
        public string PaymentSystemKey { get; set; }
        public string PaymentSystemName { get; set; }

        public PaymentProcessor(string paymentSystemKey, string paymentSystemName)
        {
            // The key and name are logged before they are stored, so the log shows every processor
            // the host builds.
            PluginContext.Log.Info($"PaymentProcessor constructed ({paymentSystemKey} - {paymentSystemName})");

            PaymentSystemKey = paymentSystemKey;
            PaymentSystemName = paymentSystemName;
        }


        public void CollectData(Guid orderId, Guid paymentTypeId, Resto.Front.Api.Data.Security.IUser cashier, Resto.Front.Api.IReceiptPrinter printer, IViewManager viewManager, Resto.Front.Api.IPaymentDataContext context)
        {
        }


        public bool OnPreliminaryPaymentEditing(Resto.Front.Api.Data.Orders.IOrder order, Resto.Front.Api.Data.Payments.IPaymentItem paymentItem, Resto.Front.Api.Data.Security.IUser cashier, Resto.Front.Api.IOperationService operationService, Resto.Front.Api.IReceiptPrinter printer, IViewManager viewManager, Resto.Front.Api.IPaymentDataContext context)
        {
            // Preliminary editing is accepted for any order without checks.
            return true;
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Resto.Front.Api.Data.Organization.IPointOfSale pointOfSale, Resto.Front.Api.Data.Security.IUser cashier, Resto.Front.Api.IReceiptPrinter printer, Resto.Front.Api.IPaymentDataContext context)
        {
        }

        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, Resto.Front.Api.IPaymentDataContext context)
        {
            // Declines silent payment for every sum and order.
            return false;
        }

        public void Dispose()
        {
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Resto.Front.Api.Data.Organization.IPointOfSale pointOfSale, Resto.Front.Api.Data.Security.IUser cashier, Resto.Front.Api.IReceiptPrinter printer, IViewManager viewManager, Resto.Front.Api.IPaymentDataContext context)
        {
        }

        public void OnPaymentAdded(Resto.Front.Api.Data.Orders.IOrder order, Resto.Front.Api.Data.Payments.IPaymentItem paymentItem, Resto.Front.Api.Data.Security.IUser cashier, Resto.Front.Api.IOperationService operationService, Resto.Front.Api.IReceiptPrinter printer, IViewManager viewManager, Resto.Front.Api.IPaymentDataContext context)
        {
            try
            {
                PluginContext.Log.Info("======== OnPaymentAdded ========");
                PluginContext.Log.Info($"Order {order.Number} "); 
                
                // The event is looked up by order id; null means no employee was bound to this
                // order.
                var employeeEvent = ZavodPlugin.DataCache.GetEmployeeEvent(order.Id);
                if (employeeEvent == null)
                {
                    PluginContext.Log.Error("There is no guest in the order");
                    viewManager.ShowErrorPopup($"В этом заказе нет привязанных сотрудников");

                    // The edit session is submitted under the PIN user from ZavodPlugin.Settings
                    // rather than the cashier, with the sum and both limits set to zero so the
                    // payment cannot carry an amount.
                    var session = operationService.CreateEditSession();
                    session.ChangePaymentItemSum(decimal.Zero, 0, 0, paymentItem, order);
                    operationService.SubmitChanges(PluginContext.Operations.AuthenticateByPin(ZavodPlugin.Settings.UserPin), session);
                }
                else
                {
                    // Only vouchers whose payment type name equals the item's type name count; for
                    // example, two matching vouchers whose dishes cost 150 and 80 give 230, and a
                    // mismatched third voucher adds nothing.
                    var sum = employeeEvent.Vouchers
                        .Where(v => v.Voucher.PaymentTypeName == paymentItem.Type.Name)
                        .ToList()
                        .Sum(v => v.Voucher.GetDish().Price);
                    // The popup tells the cashier the amount the item is about to be fixed to,
                    // rounded to two places for display only.
                    viewManager.ShowErrorPopup($"Cумма оплаты для {paymentItem.Type.Name} должна быть равна {Math.Round(sum,2)}.");
                    PluginContext.Log.Error($"Set max and min sum {sum} for payment type {paymentItem.Type.Name}");
                        
                    var session = operationService.CreateEditSession();
                    // Passing the same value as sum, minimum and maximum leaves the cashier no
                    // room to enter a different amount.
                    session.ChangePaymentItemSum(sum, sum, sum, paymentItem, order);
                    operationService.SubmitChanges(PluginContext.Operations.AuthenticateByPin(ZavodPlugin.Settings.UserPin), session);
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.Message);
                // Any failure, including a null dish from GetDish or a rejected PIN, is rethrown
                // as PaymentActionFailedException with the original message.
                throw new PaymentActionFailedException(e.Message);
            }
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, Resto.Front.Api.Data.Organization.IPointOfSale pointOfSale, Resto.Front.Api.Data.Security.IUser cashier, Resto.Front.Api.IReceiptPrinter printer, IViewManager viewManager)
        {
        }

        public void PaySilently(decimal sum, Resto.Front.Api.Data.Orders.IOrder order, Resto.Front.Api.Data.Payments.IPaymentItem paymentItem, Guid transactionId, Resto.Front.Api.Data.Organization.IPointOfSale pointOfSale, Resto.Front.Api.Data.Security.IUser cashier, Resto.Front.Api.IReceiptPrinter printer, Resto.Front.Api.IPaymentDataContext context)
        {
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Resto.Front.Api.Data.Organization.IPointOfSale pointOfSale, Resto.Front.Api.Data.Security.IUser cashier, Resto.Front.Api.IReceiptPrinter printer, IViewManager viewManager, Resto.Front.Api.IPaymentDataContext context)
        {
        }

        public void Pay(decimal sum, Resto.Front.Api.Data.Orders.IOrder order, Resto.Front.Api.Data.Payments.IPaymentItem paymentItem, Guid transactionId, Resto.Front.Api.Data.Organization.IPointOfSale pointOfSale, Resto.Front.Api.Data.Security.IUser cashier, Resto.Front.Api.IOperationService operationService, Resto.Front.Api.IReceiptPrinter printer, IViewManager viewManager, Resto.Front.Api.IPaymentDataContext context)
        {
            try
            {
                PluginContext.Log.Info("======== Pay ========");
                PluginContext.Log.Info($"Order {order.Number} ({order.Id})");

                var employeeEvent = ZavodPlugin.DataCache.GetEmployeeEvent(order.Id);
                // With no event the method returns normally and the payment goes through without
                // any voucher handling.
                if (employeeEvent != null)
                {
                    PluginContext.Log.Info("Employee event found by " + employeeEvent.Employee.Name);
                    var vouchersWhithCurrentPaymentType = employeeEvent.Vouchers
                        .Where(v => v.Voucher.PaymentTypeName == paymentItem.Type.Name)
                        .ToList();

                    // Same filter and total as in OnPaymentAdded, so a sum pinned there matches
                    // here unless prices or vouchers changed in between.
                    var vouchersSum = vouchersWhithCurrentPaymentType
                        .Sum(v => v.Voucher.GetDish().Price);

                    // Exact decimal comparison: with vouchers totalling 230, a sum of 230
                    // continues and 229.99 is refused.
                    if (vouchersSum != sum)
                    {
                        viewManager.ShowErrorPopup($"Cумма оплаты для {paymentItem.Type.Name} должна быть равна {Math.Round(vouchersSum,2)}.\n Добавьте тип оплаты в заказ повторно.");
                        // The exception is thrown inside the try, so the catch below also shows
                        // its write-off popup and rethrows it as PaymentActionFailedException.
                        throw new PaymentActionCancelledException();
                    }

                    if (employeeEvent.IsCreatedByFoundInACS)
                    {
                        // Each write-off blocks on Wait(), which wraps a failure in
                        // AggregateException. The counter and cache are saved after every voucher,
                        // so vouchers written off before a failure stay counted.
                        foreach (var voucher in vouchersWhithCurrentPaymentType)
                        {
                            PluginContext.Log.Info($"Write off voucher {voucher.TicketId} - {voucher.Type}");
                            
                            ApiClient.WrightOffVoucher(voucher, order.Number, order.Id).Wait();
                            employeeEvent.VouchersWriteOffCount++;
                            ZavodPlugin.DataCache.AddOrUpdate(employeeEvent);
                        }
                        // The event is dropped only once the count reaches every voucher in the
                        // event, across all payment types, so other payment types in the same
                        // order can still use it.
                        if (employeeEvent.VouchersWriteOffCount == employeeEvent.Vouchers.Count)
                        {
                            ZavodPlugin.DataCache.Delete(employeeEvent);
                        }    
                    }
                    else
                    {
                        // First() throws on an empty voucher list, which the catch turns into a
                        // failed payment.
                        PluginContext.Log.Info($"Paid by voucher {employeeEvent.Vouchers.First().TicketId} - {employeeEvent.Vouchers.First().Type}");
                        ZavodPlugin.DataCache.Delete(employeeEvent);
                    }
                }
            }
            catch (Exception e)
            {
                // The popup and log use ZavodPlugin.ErrorString rather than the caught exception's
                // message.
                viewManager.ShowErrorPopup("Не удалось произвести списание талона.\n" + ZavodPlugin.ErrorString);
                PluginContext.Log.Error("Write off error - " + ZavodPlugin.ErrorString);
                throw new PaymentActionFailedException(e.Message);
            }
        }

        public override object InitializeLifetimeService()
        {
            // Returning a null lease keeps the remoting proxy for this MarshalByRefObject alive
            // for the life of its app domain.
            return null; // Never expire!
        }

        /// <summary>
        /// Static, so one dictionary of Guid-keyed disposables is shared by every processor
        /// instance.
        /// </summary>
        public static Dictionary<Guid, IDisposable> _subscribesToPay = new Dictionary<Guid, IDisposable>();
    }    
}
