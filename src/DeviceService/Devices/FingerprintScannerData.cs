namespace DeviceService.Devices
{
    /// <summary>
    /// Both values are typed as object, so consumers must cast to the types named below.
    /// </summary>
    public class FingerprintData
    {
        /// <summary>
        /// A DPUruNet.Fmd
        /// </summary>
        public object Fmd { get; set; }

        /// <summary>
        /// A DPUruNet.Fid
        /// </summary>
        public object Fid { get; set; }
    }
}
