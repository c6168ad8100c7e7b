/*
 * Serves numbered requests for one attached USB controller, keeping one calibration session, its
 * connection and device record under a single lock. Request dispatches by op code to status and
 * presence polls, reset, raw input and rumble, firmware prepare and run, and stick and trigger
 * calibration steps. Long work runs on one background thread at a time: busy marks it, and a
 * generation counter lets only the newest worker report failure and clear busy. Attach retries
 * until the presence fingerprint is stable and a session read succeeds, then publishes engine,
 * connection and device together. Status projects that shared state, and Dispose defers cleanup to
 * a running worker.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;

internal sealed class EngineService : IDisposable
{
    /// <summary>
    /// Owns the native USB handle; Attach disposes it before and between attempts, and Dispose
    /// releases it at shutdown.
    /// </summary>
    private readonly NativeUsb usb = new NativeUsb();
    /// <summary>
    /// Injected presence source, defaulting to NativeUsb.Presence; its result is read through Map
    /// by the "count" and "fingerprint" keys.
    /// </summary>
    private readonly Func<object> presenceQuery;
    /// <summary>
    /// When set, LogFailure sends "operation code" here instead of writing the log file.
    /// </summary>
    private readonly Action<string> diagnostic;
    /// <summary>
    /// Guards every mutable field; worker threads and engine callbacks take it before touching
    /// shared state.
    /// </summary>
    private readonly object gate = new object();
    private readonly FirmwareJob firmwareJob = new FirmwareJob();
    /// <summary>
    /// Monotonic clock for the 1500 ms presence throttle in CheckPresence.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch uptime = System.Diagnostics.Stopwatch.StartNew();
    private CalibrationEngine engine;
    private Dictionary<string, object> device;
    private string connection, owner, fingerprint;
    /// <summary>
    /// busy is true while a worker thread runs; fault is set when a worker failure drops the
    /// connection; closed is set by Dispose.
    /// </summary>
    private bool busy, fault, closed;
    /// <summary>
    /// Volatile because the cancellation checks in AttachOnce and the engine's Pulse read it
    /// without holding gate.
    /// </summary>
    private volatile bool cancel;
    private string problem;
    /// <summary>
    /// Uptime in milliseconds at the last presence check, or at the last successful attach.
    /// </summary>
    private long lastPresence;
    private EnginePhase phase = new EnginePhase();
    private DateTime lastSeen;
    private int generation;

    internal EngineService(Func<object> presenceQuery = null, Action<string> diagnostic = null)
    {
        this.presenceQuery = presenceQuery ?? NativeUsb.Presence;
        this.diagnostic = diagnostic;
    }

    /// <summary>
    /// Round-trips any object through JavaScriptSerializer to get a string-keyed dictionary, so
    /// anonymous or typed results can be read by key; numbers come back as serializer types, which
    /// is why callers use Convert.
    /// </summary>
    private static Dictionary<string, object> Map(object x)
    {
        var jss = new JavaScriptSerializer();
        return jss.Deserialize<Dictionary<string, object>>(jss.Serialize(x));
    }

    internal bool FirmwareBusy { get { lock (gate) return firmwareJob.Active || FirmwareJob.ExternalActive; } }

    /// <summary>
    /// The whole dispatch runs under gate, so requests are handled one at a time; long work is
    /// handed to a thread and the call returns at once with a snapshot. Rejections throw
    /// CalibrationIssue with a code. Ops before the CONNECT check need no session.
    /// </summary>
    internal object Request(string who, int op, Dictionary<string, object> data)
    {
        lock (gate)
        {
            // After Dispose every request fails, status polls included.
            if (closed) throw new CalibrationIssue("CLOSED");
            if (op == 13) return firmwareJob.State();
            // While a firmware job started elsewhere is active, everything except op 13 is refused
            // unless this service's own job is the active one.
            if (FirmwareJob.ExternalActive && !firmwareJob.Active) throw new CalibrationIssue("BUSY");
            // Op 14 calls firmwareJob.Prepare and op 15 calls Run; both need no worker running and
            // no pending or uncertain calibration.
            if (op == 14 || op == 15)
            {
                if (busy || firmwareJob.Active) throw new CalibrationIssue("BUSY");
                if (engine != null && (engine.Pending || engine.TriggerPending || engine.CommitUncertain))
                    throw new CalibrationIssue("PENDING");
                // A missing "hash" yields "" (length 0) and is rejected; so is any 64-character
                // value that differs from the hash the last prepare recorded.
                var expected = op == 15 ? Text(data, "hash", "") : null;
                if (op == 15 && (expected.Length != 64 || expected != firmwareJob.PreparedHash))
                    throw new CalibrationIssue("REQUEST");
                // Exactly one diagnostic path, and one the catalog recognizes, is required.
                var paths = NativeUsb.DiagnosticPaths();
                if (paths.Count != 1 || XboxCatalog.FromPath(paths[0]) == null) throw new CalibrationIssue("ONE_DEVICE");
                var firmwarePid = XboxCatalog.FromPath(paths[0]).productId;
                var path = paths[0];
                // The fingerprint is captured now; check re-reads presence during the job and
                // throws IOException if the count is not 1 or the fingerprint changed, which the
                // thread's catch turns into firmwareJob.Fail.
                var expectedFingerprint = Convert.ToString(Map(NativeUsb.DiagnosticPresence())["fingerprint"]);
                // The serial is the third '#'-separated segment of the device path.
                var deviceSerial = path.Split('#')[2];
                Action check = () =>
                {
                    var presence = Map(NativeUsb.DiagnosticPresence());
                    if (Convert.ToInt32(presence["count"]) != 1 ||
                        Convert.ToString(presence["fingerprint"]) != expectedFingerprint)
                        throw new IOException("La identidad USB cambio. Reconecta y comprueba el firmware.");
                };
                if (op == 15)
                {
                    // A run must target the identity recorded by the prepare; Reset then closes
                    // any calibration session before the job thread starts.
                    if (!firmwareJob.MatchesIdentity(expectedFingerprint, deviceSerial)) throw new CalibrationIssue("CONNECT");
                    Reset();
                }
                // busy is set under the lock before the thread starts, so concurrent requests see
                // BUSY; the thread's finally clears it under the lock and completes a deferred
                // Dispose.
                busy = true;
                new Thread(() =>
                {
                    try { if (op == 14) firmwareJob.Prepare(expectedFingerprint, deviceSerial, check, firmwarePid); else firmwareJob.Run(expected, check); }
                    catch (Exception issue) { firmwareJob.Fail(issue.Message); }
                    finally { lock (gate) { busy = false; if (closed) Dispose(); } }
                }) { IsBackground = true, Name = "AlnoMex firmware" }.Start();
                // Returns immediately; progress is read later through op 13.
                return firmwareJob.State();
            }
            if (op == 1)
            {
                // A repeated connect while connected or attaching just returns status.
                if (connection != null || busy) return Status();
                owner = who;
                lastSeen = DateTime.UtcNow;
                Begin("g", () => Attach(), "identify");
                return Status();
            }
            lastSeen = DateTime.UtcNow;
            // Presence is checked only when no worker is running.
            if (op == 2) { if (!busy) CheckPresence(); return Status(); }
            if (op == 9)
            {
                // Reset needs "r" equal to 1; without it the call acts as a status poll.
                if (!data.ContainsKey("r") || Convert.ToInt32(data["r"]) != 1) return Status();
                if (busy) throw new CalibrationIssue("BUSY");
                Reset(); return Status();
            }
            if (op == 10)
            {
                // Adds the discovery list to the presence snapshot; works without a connection.
                var presence = Map(presenceQuery());
                presence["detected"] = NativeUsb.Discovery();
                return presence;
            }
            if (engine == null || connection == null) throw new CalibrationIssue("CONNECT");
            // Input and rumble skip the busy check, so they work during a calibration run.
            if (op == 11) return usb.Input(connection);
            if (op == 12) return usb.Rumble(connection, Number(data, "l"), Number(data, "r"));
            if (busy) throw new CalibrationIssue("BUSY");
            // A dropped connection or an uncertain commit must be cleared by reconnecting before
            // further calibration.
            if (fault || engine.CommitUncertain) throw new CalibrationIssue("RECONNECT");
            // Defaults apply when keys are absent: target "both" and margins of 5.
            var target = Text(data, "s", "both");
            var start = Integer(data, "a", 5);
            var end = Integer(data, "b", 5);
            if (op == 3)
            {
                EngineMath.StickMask(target);
                // While a stick result is pending, only the same target may be run again; another
                // target is refused.
                if (engine.Pending && engine.Target != target) throw new CalibrationIssue("PENDING");
                Begin("g", () => engine.RunSticks(target));
            }
            else if (op == 4) Begin("g", () => engine.SaveSticks(), "save-sticks");
            else if (op == 5) Begin("g", () => engine.RestoreSticks(), "restore-sticks");
            else if (op == 6)
            {
                EngineMath.TriggerMask(target);
                if (engine.TriggerPending && engine.TriggerTarget != target) throw new CalibrationIssue("PENDING");
                // Margins must lie in 0..20 inclusive; for example a=25 gives MARGINS.
                if (start < 0 || start > 20 || end < 0 || end > 20) throw new CalibrationIssue("MARGINS");
                Begin("t", () => engine.RunTriggers(target, start, end));
            }
            else if (op == 7) Begin("t", () => engine.SaveTriggers(), "save-triggers");
            else if (op == 8) Begin("t", () => engine.RestoreTriggers(), "restore-triggers");
            else throw new CalibrationIssue("REQUEST");
            return Status();
        }
    }

    /// <summary>
    /// A missing key yields the fallback; any present value is converted to text.
    /// </summary>
    private static string Text(Dictionary<string, object> d, string key, string fallback)
    {
        object value;
        return d.TryGetValue(key, out value) ? Convert.ToString(value) : fallback;
    }
    /// <summary>
    /// Required numeric field: a missing, NaN or infinite value is rejected with REQUEST.
    /// </summary>
    private static double Number(Dictionary<string, object> d, string key)
    {
        object value;
        if (!d.TryGetValue(key, out value)) throw new CalibrationIssue("REQUEST");
        var number = Convert.ToDouble(value);
        if (Double.IsNaN(number) || Double.IsInfinity(number)) throw new CalibrationIssue("REQUEST");
        return number;
    }
    /// <summary>
    /// Optional whole number: absent returns the fallback, 7.0 gives 7, while 5.5 or a value beyond
    /// the int range gives REQUEST.
    /// </summary>
    private static int Integer(Dictionary<string, object> d, string key, int fallback)
    {
        object value;
        if (!d.TryGetValue(key, out value)) return fallback;
        var number = Convert.ToDouble(value);
        if (Double.IsNaN(number) || Double.IsInfinity(number) || number != Math.Truncate(number) ||
            number < Int32.MinValue || number > Int32.MaxValue) throw new CalibrationIssue("REQUEST");
        return (int)number;
    }

    /// <summary>
    /// Called with gate held. Resets the run state, bumps generation and routes the engine's trace
    /// into a capture before starting the worker thread.
    /// </summary>
    private void Begin(string channel, Action action, string operation = "calibration")
    {
        busy = true; cancel = false;
        problem = null;
        phase = new EnginePhase { Channel = channel, Step = 1 };
        var gen = ++generation;
        var capture = new CalibrationCapture(device, channel, operation, engine);
        if (engine != null) engine.Trace = capture.Record;
        new Thread(() => {
            try
            {
                try { action(); }
                catch (Exception exception)
                {
                    lock (gate)
                    {
                        // A worker superseded by a later Begin leaves problem and phase alone.
                        if (gen != generation) return;
                        var native = exception as NativeFailure;
                        var win32 = exception as Win32Exception;
                        var issue = exception as CalibrationIssue;
                        // Maps the failure in order: NativeFailure to USB_ plus its code,
                        // Win32Exception to USB_ plus the native error, CalibrationIssue to its
                        // own code, cancellation to CANCELLED and anything else to CONNECTION.
                        problem = native != null ? "USB_" + native.Code : win32 != null ? "USB_" + win32.NativeErrorCode : issue != null ? issue.Code : exception is OperationCanceledException ? "CANCELLED" : "CONNECTION";
                        var priorStep = phase.Step;
                        // Step 12 marks a failed run; the step reached before it is kept for the
                        // log entry.
                        phase.Step = 12; phase.Remaining = 0; phase.Duration = 0;
                        // USB errors, the FORMAT, PRESERVE and READBACK codes, cancellation and an
                        // uncertain commit drop the connection and set fault, so Status reports
                        // disconnected and calibration requests get RECONNECT; other issue codes
                        // keep the session.
                        var repeatable = issue != null && (issue.Code == "FORMAT" || issue.Code == "PRESERVE" || issue.Code == "READBACK");
                        if (native != null || win32 != null || repeatable ||
                            exception is OperationCanceledException || (engine != null && engine.CommitUncertain))
                        { fault = true; usb.CloseConnection(connection); connection = null; }
                        LogFailure(channel, problem, operation, priorStep, 0);
                    }
                }
            }
            finally
            {
                lock (gate)
                {
                    // Runs after success and failure alike; on success problem is still null from
                    // Begin. The trace is then reset to a no-op so later engine calls are not
                    // recorded.
                    capture.Finish(problem, phase.Step, engine);
                    if (engine != null) engine.Trace = _ => { };
                    // Only the current generation's worker clears busy.
                    if (gen == generation) busy = false;
                    // Completes a Dispose that was deferred while this worker ran.
                    if (closed && !busy) Dispose();
                }
            }
        }) { IsBackground = true, Name = "AlnoMex calibration" }.Start();
    }

    /// <summary>
    /// Runs on a worker thread: drops any previous session under the lock, then disposes USB
    /// outside it before the retry loop.
    /// </summary>
    private void Attach()
    {
        lock (gate) { if (engine != null) engine.CloseSeries(); engine = null; connection = null; device = null; fingerprint = null; fault = false; }
        usb.Dispose();
        // Retries AttachOnce through ConnectionRecovery, disposing USB between attempts, stopping
        // on cancel or close, and logging each failed attempt with its number.
        ConnectionRecovery.Identify(() => AttachOnce(), () => usb.Dispose(), Thread.Sleep, () => { if (cancel || closed) throw new OperationCanceledException(); }, (exception, attempt) => LogFailure("g", exception is NativeFailure ? "USB_" + ((NativeFailure)exception).Code : exception is Win32Exception ? "USB_" + ((Win32Exception)exception).NativeErrorCode : exception is CalibrationIssue ? ((CalibrationIssue)exception).Code : "CONNECTION", "identify-attempt", 1, attempt));
    }
    /// <summary>
    /// Yields the fingerprint only when exactly one device is present, otherwise null, so a second
    /// device makes any comparison with a stored fingerprint fail.
    /// </summary>
    private string PresenceKey()
    {
        var presence = Map(presenceQuery());
        return Convert.ToInt32(presence["count"]) != 1 ? null : Convert.ToString(presence["fingerprint"]);
    }

    /// <summary>
    /// One attach attempt: waits for a stable presence key, connects, builds and reads a session,
    /// then confirms the key is unchanged so the session belongs to the fingerprinted device. Any
    /// failure closes the series helper and the candidate connection and rethrows for the retry
    /// loop.
    /// </summary>
    private void AttachOnce()
    {
        var before = ConnectionRecovery.Stable(PresenceKey, Thread.Sleep, () => { if (cancel || closed) throw new OperationCanceledException(); });
        var connected = Map(usb.Connect());
        var candidate = Convert.ToString(connected["connection"]);
        CalibrationEngine session = null;
        try
        {
            // The series-trigger helper is opened only for product id 2834; other devices get
            // null.
            session = new CalibrationEngine(new EngineTransport(usb, candidate), new EngineClock(), Convert.ToInt32(connected["productId"]) == 2834 ? SeriesTriggers.Open() : null);
            // Progress is called from the worker, so phase is replaced under the lock; Pulse lets
            // the engine abort on cancel or close.
            session.Progress = (c, s, r, d) => { lock (gate) phase = new EnginePhase { Channel = c, Step = s, Remaining = r, Duration = d }; };
            session.Pulse = () => { if (cancel || closed) throw new OperationCanceledException(); };
            session.Read();
            if (PresenceKey() != before) throw new CalibrationIssue("ONE_DEVICE");
            // Publishes all fields at once under the lock, rechecking cancel so a Dispose during
            // attach never receives a live session; setting lastPresence delays the next presence
            // check by 1500 ms.
            lock (gate) { if (cancel || closed) throw new OperationCanceledException(); engine = session; connection = candidate; device = connected; fingerprint = before; fault = false; lastPresence = uptime.ElapsedMilliseconds; phase = new EnginePhase { Channel = "g", Step = 0 }; }
        }
        catch { if (session != null) session.CloseSeries(); usb.CloseConnection(candidate); throw; }
    }

    /// <summary>
    /// Called with gate held. Throttled by uptime: after a check at 0 ms, polls at 800 and 1600 ms
    /// mean only the 1600 ms poll checks. A changed fingerprint resets; an idle session gets a
    /// stick read as a liveness probe, skipped while results are pending or a commit is uncertain.
    /// </summary>
    private void CheckPresence()
    {
        if (connection == null || uptime.ElapsedMilliseconds - lastPresence < 1500) return;
        lastPresence = uptime.ElapsedMilliseconds;
        if (PresenceKey() != fingerprint) { Reset(); return; }
        if (engine == null || engine.Pending || engine.TriggerPending || engine.CommitUncertain) return;
        try { engine.ReadSticks(); }
        catch (NativeFailure failure)
        {
            // Non-retryable native failures propagate to the polling request; retryable ones are
            // logged and reset the session.
            if (!ConnectionRecovery.Retryable(failure)) throw;
            LogFailure("g", "USB_" + failure.Code, "idle-read", 0, 0);
            Reset();
        }
    }

    /// <summary>
    /// Caller holds gate. Clears the session, owner, fault and problem and returns phase to its
    /// default.
    /// </summary>
    private void Reset()
    {
        if (engine != null) engine.CloseSeries();
        usb.CloseConnection(connection);
        connection = null; device = null; engine = null; owner = null; fingerprint = null; fault = false; problem = null; phase = new EnginePhase();
    }

    /// <summary>
    /// Caller holds gate. connected means a connection exists without fault; most capability flags
    /// also require no uncertain commit, and trigger apply and save are offered only when the
    /// engine lacks native series triggers.
    /// </summary>
    private object Status()
    {
        var active = connection != null && !fault;
        var live = active && engine != null;
        var uncertain = engine != null && engine.CommitUncertain;
        return new {
            version = 2, connected = active, busy,
            device = device == null ? null : new { vendorId = device["vendorId"], productId = device["productId"], serialNumber = device["serialNumber"], firmware = device["firmware"], model = NativeUsb.ModelName(Convert.ToInt32(device["productId"])) },
            sticks = new { available = live && !uncertain, applicable = live && !uncertain && engine.Verified && engine.RangeVerified && engine.Pending, saveable = live && !uncertain && (engine.Applied != null || engine.Saved != null), restorable = live && !engine.Pending, target = engine == null ? "both" : engine.Target, pending = engine != null && engine.Pending },
            triggers = new { available = engine != null && engine.NativeSeriesTriggers, restorable = live && !uncertain && engine.TriggerOriginal != null, applicable = live && !engine.NativeSeriesTriggers && !uncertain && engine.TriggerVerified && engine.TriggerPending, saveable = live && !engine.NativeSeriesTriggers && !uncertain && (engine.TriggerApplied != null || engine.TriggerSaved != null), startable = live && engine.TriggerOriginal != null && !engine.TriggerPending, target = engine == null ? "both" : engine.TriggerTarget, pending = engine != null && engine.TriggerPending, diagnostic = engine == null ? null : engine.TriggerProblem },
            phase = new { channel = phase.Channel, step = phase.Step, remaining = phase.Remaining, duration = phase.Duration },
            problem, fault, commitUncertain = uncertain
        };
    }

    /// <summary>
    /// The log file is emptied once it grows past 64 KiB and then appended, so it stays near that
    /// size; every exception is swallowed so logging cannot escape into a worker's failure
    /// handling.
    /// </summary>
    private void LogFailure(string channel, string code, string operation, int failedPhase, int attempt)
    {
        try
        {
            if (diagnostic != null) { diagnostic(operation + " " + code); return; }
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrisaTo", "Connect");
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, "diagnostico.txt");
            if (File.Exists(file) && new FileInfo(file).Length > 64 * 1024) File.WriteAllText(file, "");
            File.AppendAllText(file, DateTime.UtcNow.ToString("o") + " Connect 2.0.14 " + channel + " " + code + " operation=" + operation + " phase=" + failedPhase + " attempt=" + attempt + " io=" + usb.LastOperation + Environment.NewLine);
        }
        catch { }
    }
    public void Dispose()
    {
        // With a worker running, cleanup is left to it: the worker sees closed through its
        // cancellation checks, and its finally calls Dispose again once busy is cleared.
        lock (gate) { cancel = true; closed = true; if (busy) return; }
        // With no worker running, the series helper and USB handle are released here.
        if (!busy) { if (engine != null) engine.CloseSeries(); usb.Dispose(); }
    }
}
