/*
 * Connects the host's payment flow to a card pinpad that is reached over the network through a
 * Wrapper built from plugin configuration. Pay and PaySilently build a payment request from the
 * payment item's sum and send it. When the result is "00", they print the terminal ticket and
 * store the transaction in the plugin's transaction context. ReturnPayment reads that stored
 * record back and voids it by its STAN, then deletes the record on success. A plugins-menu button,
 * registered in the constructor and released in Dispose, lets the cashier run a terminal balance
 * or a day close. ProcessResult, LogResponse and PrintData are the shared steps behind these
 * paths.
 */
#region using

using System;
using System.Collections.Generic;
using System.Linq;
using NexiEftWrapper;
using NexiEftWrapper.Structures;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.NexiEftPaymentPlugin.Helpers;
using Resto.Front.Api.NexiEftPaymentPlugin.Models;
using Resto.Front.Api.NexiEftPaymentPlugin.Resources;
using Resto.Front.Api.NexiEftPaymentPlugin.Reports;
using Resto.Front.Api.UI;
using Resto.Front.Api.Data.View;

#endregion

namespace Resto.Front.Api.NexiEftPaymentPlugin.PaymentProcessor
{
    /// <summary>
    /// Represents methods to process payment and return payment with the active PINPAD over ECR.
    /// </summary>
    public sealed class NexiEftPaymentProcessor : IPaymentProcessor, IDisposable
    {
        #region Private vars

        /// <summary>
        /// Holds the handles returned by host registrations made in the constructor. Dispose
        /// disposes each one, which takes the plugins-menu button back off the host.
        /// </summary>
        private readonly List<IDisposable> _subscriptions;

        #endregion

        #region Implementation of IPaymentProcessor

        /// <summary>
        /// Whether payment of specified order can be made silently.
        /// </summary>
        /// <param name="sum">Amount of the payment on the order.</param>
        /// <param name="orderId">ID of the order with payment.</param>
        /// <param name="paymentTypeId">ID of payment's PaymentType.</param>
        /// <param name="context">IPaymentDataContext type value for sharing data with other plugins.</param>
        /// <returns>True, if the payment of specified order can be made silently; otherwise, false.</returns>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            // Reads whatever PaymentAdditionalData another caller put into the shared payment
            // context. It is null when nothing of that type was set.
            var paymentAdditionalData = context.GetCustomData<PaymentAdditionalData>();

            // With no context data, or with SilentPay false, the answer is false. Only an explicit
            // true opts in to the silent path.
            return paymentAdditionalData?.SilentPay ?? false;
        }

        /// <summary>
        /// Asks for additional data to process payment.
        /// </summary>
        /// <param name="orderId">Order ID for determining payment sum.</param>
        /// <param name="paymentTypeId">ID of payment's PaymentType.</param>
        public void CollectData(
            Guid orderId,
            Guid paymentTypeId,
            IUser cashier,
            IReceiptPrinter printer,
            IViewManager viewManager,
            IPaymentDataContext context)
        {

        }

        /// <summary>
        /// Emergency cancel payment.
        /// </summary>
        /// <param name="sum">Payment sum.</param>
        /// <param name="orderId">ID of the order with payment.</param>
        /// <param name="paymentTypeId">Payment type ID.</param>
        /// <param name="transactionId">Transaction ID.</param>
        public void EmergencyCancelPayment(
            decimal sum,
            Guid? orderId,
            Guid paymentTypeId,
            Guid transactionId,
            IPointOfSale pointOfSale,
            IUser cashier,
            IReceiptPrinter printer,
            IViewManager viewManager,
            IPaymentDataContext context)
        {

        }

        /// <summary>
        /// Emergency void the order
        /// Emergency void the order. Emergency void is made via cancel button in case regular void is not possible.
        /// It is silent void: neither prints nor opens cash drawer.
        /// </summary>
        /// <param name="sum">Sum requested for return.</param>
        /// <param name="orderId">ID of the order with payment.</param>
        /// <param name="paymentTypeId">ID of payment's PaymentType.</param>
        /// <param name="transactionId">ID of the payment's transaction.</param>
        public void EmergencyCancelPaymentSilently(
            decimal sum,
            Guid? orderId,
            Guid paymentTypeId,
            Guid transactionId,
            IPointOfSale pointOfSale,
            IUser cashier,
            IReceiptPrinter printer,
            IPaymentDataContext context)
        {

        }


