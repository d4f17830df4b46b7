using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Xml.Linq;
using NexiEftWrapper;
using NexiEftWrapper.Structures;
using Resto.Front.Api;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Host;
using Resto.Front.Api.NexiEftPaymentPlugin;
using Resto.Front.Api.NexiEftPaymentPlugin.Helpers;
using Resto.Front.Api.NexiEftPaymentPlugin.Models;
using Resto.Front.Api.NexiEftPaymentPlugin.Properties;
using Resto.Front.Api.NexiEftPaymentPlugin.Reports;
using Resto.Front.Api.NexiEftPaymentPlugin.Resources;
using Xunit;

namespace NexiEft.Tests
{
    /// <summary>
    /// The plugin's operations as the host calls them, over the host stand-in and the terminal
    /// stand-in.
    /// </summary>
    public sealed class PluginTests : IDisposable
    {
        /// <summary>
        /// One writer collects the log lines, the popups and the printed markup in call order, so
        /// Output and Count see them together.
        /// </summary>
        private readonly StringWriter output = new StringWriter();
        private readonly HostOperationService operations;
        private readonly TextViewManager viewManager;
        private readonly NexiEftPaymentPlugin plugin;
        private readonly IPaymentProcessor processor;
        private readonly Order order = new Order();

        public PluginTests()
        {
            operations = new HostOperationService(output, CultureInfo.InvariantCulture);
            viewManager = new TextViewManager(output);
            PluginContext.Initialize(operations, new TextLog(output));
            plugin = new NexiEftPaymentPlugin();
            // By the time the plugin has been constructed, exactly one payment system is
            // registered with this host; Single throws if there are none or several.
            processor = operations.PaymentSystems.Values.Single();
        }

        /// <summary>
        /// Disposing the plugin takes back its registrations; the first test shows that both the
        /// payment system and the menu button disappear.
        /// </summary>
        public void Dispose() => plugin.Dispose();

        private string Output => output.ToString();

        /// <summary>
        /// Counts non-overlapping occurrences as the number of split pieces minus one: "a(x)b(x)"
        /// split on "(x)" gives three pieces, so 2; text without the marker gives one piece, so 0.
        /// </summary>
        private static int Count(string text, string what) => text.Split(new[] { what }, StringSplitOptions.None).Length - 1;

        /// <summary>
        /// A new context reads the transaction file each time, so the assertions see what the
        /// plugin actually stored.
        /// </summary>
        private static NexiTransactionContext NewTransactionContext() =>
            new NexiTransactionContext(Path.Combine(PluginHelpers.CurrentPath, "NexiTransactions.dat"));

        private PaymentItem Item(decimal sum, bool isPrepay = false)
        {
            // The item carries the payment type the plugin looked up at start and joins
            // order.Items, which Payments exposes to the plugin.
            var item = new PaymentItem { Sum = sum, IsPrepay = isPrepay, Type = NexiEftPaymentPlugin.paymentType };
            order.Items.Add(item);
            return item;
        }

        private Guid Pay(decimal sum, PaymentDataContext context = null)
        {
            // Each call uses a fresh transaction id, so records that other tests left in the
            // transaction file never match it.
            var transactionId = Guid.NewGuid();
            processor.Pay(sum, order, Item(sum), transactionId, null, null, operations, null, viewManager,
                context ?? new PaymentDataContext());
            return transactionId;
        }

        /// <summary>
        /// Returns against this order and the plugin's payment type; the transaction id selects
        /// which stored record, if any, the plugin voids.
        /// </summary>
        private void Return(decimal sum, Guid transactionId) =>
            processor.ReturnPayment(sum, order.Id, NexiEftPaymentPlugin.paymentType.Id, transactionId, null, null, null,
                viewManager, new PaymentDataContext());

        private void PressMenuButton(int answer)
        {
            viewManager.ChooserAnswer = answer;
            // Calls the callback the plugin registered under its payment system name, passing no
            // receipt printer.
            operations.PluginsMenu[PluginHelpers.PaymentSystemName]((viewManager, null));
        }

