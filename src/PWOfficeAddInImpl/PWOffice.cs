using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using pwintegrator.Interop;

namespace PWOfficeAddInImpl
{
    /// <summary>
    /// Dialog for choosing mail attachments. lbxAttachments allows extended multi-selection. It and
    /// chkDefaultNames are public so the code showing the dialog can fill and read them.
    /// </summary>
    [ComVisible(false)]
    public class SaveAsMailItems : Form
    {
        /// <summary>
        /// Static, so the last confirmed choice carries over to every later instance for the life
        /// of the process. It starts checked.
        /// </summary>
        private static bool lastCheckedState = true;

        private Label lblAttachments;
        private Button btnOK;
        private Button btnCancel;
        public ListBox lbxAttachments;
        public CheckBox chkDefaultNames;
        private FlowLayoutPanel flPanel;
        private TableLayoutPanel tlPanel;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// The width equalization must follow InitializeComponent, because button widths come from
        /// the applied, possibly localized, resources.
        /// </summary>
        public SaveAsMailItems()
        {
            InitializeComponent();

            //Make all the buttons the same width as the widest one
            int buttonWidth = flPanel.Controls
                .Cast<Control>()
                .Max(c => c.Width);

            //Resize all the child controls too
            foreach (Control c in flPanel.Controls)
                c.Width = buttonWidth;

            //Set listbox to automatic size for multiple attachments
            lbxAttachments.AutoSize = true;

            //Restore the saved value of the checkbox
            chkDefaultNames.Checked = lastCheckedState;
        }

