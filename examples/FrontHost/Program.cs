// The start: iikoFront's part on the SDK stand-in's in-memory host. It fills the catalog, creates
// ZavodPlugin as iikoFront does, opens an order and passes the cashier's typed commands on.
using System;
using System.IO;
using System.Linq;
using LormeDor.Front.Plugin.Zavod;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.View;

namespace FrontHost
{
    /// <summary>
    /// Program drives the host from the console. Main sets up the services and starts the plugin,
    /// then turns each typed line into one of three things on the current order: a notification
    /// raise, a plugin button call or a direct change.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Printed at start and for any unrecognised command. The barcodes listed in it must match
        /// those FillCatalog registers, because add and remove look products up by barcode.
        /// </summary>
        private const string Help = @"Команды:
  card <track2>          провести картой (hex), например card 1A2B3C
  tab                    кнопка ""Поиск по таб.номеру""
  add <штрихкод>         добавить блюдо (77777777, 88888888, 66666666)
  remove <штрихкод>      удалить блюдо
  payscreen              перейти на экран оплаты
  payment <тип> <сумма>  добавить оплату, например payment Zavod1 150
  pay                    оплатить заказ
  show                   показать заказ
  close                  закрыть кассовую смену
  quit                   выход";

        /// <summary>
        /// Registers three products and two payment types. Only the 150 lunch carries a group
        /// modifier, with two zero-priced choices; show prints whatever modifiers an order line
        /// holds.
        /// </summary>
        public static void FillCatalog(OperationService operations)
        {
            var lunch = new Product("Комплексный обед", 150m, "77777777");
            var garnish = new GroupModifier { ProductGroup = new ProductGroup { Name = "Гарнир" } };
            garnish.Items.Add(new Modifier { Product = new Product("Рис", 0m, "11111111") });
            garnish.Items.Add(new Modifier { Product = new Product("Гречка", 0m, "22222222") });
            lunch.GroupModifiers.Add(garnish);
            // add and remove compare against BarcodeContainers[0], so each barcode here should
            // stay unique; with duplicates First returns the earliest product in this list.
            operations.Products.AddRange(new[] { lunch, new Product("Усиленный обед", 220m, "88888888"), new Product("Молоко", 40m, "66666666") });
            // Both types share the second argument; the payment command selects by the first, so
            // "payment Zavod1 150" picks this one.
            operations.PaymentTypes.Add(new PaymentType("Zavod1", "Plugin Zavod"));
            operations.PaymentTypes.Add(new PaymentType("Zavod2", "Plugin Zavod"));
        }

        public static void Main()
        {
            var operations = new OperationService(Console.Out);
            var notifications = new NotificationService();
            // Dialogs read their answers from Console.In, the same stream the command loop reads,
            // so a dialog consumes the next typed lines.
            var view = new ViewManager(Console.In, Console.Out);
            // Both paths sit beside the executable, so every run reuses the same data directory
            // and appends to the same log.
            var dataDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PluginData");
            var logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugin.log");
            FillCatalog(operations);
            // The writer is disposed only after the inner using disposes the plugin, so anything
            // logged during plugin disposal still reaches an open writer.
            using (var logWriter = File.AppendText(logFile))
            {
                // The context is initialized before the plugin is created below, so its
                // constructor runs with these services, the log and the data directory already
                // registered.
                PluginContext.Initialize(operations, notifications, new Log(logWriter), new Integration { DataStorageDirectoryPath = dataDirectory });
                Console.WriteLine("Журнал плагина: " + logFile);
                using (new ZavodPlugin())
                {
                    // If the context is in shutdown after construction, the host returns before
                    // opening any order; the using blocks still dispose the plugin and the log.
                    if (PluginContext.IsShutdown)
                    {
                        Console.WriteLine("Плагин остановлен: ошибка настроек, см. журнал.");
                        return;
                    }
                    Console.WriteLine(Help);
                    var order = operations.OpenOrder();
                    while (true)
                    {
                        Console.Write($"Заказ №{order.Number}> ");
                        // RemoveEmptyEntries tolerates repeated spaces. An empty line gives an
                        // empty array, so FirstOrDefault is null and the default branch prints
                        // Help; end of input (null) ends the program like quit.
                        var words = Console.ReadLine()?.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (words == null || words.FirstOrDefault() == "quit")
                        {
                            return;
                        }
                        // A missing argument (words[1] out of range), an unknown barcode or
                        // payment type (First throws), a bad amount for decimal.Parse or an
                        // exception from a handler is printed, and the loop continues with the
                        // same order.
                        try
                        {
                            switch (words.FirstOrDefault())
                            {
                                case "card":
                                    // The typed text goes unchanged as Track2, together with the
                                    // current order and services.
                                    notifications.OrderEditCardSlided.Raise((new CardInputDialogResult { Track2 = words[1] }, order, operations, view));
                                    break;
                                case "tab":
                                    // The caption must match exactly the one under which the
                                    // button was registered.
                                    operations.Buttons["Поиск по таб.номеру"]((order, operations, view));
                                    break;
                                case "add":
                                    var product = operations.Products.First(p => p.BarcodeContainers[0].Barcode == words[1]);
                                    // Every add appends a new line of amount 1 at catalog price,
                                    // so adding one barcode twice gives two lines, not amount 2.
                                    order.Items.Add(new OrderProductItem { Product = product, Amount = 1, Price = product.Price });
                                    break;
                                case "remove":
                                    // Removes only the first line with that barcode.
                                    order.Items.Remove(order.Items.First(i => i.Product.BarcodeContainers[0].Barcode == words[1]));
                                    break;
                                case "payscreen":
                                    notifications.NavigatingToPaymentScreen.Raise((order, null, operations, view, null));
                                    break;
                                case "payment":
                                    operations.AddPayment(order, operations.PaymentTypes.First(t => t.Name == words[1]), decimal.Parse(words[2]), view);
                                    break;
                                case "pay":
                                    // If Pay returns false, the same order stays current so its
                                    // payments can be changed and pay retried.
                                    if (operations.Pay(order, view))
                                    {
                                        Console.WriteLine($"Заказ №{order.Number} оплачен и закрыт.");
                                        order = operations.OpenOrder();
                                    }
                                    break;
                                case "show":
                                    Console.WriteLine($"Заказ №{order.Number}");
                                    foreach (OrderProductItem item in order.Items)
                                    {
                                        // With no modifiers nothing is appended; otherwise their
                                        // names follow in parentheses, e.g. "Комплексный обед
                                        // (Рис)".
                                        var modifiers = item.Modifiers.Count > 0 ? $" ({string.Join(", ", item.Modifiers.Select(m => m.Name))})" : "";
                                        Console.WriteLine($"  {item.Product.Name}{modifiers} {item.Amount} x {item.Price} = {item.Cost}");
                                    }
                                    order.Payments.ForEach(p => Console.WriteLine($"  Оплата {p.Type.Name}: {p.Sum}"));
                                    order.ExternalData.ToList().ForEach(d => Console.WriteLine($"  {d.Key}: {d.Value}"));
                                    break;
                                case "close":
                                    // The order stays current and the loop continues after the
                                    // session closes.
                                    notifications.CafeSessionClosing.Raise((null, view));
                                    Console.WriteLine("Кассовая смена закрыта.");
                                    break;
                                default:
                                    Console.WriteLine(Help);
                                    break;
                            }
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("Ошибка: " + e.Message);
                        }
                    }
                }
            }
        }
    }
}
