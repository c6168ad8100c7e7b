/*
 * Runs a two-step firmware update for a USB Xbox controller through a helper executable that is
 * unpacked from the assembly's resources and started with --inspect or --update. Prepare
 * identifies the controller and compares its firmware with a known profile, then downloads a
 * package if that version is newer. Run accepts only that prepared package: it re-checks the bytes
 * and the controller, sends CONFIRM to the helper, follows its JSON event lines until a result
 * arrives, then polls with --inspect until the new version is reported. All fields are shared
 * under one lock, and each phase change is written to a JSON journal under local application data.
 * Callers pass a checkIdentity callback that runs between steps, and any exception it throws ends
 * the step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal sealed class FirmwareJob
{
    /// <summary>
    /// Guards every mutable field below. Set and State take it again while it is already held,
    /// which is allowed because Monitor locks are re-entrant on the same thread.
    /// </summary>
    private readonly object gate = new object();
    /// <summary>
    /// phase is checked by Run, which proceeds only when it is exactly "prepared". current is the
    /// firmware the controller reported during Prepare, and version is the target firmware.
    /// </summary>
    private string phase = "idle", message = "", version = "", current = "", model = "", hash = "", serial = "";
    /// <summary>
    /// Non-null only between a successful Prepare and the end of Run or a call to Fail, so it marks
    /// whether a package may be written.
    /// </summary>
    private FirmwarePackage package;
    private double percent;
    private uint component;
    private bool active;
    private int identifiedPid;
    /// <summary>
    /// Location of the last-session snapshot written by Set. Trace keeps its event log in the same
    /// folder.
    /// </summary>
    private readonly string journal = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrisaTo", "Connect", "firmware-last-session.json");

    /// <summary>
    /// Used in Run to keep the machine awake while firmware is being written, and to clear that
    /// request afterwards.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    /// <summary>
    /// Returns true when the firmware service is in any state other than Stopped, or when another
    /// process currently holds the worker mutex.
    /// </summary>
    internal static bool ExternalActive
    {
        get
        {
            try
            {
                // If opening or querying the service fails, for example because it is not
                // installed, the empty catch passes control on to the mutex check.
                using (ServiceController service = new ServiceController("AlnoMexFirmwareTrial"))
                    if (service.Status != ServiceControllerStatus.Stopped)
                        return true;
            }
            catch
            {
            }
            try
            {
                using (Mutex worker = Mutex.OpenExisting(@"Local\AlnoMexFirmwareWorker"))
                {
                    bool owned = false;
                    try
                    {
                        // A zero-timeout wait never blocks. Getting the mutex means nobody else
                        // holds it, so the result is false, while failing to get it means a worker
                        // holds it.
                        owned = worker.WaitOne(0);
                        return !owned;
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex is handed to this thread, which means its owner has
                        // died. It counts as not active, and owned makes the finally release it.
                        owned = true;
                        return false;
                    }
                    finally
                    {
                        if (owned)
                            worker.ReleaseMutex();
                    }
                }
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // No mutex with that name exists, so no worker is running.
                return false;
            }
        }
    }

    internal object State()
    {
        lock (gate)
        {
            // Builds a fresh anonymous snapshot on each call. compatibleUsb and administrator are
            // recomputed each time rather than stored.
            return new
            {
                phase,
                message,
                version,
                current,
                model,
                identifiedPid,
                hash,
                serial,
                percent,
                component,
                active,
                compatibleUsb =
                    XboxCatalog.FirmwareQueryUsb(identifiedPid),
                administrator =
                    new WindowsPrincipal(WindowsIdentity.GetCurrent())
                        .IsInRole(WindowsBuiltInRole.Administrator)
            };
        }
    }

    internal bool MatchesIdentity(string fingerprint, string deviceSerial)
    {
        lock (gate)
        {
            // Returns false whenever nothing is prepared, so an identity can never match after
            // Fail or after a Run has finished.
            return package != null &&
                package.Fingerprint == fingerprint &&
                package.Serial == deviceSerial;
        }
    }

    internal void Fail(string text)
    {
        // Dropping the package means a later Run throws until Prepare succeeds again.
        lock (gate) { package = null; active = false; }
        Set("error", text);
    }

    internal bool Active { get { lock (gate) return active; } }
    internal string PreparedHash
    {
        get
        {
            lock (gate)
                return package == null
                    ? null
                    : package.Hash;
        }
    }

    /// <summary>
    /// Updates phase and message, then rewrites the journal with the full State snapshot. Any IO or
    /// serialization failure is swallowed, so a journal problem never interrupts an update.
    /// </summary>
    private void Set(string state, string text)
    {
        lock (gate)
        {
            phase = state;
            message = text;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(journal));
                File.WriteAllText(journal,
                    new JavaScriptSerializer().Serialize(State()));
            }
            catch { }
        }
    }

    private void Trace(string line)
    {
        try
        {
            string file = Path.Combine(Path.GetDirectoryName(journal),
                "firmware-events.jsonl");
            // Once the log grows past 262144 bytes (256 KiB), it is emptied before the next
            // append, so its size stays near that limit plus one line.
            if (File.Exists(file) && new FileInfo(file).Length > 262144)
                File.WriteAllText(file, "");

            File.AppendAllText(file, new JavaScriptSerializer().Serialize(
                new { time = DateTime.UtcNow.ToString("o"), line }) +
                Environment.NewLine);
        }
        catch { }
    }

    /// <summary>
    /// Extracts the embedded helper into a folder named after the hash of its bytes and returns the
    /// path to the extracted file.
    /// </summary>
    private static string Worker()
    {
        byte[] bytes;
        using (Stream stream = Assembly.GetExecutingAssembly().
            GetManifestResourceStream("Firmware-Host.exe"))
        using (MemoryStream copy = new MemoryStream())
        {
            if (stream == null)
                throw new InvalidDataException(
                    "Falta el componente de firmware.");
            stream.CopyTo(copy);
            bytes = copy.ToArray();
        }

        string id = FirmwareCatalog.Hash(bytes);
        string folder = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData),
            "PrisaTo", "Connect", "FirmwareWorker", id);
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, "Firmware-Host.exe");
        // An existing file is left as it is. The re-hash below then throws if its contents differ
        // from the embedded bytes, instead of overwriting it.
        if (!File.Exists(path))
            File.WriteAllBytes(path, bytes);
        if (FirmwareCatalog.Hash(File.ReadAllBytes(path)) != id)
            throw new InvalidDataException(
                "El componente de firmware no coincide.");
        return path;
    }

    private static Process OpenWorker(string args)
    {
        Process process = new Process { StartInfo = new ProcessStartInfo(
            Worker(), args)
        { UseShellExecute = false, CreateNoWindow = true,
          RedirectStandardInput = true, RedirectStandardOutput = true } };
        process.Start();
        return process;
    }

    /// <summary>
    /// Reads one stdout line and waits at most 15000 ms. On timeout it kills the helper and throws.
    /// A null line means the helper closed its output without answering.
    /// </summary>
    private static string ReadWithTimeout(Process process)
    {
        Task<string> read = Task.Factory.StartNew(() =>
            process.StandardOutput.ReadLine());
        if (!read.Wait(15000))
        {
            try { process.Kill(); } catch { }
            throw new System.TimeoutException(
                "El mando no respondio a la identificacion.");
        }
        if (read.Result == null)
            throw new IOException("No se pudo identificar el mando.");
        return read.Result;
    }

    private static Dictionary<string, object> Parse(string line)
    {
        return new JavaScriptSerializer()
            .Deserialize<Dictionary<string, object>>(line);
    }

    /// <summary>
    /// Identifies the controller and, when an update applies, downloads and stores the package that
    /// Run will later require. Failures are recorded as phase "error" and are not rethrown.
    /// </summary>
    internal void Prepare(string fingerprint, string deviceSerial,
        Action checkIdentity, int productId = 746)
    {
        // This check runs outside the try, so an unknown product id throws to the caller and
        // leaves the job state unchanged.
        if (XboxCatalog.Find(productId) == null)
            throw new InvalidDataException(
                "Modelo fuera de esta consulta.");
        lock (gate)
        {
            active = true;
            package = null;
            hash = "";
            percent = 0;
            component = 0;
            version = "";
            current = "";
            serial = deviceSerial;
            identifiedPid = productId;
            model = XboxCatalog.Find(productId).name;
        }
        Set("checking", "Consultando el mando y el catalogo de Microsoft.");
        // The finally clears active and calls Set again with the current phase, so the journal
        // shows active false after every exit, including the early returns.
        try
        {
            // Models outside the USB query set stop after the identity check in phase
            // "identified", without reading firmware or preparing a package.
            if (!XboxCatalog.FirmwareQueryUsb(productId))
            {
                checkIdentity();
                Set("identified",
                    "Dispositivo identificado en el catalogo local. Consulta nativa de " +
                    "firmware y escritura pendientes para este protocolo.");
                return;
            }
            string line;
            string installed;
            Dictionary<string, object> ready;
            using (Process process = OpenWorker("--inspect"))
            {
                line = ReadWithTimeout(process);
                ready = Parse(line);
                // The helper's first line must be a "ready" event for the same product id, and its
                // firmware field becomes the installed version.
                if (Convert.ToString(ready["event"]) != "ready" ||
                    Convert.ToInt32(ready["pid"]) != productId)
                    throw new IOException(
                        "El componente no pudo identificar el mando esperado.");
                installed = Convert.ToString(ready["firmware"]);
                // The inspection counts only if the helper also exits within 5 s with exit code 0.
                if (!process.WaitForExit(5000) || process.ExitCode != 0)
                    throw new IOException("Identificacion incompleta.");
            }
            checkIdentity();
            lock (gate) current = installed;
            FirmwareProfiles.Profile profile = FirmwareProfiles.Find(
                productId);
            if (profile == null)
                throw new InvalidDataException(
                    "No hay un paquete revisado para este PID.");
            lock (gate) version = profile.Version;
            if (new Version(installed) >= new Version(profile.Version))
            {
                Set("up-to-date",
                    "La version instalada coincide o es posterior al paquete " +
                    "oficial de esta prueba. No se ofrece una bajada de version.");
                return;
            }
            Set("downloading",
                "Descargando y verificando el paquete de Microsoft para este PID.");
            FirmwarePackage downloaded = FirmwareCatalog.DownloadModel(
                productId, installed, fingerprint, deviceSerial);
            // The identity is checked again after the download, so a package is not kept if the
            // controller changed in the meantime.
            checkIdentity();
            lock (gate)
            {
                package = downloaded;
                version = downloaded.Version;
                hash = downloaded.Hash;
            }
            Set("prepared",
                "Paquete verificado. Revisa las versiones antes de confirmar.");
        }
        catch (Exception ex)
        {
            Set("error", ex.Message);
        }
        finally { lock (gate) { active = false; Set(phase, message); } }
    }

    /// <summary>
    /// Writes the prepared package. It fails with "error" if nothing has been sent to the helper
    /// yet, and with "uncertain" once CONFIRM may have been sent.
    /// </summary>
    internal void Run(string expectedHash, Action checkIdentity)
    {
        FirmwarePackage prepared;
        lock (gate)
        {
            // This check is outside the try, so a stale or mismatched hash throws to the caller
            // without changing any state.
            if (package == null || phase != "prepared" ||
                package.Hash != expectedHash)
                throw new InvalidOperationException(
                    "Comprueba el firmware otra vez.");
            prepared = package;
            active = true;
            percent = 0;
            component = 0;
        }
        bool wroteFirmware = false,
            receivedResult = false;
        try
        {
            checkIdentity();
            using (FileStream stream = new FileStream(prepared.Path,
                FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                byte[] bytes = new byte[stream.Length];
                int total = 0;
                int read;
                // Read may return fewer bytes than requested, so the loop continues until the
                // buffer is full or the stream ends.
                while (total < bytes.Length &&
                    (read = stream.Read(bytes, total, bytes.Length - total)) > 0)
                    total += read;
                // A file that shrank or was altered since Prepare fails here, before the helper is
                // started.
                if (total != bytes.Length ||
                    FirmwareCatalog.Hash(bytes) != prepared.Hash)
                    throw new InvalidDataException(
                        "El paquete preparado cambio.");
                FirmwareProfiles.Validate(bytes, prepared.ProductId,
                    prepared.Version);
                Set("starting", "Confirmando la identidad del mando.");
                using (Process process = OpenWorker("--update \"" +
                    prepared.Path + "\""))
                {
                    string first = ReadWithTimeout(process);
                    Trace(first);
                    Dictionary<string, object> ready = Parse(first);
                    // The helper must report the same product id and the same firmware that
                    // Prepare recorded in Current, otherwise nothing is confirmed.
                    if (Convert.ToString(ready["event"]) != "ready" ||
                        Convert.ToInt32(ready["pid"]) != prepared.ProductId ||
                        Convert.ToString(ready["firmware"]) !=
                        prepared.Current)
                        throw new IOException(
                            "El mando o su firmware cambio desde la preparacion.");
                    checkIdentity();
                    Set("authorizing",
                        "Autoriza el servicio temporal de firmware en la ventana de Windows.");
                    // Sets ES_CONTINUOUS, ES_SYSTEM_REQUIRED and ES_DISPLAY_REQUIRED so the system
                    // and display stay on. The finally resets this to ES_CONTINUOUS alone.
                    SetThreadExecutionState(0x80000003);
                    // This flag is set before CONFIRM is written, so any failure from this point
                    // on is reported as "uncertain" rather than "error".
                    wroteFirmware = true;
                    process.StandardInput.WriteLine("CONFIRM");
                    process.StandardInput.Flush();
                    string line;
                    while ((line = process.StandardOutput.
                        ReadLine()) != null)
                    {
                        Trace(line);
                        // Lines that are not JSON objects are only logged.
                        if (!line.StartsWith("{")) continue;
                        var item = Parse(line);
                        string ev = Convert.ToString(item["event"]);
                        if (ev == "started")
                            Set("writing",
                                "Actualizando. Manten conectado el cable y el PC encendido.");
                        if (ev == "progress")
                        {
                            double value = Convert.ToDouble(item["percent"]);
                            // NaN and infinite values are skipped. Other values are clamped, so
                            // 120 becomes 100 and -5 becomes 0.
                            if (!double.IsNaN(value) &&
                                !double.IsInfinity(value))
                                lock (gate)
                                {
                                    percent = Math.Max(0, Math.Min(100, value));
                                    component = Convert.ToUInt32(
                                        item["component"]);
                                }
                        }
                        if (ev == "error")
                            throw new IOException(
                                "Windows devolvio " +
                                Convert.ToString(item["error"]) +
                                " en " + Convert.ToString(item["stage"]) + ".");
                        if (ev == "result")
                        {
                            receivedResult = true;
                            lock (gate)
                                component = Convert.ToUInt32(item["component"]);
                            int resultStatus = Convert.ToInt32(item["status"]);
                            // Only status 0 or 1 is accepted. Any other status throws with the
                            // reported error code and component.
                            if (resultStatus != 0 && resultStatus != 1)
                                throw new IOException(
                                    "Windows no confirmo la actualizacion. Codigo " +
                                    Convert.ToString(item["error"]) +
                                    ", componente " +
                                    Convert.ToString(item["component"]) + ".");
                        }
                    }
                    process.WaitForExit();
                    // The helper's output ended. The write succeeds only if a result event was
                    // seen and the exit code is 0.
                    if (!receivedResult || process.ExitCode != 0)
                        throw new IOException(
                            "No se recibio una confirmacion final de Windows.");
                }
            }
            Set("verifying",
                "Comprobando la version del mando despues de reiniciar.");
            bool ok = false;
            Stopwatch wait = Stopwatch.StartNew();
            // Polls for up to 90 s, waiting 1.5 s before each attempt, which allows at most about
            // 60 attempts when inspections return immediately. Exceptions are swallowed, so a
            // controller that is still rebooting simply causes another try.
            while (wait.ElapsedMilliseconds < 90000 && !ok)
            {
                Thread.Sleep(1500);
                try
                {
                    checkIdentity();
                    using (Process verify = OpenWorker("--inspect"))
                    {
                        string line = ReadWithTimeout(verify);
                        Trace(line);
                        var ready = Parse(line);
                        ok = Convert.ToString(ready["event"]) == "ready" &&
                            Convert.ToInt32(ready["pid"]) ==
                            prepared.ProductId &&
                            Convert.ToString(ready["firmware"]) ==
                            prepared.Version;
                        verify.WaitForExit(5000);
                    }
                    checkIdentity();
                }
                catch { ok = false; }
            }
            if (!ok)
                throw new IOException(
                    "La escritura termino, pero falta verificar la version " +
                    "final. Reconecta el mando y consulta el firmware.");
            // Clearing the package means a further Run needs a new Prepare.
            lock (gate) { percent = 100; current = prepared.Version;
                package = null; }
            Set("completed", "Actualizacion terminada y version final verificada.");
        }
        catch (Exception ex)
        {
            lock (gate) package = null;
            // Chooses "uncertain" once CONFIRM may have reached the helper, because the controller
            // could then be partly written.
            Set(wroteFirmware
                ? "uncertain"
                : "error", ex.Message);
        }
        finally
        {
            // Withdraws the keep-awake request made before CONFIRM. This also runs when the
            // request was never made.
            SetThreadExecutionState(0x80000000);
            lock (gate) { active = false; Set(phase, message); }
        }
    }
}
