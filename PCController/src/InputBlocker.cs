using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace PCController;

/// <summary>
/// While locked: Task Manager policy on and a low-level keyboard hook that swallows the Windows
/// keys, Alt+Tab, Alt+Esc, Ctrl+Esc and Alt+F4, and raises AdminChordPressed on Ctrl+Shift+Alt+A.
/// </summary>
public sealed class InputBlocker : IDisposable
{
    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const int LLKHF_ALTDOWN = 0x20;
    private const int VK_TAB = 0x09, VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_ESCAPE = 0x1B;
    private const int VK_A = 0x41, VK_LWIN = 0x5B, VK_RWIN = 0x5C, VK_F4 = 0x73;

    [StructLayout(LayoutKind.Sequential)]
    private struct KBDLLHOOKSTRUCT
    {
        public int vkCode, scanCode, flags, time;
        public IntPtr dwExtraInfo;
    }

    private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetModuleHandle(string? lpModuleName);

    /// <summary>Held in a field so the collector cannot free the callback while it is hooked.</summary>
    private readonly LowLevelKeyboardProc _proc;
    /// <summary>
    /// Zero means no hook is installed; StartBlocking and StopBlocking both rely on that.
    /// </summary>
    private IntPtr _hook = IntPtr.Zero;

    public event Action? AdminChordPressed;

    public bool HooksPaused { get; private set; }

    public InputBlocker() => _proc = HookCallback;

    /// <summary>Throws when the hook cannot be installed; the caller logs it.</summary>
    public void StartBlocking()
    {
        // The policy is reapplied even when the hook is already installed, so repeated calls
        // reassert it.
        TaskMgrPolicy.ApplyWhileLocked();
        if (_hook != IntPtr.Zero)
            return;
        // Thread id 0 with this module makes a global low-level hook, and its callback runs on
        // this thread's message loop, so this thread has to keep pumping messages.
        _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, GetModuleHandle(null), 0);
        if (_hook == IntPtr.Zero)
            throw new Win32Exception(Marshal.GetLastWin32Error());
        Logger.LogInfo(nameof(InputBlocker), "Keyboard hook installed");
    }

    public void PauseHooks() => HooksPaused = true;

    public void ResumeHooks() => HooksPaused = false;

    public void StopBlocking()
    {
        if (_hook != IntPtr.Zero)
        {
            // The handle is cleared whether or not unhooking succeeds, so the next StartBlocking
            // installs a fresh hook.
            try { UnhookWindowsHookEx(_hook); }
            catch (Exception ex) { Logger.LogWarning(nameof(InputBlocker), "Unhook failed", ex.Message); }
            _hook = IntPtr.Zero;
            Logger.LogInfo(nameof(InputBlocker), "Keyboard hook removed");
        }
        // The policy is restored even when no hook was ever installed.
        TaskMgrPolicy.Restore();
    }

    public void Dispose() => StopBlocking();

    private static bool IsDown(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        // A negative nCode must be passed on untouched; while paused, every key passes.
        if (nCode >= 0 && !HooksPaused)
        {
            var key = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
            // Alt comes from the event's flags; Ctrl and Shift come from async key state, because
            // the struct carries no flag for them.
            var alt = (key.flags & LLKHF_ALTDOWN) != 0;
            var ctrl = IsDown(VK_CONTROL);
            var message = wParam.ToInt32();
            if (key.vkCode == VK_A && ctrl && alt && IsDown(VK_SHIFT))
            {
                // The chord's key-up is swallowed too but raises nothing, so the event fires on
                // key-down and on auto-repeat only.
                if (message == WM_KEYDOWN || message == WM_SYSKEYDOWN)
                    AdminChordPressed?.Invoke();
                // A nonzero return keeps the key from every later hook and from the focused
                // window.
                return (IntPtr)1;
            }

            // These keys are swallowed on both down and up.
            if (key.vkCode is VK_LWIN or VK_RWIN
                || (alt && key.vkCode is VK_TAB or VK_ESCAPE or VK_F4)
                || (ctrl && key.vkCode == VK_ESCAPE))
                return (IntPtr)1;
        }
        return CallNextHookEx(_hook, nCode, wParam, lParam);
    }
}
