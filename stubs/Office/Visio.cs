// Stand-in for Visio (Microsoft.Office.Interop.Visio): a plain stand-in of the host program with only the
// members the add-in calls, written from those calls. Not the real interop assembly.
// Documents are real files: OpenEx reads the path, Save/SaveAs write the drawing's Text there. Its own Open
// and Save As dialogs take the user's file name from DialogAnswers (Cancel when empty); closing a changed
// drawing asks "save changes?" in a message box. File names are read up to the first NUL. Each document
// window hands out the handle of a hidden form, so message boxes can be owned by it. No Path, File,
// Control, Keys, MessageBox or Exception type here: the add-in's files use those names from System.IO / WinForms.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Office.Core;
using IOPath = System.IO.Path;
using IOFile = System.IO.File;

namespace Microsoft.Office.Interop.Visio
{
    public delegate void EApplication_BeforeDocumentSaveEventHandler(Document doc);
    public delegate void EApplication_BeforeDocumentCloseEventHandler(Document doc);
    public delegate void EApplication_WindowActivatedEventHandler(Window Window);
    public delegate void EApplication_BeforeDocumentSaveAsEventHandler(Document doc);

    public enum VisOpenSaveArgs { visOpenRO = 2 }

    /// <summary>Named only by a using alias in EventsProcessor.cs.</summary>
    public class Style { }

    /// <summary>
    /// The host program. Raises BeforeDocumentSave (Document.Save, the Save As command and a save on close),
    /// BeforeDocumentSaveAs (Document.SaveAs), BeforeDocumentClose (Document.Close) and
    /// WindowActivated (a document window becomes the active one).
    /// </summary>
    public class Application
    {
        public const int CmdNew = 18, CmdOpen = 23, CmdSave = 3, CmdSaveAs = 748, CmdClose = 106;

        public Application()
        {
            Documents = new Documents(this);
            Windows = new Windows();
            Window = new Window(this, null);
            var commandBars = new CommandBars();
            CommandBar menuBar = commandBars.Add("Menu Bar");
            menuBar.Controls.Add(new CommandBarButton(CmdNew, () => Documents.Add("")));
            menuBar.Controls.Add(new CommandBarButton(CmdOpen, () => OpenCommand()));
            menuBar.Controls.Add(new CommandBarButton(CmdSave, SaveCommand));
            menuBar.Controls.Add(new CommandBarButton(CmdSaveAs, SaveAsCommand));
            menuBar.Controls.Add(new CommandBarButton(CmdClose, CloseCommand));
            CommandBars = commandBars;
        }

        public event EApplication_BeforeDocumentSaveEventHandler BeforeDocumentSave;
        public event EApplication_BeforeDocumentCloseEventHandler BeforeDocumentClose;
        public event EApplication_WindowActivatedEventHandler WindowActivated;
        public event EApplication_BeforeDocumentSaveAsEventHandler BeforeDocumentSaveAs;

        // Read by reflection in EventsProcessor.GetMajorVersion.
        public string Version { get; set; } = "16.0";
        public string Name { get; set; } = "Microsoft Visio";
        public int Build { get; set; } = 0;
        public string Path { get; set; } = AppDomain.CurrentDomain.BaseDirectory;
        public string OperatingSystem { get { return Environment.OSVersion.ToString(); } }

        /// <summary>A Microsoft.Office.Core.COMAddIns; the host adds the add-in's COMAddIn to it.</summary>
        public object COMAddIns { get; } = new COMAddIns();
        /// <summary>A Microsoft.Office.Core.CommandBars holding "Menu Bar" with the built-in commands.</summary>
        public object CommandBars { get; }

        public Documents Documents { get; }
        /// <summary>The document windows, 1-based.</summary>
        public Windows Windows { get; }
        /// <summary>The application's main window.</summary>
        public Window Window { get; }
        public Window ActiveWindow { get; private set; }
        public Document ActiveDocument { get { return ActiveWindow?.Document; } }
        public Page ActivePage { get { Document doc = ActiveDocument; return doc != null && doc.Pages.Count > 0 ? doc.Pages[1] : null; } }

