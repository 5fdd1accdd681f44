// Stand-in for Project (MS Project) (Microsoft.Office.Interop.MSProject): a plain stand-in of the host
// program with only the members the add-in calls, written from those calls. Not the real interop assembly.
// Projects are real files: opening reads the path, saving writes it. There is deliberately no `Exception`
// type and no `WindowActivate` method here (the add-in's own code would no longer compile with them).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.MSProject
{
    public enum PjSaveType { pjDoNotSave = 0, pjSave = 1, pjPromptSave = 2 }

    public enum PjPoolOpen { pjPromptPool = 0 }

    public enum PjDocExportType { pjPDF = 0, pjXPS = 1 }

    /// <summary>The values the add-in casts from its own format list.</summary>
    public enum PjFileFormat
    {
        pjMPP = 0, pjTXT = 3, pjCSV = 4, pjXLS = 5, pjMPT = 11,
        pjXLSX = 20, pjXLSB = 21, pjMPP9 = 22, pjMPP12 = 23
    }

    public delegate void _EProjectApp2_ProjectBeforeSaveEventHandler(Project pj, bool SaveAsUi, ref bool Cancel);
    public delegate void _EProjectApp2_ProjectBeforeCloseEventHandler(Project pj, ref bool Cancel);
    public delegate void _EProjectApp2_WindowActivateEventHandler(Window activatedWindow);
    public delegate void _EProjectApp2_ApplicationBeforeCloseEventHandler(EventInfo Info);

    public class EventInfo
    {
        public bool Cancel { get; set; }
    }

    public class Application
    {
        public const int NewId = 18, OpenId = 23, SaveId = 3, SaveAsId = 748, CloseId = 106;

        Project m_active;
        int m_newCount;

        public Application()
        {
            Projects = new Projects(this);
            CommandBar bar = CommandBars.Add("Menu Bar");
            bar.Controls.Add(new CommandBarButton(NewId, () => NewProject()));
            bar.Controls.Add(new CommandBarButton(OpenId, () => FileOpen()));
            bar.Controls.Add(new CommandBarButton(SaveId, () => FileSave()));
            bar.Controls.Add(new CommandBarButton(SaveAsId, () => FileSaveAs()));
            bar.Controls.Add(new CommandBarButton(CloseId, () => FileCloseEx()));
        }

        public event _EProjectApp2_ProjectBeforeSaveEventHandler ProjectBeforeSave;
        public event _EProjectApp2_ProjectBeforeCloseEventHandler ProjectBeforeClose;
        public event _EProjectApp2_WindowActivateEventHandler WindowActivate;
        public event _EProjectApp2_ApplicationBeforeCloseEventHandler ApplicationBeforeClose;

        public string Version { get; set; } = "16.0";
        public string Name { get { return "Microsoft Project"; } }
        public string Build { get { return Version + ".0"; } }
        public string Path { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        public string OperatingSystem { get { return Environment.OSVersion.ToString(); } }
        public COMAddIns COMAddIns { get; } = new COMAddIns();
        public CommandBars CommandBars { get; } = new CommandBars();
        public bool Visible { get; set; } = true;
        public bool DisplayAlerts { get; set; } = true;

        public Projects Projects { get; }
        public Project ActiveProject { get { return m_active; } }
        public Window ActiveWindow { get { return m_active?.Windows[1]; } }
        public string Caption { get { return m_active == null ? Name : m_active.Name + " - " + Name; } }

        /// <summary>What the application's own file dialogs (Open, Save As) answer, in order; empty = Cancel.</summary>
        public readonly Queue<string> DialogAnswers = new Queue<string>();

        /// <summary>The answer to "save changes?" on close: true = Yes, false = No, null = Cancel.</summary>
        public bool? SaveChangesAnswer { get; set; } = false;

        /// <summary>Opens an existing file (or activates it if it is open already); false if there is no such file.</summary>
        public bool FileOpenEx(object Name = null, object ReadOnly = null, object Merge = null, object TaskInformation = null,
            object Table = null, object Sheet = null, object NoAuto = null, object UserID = null, object DatabasePassWord = null,
            object FormatID = null, object Map = null, PjPoolOpen openPool = PjPoolOpen.pjPromptPool, object Password = null,
            object WriteResPassword = null, object IgnoreReadOnlyRecommended = null, object XMLName = null,
            object DoNotLoadFromEnterprise = null)
        {
            string path = Name as string;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return false;
            path = System.IO.Path.GetFullPath(path);
            Project pj = Projects.Find(path);
            if (pj == null)
            {
                bool readOnly = ReadOnly is bool b && b || (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0;
                pj = new Project(this, path, readOnly, File.ReadAllText(path));
                Projects.Insert(pj);
            }
            Activate(pj);
            return true;
        }

        /// <summary>Closes the active project: BeforeClose, then "save changes?" if it has changes (Yes runs the
        /// built-in Save; the close goes on only if the project is saved afterwards), then removal.</summary>
        public bool FileCloseEx(PjSaveType Save = PjSaveType.pjPromptSave, object NoAuto = null, object CheckIn = null)
        {
            Project pj = m_active;
            if (pj == null)
                return false;
            bool cancel = false;
            ProjectBeforeClose?.Invoke(pj, ref cancel);
            if (cancel)
                return false;
            if (!pj.Saved && Save != PjSaveType.pjDoNotSave)
            {
                bool? answer = Save == PjSaveType.pjSave ? true : SaveChangesAnswer;
                if (answer == true)
                    FileSave();
                if (answer == null || answer == true && !pj.Saved)
                    return false;
            }
            Projects.Remove(pj);
            if (m_active == pj)
            {
                m_active = null;
                if (Projects.Count > 0)
                    Activate(Projects[Projects.Count]);
            }
            return true;
        }

        /// <summary>Writes the active project to Filename (PDF or XPS); the project stays on its own file.</summary>
        public bool DocumentExport(object Filename, PjDocExportType FileType = PjDocExportType.pjPDF, object Option1 = null,
            object Option2 = null, object Option3 = null, object Option4 = null, object Option5 = null)
        {
            if (m_active == null)
                return false;
            File.WriteAllText((string)Filename, FileType + "\n" + m_active.Text);
            return true;
        }

        /// <summary>The built-in Open (control 23): the path from the Open dialog.</summary>
        public bool FileOpen()
        {
            return DialogAnswers.Count > 0 && FileOpenEx(DialogAnswers.Dequeue(), false);
        }

        /// <summary>The built-in Save (control 3): a project without a file or read-only goes to Save As.</summary>
        public bool FileSave()
        {
            Project pj = m_active;
            if (pj == null)
                return false;
            if (pj.Path.Length == 0 || pj.ReadOnly)
                return FileSaveAs();
            if (!RaiseBeforeSave(pj, false))
                return false;
            pj.WriteTo(pj.FullName, true);
            return true;
        }

        /// <summary>The built-in Save As (control 748): BeforeSave with the Save As UI, then the dialog's path.</summary>
        public bool FileSaveAs()
        {
            Project pj = m_active;
            if (pj == null)
                return false;
            if (!RaiseBeforeSave(pj, true) || DialogAnswers.Count == 0)
                return false;
            string path = DialogAnswers.Dequeue();
            if (string.IsNullOrEmpty(path))
                return false;
            pj.WriteTo(path, true);
            return true;
        }

        /// <summary>Quitting: ApplicationBeforeClose, then every project is closed in turn.</summary>
        public bool Quit(PjSaveType Save = PjSaveType.pjPromptSave)
        {
            var info = new EventInfo();
            ApplicationBeforeClose?.Invoke(info);
            if (info.Cancel)
                return false;
            while (m_active != null)
                if (!FileCloseEx(Save))
                    return false;
            return true;
        }

        internal void Activate(Project pj)
        {
            m_active = pj;
            WindowActivate?.Invoke(pj.Windows[1]);
        }

        internal Project NewProject()
        {
            var pj = new Project(this, "Project" + ++m_newCount);
            Projects.Insert(pj);
            Activate(pj);
            return pj;
        }

        internal bool RaiseBeforeSave(Project pj, bool saveAsUi)
        {
            bool cancel = false;
            ProjectBeforeSave?.Invoke(pj, saveAsUi, ref cancel);
            return !cancel;
        }
    }

    /// <summary>The open projects, 1-based; enumeration runs over a copy, so closing while enumerating is allowed.</summary>
    public class Projects : IEnumerable<Project>
    {
        readonly Application m_app;
        readonly List<Project> m_list = new List<Project>();

        internal Projects(Application app) { m_app = app; }

        public int Count { get { lock (m_list) return m_list.Count; } }

        public Project this[object Index]
        {
            get
            {
                lock (m_list)
                    return Index is int i ? m_list[i - 1] : m_list.Find(p => p.Name == (string)Index);
            }
        }

        public Project Add(object DisplayProjectInfo = null, object Template = null, object FileNewDialog = null)
        {
            return m_app.NewProject();
        }

        internal Project Find(string fullName)
        {
            lock (m_list)
                return m_list.Find(p => string.Equals(p.FullName, fullName, StringComparison.OrdinalIgnoreCase));
        }

        internal void Insert(Project pj) { lock (m_list) m_list.Add(pj); }
        internal void Remove(Project pj) { lock (m_list) m_list.Remove(pj); }

        public IEnumerator<Project> GetEnumerator() { lock (m_list) return new List<Project>(m_list).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class Project
    {
        readonly Application m_app;
        string m_content = "";

        /// <summary>A new project with no file.</summary>
        internal Project(Application app, string name)
        {
            m_app = app;
            Name = FullName = name;
            Path = "";
            Saved = true;
            Windows = new Windows(new Window(this));
        }

        internal Project(Application app, string fullName, bool readOnly, string text) : this(app, System.IO.Path.GetFileName(fullName))
        {
            SetFile(fullName);
            ReadOnly = readOnly;
            m_content = text;
        }

        public Application Application { get { return m_app; } }
        public string FullName { get; private set; }
        public string Name { get; private set; }
        public string Path { get; private set; }
        public bool ReadOnly { get; private set; }
        public bool Saved { get; set; }
        public Windows Windows { get; }

        /// <summary>The project's data as written to its file; changing it marks the project unsaved.</summary>
        public string Text
        {
            get { return m_content; }
            set { m_content = value ?? ""; Saved = false; }
        }

        public void Activate() { m_app.Activate(this); }

        /// <summary>Raises BeforeSave (no UI), then writes the file. Project files (MPP, MPT, MPP9, MPP12 without a
        /// FormatID) move the project to the new file; other formats write a copy and the project stays on its file.</summary>
        public void SaveAs(object Name, PjFileFormat Format = PjFileFormat.pjMPP, object Backup = null, object ReadOnly = null,
            object TaskInformation = null, object Filtered = null, object Table = null, object UserID = null,
            object DatabasePassWord = null, object FormatID = null, object Map = null, object ClearBaseline = null,
            object ClearActuals = null, object ClearResourceRates = null, object ClearFixedCosts = null)
        {
            if (!m_app.RaiseBeforeSave(this, false))
                return;
            bool native = FormatID is null || FormatID == Type.Missing;
            native &= Format == PjFileFormat.pjMPP || Format == PjFileFormat.pjMPT || Format == PjFileFormat.pjMPP9 || Format == PjFileFormat.pjMPP12;
            WriteTo((string)Name, native);
        }

        internal void WriteTo(string path, bool becomeFile)
        {
            path = System.IO.Path.GetFullPath(path);
            File.WriteAllText(path, m_content);
            if (!becomeFile)
                return;
            SetFile(path);
            ReadOnly = false;
            Saved = true;
        }

        void SetFile(string fullName)
        {
            FullName = fullName;
            Name = System.IO.Path.GetFileName(fullName);
            Path = System.IO.Path.GetDirectoryName(fullName);
        }
    }

    /// <summary>A project's windows, 1-based (one window per project here).</summary>
    public class Windows : IEnumerable<Window>
    {
        readonly List<Window> m_list = new List<Window>();

        internal Windows(Window window) { m_list.Add(window); }

        public int Count { get { return m_list.Count; } }
        public Window this[object Index] { get { return m_list[(int)Index - 1]; } }

        public IEnumerator<Window> GetEnumerator() { return m_list.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class Window
    {
        internal Window(Project project) { Project = project; }

        public Project Project { get; }
        public bool Visible { get; set; } = true;

        public void Activate() { Project.Activate(); }

        /// <summary>Closes the window's project as the application's Close does ("save changes?" if it has changes).</summary>
        public void Close()
        {
            Project.Activate();
            Project.Application.FileCloseEx();
        }
    }
}
