namespace Resto.Front.Api.NexiEftPaymentPlugin.Models
{
    /// <summary>
    /// What the host puts into the payment's context for this payment system.
    /// </summary>
    public class PaymentAdditionalData
    {
        public bool SilentPay { get; set; }
    }
}
