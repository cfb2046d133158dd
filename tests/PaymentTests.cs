/*
 * Checks the voucher payment flow end to end against the fixture's server. A swipe answered with
 * "1" binds an employee's voucher to the order; the payment screen then adds a payment of the
 * voucher's type and sum, and AddPayment forces the sum to the voucher total. Pay writes the
 * ticket off on the server and removes the cached employee event. The failure cases are a
 * mismatched sum, a ticket already used by another order and a stopped server; each leaves the
 * order open.
 */
using System.Linq;
using LormeDor.Front.Plugin.Zavod;
using LormeDor.Front.Plugin.Zavod.Models.Zavod;
using LormeDor.Front.Plugin.Zavod.Properties;
using Resto.Front.Api;
using Xunit;

namespace Zavod.Tests
{
    public class PaymentTests : FrontFixture
    {
        /// <summary>
        /// Looked up on each use; Single throws if the catalog has no payment type with this name
        /// or more than one.
        /// </summary>
        private static PaymentType Zavod1 => Operations.PaymentTypes.Single(t => t.Name == "Zavod1");

        private void GoToPaymentScreen() =>
            Notifications.NavigatingToPaymentScreen.Raise((Order, null, Operations, View("", out _), null));

        [Fact]
        public void PaymentScreen_AddsVoucherPaymentAndExternalData()
        {
            Slide("1A2B3C", "1\n");

            // Navigating twice still leaves one payment, so repeated visits do not add duplicates.
            GoToPaymentScreen();
            GoToPaymentScreen();

            var payment = Order.Payments.Single();
            Assert.Equal(("Zavod1", 150m), (payment.Type.Name, payment.Sum));
            // External data is stored under the same key the plugin registers as its payment
            // system key.
            Assert.Equal("Сотрудник Иванов Иван Иванович (101) Талон: standard(1)", Order.ExternalData["Plugin Zavod"]);
        }

        [Fact]
        public void PaymentScreen_DropsVoucherWhoseDishWasRemoved()
        {
            // Dispose sets this back to true after the test.
            Settings.Default["UseVoucherWithMinExpiredDate"] = false;
            Slide("0000FF", "1\n");
            // With the dish gone, only the voucher whose dish remains is paid: ticket 4 under
            // Zavod2 for 40.
            Order.Items.RemoveAll(i => i.Product.Name == "Комплексный обед");

            GoToPaymentScreen();

            var payment = Order.Payments.Single();
            Assert.Equal(("Zavod2", 40m), (payment.Type.Name, payment.Sum));
            Assert.Equal(4, ZavodPlugin.DataCache.GetEmployeeEvent(Order.Id).Vouchers.Single().TicketId);
        }

        [Fact]
        public void PaymentAdded_SumIsFixedToVouchers_AndZeroWithoutEmployee()
        {
            Slide("1A2B3C", "1\n");
            // 999 is asked for but 150 is stored, the total of the bound voucher.
            Assert.Equal(150m, Operations.AddPayment(Order, Zavod1, 999m, View("", out _)).Sum);

            var orderWithoutEmployee = Operations.OpenOrder();
            // No swipe was done on this order, so the sum becomes 0 and the cashier is told why.
            Assert.Equal(0m, Operations.AddPayment(orderWithoutEmployee, Zavod1, 100m, View("", out var screen)).Sum);
            Assert.Contains("В этом заказе нет привязанных сотрудников", screen.ToString());
        }

        [Fact]
        public void Pay_WritesTicketOff_AndForgetsEvent()
        {
            Slide("1A2B3C", "1\n");
            // The sum passed is 0; the plugin fills in 150, so Pay sees a matching sum.
            Operations.AddPayment(Order, Zavod1, 0m, View("", out _));

            Assert.True(Operations.Pay(Order, View("", out _)));

            Assert.True(Order.IsClosed);
            // ApiClient talks to this test's server through the apiURL setting; ticket 1 no longer
            // appears for employee 101.
            Assert.DoesNotContain(ApiClient.GetVouchers(101), v => v.TicketId == 1);
            Assert.Contains($"\"state\":\"used\",\"reason\":\"{System.DateTime.Now:dd.MM.yyyy}", ServerLog.ToString());
            Assert.Contains($"Списан в iiko. Группа:Столовая. Заказ № {Order.Number}", ServerLog.ToString());
            Assert.Null(ZavodPlugin.DataCache.GetEmployeeEvent(Order.Id));
        }

        [Fact]
        public void Pay_WithWrongSum_IsCancelled()
        {
            Slide("1A2B3C", "1\n");
            // Changing Sum after AddPayment skips the fixing, so Pay compares 100 with the
            // required 150 and cancels.
            Operations.AddPayment(Order, Zavod1, 0m, View("", out _)).Sum = 100m;

            Assert.False(Operations.Pay(Order, View("", out var screen)));

            Assert.Contains("Cумма оплаты для Zavod1 должна быть равна 150", screen.ToString());
            // On cancel the ticket stays unused and the cached event stays, so payment can be
            // tried again.
            Assert.Contains(ApiClient.GetVouchers(101), v => v.TicketId == 1);
            Assert.NotNull(ZavodPlugin.DataCache.GetEmployeeEvent(Order.Id));
        }

        [Fact]
        public void Pay_TicketAlreadyUsedOrServerDown_Fails()
        {
            var secondOrder = Operations.OpenOrder();
            Slide("1A2B3C", "1\n");
            // Both orders bind ticket 1, since the server only marks it used when an order is
            // paid.
            Slide("1A2B3C", "1\n", secondOrder);
            Operations.AddPayment(Order, Zavod1, 0m, View("", out _));
            Operations.AddPayment(secondOrder, Zavod1, 0m, View("", out _));
            Assert.True(Operations.Pay(Order, View("", out _)));

            Assert.False(Operations.Pay(secondOrder, View("", out var screen)));

            Assert.Contains("Не удалось произвести списание талона.\nТалон 1 не новый: used", screen.ToString());
            Assert.False(secondOrder.IsClosed);

            // Stopping the server makes the next write-off fail at the connection, not at the
            // ticket state.
            Server.Dispose();
            Assert.False(Operations.Pay(secondOrder, View("", out screen)));
            Assert.Contains("Не удалось произвести списание талона.\nConnection refused", screen.ToString());
        }
    }
}
