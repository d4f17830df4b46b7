/*
 * Turns a payment terminal's ticket text into receipt markup and prints such markup.
 * PrintOperation cleans the ticket around 0x7F markers, cuts out a control sequence and splits the
 * text into chunks. Each chunk becomes a centered text line, an np element when blank, or an extra
 * acquirer-name pair after the line holding "A.I.I.C.". PrintLocalDocument places any element
 * sequence between the configured header and footer lines and sends it to a printer chosen by a
 * setting. Header, footer and PrintOperation are lazy iterators, so their work runs only when the
 * markup is built.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using NexiEftWrapper.Structures;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.NexiEftPaymentPlugin.Helpers;
using Resto.Front.Api.NexiEftPaymentPlugin.Properties;

namespace Resto.Front.Api.NexiEftPaymentPlugin.Reports
{
    internal static class PrintReport
    {
        /// <summary>
        /// Print operationResult 
        /// </summary>
        public static void PrintLocalDocument(this IOperationService os, IEnumerable<XElement> document)
        {
            IPrinterQueueRef printer;

            switch (Settings.Default.PrinterType)
            {
                case 1: // bill printer
                    printer = PluginContext.Operations.TryGetBillPrinter((IRestaurantSection)null, false);
                    break;

                case 2: // document printer
                    printer = PluginContext.Operations.TryGetDocumentPrinter((IRestaurantSection)null, false);
                    break;

                // Any PrinterType other than 1 or 2 falls back to the receipt cheque printer.
                default:
                    printer = PluginContext.Operations.TryGetReceiptChequePrinter(true);
                    break;
            }

            if (printer != null)
            {
                PluginContext.Log.Debug($"PrinterID : {printer.Id}");
                PluginContext.Log.Debug("Generating report...");

                // The header, footer and document sequences are enumerated here, in that order, so
                // a lazy document such as PrintOperation's does its work, and raises any
                // exception, at this point.
                var markup = new XElement("doc", AddHeader(), document, AddFooter());
                var doc = new Document { Markup = markup };

                PluginContext.Log.Debug("Report has been generated.");

                PluginContext.Log.Debug("Try to print...");

                // The result of Print only picks the log message; nothing is retried.
                if (os.Print(printer, doc, false))
                {
                    PluginContext.Log.Info("PrintCheque completed.");
                }
                else
                {
                    PluginContext.Log.Info("PrintCheque not completed.");
                }
            }
            else
            {
                // Without a printer the markup is never built, so the document sequence is not
                // enumerated.
                PluginContext.Log.Warn("No receipt printer configured.");
            }
        }

        #region print report

        /// <summary>
        /// Add Xml Footer
        /// </summary>
        private static IEnumerable<XElement> AddFooter()
        {
            // A null Footer1 yields nothing, and the document then ends without footer lines.
            if (Settings.Default.Footer1 != null)
            {
                foreach (string footer in Settings.Default.Footer1)
                {
                    yield return new XElement("center", new XElement("f0", footer));
                }
            }
        }

        /// <summary>
        /// Add Xml Header
        /// </summary>
        private static IEnumerable<XElement> AddHeader()
        {
            if (Settings.Default.Header1 != null)
            {
                foreach (string header in Settings.Default.Header1)
                {
                    // Header lines use the f2 style, while footer lines use f0.
                    yield return new XElement("center", new XElement("f2", header));
                }

                // The np element is added only when at least one header line was yielded.
                if (Settings.Default.Header1.Count > 0)
                {
                    yield return new XElement("np");
                }
            }
        }

        /// <summary>
        /// catch transaction from pos 
        /// add Printer key word
        /// </summary>
        public static IEnumerable<XElement> PrintOperation(TPOSData tPOSData)
        {
            // Nothing below runs until the caller enumerates the result.
            var ticket = tPOSData.Ticket;
            // For each 0x7F marker, one character is removed at the first double space at or after
            // that marker's position in the unmodified ticket. The markers are taken from the last,
            // so that no removal moves the positions still to come.
            var markerIndexes = ticket.AllIndexesOf("\x7F").ToList();
            markerIndexes.Reverse();
            if (markerIndexes.Count() > 0)
            {
                foreach (int i in markerIndexes)
                {
                    var doubleSpace = tPOSData.Ticket.IndexOf("  ", i);
                    // A result of -1 (no double space after the marker) leaves the ticket
                    // unchanged, and a match at index 0 is skipped too; for "\x7FA  B" the marker
                    // at 0 finds the double space at 2, giving "\x7FA B".
                    if (doubleSpace > 0)
                    {
                        ticket = ticket.Remove(doubleSpace, 1);
                    }
                }
                PluginContext.Log.Debug($"PrintReport.PrintOperation :: Special character placed except space.");
            }
            // Only the first "}}\x1B" is removed, all three characters; the ticket must contain
            // it, since IndexOf gives -1 otherwise and Remove then throws
            // ArgumentOutOfRangeException.
            ticket = ticket.Remove(ticket.IndexOf("}}\x1B"), 3);
            PluginContext.Log.Debug(ticket);
            IEnumerable<string> lines = ticket.ChunksUpto(24);
            foreach (string text in lines)
            {
                bool isSpecial = false;
                string line = text;

                // A chunk starting with the 0x7F marker is printed in f1 instead of f0, with the
                // marker dropped.
                if (text[0] == 127)
                {

                    isSpecial = true;
                    line = text.Remove(0, 1);
                }

                string trimmedLine = line.Trim();

                // Chunks that are blank after trimming become np elements instead of text.
                if (string.IsNullOrEmpty(trimmedLine))
                {
                    yield return new XElement("np");
                }
                else
                {
                    yield return new XElement("center", new XElement(isSpecial ? "f1" : "f0", trimmedLine));

                    // The match ignores case through ToUpper. The acquirer pair follows the
                    // matching line directly, once for each chunk that matches.
                    if (trimmedLine.ToUpper().Contains("A.I.I.C."))
                    {
                        yield return new XElement("center", new XElement("f0", new XElement("pair",
                                                                  new XAttribute("left", "Acquirer name :"),
                                                                  new XAttribute("right", tPOSData.AcquirerId.GetNameByAcquirerId(tPOSData.CardType)))));
                    }
                }
            }
            // This runs only after the caller has enumerated every chunk.
            PluginContext.Log.Debug(lines);
        }

        #endregion
    }
}
