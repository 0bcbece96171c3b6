/*
 * Listens for the four media keys across the whole desktop and turns each press into one of four
 * events. Start launches a background thread. On Windows that thread registers hotkeys and pumps
 * its own message queue; on Linux it grabs the keys on the X root window and polls for events.
 * Handlers run on that thread, not on the UI thread. Dispose ends the loop, which releases the
 * keys, and waits up to a second for it.
 */
using System.Runtime.InteropServices;

namespace Serenity.Services;

/// <summary>
/// The media keys (play/pause, stop, next, previous) system-wide: RegisterHotKey on Windows, a key
/// grab on the X11 root window on Linux. Each platform runs its own thread, on which the events are
/// raised. Elsewhere, or with no X display, Start does nothing.
/// </summary>
public sealed class GlobalHotkeyService : IGlobalHotkeyService
{
    // Windows virtual-key codes of the media keys, in the order of the events below.
    private static readonly uint[] VirtualKeys = { 0xB3, 0xB2, 0xB0, 0xB1 };

    // X11 keysyms XF86AudioPlay, XF86AudioStop, XF86AudioNext, XF86AudioPrev, in the same order.
    private static readonly IntPtr[] KeySyms = { 0x1008FF14, 0x1008FF15, 0x1008FF17, 0x1008FF16 };

    // The grab holds whatever the state of Caps Lock (LockMask) and Num Lock (Mod2Mask).
    private static readonly uint[] LockModifiers = { 0, 0x02, 0x10, 0x12 };

    /// <summary>
    /// Kept in a static field so the delegate handed to Xlib stays alive while Xlib may call it.
    /// </summary>
    private static readonly XErrorHandler ErrorHandler = OnXError;
    private static readonly object ErrorHandlerLock = new();
    private static XErrorHandler? _previousErrorHandler;
    /// <summary>
    /// Xlib's handler is process-wide, so it is installed once for all instances, under the lock.
    /// </summary>
    private static bool _errorHandlerInstalled;

    private Thread? _thread;
    private uint _windowsThreadId;
    /// <summary>
    /// Volatile so the X11 thread sees the stop flag that Dispose sets from another thread.
    /// </summary>
    private volatile bool _stopping;

    public event EventHandler? PlayPausePressed;

    public event EventHandler? StopPressed;

    public event EventHandler? NextPressed;

    public event EventHandler? PreviousPressed;

    public void Start()
    {
        // A second call is ignored once a thread exists; on other platforms no thread is made.
        if (_thread != null)
        {
            return;
        }

        if (OperatingSystem.IsWindows())
        {
            _thread = new Thread(RunWindows) { IsBackground = true, Name = "Media keys" };
        }
        else if (OperatingSystem.IsLinux())
        {
            _thread = new Thread(RunX11) { IsBackground = true, Name = "Media keys" };
        }
        _thread?.Start();
    }

    private void Raise(int key)
    {
        // The index follows the order of VirtualKeys and KeySyms; any index past 2 raises
        // PreviousPressed.
        var handler = key switch
        {
            0 => PlayPausePressed,
            1 => StopPressed,
            2 => NextPressed,
            _ => PreviousPressed
        };
        handler?.Invoke(this, EventArgs.Empty);
    }

    private void RunWindows()
    {
        const uint ModNoRepeat = 0x4000;
        const uint WmHotkey = 0x0312;

        // With no window, WM_HOTKEY goes to the registering thread's queue, so registration must
        // happen on the thread that runs the loop.
        _windowsThreadId = GetCurrentThreadId();
        for (int i = 0; i < VirtualKeys.Length; i++)
        {
            // Ids start at 1, so WParam minus 1 gives back the index: next has id 3 and raises
            // index 2.
            RegisterHotKey(IntPtr.Zero, i + 1, ModNoRepeat, VirtualKeys[i]);
        }

        // Ends on WM_QUIT, which Dispose posts.
        while (GetMessage(out var message, IntPtr.Zero, 0, 0) > 0)
        {
            if (message.Message == WmHotkey)
            {
                Raise((int)message.WParam - 1);
            }
        }

        // The loop ends on the quit message or on a GetMessage error, and the hotkeys are released
        // on the thread that registered them.
        for (int i = 0; i < VirtualKeys.Length; i++)
        {
            UnregisterHotKey(IntPtr.Zero, i + 1);
        }
    }

