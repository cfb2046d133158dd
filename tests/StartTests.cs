/*
 * Checks what building the plugin set up in the shared host: its payment system, button, start
 * message and voucher settings. It then builds plugins against other contexts to show that a
 * missing external payment type shuts the plugin down, while a voucher dish missing from the
 * catalog only leaves GetDish null.
 */
using System.Linq;
using LormeDor.Front.Plugin.Zavod;
using Resto.Front.Api;
using Xunit;

namespace Zavod.Tests
{
    public class StartTests : FrontFixture
    {
        [Fact]
        public void Start_RegistersPaymentSystemAndButtonAndReadsVouchers()
        {
            Assert.Contains(Operations.PaymentSystems, p => p.PaymentSystemKey == "Plugin Zavod");
            Assert.True(Operations.Buttons.ContainsKey("Поиск по таб.номеру"));
            Assert.Contains("ZavodPlugin started!", HostOutput.ToString());
            Assert.Equal("Zavod1", ZavodPlugin.Settings.PaymentTypeName);
            Assert.Equal(new[] { "standard", "enchanced", "milk" }, ZavodPlugin.Settings.Vouchers.Select(v => v.Type));
            var milk = ZavodPlugin.Settings.Vouchers.Single(v => v.DisplayName == "Молоко");
            Assert.Equal("Zavod2", milk.PaymentTypeName);
            Assert.Equal("Молоко", milk.GetDish().Name);
            Assert.False(PluginContext.IsShutdown);
        }

        [Fact]
        public void Start_WithoutExternalPaymentType_ShutsDown_ButNotForVoucherDishNotInCatalog()
        {
            // Building a new plugin replaces the static Settings, so the shared ones are saved
            // first.
            var settings = ZavodPlugin.Settings;
            // This host gets no catalog, so no payment type can be found and the plugin shuts
            // down.
            var operations = new OperationService(System.IO.TextWriter.Null);
            PluginContext.Initialize(operations, new NotificationService(), Log, Integration);
            try
            {
                new ZavodPlugin();
                Assert.True(PluginContext.IsShutdown);

                FrontHost.Program.FillCatalog(operations);
                // The catalog is complete except for the milk voucher's dish, which the plugin
                // tolerates.
                operations.Products.RemoveAll(p => p.Name == "Молоко");
                PluginContext.Initialize(operations, new NotificationService(), Log, Integration);
                new ZavodPlugin();
                Assert.False(PluginContext.IsShutdown);
                Assert.Null(ZavodPlugin.Settings.Vouchers.Single(v => v.Type == "milk").GetDish());
            }
            finally
            {
                // State is static and shared by all tests, so settings and context are put back
                // for the tests that follow.
                ZavodPlugin.Settings = settings;
                PluginContext.Initialize(Operations, Notifications, Log, Integration);
            }
        }
    }
}
