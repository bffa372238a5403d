/*
 * Watches one native Color dialog in this process and decides whether the user really accepted a
 * colour before it closed. The constructor registers the instance in a shared handle-keyed map and
 * installs two thread hooks on the dialog's thread. Each hook callback looks up the target window
 * in that map and feeds the message to Observe. Observe records an OK press as a timed candidate
 * and treats other commands or close requests as rejection. A destroy message runs Finish, which
 * settles the result that TryTakeConfirmed hands out once. Dispose drops the registration and
 * removes both hooks.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using Talnozo.Compatibility;

namespace Talnozo.ColorPicking;

internal sealed class NativeColorAcceptance : IDisposable
{
    /// <summary>
    /// Field order follows the Win32 CWPSTRUCT layout (lParam, wParam, message, hwnd), which is how
    /// the sent-message hook lays out its data.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Sent { internal nint LParam, WParam; internal uint Message; internal nint Window; }
    /// <summary>
    /// Field order follows the Win32 MSG layout, so PtrToStructure reads the queued message
    /// correctly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Queued
    {
        internal nint Window;
        internal uint Message;
        internal nint WParam;
        internal nint LParam;
        internal uint Time;
        internal Native.Point Point;
        internal uint Private;
    }

    private const uint WmQueryEndSession = 0x0011;
    private const uint WmEndSession = 0x0016;
    private const uint WmNcDestroy = 0x0082;
    /// <summary>
    /// WM_SYSCOMMAND uses the low four bits of wParam internally, so they are masked off before
    /// comparing with the close command.
    /// </summary>
    private const int SysCommandMask = 0xFFF0;

    /// <summary>
    /// Shared by both static hook callbacks, which receive no instance; an entry exists only while
    /// an instance is live and undisposed.
    /// </summary>
    private static readonly ConcurrentDictionary<nint, NativeColorAcceptance> Sessions = new();
    /// <summary>
    /// Held in static fields so the delegates passed to native code are never collected while a
    /// hook may still call them.
    /// </summary>
    private static readonly HookProc SentCallback = SentMessage;
    private static readonly HookProc QueuedCallback = QueuedMessage;

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate nint HookProc(int code, nint wParam, nint lParam);
    [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int hook, HookProc callback, nint module, uint thread);
    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

    private readonly NativeColorDialog dialog;
    internal nint Handle => dialog.Handle;
    private readonly object gate = new();
    private readonly ColorHistory history = new();
    private nint sentHook, queuedHook;
    private ScreenColor? confirmed;
    private long candidateAt;
    private bool closed, disposed, taken, hasCandidate;

    internal NativeColorAcceptance(NativeColorDialog target)
    {
        dialog = target;
        uint thread = Native.GetWindowThreadProcessId(target.Handle, out uint process);
        // Thread hooks can only be placed on this process's dialog, and a zero thread id means the
        // handle is no longer a window.
        if ((int)process != RuntimeCompat.ProcessId || thread == 0 || !target.IsAlive) throw new InvalidOperationException("Only this process's native Color dialog can be observed.");
        // This check stays outside the try block: if it failed inside, Dispose would remove the
        // other instance's map entry for the same handle.
        if (!Sessions.TryAdd(target.Handle, this)) throw new InvalidOperationException("Color dialog is already observed.");
        try
        {
            sentHook = SetWindowsHookEx(Native.CallWndProc, SentCallback, 0, thread);
            if (sentHook == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
            queuedHook = SetWindowsHookEx(Native.GetMessageHook, QueuedCallback, 0, thread);
            if (queuedHook == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        catch { Dispose(); throw; }
    }

    private static nint SentMessage(int code, nint wParam, nint lParam)
    {
        if (code >= 0)
        {
            try
            {
                var m = Marshal.PtrToStructure<Sent>(lParam);
                if (Sessions.TryGetValue(m.Window, out var s)) s.Observe(m.Message, m.WParam, m.LParam);
            }
            catch { }
        }
        return CallNextHookEx(0, code, wParam, lParam);
    }

    private static nint QueuedMessage(int code, nint wParam, nint lParam)
    {
        // For a get-message hook a nonzero wParam means the message is being removed from the
        // queue, so peeked messages are not observed twice.
        if (code >= 0 && wParam != 0)
        {
            try
            {
                var m = Marshal.PtrToStructure<Queued>(lParam);
                if (Sessions.TryGetValue(m.Window, out var s)) s.Observe(m.Message, m.WParam, m.LParam);
            }
            catch { }
        }
        return CallNextHookEx(0, code, wParam, lParam);
    }

    private void Observe(uint message, nint wParam, nint lParam)
    {
        lock (gate)
        {
            if (disposed || closed) return;

            // Only notification code 0 counts, i.e. a menu or button click rather than another
            // control notification.
            if (message == Native.WmCommand && Native.CommandNotification(wParam) == 0)
            {
                int commandId = Native.CommandId(wParam);
                if (commandId == Native.IdOk)
                {
                    // A zero lParam allows an OK sent without a control handle; otherwise the
                    // sender must be the OK button itself. The enabled check and a readable colour
                    // guard against an OK that the dialog would not accept.
                    if ((lParam == 0 || Native.GetDlgCtrlID(lParam) == Native.IdOk) && Native.IsWindowEnabled(dialog.Handle) && dialog.ReadColor(out ScreenColor color))
                    {
                        history.Confirm(color);
                        hasCandidate = true;
                        candidateAt = RuntimeCompat.TickCount64;
                        return;
                    }
                }
                // Any other command, including Cancel, clears a pending candidate, so only the
                // last command before closing decides the outcome.
                history.Reject();
                hasCandidate = false;
                return;
            }

            if (message is Native.WmClose or WmQueryEndSession or WmEndSession
                || message == Native.WmSysCommand && (wParam & SysCommandMask) == Native.ScClose)
            {
                history.Reject();
                hasCandidate = false;
                return;
            }

            // Destruction is where the result is settled; later messages are ignored because
            // closed is then true.
            if (message is Native.WmDestroy or WmNcDestroy) Finish();
        }
    }

    /// <summary>
    /// Called with gate held. A candidate older than 5000 ms is dropped: OK at tick 1000 and
    /// destroy at tick 7000 give 6000 &gt; 5000, so the colour is rejected. Otherwise the colour is
    /// read again, so it reflects the fields at close time.
    /// </summary>
    private void Finish()
    {
        if (closed) return;
        if (!hasCandidate || RuntimeCompat.TickCount64 - candidateAt > 5000) history.Reject();
        else if (dialog.ReadColor(out ScreenColor color)) history.Confirm(color);
        confirmed = history.Finish();
        closed = true;
    }

    internal bool TryTakeConfirmed(out ScreenColor color)
    {
        lock (gate)
        {
            if (disposed) { color = default; return false; }
            // Settles the result lazily when the dialog vanished without a destroy message having
            // been observed.
            if (!closed && !dialog.IsAlive) Finish();
            color = confirmed ?? default;
            // Returns true at most once per instance; later calls still output the confirmed
            // colour but report false.
            if (taken || confirmed is null) return false;
            taken = true;
            return true;
        }
    }

    internal bool IsClosed { get { lock (gate) return closed || !dialog.IsAlive; } }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            history.Reject();
            confirmed = null;
        }
        // The map entry is removed before unhooking, so callbacks still in flight find no session,
        // and the disposed flag also makes Observe return at once.
        Sessions.TryRemove(dialog.Handle, out _);
        if (sentHook != 0) { UnhookWindowsHookEx(sentHook); sentHook = 0; }
        if (queuedHook != 0) { UnhookWindowsHookEx(queuedHook); queuedHook = 0; }
    }
}
