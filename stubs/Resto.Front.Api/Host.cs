// Stand-in for iikoFront itself: the plain in-memory host behind the SDK stand-in (Api.cs).
// It holds the catalog and the orders, raises the notifications, shows popups and dialogs on a
// TextWriter and reads the cashier's answers from a TextReader. No UI, no database, no licensing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public static class PluginContext
    {
        public static IOperationService Operations { get; private set; }
        public static NotificationService Notifications { get; private set; }
        public static Log Log { get; private set; }
        public static Integration Integration { get; private set; }
        public static bool IsShutdown { get; private set; }

        /// <summary>
        /// Хост заполняет контекст до создания плагина.
        /// </summary>
        public static void Initialize(IOperationService operations, NotificationService notifications, Log log, Integration integration)
        {
            Operations = operations;
            Notifications = notifications;
            Log = log;
            Integration = integration;
            IsShutdown = false;
        }

        public static void Shutdown()
        {
            IsShutdown = true;
            Log.Warn("Plugin requested shutdown");
        }
    }

    public class Subscription : IDisposable
    {
        private readonly Action _dispose;

        public Subscription(Action dispose)
        {
            _dispose = dispose;
        }

        public void Dispose() => _dispose();
    }

    /// <summary>
    /// Уведомление хоста: подписчики вызываются при Raise.
    /// </summary>
    public class Notification<T>
    {
        private readonly List<Func<T, bool>> _handlers = new List<Func<T, bool>>();

        public IDisposable Subscribe(Action<T> handler) => Subscribe(args => { handler(args); return false; });

        public IDisposable Subscribe(Func<T, bool> handler)
        {
            _handlers.Add(handler);
            return new Subscription(() => _handlers.Remove(handler));
        }

        public void Raise(T args) => _handlers.ToList().ForEach(handler => handler(args));
    }

    public class NotificationService
    {
        public Notification<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> NavigatingToPaymentScreen { get; } = new Notification<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)>();
        public Notification<(CardInputDialogResult, IOrder, IOperationService, IViewManager)> OrderEditCardSlided { get; } = new Notification<(CardInputDialogResult, IOrder, IOperationService, IViewManager)>();
        public Notification<(IReceiptPrinter, IViewManager)> CafeSessionClosing { get; } = new Notification<(IReceiptPrinter, IViewManager)>();
    }

    public class Log
    {
        private readonly TextWriter _writer;

        public Log(TextWriter writer)
        {
            _writer = writer;
        }

        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception exception) => Write("ERROR", message + "\n" + exception);

        private void Write(string level, string message)
        {
            lock (_writer)
            {
                _writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message}");
                _writer.Flush();
            }
        }
    }

    public class Integration
    {
        public string DataStorageDirectoryPath { get; set; }

        public string GetDataStorageDirectoryPath()
        {
            Directory.CreateDirectory(DataStorageDirectoryPath);
            return DataStorageDirectoryPath;
        }
    }

    public class Credentials : ICredentials
    {
    }

    public class OperationService : IOperationService
    {
        private readonly TextWriter _out;
        private int _lastOrderNumber;

        public OperationService(TextWriter output)
        {
            _out = output;
        }

        public TerminalsGroup TerminalsGroup { get; } = new TerminalsGroup { Name = "Столовая", PriceCategory = new PriceCategory() };
        public List<Product> Products { get; } = new List<Product>();
        public List<PaymentType> PaymentTypes { get; } = new List<PaymentType>();
        public Dictionary<string, Action<(IOrder, IOperationService, IViewManager)>> Buttons { get; } = new Dictionary<string, Action<(IOrder, IOperationService, IViewManager)>>();
        public List<IPaymentProcessor> PaymentSystems { get; } = new List<IPaymentProcessor>();

        public TerminalsGroup GetHostTerminalsGroup() => TerminalsGroup;

        public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder, IOperationService, IViewManager)> callback)
        {
            Buttons[caption] = callback;
            return new Subscription(() => Buttons.Remove(caption));
        }

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor)
        {
            PaymentSystems.Add(paymentProcessor);
            return new Subscription(() => PaymentSystems.Remove(paymentProcessor));
        }

        public void AddNotificationMessage(string message, string source) => _out.WriteLine($"[{source}] {message}");

        /// <summary>
        /// Any PIN gives credentials here, even an empty or wrong one, unlike iikoFront, which
        /// checks the PIN against its users and refuses an unknown one.
        /// </summary>
        public ICredentials AuthenticateByPin(string pin) => new Credentials();

        public IEditSession CreateEditSession() => new EditSession();

        /// <summary>
        /// The credentials are ignored and the queued changes are replayed in the order they were
        /// made, whereas iikoFront checks the user's rights before it applies them; an edit session
        /// not made by this host fails the cast.
        /// </summary>
        public void SubmitChanges(ICredentials credentials, IEditSession editSession) => ((EditSession)editSession).Apply();

        public IReadOnlyList<IPaymentType> GetPaymentTypes() => PaymentTypes;

        public IReadOnlyList<IPaymentType> GetActivePaymentTypes(IPaymentProcessor paymentProcessor) =>
            PaymentTypes.Where(t => t.PaymentSystemKey == paymentProcessor.PaymentSystemKey).ToList();

        public IPaymentType GetPaymentTypeById(Guid id) => PaymentTypes.FirstOrDefault(t => t.Id == id);

        public IReadOnlyList<IProduct> GetAllProducts() => Products;

        public IProduct GetProductById(Guid id) => Products.FirstOrDefault(p => p.Id == id);

        public Order OpenOrder() => new Order(++_lastOrderNumber);

        /// <summary>
        /// Кассир добавляет оплату: платёжная система её типа узнаёт об этом.
        /// </summary>
        public PaymentItem AddPayment(Order order, PaymentType type, decimal sum, IViewManager viewManager)
        {
            var payment = new PaymentItem(type, sum);
            order.Payments.Add(payment);
            // Cashier, receipt printer and payment context reach the payment system as null here,
            // where iikoFront passes the real objects.
            GetProcessor(type)?.OnPaymentAdded(order, payment, null, this, null, viewManager, null);
            return payment;
        }

        /// <summary>
        /// Оплата заказа: каждая оплата проводится своей платёжной системой, заказ закрывается, когда прошли все.
        /// </summary>
        public bool Pay(Order order, IViewManager viewManager)
        {
            foreach (var payment in order.Payments)
            {
                try
                {
                    // Point of sale, cashier, printer and context are null here too, unlike
                    // iikoFront; a new transaction id is made for each payment on each call.
                    GetProcessor(payment.Type)?.Pay(payment.Sum, order, payment, Guid.NewGuid(), null, null, this, null, viewManager, null);
                }
                catch (Exception e) when (e is PaymentActionFailedException || e is PaymentActionCancelledException)
                {
                    viewManager.ShowErrorPopup($"Оплата {payment.Type.Name} на сумму {payment.Sum} не прошла. {e.Message}");
                    return false;
                }
            }
            order.IsClosed = true;
            return true;
        }

        private IPaymentProcessor GetProcessor(IPaymentType type) =>
            PaymentSystems.FirstOrDefault(p => p.PaymentSystemKey == ((PaymentType)type).PaymentSystemKey);
    }

    public class EditSession : IEditSession
    {
        private readonly List<Action> _changes = new List<Action>();

        /// <summary>
        /// The guest and productSize arguments are ignored, while iikoFront puts the item under the
        /// given guest and size.
        /// </summary>
        public IOrderProductItem AddOrderProductItem(decimal amount, IProduct product, IOrder order, Guest guest, object productSize, decimal? price = null)
        {
            var item = new OrderProductItem { Product = product, Amount = amount, Price = price ?? product.Price };
            _changes.Add(() => ((Order)order).Items.Add(item));
            return item;
        }

        public void SetProductItemCustomName(string name, IOrder order, IOrderProductItem item) =>
            _changes.Add(() => ((OrderProductItem)item).CustomName = name);

        /// <summary>
        /// Only the modifier product is kept: amount and productGroup are dropped, unlike
        /// iikoFront, which records the modifier with its amount in its group.
        /// </summary>
        public void AddOrderModifierItem(decimal amount, IProduct modifier, ProductGroup productGroup, IOrder order, IOrderProductItem item) =>
            _changes.Add(() => ((OrderProductItem)item).Modifiers.Add(modifier));

        public void AddOrderExternalData(string key, string value, bool isPublic, IOrder order) =>
            _changes.Add(() => ((Order)order).ExternalData[key] = value);

        public IPaymentItem AddPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IOrder order)
        {
            var payment = new PaymentItem(paymentType, sum);
            _changes.Add(() => ((Order)order).Payments.Add(payment));
            return payment;
        }

        public void ChangePaymentItemSum(decimal sum, decimal? minSum, decimal? maxSum, IPaymentItem paymentItem, IOrder order) =>
            _changes.Add(() => ((PaymentItem)paymentItem).Sum = sum);

        public void Apply()
        {
            _changes.ForEach(change => change());
            _changes.Clear();
        }
    }

    /// <summary>
    /// Экран кассы: всплывающие окна пишутся в TextWriter, ответы кассира читаются из TextReader.
    /// </summary>
    public class ViewManager : IViewManager
    {
        private readonly TextReader _in;
        private readonly TextWriter _out;

        public ViewManager(TextReader input, TextWriter output)
        {
            _in = input;
            _out = output;
        }

        public InputDialogResult ShowInputDialog(string title, InputDialogTypes types)
        {
            _out.Write(title + ": ");
            return int.TryParse(_in.ReadLine(), out var number) ? new NumberInputDialogResult { Number = number } : null;
        }

        public void ShowErrorPopup(string message) => _out.WriteLine("ОШИБКА: " + message);

        public void ShowOkPopup(string title, string message) => _out.WriteLine(title + ": " + message);

        public int ShowChooserPopup(string title, IReadOnlyList<string> items)
        {
            _out.WriteLine(title);
            for (var i = 0; i < items.Count; i++)
            {
                _out.WriteLine($"  {i + 1}. {items[i]}");
            }
            _out.Write("Номер (пусто - отмена): ");
            return int.TryParse(_in.ReadLine(), out var index) && index >= 1 && index <= items.Count ? index - 1 : -1;
        }
    }

    public class PriceCategory : IPriceCategory
    {
    }

    public class Product : IProduct
    {
        public Product(string name, decimal price, string barcode)
        {
            Name = name;
            Price = price;
            BarcodeContainers = new List<BarcodeContainer> { new BarcodeContainer { Barcode = barcode } };
        }

        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; }
        public decimal Price { get; }
        public IReadOnlyList<BarcodeContainer> BarcodeContainers { get; }
        public List<GroupModifier> GroupModifiers { get; } = new List<GroupModifier>();
        public List<Modifier> SimpleModifiers { get; } = new List<Modifier>();

        public IReadOnlyList<GroupModifier> GetGroupModifiers(IPriceCategory priceCategory) => GroupModifiers;

        public IReadOnlyList<Modifier> GetSimpleModifiers(IPriceCategory priceCategory) => SimpleModifiers;
    }

    public class PaymentType : IPaymentType
    {
        public PaymentType(string name, string paymentSystemKey)
        {
            Name = name;
            PaymentSystemKey = paymentSystemKey;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; }
        public string PaymentSystemKey { get; }
    }

    public class PaymentItem : IPaymentItem
    {
        public PaymentItem(IPaymentType type, decimal sum)
        {
            Type = type;
            Sum = sum;
        }

        public IPaymentType Type { get; }
        public decimal Sum { get; set; }
    }

    public class OrderProductItem : IOrderProductItem
    {
        public IProduct Product { get; set; }
        public decimal Amount { get; set; }
        public decimal Price { get; set; }
        public decimal Cost => Amount * Price;
        public string CustomName { get; set; }
        public List<IProduct> Modifiers { get; } = new List<IProduct>();
    }

    public class Order : IOrder
    {
        public Order(int number)
        {
            Number = number;
            Guests.Add(new Guest());
        }

        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; }
        public bool IsClosed { get; set; }
        public List<IOrderProductItem> Items { get; } = new List<IOrderProductItem>();
        public List<Guest> Guests { get; } = new List<Guest>();
        public List<PaymentItem> Payments { get; } = new List<PaymentItem>();
        public Dictionary<string, string> ExternalData { get; } = new Dictionary<string, string>();

        IReadOnlyList<IOrderProductItem> IOrder.Items => Items;
        IReadOnlyList<Guest> IOrder.Guests => Guests;
        IReadOnlyList<IPaymentItem> IOrder.Payments => Payments;
    }
}