        [Fact]
        public void StartRegistersThePaymentSystemAndMenuButtonAndFindsThePaymentType()
        {
            Assert.Equal(PluginHelpers.PaymentSystemKey, processor.PaymentSystemKey);
            Assert.Same(operations.GetPaymentTypes().Single(), NexiEftPaymentPlugin.paymentType);
            Assert.Contains(PluginHelpers.PaymentSystemName, operations.PluginsMenu.Keys);
            // Disposing here, before teardown disposes again, checks that both registrations are
            // taken back.
            plugin.Dispose();
            Assert.Empty(operations.PaymentSystems);
            Assert.Empty(operations.PluginsMenu);
        }

        [Fact]
        public void PayChargesPrintsTwiceStoresTheTransactionAndSetsTheReportInfo()
        {
            var context = new PaymentDataContext();
            var transactionId = Pay(12.5m, context);

            // The approved payment is printed twice on the receipt printer, which printer type 0
            // selects.
            Assert.Equal(2, Count(Output, "(printed on the receipt printer)"));
            Assert.Equal("499999******0001", context.CardNumber);
            Assert.Equal("Nexi Payments", context.AcquirerName);
            // The stored record keeps the six-character STAN and the raw terminal ticket, which
            // begins with the same leading character as the sample ticket in the PrintOperation
            // test.
            var stored = NewTransactionContext().GetOrder(order.Id, transactionId);
            Assert.Equal(6, stored.STAN.Length);
            Assert.StartsWith("\x7F", stored.Ticket);
            // This is the first payment of this type for this plugin instance, so no eject
            // reminder appears; the second-payment test shows when one does.
            Assert.DoesNotContain(Language.DonTForgetEjectCardFromPinpad, Output);
        }

        [Fact]
        public void PrinterOfflineLeavesTheApprovedPaymentAndItsVoidStanding()
        {
            // From now on Print throws on the receipt printer, after the terminal has already
            // approved the charge.
            operations.ReceiptPrinter.Offline = true;
            var transactionId = Pay(9m);
            // The payment is still stored with its STAN: a failed print does not undo the approved
            // charge, and no exception reaches the test from Pay.
            Assert.NotNull(NewTransactionContext().GetOrder(order.Id, transactionId).STAN);

            // The return still finds the record and clears it although printing keeps failing; the
            // absence of a warning popup shows the transaction was found.
            Return(9m, transactionId);
            Assert.Null(NewTransactionContext().GetOrder(order.Id, transactionId).STAN);
            Assert.DoesNotContain($"(popup) {Language.Warning}", Output);
        }

        [Fact]
        public void RefusedPaymentFailsWithTheLocalizedMessage()
        {
            var ex = Assert.Throws<PaymentActionFailedException>(() => Pay(0m));
            var wrapperTexts = new ResourceManager("NexiEftWrapper.Resources.Language", typeof(Wrapper).Assembly);
            Assert.Equal(wrapperTexts.GetString("ThePaymentCommandIsSentWithAmount0AndThePOSIsConnectedAndPoweredOnUsefulForTestingThePresenceOfAndCorrectconnectionToTheTerminal"), ex.Message);
        }

        [Fact]
        public void SecondPaymentOfThisTypeRemindsToEjectTheCard()
        {
            Pay(1m);
            Pay(2m);
            // Exactly one reminder after two payments: the first payment shows none and the second
            // shows it once.
            Assert.Equal(1, Count(Output, $"(popup) {PluginHelpers.PaymentSystemName}: {Language.DonTForgetEjectCardFromPinpad}"));
        }

