// Stand-in for the embedded Firmware-Worker.exe that Firmware-Host runs, and, run with no arguments,
// for its NativeFirmwareHealth.exe (the same build, embedded twice): identifies the pad from the
// STUB_PAD_* variables (see README, stand-ins), and for --update goes through the image without
// writing any device.
using System;
using System.IO;

internal static class FirmwareWorker
{
    private static string Env(string name, string fallback)
    {
        string value = Environment.GetEnvironmentVariable(name);
        return string.IsNullOrEmpty(value) ? fallback : value;
    }

    private static int Main(string[] args)
    {
        bool update = args.Length == 2 && args[0] == "--update";
        if (!update && args.Length != 0 && (args.Length != 1 || args[0] != "--inspect")) return 1;
        Console.WriteLine("{\"event\":\"ready\",\"pid\":" + Convert.ToInt32(Env("STUB_PAD_PID", "02EA"), 16) + ",\"firmware\":\"" + Env("STUB_PAD_FIRMWARE", "5.17.3202.0") + "\"}");
        if (!update) return 0;
        if (Console.ReadLine() != "CONFIRM") return 1;
        byte[] image = File.ReadAllBytes(args[1]);
        Console.WriteLine("{\"event\":\"started\"}");
        for (int done = 0; done < image.Length; )
        {
            done = Math.Min(image.Length, done + 65536);
            Console.WriteLine("{\"event\":\"progress\",\"percent\":" + (long)done * 100 / image.Length + ",\"component\":0}");
        }
        Console.WriteLine("{\"event\":\"result\",\"status\":0,\"component\":0,\"error\":0}");
        return 0;
    }
}
