/*
 * Drives an IngenicoUC285 reader through a DeviceService by writing parameters and tags into
 * RBA_API, then calling RBA_API.pinpadHandler with a message id, so each helper plays one message
 * from the pin pad. The constructor registers the reader, subscribes two lists to its CardRead and
 * CardReadError events, and starts the service. Each test then sends messages in a fixed order and
 * checks what those lists collected. Parameters and tags must be set before the handler call,
 * because the assertions show the reader taking its values from them. xUnit builds a new instance
 * for each test, so the lists and the service start empty every time, and Dispose stops the
 * service.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DeviceService.Devices;
using RBA_SDK;
using Xunit;

namespace DeviceService.Tests
{
    public class IngenicoUC285Tests : IDisposable
    {
        private readonly DeviceService service = new DeviceService();
        private readonly IngenicoUC285 reader;
        /// <summary>
        /// The event handlers attached in the constructor fill these lists in the order the events
        /// are raised. Tests compare them whole or by index.
        /// </summary>
        private readonly List<CardData> reads = new List<CardData>();
        private readonly List<CardReadErrorTypes> errors = new List<CardReadErrorTypes>();

        public IngenicoUC285Tests()
        {
            // The device listing is set before the reader is constructed and started.
            Hardware.Listing(@"USBVCOM\VID_0B00&PID_0057\1|Ingenico iUC285 (COM23)");
            reader = new IngenicoUC285();
            // GetSerialNumber and GetMfgSerialNumber read these two values back in the first test.
            RBA_API.SetParam(PARAMETER_ID.ID_PP_SERIAL_NO, "1234567UN890123");
            RBA_API.SetParam(PARAMETER_ID.ID_PP_MERCHANT_ID, "87654321");
            reader.CardRead += (s, card) => reads.Add(card);
            reader.CardReadError += (s, error) => errors.Add(error);
            service.AddDevice(reader);
            service.StartAll();
        }

        public void Dispose()
        {
            service.StopAll();
        }

        /// <summary>
        /// Sets every completion field, including a fixed masked track 1, before raising the
        /// completion response. The empty defaults leave no encrypted data and no masked track 2.
        /// </summary>
        private static void Complete(string result, string cardType, string encryptedData = "", string track2Masked = "")
        {
            RBA_API.SetParam(PARAMETER_ID.ID_TRANSRESP_RESULTCODE, result);
            RBA_API.SetParam(PARAMETER_ID.ID_TRANSRESP_TRANSACTIONTYPE, cardType);
            RBA_API.SetParam(PARAMETER_ID.ID_TRANSRESP_ENCDATA, encryptedData);
            RBA_API.SetParam(PARAMETER_ID.ID_TRANSRESP_TRACK1MASKEDDATA, "%B4111********1111^CARD/TEST^2512?");
            RBA_API.SetParam(PARAMETER_ID.ID_TRANSRESP_TRACK2MASKEDDATA, track2Masked);
            RBA_API.pinpadHandler(MESSAGE_ID.ID_RSP_COMPLETIONRESP);
        }

        /// <summary>
        /// Plays a swipe. The card data block fields and the KSN are set first, then a successful
        /// ("0") completion of type "M" carries the raw track as masked track 2. The second test
        /// sees that track wrapped as ";...?" and KSN0001 as KeyTransmissionBlock.
        /// </summary>
        private static void SwipeCardDataBlock(string track2)
        {
            RBA_API.SetParam(PARAMETER_ID.ID_RECEIVED_DEVICE_ID, "4");
            RBA_API.SetParam(PARAMETER_ID.ID_CARDDATABLOCK_STATUS, "0");
            RBA_API.SetParam(PARAMETER_ID.ID_PP_KSN, "KSN0001");
            Complete("0", "M", track2Masked: track2);
        }

        /// <summary>
        /// Adds each tag to RBA_API in the given order, then raises a single info response that
        /// carries them all.
        /// </summary>
        private static void InfoResponse(params (int Tag, byte[] Data)[] tags)
        {
            foreach (var tag in tags)
            {
                RBA_API.AddTag(tag.Tag, tag.Data);
            }
            RBA_API.pinpadHandler(MESSAGE_ID.ID_RSP_INFORESP);
        }

        private static void Pop(string status)
        {
            RBA_API.SetParam(PARAMETER_ID.ID_PP_STATUS, status);
            RBA_API.pinpadHandler(MESSAGE_ID.ID_RSP_POP);
        }

        /// <summary>
        /// Shared by the tap test and the chip-insert test. Only tags 9F06 and 50 show up in
        /// EmvTags; tag 57 feeds Track2Masked and tag FF21 feeds KeySerialNumber.
        /// </summary>
        private static readonly (int, byte[])[] visaTags =
        {
            (0x9F06, new byte[] { 0xA0, 0x00, 0x00, 0x00, 0x03, 0x10, 0x10 }),
            (0x50, Encoding.ASCII.GetBytes("VISA")),
            (0x57, new byte[] { 0x41, 0x11, 0x11, 0x11, 0x11, 0x11, 0x11, 0x11, 0xD2, 0x51, 0x22, 0x01 }),
            (0xFF21, Encoding.ASCII.GetBytes("KSN0002"))
        };

        [Fact]
        public void SwipeWithEncryptedDataGivesItsTracksAndKsn()
        {
            Assert.Equal("1234567UN890123", reader.GetSerialNumber());
            Assert.Equal("87654321", reader.GetMfgSerialNumber());

            // Worked example: the fourth colon-separated field, TRACK1ENCRYPTED0TRACK2ENCRYPTED,
            // is expected to split after 16 characters. That gives track 1 TRACK1ENCRYPTED0 and
            // track 2 TRACK2ENCRYPTED, with FFFF0001 as the key serial number.
            Complete("0", "M", "FFFF0001:4:x:TRACK1ENCRYPTED0TRACK2ENCRYPTED", "4111********1111=2512");

            var card = Assert.Single(reads);
            Assert.Equal("FFFF0001", card.KeySerialNumber);
            Assert.Equal("TRACK1ENCRYPTED0", card.Track1);
            Assert.Equal("TRACK2ENCRYPTED", card.Track2);
            Assert.Equal("4111********1111=2512", card.Track2Masked);
            Assert.Equal(FallBackStatus.NONE, card.Fallback);
        }

        [Fact]
        public void ChipCardSwipeIsRefusedUntilTheChipFailsThenReadWithItsFallback()
        {
            // With no fallback state the swipe is refused, giving one MSR_USE_CHIP error and no
            // read.
            SwipeCardDataBlock("4111111111111111=2512201000");
            Assert.Equal(new[] { CardReadErrorTypes.MSR_USE_CHIP }, errors);

            // A failed "S" completion adds a second error and sets the reader's fallback. The next
            // identical swipe is then accepted and copies that fallback into the card.
            Complete("1", "S");
            Assert.Equal(CardReadErrorTypes.EMV_READ_FAILURE, errors[1]);
            Assert.Equal(FallBackStatus.CHIP_FAILED_PREV_SUCCESS, reader.FallBack);

            SwipeCardDataBlock("4111111111111111=2512201000");
            var card = Assert.Single(reads);
            Assert.Equal(FallBackStatus.CHIP_FAILED_PREV_SUCCESS, card.Fallback);
            Assert.Equal("VISA", card.Brand);
            Assert.Equal("KSN0001", card.KeyTransmissionBlock);
            Assert.Equal(";4111111111111111=2512201000?", card.Track2Masked);

            // After the fallback is cleared and MSR fallback is enabled, a different track reads
            // with no fallback and the brand MASTERCARD. The error count staying at two shows that
            // neither later swipe added an error.
            reader.FallBack = FallBackStatus.NONE;
            reader.MsrFallbackEnabled = true;
            SwipeCardDataBlock("5500000000000004=2512101000");
            Assert.Equal(FallBackStatus.NONE, reads[1].Fallback);
            Assert.Equal("MASTERCARD", reads[1].Brand);
            Assert.Equal(2, errors.Count);
        }

        [Fact]
        public void TapTagsGiveAidBrandAndEmvTags()
        {
            // A successful "q" completion alone raises no read; the card comes from the info
            // response that follows it.
            Complete("0", "q");
            InfoResponse(visaTags);

            var card = Assert.Single(reads);
            Assert.True(card.Contactless);
            Assert.Equal("A0000000031010", card.Aid);
            Assert.Equal("VISA", card.Brand);
            Assert.Equal("VISA", card.Application);
            Assert.Equal("KSN0002", card.KeySerialNumber);
            Assert.Equal(";4111111111111111=2512201?", card.Track2Masked);
            // Each entry is the tag, a one-byte length and the value, all in hex: 9F06 with 07
            // bytes, then 50 with 04 bytes.
            Assert.Equal("9F0607A0000000031010" + "500456495341", card.EmvTags);
        }

        [Fact]
        public void ChipInsertWaitsForRemovalBeforeCardRead()
        {
            // The info response that arrives after status 18 is held back, and the read is raised
            // only when status 00 follows.
            Pop("18");
            InfoResponse(visaTags);
            Assert.Empty(reads);

            Pop("00");
            Assert.Equal("A0000000031010", Assert.Single(reads).Aid);
        }

        [Fact]
        public void MsdTapIsReadOnlyOnceMsdIsSet()
        {
            // Without SetMSD(true), a "C" completion gives MSR_READ_FAILURE and no read.
            // Afterwards the same data reads, with the whole fourth field taken as track 2.
            Complete("0", "C", "FFFF0003:2:x:TRACK2ENCRYPTED");
            Assert.Equal(new[] { CardReadErrorTypes.MSR_READ_FAILURE }, errors);

            reader.SetMSD(true);
            Complete("0", "C", "FFFF0003:2:x:TRACK2ENCRYPTED");
            var card = Assert.Single(reads);
            Assert.True(card.Contactless);
            Assert.Equal("TRACK2ENCRYPTED", card.Track2);
        }

        [Fact]
        public void ContactlessDeclineAndChipErrorsAreReported()
        {
            // Three messages produce three errors in the same order. Tag 1012 with 04 gives a
            // normal decline, and tags 1003 with 1010 give a chip fallback. The failed "q"
            // completion gives a contactless read failure and sets the fallback.
            InfoResponse((0x1012, Encoding.ASCII.GetBytes("04")));
            InfoResponse((0x1003, Encoding.ASCII.GetBytes("E")), (0x1010, Encoding.ASCII.GetBytes("CNSUP")));
            Complete("1", "q");

            Assert.Equal(new[] { CardReadErrorTypes.EMVCL_NORMAL_DECLINE, CardReadErrorTypes.CHIP_FALLBACK_MSR, CardReadErrorTypes.EMVCL_READ_FAILURE }, errors);
            Assert.Equal(FallBackStatus.CHIP_FAILED_PREV_SUCCESS, reader.FallBack);
            Assert.Empty(reads);
        }
    }
}
