using System;

namespace DeviceService.Devices
{
    public class MockFingerprintScanner : DeviceAbstract, iFingerprintScanner
    {
        /// <summary>
        /// Never raised, so consumers receive no scans from the mock.
        /// </summary>
        public event EventHandler<FingerprintData> FingerprintScanned;
    }
}
