// Stand-in for iikoFront's plugin SDK (Resto.Front.Api), which no package registry serves:
// only the types and members that the Zavod plugin calls, in the namespaces that it names.
// The plain in-memory host behind them is in Host.cs.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    public interface IReceiptPrinter
    {
    }

    public interface IPaymentDataContext
    {
    }

    public interface ICredentials
    {
    }

    /// <summary>
    /// Платёжная система плагина: то, что вызывает хост.
    /// </summary>
    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
    }

    public interface IOperationService
    {
        TerminalsGroup GetHostTerminalsGroup();
        IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder, IOperationService, IViewManager)> callback);
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor);
        void AddNotificationMessage(string message, string source);
        ICredentials AuthenticateByPin(string pin);
        IEditSession CreateEditSession();
        void SubmitChanges(ICredentials credentials, IEditSession editSession);
        IReadOnlyList<IPaymentType> GetPaymentTypes();
        IReadOnlyList<IPaymentType> GetActivePaymentTypes(IPaymentProcessor paymentProcessor);
        IPaymentType GetPaymentTypeById(Guid id);
        IReadOnlyList<IProduct> GetAllProducts();
        IProduct GetProductById(Guid id);
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginLicenseModuleIdAttribute : Attribute
    {
        /// <summary>
        /// moduleId is dropped and nothing reads this attribute in this stub, whereas iikoFront
        /// uses it to check the plugin against its licence.
        /// </summary>
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
        }
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message) : base(message)
        {
        }
    }

    public class PaymentActionCancelledException : Exception
    {
    }
}

namespace Resto.Front.Api.Data.Common
{
    public interface IEntity
    {
        Guid Id { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser
    {
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale
    {
    }

    public class TerminalsGroup
    {
        public string Name { get; set; }
        public IPriceCategory PriceCategory { get; set; }
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    public interface IPriceCategory
    {
    }

    public interface IProduct : IEntity
    {
        string Name { get; }
        decimal Price { get; }
        IReadOnlyList<BarcodeContainer> BarcodeContainers { get; }
        IReadOnlyList<GroupModifier> GetGroupModifiers(IPriceCategory priceCategory);
        IReadOnlyList<Modifier> GetSimpleModifiers(IPriceCategory priceCategory);
    }

    public class BarcodeContainer
    {
        public string Barcode { get; set; }
    }

    public class ProductGroup
    {
        public string Name { get; set; }
    }

    public class Modifier
    {
        public IProduct Product { get; set; }
    }

    public class GroupModifier
    {
        public ProductGroup ProductGroup { get; set; }
        public List<Modifier> Items { get; } = new List<Modifier>();
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentType : IEntity
    {
        string Name { get; }
    }

    public interface IPaymentItem
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public interface IOrder : IEntity
    {
        int Number { get; }
        IReadOnlyList<IOrderProductItem> Items { get; }
        IReadOnlyList<Guest> Guests { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
    }

    public interface IOrderProductItem
    {
        IProduct Product { get; }
        decimal Cost { get; }
    }

    public class Guest
    {
    }
}

namespace Resto.Front.Api.Data.View
{
    public enum InputDialogTypes
    {
        Number
    }

    public class InputDialogResult
    {
    }

    public class NumberInputDialogResult : InputDialogResult
    {
        public int Number { get; set; }
    }

    public class CardInputDialogResult : InputDialogResult
    {
        public string Track2 { get; set; }
    }
}

namespace Resto.Front.Api.OperationContexts
{
    public interface INavigatingToPaymentScreenOperationContext
    {
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        InputDialogResult ShowInputDialog(string title, InputDialogTypes types);
        void ShowErrorPopup(string message);
        void ShowOkPopup(string title, string message);
        int ShowChooserPopup(string title, IReadOnlyList<string> items);
    }
}

namespace Resto.Front.Api.Editors
{
    /// <summary>
    /// Изменения заказа; доходят до заказа при IOperationService.SubmitChanges.
    /// </summary>
    public interface IEditSession
    {
        IOrderProductItem AddOrderProductItem(decimal amount, IProduct product, IOrder order, Guest guest, object productSize, decimal? price = null);
        void SetProductItemCustomName(string name, IOrder order, IOrderProductItem item);
        void AddOrderModifierItem(decimal amount, IProduct modifier, ProductGroup productGroup, IOrder order, IOrderProductItem item);
        void AddOrderExternalData(string key, string value, bool isPublic, IOrder order);
        IPaymentItem AddPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IOrder order);
        void ChangePaymentItemSum(decimal sum, decimal? minSum, decimal? maxSum, IPaymentItem paymentItem, IOrder order);
    }
}
