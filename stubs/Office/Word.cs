// Stand-in for Word (Microsoft.Office.Interop.Word): a plain stand-in of the host program with only the
// members the add-in calls, written from those calls. Not the real interop assembly. Documents are real
// files: opening reads the path given, saving writes the document's text there. DocumentBeforeSave and
// DocumentBeforeClose are raised where Word raises them; Word's own Open and Save As dialogs take the
// user's file name from DialogAnswers (Cancel when empty). File names are read up to the first NUL, as
// Word reads a string it is handed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Word
{
    public enum WdSaveFormat
    {
        wdFormatDocument = 0, wdFormatDocument97 = 0, wdFormatTemplate = 1, wdFormatTemplate97 = 1, wdFormatText = 2,
        wdFormatRTF = 6, wdFormatWebArchive = 9, wdFormatXML = 11, wdFormatXMLDocument = 12,
        wdFormatXMLDocumentMacroEnabled = 13, wdFormatXMLTemplate = 14, wdFormatXMLTemplateMacroEnabled = 15,
        wdFormatPDF = 17, wdFormatXPS = 18, wdFormatFlatXML = 19
    }

    public enum WdAlertLevel { wdAlertsMessageBox = -2, wdAlertsAll = -1, wdAlertsNone = 0 }

    public delegate void ApplicationEvents4_DocumentBeforeSaveEventHandler(Document Doc, ref bool SaveAsUI, ref bool Cancel);
    public delegate void ApplicationEvents4_DocumentBeforeCloseEventHandler(Document Doc, ref bool Cancel);
    public delegate void ApplicationEvents4_WindowActivateEventHandler(Document Doc, Window Wn);
    public delegate void ApplicationEvents4_QuitEventHandler();

    public interface ApplicationEvents4_Event
    {
        event ApplicationEvents4_DocumentBeforeSaveEventHandler DocumentBeforeSave;
        event ApplicationEvents4_DocumentBeforeCloseEventHandler DocumentBeforeClose;
        event ApplicationEvents4_WindowActivateEventHandler WindowActivate;
        event ApplicationEvents4_QuitEventHandler Quit;
    }

    public class Application : ApplicationEvents4_Event
    {
        public const int NEW_ID = 18, OPEN_ID = 23, SAVE_ID = 3, SAVEAS_ID = 748, CLOSE_ID = 106;

        readonly Documents m_documents;
        Document m_active;

        public Application()
        {
            m_documents = new Documents(this);
            CommandBar menuBar = CommandBars.Add("Menu Bar");
            menuBar.Controls.Add(new CommandBarButton(NEW_ID, NewCommand));
            menuBar.Controls.Add(new CommandBarButton(OPEN_ID, OpenCommand));
            menuBar.Controls.Add(new CommandBarButton(SAVE_ID, SaveCommand));
            menuBar.Controls.Add(new CommandBarButton(SAVEAS_ID, SaveAsCommand));
            menuBar.Controls.Add(new CommandBarButton(CLOSE_ID, CloseCommand));
        }

        public string Version { get; set; } = "16.0";
        public string Name { get { return "Word"; } }
        public string Build { get { return "16.0.0.0"; } }
        public string Path { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        public string OperatingSystem { get { return Environment.OSVersion.ToString(); } }
        public COMAddIns COMAddIns { get; } = new COMAddIns();
        public CommandBars CommandBars { get; } = new CommandBars();
        public Documents Documents { get { return m_documents; } }
        public bool Visible { get; set; } = true;
        public WdAlertLevel DisplayAlerts { get; set; } = WdAlertLevel.wdAlertsAll;
        public string DefaultSaveFormat { get; set; } = "";
        public int BackgroundSavingStatus { get { return 0; } }
        public bool HasQuit { get; private set; }

        /// <summary>The user's answers to Word's own Open and Save As dialogs: local file paths.</summary>
        public readonly Queue<string> DialogAnswers = new Queue<string>();

        public event ApplicationEvents4_DocumentBeforeSaveEventHandler DocumentBeforeSave;
        public event ApplicationEvents4_DocumentBeforeCloseEventHandler DocumentBeforeClose;
        public event ApplicationEvents4_WindowActivateEventHandler WindowActivate;
        /// <summary>A Word that has quit is gone: detaching from it fails as a call to a gone server does.</summary>
        event ApplicationEvents4_QuitEventHandler ApplicationEvents4_Event.Quit
        {
            add { QuitEvent += value; }
            remove { if (HasQuit) throw new COMException("The remote server machine does not exist or is not available.", unchecked((int)0x800706BA)); QuitEvent -= value; }
        }
        event ApplicationEvents4_QuitEventHandler QuitEvent;

        public Document ActiveDocument
        {
            get { return m_active ?? throw new COMException("This command is not available because no document is open.", unchecked((int)0x800A1098)); }
        }

        /// <summary>
        /// Each read wraps the whole active document; unlike Word, there is no selected span or
        /// insertion point.
        /// </summary>
        public Selection Selection { get { return new Selection(ActiveDocument); } }

        /// <summary>The Save As dialog's file types, in the order of the format numbers it saves in.</summary>
        public FileDialog get_FileDialog(MsoFileDialogType FileDialogType)
        {
            var dialog = new FileDialog();
            foreach (string[] filter in new[] {
                new[] { "Document", "*.docx" }, new[] { "Macro-Enabled Document", "*.docm" }, new[] { "97-2003 Document", "*.doc" },
                new[] { "Template", "*.dotx" }, new[] { "Macro-Enabled Template", "*.dotm" }, new[] { "97-2003 Template", "*.dot" },
                new[] { "PDF", "*.pdf" }, new[] { "XPS Document", "*.xps" }, new[] { "Single File Web Page", "*.mht,*.mhtml" },
                new[] { "Rich Text Format", "*.rtf" }, new[] { "Plain Text", "*.txt" }, new[] { "XML Document", "*.xml" },
                new[] { "2003 XML Document", "*.xml" }, new[] { "Strict Open XML Document", "*.docx" }, new[] { "OpenDocument Text", "*.odt" } })
                dialog.Filters.List.Add(new FileDialogFilter(filter[0], filter[1]));
            return dialog;
        }

        /// <summary>
        /// SaveChanges, OriginalFormat and RouteDocument are ignored, so open documents are dropped
        /// without saving or asking, whereas Word follows SaveChanges.
        /// </summary>
        public void Quit(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument) { Quit(); }

        public void Quit()
        {
            QuitEvent?.Invoke();
            foreach (Document document in new List<Document>(m_documents.List))
                m_documents.Remove(document);
            HasQuit = true;
        }

        internal void Activate(Document document)
        {
            m_active = document;
            if (document != null)
                WindowActivate?.Invoke(document, document.ActiveWindow);
        }

        /// <summary>The last document with a visible window becomes active, else any document left.</summary>
        internal void Removed(Document document)
        {
            if (m_active == document)
                Activate(m_documents.List.FindLast(d => d.ActiveWindow.Visible) ?? m_documents.List.FindLast(d => true));
        }

        /// <summary>Raises DocumentBeforeSave; true when no handler cancelled the save.</summary>
        internal bool BeforeSave(Document document, bool saveAsUI)
        {
            bool cancel = false;
            DocumentBeforeSave?.Invoke(document, ref saveAsUI, ref cancel);
            return !cancel;
        }

        internal bool BeforeClose(Document document)
        {
            bool cancel = false;
            DocumentBeforeClose?.Invoke(document, ref cancel);
            return !cancel;
        }

        string DialogAnswer() { return DialogAnswers.Count > 0 ? DialogAnswers.Dequeue() : null; }

        // Word's own commands, run when the add-in leaves them to Word.
        public void OpenCommand()
        {
            object fileName = DialogAnswer();
            if (fileName != null)
                m_documents.Open(ref fileName);
        }

        public void SaveCommand()
        {
            Document document = ActiveDocument;
            if (string.IsNullOrEmpty(document.Path) || document.ReadOnly)
                SaveAsCommand();
            else if (BeforeSave(document, false))
                document.Write();
        }

        public void SaveAsCommand()
        {
            Document document = ActiveDocument;
            if (!BeforeSave(document, true))
                return;
            object fileName = DialogAnswer();
            object format = Type.Missing;
            // SaveAs2 raises DocumentBeforeSave again, this time with SaveAsUI false, so a Save As
            // through this dialog reaches handlers twice; Word raises it once.
            if (fileName != null)
                document.SaveAs2(ref fileName, ref format);
        }

        public void CloseCommand()
        {
            object missing = Type.Missing;
            ActiveDocument.Close(ref missing, ref missing, ref missing);
        }

        public void NewCommand()
        {
            object missing = Type.Missing;
            m_documents.Add(ref missing, ref missing, ref missing, ref missing);
        }
    }

    public class Documents : IEnumerable
    {
        readonly Application m_application;
        internal readonly List<Document> List = new List<Document>();
        int m_created;

        internal Documents(Application application) { m_application = application; }

        public int Count { get { return List.Count; } }
        public IEnumerator GetEnumerator() { return new List<Document>(List).GetEnumerator(); }

        public Document Add(ref object Template, ref object NewTemplate, ref object DocumentType, ref object Visible)
        {
            // Template, NewTemplate and DocumentType are ignored, so every new document starts
            // with empty text, whereas Word bases it on the template given.
            var document = new Document(m_application, "Document" + (++m_created), "", false, Visible as bool? ?? true);
            List.Add(document);
            // A document without a visible window does not take the place of the active one.
            if (document.ActiveWindow.Visible || Count == 1)
                m_application.Activate(document);
            return document;
        }

        /// <summary>Opens the file, or hands back the document already open for it.</summary>
        public Document Open(ref object FileName, ref object ConfirmConversions, ref object ReadOnly, ref object AddToRecentFiles,
            ref object PasswordDocument, ref object PasswordTemplate, ref object Revert, ref object WritePasswordDocument,
            ref object WritePasswordTemplate, ref object Format, ref object Encoding, ref object Visible,
            ref object OpenAndRepair, ref object DocumentDirection, ref object NoEncodingDialog, ref object XMLTransform)
        {
            // Only FileName and ReadOnly are read; the file is loaded as plain text and always
            // gets a visible window, whereas Word honours Visible, Format and the passwords.
            string path = Document.FileName(FileName);
            if (!File.Exists(path))
                throw new COMException("Sorry, we couldn't find your file. " + path, unchecked((int)0x800A1436));
            string fullName = System.IO.Path.GetFullPath(path);
            Document document = List.Find(d => string.Equals(d.FullName, fullName, StringComparison.OrdinalIgnoreCase));
            if (document == null)
            {
                document = new Document(m_application, fullName, File.ReadAllText(fullName), ReadOnly as bool? ?? false, true);
                List.Add(document);
            }
            m_application.Activate(document);
            return document;
        }

        public Document Open(ref object FileName)
        {
            object missing = Type.Missing;
            return Open(ref FileName, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing,
                ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing);
        }

        internal void Remove(Document document)
        {
            List.Remove(document);
            m_application.Removed(document);
        }
    }

    public class _Document
    {
        string m_text;

        internal _Document(Application application, string fullName, string text, bool readOnly, bool visible)
        {
            Application = application;
            FullName = fullName;
            m_text = text;
            ReadOnly = readOnly;
            Saved = true;
            ActiveWindow = new Window { Visible = visible, Document = (Document)this };
        }

        public Application Application { get; }
        public string FullName { get; private set; }
        public string Name { get { return System.IO.Path.GetFileName(FullName); } }
        public string Path { get { return System.IO.Path.IsPathRooted(FullName) ? System.IO.Path.GetDirectoryName(FullName) : ""; } }
        public bool ReadOnly { get; private set; }
        public bool ReadOnlyRecommended { get; set; }
        public bool Final { get; set; }
        public bool Saved { get; set; }
        public bool Closed { get; private set; }
        public Window ActiveWindow { get; }
        public object CustomDocumentProperties { get; } = new DocumentProperties();
        public InlineShapes InlineShapes { get { return new InlineShapes((Document)this); } }
        public readonly List<InlineShape> Shapes = new List<InlineShape>();
        public readonly List<Hyperlink> Links = new List<Hyperlink>();

        public string Text
        {
            get { return m_text; }
            set { m_text = value; Saved = false; }
        }

        public int SaveFormat
        {
            get
            {
                // Taken from the extension of FullName alone, not from the content: a.dotm gives
                // 15, and an unlisted extension such as .pdf gives 12. Word reports the format the
                // file was actually opened or saved in.
                switch (System.IO.Path.GetExtension(FullName).ToLowerInvariant())
                {
                    case ".doc": return (int)WdSaveFormat.wdFormatDocument;
                    case ".dot": return (int)WdSaveFormat.wdFormatTemplate;
                    case ".docm": return (int)WdSaveFormat.wdFormatXMLDocumentMacroEnabled;
                    case ".dotx": return (int)WdSaveFormat.wdFormatXMLTemplate;
                    case ".dotm": return (int)WdSaveFormat.wdFormatXMLTemplateMacroEnabled;
                    case ".rtf": return (int)WdSaveFormat.wdFormatRTF;
                    case ".txt": return (int)WdSaveFormat.wdFormatText;
                    default: return (int)WdSaveFormat.wdFormatXMLDocument;
                }
            }
        }

        internal static string FileName(object name)
        {
            return ((string)name).Split('\0')[0];
        }

        internal void Write()
        {
            File.WriteAllText(FullName, m_text);
            Saved = true;
        }

        /// <summary>Programmatic save: raises DocumentBeforeSave as Word does, then writes the file.</summary>
        public void Save()
        {
            if (Application.BeforeSave((Document)this, false))
                Write();
        }

        /// <summary>Writes the document under a new name, which it keeps from then on.</summary>
        public void SaveAs2(ref object FileName, ref object FileFormat)
        {
            // DocumentBeforeSave is raised with SaveAsUI false and FileFormat is ignored: the text
            // is written unchanged and SaveFormat then follows the new extension, whereas Word
            // converts to the format asked for.
            if (!Application.BeforeSave((Document)this, false))
                return;
            string path = System.IO.Path.GetFullPath(_Document.FileName(FileName));
            if (ReadOnly && string.Equals(path, FullName, StringComparison.OrdinalIgnoreCase))
                throw new COMException("This document is read-only.", unchecked((int)0x800A1066));
            FullName = path;
            ReadOnly = false;
            Write();
        }

        /// <summary>Raises DocumentBeforeClose; unsaved changes are saved only when SaveChanges is true.</summary>
        public void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument)
        {
            if (!Application.BeforeClose((Document)this))
                return;
            // A missing SaveChanges counts as not saving, so changes are dropped without a prompt,
            // whereas Word asks the user; OriginalFormat and RouteDocument are ignored.
            if (!Saved && SaveChanges is bool save && save)
                Save();
            Closed = true;
            Application.Documents.Remove((Document)this);
        }

        public void Activate() { Application.Activate((Document)this); }
    }

    public class Document : _Document
    {
        public Document(Application application, string fullName, string text, bool readOnly, bool visible)
            : base(application, fullName, text, readOnly, visible) { }
    }

    public class Window
    {
        public bool Visible { get; set; }
        public Document Document { get; internal set; }
        public string Caption { get { return Document.Name + " - Word"; } }
        System.Windows.Forms.Form m_form;
        /// <summary>The handle of a hidden form that stands for the window.</summary>
        public int Hwnd { get { return (m_form ?? (m_form = new System.Windows.Forms.Form { ShowInTaskbar = false })).Handle.ToInt32(); } }
    }

    public class Range
    {
        internal Range(Document document) { Document = document; }
        public Document Document { get; }
        public Hyperlinks Hyperlinks { get { return new Hyperlinks(Document); } }
    }

    public class Selection
    {
        internal Selection(Document document) { Range = new Range(document); }
        public Range Range { get; }
    }

    public class Hyperlink
    {
        public string Address { get; internal set; }
    }

    /// <summary>Adding a link puts its address into the text.</summary>
    public class Hyperlinks
    {
        readonly Document m_document;
        internal Hyperlinks(Document document) { m_document = document; }

        public Hyperlink Add(object Anchor, ref object Address, ref object SubAddress, ref object ScreenTip, ref object TextToDisplay, ref object Target)
        {
            // Anchor, SubAddress, ScreenTip, TextToDisplay and Target are ignored, and the address
            // goes at the end of the text, whereas Word puts the link at the anchor.
            var link = new Hyperlink { Address = (string)Address };
            m_document.Links.Add(link);
            m_document.Text += link.Address;
            return link;
        }
    }

    public class InlineShape
    {
        public string FileName { get; internal set; }
        public bool IsPicture { get; internal set; }
    }

    /// <summary>Inserting embeds a copy of the file's content.</summary>
    public class InlineShapes
    {
        readonly Document m_document;
        internal InlineShapes(Document document) { m_document = document; }

        InlineShape Add(object fileName, bool picture)
        {
            string path = _Document.FileName(fileName);
            if (!File.Exists(path))
                throw new COMException("The file cannot be found: " + path, unchecked((int)0x800A1436));
            var shape = new InlineShape { FileName = path, IsPicture = picture };
            m_document.Shapes.Add(shape);
            m_document.Saved = false;
            return shape;
        }

        public InlineShape AddPicture(string FileName, object LinkToFile, object SaveWithDocument, object Range)
        {
            // LinkToFile, SaveWithDocument and Range are ignored and the shape only records the
            // path, whereas Word places the picture at Range.
            return Add(FileName, true);
        }

        public InlineShape AddOLEObject(ref object ClassType, ref object FileName, ref object LinkToFile, ref object DisplayAsIcon,
            ref object IconFileName, ref object IconIndex, ref object IconLabel, ref object Range)
        {
            return Add(FileName, false);
        }
    }
}
