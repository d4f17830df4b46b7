namespace NexiEftWrapper.Resources {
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
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("NexiEftWrapper.Resources.Language", typeof(Language).Assembly);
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
        
        internal static string ErrorInOpeningTheConnectionWithTheTerminal {
            get {
                return ResourceManager.GetString("ErrorInOpeningTheConnectionWithTheTerminal", resourceCulture);
            }
        }
        
        internal static string ErrorInTheCommunicationProtocolWithTheTerminal {
            get {
                return ResourceManager.GetString("ErrorInTheCommunicationProtocolWithTheTerminal", resourceCulture);
            }
        }
        
        internal static string NotSupported {
            get {
                return ResourceManager.GetString("NotSupported", resourceCulture);
            }
        }
        
        internal static string OperationInterrupted {
            get {
                return ResourceManager.GetString("OperationInterrupted", resourceCulture);
            }
        }
        
        internal static string PrinterError {
            get {
                return ResourceManager.GetString("PrinterError", resourceCulture);
            }
        }
        
        internal static string ThePaymentCommandIsSentWithAmount0AndThePOSIsConnectedAndPoweredOnUsefulForTestingThePresenceOfAndCorrectconnectionToTheTerminal {
            get {
                return ResourceManager.GetString("ThePaymentCommandIsSentWithAmount0AndThePOSIsConnectedAndPoweredOnUsefulForTestingTh" +
                        "ePresenceOfAndCorrectconnectionToTheTerminal", resourceCulture);
            }
        }
        
        internal static string TheTerminalIsTurnedOffOrNotConnected {
            get {
                return ResourceManager.GetString("TheTerminalIsTurnedOffOrNotConnected", resourceCulture);
            }
        }
        
        internal static string TheTransactionWasSuccessfulButThereWasAnErrorInTheReceptionOfTheDataSentByThePaymentGatewayThatHasToRoutedToTheECRThisErrorMayHappenOnlyIfTheFieldDatiAggIsSetTo1AdditionalFieldsExchangeRequired {
            get {
                return ResourceManager.GetString("TheTransactionWasSuccessfulButThereWasAnErrorInTheReceptionOfTheDataSentByThePaymen" +
                        "tGatewayThatHasToRoutedToTheECRThisErrorMayHappenOnlyIfTheFieldDatiAggIsSetTo1Ad" +
                        "ditionalFieldsExchangeRequired", resourceCulture);
            }
        }
        
        internal static string TheTransactionWasSuccessfulButThereWasAnErrorInTheReceptionOfTheTicketFromThePOS {
            get {
                return ResourceManager.GetString("TheTransactionWasSuccessfulButThereWasAnErrorInTheReceptionOfTheTicketFromThePOS", resourceCulture);
            }
        }
        
        internal static string TimeoutInTheExecutionOfTheCommandTimeoutIs120SecondsByDefault {
            get {
                return ResourceManager.GetString("TimeoutInTheExecutionOfTheCommandTimeoutIs120SecondsByDefault", resourceCulture);
            }
        }
        
        internal static string XMLTicketMetadataInvalidOrXMLTicketMetadataMaxSize4096 {
            get {
                return ResourceManager.GetString("XMLTicketMetadataInvalidOrXMLTicketMetadataMaxSize4096", resourceCulture);
            }
        }
    }
}
