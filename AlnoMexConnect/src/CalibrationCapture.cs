/*
 * Records one calibration operation to a JSON session file, but only when a marker file exists
 * under Root and a device is given. The constructor captures device identity and a "before" engine
 * snapshot. Record buffers entries. Finish writes both snapshots, the buffered entries and the
 * error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

internal sealed class CalibrationCapture
{
    internal static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlnoMexGaming", "Connect");
    readonly bool enabled;
    readonly string channel, operation;
    readonly DateTime started = DateTime.UtcNow;
    readonly List<object> rows = new List<object>();
    readonly object identity, before;
    int dropped;

    internal CalibrationCapture(Dictionary<string, object> device, string channel, string operation, CalibrationEngine engine)
    {
        this.channel = channel; this.operation = operation;
        // Decided once: when false, Record and Finish return at once and identity and before stay
        // null.
        enabled = File.Exists(Path.Combine(Root, "registro-taller.activado")) && device != null;
        if (!enabled) return;
        object vid, pid, serial, fw;
        device.TryGetValue("vendorId", out vid); device.TryGetValue("productId", out pid); device.TryGetValue("serialNumber", out serial); device.TryGetValue("firmware", out fw);
        identity = new { vendorId = vid, productId = pid, serialNumber = serial, firmware = fw };
        before = Snapshot(engine);
    }

    internal void Record(object entry)
    {
        if (!enabled) return;
        // Caps the buffer at 5000 entries; later ones are only counted, and the count is written
        // as truncatedRows.
        if (rows.Count < 5000) rows.Add(entry); else dropped++;
    }

    static object Snapshot(CalibrationEngine e)
    {
        return e == null ? null : new { device = e.Target, trigger = e.TriggerTarget, original = e.Original, saved = e.Saved, applied = e.Applied, triggerOriginal = e.TriggerOriginal, triggerSaved = e.TriggerSaved, triggerApplied = e.TriggerApplied, verified = e.Verified, rangeVerified = e.RangeVerified, triggerVerified = e.TriggerVerified, verificationAmbiguous = e.CommitUncertain };
    }

    internal void Finish(string error, int phase, CalibrationEngine engine)
    {
        if (!enabled) return;
        try
        {
            string dir = Path.Combine(Root, "Sesiones"); Directory.CreateDirectory(dir);
            // Only *.json files count toward the 200 MiB limit; reaching it throws, which the
            // catch turns into an error-log line, so no session is written.
            if (new DirectoryInfo(dir).EnumerateFiles("*.json").Sum(f => f.Length) >= 200L * 1024 * 1024) throw new IOException("El registro local alcanzo 200 MiB. Archiva las sesiones para continuar.");
            var ser = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };
            // The GUID keeps two sessions started in the same millisecond from sharing a name.
            string name = started.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N");
            string final = Path.Combine(dir, name + ".json"), temp = final + ".tmp";
            File.WriteAllText(temp, ser.Serialize(new {
                schema = "AlnoMex-workshop-session-v1", tool = "2.0.12", started = started.ToString("o"), ended = DateTime.UtcNow.ToString("o"), identity, channel, operation, error,
                firstUnresolvedSafetyPhase = phase, before, afterAttempt = Snapshot(engine), knownCommands = rows, truncatedRows = dropped
            }));
            // Writing to .tmp and then renaming means a half-written file never carries the .json
            // name.
            File.Move(temp, final);
        }
        catch (Exception ex)
        {
            // Failures of the error log itself are swallowed, so Finish never throws.
            try { File.AppendAllText(Path.Combine(Root, "registro-error.txt"), DateTime.UtcNow.ToString("o") + " " + ex.Message + Environment.NewLine); } catch { }
        }
    }
}
