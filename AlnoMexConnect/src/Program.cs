/*
 * Entry point that reads command-line flags, lets Startup.Prepare end the run early, and enforces
 * one instance per session with a named mutex. It then runs the tray or the self-test. A second
 * instance started with --preview signals the first one and exits.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Set before any Bridge is built so the constructor and Allowed see it.
        Bridge.Preview = Array.IndexOf(args, "--preview") >= 0;
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        // --self-test and --local skip Prepare; when Prepare returns true the process exits with
        // 0, and if it throws, the message is shown and the exit code is 1.
        try { if (Array.IndexOf(args, "--self-test") < 0 && Array.IndexOf(args, "--local") < 0 && Startup.Prepare(args)) return 0; }
        catch (Exception ex) { MessageBox.Show("Cierra la versión anterior de Connect antes de actualizar. " + ex.Message, "AlnoMex Connect"); return 1; }
        bool created; using (Mutex instance = new Mutex(true, @"Local\AlnoMexConnect-43827", out created))
        {
            // The Local\ mutex name limits the single-instance check to the current session.
            if (!created) { if (Bridge.Preview) PreviewSignal.Send(); return 0; }
            try { if (Array.IndexOf(args, "--self-test") >= 0) return SelfTest(); Application.Run(new ConnectTray()); return 0; }
            catch (Exception ex) { if (Array.IndexOf(args, "--background") >= 0) try { File.AppendAllText(Path.Combine(Path.GetDirectoryName(Startup.InstallPath), "inicio-error.txt"), DateTime.UtcNow.ToString("o") + " " + ex + Environment.NewLine); } catch { } else MessageBox.Show("No se pudo iniciar AlnoMex Connect: " + ex.Message); return 1; }
        }
    }

    /// <summary>
    /// Checks the origin rules, packet building and token enforcement without hardware, writing
    /// PASS or the exception to VALIDACION-CONNECT.txt in the working directory; returns 0 or 1.
    /// </summary>
    private static int SelfTest()
    {
        try
        {
            if (Bridge.Allowed("https://controllerlab.example.evil.test") || !Bridge.NeedsConsent("null", true) || Bridge.Allowed("http://evil.test") || !Bridge.Allowed("https://controllerlab.example")) throw new Exception("Origen incorrecto");
            // Expects an 81-byte packet with input set, then requires the second call to throw
            // InvalidDataException.
            bool input; byte[] p = NativeUsb.Packet(0x1004, 0x1002, new byte[0], out input);
            if (!input || p.Length != 81) throw new Exception("Paquete incorrecto");
            bool rejected = false; try { NativeUsb.Packet(0x200, 1, new byte[] { 1, 2 }, out input); } catch (InvalidDataException) { rejected = true; }
            if (!rejected) throw new Exception("Comando ajeno permitido");
            using (Bridge host = new Bridge())
            {
                // The request sends the bridge's own origin with body "{}" but no token header, so
                // it must be refused. Proxy is null so it goes straight to loopback.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Bridge.Origin + "/x"); request.Proxy = null; request.Method = "POST"; request.ContentType = "application/json"; request.Headers["Origin"] = Bridge.Origin; request.ContentLength = 2;
                using (Stream s = request.GetRequestStream()) s.Write(new byte[] { 123, 125 }, 0, 2);
                // Any answer other than 403 is rethrown, and a successful response is itself a
                // failure.
                try { request.GetResponse(); throw new Exception("Aceptó solicitud sin token"); }
                catch (WebException ex) { using (HttpWebResponse response = (HttpWebResponse)ex.Response) if (response.StatusCode != HttpStatusCode.Forbidden) throw; }
            }
            File.WriteAllText("VALIDACION-CONNECT.txt", "PASS: orígenes, token obligatorio, formato EP0 y comandos ajenos bloqueados. Sin acceso a hardware.");
            return 0;
        }
        catch (Exception ex) { File.WriteAllText("VALIDACION-CONNECT.txt", ex.ToString()); return 1; }
    }
}
