using System;
using System.IO;
using Xunit;

public class FirmwareTests
{
    private static readonly string Host = Path.Combine(Tray.Root, "002_part", "bin", "Debug", "net48", "Firmware-Host.exe");

    [Fact]
    public void CheckOfAPadOnTheReviewedVersionIsUpToDateAndJournaled()
    {
        using (var tray = new Tray("STUB_PAD_FIRMWARE=5.23.6.0"))
        {
            tray.Pair();
            var state = tray.Firmware();
            Assert.Equal("up-to-date", state["phase"]);
            Assert.Equal("5.23.6.0", state["current"]);
            Assert.Contains("\"phase\":\"up-to-date\"", File.ReadAllText(tray.Local("PrisaTo", "Connect", "firmware-last-session.json")));
        }
    }

    [Fact]
    public void CheckOfAModelTheHelperCannotQueryEndsIdentified()
    {
        using (var tray = new Tray("STUB_PAD_PID=028E"))
        {
            tray.Pair();
            var state = tray.Firmware();
            Assert.Equal("identified", state["phase"]);
            Assert.Equal(654, state["identifiedPid"]);
        }
    }

    [Fact]
    public void WriteWithoutAPreparedPackageIsRefused()
    {
        using (var tray = new Tray())
        {
            tray.Pair();
            Assert.Equal("REQUEST", tray.Refused(15, new { hash = new string('a', 64) }));
        }
    }

    [Fact]
    public void FirmwareHostInspectsThePadAndRefusesAPackageThatIsNotTheReviewedOne()
    {
        string folder = Tray.Folder(), package = Path.Combine(folder, "firmware.bin");
        File.WriteAllBytes(package, new byte[4096]);
        using (var inspect = Tray.Start(Host, "--inspect", folder, "STUB_PAD_FIRMWARE=5.21.3242.0"))
        {
            Assert.Equal("{\"event\":\"ready\",\"pid\":746,\"firmware\":\"5.21.3242.0\"}", inspect.StandardOutput.ReadLine());
            Assert.True(inspect.WaitForExit(30000));
            Assert.Equal(0, inspect.ExitCode);
        }
        using (var test = Tray.Start(Host, "--test \"" + package + "\"", folder))
        {
            Assert.Contains("\"event\":\"error\"", test.StandardOutput.ReadLine());
            Assert.True(test.WaitForExit(30000));
            Assert.Equal(1, test.ExitCode);
        }
        Directory.Delete(folder, true);
    }
}
