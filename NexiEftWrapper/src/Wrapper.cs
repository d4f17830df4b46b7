/*
 * Exposes a native payment-terminal library, called through the statically imported
 * NexiExternMethods, as an IDisposable class. The constructor sets the culture, debug status,
 * timeout and optional debug path, then initialises an Ethernet link. Most transaction methods
 * follow one pattern: the caller's TECRData and a fresh TPOSData go by ref to a native call, a
 * non-zero return code becomes a NexiWrapperException through ThrowConnectionError, and the filled
 * TPOSData is returned. Status is the exception and returns the raw code. Dispose calls the native
 * free routine.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

using NexiEftWrapper.Resources;
using static NexiEftWrapper.NexiExternMethods;
using NexiEftWrapper.Structures;

namespace NexiEftWrapper
{
    public sealed class Wrapper : IDisposable
    {
        private static TPOSData tPOSDataS;
                                                     
        public Wrapper(string IPAddress, string Port, CultureInfo culture, string path = "", int timeout = 60, bool debug = false)
        {
            // ResourceManager.GetString with a null culture uses CurrentUICulture, so setting it
            // here makes every Language message come out in the given culture.
            System.Threading.Thread.CurrentThread.CurrentUICulture = culture;
            System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            // These two settings are process-wide and change the default culture of every new
            // thread that does not set its own, not just this wrapper's.
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentCulture = culture;

            // Debug status and timeout are passed to the native library before the init call
            // below.
            Debug(debug);
            SetTimeout(timeout);

            // IP address and port stay strings and are serialized by getBytes for the init call.
            TETHParametersAX ethParameters = new TETHParametersAX();
            ethParameters.IPAddress = IPAddress;
            ethParameters.Port = Port;


            // A null or empty path skips SetDebugPath and leaves the native library's own debug
            // path unchanged.
            if (!string.IsNullOrEmpty(path))
            {
                SetDebugPath(path);
            }

            // The return value of the init call is not inspected, so the constructor raises no
            // connection error.
            IAE17AX_InitEth(ethParameters.getBytes());
        }

        /// <summary>
        /// ecrData is a copy of the caller's struct, so any change the native call makes to it is
        /// not seen by the caller; only ret is handed back.
        /// </summary>
        public TPOSData TerminalBalance(TECRData ecrData)
        {
            TPOSData ret = new TPOSData();
            int res = IAE17AX_TerminalBalance(ref ecrData, ref ret);
            ThrowConnectionError(res);

            return ret;
        }

        /// <summary>
        /// Returns the native code without throwing: 0 on success, otherwise one of the codes
        /// ThrowConnectionError maps. The TPOSData filled by the call is discarded.
        /// </summary>
        public int Status(TECRData ecrData)
        {
            TPOSData ret = new TPOSData();
            return IAE17AX_Status(ref ecrData, ref ret);
        }

        /// <summary>
        /// Same pattern as TerminalBalance, using IAE17AX_Closure.
        /// </summary>
        public TPOSData Closure(TECRData ecrData)
        {
            TPOSData ret = new TPOSData();
            int res = IAE17AX_Closure(ref ecrData, ref ret);
            ThrowConnectionError(res);

            return ret;
        }

        public TPOSData PaymentExt(TECRData ecrData)
        {
            TPOSData ret = new TPOSData();
            int res = IAE17AX_PaymentExt(ref ecrData, ref ret);
            ThrowConnectionError(res);

            return ret;
        }
        
        /// <summary>
        /// Same pattern as PaymentExt, using IAE17AX_Payment.
        /// </summary>
        public TPOSData Payment(TECRData ecrData)
        {
            TPOSData ret = new TPOSData();
            int res = IAE17AX_Payment(ref ecrData, ref ret);
            ThrowConnectionError(res);

            return ret;
        }

        /// <summary>
        /// Takes no parameters and returns nothing: it sends the fixed request below, and only a
        /// non-zero return code has an effect, through the exception.
        /// </summary>
        public void XML_PaymentExt()
        {
            string request = @"<?xml version=""1.0"" encoding=""UTF-8"" ?>
<Ingenico-TECRData>
    <Amount>123</Amount>
    <PaymentType>0</PaymentType>
    <TerminalId>00000000</TerminalId>
    <Ticket2Ecr>0</Ticket2Ecr>
    <DatiAgg>0</DatiAgg>
    <ExtendedPaymentType>0</ExtendedPaymentType>
    <GenerateTicketTags>1</GenerateTicketTags>
</Ingenico-TECRData>

 ";

            byte[] ecrData = System.Text.Encoding.UTF8.GetBytes(request);

            string retString = string.Empty;
            byte[] response = new byte[100000];
            // request.Length counts characters, which here equals the UTF-8 byte count because the
            // literal, including its trailing newlines and spaces, is all ASCII.
            uint len = (uint)request.Length;
            uint resLen = 0;

            // resLen is passed by ref for the native side to set.
            int res = XML_IAE17_PaymentExt(ecrData, len, response, ref resLen);
            ThrowConnectionError(res);

            // The whole 100000-byte buffer is decoded regardless of resLen, and the string stays
            // local to this method.
            retString = Encoding.UTF8.GetString(response);
        }

        /// <summary>
        /// Same pattern as the other transaction methods, using IAE17_Refund; Void and VoidR below
        /// do the same with their own native calls.
        /// </summary>
        public TPOSData Refund(TECRData eCRData)
        {
            TPOSData ret = new TPOSData();
            int res = IAE17_Refund(ref eCRData, ref ret);
            ThrowConnectionError(res);

            return ret;
        }

        public TPOSData Void(TECRData tECRData)
        {
            TPOSData ret = new TPOSData();
            int res = IAE17_Void(ref tECRData, ref ret);
            ThrowConnectionError(res);

            return ret; 
        }

        public TPOSData VoidR(TECRData tECRData)
        {
            TPOSData ret = new TPOSData();
            int res = IAE17_VoidR(ref tECRData, ref ret);
            ThrowConnectionError(res);

            return ret;
        }

        /// <summary>
        /// Returns the filled TPOSData together with the metadata XML written into a 32000-byte
        /// buffer. DirectPrintOk and DirectPrintKO default to 0.
        /// </summary>
        public (TPOSData posResponse, string xmlResponse) PaymentExtMetadata(TECRData ecrData, Int16 DirectPrintOk=0, Int16 DirectPrintKO = 0)
        {
            TPOSData ret = new TPOSData();

            byte[] xmlBuffer = new byte[32000];
            uint xmlLen = 0;
            string retXmlString = string.Empty;

            int res = IAE17AX_PaymentExtMetadata(ref ecrData, ref ret, DirectPrintOk, DirectPrintKO, xmlBuffer, ref xmlLen);
            // The array starts zeroed, so unwritten bytes decode to '\0' and Trim removes them.
            // For example, if 500 bytes are written, the other 31500 are trimmed. Decoding happens
            // before the error check, so on failure the text is discarded with the exception.
            retXmlString = Encoding.UTF8.GetString(xmlBuffer).Trim('\0');
            ThrowConnectionError(res);

            return (ret, retXmlString);
        }

        #region Error Codes (SDK Doc)
        //1 IAE_COM_ERROR Error in opening the connection with the terminal
        //2 IAE_COM_ERROR Error in the communication protocol with the terminal
        //3 IAE_TIMEOUT Timeout in the execution of the command (Timeout is 120 seconds by default)
        //5 IAE_TIMEOUT_ACK The terminal is turned off or not connected
        //6 IAE_NAK The payment command is sent with amount 0 and the POS is connected and powered on (useful for testing the presence of and correct connection to the terminal)
        //7 IAE_TICKET_ERROR The transaction was successful but there was an error in the reception of the ticket from the POS.
        //8 IAE_EXTRATAGS_ERROR The transaction was successful but there was an error in the reception of the data sent by the Payment Gateway that has to routed to the ECR. This error may happen only if the field “DatiAgg” is set to ‘1’ (Additional  fields exchange: required),
        //9 IAE_ABORT Operation interrupted.
        //10 IAE_EXT_PRINTER_ERROR Error caused by a problem in the print by an external printer that is used if IAX17_SetPrinterHandle is used.
        //11 IAE_INSUFFICIENT_MEMORY XMLTicketMetadata Invalid or XMLTicketMetadata max size 4096
        #endregion

        private void ThrowConnectionError(int error)
        {
            // Zero means success and returns without effect.
            if (error != 0)
            {
                string errorCode = string.Empty;
                string errorMessage = string.Empty;

                // Codes 1 and 2 share the name IAE_COM_ERROR but carry different messages. 4,
                // negatives and anything above 11 fall to default. For example, 4 gives
                // "IAE_NOT_SUPPORTED" and the NotSupported text followed by " (4)".
                switch (error)
                {
                    case 1:
                        errorCode = "IAE_COM_ERROR";
                        errorMessage = Language.ErrorInOpeningTheConnectionWithTheTerminal;
                        break;
                    case 2:
                        errorCode = "IAE_COM_ERROR";
                        errorMessage = Language.ErrorInTheCommunicationProtocolWithTheTerminal;
                        break;
                    case 3:
                        errorCode = "IAE_TIMEOUT";
                        errorMessage = Language.TimeoutInTheExecutionOfTheCommandTimeoutIs120SecondsByDefault;
                        break;
                    case 5:
                        errorCode = "IAE_TIMEOUT_ACK";
                        errorMessage = Language.TheTerminalIsTurnedOffOrNotConnected;
                        break;
                    case 6:
                        errorCode = "IAE_NAK";
                        errorMessage = Language.ThePaymentCommandIsSentWithAmount0AndThePOSIsConnectedAndPoweredOnUsefulForTestingThePresenceOfAndCorrectconnectionToTheTerminal;
                        break;
                    case 7:
                        errorCode = "IAE_TICKET_ERROR";
                        errorMessage = Language.TheTransactionWasSuccessfulButThereWasAnErrorInTheReceptionOfTheTicketFromThePOS;
                        break;
                    case 8:
                        errorCode = "IAE_EXTRATAGS_ERROR";
                        errorMessage = Language.TheTransactionWasSuccessfulButThereWasAnErrorInTheReceptionOfTheDataSentByThePaymentGatewayThatHasToRoutedToTheECRThisErrorMayHappenOnlyIfTheFieldDatiAggIsSetTo1AdditionalFieldsExchangeRequired;
                        break;
                    case 9:
                        errorCode = "IAE_ABORT";
                        errorMessage = Language.OperationInterrupted;
                        break;
                    case 10:
                        errorCode = "IAE_EXT_PRINTER_ERROR";
                        errorMessage = Language.PrinterError;
                        break;
                    case 11:
                        errorCode = "IAE_INSUFFICIENT_MEMORY";
                        errorMessage = Language.XMLTicketMetadataInvalidOrXMLTicketMetadataMaxSize4096;
                        break;
                    default:
                        errorCode = "IAE_NOT_SUPPORTED";
                        errorMessage = string.Format("{0} ({1})", Language.NotSupported, error);
                        break;
                }
                // The outer exception carries the localized message and the inner one the symbolic
                // code, so callers read InnerException.Message to get a name such as
                // "IAE_TIMEOUT".
                throw new NexiWrapperException(errorMessage, new NexiWrapperException(errorCode));
            }
        }

        /// <summary>
        /// Writes the UTF-8 bytes of value at the start of field. Bytes past them are left
        /// unchanged and no terminator is added. Array.CopyTo throws ArgumentException when field
        /// is shorter than the encoding, and a character such as "è" takes two bytes.
        /// </summary>
        public void EncodeStringValueInField(string value, ref byte[] field)
        {
            byte[] arr = System.Text.Encoding.UTF8.GetBytes(value);
            arr.CopyTo(field, 0);
        }

        /// <summary>
        /// Passed straight to the native library, so it can also change the timeout after
        /// construction.
        /// </summary>
        public void SetTimeout(int timeout)
        {
            IAE17_SetTimeout(timeout);
        }

        /// <summary>
        /// The native call takes an int flag: 1 for true, 0 for false.
        /// </summary>
        public void Debug(bool enable)
        {
            IAE17AX_SetDebugStatus(enable? 1 : 0);
        }

        public void SetDebugPath(string Path)
        {
            // The "\0" is appended before encoding so the native side receives a null-terminated
            // byte string; "C:\logs" becomes 7 bytes plus a zero byte.
            IAE17_SetDebugPath(System.Text.Encoding.UTF8.GetBytes(Path + "\0"));
        }

        /// <summary>
        /// Keeps all 7 characters of the buffer, so any '\0' the native call leaves in it stays in
        /// the returned string.
        /// </summary>
        public string GetVersion()
        {
            char[] data = new char[7];
            IAE17AX_GetVersion(data);
            return new string(data);
        }

        /// <summary>
        /// Frees the library through IAE17AX_Free. The class has no finalizer, so this runs only
        /// when the caller disposes the instance.
        /// </summary>
        public void Dispose()
        {
            IAE17AX_Free();
        }

    }
}
