/*
 * Setting names as constants, each equal to its own identifier. Program turns an argument such as
 * DEVICES_CAMERAWIDTH=640 into a key that ConfigurationService.GetValue can look up.
 */
namespace ConfigurationService
{
    public static class SettingNames
    {
        public const string DEVICES_DOORSWITCH = "DEVICES_DOORSWITCH";
        public const string DEVICES_FINGERPRINTSCANNER = "DEVICES_FINGERPRINTSCANNER";
        public const string DEVICES_DP4500COMPARISONTHRESHOLD = "DEVICES_DP4500COMPARISONTHRESHOLD";
        public const string DEVICES_BARCODESCANNER = "DEVICES_BARCODESCANNER";
        public const string DEVICES_BILLVALIDATORREADER = "DEVICES_BILLVALIDATORREADER";
        public const string DEVICES_BILLVALIDATORPORT = "DEVICES_BILLVALIDATORPORT";
        public const string DEVICES_CAMERAHEIGHT = "DEVICES_CAMERAHEIGHT";
        public const string DEVICES_CAMERAWIDTH = "DEVICES_CAMERAWIDTH";
        public const string DEVICES_CASTLESTERMINAL = "DEVICES_CASTLESTERMINAL";
        public const string DEVICES_UPT1000PORT = "DEVICES_UPT1000PORT";
    }
}
