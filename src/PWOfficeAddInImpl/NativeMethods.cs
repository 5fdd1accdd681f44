/*
 * Declares the native entry points the add-in calls: user32 and kernel32 functions for finding,
 * enabling and focusing windows, installing and chaining hooks, registering a window class and
 * creating, posting to and destroying its windows, and reading key state and process and thread
 * ids, plus the trace entry point of pwofficelogger.dll.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PWOfficeAddInImpl
{
   /// <summary>
   /// The Windows calls of the add-in and the native logger it writes its traces to.
   /// </summary>
   internal static class NativeMethods
   {
      /// <summary>
      /// Instances passed to native code as HookProc or WindowProc must stay referenced from
      /// managed code for as long as the hook or window exists; otherwise the garbage collector may
      /// free the delegate while Windows still calls it.
      /// </summary>
      public delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);
      public delegate IntPtr WindowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

      /// <summary>
      /// Sequential Unicode layout lets the strings marshal as UTF-16 pointers for the W version of
      /// RegisterClassEx; cbSize must be set to Marshal.SizeOf of this struct before the call.
      /// </summary>
      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      public struct WNDCLASSEX
      {
         public int cbSize;
         public uint style;
         public WindowProc lpfnWndProc;
         public int cbClsExtra;
         public int cbWndExtra;
         public IntPtr hInstance;
         public IntPtr hIcon;
         public IntPtr hCursor;
         public IntPtr hbrBackground;
         public string lpszMenuName;
         public string lpszClassName;
         public IntPtr hIconSm;
      }

      [DllImport("user32.dll", CharSet = CharSet.Unicode)]
      public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

      [DllImport("user32.dll")]
      public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

      [DllImport("user32.dll")]
      [return: MarshalAs(UnmanagedType.Bool)]
      public static extern bool IsWindowEnabled(IntPtr hWnd);

      [DllImport("user32.dll")]
      [return: MarshalAs(UnmanagedType.Bool)]
      public static extern bool EnableWindow(IntPtr hWnd, [MarshalAs(UnmanagedType.Bool)] bool bEnable);

      [DllImport("user32.dll")]
      public static extern IntPtr GetParent(IntPtr hWnd);

      [DllImport("user32.dll")]
      public static extern IntPtr GetForegroundWindow();

      [DllImport("user32.dll")]
      [return: MarshalAs(UnmanagedType.Bool)]
      public static extern bool SetForegroundWindow(IntPtr hWnd);

      [DllImport("user32.dll")]
      public static extern IntPtr SetFocus(IntPtr hWnd);

      /// <summary>
      /// The result is negative when its high bit is set, which means the key is down at the moment
      /// of the call.
      /// </summary>
      [DllImport("user32.dll")]
      public static extern short GetAsyncKeyState(Keys vKey);

      /// <summary>
      /// Returns IntPtr.Zero on failure; a thread-local hook passes the id from GetCurrentThreadId
      /// as dwThreadId.
      /// </summary>
      [DllImport("user32.dll", CharSet = CharSet.Unicode)]
      public static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);

      [DllImport("user32.dll")]
      [return: MarshalAs(UnmanagedType.Bool)]
      public static extern bool UnhookWindowsHookEx(IntPtr hhk);

      /// <summary>
      /// A hook procedure passes an event on to the next hook by returning this call's result;
      /// returning without calling it swallows the event.
      /// </summary>
      [DllImport("user32.dll")]
      public static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

      /// <summary>
      /// Returns the class atom, or 0 when registration fails, for example because the class name
      /// is already registered.
      /// </summary>
      [DllImport("user32.dll", CharSet = CharSet.Unicode)]
      public static extern ushort RegisterClassEx(ref WNDCLASSEX lpwcx);

      [DllImport("user32.dll", CharSet = CharSet.Unicode)]
      public static extern IntPtr CreateWindowEx(uint dwExStyle, string lpClassName, string lpWindowName, uint dwStyle,
         int x, int y, int nWidth, int nHeight, IntPtr hWndParent, IntPtr hMenu, IntPtr hInstance, IntPtr lpParam);

      [DllImport("user32.dll")]
      [return: MarshalAs(UnmanagedType.Bool)]
      public static extern bool DestroyWindow(IntPtr hWnd);

      /// <summary>
      /// Queues the message and returns at once, without waiting for the window procedure to handle
      /// it.
      /// </summary>
      [DllImport("user32.dll", CharSet = CharSet.Unicode)]
      [return: MarshalAs(UnmanagedType.Bool)]
      public static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

      [DllImport("user32.dll", CharSet = CharSet.Unicode)]
      public static extern IntPtr DefWindowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

      [DllImport("kernel32.dll")]
      public static extern uint GetCurrentProcessId();

      [DllImport("kernel32.dll")]
      public static extern uint GetCurrentThreadId();

      [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
      public static extern IntPtr GetModuleHandle(string lpModuleName);

      /// <summary>
      /// The DLL is loaded on the first call; when it cannot be found the call throws
      /// DllNotFoundException instead of logging.
      /// </summary>
      [DllImport("pwofficelogger.dll", CharSet = CharSet.Unicode)]
      public static extern void WriteLogMessage(LOGGER_SEVERITY severity, string message);
   }
}
