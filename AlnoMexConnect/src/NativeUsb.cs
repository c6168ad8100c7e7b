using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;
sealed class NativeUsb : IDisposable
{
    // Identificador de interfaz USB del driver original dc1-controller.
    static readonly Guid InterfaceGuid = new Guid("020bc73c-0dca-4ee3-96d5-ab006ada5938");
    // Mandos Xbox cableados con identidad usada por el driver original.
    internal static int[] Pids = new int[] { 0x02D1, 0x02DD, 0x02E3, 0x02EA, 0x0B00, 0x0B05, 0x0B12 };
    [StructLayout(LayoutKind.Sequential)] struct InterfaceData
    {
        // Tamaño de la estructura requerido por SetupAPI.
        public int Size;
        // Clase de la interfaz USB recibida como referencia.
        public Guid Class;
        // Estado reservado de SetupAPI.
        public int Flags;
        // Puntero reservado no usado por el driver.
        public IntPtr Reserved;
    }
    // Estado de un mando de la familia XInput.
    [StructLayout(LayoutKind.Sequential)] struct PadState
    {
        // Contador de estado reportado por XINPUT_GAMEPAD.
        public uint Packet;
        // Botones y D-pad sin el campo analógico de disparadores.
        public ushort Buttons;
        // Gatillo izquierdo en 0-255.
        public byte LT;
        // Gatillo derecho en 0-255.
        public byte RT;
        // Eje horizontal izquierdo: valores con signo de 16 bits.
        public short LX;
        // Eje vertical izquierdo: valores con signo de 16 bits.
        public short LY;
        // Eje horizontal derecho: valores con signo de 16 bits.
        public short RX;
        // Eje vertical derecho: valores con signo de 16 bits.
        public short RY;
    }
    // Vibración de cada motor en una ranura XInput.
    [StructLayout(LayoutKind.Sequential)] struct Vibration
    {
        // Intensidad del motor izquierdo, 0-65535.
        public ushort Left;
        // Intensidad del motor derecho, 0-65535.
        public ushort Right;
    }
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    // Seleccionar dispositivos a partir de una clase USB.
    static extern IntPtr SetupDiGetClassDevs(ref Guid guid, string name, IntPtr parent, uint flags);
    [DllImport("setupapi.dll", SetLastError = true)]
    // Recorrer las interfaces de la lista de dispositivos.
    static extern bool SetupDiEnumDeviceInterfaces(IntPtr set, IntPtr data, ref Guid guid, uint index, ref InterfaceData item);
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    // Obtener la ruta de acceso documentada para la interfaz USB.
    static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr set, ref InterfaceData item, IntPtr detail, uint length, out uint needed, IntPtr info);
    [DllImport("setupapi.dll")]
    // Liberar la lista de dispositivos creada por SetupAPI.
    static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    // Abrir la ruta USB con acceso de lectura/escritura compartido.
    static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint mode, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError = true)]
    // Enviar un control USB exactamente al receptor del driver original.
    static extern bool DeviceIoControl(SafeFileHandle h, uint code, byte[] input, int inLength, byte[] output, int outLength, out uint count, IntPtr overlapped);
    [DllImport("xinput1_4.dll")]
    // Leer el estado oficial y compatible de un mando Xbox.
    static extern uint XInputGetState(uint index, out PadState state);
    [DllImport("xinput1_4.dll")]
    // Enviar vibración o detener un motor.
    static extern uint XInputSetState(uint index, ref Vibration state);
    // Convertir bytes a texto hexadecimal separado por espacios.
    internal static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", " ").ToLowerInvariant(); }
    // Comparar lecturas exactas de bloques de calibración.
    static bool Same(byte[] a, byte[] b) { return a != null && b != null && Hex(a) == Hex(b); }
    // Validar límites recibidos antes de guardar o escribir calibración.
    internal static void ValidateBlock(byte[] data, int axes)
    {
        // Each axis takes four bytes: a little-endian ushort at offset 0 and a second one at
        // offset 2. The block must be exactly axes * 4 bytes long, so four stick axes need 16
        // bytes and two triggers need 8.
        if (data.Length != axes * 4) throw new InvalidDataException("Longitud de bloque no válida.");
        for (int i = 0; i < axes; i++)
        {
            int high = BitConverter.ToUInt16(data, i * 4), low = BitConverter.ToUInt16(data, i * 4 + 2);
            // For every axis, the first value must be at most 0x0FFF and strictly greater than the
            // second value. Any other block is rejected before it is saved or sent.
            if (high > 0x0FFF || high <= low) throw new InvalidDataException("Límites de calibración no válidos.");
        }
    }
    // Construir el vector exacto que se envía al endpoint de datos del protocolo original.
    internal static byte[] Packet(int value, int index, byte[] data, out bool wait)
    {
        wait = false;
        // The only non-empty, non-calibration writes accepted are three fixed two-byte payloads,
        // each tied to one index and sent with value 0x0200.
        bool allowed = value == 0x0200 && data.Length == 2 && ((index == 0x020F && Hex(data) == "db 51") || (index == 0x0210 && Hex(data) == "6e ff") || (index == 0x0211 && Hex(data) == "aa ab"));
        // Empty reads of samples, state or profile are accepted for sticks (0x1004, 0x1000-0x1002)
        // and triggers (0x0F04, 0x0F01-0x0F03). These set wait.
        if (data.Length == 0 && ((value == 0x1004 && (index == 0x1000 || index == 0x1001 || index == 0x1002)) || (value == 0x0F04 && (index == 0x0F01 || index == 0x0F02 || index == 0x0F03)))) { allowed = true; wait = true; }
        // Stick calibration writes must carry a valid four-axis block. Only the 0x1004 variant
        // sets wait.
        if ((value == 0x1002 || value == 0x1004) && index == 0x1003) { ValidateBlock(data, 4); allowed = true; wait = value == 0x1004; }
        if ((value == 0x0F02 || value == 0x0F04) && index == 0x0F06) { ValidateBlock(data, 2); allowed = true; wait = value == 0x0F04; }
        if (value == 0x0F04 && index == 0x0F07 && data.Length == 0) allowed = true;
        if (!allowed) throw new InvalidDataException("Operación fuera del protocolo de calibración permitido.");
        // The layout is a fixed 81-byte buffer: the flag at 8, 0x10 at 10, then value at 11, index
        // at 13 and data length at 15, each as a ushort, with the payload from 17. The largest
        // accepted payload is 16 bytes, which ends at byte 32.
        byte[] p = new byte[81];
        // The flag is 0 for waiting operations and 1 for the rest.
        p[8] = wait ? (byte)0 : (byte)1;
        p[10] = 0x10;
        BitConverter.GetBytes((ushort)value).CopyTo(p, 11);
        BitConverter.GetBytes((ushort)index).CopyTo(p, 13);
        BitConverter.GetBytes((ushort)data.Length).CopyTo(p, 15);
        data.CopyTo(p, 17);
        return p;
    }
    // Buscar interfaces USB de mandos Xbox; con calibrationOnly, sólo las de la tabla de calibración.
    static List<string> PathsFor(Guid guid, bool calibrationOnly)
    {
        var found = new List<string>();
        // The flags 0x12 combine DIGCF_PRESENT and DIGCF_DEVICEINTERFACE, so only connected
        // devices that expose this interface class are listed.
        IntPtr set = SetupDiGetClassDevs(ref guid, null, IntPtr.Zero, 0x12);
        if (set == new IntPtr(-1)) throw new Win32Exception();
        try
        {
            // Enumeration stops after at most 256 interfaces, even if more exist.
            for (uint i = 0; i < 256; i++)
            {
                var item = new InterfaceData { Size = Marshal.SizeOf(typeof(InterfaceData)) };
                // The error 259 (ERROR_NO_MORE_ITEMS) is the normal end of the list. Any other
                // failure aborts the search.
                if (!SetupDiEnumDeviceInterfaces(set, IntPtr.Zero, ref guid, i, ref item)) { if (Marshal.GetLastWin32Error() == 259) break; throw new Win32Exception(); }
                uint size;
                // This first call only asks for the required buffer size. Its failure is expected
                // and ignored.
                SetupDiGetDeviceInterfaceDetail(set, ref item, IntPtr.Zero, 0, out size, IntPtr.Zero);
                IntPtr detail = Marshal.AllocHGlobal((int)size);
                try
                {
                    // cbSize must be 8 in a 64-bit process and 6 in a 32-bit one, because the
                    // native structure has different packing. A wrong value makes the next call
                    // fail.
                    Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
                    if (!SetupDiGetDeviceInterfaceDetail(set, ref item, detail, size, out size, IntPtr.Zero)) throw new Win32Exception();
                    // The device path starts right after the four-byte cbSize field.
                    string path = Marshal.PtrToStringUni(IntPtr.Add(detail, 4));
                    if (calibrationOnly)
                    {
                        // The path must contain the Microsoft vendor ID and one of the listed
                        // PIDs, so a path is only added on a match.
                        foreach (int pid in Pids) if (path.ToLowerInvariant().Contains("vid_045e&pid_" + pid.ToString("x4"))) found.Add(path);
                    }
                    else
                    {
                        var discovered = XboxCatalog.FromPath(path);
                        if (discovered != null) found.Add(path);
                    }
                }
                finally { Marshal.FreeHGlobal(detail); }
            }
        }
        finally { SetupDiDestroyDeviceInfoList(set); }
        return found;
    }
    internal static List<string> Paths() { return PathsFor(InterfaceGuid, true); }
    // Buscar mandos Xbox cableados de cualquier modelo del catálogo para diagnóstico.
    internal static List<string> DiagnosticPaths() { return PathsFor(new Guid("a5dcbf10-6530-11d2-901f-00c04fb951ed"), false); }
    internal static object DiagnosticPresence()
    {
        var paths = DiagnosticPaths();
        string hash = null;
        // A hash is produced only when exactly one device is found. The path is lowercased first
        // so that case differences give the same hash.
        if (paths.Count == 1) using (SHA256 h = SHA256.Create()) hash = Hex(h.ComputeHash(Encoding.UTF8.GetBytes(paths[0].ToLowerInvariant())));
        return new { count = paths.Count, fingerprint = hash };
    }
    // Describir los mandos físicos cableados mediante identidad USB, sin acceder al contenido exclusivo.
    internal static object Discovery()
    {
        var found = new List<XboxCatalog.Entry>();
        foreach (var path in DiagnosticPaths())
        {
            var entry = XboxCatalog.FromPath(path);
            if (entry != null) found.Add(entry);
        }
        return found;
    }
    internal static string ModelName(int product) { var entry = XboxCatalog.Find(product); return entry == null ? "Xbox" : entry.name; }
    internal static object Presence()
    {
        var paths = Paths();
        string hash = null;
        if (paths.Count == 1) using (SHA256 h = SHA256.Create()) hash = Hex(h.ComputeHash(Encoding.UTF8.GetBytes(paths[0].ToLowerInvariant())));
        return new { count = paths.Count, fingerprint = hash };
    }
    readonly object gate = new object();
    internal string LastOperation = "idle";
    SafeFileHandle handle;
    volatile string connection;
    string serial, backupPath;
    int pid;
    byte[] previousBlock, previousTrigger;
    int matchingReads, triggerReads;
    bool backupWritten, triggerBackupWritten;
    internal object Connect()
    {
        lock (gate)
        {
            // Any previous handle is closed before enumerating. The lock is reentrant, so Dispose
            // can take it again here.
            Dispose();
            LastOperation = "enumerate";
            var paths = Paths();
            // The connection requires exactly one matching controller, so zero or several throw.
            if (paths.Count != 1) throw new IOException("Conecta por cable un único Xbox compatible con el driver original. Encontrados: " + paths.Count);
            string path = paths[0], lower = path.ToLowerInvariant(); pid = 0;
            // If several PIDs appear in the path, the last one in Pids wins. If none matches, pid
            // stays 0.
            foreach (int known in Pids) if (lower.Contains("pid_" + known.ToString("x4"))) pid = known;
            // The serial is taken from the third '#'-separated segment of the path. A path with
            // fewer segments throws here.
            serial = path.Split('#')[2];
            LastOperation = "open-handle";
            // The access mask requests GENERIC_READ | GENERIC_WRITE. Share mode 3 allows
            // read/write sharing, and mode 3 is OPEN_EXISTING.
            handle = CreateFile(path, 0xC0000000, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
            if (handle.IsInvalid) { handle.Dispose(); handle = null; throw new Win32Exception(); }
            // Identificador nuevo para esta conexión.
            connection = Guid.NewGuid().ToString("N");
            // Backup state is reset for each connection, so a new device must be read twice
            // again before any write is allowed.
            previousBlock = null; previousTrigger = null; matchingReads = 0; triggerReads = 0;
            triggerBackupWritten = false;
            backupWritten = false; backupPath = null;
            return new { connection = connection, vendorId = 0x045E, productId = pid, serialNumber = serial, model = ModelName(pid), engine = "Native EP0 via dc1-controller", hostCalibration = pid == 0x02EA || pid == 0x02DD || pid == 0x02D1, firmware = ReadFirmware() };
        }
    }
    // Consultar el firmware del modelo conectado.
    string ReadFirmware()
    {
        LastOperation = "firmware-query";
        return Firmware.Read(pid);
    }
    // Verificar que una llamada corresponde a la conexión abierta.
    void Check(string id)
    {
        // Every locked call is bound to the connection ID it received. A reconnect therefore
        // invalidates older IDs.
        if (handle == null || handle.IsClosed || connection != id) throw new IOException("La conexión nativa cambió. Reconecta el mando.");
    }
    // Ejecutar una operación EP0 y conservar una copia del bloque original de calibración.
    internal object Transfer(string id, int value, int index, byte[] data)
    {
        lock (gate) {
        Check(id);
        LastOperation = data.Length == 0 ? "read-profile-or-state" : (index == 0x1003 || index == 0x0F06) ? "calibration-write" : "initialize";
        // Packet throws for anything outside the allowed set before any I/O is done.
        bool wait; var packet = Packet(value, index, data, out wait);
        if (data.Length == 0) LastOperation = index == 0x1002 ? "read-sticks-profile" : index == 0x1001 ? "read-sticks-state" : index == 0x1000 ? "read-sticks-samples" : index == 0x0F03 ? "read-triggers-profile" : index == 0x0F02 ? "read-triggers-state" : index == 0x0F01 ? "read-triggers-samples" : "read-status";
        bool writing = data.Length > 0 && (index == 0x1003 || index == 0x0F06);
        // A calibration write needs a saved stick backup after at least two identical stick reads.
        // A trigger write additionally needs the trigger backup.
        if (writing && (!backupWritten || matchingReads < 2 || (index == 0x0F06 && !triggerBackupWritten))) throw new IOException("Falta validar y conservar el bloque original antes de escribir.");
        var output = new byte[64]; uint count;
        var ok = DeviceIoControl(handle, 0x40001CB8, packet, packet.Length, output, output.Length, out count, IntPtr.Zero);
        int error = ok ? 0 : Marshal.GetLastWin32Error();
        // Anything beyond the 64-byte output buffer is treated as invalid. Otherwise only count
        // bytes are returned.
        if (count > 64) throw new InvalidDataException("Respuesta fuera de longitud.");
        var result = new byte[count]; Array.Copy(output, result, result.Length);
        // The stick profile is recognised by its four-byte header, and the 16 bytes after it are
        // the block.
        if (ok && value == 0x1004 && index == 0x1002 && result.Length >= 20 && Hex(Sub(result, 0, 4)) == "00 02 10 10")
        {
            byte[] block = Sub(result, 4, 16); ValidateBlock(block, 4);
            // This counts consecutive identical reads. A differing read restarts the count at 1,
            // so two equal reads in a row are needed.
            matchingReads = Same(previousBlock, block) ? matchingReads + 1 : 1; previousBlock = block;
            // The stick backup is written once per connection. Later matching reads do not
            // overwrite it.
            if (matchingReads >= 2 && !backupWritten)
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlnoMexGaming", "XboxNativo", "Backups");
                // Characters that are not letters, digits, '_' or '-' are replaced so that the
                // serial is valid as a file name.
                Directory.CreateDirectory(folder); string safe = System.Text.RegularExpressions.Regex.Replace(serial, "[^a-zA-Z0-9_-]", "_");
                backupPath = Path.Combine(folder, "XBOX-045E-" + pid.ToString("X4") + "-" + safe + "-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + ".json");
                File.WriteAllText(backupPath, new JavaScriptSerializer().Serialize(new { schema = "alnomex-xbox-backup-v1.5", timestampUtc = DateTime.UtcNow.ToString("o"), vendorId = 0x045E, productId = pid, serial = serial, axes = Hex(block), source = "driver-original-EP0" }));
                backupWritten = true;
            }
        }
        if (ok && value == 0x0F04 && index == 0x0F03 && result.Length >= 12 && Hex(Sub(result, 0, 4)) == "00 03 0f 08")
        {
            byte[] block = Sub(result, 4, 8); ValidateBlock(block, 2);
            triggerReads = Same(previousTrigger, block) ? triggerReads + 1 : 1; previousTrigger = block;
            // Trigger values are added only to the existing stick backup file, so without a stick
            // backup the trigger backup is never written.
            if (triggerReads >= 2 && backupWritten && !triggerBackupWritten)
            {
                var serializer = new JavaScriptSerializer();
                var saved = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(backupPath));
                saved["gatillos"] = Hex(block);
                File.WriteAllText(backupPath, serializer.Serialize(saved));
                triggerBackupWritten = true;
            }
        }
        return new { ok = ok, error = error, wait = wait, count = count, length = ok ? data.Length : 0, bytes = result, backupPath = backupPath, transport = "dc1-controller/IOCTL40001CB8", packet = wait ? "c0 00 08 00 00 ff 3c 00" : null };
        }
    }
    static byte[] Sub(byte[] b, int start, int count) { byte[] r = new byte[count]; Array.Copy(b, start, r, 0, count); return r; }
    // Leer el estado XInput de los cuatro puertos mientras la conexión esté activa.
    internal object Input(string id)
    {
        // This check runs without the lock. It relies on connection being volatile and does not
        // touch the handle.
        if (id == null || connection != id) throw new IOException("La conexión nativa cambió. Reconecta el mando.");
        var pads = new List<object>();
        for (uint i = 0; i < 4; i++)
        {
            PadState s;
            if (XInputGetState(i, out s) != 0) continue;
            // Triggers map 0-255 to 0.0-1.0. The Y axes are sign-inverted relative to XInput.
            pads.Add(new { index = i, packet = s.Packet, buttons = s.Buttons, lt = s.LT / 255.0, rt = s.RT / 255.0, lx = Norm(s.LX), ly = -Norm(s.LY), rx = Norm(s.RX), ry = -Norm(s.RY) });
        }
        return new { inputs = pads, mode = "XInput", intercepts = "not-established", readOnly = true };
    }
    /// <summary>
    /// Each side is divided by its own range, so -32768 maps to -1.0 and 32767 maps to 1.0 exactly.
    /// </summary>
    static double Norm(short x) { return x / (x < 0 ? 32768.0 : 32767.0); }
    // Aplicar o detener únicamente un mando conocido, único y activo de la sesión.
    internal object Rumble(string id, double left, double right)
    {
        lock (gate) {
        Check(id);
        int active = 0; uint slot = 0; var s = new PadState();
        // slot ends as the last connected XInput index. It is only used when exactly one slot is
        // connected.
        for (uint i = 0; i < 4; i++) if (XInputGetState(i, out s) == 0) { active++; slot = i; }
        if (active != 1) throw new IOException("La vibración necesita una única ranura XInput.");
        if (left < 0 || left > 1 || right < 0 || right > 1) throw new InvalidDataException("Intensidad no válida.");
        // The cast truncates, so 0.5 gives 32767 and 1.0 gives 65535.
        var v = new Vibration { Left = (ushort)(left * 65535), Right = (ushort)(right * 65535) };
        if (XInputSetState(slot, ref v) != 0) throw new IOException("No se pudo enviar vibración.");
        return new { ok = true };
        }
    }
    // Cerrar el handle sólo cuando el identificador corresponde a la conexión activa.
    internal void CloseConnection(string id)
    {
        // A stale or null ID leaves the current connection open.
        lock (gate) { if (id != null && connection == id) Dispose(); }
    }
    public void Dispose()
    {
        lock (gate) {
        if (handle != null) { handle.Dispose(); handle = null; }
        connection = null;
        }
    }
}
