/*
 * Turns a controller's raw calibration block into axis ranges and back, fits new stick and trigger
 * ranges from sampled raw readings, and wraps USB transfers and timing behind the engine
 * interfaces. A calibration block is a run of 4-byte entries, each a high and then a low unsigned
 * 16-bit value in BitConverter's byte order. FitSticks and FitTriggers decode the original block
 * and replace only the axes whose mask entry is true. They then re-encode the result, and Preserve
 * can confirm that unmasked entries came through byte for byte. Validation failures raise
 * CalibrationIssue with a short code, and transfer failures raise NativeFailure with the native
 * error number.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// The short code is also used as the exception message, so callers can match on either Code or
/// Message.
/// </summary>
sealed class CalibrationIssue : Exception
{
    internal readonly string Code;
    internal CalibrationIssue(string code) : base(code) { Code = code; }
}

sealed class NativeFailure : Exception
{
    internal readonly int Code;
    internal NativeFailure(int code) : base("USB_" + code) { Code = code; }
}

sealed class EngineClock : IEngineClock
{
    readonly Stopwatch watch = Stopwatch.StartNew();
    public long Now { get { return watch.ElapsedMilliseconds; } }
    public void Wait(int ms) { Thread.Sleep(ms); }
}

sealed class EngineTransport : IEngineTransport
{
    readonly NativeUsb usb;
    readonly string connection;
    internal EngineTransport(NativeUsb usb, string connection) { this.usb = usb; this.connection = connection; }
    /// <summary>
    /// Round-trips the Transfer result through JavaScriptSerializer to get a plain dictionary, then
    /// reads the keys ok, error and bytes from it.
    /// </summary>
    public byte[] Send(int value, int index, byte[] payload)
    {
        var serializer = new JavaScriptSerializer();
        var result = serializer.Deserialize<Dictionary<string, object>>(serializer.Serialize(usb.Transfer(connection, value, index, payload)));
        if (!Convert.ToBoolean(result["ok"])) throw new NativeFailure(Convert.ToInt32(result["error"]));
        var values = new List<byte>();
        foreach (object item in (System.Collections.IEnumerable)result["bytes"]) values.Add(Convert.ToByte(item));
        return values.ToArray();
    }
}

/// <summary>
/// Center and Radius describe the range symmetrically; for High 3000 and Low 1000, Center is 2000
/// and Radius is 1000.
/// </summary>
sealed class CalibrationAxis { internal int High, Low; internal double Center { get { return (High + Low) / 2.0; } } internal double Radius { get { return (High - Low) / 2.0; } } }

static class EngineMath
{
    /// <summary>
    /// The input must be exactly count*4 bytes, so two axes need 8 bytes. Each high value must be
    /// at most 4095 and strictly above its low value.
    /// </summary>
    internal static CalibrationAxis[] Decode(byte[] b, int count)
    {
        if (b == null || b.Length != count * 4) throw new CalibrationIssue("FORMAT");
        var result = new CalibrationAxis[count];
        for (int i=0;i<count;i++) {
            int high=BitConverter.ToUInt16(b,i*4), low=BitConverter.ToUInt16(b,i*4+2);
            if (high>4095 || high<=low) throw new CalibrationIssue("FORMAT");
            result[i]=new CalibrationAxis{High=high,Low=low};
        }
        return result;
    }
    /// <summary>
    /// Unlike Decode, this also rejects a negative Low, so the ushort casts below cannot wrap.
    /// </summary>
    internal static byte[] Encode(CalibrationAxis[] axes)
    {
        var b=new byte[axes.Length*4];
        for (int i=0;i<axes.Length;i++) {
            if (axes[i].Low<0 || axes[i].High>4095 || axes[i].High<=axes[i].Low) throw new CalibrationIssue("FORMAT");
            BitConverter.GetBytes((ushort)axes[i].High).CopyTo(b,i*4); BitConverter.GetBytes((ushort)axes[i].Low).CopyTo(b,i*4+2);
        }
        return b;
    }
    /// <summary>
    /// For an even count the two middle values are averaged, so {1,5,7,9} gives 6.0. An empty input
    /// raises SAMPLES.
    /// </summary>
    internal static double Median(IEnumerable<int> data)
    { var s=data.OrderBy(x=>x).ToArray(); if (s.Length==0) throw new CalibrationIssue("SAMPLES"); return s.Length%2==1 ? s[s.Length/2] : (s[s.Length/2-1]+s[s.Length/2])/2.0; }
    internal static bool Same(byte[] a, byte[] b) { return a!=null && b!=null && a.SequenceEqual(b); }
    /// <summary>
    /// The mask order is left X, left Y, right X, right Y. "left" enables only the first two
    /// entries, and "both" enables all four.
    /// </summary>
    internal static bool[] StickMask(string target)
    { if (target!="both" && target!="left" && target!="right") throw new CalibrationIssue("TARGET"); return new[]{target!="right",target!="right",target!="left",target!="left"}; }
    internal static bool[] TriggerMask(string target) { if (target != "both" && target != "lt" && target != "rt") throw new CalibrationIssue("TARGET"); return new[] { target != "rt", target != "lt" }; }
    /// <summary>
    /// Each fitted axis is centered on the rounded supplied center, and its radius is the smaller
    /// of the travel above and below that center. For center 2048, max 3600 and min 600, up is 1552
    /// and down is 1448, giving Low 600 and High 3496. The smaller travel must reach at least 200
    /// and 65% of the old radius.
    /// </summary>
    internal static byte[] FitSticks(byte[] original, double[] centers, List<int[]> samples, bool[] mask)
    {
        if (samples.Count<30 || centers.Length!=4) throw new CalibrationIssue("SAMPLES");
        var old=Decode(original,4); var next=new CalibrationAxis[4]; var sectors=new[]{new HashSet<int>(), new HashSet<int>()};
        for (int i=0;i<4;i++) {
            if (!mask[i]) { next[i]=old[i]; continue; }
            var center=(int)Math.Floor(centers[i]+0.5);
            var up=samples.Max(x=>x[i])-center; var down=center-samples.Min(x=>x[i]);
            if (Math.Min(up,down) < Math.Max(200.0, old[i].Radius*0.65)) throw new CalibrationIssue("TRAVEL");
            var radius=Math.Min(up,down); next[i]=new CalibrationAxis{High=center+radius,Low=center-radius};
        }
        // Coverage is measured in units of the old radius, using the new center for fitted axes
        // and the old center otherwise. Samples at distance 0.6 or more fall into one of twelve
        // 30-degree sectors, and a fitted stick (judged by its X mask) needs 8 distinct sectors.
        foreach (var s in samples) for (int p=0;p<2;p++) {
            double x=(s[p*2]-(mask[p*2]?Math.Floor(centers[p*2]+0.5):old[p*2].Center))/old[p*2].Radius;
            double y=(s[p*2+1]-(mask[p*2+1]?Math.Floor(centers[p*2+1]+0.5):old[p*2+1].Center))/old[p*2+1].Radius;
            if (Math.Sqrt(x*x+y*y)>=0.6) sectors[p].Add((int)Math.Floor((((Math.Atan2(y,x)+Math.PI)/(Math.PI*2))*12))%12);
        }
        for (int p=0;p<2;p++) if (mask[p*2] && sectors[p].Count<8) throw new CalibrationIssue("COVERAGE");
        return Encode(next);
    }
    /// <summary>
    /// start and end are percentages from 0 to 20 trimmed off the bottom and top of the observed
    /// travel. For min 100, max 3100, start 5 and end 10, Low becomes ceil(100+150)=250 and High
    /// becomes floor(3100-300)=2800. A masked trigger sample at 0 or 4095 or beyond is rejected,
    /// and the travel must reach at least 250 and half the old range.
    /// </summary>
    internal static byte[] FitTriggers(byte[] original,List<int[]> samples,bool[] mask,int start,int end)
    {
        if (start<0 || end<0 || start>20 || end>20) throw new CalibrationIssue("MARGINS");
        if (samples.Count<30 || samples.Any(x=>x.Length!=2 || x.Where((v,i)=>mask[i]).Any(v=>v<=0 || v>=4095))) throw new CalibrationIssue("SAMPLES");
        var axes=Decode(original,2);
        for (int i=0;i<2;i++) if (mask[i]) { int min=samples.Min(x=>x[i]), max=samples.Max(x=>x[i]), total=max-min;
            if (total<Math.Max(250.0,(axes[i].High-axes[i].Low)*0.5)) throw new CalibrationIssue("TRAVEL");
            axes[i]=new CalibrationAxis{High=(int)Math.Floor(max-total*end/100.0),Low=(int)Math.Ceiling(min+total*start/100.0)}; }
        return Encode(axes);
    }
    /// <summary>
    /// Scales raw into 0..1023 and clamps at both ends. With Low 250 and High 2800, raw 1525 gives
    /// floor(1275*1023/2550)=511.
    /// </summary>
    internal static int Normalize(int raw,CalibrationAxis axis) { return Math.Max(0,Math.Min(1023,(int)Math.Floor((raw-axis.Low)*1023.0/(axis.High-axis.Low)))); }
    /// <summary>
    /// The Decode call only validates the target's length and format against the mask size; the
    /// result is discarded.
    /// </summary>
    internal static void Preserve(byte[] target,byte[] original,bool[] mask)
    { Decode(target,mask.Length); for(int i=0;i<mask.Length;i++) if (!mask[i]) for(int j=0;j<4;j++) if (target[4*i+j]!=original[4*i+j]) throw new CalibrationIssue("PRESERVE"); }
}

sealed class EnginePhase { internal int Step; internal int Remaining; internal int Duration; internal string Channel="g"; }
