// Stand-in for PowerPoint (Microsoft.Office.Interop.PowerPoint): a plain stand-in of the host program with only the
// members the add-in calls, written from those calls. Not the real interop assembly.
// Presentations are real files: Open reads the path, saves write it. The built-in commands (New 18, Save 3, Save As 748,
// Open 23, Close 106) are the Application's own methods and sit as buttons on the "Menu Bar" command bar.
// Each window's handle is that of a hidden WinForms form, so message boxes can have it as their owner.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Forms = System.Windows.Forms;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public delegate void EApplication_PresentationBeforeSaveEventHandler(Presentation Pres, ref bool Cancel);
    public delegate void EApplication_PresentationCloseEventHandler(Presentation Pres);
    public delegate void EApplication_PresentationSaveEventHandler(Presentation Pres);
    public delegate void EApplication_WindowActivateEventHandler(Presentation Pres, DocumentWindow Wn);

    public enum PpAlertLevel { ppAlertsAll = 2 }

    /// <summary>Only the values the add-in names; they are stored and compared as numbers.</summary>
    public enum PpSaveAsFileType
    {
        ppSaveAsPresentation = 1, ppSaveAsTemplate = 5, ppSaveAsRTF = 6, ppSaveAsShow = 7, ppSaveAsAddIn = 8,
        ppSaveAsDefault = 11, ppSaveAsMetaFile = 15, ppSaveAsGIF = 16, ppSaveAsJPG = 17, ppSaveAsPNG = 18,
        ppSaveAsBMP = 19, ppSaveAsWebArchive = 20, ppSaveAsTIF = 21, ppSaveAsEMF = 23,
        ppSaveAsOpenXMLPresentation = 24, ppSaveAsOpenXMLPresentationMacroEnabled = 25, ppSaveAsOpenXMLTemplate = 26,
        ppSaveAsOpenXMLTemplateMacroEnabled = 27, ppSaveAsOpenXMLShow = 28, ppSaveAsOpenXMLShowMacroEnabled = 29,
        ppSaveAsOpenXMLAddin = 30, ppSaveAsOpenXMLTheme = 31, ppSaveAsPDF = 32, ppSaveAsXPS = 33,
        ppSaveAsXMLPresentation = 34
    }

    public class Application
    {
        public const int NewId = 18, SaveId = 3, SaveAsId = 748, OpenId = 23, CloseId = 106;

        DocumentWindow m_activeWindow;

        public Application()
        {
            Presentations = new Presentations(this);
            CommandBar menuBar = CommandBars.Add("Menu Bar");
            menuBar.Controls.Add(new CommandBarButton(NewId, () => Presentations.Add()));
            menuBar.Controls.Add(new CommandBarButton(SaveId, FileSave));
            menuBar.Controls.Add(new CommandBarButton(SaveAsId, FileSaveAs));
            menuBar.Controls.Add(new CommandBarButton(OpenId, FileOpen));
            menuBar.Controls.Add(new CommandBarButton(CloseId, FileClose));
        }

        public string Version { get; set; } = "16.0";
        public string Name { get; set; } = "PowerPoint";
        public string Build { get; set; } = "0";
        public string Path { get; set; } = AppDomain.CurrentDomain.BaseDirectory;
        public string OperatingSystem { get; set; } = Environment.OSVersion.VersionString;
        public COMAddIns COMAddIns { get; } = new COMAddIns();
        public CommandBars CommandBars { get; } = new CommandBars();
        public Presentations Presentations { get; }
        public MsoTriState Visible { get; set; } = MsoTriState.msoTrue;
        public PpAlertLevel DisplayAlerts { get; set; } = PpAlertLevel.ppAlertsAll;

        /// <summary>The user's choices in PowerPoint's own Open and Save As dialogs; empty means Cancel.</summary>
        public readonly Queue<string> DialogAnswers = new Queue<string>();

        public DocumentWindow ActiveWindow { get { return m_activeWindow; } }
        public Presentation ActivePresentation { get { return m_activeWindow?.Presentation; } }

        public event EApplication_PresentationBeforeSaveEventHandler PresentationBeforeSave;
        public event EApplication_PresentationCloseEventHandler PresentationClose;
        public event EApplication_PresentationSaveEventHandler PresentationSave;
        public event EApplication_WindowActivateEventHandler WindowActivate;

        /// <summary>The Save As dialog's filters, in the order the add-in's format table expects
        /// (positions 17 to 24 are the ones it leaves out).</summary>
        public FileDialog get_FileDialog(MsoFileDialogType Type)
        {
            var dialog = new FileDialog();
            string[] filters =
            {
                "Presentation|*.pptx", "Macro-Enabled Presentation|*.pptm", "Presentation 97-2003|*.ppt", "PDF|*.pdf",
                "XPS Document|*.xps", "Design Template|*.potx", "Macro-Enabled Design Template|*.potm",
                "Design Template 97-2003|*.pot", "Office Theme|*.thmx", "Show|*.ppsx", "Macro-Enabled Show|*.ppsm",
                "Show 97-2003|*.pps", "Add-in|*.ppam", "Add-in 97-2003|*.ppa", "XML Presentation|*.xml",
                "Windows Media Video|*.wmv", "MPEG-4 Video|*.mp4", "GIF Image|*.gif", "JPEG Image|*.jpg",
                "PNG Image|*.png", "TIFF Image|*.tif", "Bitmap Image|*.bmp", "Windows Metafile|*.wmf",
                "Enhanced Windows Metafile|*.emf", "Outline/RTF|*.rtf", "Picture Presentation|*.pptx",
                "Strict Open XML Presentation|*.pptx", "OpenDocument Presentation|*.odp"
            };
            foreach (string filter in filters)
            {
                string[] parts = filter.Split('|');
                dialog.Filters.List.Add(new FileDialogFilter(parts[0], parts[1]));
            }
            return dialog;
        }

        // Built-in commands.

        public void FileOpen()
        {
            if (DialogAnswers.Count > 0)
                Presentations.Open(DialogAnswers.Dequeue(), MsoTriState.msoFalse, MsoTriState.msoFalse, MsoTriState.msoTrue);
        }

        /// <summary>Before-save first; a presentation without a path or read-only goes through the Save As dialog.</summary>
        public void FileSave()
        {
            Presentation pres = ActivePresentation;
            if (pres == null || RaiseBeforeSave(pres))
                return;
            if (pres.Path == "" || pres.ReadOnly == MsoTriState.msoTrue)
                SaveToDialogAnswer(pres);
            else
                pres.Write(pres.FullName, true);
        }

        public void FileSaveAs()
        {
            Presentation pres = ActivePresentation;
            if (pres != null && !RaiseBeforeSave(pres))
                SaveToDialogAnswer(pres);
        }

        /// <summary>Close first, then the message box "save changes?" for an unsaved presentation: Cancel, or a
        /// save that is cancelled, keeps the presentation open.</summary>
        public void FileClose()
        {
            Presentation pres = ActivePresentation;
            if (pres == null)
                return;
            RaisePresentationClose(pres);
            Forms.DialogResult answer = pres.Saved == MsoTriState.msoFalse
                ? Forms.MessageBox.Show("Do you want to save the changes to " + pres.Name + "?", Name, Forms.MessageBoxButtons.YesNoCancel)
                : Forms.DialogResult.No;
            if (answer == Forms.DialogResult.Cancel)
                return;
            if (answer == Forms.DialogResult.Yes)
            {
                if (RaiseBeforeSave(pres))
                    return;
                if (pres.Path == "" || pres.ReadOnly == MsoTriState.msoTrue)
                {
                    if (!SaveToDialogAnswer(pres))
                        return;
                }
                else
                    pres.Write(pres.FullName, true);
            }
            Presentations.Remove(pres);
        }

        bool SaveToDialogAnswer(Presentation pres)
        {
            if (DialogAnswers.Count == 0)
                return false;
            pres.Write(DialogAnswers.Dequeue(), true);
            return true;
        }

        // Raising the events.

        internal bool RaiseBeforeSave(Presentation pres)
        {
            bool cancel = false;
            PresentationBeforeSave?.Invoke(pres, ref cancel);
            return cancel;
        }

        internal void RaisePresentationClose(Presentation pres) { PresentationClose?.Invoke(pres); }

        internal void RaisePresentationSave(Presentation pres) { PresentationSave?.Invoke(pres); }

        internal void Activate(DocumentWindow window)
        {
            if (window == m_activeWindow)
                return;
            m_activeWindow = window;
            if (window != null)
                WindowActivate?.Invoke(window.Presentation, window);
        }

        /// <summary>After a close the last open presentation with a window becomes active.</summary>
        internal void Closed(Presentation pres)
        {
            if (m_activeWindow == null || m_activeWindow.Presentation != pres)
                return;
            m_activeWindow = null;
            for (int i = Presentations.Count; i >= 1; i--)
                if (Presentations[i].Windows.Count > 0)
                {
                    Activate(Presentations[i].Windows[1]);
                    break;
                }
        }

        internal static COMException Failure(string message, Exception inner = null)
        {
            return new COMException(message + (inner != null ? " " + inner.Message : ""), unchecked((int)0x80004005));
        }
    }

    /// <summary>The open presentations, 1-based. Enumeration walks a copy, so a close on another thread does not break it.</summary>
    public class Presentations : IEnumerable
    {
        readonly Application m_application;
        readonly List<Presentation> m_list = new List<Presentation>();
        int m_untitled;

        internal Presentations(Application application) { m_application = application; }

        public int Count { get { lock (m_list) return m_list.Count; } }

        public Presentation this[int Index] { get { lock (m_list) return m_list[Index - 1]; } }

        public IEnumerator GetEnumerator() { lock (m_list) return m_list.ToArray().GetEnumerator(); }

        /// <summary>Reads an existing file; an already open path gives back the same presentation.</summary>
        public Presentation Open(string FileName, MsoTriState ReadOnly, MsoTriState Untitled, MsoTriState WithWindow)
        {
            string fullName;
            byte[] content;
            try
            {
                fullName = System.IO.Path.GetFullPath(FileName);
                if (Untitled != MsoTriState.msoTrue)
                    foreach (Presentation open in this)
                        if (string.Equals(open.FullName, fullName, StringComparison.OrdinalIgnoreCase))
                            return open;
                content = File.ReadAllBytes(fullName);
            }
            catch (Exception e)
            {
                throw Application.Failure("PowerPoint could not open " + FileName + ".", e);
            }
            bool readOnly = ReadOnly == MsoTriState.msoTrue || (File.GetAttributes(fullName) & FileAttributes.ReadOnly) != 0;
            var pres = Untitled == MsoTriState.msoTrue
                ? new Presentation(m_application, System.IO.Path.GetFileNameWithoutExtension(fullName), "", false, content)
                : new Presentation(m_application, System.IO.Path.GetFileName(fullName), fullName, readOnly, content);
            return Add(pres, WithWindow);
        }

        /// <summary>A new untitled presentation ("Presentation1", ...), as PowerPoint's New does.</summary>
        public Presentation Add(MsoTriState WithWindow = MsoTriState.msoTrue)
        {
            string name = "Presentation" + (++m_untitled);
            return Add(new Presentation(m_application, name, "", false, Encoding.UTF8.GetBytes(name + "\n")), WithWindow);
        }

        Presentation Add(Presentation pres, MsoTriState withWindow)
        {
            lock (m_list) m_list.Add(pres);
            if (withWindow != MsoTriState.msoFalse)
                pres.Windows.Add(new DocumentWindow(pres)).Activate();
            return pres;
        }

        internal void Remove(Presentation pres)
        {
            lock (m_list) m_list.Remove(pres);
            m_application.Closed(pres);
        }
    }

    public class Presentation
    {
        readonly Application m_application;
        string m_fullName;
        readonly Slide m_slide = new Slide();

        internal Presentation(Application application, string name, string fullName, bool readOnly, byte[] content)
        {
            m_application = application;
            Name = name;
            m_fullName = fullName;
            ReadOnly = readOnly ? MsoTriState.msoTrue : MsoTriState.msoFalse;
            Content = content;
            Windows = new DocumentWindows();
        }

        /// <summary>The full path, or the name while the presentation has none.</summary>
        public string FullName { get { return m_fullName == "" ? Name : m_fullName; } }
        public string Name { get; private set; }
        /// <summary>The folder, "" (never null) while the presentation has no file.</summary>
        public string Path { get { return m_fullName == "" ? "" : System.IO.Path.GetDirectoryName(m_fullName); } }
        public bool Final { get; set; }
        public MsoTriState Saved { get; set; } = MsoTriState.msoTrue;
        public MsoTriState ReadOnly { get; private set; }
        public DocumentWindows Windows { get; }
        public PageSetup PageSetup { get; } = new PageSetup();
        /// <summary>The bytes read from the file and written back on save.</summary>
        public byte[] Content { get; set; }
        /// <summary>The content as text; typing into it leaves the presentation unsaved.</summary>
        public string Text
        {
            get { return Encoding.UTF8.GetString(Content ?? new byte[0]); }
            set { Content = Encoding.UTF8.GetBytes(value); Saved = MsoTriState.msoFalse; }
        }

        internal Application Owner { get { return m_application; } }
        internal Slide CurrentSlide { get { return m_slide; } }

        /// <summary>Raises the before-save event (a cancel stops it), writes the file and raises the save event.
        /// An export format (PDF, XPS, theme, add-in, RTF, video, picture presentation) writes a copy and
        /// leaves the presentation on its own path.</summary>
        public void SaveAs(string FileName, PpSaveAsFileType FileFormat, MsoTriState EmbedTrueTypeFonts)
        {
            if (m_application.RaiseBeforeSave(this))
                return;
            Write(FileName, !IsExport(FileFormat));
        }

        /// <summary>Raises the close event and removes the presentation, without asking to save.</summary>
        public void Close()
        {
            m_application.RaisePresentationClose(this);
            m_application.Presentations.Remove(this);
        }

        internal void Write(string fileName, bool takeName)
        {
            string fullName;
            try
            {
                fullName = System.IO.Path.GetFullPath(fileName);
                File.WriteAllBytes(fullName, Content ?? new byte[0]);
            }
            catch (Exception e)
            {
                throw Application.Failure("PowerPoint could not save " + fileName + ".", e);
            }
            if (takeName)
            {
                m_fullName = fullName;
                Name = System.IO.Path.GetFileName(fullName);
                ReadOnly = MsoTriState.msoFalse;
                Saved = MsoTriState.msoTrue;
            }
            m_application.RaisePresentationSave(this);
        }

        static bool IsExport(PpSaveAsFileType format)
        {
            switch ((int)format)
            {
                case (int)PpSaveAsFileType.ppSaveAsPDF:
                case (int)PpSaveAsFileType.ppSaveAsXPS:
                case (int)PpSaveAsFileType.ppSaveAsOpenXMLTheme:
                case (int)PpSaveAsFileType.ppSaveAsOpenXMLAddin:
                case (int)PpSaveAsFileType.ppSaveAsAddIn:
                case (int)PpSaveAsFileType.ppSaveAsRTF:
                case 36: // picture presentation (the add-in's own number)
                case 37: // video (the add-in's own number)
                    return true;
                default:
                    return false;
            }
        }
    }

    /// <summary>A presentation's windows, 1-based.</summary>
    public class DocumentWindows : IEnumerable
    {
        readonly List<DocumentWindow> m_list = new List<DocumentWindow>();

        public int Count { get { return m_list.Count; } }
        public DocumentWindow this[int Index] { get { return m_list[Index - 1]; } }
        public IEnumerator GetEnumerator() { return m_list.GetEnumerator(); }

        internal DocumentWindow Add(DocumentWindow window) { m_list.Add(window); return window; }
    }

    public class DocumentWindow
    {
        Forms.Form m_form;

        internal DocumentWindow(Presentation presentation)
        {
            Presentation = presentation;
            View = new View(presentation.CurrentSlide);
        }

        public Presentation Presentation { get; }
        public View View { get; }
        /// <summary>The handle of a hidden form made at the first call.</summary>
        public int HWND
        {
            get
            {
                lock (this)
                    return (int)(m_form ?? (m_form = new Forms.Form())).Handle;
            }
        }

        /// <summary>Makes this the active window and raises WindowActivate when it was not.</summary>
        public void Activate() { Presentation.Owner.Activate(this); }
    }

    public class View
    {
        internal View(Slide slide) { Slide = slide; }
        public object Slide { get; }
    }

    public class Slide
    {
        public Shapes Shapes { get; } = new Shapes();
    }

    public class Shapes : IEnumerable
    {
        readonly List<Shape> m_list = new List<Shape>();

        public int Count { get { return m_list.Count; } }
        public Shape this[int Index] { get { return m_list[Index - 1]; } }
        public IEnumerator GetEnumerator() { return m_list.GetEnumerator(); }

        public Shape AddPicture(string FileName, MsoTriState LinkToFile, MsoTriState SaveWithDocument,
            float Left, float Top, float Width, float Height)
        {
            return Add(FileName, Left, Top, Width, Height);
        }

        public Shape AddOLEObject(float Left, float Top, float Width, float Height, string ClassName, string FileName,
            MsoTriState DisplayAsIcon, string IconFileName, int IconIndex, string IconLabel, MsoTriState Link)
        {
            return Add(FileName, Left, Top, Width, Height);
        }

        /// <summary>The file name is read up to its first NUL, as PowerPoint does.</summary>
        Shape Add(string fileName, float left, float top, float width, float height)
        {
            fileName = fileName.Split('\0')[0];
            if (!File.Exists(fileName))
                throw Application.Failure("The file " + fileName + " could not be inserted.");
            var shape = new Shape(fileName, left, top, width, height);
            m_list.Add(shape);
            return shape;
        }
    }

    /// <summary>An inserted file. A size of 0 means the file's own size, taken here as 100 x 100 points.</summary>
    public class Shape
    {
        const float OwnSize = 100;
        readonly float m_originalWidth, m_originalHeight;

        internal Shape(string fileName, float left, float top, float width, float height)
        {
            FileName = fileName;
            Left = left;
            Top = top;
            Width = m_originalWidth = width > 0 ? width : OwnSize;
            Height = m_originalHeight = height > 0 ? height : OwnSize;
        }

        public string FileName { get; }
        public float Left { get; set; }
        public float Top { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }

        public void ScaleHeight(float Factor, MsoTriState RelativeToOriginalSize, MsoScaleFrom fScale)
        {
            float height = (RelativeToOriginalSize == MsoTriState.msoTrue ? m_originalHeight : Height) * Factor;
            if (fScale == MsoScaleFrom.msoScaleFromMiddle)
                Top -= (height - Height) / 2;
            Height = height;
        }

        public void ScaleWidth(float Factor, MsoTriState RelativeToOriginalSize, MsoScaleFrom fScale)
        {
            float width = (RelativeToOriginalSize == MsoTriState.msoTrue ? m_originalWidth : Width) * Factor;
            if (fScale == MsoScaleFrom.msoScaleFromMiddle)
                Left -= (width - Width) / 2;
            Width = width;
        }
    }

    public class PageSetup
    {
        public float SlideWidth { get; set; } = 960;
        public float SlideHeight { get; set; } = 540;
    }
}
