/*
 * Each test opens its own Wrapper, sends TECRData requests with fixed terminal and ECR ids, and
 * checks the returned POS data, the driver's log file or the exception thrown. Counters are read
 * by parsing the TerminalBalance ticket before and after an operation. Voids use the STANs
 * returned by the test's own payments and refunds.
 */
using System;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Text.RegularExpressions;
using System.Threading;
using NexiEftWrapper;
using NexiEftWrapper.Structures;
using Xunit;

namespace NexiEft.Tests
{
    /// <summary>
    /// The library's operations through Wrapper and the terminal stand-in, whose journal lives as
    /// long as the test process: each test reads only what its own operations changed.
    /// </summary>
    public class WrapperTests
    {
        private static Wrapper Open(string address = "127.0.0.1") =>
            new Wrapper(address, "5000", CultureInfo.InvariantCulture);

        /// <summary>
        /// The amount is sent as text in cents, so 12.34 becomes "1234"; STAN is set only when
        /// voiding a known transaction.
        /// </summary>
        private static TECRData Request(decimal amount = 0, string stan = null) => new TECRData
        {
            TerminalId = "12345678",
            ECRId = "00000001",
            Amount = amount.StringToNexiAmount(),
            PaymentType = "0",
            Ticket2Ecr = "1",
            STAN = stan
        };

        /// <summary>
        /// Reads the number that follows the label in a fresh balance ticket, so a line starting
        /// "PAYMENTS 3" gives 3; a missing label leaves the group empty and int.Parse throws.
        /// </summary>
        private static int Count(Wrapper wrapper, string what) =>
            int.Parse(Regex.Match(wrapper.TerminalBalance(Request()).Ticket, what + @" (\d+)").Groups[1].Value);

        /// <summary>
        /// Reads the wrapper's own localized texts in the current UI culture, so the expected
        /// messages match what the wrapper throws.
        /// </summary>
        private static string Text(string name) =>
            new ResourceManager("NexiEftWrapper.Resources.Language", typeof(Wrapper).Assembly).GetString(name);

        [Fact]
        public void OpenHandsCultureTimeoutAndDebugPathToTheDriver()
        {
            var culture = new CultureInfo("it-IT");
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            // This constructor also takes the folder for the driver log, a timeout of 30 and debug
            // switched on; the IAE17.log written there records the Status call with that timeout.
            using (var wrapper = new Wrapper("127.0.0.1", "5000", culture, path, 30, true))
            {
                Assert.Equal(0, wrapper.Status(Request()));
                wrapper.Debug(false);
            }
            // Opening the wrapper sets the thread's UI culture to the given culture, and it stays
            // set after disposal.
            Assert.Equal(culture, Thread.CurrentThread.CurrentUICulture);
            Assert.Contains("Status rc=0 result=00 stan= timeout=30", File.ReadAllText(Path.Combine(path, "IAE17.log")));
        }

        [Fact]
        public void PaymentAndPaymentExtAreApprovedWithTheAmountInCents()
        {
            using (var wrapper = Open())
            {
                var first = wrapper.Payment(Request(12.34m));
                var second = wrapper.PaymentExt(Request(5m));
                Assert.Equal("00", first.TransactionResult);
                Assert.Contains("AMOUNT EUR         12.34", first.Ticket);
                // STANs count up by one, so the second approval follows the first directly; the
                // PAN comes back masked.
                Assert.Equal(int.Parse(first.STAN) + 1, int.Parse(second.STAN));
                Assert.Equal("499999******0001", second.PAN);
            }
        }

        [Fact]
        public void PaymentExtMetadataGivesTheTicketMetadata()
        {
            using (var wrapper = Open())
            {
                var (pos, xml) = wrapper.PaymentExtMetadata(Request(3.5m));
                Assert.Equal("00", pos.TransactionResult);
                // 3.5 goes in as 350 cents and appears that way in the metadata, which also
                // carries the approved STAN.
                Assert.Contains($"<Amount>350</Amount>", xml);
                Assert.Contains($"<STAN>{pos.STAN}</STAN>", xml);
            }
        }

        [Fact]
        public void XmlPaymentIsChargedOnTheTerminal()
        {
            using (var wrapper = Open())
            {
                int payments = Count(wrapper, "PAYMENTS");
                // XML_PaymentExt takes no request, yet the balance counts one more payment.
                wrapper.XML_PaymentExt();
                Assert.Equal(payments + 1, Count(wrapper, "PAYMENTS"));
            }
        }

        [Fact]
        public void RefundIsCountedApartFromPayments()
        {
            using (var wrapper = Open())
            {
                int payments = Count(wrapper, "PAYMENTS"), refunds = Count(wrapper, "REFUNDS");
                Assert.Equal("00", wrapper.Refund(Request(2m)).TransactionResult);
                Assert.Equal(payments, Count(wrapper, "PAYMENTS"));
                // A refund raises only the refund counter; the payment counter stays as it was.
                Assert.Equal(refunds + 1, Count(wrapper, "REFUNDS"));
            }
        }