        [Fact]
        public void SilentPayChargesTheOrderWhenTheContextAsksForIt()
        {
            var context = new PaymentDataContext();
            // With no custom data the plugin declines to pay silently; a PaymentAdditionalData
            // with SilentPay set makes it accept.
            Assert.False(processor.CanPaySilently(3m, order.Id, NexiEftPaymentPlugin.paymentType.Id, context));
            context.CustomData = new PaymentAdditionalData { SilentPay = true };
            Assert.True(processor.CanPaySilently(3m, order.Id, NexiEftPaymentPlugin.paymentType.Id, context));

            // The order is split across payments: this one pays 3 of its 10.
            order.ResultSum = 10m;
            var transactionId = Guid.NewGuid();
            // No operation service is passed here, yet two documents are printed, so silent
            // printing does not depend on this argument.
            processor.PaySilently(3m, order, Item(3m), transactionId, null, null, null, context);
            // The ticket shows 3.00, the sum of this payment item, not the order's ResultSum of
            // 10.
            Assert.Contains("<f0>AMOUNT EUR          3.00</f0>", Output);
            Assert.Equal(2, Count(Output, "(printed on"));
            Assert.NotNull(NewTransactionContext().GetOrder(order.Id, transactionId).STAN);
        }

        [Fact]
        public void SilentPaySkipsPrepayItems()
        {
            order.ResultSum = 4m;
            var transactionId = Guid.NewGuid();
            // The item is a prepayment, which silent pay leaves alone: nothing is charged, printed
            // or stored.
            processor.PaySilently(4m, order, Item(4m, isPrepay: true), transactionId, null, null, null, new PaymentDataContext());
            Assert.DoesNotContain("(printed on", Output);
            // When nothing was stored, GetOrder gives a record with a null STAN rather than null,
            // so STAN can be read directly here and in the return tests.
            Assert.Null(NewTransactionContext().GetOrder(order.Id, transactionId).STAN);
        }

        [Fact]
        public void ReturnVoidsTheStoredStanPrintsAndDropsTheRecord()
        {
            var transactionId = Pay(6m);
            string stan = NewTransactionContext().GetOrder(order.Id, transactionId).STAN;
            Return(6m, transactionId);

            // The void's ticket names the STAN the payment stored; two documents for the payment
            // and two for the void make four prints.
            Assert.Contains("<f1>VOID</f1>", Output);
            Assert.Contains($"<f0>STAN              {stan}</f0>", Output);
            Assert.Equal(4, Count(Output, "(printed on"));
            // After the void the record is dropped, so GetOrder gives the empty record.
            Assert.Null(NewTransactionContext().GetOrder(order.Id, transactionId).STAN);
        }

        [Fact]
        public void ReturnOfAnUnknownTransactionWarnsWithTheSum()
        {
            Return(7.5m, Guid.NewGuid());
            // An unknown transaction gets a warning popup that tells the cashier to return the sum
            // in another way, with the sum formatted into the text.
            Assert.Contains($"(popup) {Language.Warning}: {string.Format(Language.OperationCannotBePerformedOnAPinpadReturnTheAmount0InAnotherWay, 7.5m)}", Output);

            // A null order id takes the same path and warns the same way, here with 2.5.
            processor.ReturnPayment(2.5m, null, NexiEftPaymentPlugin.paymentType.Id, Guid.NewGuid(), null, null, null,
                viewManager, new PaymentDataContext());
            Assert.Contains($"(popup) {Language.Warning}: {string.Format(Language.OperationCannotBePerformedOnAPinpadReturnTheAmount0InAnotherWay, 2.5m)}", Output);
        }

        [Fact]
        public void ReturnWithoutOrderIsNotSupported()
        {
            // A return without an order fails with a fixed English message, not a Language text.
            var ex = Assert.Throws<PaymentActionFailedException>(() =>
                processor.ReturnPaymentWithoutOrder(1m, null, NexiEftPaymentPlugin.paymentType.Id, null, null, null, viewManager));
            Assert.Equal("Operation not supported.", ex.Message);
        }

        [Fact]
        public void MenuButtonPrintsTheTerminalBalance()
        {
            PressMenuButton(0);
            Assert.Contains("<f1>TERMINAL BALANCE</f1>", Output);
        }

        [Fact]
        public void MenuButtonClosesTheDay()
        {
            // A payment first makes the balance non-zero, so the zero payment line printed after
            // the closure shows that the closure reset the counters.
            Pay(8m);
            PressMenuButton(1);
            Assert.Contains("<f1>DAY CLOSURE</f1>", Output);
            PressMenuButton(0);
            Assert.Contains("<f0>PAYMENTS 0          0.00</f0>", Output);
        }

