/*
 * Links front-terminal order screens to employee meal vouchers fetched through ApiClient. A card
 * swipe or the personnel-number button finds the employee, and ProcessingEmployeeEvent loads the
 * vouchers with state "new". ProcessingEmployeeVouchers then adds each voucher's configured dish
 * to the order through one edit session and records an EmployeeEvent in DataCache under the order
 * id. When the cashier opens the payment screen, OnNavigatingToPaymentScreen reads that cached
 * event back. It sums the cost of the voucher dishes still in the order for each payment type and
 * writes those sums as payments. The static Settings, DataCache, ErrorString and the price
 * category are shared by all of these handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Data.Organization;
using Newtonsoft.Json;
using Resto.Front.Api.Editors;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using System.Threading.Tasks;
using LormeDor.Front.Plugin.Zavod.Models;
using LormeDor.Front.Plugin.Zavod.Models.Cache;
using LormeDor.Front.Plugin.Zavod.Properties;
using LormeDor.Front.Plugin.Zavod.Models.Zavod;
using Resto.Front.Api.Data.Common;

namespace LormeDor.Front.Plugin.Zavod
{
    internal class PaymentAdditionalData
    {
        public bool SilentPay { get; set; }
    }

    [PluginLicenseModuleId(21016318)]
    public class ZavodPlugin : IFrontPlugin
    {
        /// <summary>
        /// Built in the constructor from the registered payment processor. Its Vouchers list maps
        /// voucher types to dishes, and its UserPin authenticates every SubmitChanges call in this
        /// class.
        /// </summary>
        public static PluginSettings Settings;

        /// <summary>
        /// Read once from the host terminal group and used by AddOrderItem to look up each
        /// product's group and simple modifiers.
        /// </summary>
        private static IPriceCategory _priceCategory;
        /// <summary>
        /// Collects every subscription, button and payment-system registration so that Dispose can
        /// release them together.
        /// </summary>
        private readonly List<IDisposable> _subscriptions = new List<IDisposable>();

        /// <summary>
        /// Appended to the employee-not-found popups and reset to empty at the end of each
        /// ProcessingEmployeeEvent call. It is a single static value shared by all orders.
        /// </summary>
        public static string ErrorString = string.Empty;

        /// <summary>
        /// Stores EmployeeEvent entries looked up by order id. The card and button handlers delete
        /// an existing entry for the order before processing a new employee, and the payment-screen
        /// handler reads it back.
        /// </summary>
        public static PluginDataCache DataCache = new PluginDataCache();

        /// <summary>
        /// Конструктор плагина
        /// </summary>
        public ZavodPlugin()
        {
            // These handlers are attached before the try block, so they stay attached even when
            // initialisation fails and the plugin shuts down. They only log.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            try
            {
                // Any exception from here to the end of the block skips every registration after
                // the failing call and goes to the catch, which shuts the plugin down.
                _priceCategory = PluginContext.Operations.GetHostTerminalsGroup().PriceCategory;

                _subscriptions.Add(PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(OnNavigatingToPaymentScreen));

                #region Обработка события OrderEditCardSlided срабатывающего на открытом экране заказа.

                _subscriptions.Add(PluginContext.Notifications.OrderEditCardSlided.Subscribe(OrderEditCardSlider));

                #endregion

                #region Обработка нажатия кнопки "Поиск по таб. номеру" срабатывающего на открытом экране заказа.

                // Tuple members used here: Item1 is the order, Item2 the operation service and
                // Item3 the view manager, passed in that order to ProcessingEmployeeEvent.
                _subscriptions.Add(PluginContext.Operations.AddButtonToOrderEditScreen("Поиск по таб.номеру", x => {
                    PluginContext.Log.Info("======== OrderEditButtonPersonnelNumber ========");

                    var res = x.Item3.ShowInputDialog("Введите табельный номер сотрудника", InputDialogTypes.Number);
                    var resNumber = res as NumberInputDialogResult;
                    // A dialog that returns something other than a number result, such as a
                    // cancelled dialog, or the number 0, ends the handler without a popup.
                    if (resNumber == null || resNumber.Number == 0)
                    {
                        return;
                    }

                    PluginContext.Log.Info($"Try finde employee by personal number({resNumber.Number})...");
                    PluginContext.Log.Info($"Order: {x.Item1.Number}");

                    var employee = ApiClient.GetEmploeeByPersonalNumber(resNumber.Number);
                    if (employee == null)
                    {
                        x.Item3.ShowErrorPopup($"Не удалось найти сотрудника по таб. номеру \n {resNumber.Number}\n{ErrorString}");
                        PluginContext.Log.Error($"Employee not found by personal number:{resNumber.Number} ");
                        return;
                    }

                    // Проверка, что на заказ ещё не повешен сотрудник.
                    var employeeEvent = DataCache.GetEmployeeEvent(x.Item1.Id);
                    // Deleting the earlier event means a second lookup on the same order replaces
                    // the previous employee's vouchers rather than merging with them.
                    if (employeeEvent != null)
                    {
                        DataCache.Delete(employeeEvent);
                    }

                    ProcessingEmployeeEvent(employee, x.Item1, x.Item2, x.Item3);
                }));

                #endregion

                #region Регистрация платёжной системы

                // The same processor instance is both registered with the host and handed to
                // PluginSettings. The registration's disposable is kept for Dispose.
                var paymentProcessor = new Models.PaymentProcessor("Plugin Zavod", "Plugin Zavod API");
                _subscriptions.Add(PluginContext.Operations.RegisterPaymentSystem(paymentProcessor));
                Settings = new PluginSettings(paymentProcessor);

                #endregion

                PluginContext.Log.Info("Initialized settings:\n" + JsonConvert.SerializeObject(Settings, Formatting.Indented));
                PluginContext.Operations.AddNotificationMessage("ZavodPlugin started!", "ZavodPlugin");
            }
            catch (Exception)
            {
                // The exception is not logged here; the plugin simply stops.
                PluginContext.Shutdown();
            }
        }

        /// <summary>
        /// Событие перехода на экран с оплатами.
        /// </summary>
        /// <param name="obj"></param>
        private void OnNavigatingToPaymentScreen((IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext) obj)
        {
            // Orders with no cached employee event reach the payment screen untouched.
            var employeeEvent = DataCache.GetEmployeeEvent(obj.Item1.Id);
            if (employeeEvent == null) return;

            PluginContext.Log.Info($"======== OnNavigatingToPaymentScreen ========");
            PluginContext.Log.Info($"Employee event found by {employeeEvent.Employee.Name} in order {obj.Item1.Number} ({obj.Item1.Id})");

            // Starts with the employee's name and HumanId. The type and ticket id of each voucher
            // whose dish is still in the order are appended below.
            var dataStr = "Сотрудник " + employeeEvent.Employee.Name + " (" + employeeEvent.Employee.HumanId + ")";
            var sumList = new Dictionary<IPaymentType, decimal>();
            // Grouping by payment type name gives one summed payment per type, and the type is
            // taken from the group's first voucher. For example, two vouchers of one type whose
            // dishes cost 150 and 90, both still in the order, give a single payment of 240.
            foreach (var voucherGroup in employeeEvent.Vouchers.GroupBy(g => g.Voucher.PaymentTypeName))
            {
                var paymentType = voucherGroup.First().Voucher.GetPaymentType();
                decimal paySum = 0;
                foreach (var detailVoucher in voucherGroup)
                {
                    var dish = detailVoucher.Voucher.GetDish();
                    // Items are cast to IOrderProductItem and matched by product id, taking the
                    // first match. Two vouchers for the same dish therefore both add that one
                    // item's Cost.
                    var dishItem = obj.Item1.Items.FirstOrDefault(i => ((IOrderProductItem)i).Product.Id == dish.Id);
                    if (dishItem != null)
                    {
                        dataStr += $" Талон: {detailVoucher.Type}({detailVoucher.TicketId})";
                        var dishPrice = ((IOrderProductItem)dishItem).Cost;
                        paySum += dishPrice;
                        PluginContext.Log.Info($"Added payment of {paymentType.Name} sum {dishPrice} ({dish.Name})");
                    }
                    else
                    {
                        // A voucher whose dish was taken out of the order is dropped from the
                        // event, so the cache update below no longer carries it.
                        employeeEvent.Vouchers.Remove(detailVoucher);
                        PluginContext.Log.Info($"Dish \"{dish.Name}\" removed from order");
                    }
                }

                // A payment type whose dishes are all gone gets no payment.
                if (paySum > 0)
                {
                    sumList.Add(paymentType, paySum);
                }
            }

            DataCache.AddOrUpdate(employeeEvent);

            var editSession = obj.Item3.CreateEditSession();

            editSession.AddOrderExternalData("Plugin Zavod", dataStr, true, obj.Item1);

            foreach (var pay in sumList)
            {
                // An existing payment of the same type is reused, otherwise a new one is added.
                // The sum is then set to the computed value, so returning to the payment screen
                // overwrites the amount instead of adding to it.
                var paymentItem = obj.Item1.Payments.FirstOrDefault(p => p.Type.Id == pay.Key.Id) ?? editSession.AddPaymentItem(pay.Value, null, pay.Key, obj.Item1);
                editSession.ChangePaymentItemSum(pay.Value, pay.Value, pay.Value, paymentItem, obj.Item1);
 
                PluginContext.Log.Info($"In order added pyament type \"{pay.Key.Name}\" whith summ {pay.Value}");
            }

            // Чего то не хватает операции AddPaymentItem, иначе платёж будет пустой
            System.Threading.Thread.Sleep(1000);
            try
            {
                // Changes are submitted under the credentials from Settings.UserPin, not the
                // current cashier's. If submitting fails, a popup is shown, but the cache has
                // already been updated above.
                obj.Item3.SubmitChanges(PluginContext.Operations.AuthenticateByPin(Settings.UserPin), editSession);
                obj.Item3.AddNotificationMessage($"Добавлена оплата на сумму {sumList.Sum(p => p.Value)}", "ZavodPlugin");
            }
            catch (Exception err)
            {
                obj.Item4.ShowErrorPopup($"Не удалось добавить оплату.\n{err.Message}");
                PluginContext.Log.Error($"Error {err}");
            }
        }

        /// <summary>
        /// Событие сработает если провести картой на открытом экране заказа
        /// </summary>
        /// <returns></returns>
        private bool OrderEditCardSlider((CardInputDialogResult, IOrder, IOperationService, IViewManager) arg)
        {
            PluginContext.Log.Info($"======== OrderEditCardSlider ========");
            // track2 - номер карточки, может быть null если считана usb сканнером.
            PluginContext.Log.Info($"Try finde employee...");
            PluginContext.Log.Info($"Order: {arg.Item2.Number} ({arg.Item2.Id})");
            PluginContext.Log.Info($"Card: {JsonConvert.SerializeObject(arg.Item1)}");

            // Track2 is passed through as is, even when it is null.
            var employee = ApiClient.GetEmploeeByCardNumber(arg.Item1.Track2);

            if (employee != null)
            {
                // Проверка, что на заказ ещё не повешен сотрудник.
                var employeeEvent = DataCache.GetEmployeeEvent(arg.Item2.Id);
                if (employeeEvent != null)
                {
                    DataCache.Delete(employeeEvent);
                }

                ProcessingEmployeeEvent(employee, arg.Item2, arg.Item3, arg.Item4);
            }
            else
            {
                arg.Item4.ShowErrorPopup($"Не удалось найти сотрудника по карте \n {arg.Item1.Track2}\n{ErrorString}");
                PluginContext.Log.Error($"Employee not found by card number:{arg.Item1.Track2} ");
            }



            // Returns true whether or not an employee was found.
            return true;
        }


        public void Dispose()
        {
            _subscriptions.ForEach(sub =>
            {
                // Null entries in the list are skipped.
                if (sub != null)
                {
                    sub.Dispose();
                }
            });
        }

        /// <summary>
        /// Adds one unit of the product for the order's first guest at the product's own price and
        /// names it after the product. It then asks for modifiers. A cancelled chooser (-1) throws,
        /// and the exception carries up to ProcessingEmployeeEvent's catch. There it shows as a
        /// popup, the session is not submitted and nothing is cached.
        /// </summary>
        private void AddOrderItem(IProduct product, IOrder order, IViewManager vm, IEditSession session)
        {
            var groupModifiers = product.GetGroupModifiers(_priceCategory);
            var simpleModifiers = product.GetSimpleModifiers(_priceCategory);

            // The order needs at least one guest, because First throws on an empty list.
            var item = session.AddOrderProductItem(1, product, order, order.Guests.First(), null, price: product.Price);

            session.SetProductItemCustomName(product.Name, order, item);

            if (groupModifiers != null && groupModifiers.Count > 0)
            {
                foreach (var modifier in groupModifiers)
                {
                    // One chooser is shown per modifier group, and exactly one modifier with
                    // amount 1 is added from each group.
                    var modifierIndex = vm.ShowChooserPopup("Выберите модификатор:", modifier.Items.Select(x => x.Product.Name).ToList());

                    if (modifierIndex != -1)
                    {
                        var mod = modifier.Items[modifierIndex];
                        session.AddOrderModifierItem(1, mod.Product, modifier.ProductGroup, order, item);
                    }
                    else
                    {
                        throw new Exception("Один из модификаторов обязательно должен быть выбран.");
                    }
                }
            }

            if (simpleModifiers != null && simpleModifiers.Count > 0)
            {
                // Unlike groups, only one simple modifier is chosen, from all of the simple
                // modifiers together.
                var modifierIndex = vm.ShowChooserPopup("Выберите модификатор:", simpleModifiers.Select(x => x.Product.Name).ToList());

                if (modifierIndex != -1)
                {
                    var mod = simpleModifiers[modifierIndex];
                    session.AddOrderModifierItem(1, mod.Product, null, order, item);
                }
                else
                {
                    throw new Exception("Один из модификаторов обязательно должен быть выбран.");
                }
            }
        }

        /// <summary>
        /// Flags set by ProcessingEmployeeVouchers decide the outcome. isSaveChanges, set when a
        /// dish had to be added, submits the shared session and then caches the event.
        /// isOnlyAddToCache, set when the dishes are already in the order, caches the event without
        /// submitting. Any configuration error shows one popup. For example, with two new vouchers,
        /// one whose dish is already in the order and one whose dish is not, both flags are set and
        /// the submit-then-cache branch runs.
        /// </summary>
        private void ProcessingEmployeeEvent(ResponseEmployee employee, IOrder order, IOperationService os, IViewManager vm, string state = "new")
        {
            try
            {
                PluginContext.Log.Info($"Employee found {employee.Name} ({employee.HumanId})");
                // int.Parse throws on a HumanId that is not numeric; the catch below turns that
                // into a popup.
                var vouchers = ApiClient.GetVouchers(int.Parse(employee.HumanId));

                if (vouchers != null && vouchers.Count > 0)
                {
                    var employeeEvent = new EmployeeEvent(employee, order.Id, order.Number);

                    /// Флаг означающий, что нужно сообщить пользователю error сообщением.
                    bool isSentError = false;

                    /// Флаг означающий, что внесение изменений в order делать не нужно.
                    bool isOnlyAddToCache = false;

                    /// Флаг означающий, что нужно сохранить в БД информацию о сотруднике (чтобы не делать много вызовов).
                    bool isSaveChanges = false;
                    string errorString = string.Empty;

                    // One session is shared by all vouchers, so all dish additions are submitted
                    // together in one call.
                    var session = os.CreateEditSession();

                    if (vouchers.Where(v => v.State == state).Count() > 0)
                    {
                        if (Properties.Settings.Default.UseVoucherWithMinExpiredDate)
                        {
                            // выбор талона с минимальной датой истечения срока годности.
                            var voucher = vouchers.OrderBy(d => d.Expired.Date).Where(v => v.State == state).FirstOrDefault();

                            ProcessingEmployeeVouchers(order, os, vm, voucher, employeeEvent, ref isOnlyAddToCache, session, vouchers, ref isSaveChanges, ref isSentError, ref errorString);
                        }
                        else // активация всех корректных талонов.
                        {
                            foreach (var voucher in vouchers.Where(v => v.State == state))
                            {

                                ProcessingEmployeeVouchers(order, os, vm, voucher, employeeEvent, ref isOnlyAddToCache, session, vouchers, ref isSaveChanges, ref isSentError, ref errorString);
                            }
                        }
                    }
                    else
                    {
                        isSentError = true;
                        // When no voucher has the requested state, the message reports only the
                        // first voucher returned, whatever its state.
                        errorString = $"нет активных талонов.\n Есть только использованный талон {vouchers.First().TicketId} - {vouchers.First().State}";
                        PluginContext.Log.Error($"Voucher {vouchers.First().Type}({vouchers.First().TicketId}) state is \"{vouchers.First().State}\"");
                    }


                    // если ошибка
                    if (isSentError)
                    {
                        // errorString holds only the last failure, because each failing voucher
                        // overwrites it. The popup is shown even if other vouchers succeeded.
                        vm.ShowErrorPopup($"У сотрудника {employee.Name} ({employee.HumanId}) " + errorString);
                    }

                    // если нужно добавить в db и в кэш
                    if (isSaveChanges)
                    {
                        // Все статусы талонов уже изменены, по этому пишем в базу
                        os.SubmitChanges(PluginContext.Operations.AuthenticateByPin(Settings.UserPin), session);

                        // Записываем event в кэш
                        DataCache.AddOrUpdate(employeeEvent);
                    }
                    // иначе, если нужно только добавить в кэш
                    else if (isOnlyAddToCache)
                    {
                        // Записываем event в кэш
                        DataCache.AddOrUpdate(employeeEvent);
                    }

                }
                else
                {
                    var errorString = $"У сотрудника {employee.Name} ({employee.HumanId}) нет доступных талонов.";
                    vm.ShowErrorPopup(errorString);
                    PluginContext.Log.Error($"No active vouchers");
                }

            }
            catch (Exception err)
            {
                vm.ShowErrorPopup(err.Message);
                PluginContext.Log.Error($"Error {err}");
            }

            // Runs after both success and failure, so old lookup text does not appear in later
            // popups.
            ErrorString = string.Empty;
        }

        /// <summary>
        /// Обработка сотрудника что делать если есть талоны 
        /// </summary>
        private void ProcessingEmployeeVouchers(IOrder order, IOperationService os, IViewManager vm, ResponseVoucher responseVoucher, EmployeeEvent employeeEvent, ref bool isOnlyAddToCache, IEditSession session, List<ResponseVoucher> responseVouchers, ref bool isSaveChanges, ref bool isSentError, ref string errorString)
        {
            PluginContext.Log.Info($"Get voucher with min expired date:\n{JsonConvert.SerializeObject(responseVoucher)}");

            // Получаем наш объект Voucher для нахождения DishId
            responseVoucher.Voucher = Settings.Vouchers.FirstOrDefault(v => v.Type == responseVoucher.Type);
            // There are three cases: a configured type with a dish is activated, a configured type
            // without a dish is an error, and an unconfigured type is an error. Only the first
            // case adds the voucher to the event.
            if (responseVoucher.Voucher != null && responseVoucher.Voucher.GetDish() != null)
            {
                employeeEvent.Vouchers.Add(responseVoucher);

                // Внесение в заказ блюда
                var dish = responseVoucher.Voucher.GetDish();

                if (order.Items.Any(i => (i as IOrderProductItem).Product.Id == dish.Id))
                {
                    os.AddNotificationMessage($"Активирован талон для блюда {dish.Name}", "ZavodPlugin");
                    // The dish is already in the order, so no item is added and the payment screen
                    // will price the existing item.
                    isOnlyAddToCache = true;
                }
                else
                {
                    isSaveChanges = true;

                    // The voucher is already in employeeEvent at this point. If AddOrderItem
                    // throws because a modifier was cancelled, the event is not cached, because
                    // the exception skips the caching step.
                    AddOrderItem(dish, order, vm, session);

                    os.AddNotificationMessage($"Добавлено блюдо {dish.Name}", "ZavodPlugin");
                }

                // One success popup is shown per activated voucher.
                vm.ShowOkPopup("Активация талона", $"Успешно активирован талон {responseVoucher.Voucher.DisplayName}\n{responseVoucher.TicketId}");
                PluginContext.Log.Info($"Activated voucher {responseVoucher.Voucher.DisplayName} id {responseVoucher.TicketId}, added dish {dish.Name}");
            }
            else if(responseVoucher.Voucher != null && responseVoucher.Voucher.GetDish() == null)
            {
                isSentError = true;
                errorString = $"есть талон, но не смог найти блюдо для тип талона {responseVoucher.Type}.";
                PluginContext.Log.Error($"Voucher whith type \"{responseVoucher.Type}\" not configurated correctly - dish is null");
            }
            else
            {
                isSentError = true;
                errorString = $"есть талон, но тип талона {responseVoucher.Type} не настроен в config файле.";
                PluginContext.Log.Error($"Voucher whith type \"{responseVoucher.Type}\" not configurated");
            }
        }


        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            // Only logs the exception; it does not change how the exception is handled.
            PluginContext.Log.Error("Unobserver exception in task scheduler", e.Exception);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is cast to Exception for logging.
            PluginContext.Log.Error("Unhandled exception in app domain", (Exception)e.ExceptionObject);
        }
    }
}
