/*
 * Drives the terminal wrapper from the command line. The first two arguments open the Wrapper, and
 * each later argument is a command run in turn; pay, payext, metadata, refund and debug also use
 * the next argument as their value. Request builds every request with fixed terminal and register
 * ids, and Show prints each answer and passes it back. The STANs of the last payment and the last
 * refund are kept across commands, so a void or voidr has to follow, in the same run, the command
 * it cancels.
 */
using System;
using System.Globalization;
using NexiEftWrapper.Structures;

namespace NexiEftWrapper.Example
{
    /// <summary>
    /// Opens a Wrapper on the terminal at ADDRESS PORT and runs the commands named after them, in
    /// order: version, status, pay AMOUNT, payext AMOUNT, metadata AMOUNT, xml, refund AMOUNT, void
    /// (of the last payment), voidr (of the last refund), balance, closure, debug PATH.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Only the address and port are required; with exactly two arguments the wrapper opens
            // and runs no command.
            if (args.Length < 2)
            {
                Console.WriteLine("usage: NexiEftWrapper.Example ADDRESS PORT COMMAND...");
                return 1;
            }

            // The using block disposes the wrapper after the last command, and also when an
            // unknown command returns early.
            using (var wrapper = new Wrapper(args[0], args[1], CultureInfo.CurrentCulture))
            {
                // These stay empty until a payment or refund has run, so a void sent first carries
                // an empty STAN.
                string paymentStan = string.Empty, refundStan = string.Empty;
                for (int i = 2; i < args.Length; i++)
                {
                    string command = args[i];
                    Console.WriteLine($"> {command}");
                    try
                    {
                        switch (command)
                        {
                            case "version": Console.WriteLine(wrapper.GetVersion()); break;
                            case "status": Console.WriteLine($"Status: {wrapper.Status(Request())}"); break;
                            // The ++i uses up the amount, so "pay 12.50 status" runs two commands;
                            // a missing amount throws IndexOutOfRangeException, which the catch
                            // below does not handle.
                            case "pay": paymentStan = Show(wrapper.Payment(Request(args[++i]))).STAN; break;
                            case "payext": paymentStan = Show(wrapper.PaymentExt(Request(args[++i]))).STAN; break;
                            case "metadata":
                                var (posData, xml) = wrapper.PaymentExtMetadata(Request(args[++i]));
                                paymentStan = Show(posData).STAN;
                                Console.WriteLine($"XML: {xml}");
                                break;
                            case "xml": wrapper.XML_PaymentExt(); Console.WriteLine("XML payment sent."); break;
                            case "refund": refundStan = Show(wrapper.Refund(Request(args[++i]))).STAN; break;
                            case "void": Show(wrapper.Void(Request(stan: paymentStan))); break;
                            case "voidr": Show(wrapper.VoidR(Request(stan: refundStan))); break;
                            case "balance": Show(wrapper.TerminalBalance(Request())); break;
                            case "closure": Show(wrapper.Closure(Request())); break;
                            case "debug":
                                wrapper.Debug(true);
                                wrapper.SetDebugPath(args[++i]);
                                Console.WriteLine("Debug on.");
                                break;
                            default:
                                Console.WriteLine($"Unknown command: {command}");
                                return 1;
                        }
                    }
                    catch (NexiWrapperException ex)
                    {
                        // Only wrapper errors are caught, so the next command still runs; with no
                        // inner exception the parentheses stay empty.
                        Console.WriteLine($"Error: {ex.Message} ({ex.InnerException?.Message})");
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// The amount is parsed with the invariant culture, so 12.50 reads the same under any
        /// current culture; a null amount leaves Amount null for commands that take none.
        /// </summary>
        private static TECRData Request(string amount = null, string stan = null)
        {
            return new TECRData
            {
                TerminalId = "12345678",
                ECRId = "00000001",
                Amount = amount == null ? null : decimal.Parse(amount, CultureInfo.InvariantCulture).StringToNexiAmount(),
                PaymentType = "0",
                Ticket2Ecr = "1",
                ExtendedPaymentType = "0",
                DatiAgg = "0",
                STAN = stan
            };
        }

        /// <summary>
        /// Returns its argument, so a caller can print the answer and read its STAN in one
        /// expression.
        /// </summary>
        private static TPOSData Show(TPOSData posData)
        {
            Console.WriteLine($"TransactionResult={posData.TransactionResult} KODescription={posData.KODescription} " +
                $"STAN={posData.STAN} PAN={posData.PAN} CardType={posData.CardType} AcquirerId={posData.AcquirerId}");
            // The ticket's control characters are shown by name: 0x7F marks a line, ESC ends it.
            Console.WriteLine($"Ticket: {posData.Ticket?.Replace("\x7F", "<7F>").Replace("\x1B", "<ESC>")}");
            return posData;
        }
    }
}
