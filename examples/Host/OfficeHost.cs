// The example host: does Office's part for the add-in and no more. It makes the stand-in application,
// a COMAddIn and an Office16Connector, connects them as Office does, and then hands the user's actions to
// the add-in through the ribbon callbacks its ribbon XML names and through the application's own commands.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using System.Xml.Linq;
using Extensibility;
using Microsoft.Office.Core;
using pwintegrator.Interop;

namespace Host
{
    public partial class OfficeHost
    {
        /// <summary>Application name: stand-in type and the ribbon Office asks for first.</summary>
        public static readonly Dictionary<string, string[]> Applications = new Dictionary<string, string[]>
        {
            { "word", new[] { "Microsoft.Office.Interop.Word.Application", "Microsoft.Word.Document" } },
            { "excel", new[] { "Microsoft.Office.Interop.Excel.Application", "Microsoft.Excel.Workbook" } },
            { "powerpoint", new[] { "Microsoft.Office.Interop.PowerPoint.Application", "Microsoft.PowerPoint.Presentation" } },
            { "visio", new[] { "Microsoft.Office.Interop.Visio.Application", "Microsoft.Visio.Drawing" } },
            { "project", new[] { "Microsoft.Office.Interop.MSProject.Application", "Microsoft.Project.Project" } },
            { "outlook", new[] { "Microsoft.Office.Interop.Outlook.Application", "Microsoft.Outlook.Explorer" } },
        };

        /// <summary>The built-in commands that the ribbon repurposes, by their command bar ids.</summary>
        static readonly Dictionary<string, int> Commands = new Dictionary<string, int>
        {
            { "FileNew", 18 }, { "FileOpen", 23 }, { "FileSave", 3 }, { "FileSaveAs", 748 }, { "FileClose", 106 }
        };

        public readonly object Application;
        public readonly PWOfficeAddIn.Office16Connector Connector = new PWOfficeAddIn.Office16Connector();
        public readonly COMAddIn AddIn;
        public readonly RibbonUI Ribbon = new RibbonUI();
        public readonly Dictionary<string, XElement> Ribbons = new Dictionary<string, XElement>();
        readonly Dictionary<string, XElement> m_menus = new Dictionary<string, XElement>();
        readonly string m_ribbonId;

        /// <summary>Answers to the next message boxes; without one, OK or No.</summary>
        public readonly Queue<DialogResult> Replies = new Queue<DialogResult>();
        /// <summary>The text of every message box shown.</summary>
        public readonly List<string> Messages = new List<string>();
        readonly Timer m_messageBoxes = new Timer { Interval = 50 };
        /// <summary>Only the newest host answers message boxes.</summary>
        static OfficeHost s_latest;

        public OfficeHost(string application, string version = null)
        {
            string[] kind = Applications[application];
            Application = Activator.CreateInstance(typeof(COMAddIn).Assembly.GetType(kind[0], true));
            m_ribbonId = kind[1];
            if (version != null)
                Application.GetType().GetProperty("Version").SetValue(Application, version);
            AddIn = new COMAddIn(Connector.GetAddinProgId());
            ((COMAddIns)Application.GetType().GetProperty("COMAddIns").GetValue(Application)).List.Add(AddIn);
            s_latest?.m_messageBoxes.Stop();
            s_latest = this;
            m_messageBoxes.Tick += (sender, e) => CloseMessageBoxes();
            m_messageBoxes.Start();
        }

        /// <summary>The integrator the add-in hands to Office as its automation object.</summary>
        public PWIntegratorClass Integrator { get { return (PWIntegratorClass)AddIn.Object; } }

        public T App<T>() { return (T)Application; }

        /// <summary>Office loads the add-in: connection, ribbon, startup.</summary>
        public void Connect()
        {
            Array custom = new object[0];
            Connector.OnConnection(Application, ext_ConnectMode.ext_cm_Startup, AddIn, ref custom);
            LoadRibbon(m_ribbonId);
            Connector.OnLoad(Ribbon);
            Connector.OnStartupComplete(ref custom);
        }

        /// <summary>The ribbon XML the add-in serves for this ribbon id.</summary>
        public string LoadRibbon(string ribbonId)
        {
            string xml = Connector.GetCustomUI(ribbonId);
            if (!string.IsNullOrEmpty(xml))
                Ribbons[ribbonId] = XElement.Parse(xml);
            return xml;
        }

        /// <summary>Office unloads the add-in.</summary>
        public void Disconnect()
        {
            Array custom = new object[0];
            Connector.OnBeginShutdown(ref custom);
            Connector.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
        }

