/*
 * Tests the Dynascan card reader against the MTSCRA class. A swipe becomes CardData while a reader
 * is attached, detaching clears the serial number and Status, and construction fails when no
 * reader is attached. xUnit disposes the class after each test, so clearing the static Attached
 * list keeps devices from leaking between tests.
 */
using System;
using System.Collections.Generic;
using DeviceService.Devices;
using MTLIB;
using MTSCRANET;
using Xunit;

namespace DeviceService.Tests
{
    public class DynascanTests : IDisposable
    {
        public void Dispose()
        {
            MTSCRA.Attached.Clear();
        }

        [Fact]
        public void SwipeGivesTheCardDataTheReaderSentUntilTheReaderIsDisconnected()
        {
            var device = new MTDeviceInformation { Serial = "B5A2C0F" };
            MTSCRA.Attached.Add(device);
            var service = new DeviceService();
            var reader = new Dynascan();
            var reads = new List<CardData>();
            reader.CardRead += (s, card) => reads.Add(card);
            service.AddDevice(reader);
            service.StartAll();

            Assert.Equal("B5A2C0F", reader.GetSerialNumber());
            Assert.True(reader.Status());

            MTSCRA.Swipe(new MTCardData { Track1 = "T1", Track1Masked = "%B4111********1111^CARD/TEST^2512?", Track2 = "T2", Track2Masked = ";411111*********1111=2512?", KSN = "FFFF9876" });

            var card = Assert.Single(reads);
            Assert.Equal("T1", card.Track1);
            Assert.Equal("%B4111********1111^CARD/TEST^2512?", card.Track1Masked);
            Assert.Equal("T2", card.Track2);
            // The masked track 2 is expected back reshaped: 9 asterisks were sent and 6 come out.
            Assert.Equal(";411111******1111=2512?", card.Track2Masked);
            Assert.Equal("FFFF9876", card.KeySerialNumber);

            MTSCRA.Detach(device);
            Assert.Equal("", reader.GetSerialNumber());
            Assert.False(reader.Status());
            // A swipe after detaching is expected to add nothing.
            MTSCRA.Swipe(new MTCardData { Track2 = "T2" });
            Assert.Single(reads);
        }

        [Fact]
        public void NoAttachedReaderMakesTheConstructorThrow()
        {
            Assert.Throws<Exception>(() => new Dynascan());
        }
    }
}
