using System;
using System.Collections;
using Xunit;

public class BridgeTests
{
    [Fact]
    public void PairingGivesTokensAndTheBridgeTakesOnlyItsTokenAndKnownOperations()
    {
        using (var tray = new Tray("--preview"))
        {
            Assert.NotEmpty(tray.Pair("http://127.0.0.1:43828"));
            tray.Pair();
            int status;
            Tray.Http("POST", "/x", Tray.Page, "0" + tray.Token, new { c = Guid.NewGuid(), q = 2 }, out status);
            Assert.Equal(403, status);
            Assert.Equal("REQUEST", tray.Refused(16));
            Assert.False((bool)tray.X(2)["connected"]);
        }
    }

    [Fact]
    public void PresenceCountsThePadAndNamesItFromTheCatalogue()
    {
        using (var tray = new Tray())
        {
            tray.Pair();
            var presence = tray.X(10);
            Assert.Equal(1, presence["count"]);
            Assert.Equal(95, ((string)presence["fingerprint"]).Length);
            var detected = (IDictionary)Assert.Single((ArrayList)presence["detected"]);
            Assert.Equal(746, detected["productId"]);
            Assert.Equal("Xbox One S / One X (1708)", detected["name"]);
        }
    }

    [Fact]
    public void ConnectReadsTheDeviceAndBacksUpItsBlocks()
    {
        using (var tray = new Tray("STUB_PAD_FIRMWARE=5.9.2709.0"))
        {
            var device = Tray.Part(tray.Connect(), "device");
            Assert.Equal(1118, device["vendorId"]);
            Assert.Equal(746, device["productId"]);
            Assert.Equal("3039373330303937", device["serialNumber"]);
            Assert.Equal("5.9.2709.0", device["firmware"]);
            Assert.Equal("Xbox One S / One X (1708)", device["model"]);
            var backup = tray.Backup();
            Assert.Equal(Tray.Block(4, 3900, 200), backup["axes"]);
            Assert.Equal(Tray.Block(2, 3800, 300), backup["gatillos"]);
        }
    }

    [Fact]
    public void ConnectWithTwoPadsEndsInOneDevice()
    {
        using (var tray = new Tray("STUB_PAD_COUNT=2"))
        {
            tray.Pair();
            var status = tray.Run(1);
            Assert.False((bool)status["connected"]);
            Assert.Equal("ONE_DEVICE", status["problem"]);
        }
    }

    [Fact]
    public void InputReadsSlotZeroAndRumbleTakesOnlyZeroToOne()
    {
        using (var tray = new Tray("STUB_PAD_CENTER=2048,2048,3072,2048"))
        {
            tray.Connect();
            var pad = (IDictionary)Assert.Single((ArrayList)tray.X(11)["inputs"]);
            Assert.Equal(0, pad["index"]);
            Assert.Equal(0.5, Convert.ToDouble(pad["rx"]), 3);
            Assert.Equal(7 / 255.0, Convert.ToDouble(pad["lt"]), 6);
            Assert.Equal(true, tray.X(12, new { l = 0.5, r = 1 })["ok"]);
            Assert.Equal("REQUEST", tray.Refused(12, new { l = 2, r = 0 }));
        }
    }

    [Fact]
    public void ResetDisconnects()
    {
        using (var tray = new Tray())
        {
            tray.Connect();
            var status = tray.X(9, new { r = 1 });
            Assert.False((bool)status["connected"]);
            Assert.Null(status["device"]);
        }
    }
}