        /// <summary>
        /// Определяет ключ платежной системы
        /// </summary>
        public string PaymentSystemKey => PluginHelpers.PaymentSystemKey;

        /// <summary>
        /// Определяет наименование платежной системы
        /// </summary>
        public string PaymentSystemName => PluginHelpers.PaymentSystemName;

        #endregion




        /// <summary>
        /// Registers the plugins-menu entry as soon as the processor is created. The host hands the
        /// callback a pair of view manager and printer, which is unpacked into
        /// AddButtonToPluginsMenu.
        /// </summary>
        public NexiEftPaymentProcessor()
        {
            // The registration result is kept in the list so that Dispose can undo it later.
            _subscriptions = new List<IDisposable>
            {
                PluginContext.Operations.AddButtonToPluginsMenu(PluginHelpers.PaymentSystemName,
                x=>AddButtonToPluginsMenu(x.Item1, x.Item2))
            };
        }
        /// <summary>
        /// Disposes every stored registration and skips null entries. The list is built in the
        /// constructor, so it is normally filled by the time this runs.
        /// </summary>
        public void Dispose()
        {
            // Guards against Dispose running when construction failed before the list was
            // assigned.
            if (_subscriptions != null)
                foreach (var subscription in _subscriptions)
                    subscription?.Dispose();
        }


        #region Private methods
        /// <summary>
        /// Runs when the cashier presses the plugin's menu button. The chosen index picks a balance
        /// or a closure request on the terminal. The terminal's ticket is then printed through
        /// PrintData, which is called even after an error has been shown.
        /// </summary>
        private void AddButtonToPluginsMenu(IViewManager vm, IReceiptPrinter printer)
        {
            // Index 0 maps to the total balance and index 1 to the day close, in the order of this
            // list. The switch below depends on that order.
            var chooserPopupResult = vm.ShowChooserPopup(
                PluginHelpers.PaymentSystemName,
                new List<string> { Language.TotalBalance, Language.DayClose });

            // Amount and payment type are left unset, because balance and closure are not sales
            // and only need the terminal and ECR identifiers and the printer setting.
            var ecrData = new TECRData
            {
                TerminalId = PluginHelpers.Config.TerminalId,
                ECRId = PluginHelpers.Config.TerminalEcrId,
                Ticket2Ecr = PluginHelpers.Config.TerminalPrinter
            };

            // Logs the request object at debug level before anything is sent to the terminal.
            PluginContext.Log.Debug(ecrData);

            // Starts as an empty object so that the PrintData call after the try always has
            // something to read, even when the wrapper throws before returning data.
            var posData = new TPOSData();

            try
            {
                // A new Wrapper is created for each menu action from the current config and the
                // host terminal's culture. A failure while constructing it is handled by the
                // catches below.
                var wrapper = new Wrapper(PluginHelpers.Config.TerminalIpAddress, PluginHelpers.Config.TerminalPort,
                    PluginContext.Operations.GetHostTerminalSettings().Culture, PluginHelpers.CurrentPath,
                    PluginHelpers.Config.TerminalTimeout, PluginHelpers.Config.TerminalDebug);

                // Any index other than 0 or 1 leaves the method through the default branch without
                // contacting the terminal.
                switch (chooserPopupResult)
                {
                    // Balance request: the returned data replaces the empty posData and carries
                    // the ticket to print.
                    case 0:
                        PluginContext.Log.Debug("AddButtonToPluginsMenu :: TerminalBalance started");
                        posData = wrapper.TerminalBalance(ecrData);
                        PluginContext.Log.Debug("AddButtonToPluginsMenu :: TerminalBalance finished");
                        break;
                    // Day close request: its result is printed the same way as the balance.
                    case 1:
                        PluginContext.Log.Debug("AddButtonToPluginsMenu :: Closure started");
                        posData = wrapper.Closure(ecrData);
                        PluginContext.Log.Debug("AddButtonToPluginsMenu :: Closure finished");
                        break;
                    // Returning here also skips the PrintData call at the end, so nothing is
                    // printed when no choice was made.
                    default: return;
                }
            }
            catch (NexiWrapperException ex)
            {
                // Wrapper errors are shown to the cashier with the wrapper's own message.
                // Execution then falls through to PrintData.
                PluginContext.Log.Error("AddButtonToPluginsMenu ::NexiWrapperException exception.");
                PluginContext.Log.Error(ex);
                vm.ShowErrorPopup(ex.Message);
            }
            catch (Exception ex)
            {
                // Any other failure is handled the same way: it is logged, shown in a popup, and
                // the method continues.
                PluginContext.Log.Error("AddButtonToPluginsMenu :: Operation failed.");
                PluginContext.Log.Error(ex);
                vm.ShowErrorPopup(ex.Message);
            }

            // Reached after both success and handled errors. After an error posData is still the
            // initial empty object, so PrintData prints only if a ticket is present.
            PrintData(posData, PluginContext.Operations);

        }

