// Stands in for the point-of-sale host's API assembly, which no registry serves: only the types
// and members that the payment plugin uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>
    /// The host's services for its plugins; the host sets them before it creates a plugin.
    /// </summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; private set; }
        public static ILog Log { get; private set; }

        public static void Initialize(IOperationService operations, ILog log)
        {
            Operations = operations;
            Log = log;
        }
    }

    /// <summary>
    /// A plugin that the host creates, and disposes when it stops.
    /// </summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Debug(object message);
        void Info(string message);
        void Warn(string message);
        void Error(object message);
    }

    public interface IOperationService
    {
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback);
        IHostTerminalSettings GetHostTerminalSettings();
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor);
        /// <summary>
        /// The payment types set up on the host, each of a payment system.
        /// </summary>
        IReadOnlyList<IPaymentType> GetPaymentTypes();
        IPrinterQueueRef TryGetReceiptChequePrinter(bool useDefault);
        IPrinterQueueRef TryGetBillPrinter(IRestaurantSection section, bool useDefault);
        IPrinterQueueRef TryGetDocumentPrinter(IRestaurantSection section, bool useDefault);
        bool Print(IPrinterQueueRef printer, Document document, bool waitForResult);
    }

    /// <summary>
    /// A payment system that the host calls for the payments of its payment types.
    /// </summary>
    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }

        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context);

        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);

        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);

        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);

        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IViewManager viewManager);

        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

        void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
    }
}

namespace Resto.Front.Api.Data.Common
{
    public interface IPrinterQueueRef
    {
        Guid Id { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public interface IOrder
    {
        Guid Id { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
    }

    public interface IPaymentItem
    {
        decimal Sum { get; }
        bool IsPrepay { get; }
        IPaymentType Type { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale
    {
    }

    public interface IHostTerminalSettings
    {
        CultureInfo Culture { get; }
    }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    public interface IRestaurantSection
    {
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentType
    {
        Guid Id { get; }
        string PaymentSystemKey { get; }
    }

    /// <summary>
    /// What the host and its plugins share about one payment.
    /// </summary>
    public interface IPaymentDataContext
    {
        object CustomData { get; }
        void SetInfoForReports(string cardNumber, string acquirerName);
    }
}

namespace Resto.Front.Api.Data.Print
{
    /// <summary>
    /// A printed document: its markup of the host's print elements (center, f0, f1, f2, np, pair).
    /// </summary>
    public sealed class Document
    {
        public System.Xml.Linq.XElement Markup { get; set; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser
    {
    }
}

namespace Resto.Front.Api.Data.View
{
    public interface IReceiptPrinter
    {
    }
}

namespace Resto.Front.Api.Exceptions
{
    /// <summary>
    /// Tells the host that a payment operation failed; the host shows the message.
    /// </summary>
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Tells the host that a payment operation was cancelled.
    /// </summary>
    public class PaymentActionCancelledException : Exception
    {
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class PaymentDataContextExtensions
    {
        /// <summary>
        /// The data of type T that the host put into the context, or null.
        /// </summary>
        public static T GetCustomData<T>(this IPaymentDataContext context) where T : class
        {
            return context.CustomData as T;
        }
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        void ChangeProgressBarMessage(string message);
        void ShowOkPopup(string title, string message);
        void ShowErrorPopup(string message);
        /// <summary>
        /// The index of the item that the user chose, or -1 when the user cancelled.
        /// </summary>
        int ShowChooserPopup(string title, IReadOnlyList<string> items);
    }
}
