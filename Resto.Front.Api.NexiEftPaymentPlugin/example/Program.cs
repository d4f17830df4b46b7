/*
 * Plays the host for the payment plugin from the command line. It initializes PluginContext with
 * console services, creates the plugin, and then takes the only payment system and the only
 * payment type the operations service holds. Every action works on one Order: pay and silent add a
 * payment item to it before calling the processor, and the last payment's item and transaction id
 * are kept for a later return. A failed payment's item is taken back out of the order.
 */
using System;
using System.Globalization;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Host;
using Resto.Front.Api.NexiEftPaymentPlugin;
using Resto.Front.Api.NexiEftPaymentPlugin.Models;

namespace HostExample
{
    /// <summary>
    /// Does the host's part over the host stand-in: creates the plugin, then runs the cashier's
    /// actions named on the command line on one order: pay AMOUNT, silent AMOUNT, return (of the
    /// last payment), menu balance|close|cancel, and noorder (a return without order).
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var operations = new HostOperationService(Console.Out, CultureInfo.CurrentCulture);
            var viewManager = new TextViewManager(Console.Out);
            // This has to run before the plugin is created, because its constructor reads
            // PluginContext.Operations and Log.
            PluginContext.Initialize(operations, new TextLog(Console.Out));

            // Disposing the plugin at the end disposes its payment system registration and its
            // processor.
            using (new NexiEftPaymentPlugin())
            {
                // Single throws unless exactly one payment system and one payment type are
                // present, so nothing runs if there are none or several.
                var processor = operations.PaymentSystems.Values.Single();
                var paymentType = operations.GetPaymentTypes().Single();
                var order = new Order();
                PaymentItem lastPayment = null;
                Guid lastTransaction = Guid.Empty;

                for (int i = 0; i < args.Length; i++)
                {
                    string action = args[i];
                    Console.WriteLine($"> {action}");
                    // It is declared outside the try so the catch can remove it; for actions other
                    // than pay and silent it stays null.
                    PaymentItem item = null;
                    try
                    {
                        switch (action)
                        {
                            case "pay":
                            case "silent":
                                item = new PaymentItem { Sum = decimal.Parse(args[++i], CultureInfo.InvariantCulture), Type = paymentType };
                                var context = new PaymentDataContext();
                                var transactionId = Guid.NewGuid();
                                order.Items.Add(item);
                                if (action == "pay")
                                {
                                    processor.Pay(item.Sum, order, item, transactionId, null, null, operations, null, viewManager, context);
                                }
                                else
                                {
                                    // The order's sum, which the silent payment settles.
                                    order.ResultSum = item.Sum;
                                    // PaymentAdditionalData is the type the processor looks for in
                                    // the context to tell that the payment is silent.
                                    context.CustomData = new PaymentAdditionalData { SilentPay = true };
                                    Console.WriteLine($"CanPaySilently: {processor.CanPaySilently(item.Sum, order.Id, paymentType.Id, context)}");
                                    processor.PaySilently(item.Sum, order, item, transactionId, null, null, null, context);
                                }
                                lastPayment = item;
                                lastTransaction = transactionId;
                                Console.WriteLine($"Paid {item.Sum}. For reports: {context.CardNumber} {context.AcquirerName}");
                                break;
                            case "return":
                                // If no payment ran earlier, the sum is 0 and the transaction id
                                // is Guid.Empty.
                                processor.ReturnPayment(lastPayment?.Sum ?? 0, order.Id, paymentType.Id, lastTransaction, null, null, null,
                                    viewManager, new PaymentDataContext());
                                break;
                            case "menu":
                                // The chooser's answer: 0 balance, 1 closure, -1 cancelled.
                                viewManager.ChooserAnswer = Array.IndexOf(new[] { "balance", "close" }, args[++i]);
                                // Calls the only plugins-menu callback directly, with the view
                                // manager and no receipt printer.
                                operations.PluginsMenu.Values.Single()((viewManager, null));
                                break;
                            case "noorder":
                                // Returns a fixed sum of 1, with no order id.
                                processor.ReturnPaymentWithoutOrder(1m, null, paymentType.Id, null, null, null, viewManager);
                                break;
                            default:
                                Console.WriteLine($"Unknown action: {action}");
                                return 1;
                        }
                    }
                    catch (PaymentActionFailedException ex)
                    {
                        // Only PaymentActionFailedException is caught here; a cancellation or any
                        // other exception ends the program.
                        order.Items.Remove(item);
                        Console.WriteLine($"(payment failed) {ex.Message}");
                    }
                }
            }
            return 0;
        }
    }
}
