using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

/// <summary>
/// A made-up pad: it takes only what NativeUsb.Packet allows, answers waiting commands framed as
/// NativeUsb.Transfer reads them, and keeps time that moves only when the engine sends or waits.
/// Its user rests for the first 2 s of the first capture, then moves the sticks round.
/// </summary>
internal sealed class FakePad : IEngineTransport, IEngineClock
{
    internal byte[] Sticks = Block(3900, 200, 3900, 200, 3900, 200, 3900, 200), Triggers = Block(3800, 300, 3800, 300);
    internal int Reach = 1900;
    internal bool StaysBusy;
    internal readonly List<int> Writes = new List<int>();
    private long now, first = -1;
    private int moved;

    internal static byte[] Block(params int[] highLow) { return highLow.SelectMany(v => BitConverter.GetBytes((ushort)v)).ToArray(); }

    public long Now { get { return now; } }
    public void Wait(int ms) { now += ms; }

    public byte[] Send(int value, int index, byte[] payload)
    {
        bool wait; NativeUsb.Packet(value, index, payload, out wait);
        now++;
        if (index == 0x1003) { Writes.Add(value); Sticks = payload; }
        if (index == 0x0F06) { Writes.Add(value); Triggers = payload; }
        if (!wait) return new byte[0];
        byte[] data = index == 0x1002 ? Sticks : index == 0x0F03 ? Triggers : index == 0x1000 ? Sample() : new[] { (byte)(StaysBusy ? 1 : 0) };
        if (index == 0x1003 || index == 0x0F06) data = new byte[0];
        return new byte[] { 0, (byte)index, (byte)(index >> 8), (byte)data.Length }.Concat(data).ToArray();
    }

    private byte[] Sample()
    {
        if (first < 0) first = now;
        int[] values = { 2048, 2048, 2048, 2048 };
        if (now - first >= 2000)
        {
            double angle = moved++ * Math.PI / 24;
            for (int s = 0; s < 2; s++) { values[s * 2] += (int)Math.Round(Reach * Math.Cos(angle)); values[s * 2 + 1] += (int)Math.Round(Reach * Math.Sin(angle)); }
        }
        return values.SelectMany(v => BitConverter.GetBytes((ushort)v)).ToArray();
    }
}

internal sealed class UnfinishedSeries : ISeriesTriggers
{
    internal int Started;
    public SeriesLimits Read(int mask) { return new SeriesLimits { Low = 150, High = 3900 }; }
    public SeriesLimits[] ReadBoth() { return new[] { Read(4), Read(8) }; }
    public void Start(int mask) { Started = mask; }
    public void Dispose() { }
}

public class EngineTests
{
    private static CalibrationEngine Connected(FakePad pad, ISeriesTriggers series = null)
    {
        var engine = new CalibrationEngine(pad, pad, series);
        engine.Read();
        return engine;
    }

    private static string Code(Action action) { return Assert.Throws<CalibrationIssue>(action).Code; }

    [Fact]
    public void ShortTravelAndSaveWithoutAPendingRunWriteNothing()
    {
        var pad = new FakePad { Reach = 900 };
        var engine = Connected(pad);
        Assert.Equal("TRAVEL", Code(() => engine.RunSticks("both")));
        Assert.Equal("REQUEST", Code(() => engine.SaveSticks()));
        Assert.Equal("REQUEST", Code(() => engine.SaveTriggers()));
        Assert.Empty(pad.Writes);
        Assert.Equal(engine.Original, pad.Sticks);
    }

    [Fact]
    public void CommitThatNeverReturnsToIdleLeavesCommitUncertain()
    {
        var pad = new FakePad();
        var engine = Connected(pad);
        engine.RunSticks("both");
        pad.StaysBusy = true;
        long before = pad.Now;
        Assert.Equal("READBACK", Code(() => engine.SaveSticks()));
        Assert.True(engine.CommitUncertain);
        Assert.InRange(pad.Now - before, 3000, 3200);
    }

    [Fact]
    public void LeftStickRunLeavesTheRightStickAxesAsTheyWere()
    {
        var pad = new FakePad();
        var engine = Connected(pad);
        engine.RunSticks("left");
        Assert.Equal(FakePad.Block(3948, 148, 3948, 148, 3900, 200, 3900, 200), engine.Applied);
        Assert.Equal(engine.Applied, pad.Sticks);
    }

    [Fact]
    public void SeriesRunWhoseLimitsNeverCompleteEndsInSeriesTimeout()
    {
        var pad = new FakePad(); var series = new UnfinishedSeries();
        var engine = Connected(pad, series);
        Assert.Equal("SERIES_TIMEOUT", Code(() => engine.RunTriggers("lt", 5, 5)));
        Assert.Equal(4, series.Started);
        Assert.Equal("SERIES_TIMEOUT", engine.TriggerProblem);
        Assert.False(engine.TriggerVerified);
        Assert.True(pad.Now >= 15000);
        Assert.Empty(pad.Writes);
    }
}