        /// <summary>
        /// Only OK stores the state. Cancel or closing the window keeps the previous choice.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            //Save the state of the checkbox
            lastCheckedState = chkDefaultNames.Checked;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SaveAsMailItems));
            this.lblAttachments = new System.Windows.Forms.Label();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.lbxAttachments = new System.Windows.Forms.ListBox();
            this.chkDefaultNames = new System.Windows.Forms.CheckBox();
            this.flPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.tlPanel = new System.Windows.Forms.TableLayoutPanel();
            this.flPanel.SuspendLayout();
            this.tlPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblAttachments
            // 
            resources.ApplyResources(this.lblAttachments, "lblAttachments");
            this.lblAttachments.Name = "lblAttachments";
            // 
            // btnOK
            // 
            resources.ApplyResources(this.btnOK, "btnOK");
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Name = "btnOK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // lbxAttachments
            // 
            resources.ApplyResources(this.lbxAttachments, "lbxAttachments");
            this.lbxAttachments.FormattingEnabled = true;
            this.lbxAttachments.Name = "lbxAttachments";
            this.lbxAttachments.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
            // 
            // chkDefaultNames
            // 
            resources.ApplyResources(this.chkDefaultNames, "chkDefaultNames");
            this.chkDefaultNames.Checked = true;
            this.chkDefaultNames.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkDefaultNames.Name = "chkDefaultNames";
            this.chkDefaultNames.UseVisualStyleBackColor = true;
            // 
            // flPanel
            // 
            resources.ApplyResources(this.flPanel, "flPanel");
            this.flPanel.Controls.Add(this.btnCancel);
            this.flPanel.Controls.Add(this.btnOK);
            this.flPanel.Name = "flPanel";
            // 
            // tlPanel
            // 
            resources.ApplyResources(this.tlPanel, "tlPanel");
            this.tlPanel.Controls.Add(this.lblAttachments, 0, 0);
            this.tlPanel.Controls.Add(this.lbxAttachments, 0, 1);
            this.tlPanel.Controls.Add(this.chkDefaultNames, 0, 2);
            this.tlPanel.Controls.Add(this.flPanel, 0, 3);
            this.tlPanel.Name = "tlPanel";
            // 
            // SaveAsMailItems
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.tlPanel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SaveAsMailItems";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.flPanel.ResumeLayout(false);
            this.flPanel.PerformLayout();
            this.tlPanel.ResumeLayout(false);
            this.tlPanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }

   /// <summary>
   /// The base class reads the main resources. m_localizedStringsRM supplies localized strings and
   /// the values substituted for %key% marks.
   /// </summary>
   public class ResourceManager : System.Resources.ResourceManager
   {
      protected System.Resources.ResourceManager   m_localizedStringsRM;
      private CultureInfo                          m_cultureInfo = null;
      private string                               m_cultureCode = "en";
      public string CultureCode          { get { return m_cultureCode; } } // culture code is in lower case.
      #region Constructors
      public ResourceManager() : 
         base("PWOfficeAddInImpl.res.Resources", System.Reflection.Assembly.GetExecutingAssembly())
      {
         m_localizedStringsRM = new System.Resources.ResourceManager("PWOfficeAddInImpl.res.LocalizedStrings", System.Reflection.Assembly.GetExecutingAssembly());
      }

      public ResourceManager(string mainResName, string localizedStrResName, Assembly assembly) : base(mainResName, assembly)
      {
         m_localizedStringsRM = new System.Resources.ResourceManager(localizedStrResName, assembly);
      }
      #endregion Constructors

      #region Methods
      /// <summary>
      /// An invalid cultureCode makes the CultureInfo constructor throw. The warning is logged, and
      /// the previous culture, UI culture and CultureCode stay unchanged. CurrentUICulture is
      /// changed only on the calling thread.
      /// </summary>
      public void SetCulture(string cultureCode)
      {
         try
         {
            m_cultureInfo = new CultureInfo(cultureCode);

            System.Threading.Thread.CurrentThread.CurrentUICulture = m_cultureInfo;

            m_cultureCode = cultureCode.ToLower();
         }
         catch (Exception ex)
         {
            ScopesLogger.WriteWarnException(ex, "ResourceManager.SetCulture, failed to set current culture");
         }
      }

      /// <summary>
      /// Replaces each %key% in the template with the localized string for that key. The lazy match
      /// takes the shortest span, so "Open %A% from %B%" yields two keys. A key with no localized
      /// string, or an empty one, stays as written, percent signs included. With A mapped to "X",
      /// "Save to %A%" gives "Save to X".
      /// </summary>
      public virtual string GetParsedString(string name)
      {
         string resTemplate         = GetString(name);
         string retVal              = "";

         int start = 0;
         foreach (Match m in Regex.Matches(resTemplate, "%.+?%"))
         {
            // Copies the literal text between the previous mark and this one.
            retVal += resTemplate.Substring(start, m.Index - start);

            // Strips the enclosing percent signs: "%A%" gives "A".
            string curMarkSubStr    = m.Value.Substring(1, m.Length - 2);
            string markSubstitution = m_localizedStringsRM.GetString(curMarkSubStr);

            if (null == markSubstitution || 0 == markSubstitution.Length)
               markSubstitution = m.Value;

            retVal += markSubstitution;

            start = m.Index + m.Length;
         }
         // Appends the text after the last mark. With no marks this is the whole template.
         retVal += resTemplate.Substring(start, resTemplate.Length - start);

         return retVal;
      }

      /// <summary>
      /// Until SetCulture succeeds, the lookup follows the thread's current UI culture. After that
      /// it is pinned to the chosen culture.
      /// </summary>
      public virtual string GetLocalizedString(string resourceName)
      {
          if (m_cultureInfo == null)
              return m_localizedStringsRM.GetString(resourceName);
         return m_localizedStringsRM.GetString(resourceName, m_cultureInfo);
      }
      #endregion Methods
   }

   /// <summary>
   /// Installs a keyboard hook on the application's thread (WH_KEYBOARD) and a callback window (via RegisterClassEx). The keyboard hook reposts any captured Office
   /// shortcut keystrokes (Control-O, Control-F12, Control-S, Shift-F12, F12, Control-F4) as window messages to the callback window.
   /// 
   /// If the Office application does not have an active MDI child window then 'PostMessage' returns false because 'GetForegroundWindow' is null and nothing
   /// happens. This is typical when the Excel / Word / PowerPoint has no open workbooks / documents and only the file menu is active.
   /// 
   /// If the Office application has an open workbook / document then 'GetForegroundWindow' returns its handle and 'PostMessage' executes. The callback
   /// window then finds and executes the matching button in the List of built-in Commands. Unfortunately, VBA never intercepts these Control-key combinations.
   /// 
   /// Hidden controls (visible = false) do not execute even though they are enabled. 
   /// </summary>
   partial class OfficeKeyboardHook : IDisposable
   {
      private const int     WH_KEYBOARD_LL          = 13;
      private const int     WH_KEYBOARD             = 2;
      private const int     GW_HWNDNEXT             = 2;
      private const int     WM_USER                 = 0x0400;
      private const int     WM_CREATE               = 0x0001;
      private const int     USER_MSG_OPEN           = WM_USER + 101; // 1125
      private const int     USER_MSG_SAVE           = WM_USER + 102; // 1126
      private const int     USER_MSG_SAVE_AS        = WM_USER + 103; // 1127
      private const int     USER_MSG_CLOSE          = WM_USER + 104; // 1128
      private const string  PW_OFFICE_ADDIN_MESSAGE_WINDOW = "PW_OFFICE_ADDIN_KEYBOARD_HOOK_WINDOW";
      private const int     SAVE_CONTROL_ID         = 3;
      private const int     SAVEAS_CONTROL_ID       = 748;
      private const int     OPEN_CONTROL_ID         = 23;
      private const int     CLOSE_CONTROL_ID        = 106;
      
      /// <summary>
      /// Returns a pointer to the list of commands in the application, nominally 'This.MenuBars(1).Parent' from VBA / VSTO object model.
      /// </summary>
      /// <returns>Pointer or NULL otherwise.</returns>
      public delegate Microsoft.Office.Core.CommandBar AppCommandBar();
      public delegate void OfficeShortcutEventHandler(Microsoft.Office.Core.IRibbonControl control, ref bool cancelDefault);

      public event OfficeShortcutEventHandler OpenShortcutDown;
      public event OfficeShortcutEventHandler SaveShortcutDown;
      public event OfficeShortcutEventHandler SaveAsShortcutDown;
      public event OfficeShortcutEventHandler CloseShortcutDown;

      private       IntPtr                  m_hHook                 = IntPtr.Zero;
      private       IntPtr                  m_hwndMessage           = IntPtr.Zero;
      private       IntPtr                  m_hInstance             = IntPtr.Zero;
      /// <summary>
      /// Static, so the guard is shared by every hook instance. While any Execute runs, command
      /// messages that arrive are dropped, not queued.
      /// </summary>
      private       static bool             s_ExecutingHandler      = false; // reentrancy prevention for Execute calls
      
      // This handle must be kept alive as long as the hook should be kept active, it is used automatically by CallNextHookEx()
      private       NativeMethods.HookProc  m_keyboardHookProc      = null;
      /// <summary>
      /// Called on every command message, so the command bar is looked up fresh each time.
      /// </summary>
      private       AppCommandBar           m_appCommandBar         = null;
      private       NativeMethods.WindowProc m_wndProc              = null;

      private       Microsoft.Office.Core.CommandBarButton m_fileOpenMnuBtn             = null;
      private       Microsoft.Office.Core.CommandBarButton m_fileSaveAsMnuBtn           = null;
      private       Microsoft.Office.Core.CommandBarButton m_fileSaveMnuBtn             = null;
      private       Microsoft.Office.Core.CommandBarButton m_fileCloseMnuBtn            = null;

      private       Microsoft.Office.Core._CommandBarButtonEvents_ClickEventHandler m_fileOpenMnuBtnClickEventHandler      = null;
      private       Microsoft.Office.Core._CommandBarButtonEvents_ClickEventHandler m_fileSaveAsMnuBtnClickEventHandler    = null;
      private       Microsoft.Office.Core._CommandBarButtonEvents_ClickEventHandler m_fileSaveMnuBtnClickEventHandler      = null;
      private       Microsoft.Office.Core._CommandBarButtonEvents_ClickEventHandler m_fileCloseMnuBtnClickEventHandler     = null;

      public OfficeKeyboardHook(AppCommandBar appCommandBar)
      {
         m_appCommandBar = appCommandBar;

         Hook();
      }

      /// <summary>
      /// Only the native handles are released here. The COM buttons are released only by Unhook.
      /// </summary>
      ~OfficeKeyboardHook()
      {
         // If the program exits without unhooking Windows will unhook it for us, but better safe than sorry...
         if (IntPtr.Zero != m_hHook)
         {
            NativeMethods.UnhookWindowsHookEx(m_hHook);
         }

         if (IntPtr.Zero != m_hwndMessage)
         {
            NativeMethods.DestroyWindow(m_hwndMessage);
         }
      }

      /// <summary>
      /// Re-resolves all four buttons on each call. Each previous button is detached and released
      /// before it is replaced, so a handler is never attached twice. Returns false at the first
      /// missing control, and buttons found before it stay attached.
      /// </summary>
      private bool FindButtons()
      {
         Microsoft.Office.Core.CommandBar appCB = m_appCommandBar();

         if (null == appCB)
         {
            Trace.WriteLine("Application command bar is not found, keyboard shortcuts will not work");
            return false;
         }

         if (null != m_fileOpenMnuBtn)
         {
            m_fileOpenMnuBtn.Click -= m_fileOpenMnuBtnClickEventHandler;
            Marshal.ReleaseComObject(m_fileOpenMnuBtn);
            m_fileOpenMnuBtn = null;
         }

         // The final true makes FindControl search nested controls as well as the top level.
         m_fileOpenMnuBtn = (Microsoft.Office.Core.CommandBarButton)appCB.FindControl(
            (Microsoft.Office.Core.MsoControlType.msoControlButton), OPEN_CONTROL_ID, Type.Missing, Type.Missing, true);

         if (null == m_fileOpenMnuBtn)
         {
            Trace.WriteLine("Open button is not found, keyboard shortcuts will not work");
            return false;
         }

         m_fileOpenMnuBtn.Click += m_fileOpenMnuBtnClickEventHandler;

         if (null != m_fileSaveMnuBtn)
         {
            m_fileSaveMnuBtn.Click -= m_fileSaveMnuBtnClickEventHandler;
            Marshal.ReleaseComObject(m_fileSaveMnuBtn);
            m_fileSaveMnuBtn = null;
         }

         m_fileSaveMnuBtn = (Microsoft.Office.Core.CommandBarButton)appCB.FindControl(
             (Microsoft.Office.Core.MsoControlType.msoControlButton), SAVE_CONTROL_ID, Type.Missing, Type.Missing, true);

         if (null == m_fileSaveMnuBtn)
         {
            Trace.WriteLine("Save button is not found, keyboard shortcuts will not work");
            return false;
         }

         m_fileSaveMnuBtn.Click += m_fileSaveMnuBtnClickEventHandler;

         if (null != m_fileSaveAsMnuBtn)
         {
            m_fileSaveAsMnuBtn.Click -= m_fileSaveAsMnuBtnClickEventHandler;
            Marshal.ReleaseComObject(m_fileSaveAsMnuBtn);
            m_fileSaveAsMnuBtn = null;
         }

         m_fileSaveAsMnuBtn = (Microsoft.Office.Core.CommandBarButton)appCB.FindControl(
            (Microsoft.Office.Core.MsoControlType.msoControlButton), SAVEAS_CONTROL_ID, Type.Missing, Type.Missing, true);

         if (null == m_fileSaveAsMnuBtn)
         {
            Trace.WriteLine("Save As button is not found, keyboard shortcuts will not work");
            return false;
         }

         m_fileSaveAsMnuBtn.Click += m_fileSaveAsMnuBtnClickEventHandler;

         if (null != m_fileCloseMnuBtn)
         {
            m_fileCloseMnuBtn.Click -= m_fileCloseMnuBtnClickEventHandler;
            Marshal.ReleaseComObject(m_fileCloseMnuBtn);
            m_fileCloseMnuBtn = null;
         }

         m_fileCloseMnuBtn = (Microsoft.Office.Core.CommandBarButton)appCB.FindControl(
           (Microsoft.Office.Core.MsoControlType.msoControlButton), CLOSE_CONTROL_ID, Type.Missing, Type.Missing, true);

         if (null == m_fileCloseMnuBtn)
         {
            Trace.WriteLine("Close button is not found, keyboard shortcuts will not work");
            return false;
         }

         m_fileCloseMnuBtn.Click += m_fileCloseMnuBtnClickEventHandler;

         return true;
      }

      /// <summary>
      /// Each handle and button is reset after release, so a repeated call does nothing.
      /// </summary>
      public void Unhook()
      {
         using (ScopesLogger logger = new ScopesLogger())
         {
             // IntPtr is a structure. Testing it for null raises a compiler error.
             if (IntPtr.Zero != m_hHook)
            {
               NativeMethods.UnhookWindowsHookEx(m_hHook);
               m_hHook = IntPtr.Zero;
            }

            if (IntPtr.Zero != m_hwndMessage)
            {
               NativeMethods.DestroyWindow(m_hwndMessage);
               m_hwndMessage = IntPtr.Zero;
            }

            if (null != m_fileOpenMnuBtn)
            {
               m_fileOpenMnuBtn.Click -= m_fileOpenMnuBtnClickEventHandler;
               Marshal.ReleaseComObject(m_fileOpenMnuBtn);
               m_fileOpenMnuBtn = null;
            }

            if (null != m_fileSaveMnuBtn)
            {
               m_fileSaveMnuBtn.Click -= m_fileSaveMnuBtnClickEventHandler;
               Marshal.ReleaseComObject(m_fileSaveMnuBtn);
               m_fileSaveMnuBtn = null;
            }

            if (null != m_fileSaveAsMnuBtn)
            {
               m_fileSaveAsMnuBtn.Click -= m_fileSaveAsMnuBtnClickEventHandler;
               Marshal.ReleaseComObject(m_fileSaveAsMnuBtn);
               m_fileSaveAsMnuBtn = null;
            }

            if (null != m_fileCloseMnuBtn)
            {
               m_fileCloseMnuBtn.Click -= m_fileCloseMnuBtnClickEventHandler;
               Marshal.ReleaseComObject(m_fileCloseMnuBtn);
               m_fileCloseMnuBtn = null;
            }
         }
      }

      /// <summary>
      /// Only code 0 is handled; other codes go straight to the next hook. A keystroke is consumed
      /// only when it maps to a command and a foreground window exists. Otherwise it passes on
      /// unchanged.
      /// </summary>
      public IntPtr hookProc(int code, IntPtr wParam, IntPtr lParam)
      {
         if (0 == code)
         {
            IntPtr hwndForeground   = NativeMethods.GetForegroundWindow();
            uint postMessageType    = 0;
            bool fControlKeyDown    = false;

            // This only records that Ctrl is held; it is not passed to any
            // handler.
            if (0 != NativeMethods.GetAsyncKeyState(Keys.ControlKey))
               fControlKeyDown = true;

            bool fShiftKeyDown = false;
            if (0 != NativeMethods.GetAsyncKeyState(Keys.ShiftKey))
               fShiftKeyDown = true;

            // Test the context-sensitive flag in the application key-press message (bit index 29).
            bool fContextSensitiveKey = ((0x20000000 & (long)lParam) != 0);

            // Each mapping applies only when its event has a subscriber. Order matters: Ctrl+F12
            // is Open, and Shift+F12 is Save. Shift+F12 falls through to Save As only when
            // SaveShortcutDown has no subscriber. Ctrl combined with the context flag (bit 29,
            // 0x20000000) is not treated as Open or Save.
            if (null != OpenShortcutDown && fControlKeyDown && !fContextSensitiveKey &&
                ('O' == wParam.ToInt64() || (long)Keys.F12 == wParam.ToInt64()))
               postMessageType = USER_MSG_OPEN;

            else if (null != SaveShortcutDown &&
                     ((fControlKeyDown && !fContextSensitiveKey && 'S' == wParam.ToInt64()) ||
                      (fShiftKeyDown && (long)Keys.F12 == wParam.ToInt64())))
               postMessageType = USER_MSG_SAVE;

            else if (null != SaveAsShortcutDown && !fControlKeyDown && (long)Keys.F12 == wParam.ToInt64())
               postMessageType = USER_MSG_SAVE_AS;

            else if (null != CloseShortcutDown && fControlKeyDown && (long)Keys.F4 == wParam.ToInt64())
               postMessageType = USER_MSG_CLOSE;

            // Posting lets the hook return at once, and the command runs later in windowProc. The
            // foreground window travels in lParam. Only the first key-down posts: the key-up (bit 31)
            // and the auto-repeats (bit 30) of the keystroke are consumed without a command.
            if (0 != postMessageType && IntPtr.Zero != hwndForeground)
            {
               if (0 == (0xC0000000 & (long)lParam))
                  NativeMethods.PostMessage(m_hwndMessage, postMessageType, IntPtr.Zero, hwndForeground);

               // MSDN: A nonzero return value indicates that the hook procedure consumed the corresponding message. A zero return value indicates that
               // the message was not consumed and should be passed to CallNextHookEx.
               return new IntPtr(1);
            }
         }
         return NativeMethods.CallNextHookEx(m_hHook, code, wParam, lParam);
      }

      /// <summary>
      /// Open, Save As and Save first focus the top-level window; Close skips that step. If
      /// SetFocus returns zero, the message ends in DefWindowProc and no command runs.
      /// </summary>
      public IntPtr windowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
      {
         if (USER_MSG_OPEN == msg || USER_MSG_SAVE_AS == msg || USER_MSG_SAVE == msg)
         {
            // Bring the Office application to the front (else Open sometimes pops a standalone window behind the main window).

            // The application passes its hWnd as 'lParam'. GetParent and GetActiveWindow return null pointers and SetForgroundWindow did not work.
            // Walking the window chain always retrieves the main window and never a child window.

             IntPtr wndHandle   = lParam;
             IntPtr wndParent   = NativeMethods.GetParent(wndHandle);

            while (IntPtr.Zero != wndParent)
            {
               wndHandle = wndParent;
               wndParent = NativeMethods.GetParent(wndHandle);
            }

            // No effect if called repeatedly prior to a MessageBox or System Dialog.
            if (IntPtr.Zero == NativeMethods.SetFocus(wndHandle))
               return NativeMethods.DefWindowProc(hWnd, msg, wParam, lParam);
         }

         if (USER_MSG_OPEN == msg || USER_MSG_SAVE == msg || USER_MSG_SAVE_AS == msg || USER_MSG_CLOSE == msg)
         {
            // Must find the buttons prior to the MessageBox calls below so that the VSTO FOREACH loop terminates on a property / method and is not interrupted by
            // a MessageBox call within the loop body that es currently executing. 

            if (!FindButtons())
               return NativeMethods.DefWindowProc(hWnd, msg, wParam, lParam);
         }

         switch (msg)
         {
         // Returning zero lets window creation continue.
         case WM_CREATE:
            return IntPtr.Zero;

         case USER_MSG_OPEN:
            // A disabled button means the command is unavailable, so the shortcut does nothing.
            // The flag is cleared in finally so an exception from Execute does not block later
            // shortcuts.
            if (false == s_ExecutingHandler && null != m_fileOpenMnuBtn && m_fileOpenMnuBtn.Enabled)
            {
               try
               {
                   s_ExecutingHandler = true;

                   m_fileOpenMnuBtn.Execute();
               }
               finally
               {
                   s_ExecutingHandler = false;
               }
            }
            break;

         case USER_MSG_SAVE:
            // Same guard and reset as Open.
            if (false == s_ExecutingHandler && null != m_fileSaveMnuBtn && m_fileSaveMnuBtn.Enabled)
            {
               try
               {
                   s_ExecutingHandler = true;

                   m_fileSaveMnuBtn.Execute();
               }
               finally
               {
                   s_ExecutingHandler = false;
               }
            }
            break;

         case USER_MSG_SAVE_AS:
            // Same guard and reset as Open.
            if (false == s_ExecutingHandler && null != m_fileSaveAsMnuBtn && m_fileSaveAsMnuBtn.Enabled)
            {
               try
               {
                   s_ExecutingHandler = true;

                   m_fileSaveAsMnuBtn.Execute();
               }
               finally
               {
                   s_ExecutingHandler = false;
               }
            }
            break;

         case USER_MSG_CLOSE:
            // Same guard and reset as Open.
            if (false == s_ExecutingHandler && null != m_fileCloseMnuBtn && m_fileCloseMnuBtn.Enabled)
            {
               try
               {
                   s_ExecutingHandler = true;

                   m_fileCloseMnuBtn.Execute();
               }
               finally
               {
                   s_ExecutingHandler = false;
               }
            }
            break;
         }
         return NativeMethods.DefWindowProc(hWnd, msg, wParam, lParam);
      }
     
      // https://docs.microsoft.com/en-us/office/vba/api/office.msocommandbarbuttonclass#events for Open, Save, and SaveAs.
      // https://support.microsoft.com/en-us/help/288177/method-to-cancel-built-in-keyboard-shortcuts-in-excel-2002

      public void OnOpenDocumentClick(Microsoft.Office.Core.CommandBarButton button, ref bool cancelDefault)
      {
         // The control argument is always null. Subscribers receive Office's cancelDefault by ref,
         // and setting it to true stops the built-in command.
         using (ScopesLogger logger = new ScopesLogger())
         {
             if (null != OpenShortcutDown)
                OpenShortcutDown(null, ref cancelDefault);
         }
      }

      public void OnSaveAsDocumentClick(Microsoft.Office.Core.CommandBarButton button, ref bool cancelDefault)
      {
         using (ScopesLogger logger = new ScopesLogger())
         {
             if (null != SaveAsShortcutDown)
                SaveAsShortcutDown(null, ref cancelDefault);
         }
      }

      public void OnSaveDocumentClick(Microsoft.Office.Core.CommandBarButton button, ref bool cancelDefault)
      {
         using (ScopesLogger logger = new ScopesLogger())
         {
            if (null != SaveShortcutDown)
                SaveShortcutDown(null, ref cancelDefault);
         }
      }

      public void OnCloseDocumentClick(Microsoft.Office.Core.CommandBarButton button, ref bool cancelDefault)
      {
         using (ScopesLogger logger = new ScopesLogger())
         {
            if (null != CloseShortcutDown)
                CloseShortcutDown(null, ref cancelDefault);
         }
      }

      #region IDisposable Support
      /// <summary>
      /// Unhook also releases the COM buttons, which the finalizer does not. The finalizer is then
      /// suppressed because the handles are already zero.
      /// </summary>
      public void Dispose()
      {
         Unhook();
         GC.SuppressFinalize(this);
      }
      #endregion IDisposable support
   }
}