        XElement Control(string id)
        {
            XElement control = Ribbons.Values.Concat(m_menus.Values).SelectMany(r => r.DescendantsAndSelf())
                .FirstOrDefault(e => (string)e.Attribute("id") == id || (string)e.Attribute("idMso") == id);
            return control ?? throw new ArgumentException("No control " + id + " in the add-in's ribbon");
        }

        object Callback(string name, params object[] arguments)
        {
            MethodInfo method = Connector.GetType().GetMethod(name) ?? throw new MissingMethodException("No ribbon callback " + name);
            object result = method.Invoke(Connector, arguments);
            return result;
        }

        /// <summary>A get... attribute of a control (getEnabled, getLabel, getVisible, ...), asked as Office asks it.</summary>
        public object Get(string id, string attribute, object context = null)
        {
            string callback = (string)Control(id).Attribute(attribute);
            return callback == null ? null : Callback(callback, new RibbonControl(id, context));
        }

        /// <summary>The user clicks a control; a repurposed command runs the application's own command unless
        /// the add-in cancels it. A dynamic menu is opened: its content is asked for. Returns what the callback
        /// gave back (the cancelDefault of a repurposed command, the content of a menu).</summary>
        public object Click(string id, object context = null)
        {
            XElement control = Control(id);
            var ribbonControl = new RibbonControl(id, context);
            if (control.Name.LocalName == "dynamicMenu")
            {
                string content = (string)Callback((string)control.Attribute("getContent"), ribbonControl);
                m_menus[id] = XElement.Parse(content);
                return content;
            }
            string onAction = (string)control.Attribute("onAction");
            if (control.Name.LocalName != "command")
                return Callback(onAction, ribbonControl);
            object[] arguments = { ribbonControl, false };
            Callback(onAction, arguments);
            bool cancelDefault = (bool)arguments[1];
            if (!cancelDefault)
                RunCommand(Commands[id]);
            return cancelDefault;
        }

        /// <summary>The application's own command with this command bar id.</summary>
        public void RunCommand(int id)
        {
            foreach (CommandBar bar in (CommandBars)Application.GetType().GetProperty("CommandBars").GetValue(Application))
            {
                CommandBarControl command = bar.FindControl(MsoControlType.msoControlButton, id);
                if (command != null)
                {
                    command.Action();
                    return;
                }
            }
            throw new ArgumentException("The application has no command " + id);
        }

        /// <summary>The user's next choice in the application's own Open or Save As dialog.</summary>
        public void DialogAnswer(string path)
        {
            ((Queue<string>)Application.GetType().GetField("DialogAnswers").GetValue(Application)).Enqueue(path);
        }

        /// <summary>The user types text at the end of the active document (edit: text).</summary>
        public void Edit(string typed)
        {
            object document = new[] { "ActiveDocument", "ActiveWorkbook", "ActivePresentation", "ActiveProject" }
                .Select(name => Application.GetType().GetProperty(name)).First(p => p != null).GetValue(Application);
            PropertyInfo text = document.GetType().GetProperty("Text");
            text.SetValue(document, text.GetValue(document) + typed);
        }

        /// <summary>The user presses Ctrl+O, Ctrl+S, F12 or Ctrl+F4 (shortcut:F12) in an application whose processor has a keyboard hook. There is no keyboard here, so the message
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

        /// <summary>Lets the add-in's timers and Office's queued work run.</summary>
        public void Pump(int milliseconds)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < end)
            {
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        /// <summary>The open documents of the application: their full names.</summary>
        public IEnumerable<string> Documents()
        {
            foreach (string collection in new[] { "Documents", "Workbooks", "Presentations", "Projects" })
            {
                PropertyInfo property = Application.GetType().GetProperty(collection);
                if (property != null)
                    foreach (object document in (IEnumerable)property.GetValue(Application))
                        yield return (string)document.GetType().GetProperty("FullName").GetValue(document);
            }
        }

        /// <summary>Answers the message boxes of Mono's WinForms, which are modal forms.</summary>
        void CloseMessageBoxes()
        {
            foreach (Form form in new ArrayList(System.Windows.Forms.Application.OpenForms))
            {
                FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                if (text == null || !form.Modal || form.DialogResult != DialogResult.None)
                    continue;
                var buttons = (MessageBoxButtons)form.GetType().GetField("msgbox_buttons", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                DialogResult reply = Replies.Count > 0 ? Replies.Dequeue() : buttons == MessageBoxButtons.OK ? DialogResult.OK : DialogResult.No;
                string message = form.Text + ": " + text.GetValue(form) + " -> " + reply;
                Messages.Add(message);
                Console.WriteLine("message box " + message);
                if (form.InvokeRequired)
                    form.BeginInvoke(new Action(() => form.DialogResult = reply));
                else
                    form.DialogResult = reply;
            }
        }
    }
}