        [Fact]
        public void VoidCancelsAPaymentAndVoidRARefund()
        {
            using (var wrapper = Open())
            {
                string payment = wrapper.Payment(Request(7m)).STAN, refund = wrapper.Refund(Request(1m)).STAN;
                int voids = Count(wrapper, "VOIDS");
                Assert.Equal("00", wrapper.Void(Request(stan: payment)).TransactionResult);
                Assert.Equal("00", wrapper.VoidR(Request(stan: refund)).TransactionResult);
                // Void takes a payment STAN and VoidR takes a refund STAN; both count as voids,
                // hence two more.
                Assert.Equal(voids + 2, Count(wrapper, "VOIDS"));
            }
        }

        [Fact]
        public void VoidIsRefusedTwiceAndForAnotherKindOrUnknownStan()
        {
            using (var wrapper = Open())
            {
                string payment = wrapper.Payment(Request(4m)).STAN, refund = wrapper.Refund(Request(1m)).STAN;
                wrapper.Void(Request(stan: payment));
                var again = wrapper.Void(Request(stan: payment));
                // A second void of the same STAN is refused with result 01, and each kind of void
                // finds only its own kind of STAN.
                Assert.Equal("01", again.TransactionResult);
                Assert.Equal("ALREADY VOIDED", again.KODescription);
                Assert.Equal("STAN NOT FOUND", wrapper.Void(Request(stan: refund)).KODescription);
                Assert.Equal("STAN NOT FOUND", wrapper.VoidR(Request(stan: payment)).KODescription);
            }
        }

        [Fact]
        public void ClosureResetsTheBalanceAndEndsVoids()
        {
            using (var wrapper = Open())
            {
                string stan = wrapper.Payment(Request(9m)).STAN;
                Assert.NotEqual(0, Count(wrapper, "PAYMENTS"));
                // Closure sets the payment counter back to 0, and a STAN from before the closure
                // can no longer be voided, giving result 01.
                Assert.Equal("00", wrapper.Closure(Request()).TransactionResult);
                Assert.Equal(0, Count(wrapper, "PAYMENTS"));
                Assert.Equal("01", wrapper.Void(Request(stan: stan)).TransactionResult);
            }
        }

        [Fact]
        public void StatusAndVersionOfTheDriver()
        {
            using (var wrapper = Open())
            {
                Assert.Equal(0, wrapper.Status(Request()));
                Assert.Equal("1.0.0.0", wrapper.GetVersion());
            }
        }

        [Fact]
        public void DriverErrorsCarryTheLocalizedMessageOutsideAndTheCodeNameInside()
        {
            using (var wrapper = Open())
            {
                // 0.001 truncates to 0 cents, which the terminal answers with a NAK; the
                // exception's message is the localized text and its inner exception names the
                // driver code.
                var nak = Assert.Throws<NexiWrapperException>(() => wrapper.PaymentExt(Request(0.001m)));
                Assert.Equal(Text("ThePaymentCommandIsSentWithAmount0AndThePOSIsConnectedAndPoweredOnUsefulForTestingThePresenceOfAndCorrectconnectionToTheTerminal"), nak.Message);
                Assert.Equal("IAE_NAK", nak.InnerException.Message);
            }
            // With an empty address no acknowledgement arrives, which gives IAE_TIMEOUT_ACK.
            using (var wrapper = Open(""))
            {
                var off = Assert.Throws<NexiWrapperException>(() => wrapper.Refund(Request(1m)));
                Assert.Equal(Text("TheTerminalIsTurnedOffOrNotConnected"), off.Message);
                Assert.Equal("IAE_TIMEOUT_ACK", off.InnerException.Message);
            }
        }

        [Fact]
        public void DisposeFreesTheDriver()
        {
            var wrapper = Open();
            wrapper.Dispose();
            // After Dispose the driver is released and Status answers 5 instead of 0.
            Assert.Equal(5, wrapper.Status(Request()));
        }

        [Fact]
        public void StringToNexiAmountTruncatesToCents()
        {
            // Cents are cut toward zero, not rounded: 12.345 gives 1234 and -1.999 gives -199, not
            // -200.
            Assert.Equal("1234", 12.345m.StringToNexiAmount());
            Assert.Equal("-199", (-1.999m).StringToNexiAmount());
        }

        [Fact]
        public void BytesGiveTheStructBack()
        {
            var ecr = Request(1.5m, "000042");
            // getBytes and fromBytes round-trip the struct; as built here it takes 42 bytes.
            var back = ecr.getBytes().fromBytes<TECRData>();
            Assert.Equal(ecr.Amount, back.Amount);
            Assert.Equal(ecr.STAN, back.STAN);
            Assert.Equal(42, ecr.getBytes().Length);
        }
    }
}
