// Stand-in for Outlook (Microsoft.Office.Interop.Outlook): a plain stand-in of the host program with only the members
// the add-in calls, written from those calls, plus what a host needs to drive it. Not the real interop assembly.
// Items are plain objects; SaveAs writes a real text file, Attachments.Add reads a real file and Attachment.SaveAsFile
// writes it back; an inspector edits its item's body in a Word document. Windows (inspectors, explorers) raise their
// events when the host opens, activates, selects in or closes them, and each has a hidden form whose handle owns the
// message boxes shown over it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>The formats an item can be written in. The add-in only compares the values with each other.</summary>
    public enum OlSaveAsType { olTXT, olRTF, olTemplate, olMSG, olMSGUnicode, olMHTML, olICal, olVCal, olVCard }

    public delegate void NewInspectorEventHandler(Inspector Inspector);
    public delegate void NewExplorerEventHandler(Explorer Explorer);

    public class Application
    {
        public Application() { Inspectors = new Inspectors(this); Explorers = new Explorers(this); }

        public string Version { get; set; } = "16.0";
        public string Name { get { return "Outlook"; } }
        public string Build { get { return Version + ".0"; } }
        public string Path { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        public string OperatingSystem { get { return Environment.OSVersion.ToString(); } }
        public Microsoft.Office.Core.COMAddIns COMAddIns { get; } = new Microsoft.Office.Core.COMAddIns();

        public Inspectors Inspectors { get; }
        public Explorers Explorers { get; }

        /// <summary>The last activated window that is still open (an InspectorClass or ExplorerClass), or null.</summary>
        public object ActiveWindow() { return m_active; }

        internal object m_active;

        internal void WindowClosed(object window)
        {
            if (m_active != window)
                return;
            m_active = Inspectors.Count > 0 ? (object)Inspectors[Inspectors.Count] : Explorers.Count > 0 ? Explorers[Explorers.Count] : null;
        }
    }

    /// <summary>What inspectors and explorers share: activation, closing and a window handle.</summary>
    public abstract class OutlookWindow : IWin32Window
    {
        readonly Application m_application;
        Form m_form;

        internal OutlookWindow(Application application) { m_application = application; }

        public event Action Activated;
        public event Action Closed;

        /// <summary>The handle of the window's hidden form, made when first asked for.</summary>
        public IntPtr Handle { get { return (m_form = m_form ?? new Form()).Handle; } }

        public void Activate()
        {
            m_application.m_active = this;
            Activated?.Invoke();
        }

        /// <summary>Raises Closed, then removes the window.</summary>
        public void Close()
        {
            Closed?.Invoke();
            if (this is InspectorClass inspector)
                m_application.Inspectors.List.Remove(inspector);
            else
                m_application.Explorers.List.Remove((ExplorerClass)this);
            m_application.WindowClosed(this);
        }
    }

    public interface Inspector
    {
        object CurrentItem { get; }
        object WordEditor { get; }
    }

    /// <summary>A window showing one item. The host opens it with Application.Inspectors.Add.</summary>
    public class InspectorClass : OutlookWindow, Inspector
    {
        internal InspectorClass(Application application, object item) : base(application) { CurrentItem = item; }

        public object CurrentItem { get; }
        /// <summary>The Word document in which the item's body is edited.</summary>
        public object WordEditor { get { return (CurrentItem as OutlookItem)?.Editor(); } }
    }

    /// <summary>The open inspectors, 1-based; one inspector per item.</summary>
    public class Inspectors : IEnumerable
    {
        readonly Application m_application;
        internal readonly List<InspectorClass> List = new List<InspectorClass>();

        internal Inspectors(Application application) { m_application = application; }

        public event NewInspectorEventHandler NewInspector;

        public int Count { get { return List.Count; } }
        public InspectorClass this[object Index] { get { return List[Convert.ToInt32(Index) - 1]; } }

        /// <summary>Shows the item: raises NewInspector for a new window, then activates it.</summary>
        public InspectorClass Add(object Item)
        {
            InspectorClass inspector = List.Find(i => i.CurrentItem == Item);
            if (inspector == null)
            {
                inspector = new InspectorClass(m_application, Item);
                List.Add(inspector);
                NewInspector?.Invoke(inspector);
            }
            inspector.Activate();
            return inspector;
        }

        public IEnumerator GetEnumerator() { return List.GetEnumerator(); }
    }

    public interface Explorer
    {
        Selection Selection { get; }
    }

    /// <summary>A folder window. The host opens it with Application.Explorers.Add and selects items in it.</summary>
    public class ExplorerClass : OutlookWindow, Explorer
    {
        internal ExplorerClass(Application application) : base(application) { }

        public Selection Selection { get; } = new Selection();

        public event Action SelectionChange;

        /// <summary>Replaces the selection and raises SelectionChange.</summary>
        public void Select(params object[] items)
        {
            Selection.List.Clear();
            Selection.List.AddRange(items);
            SelectionChange?.Invoke();
        }
    }

    /// <summary>The open explorers, 1-based.</summary>
    public class Explorers : IEnumerable
    {
        readonly Application m_application;
        internal readonly List<ExplorerClass> List = new List<ExplorerClass>();

        internal Explorers(Application application) { m_application = application; }

        public event NewExplorerEventHandler NewExplorer;

        public int Count { get { return List.Count; } }
        public ExplorerClass this[object Index] { get { return List[Convert.ToInt32(Index) - 1]; } }

        /// <summary>Opens a new explorer: raises NewExplorer, then activates it.</summary>
        public ExplorerClass Add()
        {
            ExplorerClass explorer = new ExplorerClass(m_application);
            List.Add(explorer);
            NewExplorer?.Invoke(explorer);
            explorer.Activate();
            return explorer;
        }

        public IEnumerator GetEnumerator() { return List.GetEnumerator(); }
    }

    /// <summary>The items selected in an explorer, 1-based.</summary>
    public class Selection : IEnumerable
    {
        internal readonly List<object> List = new List<object>();

        public int Count { get { return List.Count; } }
        public object this[object Index] { get { return List[Convert.ToInt32(Index) - 1]; } }

        public IEnumerator GetEnumerator() { return List.GetEnumerator(); }
    }

    /// <summary>A file attached to an item; its content is read when it is added.</summary>
    public class Attachment
    {
        readonly byte[] m_content;

        internal Attachment(string path, string displayName)
        {
            m_content = File.ReadAllBytes(path);
            FileName = System.IO.Path.GetFileName(path);
            DisplayName = displayName ?? FileName;
        }

        public string DisplayName { get; set; }
        public string FileName { get; }

        public void SaveAsFile(string Path) { File.WriteAllBytes(Path, m_content); }
    }

    /// <summary>An item's attachments, 1-based.</summary>
    public class Attachments : IEnumerable
    {
        internal readonly List<Attachment> List = new List<Attachment>();

        public int Count { get { return List.Count; } }

        /// <summary>Attaches the file at Source (a path, read up to the first NUL); DisplayName defaults to the
        /// file name. Type and Position are ignored.</summary>
        public Attachment Add(object Source, object Type, object Position, object DisplayName)
        {
            Attachment attachment = new Attachment(((string)Source).Split('\0')[0], DisplayName as string);
            List.Add(attachment);
            return attachment;
        }

        public IEnumerator GetEnumerator() { return List.GetEnumerator(); }
    }

    /// <summary>
    /// What the item types share: a subject, a body and SaveAs, which writes the item as text with an
    /// "Item:", "Format:" and "Subject:" header, one "Attachment:" line per attachment the format holds, a blank
    /// line and the body.
    /// </summary>
    public abstract class OutlookItem
    {
        string m_body = "";
        Microsoft.Office.Interop.Word.Document m_editor;

        public string Subject { get; set; } = "";
        /// <summary>The text of the item's Word editor once it has one.</summary>
        public string Body { get { return m_editor != null ? m_editor.Text : m_body; } set { if (m_editor != null) m_editor.Text = value; else m_body = value; } }

        internal virtual IEnumerable<Attachment> AttachmentList { get { return new Attachment[0]; } }

        /// <summary>The formats this item type can be written in.</summary>
        protected virtual bool Takes(OlSaveAsType format) { return format <= OlSaveAsType.olMHTML; }

        /// <summary>Type is an OlSaveAsType, its int value, or Missing (olMSG). A format the item does not take throws;
        /// the calendar formats leave the attachments out.</summary>
        public void SaveAs(string Path, object Type)
        {
            OlSaveAsType format = Type == null || Type is System.Reflection.Missing ? OlSaveAsType.olMSG : (OlSaveAsType)Convert.ToInt32(Type);
            if (!Takes(format))
                throw new COMException("The item cannot be saved in the format " + format + ".");
            StringBuilder text = new StringBuilder();
            text.Append("Item: ").Append(GetType().Name).Append("\r\nFormat: ").Append(format).Append("\r\nSubject: ").Append(Subject).Append("\r\n");
            if (format != OlSaveAsType.olICal && format != OlSaveAsType.olVCal)
                foreach (Attachment attachment in AttachmentList)
                    text.Append("Attachment: ").Append(attachment.DisplayName).Append("\r\n");
            text.Append("\r\n").Append(Body);
            File.WriteAllText(Path, text.ToString());
        }

        /// <summary>The body's Word editor, made and activated when first asked for.</summary>
        internal Microsoft.Office.Interop.Word.Document Editor()
        {
            if (m_editor == null)
            {
                m_editor = new Microsoft.Office.Interop.Word.Document(new Microsoft.Office.Interop.Word.Application(), "", m_body, false, false);
                m_editor.Activate();
            }
            return m_editor;
        }
    }

    /// <summary>An item that can carry attachments (every type here but notes).</summary>
    public abstract class AttachableItem : OutlookItem
    {
        public Attachments Attachments { get; } = new Attachments();
        internal override IEnumerable<Attachment> AttachmentList { get { return Attachments.List; } }
    }

    public class MailItem : AttachableItem { }
    public class AppointmentItem : AttachableItem
    {
        protected override bool Takes(OlSaveAsType format) { return base.Takes(format) || format == OlSaveAsType.olICal || format == OlSaveAsType.olVCal; }
    }
    public class ContactItem : AttachableItem
    {
        protected override bool Takes(OlSaveAsType format) { return base.Takes(format) || format == OlSaveAsType.olVCard; }
    }
    public class DistListItem : AttachableItem { }
    public class DocumentItem : AttachableItem { }
    public class JournalItem : AttachableItem { }
    public class MeetingItem : AttachableItem { }
    public class PostItem : AttachableItem { }
    public class RemoteItem : AttachableItem { }
    public class ReportItem : AttachableItem { }
    public class SharingItem : AttachableItem { }
    public class TaskItem : AttachableItem { }
    public class TaskRequestItem : AttachableItem { }
    public class TaskRequestAcceptItem : AttachableItem { }
    public class TaskRequestDeclineItem : AttachableItem { }
    public class TaskRequestUpdateItem : AttachableItem { }
    /// <summary>A note has no form, so it cannot be written as a template.</summary>
    public class NoteItem : OutlookItem
    {
        protected override bool Takes(OlSaveAsType format) { return base.Takes(format) && format != OlSaveAsType.olTemplate; }
    }

    /// <summary>Hidden storage in a folder: attachments only, no subject, never saved as a file.</summary>
    public class StorageItem
    {
        public Attachments Attachments { get; } = new Attachments();
    }
}
