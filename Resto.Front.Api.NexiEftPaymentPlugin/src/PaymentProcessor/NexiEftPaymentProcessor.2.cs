/*
 * Drives a Nexi card terminal from the host POS payment pipeline and from a plugins-menu button.
 * Every operation builds a TECRData from the plugin configuration, opens a new Wrapper, sends one
 * request and reads the TPOSData reply. Result code "00" counts as approval. On approval the
 * ticket is printed twice, and the transaction is stored (payment) or deleted (return) in
 * NexiTransactionContext under the order id and transaction id, which is how a later return finds
 * the STAN to void. Any other code prints one ticket and raises a failure; Pay and PaySilently
 * rethrow it, while ReturnPayment absorbs it and tells the cashier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using NexiEftWrapper;
using NexiEftWrapper.Structures;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.NexiEftPaymentPlugin.Helpers;
using Resto.Front.Api.NexiEftPaymentPlugin.Properties;
using Resto.Front.Api.NexiEftPaymentPlugin.Reports;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.NexiEftPaymentPlugin.PaymentProcessor
{
    public sealed class NexiEftPaymentProcessor : IPaymentProcessor, IDisposable
    {

        /// <summary>
        /// Holds the handle returned when the constructor registers the menu button; Dispose
        /// disposes every entry so the button is removed with the processor.
        /// </summary>
        private List<IDisposable> _subscriptions;
        /// <summary>
        /// Silent payment is allowed only when the context carries PaymentAdditionalData with
        /// SilentPay set; no data, or a null result, gives false.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return context.GetCustomData<PaymentAdditionalData>()?.SilentPay ?? false;
        }

        /// <summary>
        /// Empty: no card data is gathered before payment, because the terminal itself handles the
        /// card during Pay.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Emergency cancellation is a no-op here, so nothing is sent to the terminal and no stored
        /// transaction is removed.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public string PaymentSystemKey => PluginHelpers.PaymentSystemKey;

        public string PaymentSystemName => PluginHelpers.PaymentSystemName;

        /// <summary>
        /// The subscription is created in the constructor, so the menu button exists for as long as
        /// this instance is not disposed.
        /// </summary>
        public NexiEftPaymentProcessor()
        {
            _subscriptions = new List<IDisposable>();
            // The host hands the callback a pair of view manager and receipt printer, which are
            // passed on unchanged.
            this._subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu(PluginHelpers.PaymentSystemName, x => this.AddButtonToPluginsMenu(x.Item1, x.Item2)));
        }

        /// <summary>
        /// Offers total balance (index 0) or day close (index 1) as service operations on the
        /// terminal; any other chooser result returns before the terminal is contacted or anything
        /// is printed.
        /// </summary>
        private void AddButtonToPluginsMenu(IViewManager vm, IReceiptPrinter printer)
        {
            var chooserPopupResult = vm.ShowChooserPopup(PluginHelpers.PaymentSystemName,
                new List<string>
                {
                    Resources.Language.TotalBalance,
                    Resources.Language.DayClose
                }, -1, ButtonWidth.Double);
            var ecrData = new TECRData()
            {
                TerminalId = PluginHelpers.Config.TerminalId,
                ECRId = PluginHelpers.Config.TerminalEcrId,
                Ticket2Ecr = PluginHelpers.Config.TerminalPrinter
            };
            PluginContext.Log.Debug(ecrData);
            // Starts as an empty reply so the PrintData call after the try block still has an
            // object when the terminal call throws; PrintData then skips printing unless a ticket
            // is present.
            var posData = new TPOSData();
            try
            {
                // Built per call from current configuration and host culture, so configuration
                // changes take effect on the next operation.
                var wrapper = new Wrapper(PluginHelpers.Config.TerminalIpAddress, PluginHelpers.Config.TerminalPort, PluginContext.Operations.GetHostTerminalSettings().Culture, PluginHelpers.CurrentPath, PluginHelpers.Config.TerminalTimeout, PluginHelpers.Config.TerminalDebug);

                switch (chooserPopupResult)
                {
                    case 0:
                        PluginContext.Log.Debug("AddButtonToPluginsMenu :: TerminalBalance started");
                        posData = wrapper.TerminalBalance(ecrData);
                        PluginContext.Log.Debug("AddButtonToPluginsMenu :: TerminalBalance finished");
                        break;
                    case 1:
                        PluginContext.Log.Debug("AddButtonToPluginsMenu :: Closure started");
                        posData = wrapper.Closure(ecrData);
                        PluginContext.Log.Debug("AddButtonToPluginsMenu :: Closure finished");
                        break;
                    default:
                        return;
                }
            }
            catch (NexiWrapperException ex)
            {
                PluginContext.Log.Error("AddButtonToPluginsMenu ::NexiWrapperException exception.");
                PluginContext.Log.Error(ex);
                vm.ShowErrorPopup(ex.Message);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("AddButtonToPluginsMenu :: Operation failed.");
                PluginContext.Log.Error(ex);
                vm.ShowErrorPopup(ex.Message);
            }
            // Runs after both catch blocks as well, because they show the error but do not return.
            PrintData(posData, PluginContext.Operations, "AddButtonToPluginsMenu");
        }

        /// <summary>
        /// A null list only exists if construction failed before it was assigned, so the guard
        /// keeps Dispose from throwing in that case.
        /// </summary>
        public void Dispose()
        {
            if (this._subscriptions == null)
                return;
            foreach (IDisposable subscription in this._subscriptions)
            {
                subscription?.Dispose();
            }
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Always false, so the plugin never takes part in editing a preliminary payment.
        /// </summary>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        /// <summary>
        /// Blocking card payment with the progress bar showing each step; every failure reaches the
        /// host as PaymentActionFailedException so the payment is not added.
        /// </summary>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.Info("Pay :: Operation started.");

            var wrapper = new Wrapper(PluginHelpers.Config.TerminalIpAddress, PluginHelpers.Config.TerminalPort, PluginContext.Operations.GetHostTerminalSettings().Culture, PluginHelpers.CurrentPath, PluginHelpers.Config.TerminalTimeout, PluginHelpers.Config.TerminalDebug);
            // The amount comes from paymentItem.Sum, not from the sum parameter, and is converted
            // by StringToNexiAmount before it is sent.
            var ecrData = new TECRData()
            {
                Amount = paymentItem.Sum.StringToNexiAmount(),
                TerminalId = PluginHelpers.Config.TerminalId,
                ECRId = PluginHelpers.Config.TerminalEcrId,
                PaymentType = "0",
                Ticket2Ecr = PluginHelpers.Config.TerminalPrinter,
                ExtendedPaymentType = "0",
                DatiAgg = "0",
            };
            PluginContext.Log.Debug(ecrData);

            viewManager.ChangeProgressBarMessage(Resources.Language.PayOperationStartedOnPinpad);

            try
            {
                PluginContext.Log.Info("Pay :: Pay pinpad operation started.");
                // PaymentExt blocks until the terminal replies or the wrapper gives up after the
                // configured timeout.
                var posData = wrapper.PaymentExt(ecrData);
                PluginContext.Log.Info("Pay :: Pay pinpad operation recieved data.");
                PluginContext.Log.Debug(posData);
                PluginContext.Log.Info("Pay :: Pay pinpad operation TransactionResult code : " + posData.TransactionResult + ".");

                // Only an exact "00" is success; a reply with any other code, including one with
                // trailing spaces, takes the failure branch.
                if (posData.TransactionResult.Equals("00"))
                {
                    viewManager.ChangeProgressBarMessage(Resources.Language.PrintCashierAndGuestDocument);
                    // The same reply is printed twice, one copy per document named in the progress
                    // messages.
                    PrintData(posData, operationService, "Pay");
                    viewManager.ChangeProgressBarMessage(Resources.Language.PrintGuestDocument);
                    PrintData(posData, operationService, "Pay");
                    // Stored only after approval, keyed by order.Id and transactionId;
                    // ReturnPayment later reads this record to get the STAN for the void.
                    PluginHelpers.NexiTransactionContext.SaveOrUpdateOrder(order.Id, paymentItem, posData, transactionId);
                }
                else
                {
                    viewManager.ChangeProgressBarMessage(Resources.Language.PrintCashierDocument);
                    PrintData(posData, operationService, "Pay");
                    // This throw is caught by the PaymentActionFailedException handler below, so
                    // the terminal's KO text ends up in the log while the cashier sees the generic
                    // resource message.
                    throw new PaymentActionFailedException(posData.KODescription.Trim());
                }

                // Reached only on approval, since the failure branch throws; the masked PAN and
                // the acquirer name derived from AcquirerId and CardType go to the host's reports.
                context.SetInfoForReports(posData.PAN, posData.AcquirerId.GetNameByAcquirerId(posData.CardType));
                PluginContext.Log.Info("Pay :: Pay pinpad operation finished.");
            }
            catch (NexiWrapperException ex)
            {
                PluginContext.Log.Error("NexiWrapperException exception.");
                PluginContext.Log.Error(ex);
                // Here the wrapper's own message reaches the cashier; a null message becomes an
                // empty string.
                throw new PaymentActionFailedException(ex.Message ?? "");
            }
            catch (PaymentActionFailedException ex)
            {
                PluginContext.Log.Error("NexiWrapperException exception.");
                PluginContext.Log.Error(ex);
                throw new PaymentActionFailedException(Resources.Language.PaymentActionFailedExceptionPaymentOperationFailedSeeLog);
            }
            catch (PaymentActionCancelledException ex)
            {
                PluginContext.Log.Error("PaymentActionCancelledException exception.");
                PluginContext.Log.Error(ex);
                throw new PaymentActionFailedException(Resources.Language.PaymentActionCancelledExceptionPaymentOperationFailedSeeLog);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Payment operation failed.");
                PluginContext.Log.Error(ex);
                throw new PaymentActionFailedException(Resources.Language.PaymentActionFailedExceptionPaymentOperationFailedSeeLog);
            }
            PluginContext.Log.Info("Pay :: Operation finished.");

            // Counts payments of this plugin's payment type on the order; for example two Nexi
            // payments give 2, which passes the check below and shows the card-eject reminder.
            PluginContext.Log.Debug($"Total Nexi payments: {order.Payments.Where(i => i.Type.Id == NexiEftPaymentPlugin.paymentType.Id).Count()}");
            if (order.Payments.Where(i => i.Type.Id == NexiEftPaymentPlugin.paymentType.Id).Count() > 1)
            {
                viewManager.ShowOkPopup(PaymentSystemName, Resources.Language.DonTForgetEjectCardFromPinpad);
            }

        }

        /// <summary>
        /// callerName feeds only the log message. Every caller passes it explicitly, so
        /// CallerMemberName never supplies it.
        /// </summary>
        private void PrintData(TPOSData posData, IOperationService os, [CallerMemberName] string callerName = "")
        {
            // A reply without ticket text, such as the empty reply kept after a failed menu call,
            // is logged and nothing is printed.
            if (string.IsNullOrEmpty(posData.Ticket))
            {
                PluginContext.Log.Error("NexiEftPaymentProcessor.PrintData (" + callerName + ") :: Ticket data is null.");

                return;
            }
            // A ticket that cannot be printed (printer offline) is only logged too, so an approved
            // operation on the terminal still stands and is stored or dropped.
            try
            {
                // PrintOperation turns the reply into document elements, and PrintLocalDocument
                // sends them through the given operation service.
                IEnumerable<XElement> docs = PrintReport.PrintOperation(posData);
                PrintReport.PrintLocalDocument(os, docs);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("NexiEftPaymentProcessor.PrintData (" + callerName + ") :: Printing failed.");
                PluginContext.Log.Error(ex);
            }
        }

        #region PaySilently

        /// <summary>
        /// Same terminal exchange as Pay but with no view manager, so there are no progress
        /// messages or popups; failures are still rethrown.
        /// </summary>
        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer,
            IPaymentDataContext context)
        {
            // Prepay items return at once without contacting the terminal, so the host treats them
            // as paid without a card transaction or stored record.
            if (paymentItem.IsPrepay) return;

            try
            {
                var wrapper = new Wrapper(PluginHelpers.Config.TerminalIpAddress, PluginHelpers.Config.TerminalPort,
                    PluginContext.Operations.GetHostTerminalSettings().Culture, PluginHelpers.CurrentPath, PluginHelpers.Config.TerminalTimeout, PluginHelpers.Config.TerminalDebug);

                var ecrData = new TECRData
                {
                    Amount = paymentItem.Sum.StringToNexiAmount(),
                    TerminalId = PluginHelpers.Config.TerminalId,
                    ECRId = PluginHelpers.Config.TerminalEcrId,
                    PaymentType = "0",
                    Ticket2Ecr = PluginHelpers.Config.TerminalPrinter,
                    ExtendedPaymentType = "0",
                    DatiAgg = "0",
                };
                PluginContext.Log.Debug(ecrData);
                var posData = wrapper.PaymentExt(ecrData);
                PluginContext.Log.Debug(posData);
                // No operation service is passed in here, so printing goes through the plugin-wide
                // one.
                var os = PluginContext.Operations;
                if (posData.TransactionResult.Equals("00"))
                {
                    PrintData(posData, os, "PaySilently");
                    PrintData(posData, os, "PaySilently");
                    PluginHelpers.NexiTransactionContext.SaveOrUpdateOrder(order.Id, paymentItem, posData, transactionId);
                }
                else
                {
                    PrintData(posData, os, "PaySilently");
                    // As in Pay, this is caught below and replaced by a fixed English message,
                    // with the KO text only logged.
                    throw new PaymentActionFailedException(posData.KODescription.Trim());
                }
            }
            catch (NexiWrapperException ex)
            {
                PluginContext.Log.Error("NexiWrapperException exception.");
                PluginContext.Log.Error(ex);
                throw new PaymentActionFailedException(ex.Message);
            }
            catch (PaymentActionFailedException ex)
            {
                PluginContext.Log.Error("NexiWrapperException exception.");
                PluginContext.Log.Error(ex);
                throw new PaymentActionFailedException("PaymentActionFailedException. Payment operation failed. See log.");
            }
            catch (PaymentActionCancelledException ex)
            {
                PluginContext.Log.Error("PaymentActionCancelledException exception.");
                PluginContext.Log.Error(ex);
                throw new PaymentActionFailedException("PaymentActionCancelledException. Payment operation failed. See log.");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Payment operation failed.");
                PluginContext.Log.Error(ex);
                throw new PaymentActionFailedException("PaymentActionFailedException. Payment operation failed. See log.");
            }
        }

        #endregion

        #region ReturnPayment

        /// <summary>
        /// Reverses a card payment by voiding the original transaction on the terminal, found
        /// through the stored record; it never throws, so the host always treats the return as
        /// done.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.Info("ReturnPayment :: Operation started.");

            viewManager.ChangeProgressBarMessage(Resources.Language.ReturnPaymentStartedOnPinpad);

            var os = PluginContext.Operations;
            // Kept outside the try block for the same reason as in the menu handler: a reply
            // object exists even when the terminal call fails.
            var posData = new TPOSData();

            try
            {
                var wrapper = new Wrapper(PluginHelpers.Config.TerminalIpAddress, PluginHelpers.Config.TerminalPort, PluginContext.Operations.GetHostTerminalSettings().Culture, PluginHelpers.CurrentPath, PluginHelpers.Config.TerminalTimeout, PluginHelpers.Config.TerminalDebug);
                // Needs the record stored by Pay or PaySilently under the same order id and
                // transaction id; the void uses only its STAN.
                var currentPosData = PluginHelpers.NexiTransactionContext.GetOrder(orderId.Value, transactionId);
                // No amount is set on the void request; the terminal identifies the transaction to
                // cancel by the STAN alone.
                var ecrData = new TECRData()
                {
                    TerminalId = PluginHelpers.Config.TerminalId,
                    ECRId = PluginHelpers.Config.TerminalEcrId,
                    Ticket2Ecr = PluginHelpers.Config.TerminalPrinter,
                };
                PluginContext.Log.Debug(ecrData);
                PluginContext.Log.Info("ReturnPayment :: ReturnPayment pinpad operation started.");
                ecrData.STAN = currentPosData.STAN;
                PluginContext.Log.Info("ReturnPayment ::Parsing TPOSData from DB completed. Operation will be continued as Void");
                PluginContext.Log.Debug(ecrData);
                posData = wrapper.Void(ecrData);
                PluginContext.Log.Debug(posData);
                PluginContext.Log.Info("ReturnPayment :: ReturnPayment pinpad operation TransactionResult code : " + posData.TransactionResult + ".");

                if (posData.TransactionResult.Equals("00"))
                {
                    viewManager.ChangeProgressBarMessage(Resources.Language.PrintCashierAndGuestDocument);
                    PrintData(posData, os, "ReturnPayment");                    
                    viewManager.ChangeProgressBarMessage(Resources.Language.PrintGuestDocument);
                    PrintData(posData, os, "ReturnPayment");                    
                    // The stored record is removed only after an approved void, so a failed return
                    // leaves it available for another attempt.
                    PluginHelpers.NexiTransactionContext.DeleteOrder(orderId.Value, transactionId);
                }
                else
                {
                    viewManager.ChangeProgressBarMessage(Resources.Language.PrintCashierDocument);
                    PrintData(posData, os, "ReturnPayment");
                    // Caught by the PaymentActionFailedException handler below, which logs it and
                    // shows the refund-another-way popup.
                    throw new PaymentActionFailedException(posData.KODescription.Trim());
                }
            }
            catch (NexiWrapperException ex)
            {
                PluginContext.Log.Error("ReturnPayment ::NexiWrapperException exception.");
                PluginContext.Log.Error(ex);

                // ReturnPayment never lets a failure propagate. Each caught case shows the cashier
                // a popup asking to return the sum another way, and the method then returns
                // normally.
                viewManager.ShowOkPopup(Resources.Language.Warning, string.Format(
                    Resources.Language.OperationCannotBePerformedOnAPinpadReturnTheAmount0InAnotherWay, sum));
            }
            catch (PaymentActionFailedException ex)
            {
                PluginContext.Log.Error("ReturnPayment :: NexiWrapperException exception.");
                PluginContext.Log.Error(ex);
                // The popup formats the sum parameter into the message, so the cashier sees the
                // amount still owed to the guest.
                viewManager.ShowOkPopup(Resources.Language.Warning, string.Format(
                    Resources.Language.OperationCannotBePerformedOnAPinpadReturnTheAmount0InAnotherWay, sum));
            }
            catch (PaymentActionCancelledException ex)
            {
                PluginContext.Log.Error("ReturnPayment :: PaymentActionCancelledException exception.");
                PluginContext.Log.Error(ex);
                viewManager.ShowOkPopup(Resources.Language.Warning, string.Format(
                    Resources.Language.OperationCannotBePerformedOnAPinpadReturnTheAmount0InAnotherWay, sum));
            }
            catch (Exception ex)
            {
                // This also catches a null orderId failing on .Value.
                PluginContext.Log.Error("ReturnPayment :: Operation failed.");
                PluginContext.Log.Error(ex);
                viewManager.ShowOkPopup(Resources.Language.Warning, string.Format(
                    Resources.Language.OperationCannotBePerformedOnAPinpadReturnTheAmount0InAnotherWay, sum));
            }
            // Reached after success and after every handled failure alike.
            PluginContext.Log.Error("ReturnPayment :: Operation Completed.");
        }

        /// <summary>
        /// Returns without an order are not supported; the host always receives a failure.
        /// </summary>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            throw new PaymentActionFailedException("Operation not supported.");
        }
        #endregion
    }
}