        /// <summary>
        /// Обработка результата POS-терминала и печать отчета
        /// </summary>
        /// <param name="tPOSData">Данные POS-терминала</param>
        /// <param name="orderId">ИД заказа</param>
        /// <param name="transactionId">ИД транзакции</param>
        /// <param name="viewManager">Менеджер отображений</param>
        /// <param name="operationService">Сервис операций</param>
        /// <param name="paymentItem">Платеж</param>
        private void ProcessResult(TPOSData tPOSData, Guid orderId, Guid transactionId, IViewManager viewManager,
            IOperationService operationService, IPaymentItem paymentItem = null)
        {
            // The caller decides the mode. Pay passes its payment item, so the result is stored.
            // ReturnPayment passes none, so the stored record is deleted.
            bool isPayment = paymentItem != null;

            // The raw terminal response is logged before any decision is taken, so it is in the
            // log even when the method throws.
            LogResponse(tPOSData, isPayment);

            // The null check comes first, so a response without a result code takes the failure
            // branch instead of throwing NullReferenceException.
            if (tPOSData.TransactionResult != null && tPOSData.TransactionResult.Equals("00"))
            {
                viewManager.ChangeProgressBarMessage(Language.PrintCashierAndGuestDocument); //"Печать кассового и гостевого чека"
                // The same ticket data is printed here and again two lines below, which yields two
                // copies. Only the progress message differs between the two calls.
                PrintData(tPOSData, operationService);

                viewManager.ChangeProgressBarMessage(Language.PrintGuestDocument); //"Печать гостевого чека"
                PrintData(tPOSData, operationService);

                if (isPayment)
                {
                    // Storing the order, item, terminal data and transaction id is what lets
                    // ReturnPayment find this payment's STAN later.
                    PluginHelpers.NexiTransactionContext.SaveOrUpdateOrder(orderId, paymentItem, tPOSData, transactionId);
                }
                else
                {
                    // After a successful void the stored record is removed, so the same
                    // transaction cannot be looked up for another return.
                    PluginHelpers.NexiTransactionContext.DeleteOrder(orderId, transactionId);
                }
            }
            else
            {
                viewManager.ChangeProgressBarMessage(Language.PrintCashierDocument); //"Печать кассового чека"
                // On failure a single copy is printed before throwing.
                PrintData(tPOSData, operationService);
                // The terminal's KO description becomes the exception message, trimmed of
                // surrounding spaces. Pay catches it and replaces it with a localized text.
                // ReturnPayment turns it into a warning popup.
                throw new PaymentActionFailedException(tPOSData.KODescription.Trim());
            }
        }

        /// <summary>
        /// Invoked when deleting payment.
        /// </summary>
        /// <param name="order">Order.</param>
        /// <param name="paymentItem">Payment to be deleted.</param>
        /// <param name="cashier">User.</param>
        /// <param name="operationService">The operation service.</param>
        /// <param name="printer">Receipt printer.</param>
        /// <param name="viewManager">Manager to display popups, chooser popups and progressbar.</param>
        /// <param name="context">Payment data context input parameter.</param>
        public void OnPaymentDeleting(
            IOrder order,
            IPaymentItem paymentItem,
            IUser cashier,
            IOperationService operationService,
            IReceiptPrinter printer,
            IViewManager viewManager,
            IPaymentDataContext context)
        {

        }

