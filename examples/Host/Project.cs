// Host actions of Project only.
using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Microsoft.Office.Interop.MSProject;

namespace Host
{
    public partial class OfficeHost
    {
        /// <summary>The user's answer to Project's "save changes?" when a project with changes closes (savechanges:Yes|No|Cancel).</summary>
        public void SaveChanges(string answer)
        {
            App<Application>().SaveChangesAnswer = answer == "Cancel" ? (bool?)null : answer == "Yes";
        }

        /// <summary>The user closes Project (quit): ApplicationBeforeClose, then each project is closed.</summary>
        public object Quit(string unused)
        {
            return App<Application>().Quit();
        }

        /// <summary>The user presses Ctrl+O, Ctrl+S, F12 or Ctrl+F4 (shortcut:F12). There is no keyboard here, so the message
        /// the add-in's keyboard hook posts for the keys goes straight to the hook's window, as Windows would hand it on.</summary>
        public void Shortcut(string keys)
        {
            uint message = 0x400 + 101 + (uint)Array.IndexOf(new[] { "Ctrl+O", "Ctrl+S", "F12", "Ctrl+F4" }, keys);
            const BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Instance;
            object processor = Connector.GetType().BaseType.GetField("m_eventProcessor", hidden).GetValue(Connector);
            object hook = processor.GetType().GetField("m_keyboardHook", hidden).GetValue(processor);
            try
            {
                hook.GetType().GetMethod("windowProc").Invoke(hook, new object[] { IntPtr.Zero, message, IntPtr.Zero, new IntPtr(1) });
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }
}
