using System.Security.Principal;
using System.Threading;

internal static class PreviewSignal
{
    static string Name
    {
        // The Local\ prefix plus the user's SID (the user name where the SID cannot be read) scopes
        // the event to this session and user, so copies run by other users never see it.
        get { string user; try { user = WindowsIdentity.GetCurrent().User.Value; } catch (System.NotImplementedException) { user = System.Environment.UserName; } return @"Local\AlnoMexPreview-" + user; }
    }

    internal static EventWaitHandle Open()
    {
        // AutoReset means each Set releases one waiting copy, and the event then clears itself.
        return new EventWaitHandle(false, EventResetMode.AutoReset, Name);
    }

    internal static void Send()
    {
        using (var h = Open()) h.Set();
    }
}
