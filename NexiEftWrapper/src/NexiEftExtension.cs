/*
 * Converts a decimal to whole hundredths as text, truncating fractions.
 */
namespace NexiEftWrapper
{
    public static class NexiEftExtension
    {
        public static string StringToNexiAmount(this decimal dec)
        {
            return ((int)(100 * dec)).ToString();
        }
    }
}
