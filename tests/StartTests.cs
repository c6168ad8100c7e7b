using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

public class StartTests
{
    private static readonly string Program = Path.Combine(Tray.Root, "AlnoMexConnect", "bin", "Debug", "net48", "AlnoMexConnect.exe");
    private static readonly object Probe = new { c = "6f9619ff-8b86-d011-b42d-00c04fc964ff", q = 2 };

    [Fact]
    public void SelfTestOfTheBuiltProgramPasses()
    {
        string folder = Tray.Folder();
        using (var run = Tray.Start(Program, "--self-test", folder))
        {
            Assert.True(run.WaitForExit(60000));
            Assert.Equal(0, run.ExitCode);
        }
        Assert.StartsWith("PASS", File.ReadAllText(Path.Combine(folder, "VALIDACION-CONNECT.txt")));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void PrepareInstallsRegistersAndStartsTheInstalledCopyWhichThenRunsItself()
    {
        string folder = Tray.Folder(), before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        try
        {
            Assert.True(Startup.Prepare(new[] { "--background" }));
            Assert.Equal(Path.Combine(folder, "PrisaTo", "Connect", "AlnoMexConnect.exe"), Startup.InstallPath);
            Assert.True(File.Exists(Startup.InstallPath));
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Equal("\"" + Startup.InstallPath + "\" --background", run.GetValue("AlnoMex Connect"));
            // The installed copy finds itself at InstallPath (Prepare returns false there) and serves the bridge.
            for (int i = 0; i < 100 && !Tray.Answers(); i++) Thread.Sleep(200);
            Assert.True(Tray.Answers());
        }
        finally
        {
            foreach (string process in Directory.GetDirectories("/proc"))
                try { if (File.ReadAllText(Path.Combine(process, "cmdline")).Contains(folder)) System.Diagnostics.Process.GetProcessById(int.Parse(Path.GetFileName(process))).Kill(); }
                catch (Exception) { }
            for (int i = 0; i < 50 && Tray.Answers(); i++) Thread.Sleep(100);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", before);
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void RevokeRefusesATokenPairedBeforeIt()
    {
        string folder = Tray.Folder(), before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        try
        {
            using (var bridge = new Bridge())
            {
                int status;
                string token = (string)Tray.Http("POST", "/bridge/pair", Tray.Page, null, new { }, out status)["token"];
                Tray.Http("POST", "/x", Tray.Page, token, Probe, out status);
                Assert.Equal(200, status);
                bridge.Revoke();
                Tray.Http("POST", "/x", Tray.Page, token, Probe, out status);
                Assert.Equal(403, status);
            }
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", before); Directory.Delete(folder, true); }
    }
}