        [Fact]
        public void MenuButtonCancelledPrintsNothing()
        {
            // -1 is what the chooser returns when nothing is chosen, and then nothing is printed.
            PressMenuButton(-1);
            Assert.DoesNotContain("(printed on", Output);
        }

        [Fact]
        public void MenuButtonShowsAnErrorPopupWhenTheTerminalFails()
        {
            string address = PluginHelpers.Config.TerminalIpAddress;
            // An empty terminal address makes the terminal call fail; the static config is
            // restored in finally so later tests reach the terminal again.
            PluginHelpers.Config.TerminalIpAddress = "";
            try
            {
                PressMenuButton(0);
            }
            finally
            {
                PluginHelpers.Config.TerminalIpAddress = address;
            }
            // The failure becomes an error popup rather than an exception, and nothing is printed.
            Assert.Contains("(error popup) ", Output);
            Assert.DoesNotContain("(printed on", Output);
        }

        [Fact]
        public void PrintOperationFollowsTheTicketRules()
        {
            // The ticket is a run of 24-character lines after a leading marker character. The
            // expected list shows the rules: the first line goes in f1, with the double space
            // after TOTAL reduced to one and the trailing space trimmed. A blank line becomes np,
            // and the other lines are trimmed and put in f0. The A.I.I.C. line is followed by a
            // pair giving the card type as acquirer name, and the closing characters add nothing.
            var posData = new TPOSData
            {
                AcquirerId = "99",
                CardType = "MAESTRO",
                Ticket = "\x7FTOTAL  EUR         1.00 " + new string(' ', 24) + "A.I.I.C.              99" +
                         "LAST LINE               " + "}}\x1B"
            };
            // DisableFormatting keeps each element on one line so that it compares as a string.
            var lines = PrintReport.PrintOperation(posData).Select(e => e.ToString(SaveOptions.DisableFormatting)).ToList();

            Assert.Equal(new[]
            {
                "<center><f1>TOTAL EUR         1.00</f1></center>",
                "<np />",
                "<center><f0>A.I.I.C.              99</f0></center>",
                "<center><f0><pair left=\"Acquirer name :\" right=\"MAESTRO\" /></f0></center>",
                "<center><f0>LAST LINE</f0></center>"
            }, lines);
        }

        [Fact]
        public void PrintedDocumentHasTheHeaderWithItsSeparatorAndTheFooter()
        {
            operations.PrintLocalDocument(new[] { new XElement("center", new XElement("f0", "BODY")) });
            // Removing newlines and double spaces strips the printed indentation, leaving the
            // header line, its np separator, the body and the THANK YOU footer on one line.
            Assert.Contains("<doc><center><f2>CARD PAYMENT</f2></center><np /><center><f0>BODY</f0></center>" +
                            "<center><f0>THANK YOU</f0></center></doc>", Output.Replace(Environment.NewLine, "").Replace("  ", ""));

            var header = Settings.Default.Header1;
            // With no header lines neither the header nor its separator is printed, only the
            // footer; Settings.Default is shared, so the old collection is restored in finally.
            Settings.Default.Header1 = new StringCollection();
            try
            {
                operations.PrintLocalDocument(new XElement[0]);
            }
            finally
            {
                Settings.Default.Header1 = header;
            }
            Assert.Contains("<doc><center><f0>THANK YOU</f0></center></doc>", Output.Replace(Environment.NewLine, "").Replace("  ", ""));
        }

        [Theory]
        [InlineData(0, "receipt printer")]
        [InlineData(1, "bill printer")]
        [InlineData(2, "document printer")]
        public void PrinterTypeSelectsThePrinter(int printerType, string printer)
        {
            // Printer types 0, 1 and 2 select the receipt, bill and document printers; the type is
            // reset to 0, the receipt printer that the other tests look for.
            Settings.Default.PrinterType = printerType;
            try
            {
                operations.PrintLocalDocument(new XElement[0]);
            }
            finally
            {
                Settings.Default.PrinterType = 0;
            }
            Assert.Contains($"(printed on the {printer})", Output);
        }
    }
}
