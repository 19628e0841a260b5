// Stand-in for Ingenico's RBA SDK (RBA_SDK) and an iUC285 terminal, which no registry serves here.
// The terminal answers from one parameter store (SetParam/GetParam, written by the application and
// by the device side alike); AddTag queues the tags of its next info response; the device side
// sends a message by calling pinpadHandler.
using System;
using System.Collections.Generic;

namespace RBA_SDK
{
    public enum ERROR_ID
    {
        PP_ERR_OK,
        PP_ERR_INTFACE_ALREADY_CONNECTED,
        PP_ERR_NOT_CONNECTED
    }

    public enum MESSAGE_ID
    {
        ID_CMD_RESET,
        ID_CMD_STARTTRANS,
        ID_CMD_GETSTATUS,
        ID_CMD_GET_SN,
        ID_CMD_REBOOTPP,
        ID_CMD_INFO,
        ID_CMD_GETCARDDATABLOCKPARAM,
        ID_CMD_SET_EMV_TAG_CURRENCYCODE,
        ID_CMD_SET_EMV_TAG_AMOUNT,
        ID_RSP_COMPLETIONRESP,
        ID_RSP_INFORESP,
        ID_RSP_POP
    }

    public enum PARAMETER_ID
    {
        ID_TRANSACTION_SCREENTEXT,
        ID_TRANSACTION_TYPES,
        ID_PP_STATUS,
        ID_PP_MERCHANT_ID,
        ID_PP_SERIAL_NO,
        ID_PP_KSN,
        ID_TRANSRESP_RESULTCODE,
        ID_TRANSRESP_TRANSACTIONTYPE,
        ID_TRANSRESP_TRACK1MASKEDDATA,
        ID_TRANSRESP_TRACK2MASKEDDATA,
        ID_TRANSRESP_ENCDATA,
        ID_GETPARAMLIST_INDEX1,
        ID_GETPARAMLIST_COUNT,
        ID_RECEIVED_DEVICE_ID,
        ID_LOAD_INDEX,
        ID_CARDDATABLOCK_STATUS,
        ID_EMV_TAG_VAL_CURRENCY_CODE,
        ID_EMV_TAG_VAL_AMOUNT
    }

    public class SETTINGS_RS232
    {
        public int AutoDetect;
        public string ComPort;
    }

    public class SETTINGS_COMMUNICATION
    {
        public int interface_id;
        public SETTINGS_RS232 rs232_config = new SETTINGS_RS232();
    }

    public delegate void PinPadMessageHandler(MESSAGE_ID msgID);
    public delegate void NotifyHandler();

    public static class RBA_API
    {
        public static PinPadMessageHandler pinpadHandler;

        private static readonly Dictionary<PARAMETER_ID, string> parameters = new Dictionary<PARAMETER_ID, string>();
        private static readonly Queue<KeyValuePair<int, byte[]>> tags = new Queue<KeyValuePair<int, byte[]>>();
        private static NotifyHandler connected;
        private static NotifyHandler disconnected;
        private static bool isConnected;

        public static void Initialize()
        {
            parameters.Clear();
            tags.Clear();
        }

        public static void SetNotifyRbaConnected(NotifyHandler handler)
        {
            connected = handler;
        }

        public static void SetNotifyRbaDisconnected(NotifyHandler handler)
        {
            disconnected = handler;
        }

        /// <summary>
        /// The settings are ignored, COM port included, whereas the RBA SDK opens the interface
        /// those settings describe.
        /// </summary>
        public static ERROR_ID Connect(SETTINGS_COMMUNICATION settings)
        {
            if (isConnected)
            {
                return ERROR_ID.PP_ERR_INTFACE_ALREADY_CONNECTED;
            }

            isConnected = true;
            connected?.Invoke();
            return ERROR_ID.PP_ERR_OK;
        }

        public static ERROR_ID Disconnect()
        {
            isConnected = false;
            disconnected?.Invoke();
            return ERROR_ID.PP_ERR_OK;
        }

        /// <summary>
        /// Only the connection is checked: no message reaches a terminal and no response follows.
        /// In the SDK, a processed message may bring a response through pinpadHandler.
        /// </summary>
        public static ERROR_ID ProcessMessage(MESSAGE_ID msgID)
        {
            return isConnected ? ERROR_ID.PP_ERR_OK : ERROR_ID.PP_ERR_NOT_CONNECTED;
        }

        public static ERROR_ID SetParam(PARAMETER_ID paramID, string value)
        {
            parameters[paramID] = value;
            return ERROR_ID.PP_ERR_OK;
        }

        public static string GetParam(PARAMETER_ID paramID)
        {
            return parameters.TryGetValue(paramID, out string value) ? value : string.Empty;
        }

        public static void AddTag(int tag, byte[] data)
        {
            tags.Enqueue(new KeyValuePair<int, byte[]>(tag, data));
        }

        public static int GetTagParamLen(MESSAGE_ID msgID)
        {
            return tags.Count > 0 ? tags.Peek().Value.Length : 0;
        }

        public static int GetTagParam(MESSAGE_ID msgID, out byte[] data)
        {
            var tag = tags.Dequeue();
            data = tag.Value;
            return tag.Key;
        }
    }
}