        /// <summary>
        /// Invoked when payment added.
        /// </summary>
        /// <param name="order">Order.</param>
        /// <param name="paymentItem">Payment added.</param>
        /// <param name="cashier">User.</param>
        /// <param name="operationService">The operation service.</param>
        /// <param name="printer">Receipt printer.</param>
        /// <param name="viewManager">Manager to display popups, chooser popups and progressbar.</param>
        /// <param name="context">Payment data context input parameter.</param>
        public void OnPaymentAdded(
            IOrder order,
            IPaymentItem paymentItem,
            IUser cashier,
            IOperationService operationService,
            IReceiptPrinter printer,
            IViewManager viewManager,
            IPaymentDataContext context)
        {

        }

        /// <summary>
        /// Invoked when preliminary payment editing.
        /// </summary>
        /// <param name="order">Order.</param>
        /// <param name="paymentItem">payment editing.</param>
        /// <param name="cashier">User.</param>
        /// <param name="operationService">The operation service.</param>
        /// <param name="printer">Receipt printer.</param>
        /// <param name="viewManager">Manager to display popups, chooser popups and progressbar.</param>
        /// <param name="context">Payment data context input parameter.</param>
        public bool OnPreliminaryPaymentEditing(
            IOrder order,
            IPaymentItem paymentItem,
            IUser cashier,
            IOperationService operationService,
            IReceiptPrinter printer,
            IViewManager viewManager,
            IPaymentDataContext context)
        {
            // Does nothing with its arguments and always answers false.
            return false;
        }

        /// <summary>
        /// Оплата
        /// </summary>
        /// <param name="sum">Сумма платежа</param>
        /// <param name="order">Объект заказа</param> 
        /// <param name="paymentItem">Объект платежа</param> 
        /// <param name="transactionId">ИД транзакции</param>
        /// <param name="pointOfSale">Точки продаж</param>
        /// <param name="cashier">Кассир</param>
        /// <param name="operationService">Сервис операций</param>
        /// <param name="printer">Принтер</param>
        /// <param name="viewManager">Менеджер отображений</param>
        /// <param name="context">Контекст выполнения платежа</param>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {
            // Interactive payment: it shows progress messages and a possible popup, and every
            // error reaches the host as PaymentActionFailedException.
            PluginContext.Log.Info("Pay :: Operation started.");
            // The wrapper is built before the try block, so an exception from its constructor
            // leaves the method without passing through the catches below.
            var wrapper = new Wrapper(
                PluginHelpers.Config.TerminalIpAddress,
                PluginHelpers.Config.TerminalPort,
                PluginContext.Operations.GetHostTerminalSettings().Culture,
                PluginHelpers.CurrentPath,
                PluginHelpers.Config.TerminalTimeout,
                PluginHelpers.Config.TerminalDebug);

            // The amount is taken from paymentItem.Sum, not from the sum parameter, and converted
            // by StringToNexiAmount. The code literals are passed to the terminal exactly as
            // written.
            var ecrData = new TECRData
            {
                Amount = paymentItem.Sum.StringToNexiAmount(),
                TerminalId = PluginHelpers.Config.TerminalId,
                ECRId = PluginHelpers.Config.TerminalEcrId,
                PaymentType = "0",
                Ticket2Ecr = PluginHelpers.Config.TerminalPrinter,
                ExtendedPaymentType = "0",
                DatiAgg = "0"
            };

            PluginContext.Log.Debug(ecrData);

            //initialization
            TPOSData posData = new TPOSData();

