using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Input;

namespace TalleVan
{
    /// <summary>
    /// Push-to-talk has to work while the game has focus, so keys are taken from a system-wide
    /// low-level keyboard hook rather than from WPF input. Windows calls that hook on the thread
    /// that installed it, from inside that thread's message loop, and skips a hook that answers too
    /// slowly. The hook therefore gets a thread of its own that does nothing but pump messages, so
    /// a busy UI thread can never delay or lose a key.
    /// </summary>
    internal sealed class GlobalPttHook : IDisposable
    {
        private const int WhKeyboardLl = 13;
        private const int HcAction = 0;
        private const int WmKeyDown = 0x0100;
        private const int WmKeyUp = 0x0101;
        private const int WmSysKeyDown = 0x0104;
        private const int WmSysKeyUp = 0x0105;
        private const uint WmQuit = 0x0012;
        private const uint WmUser = 0x0400;
        private const uint PmNoRemove = 0x0000;

        /// <summary>
        /// Native code holds only a function pointer to this delegate. Keeping it in a field stops
        /// the garbage collector from freeing it while the hook is installed.
        /// </summary>
        private readonly LowLevelKeyboardProc _hookProc;
        private Thread _thread;
        private uint _nativeThreadId;
        private IntPtr _hook;
        private Exception _startError;

        public GlobalPttHook()
        {
            _hookProc = HookProc;
        }

        /// <summary>
        /// Raised on the hook thread with the virtual key and true for down, false for up. Held
        /// keys repeat their down events. Handlers must return quickly and post any UI work to
        /// their own dispatcher.
        /// </summary>
        public event Action<int, bool> KeyStateChanged;

        /// <summary>
        /// Blocks until the hook thread has installed the hook, so a failure reaches the caller as
        /// an exception here rather than as a silently dead PTT key.
        /// </summary>
        public void Start()
        {
            using (ManualResetEvent ready = new ManualResetEvent(false))
            {
                Thread thread = new Thread(() => HookThread(ready));
                thread.IsBackground = true;
                thread.Name = "GlobalPttHook";
                thread.Start();
                ready.WaitOne();
                if (_startError != null)
                {
                    // The thread has already returned after the failure, so the join is immediate.
                    thread.Join();
                    throw _startError;
                }
                _thread = thread;
            }
        }

        /// <summary>
        /// A hook may only be removed by the thread that installed it, so this asks the hook thread
        /// to leave its loop and unhook, then waits for it. Safe to call twice or without Start.
        /// </summary>
        public void Dispose()
        {
            Thread thread = _thread;
            _thread = null;
            if (thread == null) return;
            PostThreadMessageW(_nativeThreadId, WmQuit, IntPtr.Zero, IntPtr.Zero);
            thread.Join();
        }

        /// <summary>
        /// WPF's key names are used as is. A virtual key WPF does not know is shown by its code, so
        /// the assigned key is never displayed as blank.
        /// </summary>
        public static string GetKeyName(int virtualKey)
        {
            Key key = KeyInterop.KeyFromVirtualKey(virtualKey);
            return key == Key.None ? "VK 0x" + virtualKey.ToString("X2") : key.ToString();
        }

        private void HookThread(ManualResetEvent ready)
        {
            _nativeThreadId = GetCurrentThreadId();
            // PostThreadMessage fails for a thread without a message queue. Peeking once creates
            // the queue before Start returns, so Dispose can always reach this thread.
            MSG msg;
            PeekMessageW(out msg, IntPtr.Zero, WmUser, WmUser, PmNoRemove);

            _hook = SetWindowsHookExW(WhKeyboardLl, _hookProc, GetModuleHandleW(null), 0);
            if (_hook == IntPtr.Zero)
            {
                _startError = new Win32Exception(Marshal.GetLastWin32Error());
                ready.Set();
                return;
            }
            ready.Set();

            // The hook callback runs inside GetMessage. The loop ends on WM_QUIT from Dispose, or
            // on -1 if the queue itself fails.
            while (GetMessageW(out msg, IntPtr.Zero, 0, 0) > 0)
            {
                TranslateMessage(ref msg);
                DispatchMessageW(ref msg);
            }

            UnhookWindowsHookEx(_hook);
            _hook = IntPtr.Zero;
        }

        /// <summary>
        /// Never swallows a key: the next hook is always called, so the game and other programs
        /// still get every key, PTT included. A throwing handler is ignored here, because its
        /// exception would unwind through user32, skip the rest of the chain and, unhandled on this
        /// thread, end the process.
        /// </summary>
        private IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam)
        {
            if (code == HcAction)
            {
                int message = wParam.ToInt32();
                bool down = message == WmKeyDown || message == WmSysKeyDown;
                bool up = message == WmKeyUp || message == WmSysKeyUp;
                Action<int, bool> handler = KeyStateChanged;
                if ((down || up) && handler != null)
                {
                    // vkCode is the first DWORD of KBDLLHOOKSTRUCT.
                    int virtualKey = Marshal.ReadInt32(lParam);
                    try { handler(virtualKey, down); } catch { }
                }
            }
            return CallNextHookEx(_hook, code, wParam, lParam);
        }

        private delegate IntPtr LowLevelKeyboardProc(int code, IntPtr wParam, IntPtr lParam);

        [StructLayout(LayoutKind.Sequential)]
        private struct MSG
        {
            public IntPtr Hwnd;
            public uint Message;
            public IntPtr WParam;
            public IntPtr LParam;
            public uint Time;
            public int PointX;
            public int PointY;
        }

        [DllImport(User32, CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        private static extern IntPtr SetWindowsHookExW(int hookId, LowLevelKeyboardProc proc, IntPtr module, uint threadId);

        [DllImport(User32, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool UnhookWindowsHookEx(IntPtr hook);

        [DllImport(User32)]
        private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);

        [DllImport(User32, CharSet = CharSet.Unicode, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool PeekMessageW(out MSG msg, IntPtr hwnd, uint filterMin, uint filterMax, uint removeMessage);

        [DllImport(User32, CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int GetMessageW(out MSG msg, IntPtr hwnd, uint filterMin, uint filterMax);

        [DllImport(User32)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool TranslateMessage(ref MSG msg);

        [DllImport(User32, CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern IntPtr DispatchMessageW(ref MSG msg);

        [DllImport(User32, CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool PostThreadMessageW(uint threadId, uint message, IntPtr wParam, IntPtr lParam);

        [DllImport(Kernel32)]
        private static extern uint GetCurrentThreadId();

        [DllImport(Kernel32, CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern IntPtr GetModuleHandleW(string moduleName);

        private const string User32 = "user32.dll";
        private const string Kernel32 = "kernel32.dll";
    }
}
