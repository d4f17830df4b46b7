using System;
using System.Linq;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.NexiEftPaymentPlugin.Helpers;
using Resto.Front.Api.NexiEftPaymentPlugin.PaymentProcessor;

namespace Resto.Front.Api.NexiEftPaymentPlugin
{
    /// <summary>
    /// The plugin that the host creates: it registers the card terminal's payment system, with its
    /// plugins-menu button, and finds the host's payment type of it.
    /// </summary>
    public sealed class NexiEftPaymentPlugin : IFrontPlugin
    {
        /// <summary>
        /// The host's payment type of this payment system; Pay counts the order's payments of it.
        /// </summary>
        public static IPaymentType paymentType;

        private readonly NexiEftPaymentProcessor paymentProcessor;
        private readonly IDisposable paymentSystemRegistration;

        public NexiEftPaymentPlugin()
        {
            PluginContext.Log.Info("NexiEftPaymentPlugin :: Starting.");
            paymentProcessor = new NexiEftPaymentProcessor();
            paymentSystemRegistration = PluginContext.Operations.RegisterPaymentSystem(paymentProcessor);
            paymentType = PluginContext.Operations.GetPaymentTypes().First(type => type.PaymentSystemKey == PluginHelpers.PaymentSystemKey);
            PluginContext.Log.Info("NexiEftPaymentPlugin :: Started.");
        }

        public void Dispose()
        {
            paymentSystemRegistration.Dispose();
            paymentProcessor.Dispose();
        }
    }
}
