/*
 * Tests the factories that turn settings into devices. Values match device names regardless of
 * case (VE1015234, meiunison). A missing or empty value gives a mock silently. An unknown value,
 * or a device that cannot be found, gives the mock plus one alert. Typed settings either convert
 * or throw. The constructor empties the WMI listing and collects each alert body in order.
 */
using System.Collections.Generic;
using System.Linq;
using ConfigurationService;
using DeviceService.Devices;
using DPUruNet;
using Xunit;

namespace DeviceService.Tests
{
    public class FactoryTests
    {
        private readonly DeviceService service = new DeviceService();
        private readonly List<string> alerts = new List<string>();

        public FactoryTests()
        {
            service.DeviceServiceAlert += (s, a) => alerts.Add(a.Body);
            Hardware.Listing();
        }

        [Fact]
        public void SettingPicksItsDevice()
        {
            var settings = Hardware.Settings("DEVICES_DOORSWITCH=VE1015234", "DEVICES_BILLVALIDATORREADER=meiunison", "DEVICES_BILLVALIDATORPORT=COM9");
            // The door-switch factory is expected to find this board among the service's devices.
            service.AddDevice(new VE1015234());

            Assert.IsType<VE1015234DoorSwitch>(DoorSwitch.Factory(settings, service));
            Assert.IsType<AE281U5M>(BillValidator.Factory(settings, service));
            Assert.Equal("EmguCapture", Camera.Factory(settings, service).GetType().Name);
            Assert.Empty(alerts);
        }

        [Fact]
        public void MissingOrEmptySettingGivesTheDefaultDeviceWithoutAlert()
        {
            var settings = Hardware.Settings("DEVICES_BARCODESCANNER=");

            Assert.IsType<MockDoorSwitch>(DoorSwitch.Factory(settings, service));
            Assert.IsType<MockFingerprintScanner>(FingerprintScanner.Factory(settings, service));
            Assert.IsType<MockBarcodeScanner>(BarcodeScanner.Factory(settings, service));
            Assert.IsType<MockBillValidator>(BillValidator.Factory(settings, service));
            Assert.IsType<MockCastlesTerminal>(CastlesTerminal.Factory(settings, service));
            Assert.Empty(alerts);
        }

        [Fact]
        public void ValueNamingNoKnownDeviceGivesTheMockAndAnAlert()
        {
            var settings = Hardware.Settings("DEVICES_BARCODESCANNER=42", "DEVICES_DOORSWITCH=honeywell");

            Assert.IsType<MockBarcodeScanner>(BarcodeScanner.Factory(settings, service));
            Assert.IsType<MockDoorSwitch>(DoorSwitch.Factory(settings, service));
            // One alert per factory call, in call order; the wording differs between the two
            // factories.
            Assert.Equal(new[] { "BarcodeScanner ConfigFailure - Configuration unrecognized 42", "DoorSwitch Failed - Failed to initialize honeywell" }, alerts);
        }

        [Fact]
        public void DeviceThatCannotBeFoundGivesTheMockAndAFailureAlert()
        {
            // With an empty listing and no attached reader, none of the named devices can be
            // found. UPT1000 also lacks its port setting, so its alert names the missing COM port.
            var settings = Hardware.Settings("DEVICES_BARCODESCANNER=Motorola", "DEVICES_FINGERPRINTSCANNER=dp4500", "DEVICES_CASTLESTERMINAL=UPT1000");

            Assert.IsType<MockBarcodeScanner>(BarcodeScanner.Factory(settings, service));
            Assert.IsType<MockFingerprintScanner>(FingerprintScanner.Factory(settings, service));
            Assert.IsType<MockCastlesTerminal>(CastlesTerminal.Factory(settings, service));
            Assert.Equal(new[] { "BarcodeScanner Failure - Failed to initialize", "FingerprintScanner Failure - Failed to initialize dp4500", "CastlesTerminal ConfigFailure - Missing COM Port UPT1000" }, alerts);
        }

        [Fact]
        public void ThresholdAndCameraSizeSettingsAreRead()
        {
            // Routes NLog messages to memory so the factories' log lines can be checked
            // afterwards.
            var log = Hardware.Log();
            var reader = new Reader("U.are.U 4500", 500);
            Reader.Attached.Add(reader);
            try
            {
                Assert.IsType<DP4500>(FingerprintScanner.Factory(Hardware.Settings("DEVICES_FINGERPRINTSCANNER=dp4500", "DEVICES_DP4500COMPARISONTHRESHOLD=2500"), service));
                // -1 is expected to be rejected with a fallback to 10000, while 2500 is accepted.
                Assert.IsType<DP4500>(FingerprintScanner.Factory(Hardware.Settings("DEVICES_FINGERPRINTSCANNER=dp4500", "DEVICES_DP4500COMPARISONTHRESHOLD=-1"), service));
                // Height 480 and width 800 are expected in the log in HxW order.
                Camera.Factory(Hardware.Settings("DEVICES_CAMERAHEIGHT=480", "DEVICES_CAMERAWIDTH=800"), service);
            }
            finally
            {
                Reader.Attached.Remove(reader);
            }

            Assert.Contains(log.Logs, l => l.EndsWith("setting comparison score match threshold: 2500"));
            Assert.Contains(log.Logs, l => l.Contains("threshold: -1 Not within acceptable range") && l.EndsWith("defaulting to 10000"));
            Assert.Contains("Camera loading config HxW 480x800, selecting device", log.Logs);
        }

        [Fact]
        public void ConfigurationConvertsOrThrows()
        {
            var settings = Hardware.Settings("DEVICES_CAMERAHEIGHT=480", "DEVICES_CAMERAWIDTH=wide", "DEVICES_BARCODESCANNER=jadak_je223");

            // Worked values: "480" converts to 480; "jadak_je223" parses to the enum value
            // regardless of case; an absent name returns the default 7. "wide" cannot become an
            // int, so a FormatException, or a subclass of it, is expected instead of the default
            // 640.
            Assert.Equal(480, settings.GetValue(SettingNames.DEVICES_CAMERAHEIGHT, 360));
            Assert.Equal(barcodeScannerTypes.Jadak_JE223, settings.GetValue(SettingNames.DEVICES_BARCODESCANNER, barcodeScannerTypes.None));
            Assert.Equal(7, settings.GetValue(SettingNames.DEVICES_UPT1000PORT, 7));
            Assert.ThrowsAny<System.FormatException>(() => settings.GetValue(SettingNames.DEVICES_CAMERAWIDTH, 640));
        }
    }
}