        public bool Visible { get; set; }
        public short AlertResponse { get; set; }
        public short PromptForSummary { get; set; }

        /// <summary>Commands run through DoCmd, in order (no dialogs here).</summary>
        public readonly List<short> CommandsRun = new List<short>();
        public void DoCmd(short CommandID) { CommandsRun.Add(CommandID); }

        /// <summary>The user's answers to the program's own Open and Save As dialogs: local file paths.</summary>
        public readonly Queue<string> DialogAnswers = new Queue<string>();

        // The built-in commands (ids 18, 23, 3, 748, 106), run by the "Menu Bar" buttons or by the host.
        public Document OpenCommand()
        {
            string fileName = TakeDialogAnswer();
            return fileName == null ? null : Documents.OpenEx(fileName, 0);
        }

        public void SaveCommand() { Save(ActiveDocument); }

        internal void Save(Document doc)
        {
            if (doc == null) return;
            if (string.IsNullOrEmpty(doc.Path) || doc.ReadOnly == -1) SaveAs(doc);
            else doc.Save();
        }

        /// <summary>Raises BeforeDocumentSave (the add-in's integrated save-as runs there), then saves
        /// to the answer of the program's own dialog, if any.</summary>
        public void SaveAsCommand() { SaveAs(ActiveDocument); }

        void SaveAs(Document doc)
        {
            if (doc == null) return;
            BeforeDocumentSave?.Invoke(doc);
            string fileName = TakeDialogAnswer();
            if (fileName != null && doc.IsOpen) doc.SaveAs(fileName);
        }

        public void CloseCommand() { ActiveDocument?.Close(); }

        string TakeDialogAnswer() { return DialogAnswers.Count > 0 ? DialogAnswers.Dequeue() : null; }

        internal void RaiseBeforeDocumentSave(Document doc) { BeforeDocumentSave?.Invoke(doc); }
        internal void RaiseBeforeDocumentSaveAs(Document doc) { BeforeDocumentSaveAs?.Invoke(doc); }
        internal void RaiseBeforeDocumentClose(Document doc) { BeforeDocumentClose?.Invoke(doc); }

        internal void Activate(Window window)
        {
            if (window == ActiveWindow) return;
            ActiveWindow = window;
            if (window != null) WindowActivated?.Invoke(window);
        }

        /// <summary>Removes a closed document's windows and activates the last window left.</summary>
        internal void RemoveWindows(Document doc)
        {
            bool wasActive = ActiveWindow != null && ActiveWindow.Document == doc;
            Windows.List.FindAll(w => w.Document == doc).ForEach(w => w.Dispose());
            Windows.List.RemoveAll(w => w.Document == doc);
            if (wasActive) Activate(Windows.List.Count > 0 ? Windows.List[Windows.List.Count - 1] : null);
        }
    }

    public class Document
    {
        readonly Application m_app;
        string m_text;

        internal Document(Application app, string fullName, string text, bool readOnly)
        {
            m_app = app;
            FullName = fullName;
            m_text = text ?? "";
            ReadOnly = (short)(readOnly ? -1 : 0);
            Saved = true;
            Pages = new Pages(this);
        }

        /// <summary>The path of the file, or the drawing's name ("Drawing1") before its first save.</summary>
        public string FullName { get; private set; }
        public string Name { get { return IOPath.GetFileName(FullName); } }
        /// <summary>The folder with a trailing separator; empty until the first save.</summary>
        public string Path { get { return IOPath.IsPathRooted(FullName) ? IOPath.GetDirectoryName(FullName) + IOPath.DirectorySeparatorChar : ""; } }
        /// <summary>-1 when opened read-only, else 0.</summary>
        public short ReadOnly { get; private set; }
        public bool Saved { get; set; }
        public Pages Pages { get; }
        public bool IsOpen { get; internal set; } = true;
        internal Application App { get { return m_app; } }

