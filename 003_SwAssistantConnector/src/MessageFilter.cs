using System;
using System.Runtime.InteropServices;
using SwAssistant.AddIn;
using SwAssistant.AddIn.Tools;

namespace SwAssistant.Connector;

// OLE message filter: keep retrying calls to SOLIDWORKS while it is busy, until the work budget
// expires or the retry window runs out.
[ComImport, Guid("00000016-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IOleMessageFilter
{
    [PreserveSig]
    int HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo);
    [PreserveSig]
    int RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType);
    [PreserveSig]
    int MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType);
}

internal sealed class MessageFilter : IOleMessageFilter
{
    private const int ServerCallIsHandled = 0;
    private const int PendingMsgWaitDefProcess = 2;
    private const int RetryAfterMs = 100;
    private const int GiveUpAfterMs = 120000;

    [DllImport("Ole32.dll")]
    private static extern int CoRegisterMessageFilter(IOleMessageFilter newFilter, out IOleMessageFilter oldFilter);

    // Without OLE (Mono) there is no COM to retry, so there is nothing to register.
    public static void Register() { try { CoRegisterMessageFilter(new MessageFilter(), out _); } catch (DllNotFoundException) { } }
    public static void Revoke() { try { CoRegisterMessageFilter(null, out _); } catch (DllNotFoundException) { } }

    /// <summary>
    /// Incoming calls are always accepted.
    /// </summary>
    int IOleMessageFilter.HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo)
        => ServerCallIsHandled;

    int IOleMessageFilter.RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType)
    {
        // An expired work budget stops retries at once, even inside the retry window.
        if (WorkBudget.Expired) return -1;
        // Only busy rejections are retried, every 100 ms, until 120000 ms have passed since the
        // first call; -1 cancels the call.
        if (dwRejectType == PendingMsgWaitDefProcess && dwTickCount < GiveUpAfterMs) return RetryAfterMs;
        return -1;
    }

    int IOleMessageFilter.MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType)
        => PendingMsgWaitDefProcess;
}