            //start operation
            viewManager.ChangeProgressBarMessage(Language.PayOperationStartedOnPinpad);
            // Progress is set to the pinpad message just before the blocking terminal call.
            try
            {
                PluginContext.Log.Info("Pay :: Pay pinpad operation started.");
                // Sends the payment and waits for the terminal's response. Wrapper errors surface
                // here as NexiWrapperException.
                posData = wrapper.PaymentExt(ecrData);

                // Prints and stores on result "00". Otherwise it throws
                // PaymentActionFailedException, which the catch below converts again.
                ProcessResult(posData, order.Id, transactionId, viewManager, operationService, paymentItem);

                // Card number and acquirer name are given to the report context only after a
                // successful ProcessResult. The card type is passed in to resolve the acquirer
                // name.
                context.SetInfoForReports(posData.PAN, posData.AcquirerId.GetNameByAcquirerId(posData.CardType));
                PluginContext.Log.Info("Pay :: Pay pinpad operation finished.");
            }
            catch (NexiWrapperException ex)
            {
                // Each catch logs whatever posData holds, which is still the empty initial object
                // if PaymentExt threw. It then rethrows one exception type so the host sees a
                // failed payment.
                LogResponse(posData, true);
                PluginContext.Log.Error("NexiWrapperException exception.");
                PluginContext.Log.Error(ex);
                throw new PaymentActionFailedException(ex.Message);
            }
            catch (PaymentActionFailedException ex)
            {
                LogResponse(posData, true);
                PluginContext.Log.Error("PaymentActionFailedException exception.");
                PluginContext.Log.Error(ex);
                // The terminal's own KO text stays in the log only; the cashier sees the generic
                // localized failure message.
                throw new PaymentActionFailedException(Language.PaymentActionFailedExceptionPaymentOperationFailedSeeLog);
            }
            catch (PaymentActionCancelledException ex)
            {
                LogResponse(posData, true);
                PluginContext.Log.Error("PaymentActionCancelledException exception.");
                PluginContext.Log.Error(ex);
                // A cancellation is reported to the host as a failure, not as a cancellation.
                throw new PaymentActionFailedException(Language.PaymentActionCancelledExceptionPaymentOperationFailedSeeLog);
            }
            catch (Exception ex)
            {
                LogResponse(posData, true);
                PluginContext.Log.Error("Payment operation failed.");
                PluginContext.Log.Error(ex);
                throw new PaymentActionFailedException(Language.PaymentActionFailedExceptionPaymentOperationFailedSeeLog);
            }

            PluginContext.Log.Info("Pay :: Operation finished.");

