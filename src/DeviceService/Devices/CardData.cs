/*
 * Carries one card read to CardRead subscribers: raw and masked track strings, key serial and
 * transmission data, the fallback state, the contactless flag, and brand, application, AID and EMV
 * tag strings.
 */
namespace DeviceService.Devices
{
    public class CardData
    {
        public string Track1 { get; set; }
        public string Track1Masked { get; set; }
        public string Track2 { get; set; }
        public string Track2Masked { get; set; }
        public string Track3 { get; set; }
        public string Track3Masked { get; set; }
        public string KeySerialNumber { get; set; }
        public string KeyTransmissionBlock { get; set; }
        public FallBackStatus Fallback { get; set; }
        public bool Contactless { get; set; }
        public string Brand { get; set; }
        public string Application { get; set; }
        public string Aid { get; set; }
        public string EmvTags { get; set; }
    }
}
