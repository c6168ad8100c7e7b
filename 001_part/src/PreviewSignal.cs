using System.Security.Principal;
using System.Threading;

internal static class PreviewSignal
{
    static string Name
    {
        // The Local\ prefix plus the user's SID scopes the event to this session and user, so
        // copies run by other users never see it.
        get { return @"Local\AlnoMexPreview-" + WindowsIdentity.GetCurrent().User.Value; }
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
