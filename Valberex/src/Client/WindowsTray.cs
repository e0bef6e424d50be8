/*
 * Hides the game window behind a notification area icon on the Windows player, and restores it
 * when the icon is clicked. The window handle is found by listing top-level windows for one that
 * this process owns and that has Unity's player window class; the handle is then cached. Hide
 * replaces the window procedure, adds the icon and hides the window. OnMessage only sets a flag on
 * a left click, and Tick, called from the game loop, turns that flag into Show, which removes the
 * icon, restores the window and raises Restored. Shutdown removes the icon and puts the previous
 * window procedure back.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace Valberex.Client
{
    /// <summary>Pencere gizlenince tepside simge olur; oyun arkaplanda çalışır. Simgeye tıklanınca pencere geri gelir.</summary>
    public static class WindowsTray
    {
        /// <summary>
        /// Message numbers from WmApp upward are reserved for application use, so the tray callback
        /// message cannot clash with system messages.
        /// </summary>
        private const int WmApp = 0x8000;
        private const int WmTrayIcon = WmApp + 77;
        private const int WmLButtonUp = 0x0202;
        private const int WmLButtonDblClk = 0x0203;

        private const int NimAdd = 0;
        private const int NimModify = 1;
        private const int NimDelete = 2;
        private const int NifMessage = 0x1;
        private const int NifIcon = 0x2;
        private const int NifTip = 0x4;

        private const int SwHide = 0;
        private const int SwRestore = 9;
        private const int GwlpWndProc = -4;

        public static event Action Restored;
        public static bool Hidden { get; private set; }

        /// <summary>
        /// Cached after the first successful lookup; while zero, every access searches the window
        /// list again. Off Windows it stays zero, so every call below does nothing.
        /// </summary>
        private static nint _window;
        /// <summary>
        /// The search runs only on the Windows player and only until a handle is found; after that
        /// the cached value is returned.
        /// </summary>
        private static nint WindowHandle
        {
            get
            {
                if (_window != IntPtr.Zero || Application.platform != RuntimePlatform.WindowsPlayer) return _window;
                uint self = GetCurrentProcessId();
                var name = new StringBuilder(64);

                // Returning false from the callback stops the listing at the first window of this
                // process that has Unity's player window class.
                EnumWindows((window, _) =>
                {
                    GetWindowThreadProcessId(window, out var owner);
                    if (owner != self) return true;

                    // The buffer is reused for each window, so it is emptied before the class name
                    // is read into it.
                    name.Length = 0;
                    GetClassName(window, name, name.Capacity);
                    if (name.ToString() != "UnityWndClass") return true;

                    _window = window;
                    return false;
                }, IntPtr.Zero);
                return _window;
            }
        }

        /// <summary>
        /// Holds the delegate whose function pointer is installed as the window procedure, so the
        /// garbage collector cannot free it while Windows still calls it.
        /// </summary>
        private static WndProc _hook;
        /// <summary>
        /// The window procedure that was in place before Hook ran; a non-zero value means the hook
        /// is installed.
        /// </summary>
        private static nint _previousProc;
        /// <summary>
        /// Extracted once from the running executable and reused for every later add.
        /// </summary>
        private static nint _icon;

        /// <summary>
        /// Marshalled layout for Shell_NotifyIcon: the fixed-size strings are inlined as Unicode
        /// character arrays, and Size must hold the struct's own marshalled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NotifyIconData
        {
            public int Size;
            public nint Window;
            public int Id;
            public int Flags;
            public int CallbackMessage;
            public nint Icon;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string Tip;

            public int State;
            public int StateMask;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string Info;

            public int TimeoutOrVersion;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string InfoTitle;

            public int InfoFlags;
            public Guid Item;
            public nint BalloonIcon;
        }

        private delegate bool EnumWindowsProc(nint window, nint data);
        private delegate nint WndProc(nint window, uint message, nint wParam, nint lParam);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern bool Shell_NotifyIcon(int message, ref NotifyIconData data);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern nint ExtractIcon(nint instance, string file, int index);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(nint window, int command);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(nint window);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
        private static extern nint SetWindowLongPtr(nint window, int index, nint value);

        [DllImport("user32.dll")]
        private static extern nint CallWindowProc(nint previous, nint window, uint message, nint wParam, nint lParam);

        [DllImport("kernel32.dll")]
        private static extern nint GetModuleHandle(string module);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc callback, nint data);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(nint window, StringBuilder name, int size);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentProcessId();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool SetWindowText(nint window, string text);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(nint window);

        public static bool IsMinimized() => WindowHandle != IntPtr.Zero && IsIconic(WindowHandle);

        /// <summary>Pencere başlığını oyunun herkese açık adıyla değiştirir.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void ShowPublicName()
        {
            if (WindowHandle != IntPtr.Zero) SetWindowText(WindowHandle, "Erydor");
        }

        public static void Hide(string tip)
        {
            // A second Hide while hidden, or a call when no window was found, does nothing.
            if (Hidden || WindowHandle == IntPtr.Zero) return;

            // The procedure is hooked before the icon is added, so clicks on the new icon reach
            // OnMessage.
            Hook();
            if (_icon == IntPtr.Zero) _icon = ExtractIcon(GetModuleHandle(null), Environment.GetCommandLineArgs()[0], 0);

            var data = Data(tip);
            // If the icon cannot be added, the window is left visible and Hidden stays false; the
            // hook stays installed.
            if (!Shell_NotifyIcon(NimAdd, ref data)) return;

            ShowWindow(WindowHandle, SwHide);
            Hidden = true;
        }

        public static void UpdateTip(string tip)
        {
            // Only an icon that exists can be modified, so updates while the window is visible are
            // dropped.
            if (!Hidden) return;

            var data = Data(tip);
            Shell_NotifyIcon(NimModify, ref data);
        }

        /// <summary>Simgeye tıklanma işaretini oyun döngüsünden yoklar.</summary>
        public static void Tick()
        {
            if (!_clicked) return;
            _clicked = false;
            // Show runs here, on the game loop, not inside the window procedure that set the flag.
            Show();
        }

        public static void Show()
        {
            if (!Hidden) return;
            Hidden = false;

            // Deletion finds the icon by window and id, so the empty tip has no effect.
            var data = Data("");
            Shell_NotifyIcon(NimDelete, ref data);
            ShowWindow(WindowHandle, SwRestore);
            SetForegroundWindow(WindowHandle);
            Restored?.Invoke();
        }

        /// <summary>Uygulama kapanırken çağrılır: tepsi simgesini kaldırır, eski mesaj yordamını geri koyar.</summary>
        public static void Shutdown()
        {
            if (Hidden)
            {
                var data = Data("");
                Shell_NotifyIcon(NimDelete, ref data);
                Hidden = false;
            }

            // Once the old procedure is back, the hook delegate no longer receives messages, and a
            // later Hook installs it again.
            if (_previousProc != IntPtr.Zero) SetWindowLongPtr(WindowHandle, GwlpWndProc, _previousProc);
            _previousProc = IntPtr.Zero;
        }

        private static NotifyIconData Data(string tip) => new()
        {
            Size = Marshal.SizeOf(typeof(NotifyIconData)),
            Window = WindowHandle,
            Id = 1,
            Flags = NifMessage | NifIcon | NifTip,
            CallbackMessage = WmTrayIcon,
            Icon = _icon,
            Tip = tip.Length > 127 ? tip[..127] : tip
        };

        private static void Hook()
        {
            // Installs only once, so a repeat call cannot save the hook itself as the previous
            // procedure.
            if (_previousProc != IntPtr.Zero) return;

            _hook = OnMessage;
            // SetWindowLongPtr returns the procedure it replaced, and OnMessage forwards every
            // other message to it.
            _previousProc = SetWindowLongPtr(WindowHandle, GwlpWndProc, Marshal.GetFunctionPointerForDelegate(_hook));
        }

        /// <summary>
        /// Set by OnMessage and cleared by Tick.
        /// </summary>
        private static bool _clicked;

        /// <summary>Tepsi simgesine tıklanınca işaret koyar; işaret oyun döngüsünde yoklanır. Diğer mesajlar eski yordama gider.</summary>
        private static nint OnMessage(nint window, uint message, nint wParam, nint lParam)
        {
            if (message == WmTrayIcon)
            {
                // The code sets no icon version, so the low word of lParam carries the mouse
                // message received on the icon.
                int click = lParam.ToInt32() & 0xFFFF;
                if (click == WmLButtonUp || click == WmLButtonDblClk) _clicked = true;
                // Tray callback messages are consumed here and not passed on to the old procedure.
                return IntPtr.Zero;
            }

            return CallWindowProc(_previousProc, window, message, wParam, lParam);
        }
    }
}
