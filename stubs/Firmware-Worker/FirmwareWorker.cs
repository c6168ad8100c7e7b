// Stand-in for the embedded Firmware-Worker.exe that Firmware-Host runs: identifies the pad from the
// STUB_PAD_* variables (see README, stand-ins). Only --inspect is stood in.
using System;

internal static class FirmwareWorker
{
    private static string Env(string name, string fallback)
    {
        string value = Environment.GetEnvironmentVariable(name);
        return string.IsNullOrEmpty(value) ? fallback : value;
    }

    private static int Main(string[] args)
    {
        if (args.Length != 1 || args[0] != "--inspect") return 1;
        Console.WriteLine("{\"event\":\"ready\",\"pid\":" + Convert.ToInt32(Env("STUB_PAD_PID", "02EA"), 16) + ",\"firmware\":\"" + Env("STUB_PAD_FIRMWARE", "5.17.3202.0") + "\"}");
        return 0;
    }
}
