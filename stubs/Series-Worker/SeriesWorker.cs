// Stand-in for the embedded Series-Worker.exe that SeriesTriggers runs: the Series X|S pad's own
// trigger calibration, answered from the STUB_PAD_* variables (see README, stand-ins).
using System;
using System.Diagnostics;

internal static class SeriesWorker
{
    private static string Env(string name, string fallback)
    {
        string value = Environment.GetEnvironmentVariable(name);
        return string.IsNullOrEmpty(value) ? fallback : value;
    }

    private static int Main()
    {
        string[] ends = Env("STUB_PAD_TRIGGERS", "120,3950").Split(',');
        Stopwatch started = null;
        Console.WriteLine("{\"ok\":true,\"pid\":" + Convert.ToInt32(Env("STUB_PAD_PID", "02EA"), 16) + "}");
        for (string line; (line = Console.ReadLine()) != null && line != "x";)
        {
            string[] parts = line.Split(' '); int mask;
            if (parts.Length != 2 || !int.TryParse(parts[1], out mask)) Console.WriteLine("{\"ok\":false}");
            else if (parts[0] == "s") { started = Stopwatch.StartNew(); Console.WriteLine("{\"ok\":true}"); }
            else if (parts[0] == "r")
            {
                string complete = started != null && started.ElapsedMilliseconds >= 1000 ? "true" : "false";
                Console.WriteLine(mask == 12
                    ? "{\"ok\":true,\"leftMinimum\":" + ends[0] + ",\"leftMaximum\":" + ends[1] + ",\"rightMinimum\":" + ends[0] + ",\"rightMaximum\":" + ends[1] + ",\"complete\":" + complete + "}"
                    : "{\"ok\":true,\"minimum\":" + ends[0] + ",\"maximum\":" + ends[1] + ",\"complete\":" + complete + "}");
            }
            else Console.WriteLine("{\"ok\":false}");
        }
        return 0;
    }
}
