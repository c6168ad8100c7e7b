using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Runs the stick and trigger calibration through the EP0 commands that NativeUsb.Packet allows.
/// Channel "g" is the sticks and "t" the triggers; every command is traced.
/// </summary>
sealed class CalibrationEngine
{
    readonly IEngineTransport transport;
    readonly IEngineClock clock;
    readonly ISeriesTriggers series;
    internal Action<string, int, int, int> Progress = (channel, step, remaining, duration) => { };
    internal Action Pulse = () => { };
    internal Action<object> Trace = _ => { };
    internal string Target = "both", TriggerTarget = "both", TriggerProblem;
    internal bool Pending, Verified, RangeVerified, TriggerPending, TriggerVerified, CommitUncertain;
    internal byte[] Original, Applied, Saved, TriggerOriginal, TriggerApplied, TriggerSaved;
    internal bool NativeSeriesTriggers { get { return series != null; } }

    internal CalibrationEngine(IEngineTransport transport, IEngineClock clock, ISeriesTriggers series)
    { this.transport = transport; this.clock = clock; this.series = series; }

    byte[] Send(int value, int index, byte[] payload)
    {
        Pulse();
        var reply = transport.Send(value, index, payload);
        Trace(new { time = clock.Now, value, index, payload = NativeUsb.Hex(payload), reply = NativeUsb.Hex(reply) });
        return reply;
    }
    /// <summary>
    /// A waiting command's reply is 0, the index (low, high), the payload length n and n bytes.
    /// </summary>
    byte[] Query(int value, int index, int length)
    {
        var reply = Send(value, index, new byte[0]);
        if (reply.Length != 4 + length || reply[0] != 0 || reply[1] != (index & 0xFF) || reply[2] != index >> 8 || reply[3] != length) throw new CalibrationIssue("FORMAT");
        return reply.Skip(4).ToArray();
    }
    byte[] Profile(string channel) { return channel == "g" ? Query(0x1004, 0x1002, 16) : Query(0x0F04, 0x0F03, 8); }
    internal byte[] ReadSticks() { return Profile("g"); }
    /// <summary>
    /// NativeUsb allows a write only after two equal stick profile reads in a row, so a written block
    /// is read back twice.
    /// </summary>
    bool ReadsBack(string channel, byte[] block) { return EngineMath.Same(Profile(channel), block) && EngineMath.Same(Profile(channel), block); }

    internal void Read()
    {
        Send(0x0200, 0x020F, new byte[] { 0xdb, 0x51 }); Send(0x0200, 0x0210, new byte[] { 0x6e, 0xff }); Send(0x0200, 0x0211, new byte[] { 0xaa, 0xab });
        var sticks = Profile("g"); if (!EngineMath.Same(sticks, Profile("g"))) throw new CalibrationIssue("READBACK");
        var triggers = Profile("t"); if (!EngineMath.Same(triggers, Profile("t"))) throw new CalibrationIssue("READBACK");
        Original = sticks; TriggerOriginal = triggers;
    }

    /// <summary>
    /// Reads one sample every 20 ms until duration ms have passed: 4 axes for the sticks, 2 for the
    /// triggers, each a raw 0..4095 value.
    /// </summary>
    List<int[]> Capture(string channel, int step, int duration)
    {
        var samples = new List<int[]>(); long start = clock.Now, elapsed;
        do
        {
            var data = channel == "g" ? Query(0x1004, 0x1000, 8) : Query(0x0F04, 0x0F01, 4);
            samples.Add(Enumerable.Range(0, data.Length / 2).Select(i => (int)BitConverter.ToUInt16(data, i * 2)).ToArray());
            elapsed = clock.Now - start;
            Progress(channel, step, (int)Math.Max(0, duration - elapsed), duration);
            clock.Wait(20);
        } while (clock.Now - start < duration);
        return samples;
    }

    /// <summary>
    /// Keeps a block: the commit write, then the state until it is idle (at most 3 s) and the profile
    /// read back. CommitUncertain stays set unless both held.
    /// </summary>
    void Commit(string channel, byte[] block)
    {
        bool sticks = channel == "g";
        Progress(channel, 7, 0, 0); CommitUncertain = true;
        Send(sticks ? 0x1004 : 0x0F04, sticks ? 0x1003 : 0x0F06, block);
        Progress(channel, 8, 0, 0);
        long start = clock.Now; bool idle;
        while (!(idle = (sticks ? Query(0x1004, 0x1001, 1) : Query(0x0F04, 0x0F02, 1))[0] == 0) && clock.Now - start < 3000) clock.Wait(50);
        if (!ReadsBack(channel, block) || !idle) throw new CalibrationIssue("READBACK");
        CommitUncertain = false;
    }