        /// <summary>The drawing's content as last read or written; setting it marks the document unsaved.</summary>
        public string Text { get { return m_text; } set { m_text = value ?? ""; Saved = false; } }

        public void Save()
        {
            if (string.IsNullOrEmpty(Path)) throw new COMException("The drawing has not been saved yet: " + FullName);
            if (ReadOnly == -1) throw new COMException("The drawing is read-only: " + FullName);
            m_app.RaiseBeforeDocumentSave(this);
            IOFile.WriteAllText(FullName, m_text);
            Saved = true;
        }

        public short SaveAs(string FileName)
        {
            string fullName = IOPath.GetFullPath(Documents.FileName(FileName));
            m_app.RaiseBeforeDocumentSaveAs(this);
            IOFile.WriteAllText(fullName, m_text);
            FullName = fullName;
            ReadOnly = 0;
            Saved = true;
            return 0;
        }

        /// <summary>A changed drawing first asks whether to save it (Cancel, or a save that did not happen, keeps it
        /// open); then BeforeDocumentClose is raised and the document and its windows are removed.</summary>
        public void Close()
        {
            if (!IsOpen) return;
            if (!Saved)
            {
                DialogResult answer = MessageBox.Show("Save changes to " + Name + " before closing?", m_app.Name, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
                if (answer == DialogResult.Yes) m_app.Save(this);
                if (answer == DialogResult.Cancel || !Saved && answer == DialogResult.Yes) return;
            }
            m_app.RaiseBeforeDocumentClose(this);
            IsOpen = false;
            m_app.Documents.List.Remove(this);
            m_app.RemoveWindows(this);
        }
    }

    /// <summary>The open documents, 1-based; the same Document object for the same file.</summary>
    public class Documents : IEnumerable
    {
        readonly Application m_app;
        int m_drawingCount;
        internal readonly List<Document> List = new List<Document>();

        internal Documents(Application app) { m_app = app; }

        public short Count { get { return (short)List.Count; } }

        /// <summary>A 1-based index, or a document's Name or FullName.</summary>
        public Document this[object NameOrIndex]
        {
            get
            {
                if (NameOrIndex is string name)
                    return List.Find(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)
                                          || string.Equals(d.FullName, name, StringComparison.OrdinalIgnoreCase))
                           ?? throw new COMException("No document " + name);
                int index = Convert.ToInt32(NameOrIndex);
                if (index < 1 || index > List.Count) throw new COMException("Invalid document index " + index);
                return List[index - 1];
            }
        }

        /// <summary>Enumerates a copy, so the add-in's timer thread can walk it while documents come and go.</summary>
        public IEnumerator GetEnumerator() { return List.ToArray().GetEnumerator(); }

        /// <summary>Opens the file (read-only with visOpenRO or a read-only file), or returns the
        /// document already open for it; its window becomes the active one.</summary>
        public Document OpenEx(string FileName, short Flags)
        {
            return Open(FileName, (Flags & (short)VisOpenSaveArgs.visOpenRO) != 0, true);
        }

        /// <summary>A new drawing ("Drawing1", ...) never saved, from the template file if one is named.</summary>
        public Document Add(string FileName)
        {
            string text = string.IsNullOrEmpty(FileName) ? null : IOFile.ReadAllText(FileName);
            return AddDocument(new Document(m_app, "Drawing" + (++m_drawingCount), text, false), true);
        }

        /// <summary>A file name as the program reads it: up to the first NUL.</summary>
        internal static string FileName(string name) { return name.Split('\0')[0]; }

        /// <summary>OpenEx, or without a window (and without activating one) as Page.InsertFromFile does.</summary>
        internal Document Open(string fileName, bool readOnly, bool withWindow)
        {
            string fullName = IOPath.GetFullPath(FileName(fileName));
            Document doc = List.Find(d => string.Equals(d.FullName, fullName, StringComparison.OrdinalIgnoreCase));
            if (doc == null)
            {
                if (!IOFile.Exists(fullName)) throw new COMException("File not found: " + fullName);
                readOnly |= (IOFile.GetAttributes(fullName) & System.IO.FileAttributes.ReadOnly) != 0;
                return AddDocument(new Document(m_app, fullName, IOFile.ReadAllText(fullName), readOnly), withWindow);
            }
            Window window = m_app.Windows.List.Find(w => w.Document == doc);
            if (window != null && withWindow) window.Activate();
            return doc;
        }

