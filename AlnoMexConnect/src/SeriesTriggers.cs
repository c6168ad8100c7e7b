/*
 * Drives an external worker process that reports trigger range limits, sending one text command
 * per line on stdin and reading one JSON reply line from stdout. Open returns a live helper or, if
 * construction fails, an Unavailable object that throws the failure code from every operation. The
 * constructor extracts the embedded worker, starts it and requires its first reply to report pid
 * 2834. Timeouts, a closed stream or a reply without ok true become CalibrationIssue codes;
 * Dispose asks the worker to exit before killing it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

/// <summary>
/// One reading's Low and High limits and the worker's completeness flag.
/// </summary>
internal sealed class SeriesLimits
{
    internal int Low;
    internal int High;
    internal bool Complete;
}

// The private worker is extracted to a product-local SHA-256-named file.
internal sealed class SeriesTriggers : ISeriesTriggers, IDisposable
{
    private readonly Process process;
    /// <summary>
    /// A CalibrationIssue keeps its code and any other failure becomes SERIES_COMPONENT, so callers
    /// always receive an object.
    /// </summary>
    internal static ISeriesTriggers Open()
    {
        try { return new SeriesTriggers(); }
        catch (Exception exception) { var issue = exception as CalibrationIssue; return new Unavailable(issue == null ? "SERIES_COMPONENT" : issue.Code); }
    }

    /// <summary>
    /// Reads the embedded resource into memory and hashes it; a missing resource gives
    /// SERIES_COMPONENT.
    /// </summary>
    private static string Worker()
    {
        byte[] data;
        using (var source = Assembly.GetExecutingAssembly().GetManifestResourceStream("Series-Worker.exe"))
        using (var buffer = new MemoryStream())
        {
            if (source == null) throw new CalibrationIssue("SERIES_COMPONENT");
            source.CopyTo(buffer);
            data = buffer.ToArray();
        }
        string hash;
        // Uppercase hex without dashes, 64 characters, used as the directory name and compared
        // below.
        using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrisaTo", "Connect", "Motores", hash);
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "Series-Worker.exe");
        // An existing file is never rewritten; if its hash differs from the resource it fails with
        // SERIES_COMPONENT instead of being replaced.
        if (!File.Exists(path)) { File.WriteAllBytes(path, data); }
        else
        {
            var bytes = File.ReadAllBytes(path);
            using (var sha = SHA256.Create()) { if (BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "") != hash) throw new CalibrationIssue("SERIES_COMPONENT"); }
        }
        return path;
    }

    private readonly object gate = new object();
    internal SeriesTriggers()
    {
        process = new Process { StartInfo = new ProcessStartInfo(Worker()) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true } };
        try
        {
            process.Start();
            // The first reply gets a longer 10 s timeout; any failure here disposes the process
            // before rethrowing.
            var response = Response(10000);
            if (Convert.ToInt32(response["pid"]) != 2834) throw new CalibrationIssue("SERIES_DEVICE");
        }
        catch { Dispose(); throw; }
    }

    /// <summary>
    /// The read runs on a task so the wait can time out. A timeout kills the process and gives
    /// SERIES_TIMEOUT, a null line means stdout closed and gives SERIES_DISCONNECTED, and ok false
    /// gives SERIES_GIP.
    /// </summary>
    private Dictionary<string, object> Response(int timeout = 5000)
    {
        var task = Task.Factory.StartNew(() => process.StandardOutput.ReadLine());
        if (!task.Wait(timeout))
        {
            try { process.Kill(); } catch { }
            throw new CalibrationIssue("SERIES_TIMEOUT");
        }
        if (task.Result == null) throw new CalibrationIssue("SERIES_DISCONNECTED");
        var value = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(task.Result);
        if (!Convert.ToBoolean(value["ok"])) throw new CalibrationIssue("SERIES_GIP");
        return value;
    }

    // The lock serializes one request/one response; write+flush precedes the only bounded Response read point.
    private Dictionary<string, object> Call(char operation, int mask)
    {
        // Only masks 4, 8 and 12 are accepted; ReadBoth always sends 12.
        if (mask != 4 && mask != 8 && mask != 12) throw new CalibrationIssue("TARGET");
        lock (gate)
        {
            if (process.HasExited) throw new CalibrationIssue("SERIES_DISCONNECTED");
            process.StandardInput.WriteLine(operation + " " + mask);
            process.StandardInput.Flush();
            return Response();
        }
    }

    public SeriesLimits Read(int mask)
    {
        var value = Call('r', mask);
        return new SeriesLimits { Low = Convert.ToInt32(value["minimum"]), High = Convert.ToInt32(value["maximum"]), Complete = Convert.ToBoolean(value["complete"]) };
    }

    public SeriesLimits[] ReadBoth()
    {
        // One reply carries both sides, and both results share its complete flag.
        var value = Call('r', 12);
        var complete = Convert.ToBoolean(value["complete"]);
        return new[]
        {
            new SeriesLimits { Low = Convert.ToInt32(value["leftMinimum"]), High = Convert.ToInt32(value["leftMaximum"]), Complete = complete },
            new SeriesLimits { Low = Convert.ToInt32(value["rightMinimum"]), High = Convert.ToInt32(value["rightMaximum"]), Complete = complete }
        };
    }
    public void Start(int mask) { Call('s', mask); }

    /// <summary>
    /// Sends "x", waits one second and kills the worker if it is still running; errors during
    /// shutdown are ignored.
    /// </summary>
    public void Dispose()
    {
        if (process == null) return;
        try
        {
            if (!process.HasExited) { process.StandardInput.WriteLine("x"); process.StandardInput.Flush(); if (!process.WaitForExit(1000)) process.Kill(); }
        }
        catch { }
        process.Dispose();
    }

    /// <summary>
    /// Every operation throws the stored code, so the failure surfaces when the engine uses
    /// triggers rather than at Open.
    /// </summary>
    private sealed class Unavailable : ISeriesTriggers, IDisposable
    {
        private readonly string code;
        internal Unavailable(string code) { this.code = code; }
        public SeriesLimits Read(int mask) { throw new CalibrationIssue(code); }
        public SeriesLimits[] ReadBoth() { throw new CalibrationIssue(code); }
        public void Start(int mask) { throw new CalibrationIssue(code); }
        public void Dispose() { }
    }
}
