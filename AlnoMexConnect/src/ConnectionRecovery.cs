/*
 * Connection retry helpers: Stable polls until one reading repeats, and Identify reruns an attempt
 * with cleanup and growing delays.
 */
using System;

internal static class ConnectionRecovery
{
    internal static bool Retryable(Exception e)
    {
        var native = e as NativeFailure;
        var w32 = e as System.ComponentModel.Win32Exception;
        int code = native != null ? native.Code : (w32 != null ? w32.NativeErrorCode : 0);
        // Only these two native codes are retryable; other exception types give code 0.
        return code == 0x57 || code == 0x1f;
    }

    internal static string Stable(Func<string> presence, Action<int> wait, Action pulse)
    {
        string last = null; int count = 0;
        for (int i = 0; i < 17; i++)
        {
            pulse();
            string current = presence();
            if (current != null && current == last) count++;
            else count = current == null ? 0 : 1;
            last = current;
            // Needs three equal non-null readings in a row; a null resets the count; after 17
            // reads 250 ms apart it throws.
            if (count >= 3) return current;
            if (i < 16) wait(250);
        }
        throw new CalibrationIssue("ONE_DEVICE");
    }

    internal static void Identify(Action attempt, Action cleanup, Action<int> wait, Action pulse, Action<Exception, int> failed)
    {
        for (int attemptNo = 1; attemptNo <= 3; attemptNo++)
        {
            pulse();
            try { attempt(); return; }
            catch (Exception e)
            {
                cleanup();
                failed(e, attemptNo);
                if (!Retryable(e) || attemptNo == 3) throw;
                // Waits 350 ms, then 700 ms.
                wait(attemptNo * 350);
            }
        }
    }
}