    private void RunX11()
    {
        const int KeyPress = 2;
        const int GrabModeAsync = 1;

        IntPtr display;
        try
        {
            display = XOpenDisplay(IntPtr.Zero);
        }
        catch (DllNotFoundException)
        {
            return;
        }
        // A null display means no X server could be reached, so nothing is grabbed.
        if (display == IntPtr.Zero)
        {
            return;
        }

        // A key that another program has grabbed raises BadAccess, which Xlib's default handler
        // answers by ending the process; a failed grab is ignored instead.
        lock (ErrorHandlerLock)
        {
            if (!_errorHandlerInstalled)
            {
                _previousErrorHandler = XSetErrorHandler(ErrorHandler);
                _errorHandlerInstalled = true;
            }
        }

        var root = XDefaultRootWindow(display);
        var keyCodes = new int[KeySyms.Length];
        for (int i = 0; i < KeySyms.Length; i++)
        {
            keyCodes[i] = XKeysymToKeycode(display, KeySyms[i]);
            // Each key is grabbed once per lock combination, for up to sixteen grabs.
            foreach (var modifiers in LockModifiers)
            {
                // A keycode of 0 means the keysym has no key on this keyboard.
                if (keyCodes[i] != 0)
                {
                    XGrabKey(display, keyCodes[i], modifiers, root, false, GrabModeAsync, GrabModeAsync);
                }
            }
        }
        // Sends the grabs and waits, so a failed grab reaches the error handler now.
        XSync(display, false);

        while (!_stopping)
        {
            // Polls with a 50 ms sleep instead of blocking in XNextEvent, so the stop flag is
            // noticed promptly.
            if (XPending(display) == 0)
            {
                Thread.Sleep(50);
                continue;
            }

            XNextEvent(display, out var keyEvent);
            int key = keyEvent.Type == KeyPress ? Array.IndexOf(keyCodes, (int)keyEvent.KeyCode) : -1;
            if (key >= 0)
            {
                Raise(key);
            }
        }

        XUngrabKey(display, 0, 0x8000, root);
        XCloseDisplay(display);
    }

    private static int OnXError(IntPtr display, IntPtr errorEvent)
    {
        // XErrorEvent: type, display, resourceid and serial, then error_code and request_code.
        const byte XGrabKeyRequest = 33;
        // Reads request_code, the byte after error_code: in a 64-bit process, 4 × 8 + 1 = 33.
        if (Marshal.ReadByte(errorEvent, 4 * IntPtr.Size + 1) == XGrabKeyRequest)
        {
            return 0;
        }
        // Other errors go to the earlier handler, or are ignored when there was none.
        return _previousErrorHandler?.Invoke(display, errorEvent) ?? 0;
    }

    public void Dispose()
    {
        _stopping = true;
        if (OperatingSystem.IsWindows() && _windowsThreadId != 0)
        {
            // Posts the quit message that ends the Windows loop; on Linux the stop flag ends it.
            PostThreadMessage(_windowsThreadId, 0x0012, IntPtr.Zero, IntPtr.Zero);
        }
        // The join is skipped when Dispose runs on the hotkey thread itself, as from an event
        // handler, since a thread cannot wait for its own end.
        if (_thread != null && _thread != Thread.CurrentThread)
        {
            _thread.Join(1000);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WindowsMessage
    {
        public IntPtr Window;
        public uint Message;
        public IntPtr WParam;
        public IntPtr LParam;
        public uint Time;
        public int X;
        public int Y;
    }

    /// <summary>The leading fields of an XKeyEvent, in an XEvent-sized buffer.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 192)]
    private struct XKeyEvent
    {
        public int Type;
        public IntPtr Serial;
        public int SendEvent;
        public IntPtr Display;
        public IntPtr Window;
        public IntPtr Root;
        public IntPtr Subwindow;
        public IntPtr Time;
        public int X;
        public int Y;
        public int XRoot;
        public int YRoot;
        public uint State;
        public uint KeyCode;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int XErrorHandler(IntPtr display, IntPtr errorEvent);

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint virtualKey);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr window, int id);

    [DllImport("user32.dll")]
    private static extern int GetMessage(out WindowsMessage message, IntPtr window, uint filterMin, uint filterMax);

    [DllImport("user32.dll")]
    private static extern bool PostThreadMessage(uint threadId, uint message, IntPtr wParam, IntPtr lParam);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("libX11.so.6")]
    private static extern IntPtr XOpenDisplay(IntPtr name);

    [DllImport("libX11.so.6")]
    private static extern int XCloseDisplay(IntPtr display);

    [DllImport("libX11.so.6")]
    private static extern IntPtr XDefaultRootWindow(IntPtr display);

    [DllImport("libX11.so.6")]
    private static extern byte XKeysymToKeycode(IntPtr display, IntPtr keysym);

    [DllImport("libX11.so.6")]
    private static extern int XGrabKey(IntPtr display, int keycode, uint modifiers, IntPtr window, bool ownerEvents, int pointerMode, int keyboardMode);

    [DllImport("libX11.so.6")]
    private static extern int XUngrabKey(IntPtr display, int keycode, uint modifiers, IntPtr window);

    [DllImport("libX11.so.6")]
    private static extern int XSync(IntPtr display, bool discard);

    [DllImport("libX11.so.6")]
    private static extern int XPending(IntPtr display);

    /// <summary>
    /// The 192-byte struct keeps Xlib's write of a whole XEvent inside the buffer.
    /// </summary>
    [DllImport("libX11.so.6")]
    private static extern int XNextEvent(IntPtr display, out XKeyEvent xevent);

    [DllImport("libX11.so.6")]
    private static extern XErrorHandler XSetErrorHandler(XErrorHandler handler);
}
