/*
 * Checks that employee events recorded by ZavodPlugin persist in employeesEvents.json under
 * Integration.DataStorageDirectoryPath. A new PluginDataCache must read back an event saved after
 * a card slide, a file that does not parse must be moved aside as employeesEvents-*-bug.json while
 * the cache starts empty, and raising CafeSessionClosing must remove the order's event.
 */
using System;
using System.IO;
using System.Threading;
using LormeDor.Front.Plugin.Zavod;
using LormeDor.Front.Plugin.Zavod.Models.Cache;
using Xunit;

namespace Zavod.Tests
{
    public class CacheTests : FrontFixture
    {
        [Fact]
        public void Cache_IsReadBackByNewCache()
        {
            Slide("1A2B3C", "1\n");
            var file = Path.Combine(Integration.DataStorageDirectoryPath, "employeesEvents.json");
            // The file may be written after the slide returns, so this waits up to 50 × 100 ms,
            // about 5 s, for it to exist and hold the order id; on timeout it goes on and the
            // asserts below fail.
            for (var i = 0; i < 50 && !(File.Exists(file) && File.ReadAllText(file).Contains(Order.Id.ToString())); i++)
            {
                Thread.Sleep(100);
            }

            using (var cache = new PluginDataCache())
            {
                var employeeEvent = cache.GetEmployeeEvent(Order.Id);
                Assert.Equal("Иванов Иван Иванович", employeeEvent.Employee.Name);
                Assert.Equal("Комплексный обед", employeeEvent.Vouchers[0].Voucher.GetDish().Name);
                Assert.Equal("Zavod1", employeeEvent.Vouchers[0].Voucher.GetPaymentType().Name);
            }
        }

        [Fact]
        public void Cache_BrokenFileIsRenamed()
        {
            var directory = Integration.DataStorageDirectoryPath;
            // A fresh temp folder keeps the broken file away from the fixture's storage; finally
            // puts the shared static path back so later tests see the original.
            Integration.DataStorageDirectoryPath = Path.Combine(Path.GetTempPath(), "zavod-tests-" + Guid.NewGuid());
            try
            {
                File.WriteAllText(Path.Combine(Integration.GetDataStorageDirectoryPath(), "employeesEvents.json"), "[{ broken");

                using (var cache = new PluginDataCache())
                {
                    Assert.Null(cache.GetEmployeeEvent(Order.Id));
                }

                Assert.False(File.Exists(Path.Combine(Integration.DataStorageDirectoryPath, "employeesEvents.json")));
                Assert.Single(Directory.GetFiles(Integration.DataStorageDirectoryPath, "employeesEvents-*-bug.json"));
            }
            finally
            {
                Integration.DataStorageDirectoryPath = directory;
            }
        }

        [Fact]
        public void CafeSessionClosing_EmptiesCache()
        {
            Slide("1A2B3C", "1\n");

            // Raised with a null printer and a view with no input; the check then reads the cache
            // that the plugin itself holds in ZavodPlugin.DataCache.
            Notifications.CafeSessionClosing.Raise((null, View("", out _)));

            Assert.Null(ZavodPlugin.DataCache.GetEmployeeEvent(Order.Id));
        }
    }
}
