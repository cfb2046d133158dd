/*
 * Builds one plugin host per test process and, for each test, a new HTTP server and an open order.
 * The static constructor fills the product catalog, initializes PluginContext with the shared
 * services and then constructs the plugin, so every derived test class works against the same
 * plugin and its static state. The instance constructor starts a server on a free loopback port
 * and points the global Settings at it before opening the order. Slide drives a card swipe through
 * the notification service and returns what the cashier saw.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using LormeDor.Front.Plugin.Zavod;
using LormeDor.Front.Plugin.Zavod.Properties;
using Resto.Front.Api;
using Xunit;
using ZavodMicroservice;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zavod.Tests
{
    /// <summary>
    /// One host for all tests, as iikoFront loads the plugin once (its cache is static);
    /// each test gets a new order and a stand-in microservice with fresh data on 127.0.0.1.
    /// </summary>
    public abstract class FrontFixture : IDisposable
    {
        /// <summary>
        /// Everything OperationService prints lands here; StartTests looks for the plugin's start
        /// message in it.
        /// </summary>
        protected static readonly StringWriter HostOutput = new StringWriter();
        protected static readonly OperationService Operations = new OperationService(HostOutput);
        protected static readonly NotificationService Notifications = new NotificationService();
        protected static readonly Log Log = new Log(TextWriter.Null);
        /// <summary>
        /// A Guid in the folder name keeps each run's stored data apart from earlier runs.
        /// </summary>
        protected static readonly Integration Integration = new Integration { DataStorageDirectoryPath = Path.Combine(Path.GetTempPath(), "zavod-tests-" + Guid.NewGuid()) };

        /// <summary>
        /// Per-test capture of the server's log, which PaymentTests search for the write-off
        /// requests.
        /// </summary>
        protected readonly StringWriter ServerLog = new StringWriter();
        protected readonly MicroserviceServer Server;
        protected readonly Order Order;

        static FrontFixture()
        {
            // The catalog has to be in place before the plugin is built; StartTests shows that
            // without it the plugin shuts down.
            FrontHost.Program.FillCatalog(Operations);
            PluginContext.Initialize(Operations, Notifications, Log, Integration);
            // Only the constructor's effect on the initialized context matters, so the instance is
            // not kept.
            new ZavodPlugin();
        }

        protected FrontFixture()
        {
            // Port 0 lets the system pick a free port; the listener is stopped at once so the
            // server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
            listener.Stop();
            Server = new MicroserviceServer(url + "/", Path.Combine(Path.GetDirectoryName(typeof(FrontFixture).Assembly.Location), "data.json"), ServerLog);
            Server.Start();
            // Settings are global, so each test overwrites the address with its own server's.
            Settings.Default["apiURL"] = url;
            Settings.Default["password"] = "catering-stand-in";
            Order = Operations.OpenOrder();
        }

        public void Dispose()
        {
            // One payment test turns this off; setting it back keeps later tests on true.
            Settings.Default["UseVoucherWithMinExpiredDate"] = true;
            Server.Dispose();
        }

        /// <summary>
        /// Cashier's screen: answers typed in advance, what was shown comes back in the writer.
        /// </summary>
        protected static ViewManager View(string answers, out StringWriter screen)
        {
            screen = new StringWriter();
            return new ViewManager(new StringReader(answers), screen);
        }

        /// <summary>
        /// The swipe goes to the fixture's order unless another is given; answers feed any prompt
        /// the handler shows.
        /// </summary>
        protected string Slide(string track2, string answers = "", Order order = null)
        {
            Notifications.OrderEditCardSlided.Raise((new Resto.Front.Api.Data.View.CardInputDialogResult { Track2 = track2 }, order ?? Order, Operations, View(answers, out var screen)));
            return screen.ToString();
        }
    }
}
