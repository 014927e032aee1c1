using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace BranoMex.Services;

/// <summary>
/// A low-level keyboard hook (WH_KEYBOARD_LL) for the whole desktop, installed on a thread that
/// pumps messages (a UI thread). It reports Ctrl+C and Ctrl+V, and while
/// <see cref="InterceptShortcutsWhen"/> holds, it keeps the Windows keys and the Tab of Alt+Tab
/// from the local system and reports them through <see cref="KeyIntercepted"/>.
/// </summary>
public sealed class LowLevelKeyboardHook : IDisposable
{
    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const int VK_TAB = 0x09;
    private const int VK_CONTROL = 0x11;
    private const int VK_C = 0x43;
    private const int VK_V = 0x56;
    private const int VK_LWIN = 0x5B;
    private const int VK_RWIN = 0x5C;
    private const uint LLKHF_ALTDOWN = 0x20;

    [StructLayout(LayoutKind.Sequential)]
    private struct KBDLLHOOKSTRUCT
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        public IntPtr dwExtraInfo;
    }

    private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? lpModuleName);

    /// <summary>Held in a field so that the delegate Windows calls is not collected.</summary>
    private readonly LowLevelKeyboardProc _proc;
    private IntPtr _hook;
    private Dispatcher? _dispatcher;

    /// <summary>C went down with Ctrl held; Ctrl+C is reported when C comes up.</summary>
    private bool _ctrlCDown;

    /// <summary>Ctrl+C was pressed anywhere on the desktop (raised once C is released).</summary>
    public event Action? CtrlCPressed;

    /// <summary>Ctrl+V was pressed anywhere on the desktop.</summary>
    public event Action? CtrlVPressed;

    /// <summary>A key kept from the local system: (virtual-key code, true for down).</summary>
    public event Action<int, bool>? KeyIntercepted;

    /// <summary>While this returns true, the Windows keys and Alt+Tab's Tab are intercepted.</summary>
    public Func<bool>? InterceptShortcutsWhen { get; set; }

    /// <summary>Prepares the hook; Install sets it.</summary>
    public LowLevelKeyboardHook()
    {
        _proc = HookProc;
    }

    /// <summary>Installs the hook; events are raised on the calling thread's dispatcher.</summary>
    public void Install()
    {
        if (_hook != IntPtr.Zero) return;
        _dispatcher = Dispatcher.CurrentDispatcher;
        _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, GetModuleHandle(null), 0);
    }

    private IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode >= 0)
        {
            var key = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
            int vk = (int)key.vkCode;
            bool isDown = wParam == WM_KEYDOWN || wParam == WM_SYSKEYDOWN;
            bool ctrl = (GetAsyncKeyState(VK_CONTROL) & 0x8000) != 0;
            // Events are posted, not raised here: Windows drops a hook that answers slowly, and
            // the focused program must get the C press and copy before Ctrl+C is reported.
            if (vk == VK_V && isDown && ctrl)
                _dispatcher?.InvokeAsync(() => CtrlVPressed?.Invoke());
            if (vk == VK_C && isDown)
                _ctrlCDown = ctrl;
            else if (vk == VK_C && _ctrlCDown)
            {
                _ctrlCDown = false;
                _dispatcher?.InvokeAsync(() => CtrlCPressed?.Invoke());
            }

            bool shortcut = vk is VK_LWIN or VK_RWIN || (vk == VK_TAB && (key.flags & LLKHF_ALTDOWN) != 0);
            if (shortcut && InterceptShortcutsWhen?.Invoke() == true)
            {
                _dispatcher?.InvokeAsync(() => KeyIntercepted?.Invoke(vk, isDown));
                // A nonzero result keeps the key from the rest of the system.
                return 1;
            }
        }
        return CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    /// <summary>Removes the hook.</summary>
    public void Dispose()
    {
        if (_hook == IntPtr.Zero) return;
        UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
    }
}
