/*
 * Tests the bill validator against the MPOST Acceptor class. It checks which inserted bills become
 * BillInserted events, how acceptor faults reach DeviceServiceAlert as subjects, and how the port
 * is found through the WMI listing when no port setting is given. Both tests share the service
 * field. Start builds the validator, subscribes to both event sources, adds the validator and
 * starts everything.
 */
using System.Collections.Generic;
using DeviceService.Devices;
using MPOST;
using Xunit;

namespace DeviceService.Tests
{
    public class BillValidatorTests
    {
        private readonly DeviceService service = new DeviceService();
        private readonly List<string> events = new List<string>();

        private iBillValidator Start(params string[] settings)
        {
            var validator = BillValidator.Factory(Hardware.Settings(settings), service);
            validator.BillInserted += (s, e) => events.Add(e.DocumentType + " " + e.Denomination);
            service.DeviceServiceAlert += (s, a) => events.Add(a.Subject);
            service.AddDevice(validator);
            service.StartAll();
            return validator;
        }

        [Fact]
        public void EnabledBillIsStackedOthersAreNotAndAlertsComeOut()
        {
            var validator = Start("DEVICES_BILLVALIDATORREADER=MEIUnison", "DEVICES_BILLVALIDATORPORT=COM24");
            var acceptor = Acceptor.OnPort("COM24");
            // Once the validator opens the acceptor, the acceptor is expected to stack bills by
            // itself.
            Assert.True(acceptor.AutoStack);

            // Worked sequence: the 20 inserted before enabling and the 100 inserted after
            // disabling give nothing, and the 2 gives nothing either. So only the enabled 20
            // yields "Bill 20", and the four faults follow as alerts in the order they happened.
            acceptor.InsertBill(20);
            validator.EnableAcceptance();
            acceptor.InsertBill(2);
            acceptor.InsertBill(20);
            acceptor.Jam();
            acceptor.Cheat();
            acceptor.RemoveCashBox();
            acceptor.AttachCashBox();
            validator.DisableAcceptance();
            acceptor.InsertBill(100);
            service.StopAll();

            Assert.Equal(new[] { "Bill 20", "JammedBillDetected", "Cheated", "CashBoxRemoved", "CashBoxAttached" }, events);
            // StopAll is expected to close the port, leaving no acceptor on COM24.
            Assert.Null(Acceptor.OnPort("COM24"));
        }

        [Fact]
        public void WithoutThePortSettingTheValidatorIsFoundThroughTheListing()
        {
            // With no port setting, the expected port COM25 can only come from this caption.
            Hardware.Listing(@"USB\VID_0BED&PID_1101\1|MEI USB Serial (COM25)");

            var validator = Start("DEVICES_BILLVALIDATORREADER=MEIUnison");

            Assert.IsType<AE281U5M>(validator);
            Assert.True(validator.Status());
            Assert.NotNull(Acceptor.OnPort("COM25"));
            service.StopAll();
        }
    }
}
