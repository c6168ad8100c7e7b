/*
 * Opens the XboxGIP device and runs a background thread that reads driver packets with overlapped
 * I/O. Each packet is parsed into a dictionary and buffered, up to 500 frames. Controller
 * announcements are then extracted from those frames. Start must succeed before State or Snapshot
 * report anything. Dispose cancels pending I/O and joins the reader before closing the handle. The
 * gate lock guards the frames, queries, counters and error string shared between the reader thread
 * and callers. Separate static helpers list PnP devices through WMI and poll XInput slots without
 * using the observer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

sealed class SeriesNative : IDisposable
{
    readonly object gate = new object();
    readonly List<object> frames = new List<object>();
    readonly List<object> queries = new List<object>();
    IntPtr handle = IntPtr.Zero;
    string error = "";
    long received;
    Thread reader;
    volatile bool running;
    /// <summary>
    /// Counts frames dropped after the buffer reached 500, while received keeps counting every
    /// parsed frame.
    /// </summary>
    int omitted;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern IntPtr CreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr CreateEvent(IntPtr attributes, bool manual, bool initial, string name);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern uint WaitForSingleObject(IntPtr handle, uint timeout);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool ReadFile(IntPtr handle, IntPtr buffer, uint length, out uint read, IntPtr overlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool WriteFile(IntPtr handle, IntPtr buffer, uint length, out uint written, IntPtr overlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool DeviceIoControl(IntPtr handle, uint code, IntPtr input, uint inputLength, IntPtr output, uint outputLength, out uint returned, IntPtr overlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetOverlappedResult(IntPtr handle, IntPtr overlapped, out uint returned, bool wait);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CancelIoEx(IntPtr handle, IntPtr overlapped);

    [DllImport("xinput1_4.dll")]
    static extern uint XInputGetState(uint index, out InputState state);

    [StructLayout(LayoutKind.Sequential)]
    struct Overlapped
    {
        public nuint Internal, InternalHigh;
        public uint Offset, OffsetHigh;
        public IntPtr Event;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct Gamepad { public ushort Buttons; public byte LT, RT; public short LX, LY, RX, RY; }

    [StructLayout(LayoutKind.Sequential)]
    struct InputState { public uint Packet; public Gamepad Pad; }

    /// <summary>
    /// CreateEvent signals failure with zero and CreateFile with -1, so both are rejected here.
    /// </summary>
    static void CheckHandle(IntPtr value)
    {
        if (value == IntPtr.Zero || value == new IntPtr(-1))
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// Issues one overlapped operation per call: either the enumeration control code with no
    /// buffers, or a read into an 8192-byte unmanaged buffer. A manual-reset event, the OVERLAPPED
    /// block and the buffer are created per call and released in finally. Returns null on timeout
    /// (1500 ms for enumeration, 400 ms for reads), an empty array when enumeration succeeds, and
    /// otherwise the bytes read.
    /// </summary>
    static byte[] Io(IntPtr h, bool enumerate)
    {
        var eventHandle = CreateEvent(IntPtr.Zero, true, false, null);
        CheckHandle(eventHandle);
        var overlapped = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Overlapped)));
        var buffer = Marshal.AllocHGlobal(8192);
        try
        {
            Marshal.StructureToPtr(new Overlapped { Event = eventHandle }, overlapped, false);
            uint value;
            var immediate = enumerate
                ? DeviceIoControl(h, 0x40001CD0, IntPtr.Zero, 0, IntPtr.Zero, 0, out value, overlapped)
                : ReadFile(h, buffer, 8192, out value, overlapped);
            // Any error other than ERROR_IO_PENDING (997) means the request failed outright.
            if (!immediate)
            {
                var error = Marshal.GetLastWin32Error();
                if (error != 997) throw new Win32Exception(error);
                var result = WaitForSingleObject(eventHandle, enumerate ? (uint)1500 : 400);
                // On WAIT_TIMEOUT (258) the request is cancelled and then waited on, so the kernel
                // has finished with the OVERLAPPED block and buffer before finally frees them.
                if (result == 258)
                {
                    uint cancelled;
                    CancelIoEx(h, overlapped);
                    GetOverlappedResult(h, overlapped, out cancelled, true);
                    return null;
                }
                // Any other non-zero wait result is drained the same way before the error is
                // thrown.
                if (result != 0)
                {
                    uint cancelled;
                    CancelIoEx(h, overlapped);
                    GetOverlappedResult(h, overlapped, out cancelled, true);
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                if (!GetOverlappedResult(h, overlapped, out value, false)) throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            // Enumeration returns an empty array rather than null, so callers can tell success
            // from a timeout.
            if (enumerate) return new byte[0];
            if (value > 8192) throw new InvalidDataException("Oversized driver packet");
            var data = new byte[value];
            Marshal.Copy(buffer, data, 0, (int)value);
            return data;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
            Marshal.FreeHGlobal(overlapped);
            CloseHandle(eventHandle);
        }
    }

    /// <summary>
    /// The 20-byte header holds an 8-byte device id at offset 0, the command, flags and sequence
    /// bytes at offsets 8–10, and a 32-bit payload length at offset 12. The payload begins at
    /// offset 20. Bytes past the declared length are ignored. The payload is rendered as lowercase
    /// space-separated hex, such as "0a ff", which Announcements parses back.
    /// </summary>
    internal static Dictionary<string, object> Parse(byte[] bytes)
    {
        if (bytes == null || bytes.Length < 20) throw new InvalidDataException("Short driver header");
        var length = BitConverter.ToUInt32(bytes, 12);
        if (length > 8192 || (ulong)length > (ulong)(bytes.Length - 20)) throw new InvalidDataException("Invalid driver payload length");
        var payload = new byte[length];
        Array.Copy(bytes, 20, payload, 0, length);
        return new Dictionary<string, object>
        {
            { "deviceId", BitConverter.ToUInt64(bytes, 0).ToString("x16") },
            { "command", bytes[8] },
            { "flags", bytes[9] },
            { "sequence", bytes[10] },
            { "payload", BitConverter.ToString(payload).Replace("-", " ").ToLowerInvariant() },
            { "length", length }
        };
    }

    /// <summary>
    /// If the WMI query fails, one error entry is appended after any devices already collected,
    /// instead of the exception propagating.
    /// </summary>
    internal static object[] WindowsDevices()
    {
        var values = new List<object>();
        try
        {
            using (var searcher = new System.Management.ManagementObjectSearcher("SELECT Name, PNPDeviceID, Service, Status FROM Win32_PnPEntity WHERE PNPDeviceID LIKE '%VID_045E%'"))
            using (var collection = searcher.Get())
                foreach (System.Management.ManagementObject j in collection)
                {
                    var id = Convert.ToString(j["PNPDeviceID"]);
                    values.Add(new { name = Convert.ToString(j["Name"]), deviceId = id, service = Convert.ToString(j["Service"]), status = Convert.ToString(j["Status"]) });
                }
        }
        catch (Exception e) { values.Add(new { error = e.Message }); }
        return values.ToArray();
    }

    /// <summary>
    /// Polls slots 0–3 and skips those whose call returns non-zero. Stick values are divided by
    /// 32768 when negative and 32767 otherwise, so both extremes map to ±1.0. Y values are negated,
    /// and trigger values are scaled to 0..1.
    /// </summary>
    internal static object[] Inputs()
    {
        var list = new List<object>();
        for (uint i = 0; i < 4; i++)
        {
            InputState state;
            if (XInputGetState(i, out state) != 0) continue;
            list.Add(new {
                slot=i, packet=state.Packet, buttons=state.Pad.Buttons,
                lt=state.Pad.LT/255.0, rt=state.Pad.RT/255.0,
                lx=state.Pad.LX<0?state.Pad.LX/32768.0:state.Pad.LX/32767.0,
                ly=-(state.Pad.LY<0?state.Pad.LY/32768.0:state.Pad.LY/32767.0),
                rx=state.Pad.RX<0?state.Pad.RX/32768.0:state.Pad.RX/32767.0,
                ry=-(state.Pad.RY<0?state.Pad.RY/32768.0:state.Pad.RY/32767.0)
            });
        }
        return list.ToArray();
    }

    /// <summary>
    /// Does nothing if already running. Otherwise it resets the buffers and counters and opens the
    /// device. Enumeration must complete within 1500 ms, or the handle is closed and the exception
    /// propagates. Only then is the observer marked running and the reader started.
    /// </summary>
    internal void Start()
    {
        lock (gate)
        {
            if (running) return;
            frames.Clear();
            queries.Clear();
            received = 0;
            omitted = 0;
            // A reader stopped by an error leaves its handle open; it is closed before a new one
            // replaces it.
            if (handle != IntPtr.Zero) CloseHandle(handle);
            handle = CreateFile(@"\\.\XboxGIP", 0xc0000000, 3, IntPtr.Zero, 3, 0x40000080, IntPtr.Zero);
            CheckHandle(handle);
            try { if (Io(handle, true) == null) throw new TimeoutException("Windows no confirmo la enumeracion XboxGIP."); }
            catch { CloseHandle(handle); handle = IntPtr.Zero; throw; }
            error = "";
            running = true;
            reader = new Thread(ReadLoop) { IsBackground = true };
            reader.Start();
        }
    }

    /// <summary>
    /// Read timeouts return null and loop, so the running flag is rechecked at least every 400 ms.
    /// Cancellation (995) is ignored, and any other error while running records its message and
    /// stops the loop.
    /// </summary>
    void ReadLoop()
    {
        while (running)
        {
            try
            {
                var bytes = Io(handle, false);
                if (bytes == null) continue;
                var item = Parse(bytes);
                item["utc"] = DateTime.UtcNow.ToString("o");
                item["receivedTicks"] = Stopwatch.GetTimestamp();
                lock (gate)
                {
                    // The ordinal is assigned under the lock, so it stays consistent with received
                    // even when the frame itself is dropped.
                    item["ordinal"] = ++received;
                    if (frames.Count < 500) frames.Add(item);
                    else omitted++;
                }
            }
            catch (Win32Exception e)
            {
                if (running && e.NativeErrorCode != 995) { lock (gate) error = e.Message; running=false; }
            }
            catch (Exception e)
            {
                if (running) { lock (gate) error = e.Message; running=false; }
            }
        }
    }

    internal object Snapshot()
    {
        // The lists are copied to arrays under the lock, so the caller's view does not change
        // while the reader keeps adding frames.
        lock (gate) return new {
            schema="alnomex-gip-read-queries-v1",
            available = true,
            active=running, error=error, omitted=omitted, received=received,
            queries=queries.ToArray(),
            controllers=frames.ToArray(), method="Only identification, serial and GetCalibration read requests allowed. StartCalibration blocked. XInput not matched to GIP. No calibration writes."
        };
    }
    internal object State()
    {
        // The controllers list is rebuilt from the buffered frames on every call.
        lock (gate) return new { active = running, error = error, frames = frames.Count, omitted = omitted, controllers = Announcements(frames), calibration = false };
    }
    internal static bool Supported(int vid, int pid)
    {
        // Matches only when the product id appears in NativeUsb.Pids.
        return vid == 0x045e && Array.IndexOf(NativeUsb.Pids, pid) >= 0;
    }
    internal static object[] Announcements(IEnumerable<object> source)
    {
        var devices = new Dictionary<string, object>();
        foreach (object item in source)
        {
            var dict = item as Dictionary<string, object>;
            if (dict == null || Convert.ToByte(dict["command"]) != 0x02) continue;
            var hex = Convert.ToString(dict["payload"]);
            if (string.IsNullOrEmpty(hex)) continue;
            var data = Array.ConvertAll(hex.Split(' '), s => Convert.ToByte(s, 16));
            if (data.Length < 20) continue;
            int vid = BitConverter.ToUInt16(data, 8), pid = BitConverter.ToUInt16(data, 10);
            if (!Supported(vid, pid)) continue;
            var deviceId = (string)dict["deviceId"];
            devices[deviceId] = new { deviceId = deviceId, name = pid == 0x0b12 ? "Xbox Series · anuncio GIP" : pid == 0x02ea ? "Xbox One S · anuncio GIP" : "Xbox · anuncio GIP", vendorId = vid, productId = pid, firmware = BitConverter.ToUInt16(data, 12) + "." + BitConverter.ToUInt16(data, 14) + "." + BitConverter.ToUInt16(data, 16) + "." + BitConverter.ToUInt16(data, 18) };
        }
        return new List<object>(devices.Values).ToArray();
    }

    public void Dispose()
    {
        // Clearing running first makes the reader treat the cancellation below as shutdown and
        // exit, rather than record an error.
        running = false;
        var value = handle;
        if (value != IntPtr.Zero)
        {
            CancelIoEx(value, IntPtr.Zero);
            if (reader != null && !reader.Join(5000))
            {
                // Do not close a Win32 handle while an overlapped operation may still
                // reference kernel-owned buffers.
                lock (gate) error = "La cancelación del observador no terminó en cinco segundos.";
                return;
            }
            CloseHandle(value);
            handle = IntPtr.Zero;
        }
    }
}
