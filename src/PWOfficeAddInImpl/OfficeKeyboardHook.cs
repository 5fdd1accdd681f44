using System;
using System.Runtime.InteropServices;

namespace PWOfficeAddInImpl
{
   partial class OfficeKeyboardHook
   {
      private static readonly IntPtr HWND_MESSAGE = new IntPtr(-3);

      /// <summary>
      /// Installs the keyboard hook and the message-only window that receives what the hook posts, and binds the
      /// command bar button handlers that FindButtons attaches. The delegates are kept in fields so that the
      /// native side never calls a collected one.
      /// </summary>
      private void Hook()
      {
         m_fileOpenMnuBtnClickEventHandler   = new Microsoft.Office.Core._CommandBarButtonEvents_ClickEventHandler(OnOpenDocumentClick);
         m_fileSaveMnuBtnClickEventHandler   = new Microsoft.Office.Core._CommandBarButtonEvents_ClickEventHandler(OnSaveDocumentClick);
         m_fileSaveAsMnuBtnClickEventHandler = new Microsoft.Office.Core._CommandBarButtonEvents_ClickEventHandler(OnSaveAsDocumentClick);
         m_fileCloseMnuBtnClickEventHandler  = new Microsoft.Office.Core._CommandBarButtonEvents_ClickEventHandler(OnCloseDocumentClick);

         m_hInstance = NativeMethods.GetModuleHandle(null);

         m_keyboardHookProc = new NativeMethods.HookProc(hookProc);
         // hookProc reads a keyboard hook's message (virtual key in wParam, keystroke flags in lParam), so the hook
         // is the application thread's WH_KEYBOARD, not the low-level one.
         m_hHook = NativeMethods.SetWindowsHookEx(WH_KEYBOARD, m_keyboardHookProc, IntPtr.Zero, NativeMethods.GetCurrentThreadId());

         m_wndProc = new NativeMethods.WindowProc(windowProc);
         NativeMethods.WNDCLASSEX wndClass = new NativeMethods.WNDCLASSEX();
         wndClass.cbSize = Marshal.SizeOf(typeof(NativeMethods.WNDCLASSEX));
         wndClass.lpfnWndProc = m_wndProc;
         wndClass.hInstance = m_hInstance;
         wndClass.lpszClassName = PW_OFFICE_ADDIN_MESSAGE_WINDOW;
         NativeMethods.RegisterClassEx(ref wndClass);

         m_hwndMessage = NativeMethods.CreateWindowEx(0, PW_OFFICE_ADDIN_MESSAGE_WINDOW, PW_OFFICE_ADDIN_MESSAGE_WINDOW, 0, 0, 0, 0, 0,
            HWND_MESSAGE, IntPtr.Zero, m_hInstance, IntPtr.Zero);
      }
   }
}
