/*
 * Holds what the plugin shares: its payment system key and name, its settings, and its transaction
 * store, the last two both in its own folder.
 */
using System.IO;

namespace Resto.Front.Api.NexiEftPaymentPlugin.Helpers
{
    internal static class PluginHelpers
    {
        public const string PaymentSystemKey = "NexiEftPayment";
        public const string PaymentSystemName = "Nexi EFT";

        /// <summary>
        /// The plugin's folder, which holds its settings file and its stored transactions.
        /// </summary>
        public static string CurrentPath { get; } = Path.GetDirectoryName(typeof(PluginHelpers).Assembly.Location);

        /// <summary>
        /// The settings load once, with the class; a missing or unreadable file makes the class's
        /// initialization fail, and every later use of the class then throws.
        /// </summary>
        public static Config Config { get; } = Config.Load(Path.Combine(CurrentPath, "NexiEftPaymentPlugin.config.xml"));

        public static NexiTransactionContext NexiTransactionContext { get; } =
            new NexiTransactionContext(Path.Combine(CurrentPath, "NexiTransactions.dat"));
    }
}
