using System.Linq;
using LormeDor.Front.Plugin.Zavod;
using LormeDor.Front.Plugin.Zavod.Models.Zavod;
using LormeDor.Front.Plugin.Zavod.Properties;
using Resto.Front.Api;
using Xunit;

namespace Zavod.Tests
{
    public class EmployeeTests : FrontFixture
    {
        /// <summary>
        /// Product names of the order's items in the order they were added, so a whole dish list is
        /// compared with one Assert.Equal.
        /// </summary>
        private string[] Dishes => Order.Items.Select(i => i.Product.Name).ToArray();

        [Fact]
        public void CardSlide_AddsDishOfEarliestTicketWithChosenModifier_AndCachesEvent()
        {
            // The "2\n" line answers the modifier chooser with its second entry, which the asserts
            // expect to be Гречка; the event must hold ticket 1.
            var screen = Slide("1A2B3C", "2\n");

            Assert.Contains("Успешно активирован талон Стандартное питание", screen);
            var item = (OrderProductItem)Order.Items.Single();
            Assert.Equal("Комплексный обед", item.Product.Name);
            Assert.Equal("Гречка", item.Modifiers.Single().Name);
            var employeeEvent = ZavodPlugin.DataCache.GetEmployeeEvent(Order.Id);
            Assert.Equal("Иванов Иван Иванович", employeeEvent.Employee.Name);
            Assert.Equal(1, employeeEvent.Vouchers.Single().TicketId);
        }

        [Fact]
        public void CardSlide_UnknownCard_ShowsError()
        {
            Assert.Contains("Не удалось найти сотрудника по карте", Slide("FFFFFF"));
            Assert.Empty(Order.Items);
            Assert.Null(ZavodPlugin.DataCache.GetEmployeeEvent(Order.Id));
        }

        [Fact]
        public void PersonnelNumberButton_FindsEmployee_AndZeroDoesNothing()
        {
            var button = Operations.Buttons["Поиск по таб.номеру"];

            // 0 as personnel number must end the lookup before any request is sent: the server
            // log, which writes each request with its method, must hold no GET.
            button((Order, Operations, View("0\n", out var screen)));
            Assert.Empty(Order.Items);
            Assert.DoesNotContain("GET", ServerLog.ToString());

            button((Order, Operations, View("1002\n", out screen)));
            Assert.Equal(new[] { "Молоко" }, Dishes);
            Assert.Equal("Петров Пётр Петрович", ZavodPlugin.DataCache.GetEmployeeEvent(Order.Id).Employee.Name);
        }

        [Fact]
        public void CreateVoucher_IsFoundByNextLookup()
        {
            // Employee 103 starts with no tickets; a created one must show up on the next lookup
            // as a "new" ticket of the given type, while 999 gets false because the server answers
            // with an error for an employee it does not know.
            Assert.Empty(ApiClient.GetVouchers(103));

            Assert.True(ApiClient.CreateVoucher(103, "milk"));
            Assert.False(ApiClient.CreateVoucher(999, "milk"));

            var voucher = ApiClient.GetVouchers(103).Single();
            Assert.Equal("milk", voucher.Type);
            Assert.Equal("new", voucher.State);
        }

        [Fact]
        public void CardSlide_WithoutMinExpiredDate_UsesEveryNewTicket()
        {
            // With this setting off every new ticket is used, not only the one that expires first,
            // so this slide adds two dishes, from tickets 4 and 5 in that order.
            Settings.Default["UseVoucherWithMinExpiredDate"] = false;

            Slide("0000FF", "1\n");

            Assert.Equal(new[] { "Молоко", "Комплексный обед" }, Dishes);
            Assert.Equal(new[] { 4, 5 }, ZavodPlugin.DataCache.GetEmployeeEvent(Order.Id).Vouchers.Select(v => v.TicketId));
        }

        [Fact]
        public void CardSlide_TicketTypeNotInConfig_ShowsError()
        {
            Assert.Contains("тип талона dinner не настроен", Slide("123456"));
            Assert.Empty(Order.Items);
            Assert.Null(ZavodPlugin.DataCache.GetEmployeeEvent(Order.Id));
        }

        [Fact]
        public void CardSlide_EmployeeWithoutNewTicket_ShowsError()
        {
            Assert.Contains("Сидорова Анна Сергеевна (103) нет доступных талонов", Slide("ABCDEF"));
            Assert.Empty(Order.Items);
        }

        [Fact]
        public void CardSlide_DishAlreadyOnOrder_IsOnlyRemembered()
        {
            var lunch = Operations.Products.First(p => p.Name == "Комплексный обед");
            // Added straight to Order.Items, bypassing an edit session, so the lunch is already on
            // the order when the card is slid; the result is then checked on HostOutput, not on
            // the screen text that Slide returns.
            Order.Items.Add(new OrderProductItem { Product = lunch, Amount = 1, Price = lunch.Price });

            Slide("1A2B3C");

            Assert.Equal(new[] { "Комплексный обед" }, Dishes);
            Assert.Contains("Активирован талон для блюда Комплексный обед", HostOutput.ToString());
            Assert.Equal(1, ZavodPlugin.DataCache.GetEmployeeEvent(Order.Id).Vouchers.Single().TicketId);
        }

        [Fact]
        public void CardSlide_ModifierNotChosen_AddsNothing()
        {
            // An empty answer is read as a cancel by the host's chooser, which then gives -1; the
            // plugin must show its required-modifier error and leave both the order and the cache
            // empty.
            Assert.Contains("Один из модификаторов обязательно должен быть выбран.", Slide("1A2B3C", "\n"));
            Assert.Empty(Order.Items);
            Assert.Null(ZavodPlugin.DataCache.GetEmployeeEvent(Order.Id));
        }
    }
}
