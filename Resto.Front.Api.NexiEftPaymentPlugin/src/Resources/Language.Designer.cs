namespace Resto.Front.Api.NexiEftPaymentPlugin.Resources {
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    internal class Language {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Language() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Resto.Front.Api.NexiEftPaymentPlugin.Resources.Language", typeof(Language).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string DayClose {
            get {
                return ResourceManager.GetString("DayClose", resourceCulture);
            }
        }
        
        internal static string DonTForgetEjectCardFromPinpad {
            get {
                return ResourceManager.GetString("DonTForgetEjectCardFromPinpad", resourceCulture);
            }
        }
        
        internal static string OperationCannotBePerformedOnAPinpadReturnTheAmount0InAnotherWay {
            get {
                return ResourceManager.GetString("OperationCannotBePerformedOnAPinpadReturnTheAmount0InAnotherWay", resourceCulture);
            }
        }
        
        internal static string PayOperationStartedOnPinpad {
            get {
                return ResourceManager.GetString("PayOperationStartedOnPinpad", resourceCulture);
            }
        }
        
        internal static string PaymentActionCancelledExceptionPaymentOperationFailedSeeLog {
            get {
                return ResourceManager.GetString("PaymentActionCancelledExceptionPaymentOperationFailedSeeLog", resourceCulture);
            }
        }
        
        internal static string PaymentActionFailedExceptionPaymentOperationFailedSeeLog {
            get {
                return ResourceManager.GetString("PaymentActionFailedExceptionPaymentOperationFailedSeeLog", resourceCulture);
            }
        }
        
        internal static string PrintCashierAndGuestDocument {
            get {
                return ResourceManager.GetString("PrintCashierAndGuestDocument", resourceCulture);
            }
        }
        
        internal static string PrintCashierDocument {
            get {
                return ResourceManager.GetString("PrintCashierDocument", resourceCulture);
            }
        }
        
        internal static string PrintGuestDocument {
            get {
                return ResourceManager.GetString("PrintGuestDocument", resourceCulture);
            }
        }
        
        internal static string ReturnPaymentStartedOnPinpad {
            get {
                return ResourceManager.GetString("ReturnPaymentStartedOnPinpad", resourceCulture);
            }
        }
        
        internal static string TotalBalance {
            get {
                return ResourceManager.GetString("TotalBalance", resourceCulture);
            }
        }
        
        internal static string Warning {
            get {
                return ResourceManager.GetString("Warning", resourceCulture);
            }
        }
    }
}
