using System.Collections;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

public class CalibrationTests
{
    private static void Reconnect(Tray tray) { tray.X(9, new { r = 1 }); tray.Connect(); }

    [Fact]
    public void StickRunAndSaveStoreTheCentreAndReachOfTheInput()
    {
        using (var tray = new Tray())
        {
            tray.Connect();
            var sticks = Tray.Part(tray.Run(3, new { s = "both" }), "sticks");
            Assert.True((bool)sticks["pending"] && (bool)sticks["applicable"]);
            Assert.Null(tray.Run(4)["problem"]);
            Reconnect(tray);
            Assert.Equal(Tray.Block(4, 3948, 148), tray.Backup()["axes"]);
        }
    }

    [Fact]
    public void TriggerRunAndSaveStoreTheTravelLessTheMargins()
    {
        using (var tray = new Tray())
        {
            tray.Connect();
            var triggers = Tray.Part(tray.Run(6, new { s = "both", a = 5, b = 10 }), "triggers");
            Assert.True((bool)triggers["pending"] && (bool)triggers["applicable"]);
            Assert.Null(tray.Run(7)["problem"]);
            Reconnect(tray);
            // Travel 120..3950: Low 120 + 5% of 3830, High 3950 - 10% of 3830.
            Assert.Equal(Tray.Block(2, 3567, 312), tray.Backup()["gatillos"]);
        }
    }

    [Fact]
    public void SeriesPadCalibratesItsTriggersThroughItsWorker()
    {
        using (var tray = new Tray("STUB_PAD_PID=0B12"))
        {
            Assert.True((bool)Tray.Part(tray.Connect(), "triggers")["available"]);
            var status = tray.Run(6, new { s = "both" });
            Assert.Null(status["problem"]);
            Assert.Equal(11, Tray.Part(status, "phase")["step"]);
            Assert.Null(tray.Run(8)["problem"]);
        }
    }

    [Fact]
    public void FailedOperationIsLoggedAndRecordedWithItsCommands()
    {
        using (var tray = new Tray("STUB_PAD_REACH=900"))
        {
            Directory.CreateDirectory(tray.Local("AlnoMexGaming", "Connect"));
            File.WriteAllText(tray.Local("AlnoMexGaming", "Connect", "registro-taller.activado"), "");
            tray.Connect();
            Assert.Equal("TRAVEL", tray.Run(3, new { s = "both" })["problem"]);
            Assert.Contains(" g TRAVEL operation=calibration", File.ReadAllText(tray.Local("PrisaTo", "Connect", "diagnostico.txt")));
            string session = Assert.Single(Directory.GetFiles(tray.Local("AlnoMexGaming", "Connect", "Sesiones"), "*.json"));
            var record = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 }.Deserialize<System.Collections.Generic.Dictionary<string, object>>(File.ReadAllText(session));
            Assert.Equal("TRAVEL", record["error"]);
            var first = (IDictionary)((ArrayList)record["knownCommands"])[0];
            Assert.Equal(0x1004, first["value"]);
            Assert.Equal(0x1002, first["index"]);
        }
    }

    [Fact]
    public void UnknownTargetsAndMarginsOutsideTheRangeAreRefused()
    {
        using (var tray = new Tray())
        {
            tray.Connect();
            Assert.Equal("TARGET", tray.Refused(3, new { s = "up" }));
            Assert.Equal("MARGINS", tray.Refused(6, new { s = "both", a = 21 }));
        }
    }
}
