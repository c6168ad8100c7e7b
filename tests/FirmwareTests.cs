using System;
using System.IO;
using System.Text;
using Xunit;

public class FirmwareTests
{
    private static readonly string Host = Path.Combine(Tray.Root, "Firmware-Host", "bin", "Debug", "net48", "Firmware-Host.exe");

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
        var image = new byte[1171712];
        using (var writer = new BinaryWriter(new MemoryStream(image)))
        {
            writer.Write(Encoding.ASCII.GetBytes("rdhm")); writer.Write(1u); writer.Write((ushort)0x045E); writer.Write((ushort)0x02EA);
            foreach (ushort part in new ushort[] { 5, 23, 6, 0 }) writer.Write(part);
            writer.Seek(28, SeekOrigin.Begin); writer.Write(1u);
            writer.Seek(64, SeekOrigin.Begin); writer.Write(2u); writer.Write(0u); writer.Write(128u); writer.Write((uint)image.Length - 128);
        }
        File.WriteAllBytes(package, image);
        using (var inspect = Tray.Start(Host, "--inspect", folder, "STUB_PAD_FIRMWARE=5.21.3242.0"))
        {
            Assert.Equal("{\"event\":\"ready\",\"pid\":746,\"firmware\":\"5.21.3242.0\"}", inspect.StandardOutput.ReadLine());
            Assert.True(inspect.WaitForExit(30000));
            Assert.Equal(0, inspect.ExitCode);
        }
        using (var test = Tray.Start(Host, "--test \"" + package + "\"", folder))
        {
            Assert.Equal("{\"event\":\"error\",\"stage\":\"native-service\",\"error\":\"La huella del paquete no coincide con la referencia oficial revisada.\"}", test.StandardOutput.ReadLine());
            Assert.True(test.WaitForExit(30000));
            Assert.Equal(1, test.ExitCode);
        }
        Directory.Delete(folder, true);
    }
}