        Document AddDocument(Document doc, bool withWindow)
        {
            List.Add(doc);
            if (withWindow)
            {
                var window = new Window(m_app, doc);
                m_app.Windows.List.Add(window);
                window.Activate();
            }
            return doc;
        }
    }

    /// <summary>A document window, or the application's main window (Document null).</summary>
    public class Window
    {
        readonly Application m_app;
        Form m_form;

        internal Window(Application app, Document document)
        {
            m_app = app;
            Document = document;
        }

        public Document Document { get; }
        /// <summary>The handle of a hidden form made for this window when first asked for.</summary>
        public int WindowHandle32 { get { return (m_form ?? (m_form = new Form { ShowInTaskbar = false })).Handle.ToInt32(); } }

        internal void Dispose() { m_form?.Dispose(); }

        public string Caption
        {
            get
            {
                if (Document != null) return Document.Name;
                Document active = m_app.ActiveDocument;
                return active == null ? m_app.Name : active.Name + " - " + m_app.Name;
            }
        }

        /// <summary>Makes a document window the active one, raising WindowActivated when it changes.</summary>
        public void Activate() { if (Document != null) m_app.Activate(this); }
    }

    /// <summary>The document windows, 1-based.</summary>
    public class Windows : IEnumerable
    {
        internal readonly List<Window> List = new List<Window>();
        public short Count { get { return (short)List.Count; } }
        public Window this[short Index] { get { return List[Index - 1]; } }
        public IEnumerator GetEnumerator() { return List.ToArray().GetEnumerator(); }
    }

    /// <summary>A document's pages, 1-based; a new document has one page.</summary>
    public class Pages : IEnumerable
    {
        readonly List<Page> m_list = new List<Page>();
        internal Pages(Document document) { m_list.Add(new Page(document, "Page-1")); }
        public short Count { get { return (short)m_list.Count; } }
        /// <summary>A 1-based index or a page name.</summary>
        public Page this[object Index]
        {
            get
            {
                if (Index is string name) return m_list.Find(p => p.Name == name) ?? throw new COMException("No page " + name);
                return m_list[Convert.ToInt32(Index) - 1];
            }
        }
        public IEnumerator GetEnumerator() { return m_list.GetEnumerator(); }
    }

    public class Page
    {
        internal Page(Document document, string name) { Document = document; Name = name; }

        public Document Document { get; }
        public string Name { get; }

        /// <summary>Writes the page to a file (a text stand-in for the picture formats): its name and the drawing's content.</summary>
        public void Export(string FileName)
        {
            IOFile.WriteAllText(Documents.FileName(FileName), Name + " of " + Document.Name + ": " + Document.Text);
        }

        /// <summary>Puts the file's content onto the page.</summary>
        public Shape Import(string FileName) { return AddShape(FileName); }

        /// <summary>Inserts the file as an object; like the program, this opens the file as a document (without a window).</summary>
        public Shape InsertFromFile(string FileName, short Flags)
        {
            Shape shape = AddShape(FileName);
            Document.App.Documents.Open(FileName, true, false);
            return shape;
        }

        Shape AddShape(string fileName)
        {
            string path = Documents.FileName(fileName);
            if (!IOFile.Exists(path)) throw new COMException("File not found: " + path);
            Document.Text += IOFile.ReadAllText(path);
            return new Shape(IOPath.GetFullPath(path));
        }
    }

    /// <summary>Something put on a page from a file.</summary>
    public class Shape
    {
        internal Shape(string sourceFile) { SourceFile = sourceFile; }
        public string SourceFile { get; }
    }
}
