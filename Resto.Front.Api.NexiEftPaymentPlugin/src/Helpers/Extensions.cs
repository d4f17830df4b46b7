using System;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.NexiEftPaymentPlugin.Helpers
{
    public static class Extensions
    {
        /// <summary>
        /// Every index at which value starts in str, compared ordinally.
        /// </summary>
        public static IEnumerable<int> AllIndexesOf(this string str, string value)
        {
            for (int index = str.IndexOf(value, StringComparison.Ordinal); index >= 0;
                 index = str.IndexOf(value, index + 1, StringComparison.Ordinal))
            {
                yield return index;
            }
        }

        /// <summary>
        /// The pieces of str in order, each of maxChunkSize characters but the last.
        /// </summary>
        public static IEnumerable<string> ChunksUpto(this string str, int maxChunkSize)
        {
            for (int i = 0; i < str.Length; i += maxChunkSize)
            {
                yield return str.Substring(i, Math.Min(maxChunkSize, str.Length - i));
            }
        }

        /// <summary>
        /// The acquirer's name from the settings' table, or the card type where the table has no
        /// such id.
        /// </summary>
        public static string GetNameByAcquirerId(this string acquirerId, string cardType)
        {
            var acquirer = PluginHelpers.Config.Acquirers?.FirstOrDefault(a => a.Id == acquirerId?.Trim());
            return acquirer?.Name ?? cardType;
        }
    }
}
