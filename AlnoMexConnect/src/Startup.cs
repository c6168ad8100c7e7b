using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

internal static class Startup
{
    internal static string InstallPath
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrisaTo", "Connect", "AlnoMexConnect.exe"); }
    }

    /// <summary>
    /// Installs this copy, registers the installed one to start at sign-in with --background and
    /// starts it with the same arguments. Returns false when this copy already is the installed one.
    /// </summary>
    internal static bool Prepare(string[] args)
    {
        string current = Assembly.GetExecutingAssembly().Location;
        if (string.Equals(Path.GetFullPath(current), Path.GetFullPath(InstallPath), StringComparison.OrdinalIgnoreCase)) return false;
        Directory.CreateDirectory(Path.GetDirectoryName(InstallPath));
        File.Copy(current, InstallPath, true);
        using (RegistryKey run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            run.SetValue("AlnoMex Connect", "\"" + InstallPath + "\" --background");
        Process.Start(new ProcessStartInfo(InstallPath, string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\""))) { UseShellExecute = false });
        return true;
    }
}
