/*
 * Hosts the Bridge inside a tray-only WinForms application context, with menu items to revoke
 * authorized pages or close. A background thread waits on the preview event and switches the
 * bridge into preview mode each time it is signalled. Closing is refused while the engine reports
 * firmware work in progress.
 */
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

internal sealed class ConnectTray : ApplicationContext
{
    private readonly NotifyIcon icon;
    private readonly Icon brandIcon;
    private readonly Bridge host = new Bridge();
    private readonly EventWaitHandle previewSignal = PreviewSignal.Open();
    private volatile bool exiting;
    internal ConnectTray()
    {
        // The icon is cloned so it stays usable after the resource stream and the temporary Icon
        // are disposed.
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("alnomex.ico")) using (Icon loaded = new Icon(s)) brandIcon = (Icon)loaded.Clone();
        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add("Revocar webs autorizadas", null, (_, __) => host.Revoke());
        menu.Items.Add("Cerrar AlnoMex Connect", null, (_, __) => ExitThread());
        icon = new NotifyIcon { Icon = brandIcon, Text = "AlnoMex Connect 2.0.21", Visible = true, ContextMenuStrip = menu };
        // Each signal enables preview; exiting is checked after each wake so the final Set from
        // ExitThreadCore ends the loop.
        new Thread(() =>
        {
            while (!exiting)
            {
                try { previewSignal.WaitOne(); }
                catch { break; }
                try { if (!exiting) host.EnablePreview(); }
                catch { }
            }
        }) { IsBackground = true }.Start();
    }

    protected override void ExitThreadCore()
    {
        // Returning without calling the base keeps the application running.
        if (host.FirmwareBusy) { MessageBox.Show("Hay una operacion de firmware en curso. Espera a que termine.", "AlnoMex Connect"); return; }
        // The Set wakes the waiting thread so it can see exiting and stop.
        exiting = true; previewSignal.Set();
        icon.Visible = false; icon.Dispose(); brandIcon.Dispose();
        host.Dispose(); base.ExitThreadCore();
    }
}
