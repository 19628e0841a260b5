/*
 * Tests the HeartlandE3 reader over a socat pair. At start the reader is expected to send a 4-byte
 * request and take its serial number from the reply. It then parses each swipe frame into
 * CardData, including a frame split across two writes. The constructor is expected to throw when
 * the listing has no matching device.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using DeviceService.Devices;
using Xunit;

namespace DeviceService.Tests
{
    public class HeartlandE3Tests
    {
        [Fact]
        public void ReaderGivesItsSerialNumberAtStartThenEachSwipeAsCardData()
        {
            using (var pair = new SerialPair("COM22"))
            {
                Hardware.Listing(@"USB\VID_6352&PID_215C\1|USB Serial Device (COM22)");
                var service = new DeviceService();
                var reader = new HeartlandE3();
                var reads = new BlockingCollection<CardData>();
                reader.CardRead += (s, card) => reads.Add(card);
                service.AddDevice(reader);

                // The device side reads on its own task before StartAll, because the serial number
                // is asserted as soon as StartAll returns. The reply must therefore already be
                // sent and handled by then.
                var request = Task.Run(() =>
                {
                    var bytes = pair.Read(4);
                    pair.Send("\u0006\u0000\u000C" + "E3M1234567AB");
                    return bytes;
                });
                service.StartAll();

                Assert.Equal(new byte[] { 0xC2, 0x00, 0x01, 0x73 }, request.Result);
                Assert.Equal("E3M1234567AB", reader.GetSerialNumber());
                Assert.True(reader.Status());

                // Fields are separated by '|'. The asserts take masked track 1 from the first
                // field, Track1 from the second, masked track 2 from the fourth, Track2 from the
                // fifth, and the key transmission block from the tenth.
                pair.Send("\x02%B4111********1111^TEST/CARD^2512?|ENC1|x|;4111********1111=2512?|ENC2|5|6|7|8|KTB99|");
                Assert.True(reads.TryTake(out var card, 3000));
                Assert.Equal("ENC1", card.Track1);
                Assert.Equal("%B4111********1111^TEST/CARD^2512?", card.Track1Masked);
                Assert.Equal("ENC2", card.Track2);
                Assert.Equal(";4111********1111=2512?", card.Track2Masked);
                Assert.Equal("KTB99", card.KeyTransmissionBlock);

                // The frame is cut inside track 2 and sent in two writes 200 ms apart. One
                // CardData is expected, with both halves joined.
                pair.Send("\x02%B5500********0004^SPLIT/CARD^2612?|ENC3|x|;5500");
                Thread.Sleep(200);
                pair.Send("********0004=2612?|ENC4|5|6|7|8|KTB77|");
                Assert.True(reads.TryTake(out card, 3000));
                Assert.Equal("%B5500********0004^SPLIT/CARD^2612?", card.Track1Masked);
                Assert.Equal("ENC4", card.Track2);
                Assert.Equal("KTB77", card.KeyTransmissionBlock);
                service.StopAll();
            }
        }

        [Fact]
        public void NoListedReaderMakesTheConstructorThrow()
        {
            // Only a device with another id is listed, so no reader port can be found.
            Hardware.Listing(@"USB\VID_1EAB&PID_1D06\1|USB Serial Device (COM7)");

            Assert.Throws<Exception>(() => new HeartlandE3());
        }
    }
}