            // Counts the order's payments whose type id matches the plugin's payment type, and
            // logs that count.
            PluginContext.Log.Debug($"Total Nexi payments: {order.Payments.Where(i => i.Type.Id.Equals(NexiEftPaymentPlugin.paymentType.Id)).Count()}");
            // With two or more such payments, for example a bill split over two cards, the cashier
            // is reminded to take the card out of the pinpad.
            if (order.Payments.Where(i => i.Type.Id.Equals(NexiEftPaymentPlugin.paymentType.Id)).Count() > 1)
            {
                viewManager.ShowOkPopup(PaymentSystemName, Language.DonTForgetEjectCardFromPinpad);
            }
        }

        /// <summary>
        /// Логируем полный ответ
        /// </summary>
        /// <param name="tPOSData">Данные операции с POS</param>
        /// <param name="isPayment">Признак: true - в процессе оплаты, false - в процессе возврата</param>
        private void LogResponse(TPOSData tPOSData, bool isPayment)
        {
            // The label only affects log text. Calls with true are marked as Pay and calls with
            // false as ReturnPayment.
            string methodName = isPayment ? "Pay" : "ReturnPayment";

            PluginContext.Log.Info($"{methodName} :: {methodName} pinpad operation recieved data.");

            // Dumps the whole response object at debug level. The info line below repeats just the
            // result code.
            PluginContext.Log.Debug(tPOSData);

            PluginContext.Log.Info($"{methodName} :: {methodName} pinpad operation TransactionResult: {tPOSData.TransactionResult}.");
        }

        /// <summary>
        /// CallerMemberName fills callerName with the calling method's name, so the log line shows
        /// which operation had no ticket.
        /// </summary>
        private void PrintData(TPOSData posData, IOperationService os, [System.Runtime.CompilerServices.CallerMemberName] string callerName = "")
        {
            // A null or empty ticket means there is nothing to print. This is logged with the
            // caller's name and the method returns quietly.
            if (string.IsNullOrEmpty(posData.Ticket))
            {
                PluginContext.Log.Error($"NexiEftPaymentProcessor.PrintData ({callerName}) :: Ticket data is null.");
                return;
            }

            // A ticket that cannot be printed (printer offline) is only logged too, so an approved
            // operation on the terminal still stands and is stored or dropped.
            try
            {
                // Builds a print schema from the terminal data, then prints it as a local document
                // through the given operation service.
                var schema = PrintReport.PrintOperation(posData);
                PrintReport.PrintLocalDocument(os, schema);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"NexiEftPaymentProcessor.PrintData ({callerName}) :: Printing failed.");
                PluginContext.Log.Error(ex);
            }
        }

        /// <summary>
        /// Payment without any UI. It follows the same request-and-result rules as Pay but has no
        /// view manager, so there are no progress messages or popups.
        /// </summary>
        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            // Prepay items are skipped entirely. No terminal call is made, no record is stored,
            // and no exception is raised.
            if (paymentItem.IsPrepay == false)
            {
                try
                {
                    // Here the wrapper is built inside the try, so a constructor failure is
                    // converted like the other errors.
                    var wrapper = new Wrapper(
                        PluginHelpers.Config.TerminalIpAddress,
                        PluginHelpers.Config.TerminalPort,
                        PluginContext.Operations.GetHostTerminalSettings().Culture,
                        PluginHelpers.CurrentPath,
                        PluginHelpers.Config.TerminalTimeout,
                        PluginHelpers.Config.TerminalDebug);

                    // This request has the same fields and code literals as the one in Pay, with
                    // the amount again taken from paymentItem.Sum.
                    var ecrData = new TECRData
                    {
                        Amount = paymentItem.Sum.StringToNexiAmount(),
                        TerminalId = PluginHelpers.Config.TerminalId,
                        ECRId = PluginHelpers.Config.TerminalEcrId,
                        PaymentType = "0",
                        Ticket2Ecr = PluginHelpers.Config.TerminalPrinter,
                        ExtendedPaymentType = "0",
                        DatiAgg = "0"
                    };

                    PluginContext.Log.Debug(ecrData);

                    // Blocks until the terminal answers; the response is then logged at debug
                    // level.
                    var posData = wrapper.PaymentExt(ecrData);

                    PluginContext.Log.Debug(posData);

                    var service = PluginContext.Operations;

                    // There is no null check on the result code here. A null code throws
                    // NullReferenceException and ends in the generic catch.
                    if (posData.TransactionResult.Equals("00"))
                    {
                        // Two copies of the ticket on success, the same as in ProcessResult.
                        PrintData(posData, service);
                        PrintData(posData, service);

                        // Stores the transaction so that a later ReturnPayment can void it by
                        // STAN.
                        PluginHelpers.NexiTransactionContext.SaveOrUpdateOrder(order.Id, paymentItem, posData, transactionId);
                    }
                    else
                    {
                        PrintData(posData, service);
                        // The KO text is thrown here, but the catch below replaces it with a fixed
                        // English message.
                        throw new PaymentActionFailedException(posData.KODescription.Trim());
                    }
                }
                catch (NexiWrapperException ex)
                {
                    PluginContext.Log.Error("NexiWrapperException exception.");
                    PluginContext.Log.Error(ex);
                    // Wrapper errors keep their own message when rethrown as a payment failure.
                    throw new PaymentActionFailedException(ex.Message);
                }
                catch (PaymentActionFailedException ex)
                {
                    PluginContext.Log.Error("NexiWrapperException exception.");
                    PluginContext.Log.Error(ex);
                    // The terminal's KO description reaches only the log; the host gets a fixed
                    // text.
                    throw new PaymentActionFailedException("PaymentActionFailedException. Payment operation failed. See log.");
                }
                catch (PaymentActionCancelledException ex)
                {
                    PluginContext.Log.Error("PaymentActionCancelledException exception.");
                    PluginContext.Log.Error(ex);
                    // A cancellation becomes a failed payment with a fixed text.
                    throw new PaymentActionFailedException("PaymentActionCancelledException. Payment operation failed. See log.");
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error("Payment operation failed.");
                    PluginContext.Log.Error(ex);
                    // Any remaining error is reported with the most generic fixed text.
                    throw new PaymentActionFailedException("Payment operation failed. See log.");
                }
            }
        }

        /// <summary>
        /// Voids a stored card payment on the terminal. No error escapes this method: each failure
        /// becomes a warning popup asking the cashier to return the amount another way.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.Info("ReturnPayment :: Operation started.");

            // Progress message shown before the database lookup and the terminal call.
            viewManager.ChangeProgressBarMessage(Language.ReturnPaymentStartedOnPinpad);

            var service = PluginContext.Operations;

            // Starts empty so that LogResponse in the catches has an object to log when a failure
            // happens before the void answers.
            var posData = new TPOSData();

            try
            {
                // Built inside the try, so configuration or connection errors also end in the
                // warning popup.
                var wrapper = new Wrapper(
                    PluginHelpers.Config.TerminalIpAddress,
                    PluginHelpers.Config.TerminalPort,
                    PluginContext.Operations.GetHostTerminalSettings().Culture,
                    PluginHelpers.CurrentPath,
                    PluginHelpers.Config.TerminalTimeout,
                    PluginHelpers.Config.TerminalDebug);

                //get data from DB
                var currentPosData = PluginHelpers.NexiTransactionContext.GetOrder(orderId.Value, transactionId);

                // Only identifiers and the printer setting are set here. The STAN copied below
                // from the stored payment is what points the void at the right transaction.
                var ecrData = new TECRData
                {
                    TerminalId = PluginHelpers.Config.TerminalId,
                    ECRId = PluginHelpers.Config.TerminalEcrId,
                    Ticket2Ecr = PluginHelpers.Config.TerminalPrinter
                };

                PluginContext.Log.Debug(ecrData);

                PluginContext.Log.Info("ReturnPayment :: ReturnPayment pinpad operation started.");

                // Takes the STAN saved by Pay or PaySilently through SaveOrUpdateOrder under this
                // order id and transaction id.
                ecrData.STAN = currentPosData.STAN;

                PluginContext.Log.Info("ReturnPayment ::Parsing TPOSData from DB completed. Operation will be continued as Void");
                PluginContext.Log.Debug(ecrData);

                // The return is always sent as a void of the original transaction, never as a
                // separate refund request.
                posData = wrapper.Void(ecrData);

                // Called without a payment item, so on result "00" the stored record is deleted
                // after the tickets print. Other results throw into the catches below.
                ProcessResult(posData, orderId.Value, transactionId, viewManager, service);

                PluginContext.Log.Info("ReturnPayment :: ReturnPayment pinpad operation finished.");
            }
            catch (NexiWrapperException ex)
            {
                LogResponse(posData, false);
                PluginContext.Log.Error("ReturnPayment ::NexiWrapperException exception.");
                PluginContext.Log.Error(ex);
                // Formats the returned sum into the localized warning, so a sum of 12.50 appears
                // in the text and the cashier knows how much to hand back manually.
                viewManager.ShowOkPopup(Language.Warning,
                    String.Format(Language.OperationCannotBePerformedOnAPinpadReturnTheAmount0InAnotherWay, sum));
            }
            catch (PaymentActionFailedException ex)
            {
                // A terminal refusal thrown by ProcessResult ends here, and the cashier gets the
                // same warning.
                LogResponse(posData, false);
                PluginContext.Log.Error("ReturnPayment :: PaymentActionFailedException exception.");
                PluginContext.Log.Error(ex);
                viewManager.ShowOkPopup(Language.Warning,
                    String.Format(Language.OperationCannotBePerformedOnAPinpadReturnTheAmount0InAnotherWay, sum));
            }
            catch (PaymentActionCancelledException ex)
            {
                // A cancellation gets the same warning as a failure.
                LogResponse(posData, false);
                PluginContext.Log.Error("ReturnPayment :: PaymentActionCancelledException exception.");
                PluginContext.Log.Error(ex);
                viewManager.ShowOkPopup(Language.Warning,
                    String.Format(Language.OperationCannotBePerformedOnAPinpadReturnTheAmount0InAnotherWay, sum));
            }
            catch (Exception ex)
            {
                // An error such as a null orderId failing on .Value ends up here, and the cashier
                // is warned like in the other catches.
                LogResponse(posData, false);
                PluginContext.Log.Error("ReturnPayment :: Operation failed.");
                PluginContext.Log.Error(ex);
                viewManager.ShowOkPopup(Language.Warning,
                    String.Format(Language.OperationCannotBePerformedOnAPinpadReturnTheAmount0InAnotherWay, sum));
            }

            // Logged after both success and handled failure, since no catch rethrows.
            PluginContext.Log.Error("ReturnPayment :: Operation Completed.");
        }

        /// <summary>
        /// Returns that are not tied to a stored order are refused outright. Every call throws, so
        /// no terminal request is ever made.
        /// </summary>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            throw new PaymentActionFailedException("Operation not supported.");
        }
        #endregion
    }
}
