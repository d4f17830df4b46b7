// Stands in for the point-of-sale host's side, which the plugin's example and tests share: a log
// that writes lines, a view manager that writes what it shows and answers a chooser with a given
// index, an operation service whose printers write each printed document's markup (or throw while
// offline), an order with payment items, and the payment types of the registered payment systems.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Host
{
    /// <summary>
    /// Each method that logs, shows or prints writes one prefixed line to the TextWriter it was
    /// given, so tests read the host's side as plain text. ShowChooserPopup returns whatever
    /// ChooserAnswer holds, and the printer lookups ignore their arguments and return fixed
    /// printers. Each registration returns a disposable that removes what it added. Print throws
    /// for an offline printer; otherwise it writes the printer name and the markup and returns
    /// true.
    /// </summary>
    public sealed class TextLog : ILog
    {
        private readonly TextWriter writer;

        public TextLog(TextWriter writer)
        {
            this.writer = writer;
        }

        public void Debug(object message) => writer.WriteLine($"[DEBUG] {message}");
        public void Info(string message) => writer.WriteLine($"[INFO] {message}");
        public void Warn(string message) => writer.WriteLine($"[WARN] {message}");
        public void Error(object message) => writer.WriteLine($"[ERROR] {message}");
    }

    public sealed class TextViewManager : IViewManager
    {
        private readonly TextWriter writer;

        public TextViewManager(TextWriter writer)
        {
            this.writer = writer;
        }

        /// <summary>
        /// What the user chooses in the next chooser popup.
        /// </summary>
        public int ChooserAnswer { get; set; } = -1;

        public void ChangeProgressBarMessage(string message) => writer.WriteLine($"(progress) {message}");
        public void ShowOkPopup(string title, string message) => writer.WriteLine($"(popup) {title}: {message}");
        public void ShowErrorPopup(string message) => writer.WriteLine($"(error popup) {message}");

        public int ShowChooserPopup(string title, IReadOnlyList<string> items)
        {
            writer.WriteLine($"(chooser) {title}: {string.Join(" | ", items)} -> {ChooserAnswer}");
            return ChooserAnswer;
        }
    }

    public sealed class Printer : IPrinterQueueRef
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public bool Offline { get; set; }
    }

    public sealed class HostOperationService : IOperationService, IHostTerminalSettings
    {
        private readonly TextWriter writer;
        private readonly List<IPaymentType> paymentTypes = new List<IPaymentType>();

        public HostOperationService(TextWriter writer, CultureInfo culture)
        {
            this.writer = writer;
            Culture = culture;
        }

        public CultureInfo Culture { get; }
        public Printer ReceiptPrinter { get; } = new Printer { Name = "receipt printer" };
        public Printer BillPrinter { get; } = new Printer { Name = "bill printer" };
        public Printer DocumentPrinter { get; } = new Printer { Name = "document printer" };
        public Dictionary<string, IPaymentProcessor> PaymentSystems { get; } = new Dictionary<string, IPaymentProcessor>();
        public Dictionary<string, Action<(IViewManager vm, IReceiptPrinter printer)>> PluginsMenu { get; } =
            new Dictionary<string, Action<(IViewManager vm, IReceiptPrinter printer)>>();

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback)
        {
            PluginsMenu.Add(caption, callback);
            return new Registration(() => PluginsMenu.Remove(caption));
        }

        public IHostTerminalSettings GetHostTerminalSettings() => this;

        /// <summary>
        /// Registers the payment system with a payment type of it.
        /// </summary>
        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor)
        {
            var paymentType = new PaymentType(paymentProcessor.PaymentSystemKey);
            PaymentSystems.Add(paymentProcessor.PaymentSystemKey, paymentProcessor);
            paymentTypes.Add(paymentType);
            return new Registration(() =>
            {
                PaymentSystems.Remove(paymentProcessor.PaymentSystemKey);
                paymentTypes.Remove(paymentType);
            });
        }

        public IReadOnlyList<IPaymentType> GetPaymentTypes() => paymentTypes;

        public IPrinterQueueRef TryGetReceiptChequePrinter(bool useDefault) => ReceiptPrinter;
        public IPrinterQueueRef TryGetBillPrinter(IRestaurantSection section, bool useDefault) => BillPrinter;
        public IPrinterQueueRef TryGetDocumentPrinter(IRestaurantSection section, bool useDefault) => DocumentPrinter;

        public bool Print(IPrinterQueueRef printer, Document document, bool waitForResult)
        {
            var queue = (Printer)printer;
            if (queue.Offline)
                throw new InvalidOperationException($"The {queue.Name} is offline.");
            writer.WriteLine($"(printed on the {queue.Name})");
            writer.WriteLine(document.Markup);
            return true;
        }

        private sealed class Registration : IDisposable
        {
            private Action release;

            public Registration(Action release)
            {
                this.release = release;
            }

            public void Dispose()
            {
                release?.Invoke();
                release = null;
            }
        }
    }

    public sealed class PaymentType : IPaymentType
    {
        public PaymentType(string paymentSystemKey)
        {
            PaymentSystemKey = paymentSystemKey;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public string PaymentSystemKey { get; }
    }

    public sealed class PaymentItem : IPaymentItem
    {
        public decimal Sum { get; set; }
        public bool IsPrepay { get; set; }
        public IPaymentType Type { get; set; }
    }

    public sealed class Order : IOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public decimal ResultSum { get; set; }
        public List<PaymentItem> Items { get; } = new List<PaymentItem>();
        public IReadOnlyList<IPaymentItem> Payments => Items;
    }

    public sealed class PaymentDataContext : IPaymentDataContext
    {
        public object CustomData { get; set; }
        public string CardNumber { get; private set; }
        public string AcquirerName { get; private set; }

        public void SetInfoForReports(string cardNumber, string acquirerName)
        {
            CardNumber = cardNumber;
            AcquirerName = acquirerName;
        }
    }
}
