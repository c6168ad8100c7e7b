using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the built tray program (stubs/connect.sh --local, with the stand-in pad) in a folder of its
/// own and talks to its bridge over HTTP as the calibration page does.
/// </summary>
internal sealed class Tray : IDisposable
{
    internal static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
    internal const string Page = "https://controllerlab.example";
    internal readonly string Data = Folder();
    internal string Token;
    private readonly Process process;

    internal static string Folder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "alnomex-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    internal Tray(params string[] settings)
    {
        var start = new ProcessStartInfo("sh", "\"" + Path.Combine(Root, "stubs", "connect.sh") + "\" --local") { UseShellExecute = false, WorkingDirectory = Data };
        Configure(start, settings);
        process = Process.Start(start);
        for (int i = 0; i < 100 && !Answers(); i++) Thread.Sleep(200);
        Assert.True(Answers(), "El puente no respondió.");
    }

    private void Configure(ProcessStartInfo start, string[] settings)
    {
        start.EnvironmentVariables["XDG_DATA_HOME"] = Data;
        start.EnvironmentVariables["HOME"] = Data;
        foreach (string setting in settings)
        {
            int equals = setting.IndexOf('=');
            if (equals > 0) start.EnvironmentVariables[setting.Substring(0, equals)] = setting.Substring(equals + 1);
            else start.Arguments += " " + setting;
        }
    }

    internal static bool Answers()
    {
        int status; try { Http("GET", "/bridge/status", null, null, null, out status); return status == 200; } catch (WebException) { return false; }
    }

    internal static Dictionary<string, object> Http(string method, string path, string origin, string token, object body, out int status)
    {
        ServicePointManager.Expect100Continue = false;
        var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:43827" + path);
        request.Proxy = null; request.Method = method; request.Timeout = 10000;
        if (origin != null) request.Headers["Origin"] = origin;
        if (token != null) request.Headers["X-AlnoMex-Token"] = token;
        if (body != null)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
            request.ContentType = "application/json"; request.ContentLength = bytes.Length;
            using (Stream s = request.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
        }
        HttpWebResponse response;
        try { response = (HttpWebResponse)request.GetResponse(); }
        catch (WebException ex) { if (ex.Response == null) throw; response = (HttpWebResponse)ex.Response; }
        using (response) using (var reader = new StreamReader(response.GetResponseStream()))
        {
            status = (int)response.StatusCode;
            string text = reader.ReadToEnd();
            return text.StartsWith("{") ? new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text) : null;
        }
    }

    internal string Pair(string origin = Page)
    {
        int status; var reply = Http("POST", "/bridge/pair", origin, null, new { }, out status);
        Assert.Equal(200, status);
        return Token = (string)reply["token"];
    }

    internal Dictionary<string, object> X(int op, object d, out int status)
    {
        return Http("POST", "/x", Page, Token, new { c = "6f9619ff-8b86-d011-b42d-00c04fc964ff", q = op, d = d ?? new { } }, out status);
    }

    internal Dictionary<string, object> X(int op, object d = null)
    {
        int status; var reply = X(op, d, out status);
        Assert.True(status == 200, "op " + op + ": " + status + " " + new JavaScriptSerializer().Serialize(reply));
        return reply;
    }

    internal string Refused(int op, object d = null)
    {
        int status; var reply = X(op, d, out status);
        Assert.Equal(400, status);
        return (string)reply["error"];
    }

    /// <summary>Starts an operation and polls Status (op 2) until it is no longer busy.</summary>
    internal Dictionary<string, object> Run(int op, object d = null)
    {
        X(op, d);
        for (int i = 0; i < 300; i++)
        {
            var status = X(2);
            if (!(bool)status["busy"]) return status;
            Thread.Sleep(200);
        }
        throw new TimeoutException("op " + op);
    }

    internal Dictionary<string, object> Connect()
    {
        if (Token == null) Pair();
        var status = Run(1);
        Assert.True((bool)status["connected"], "problem " + status["problem"]);
        return status;
    }

    internal Dictionary<string, object> Firmware(object d = null)
    {
        X(14, d);
        for (int i = 0; i < 300; i++)
        {
            var state = X(13);
            if (!(bool)state["active"] && (string)state["phase"] != "idle" && (string)state["phase"] != "checking") return state;
            Thread.Sleep(200);
        }
        throw new TimeoutException("firmware");
    }

    internal static Dictionary<string, object> Part(Dictionary<string, object> d, string name) { return (Dictionary<string, object>)d[name]; }

    internal string Local(params string[] parts) { return Path.Combine(Data, Path.Combine(parts)); }

    /// <summary>The blocks that the newest backup holds: the pad's stick and trigger calibration as read at connect.</summary>
    internal Dictionary<string, object> Backup()
    {
        var files = new DirectoryInfo(Local("AlnoMexGaming", "XboxNativo", "Backups")).GetFiles("*.json");
        Array.Sort(files, (a, b) => a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc));
        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(files[files.Length - 1].FullName));
    }

    internal static string Block(int axes, int high, int low)
    {
        var bytes = new List<byte>();
        for (int i = 0; i < axes; i++) { bytes.AddRange(BitConverter.GetBytes((ushort)high)); bytes.AddRange(BitConverter.GetBytes((ushort)low)); }
        return NativeUsb.Hex(bytes.ToArray());
    }

    internal static Process Start(string program, string arguments, string folder, params string[] settings)
    {
        var start = new ProcessStartInfo("mono", "\"" + program + "\" " + arguments) { UseShellExecute = false, WorkingDirectory = folder, RedirectStandardOutput = true };
        start.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Root, "stubs", "bin", "libstubpad.so");
        start.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs", "bin");
        start.EnvironmentVariables["XDG_DATA_HOME"] = folder;
        foreach (string setting in settings) start.EnvironmentVariables[setting.Split('=')[0]] = setting.Split('=')[1];
        return Process.Start(start);
    }

    public void Dispose()
    {
        try { process.Kill(); } catch (InvalidOperationException) { }
        process.WaitForExit(10000);
        for (int i = 0; i < 50 && Answers(); i++) Thread.Sleep(100);
        try { Directory.Delete(Data, true); } catch (IOException) { }
    }
}