    internal void RunSticks(string target)
    {
        var mask = EngineMath.StickMask(target);
        Target = target; Pending = false; Verified = false; RangeVerified = false;
        var current = Profile("g");
        var rest = Capture("g", 2, 2000);
        var centers = Enumerable.Range(0, 4).Select(i => EngineMath.Median(rest.Select(s => s[i]))).ToArray();
        var candidate = EngineMath.FitSticks(current, centers, Capture("g", 3, 8000), mask);
        EngineMath.Preserve(candidate, current, mask);
        Progress("g", 4, 0, 0); Send(0x1002, 0x1003, candidate); Applied = candidate;
        Progress("g", 5, 0, 0); Verified = ReadsBack("g", candidate);
        if (!Verified) throw new CalibrationIssue("READBACK");
        // The user moves the sticks round once more; each moved axis must reach within 2% of both ends.
        var check = Capture("g", 6, 3000); var axes = EngineMath.Decode(candidate, 4);
        RangeVerified = Enumerable.Range(0, 4).All(i => !mask[i] || (check.Min(s => EngineMath.Normalize(s[i], axes[i])) <= 20 && check.Max(s => EngineMath.Normalize(s[i], axes[i])) >= 1003));
        Pending = true; Progress("g", 11, 0, 0);
    }

    internal void SaveSticks()
    {
        if (!Pending || !Verified || !RangeVerified) throw new CalibrationIssue("REQUEST");
        Commit("g", Applied); Saved = Applied; Pending = false; Progress("g", 11, 0, 0);
    }

    internal void RestoreSticks()
    {
        if (Pending) throw new CalibrationIssue("PENDING");
        Commit("g", Original); Applied = null; Saved = null; Verified = false; RangeVerified = false; Progress("g", 11, 0, 0);
    }

    internal void RunTriggers(string target, int start, int end)
    {
        var mask = EngineMath.TriggerMask(target);
        TriggerTarget = target; TriggerProblem = null;
        if (series != null) { RunSeries(target == "lt" ? 4 : target == "rt" ? 8 : 12, mask); return; }
        TriggerPending = false; TriggerVerified = false;
        var current = Profile("t");
        var candidate = EngineMath.FitTriggers(current, Capture("t", 3, 6000), mask, start, end);
        EngineMath.Preserve(candidate, current, mask);
        Progress("t", 4, 0, 0); Send(0x0F02, 0x0F06, candidate); TriggerApplied = candidate;
        Progress("t", 5, 0, 0); TriggerVerified = ReadsBack("t", candidate);
        if (!TriggerVerified) throw new CalibrationIssue("READBACK");
        TriggerPending = true; Progress("t", 11, 0, 0);
    }

    /// <summary>
    /// The Series X|S pad calibrates its triggers itself: its limits are polled every 250 ms for at
    /// most 15 s until every one is complete.
    /// </summary>
    void RunSeries(int bits, bool[] mask)
    {
        try
        {
            series.Start(bits);
            long start = clock.Now; SeriesLimits[] limits;
            while (true)
            {
                Pulse();
                limits = bits == 12 ? series.ReadBoth() : new[] { series.Read(bits) };
                Trace(new { time = clock.Now, series = bits, limits = limits.Select(l => new { low = l.Low, high = l.High, complete = l.Complete }).ToArray() });
                long elapsed = clock.Now - start;
                Progress("t", 3, (int)Math.Max(0, 15000 - elapsed), 15000);
                if (limits.All(l => l.Complete)) break;
                if (elapsed >= 15000) throw new CalibrationIssue("SERIES_TIMEOUT");
                clock.Wait(250);
            }
            var axes = EngineMath.Decode(TriggerOriginal, 2);
            for (int i = 0, next = 0; i < 2; i++) if (mask[i]) { axes[i] = new CalibrationAxis { High = limits[next].High, Low = limits[next].Low }; next++; }
            TriggerVerified = true; TriggerSaved = EngineMath.Encode(axes); Progress("t", 11, 0, 0);
        }
        catch (CalibrationIssue issue) { TriggerProblem = issue.Code; throw; }
    }

    internal void SaveTriggers()
    {
        if (series != null || !TriggerPending || !TriggerVerified) throw new CalibrationIssue("REQUEST");
        Commit("t", TriggerApplied); TriggerSaved = TriggerApplied; TriggerPending = false; Progress("t", 11, 0, 0);
    }

    internal void RestoreTriggers()
    {
        if (TriggerPending) throw new CalibrationIssue("PENDING");
        Commit("t", TriggerOriginal); TriggerApplied = null; TriggerSaved = null; TriggerVerified = false; Progress("t", 11, 0, 0);
    }

    internal void CloseSeries() { if (series != null) series.Dispose(); }
}
