/*
 * A hidden tool-style popup window is the process's message target for global hotkeys and for
 * commands from a second launch. Register gives each hotkey a fresh id and stores its callback,
 * and WndProc runs that callback on WM_HOTKEY. WndProc also reads WM_COPYDATA payloads as UTF-8
 * strings for the remote-command callback. A second process finds this window by its fixed caption
 * through RunningInstancePid or SendToRunningInstance. TryAcquireSingleInstance uses a named mutex
 * to decide which process came first.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace TaskPreview.Interop;

/// <summary>
/// Hidden window that owns the global hotkeys and receives commands from other
/// TaskPreview processes (WM_COPYDATA single-instance IPC).
/// </summary>
internal sealed class HostWindow : System.Windows.Forms.NativeWindow, IDisposable
{
    /// <summary>
    /// FindWindowW looks the window up by this exact caption, so the sending and receiving
    /// processes must use the same string.
    /// </summary>
    public const string InstanceTitle = "TaskPreview.SingleInstance.7C41D2E9-4C1B-4E6A-9C0F-5A2B18D3E4A0";
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current logon session.
    /// </summary>
    private const string MutexName = @"Local\TaskPreview.SingleInstance.v1";

    private readonly Action<string> _onRemoteCommand;

    private readonly Dictionary<int, Action> _hotkeys = new();
    /// <summary>
    /// Ids start at 1 and are never reused, even after a failed registration or UnregisterAll.
    /// </summary>
    private int _nextHotkeyId = 1;

    public HostWindow(Action<string> onRemoteCommand)
    {
        _onRemoteCommand = onRemoteCommand;
        // The handle is created in the constructor, so Register can use Handle from its first
        // call.
        CreateHandle(new System.Windows.Forms.CreateParams
        {
            Caption = InstanceTitle,
            Style = unchecked((int)NativeMethods.WS_POPUP),
            ExStyle = unchecked((int)NativeMethods.WS_EX_TOOLWINDOW),
        });
    }

    public bool Register(uint modifiers, uint virtualKey, Action action)
    {
        int id = _nextHotkeyId++;
        // MOD_NOREPEAT is always added, so holding the key combination fires the action once.
        if (!NativeMethods.RegisterHotKey(Handle, id, modifiers | NativeMethods.MOD_NOREPEAT, virtualKey))
        {
            Log.Error($"RegisterHotKey(mods=0x{modifiers:X}, vk=0x{virtualKey:X}) failed - already taken?");
            return false;
        }

        // The action is stored only after a successful registration, so WM_HOTKEY never finds an
        // id whose key was refused.
        _hotkeys[id] = action;
        return true;
    }

    public void UnregisterAll()
    {
        foreach (int id in _hotkeys.Keys)
        {
            NativeMethods.UnregisterHotKey(Handle, id);
        }

        _hotkeys.Clear();
    }

    protected override void WndProc(ref System.Windows.Forms.Message m)
    {
        switch (m.Msg)
        {
            case NativeMethods.WM_HOTKEY:
                // WParam carries the hotkey id; an unknown id is ignored, and WM_HOTKEY is never
                // passed on to base.WndProc.
                if (_hotkeys.TryGetValue(m.WParam.ToInt32(), out Action? action))
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"hotkey failed: {ex}");
                    }
                }

                return;

            case NativeMethods.WM_COPYDATA:
                try
                {
                    var data = Marshal.PtrToStructure<NativeMethods.COPYDATASTRUCT>(m.LParam);
                    // cbData is a byte count and exactly that many bytes are read, so the sender's
                    // trailing zero byte is not part of the command.
                    string command = data.cbData <= 0
                        ? string.Empty
                        : (Marshal.PtrToStringUTF8(data.lpData, data.cbData) ?? string.Empty);
                    Log.Info($"IPC <- \"{command}\"");
                    _onRemoteCommand(command);
                    // A nonzero result is what makes SendToRunningInstance return true. If an
                    // exception is thrown, the message falls through to base.WndProc instead.
                    m.Result = (nint)1;
                    return;
                }
                catch (Exception ex)
                {
                    Log.Error($"IPC handling failed: {ex.Message}");
                }

                break;
        }

        base.WndProc(ref m);
    }

    /// <summary>
    /// Pid of the running instance (0 if none).
    /// </summary>
    public static uint RunningInstancePid()
    {
        nint hwnd = NativeMethods.FindWindowW(null, InstanceTitle);
        if (hwnd == nint.Zero)
        {
            return 0;
        }

        NativeMethods.GetWindowThreadProcessId(hwnd, out uint pid);
        return pid;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessageW(nint hWnd, uint msg, nint wParam, nint lParam);

    /// <summary>Send a command line to the running instance. Returns false if there is none.</summary>
    public static bool SendToRunningInstance(string command)
    {
        nint hwnd = NativeMethods.FindWindowW(null, InstanceTitle);
        if (hwnd == nint.Zero)
        {
            return false;
        }

        // The command is encoded as UTF-8 to match the receiver's PtrToStringUTF8 read.
        byte[] bytes = Encoding.UTF8.GetBytes(command);
        nint buffer = Marshal.AllocHGlobal(bytes.Length + 1); // +1: data buffer needs no terminator, but cheap insurance
        nint data = Marshal.AllocHGlobal(Marshal.SizeOf<NativeMethods.COPYDATASTRUCT>());
        try
        {
            Marshal.Copy(bytes, 0, buffer, bytes.Length);
            Marshal.WriteByte(buffer, bytes.Length, 0);

            var ds = new NativeMethods.COPYDATASTRUCT
            {
                dwData = nint.Zero,
                cbData = bytes.Length,
                lpData = buffer,
            };
            Marshal.StructureToPtr(ds, data, false);
            // SendMessageW does not return until the receiving window has handled the message, so
            // both buffers are finished with when the finally block frees them.
            return SendMessageW(hwnd, NativeMethods.WM_COPYDATA, nint.Zero, data) != nint.Zero;
        }
        finally
        {
            Marshal.DestroyStructure<NativeMethods.COPYDATASTRUCT>(data);
            Marshal.FreeHGlobal(data);
            Marshal.FreeHGlobal(buffer);
        }
    }

    public static bool TryAcquireSingleInstance(out Mutex? mutex)
    {
        // With initiallyOwned, only the process that creates the mutex owns it; a later process
        // closes its handle and gets false. The returned mutex must stay undisposed for as long as
        // this process should count as the running instance.
        var candidate = new Mutex(initiallyOwned: true, MutexName, out bool createdNew);
        if (!createdNew)
        {
            candidate.Dispose();
            mutex = null;
            return false;
        }

        mutex = candidate;
        return true;
    }

    public void Dispose()
    {
        UnregisterAll();
        // The handle check lets Dispose run even when the window has already been destroyed.
        if (Handle != nint.Zero)
        {
            // Mono's X11 driver takes every window it destroys for a control's and throws for this
            // one; the handle is then only let go, and the window ends with the process.
            try
            {
                DestroyHandle();
            }
            catch (InvalidCastException)
            {
                ReleaseHandle();
            }
        }
    }
}
