// Stand-in for Excel (Microsoft.Office.Interop.Excel): a plain stand-in of the host program with only the members
// the add-in calls, written from those calls. Not the real interop assembly.
// Workbooks are real files: Open reads the path, Save/SaveAs write it (a workbook's Text is its file's content).
// Events are plain C# events, raised (while EnableEvents is true) at the moments the program would: before a save,
// before a close, on activation. New, Open, Save, Save As and Close (command ids 18, 23, 3, 748, 106) are the
// Run...Command methods; the "Worksheet Menu Bar" in CommandBars holds buttons with those ids that run them.
// DialogAnswers holds the user's answers to the program's own Open / Save As dialog (Cancel when empty). File names
// are read up to the first NUL. Each window is a hidden WinForms form, so that message boxes can have it as owner;
// the activation dialog is a top-level window of class NUIDialog made through the Windows stand-in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Office.Core;
using IOPath = System.IO.Path;

namespace Microsoft.Office.Interop.Excel
{
    public delegate void AppEvents_WorkbookBeforeSaveEventHandler(Workbook Wb, bool SaveAsUI, ref bool Cancel);
    public delegate void AppEvents_WorkbookBeforeCloseEventHandler(Workbook Wb, ref bool Cancel);
    public delegate void AppEvents_WindowActivateEventHandler(Workbook Wb, Window Wn);
    public delegate void AppEvents_WorkbookActivateEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookDeactivateEventHandler(Workbook Wb);

    /// <summary>Only the formats the add-in names. Its own enum adds 57 (PDF), 58 (XPS), 61 (strict), 62 (CSV UTF-8).</summary>
    public enum XlFileFormat
    {
        xlCurrentPlatformText = -4158, xlSYLK = 2, xlCSV = 6, xlDIF = 9, xlTemplate = 17, xlAddIn = 18, xlTextMac = 19,
        xlTextMSDOS = 21, xlCSVMac = 22, xlCSVMSDOS = 24, xlTextPrinter = 36, xlExcel5 = 39, xlUnicodeText = 42,
        xlWebArchive = 45, xlXMLSpreadsheet = 46, xlExcel12 = 50, xlOpenXMLWorkbook = 51,
        xlOpenXMLWorkbookMacroEnabled = 52, xlOpenXMLTemplateMacroEnabled = 53, xlOpenXMLTemplate = 54,
        xlOpenXMLAddIn = 55, xlExcel8 = 56, xlOpenDocumentSpreadsheet = 60
    }

    public enum XlSaveAsAccessMode { xlNoChange = 1 }

    public class Application
    {
        // The save-as filter list: positions 6 and 8 are the two the add-in leaves out; the rest are in the
        // order of its save-format table. Format 0 = not a save format the add-in uses.
        internal static readonly (string Description, string Extensions, int Format)[] SaveFilters =
        {
            ("Workbook", "*.xlsx", 51), ("Macro-Enabled Workbook", "*.xlsm", 52), ("Binary Workbook", "*.xlsb", 50),
            ("97-2003 Workbook", "*.xls", 56), ("CSV UTF-8 (Comma delimited)", "*.csv", 62), ("XML Data", "*.xml", 0),
            ("Single File Web Page", "*.mht,*.mhtml", 45), ("Web Page", "*.htm,*.html", 0), ("Template", "*.xltx", 54),
            ("Macro-Enabled Template", "*.xltm", 53), ("97-2003 Template", "*.xlt", 17),
            ("Text (Tab delimited)", "*.txt", -4158), ("Unicode Text", "*.txt", 42),
            ("XML Spreadsheet 2003", "*.xml", 46), ("5.0/95 Workbook", "*.xls", 39), ("CSV (Comma delimited)", "*.csv", 6),
            ("Formatted Text (Space delimited)", "*.prn", 36), ("Text (Macintosh)", "*.txt", 19),
            ("Text (MS-DOS)", "*.txt", 21), ("CSV (Macintosh)", "*.csv", 22), ("CSV (MS-DOS)", "*.csv", 24),
            ("DIF (Data Interchange Format)", "*.dif", 9), ("SYLK (Symbolic Link)", "*.slk", 2), ("Add-in", "*.xlam", 55),
            ("97-2003 Add-in", "*.xla", 18), ("PDF", "*.pdf", 57), ("XPS Document", "*.xps", 58),
            ("Strict Open XML Spreadsheet", "*.xlsx", 61), ("OpenDocument Spreadsheet", "*.ods", 60)
        };

        Workbook m_active;
        internal int m_newCount;
        IntPtr m_activationDialog;

        [DllImport("user32", CharSet = CharSet.Unicode)]
        static extern IntPtr CreateWindowEx(uint exStyle, string className, string windowName, uint style, int x, int y,
            int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);
        [DllImport("user32")]
        static extern bool DestroyWindow(IntPtr hWnd);

        public Application()
        {
            Workbooks = new Workbooks(this);
            CommandBar bar = CommandBars.Add("Worksheet Menu Bar");
            bar.Controls.Add(new CommandBarButton(18, RunNewCommand));
            bar.Controls.Add(new CommandBarButton(23, RunOpenCommand));
            bar.Controls.Add(new CommandBarButton(3, RunSaveCommand));
            bar.Controls.Add(new CommandBarButton(748, RunSaveAsCommand));
            bar.Controls.Add(new CommandBarButton(106, RunCloseCommand));
        }

        public string Version { get; set; } = "16.0";
        public string Name { get; set; } = "Excel";
        public int Build { get; set; }
        public string Path { get; set; } = AppDomain.CurrentDomain.BaseDirectory;
        public string OperatingSystem { get; set; } = Environment.OSVersion.ToString();
        public COMAddIns COMAddIns { get; } = new COMAddIns();
        public CommandBars CommandBars { get; } = new CommandBars();
        public Workbooks Workbooks { get; }
        public RecentFiles RecentFiles { get; } = new RecentFiles();
        public bool Visible { get; set; } = true;
        public bool DisplayAlerts { get; set; } = true;
        public bool EnableEvents { get; set; } = true;
        public bool Ready { get; set; } = true;
        public int Hwnd { get; set; }
        public XlFileFormat DefaultSaveFormat { get; set; } = XlFileFormat.xlOpenXMLWorkbook;
        /// <summary>The files the user picks in the program's own Open / Save As dialogs, in order; none = Cancel.</summary>
        public readonly Queue<string> DialogAnswers = new Queue<string>();
        /// <summary>Quit was called: the program has ended.</summary>
        public bool HasQuit { get; private set; }

        public Workbook ActiveWorkbook { get { return m_active; } }
        public object ActiveSheet { get { return m_active?.Worksheets[1]; } }
        public Range ActiveCell { get { return m_active == null ? null : new Range((Worksheet)ActiveSheet, 1, 1, 1, 1); } }
        public string Caption { get { return m_active == null ? Name : m_active.Name + " - " + Name; } }

        public event AppEvents_WorkbookBeforeSaveEventHandler WorkbookBeforeSave;
        public event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;
        public event AppEvents_WindowActivateEventHandler WindowActivate;
        public event AppEvents_WorkbookActivateEventHandler WorkbookActivate;
        public event AppEvents_WorkbookDeactivateEventHandler WorkbookDeactivate;

        public FileDialog get_FileDialog(MsoFileDialogType fileDialogType)
        {
            var dialog = new FileDialog();
            if (fileDialogType == MsoFileDialogType.msoFileDialogSaveAs)
                foreach (var f in SaveFilters)
                    dialog.Filters.List.Add(new FileDialogFilter(f.Description, f.Extensions));
            return dialog;
        }

        public void Quit()
        {
            while (Workbooks.Count > 0)
            {
                int count = Workbooks.Count;
                Workbooks[1].Close(false);
                if (Workbooks.Count == count)
                    break;
            }
            HasQuit = true;
        }

        /// <summary>The program's activation dialog opens (true) or closes: a top-level window of class NUIDialog.</summary>
        public void ShowActivationDialog(bool show)
        {
            if (show && m_activationDialog == IntPtr.Zero)
                m_activationDialog = CreateWindowEx(0, "NUIDialog", Name, 0, 0, 0, 0, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            else if (!show && m_activationDialog != IntPtr.Zero)
            {
                DestroyWindow(m_activationDialog);
                m_activationDialog = IntPtr.Zero;
            }
        }

        // The program's own commands, run when a ribbon callback leaves cancelDefault false.
        public void RunNewCommand()
        {
            Workbooks.Add();
        }

        public void RunOpenCommand()
        {
            string path = TakeDialogPath();
            if (path != null)
                Workbooks.Open(path);
        }

        public void RunSaveCommand()
        {
            if (m_active != null && m_active.ReadOnly)
                RunSaveAsCommand();
            else
                m_active?.Save();
        }

        public void RunSaveAsCommand()
        {
            Workbook wb = m_active;
            if (wb == null || RaiseBeforeSave(wb, true))
                return;
            string path = TakeDialogPath();
            if (path != null)
                wb.WriteAs(path, Application.FormatOf(path, (int)DefaultSaveFormat));
        }

        public void RunCloseCommand()
        {
            m_active?.Close();
        }

        internal string TakeDialogPath()
        {
            return DialogAnswers.Count > 0 ? DialogAnswers.Dequeue() : null;
        }

        /// <summary>A file name as the program reads it: up to the first NUL.</summary>
        internal static string FileName(object name)
        {
            string file = (string)name;
            int nul = file.IndexOf('\0');
            return nul < 0 ? file : file.Substring(0, nul);
        }

        /// <summary>The kinds of file the program reads: those it saves, except the PDF and XPS exports.</summary>
        internal static bool CanRead(string path)
        {
            string mask = "*" + IOPath.GetExtension(path).ToLowerInvariant();
            foreach (var f in SaveFilters)
                if (f.Format != 57 && f.Format != 58 && Array.IndexOf(f.Extensions.Split(','), mask) >= 0)
                    return true;
            return false;
        }

        internal static int FormatOf(string path, int fallback)
        {
            string mask = "*" + IOPath.GetExtension(path).ToLowerInvariant();
            foreach (var f in SaveFilters)
                if (f.Format != 0 && Array.IndexOf(f.Extensions.Split(','), mask) >= 0)
                    return f.Format;
            return fallback;
        }

        internal bool RaiseBeforeSave(Workbook wb, bool saveAsUI)
        {
            bool cancel = false;
            if (EnableEvents)
                WorkbookBeforeSave?.Invoke(wb, saveAsUI, ref cancel);
            return cancel;
        }

        internal bool RaiseBeforeClose(Workbook wb)
        {
            bool cancel = false;
            if (EnableEvents)
                WorkbookBeforeClose?.Invoke(wb, ref cancel);
            return cancel;
        }

        internal void Activate(Workbook wb)
        {
            if (wb == m_active)
                return;
            Workbook previous = m_active;
            m_active = wb;
            if (!EnableEvents)
                return;
            if (previous != null)
                WorkbookDeactivate?.Invoke(previous);
            if (wb != null)
            {
                WorkbookActivate?.Invoke(wb);
                WindowActivate?.Invoke(wb, wb.Windows[1]);
            }
        }

        internal void Removed(Workbook wb)
        {
            if (wb != m_active)
                return;
            Activate(null);
            if (Workbooks.Count > 0)
                Activate(Workbooks[Workbooks.Count]);
        }
    }

    /// <summary>The open workbooks, 1-based, in the order they were opened.</summary>
    public class Workbooks : IEnumerable
    {
        readonly Application m_app;
        internal readonly List<Workbook> List = new List<Workbook>();

        internal Workbooks(Application app) { m_app = app; }

        public int Count { get { return List.Count; } }
        public Workbook this[int Index] { get { return get_Item(Index); } }

        public Workbook get_Item(object Index)
        {
            Workbook wb = Index is int i ? (i >= 1 && i <= List.Count ? List[i - 1] : null)
                : List.Find(w => string.Equals(w.Name, Index as string, StringComparison.OrdinalIgnoreCase));
            return wb ?? throw new COMException("No workbook " + Index, unchecked((int)0x8002000B));
        }

        public IEnumerator GetEnumerator() { return List.ToArray().GetEnumerator(); }

        /// <summary>A new untitled workbook (Book1, Book2, ...), made active.</summary>
        public Workbook Add()
        {
            var wb = new Workbook(m_app, "Book" + ++m_app.m_newCount, "", m_app.DefaultSaveFormat, new byte[0]);
            List.Add(wb);
            m_app.Activate(wb);
            return wb;
        }

        /// <summary>
        /// Reads an existing file and makes its workbook active. The same path again gives the workbook already open;
        /// another file with the name of an open workbook gives null, and so does a kind of file the program cannot
        /// read (the user has turned down its alert). A missing file throws.
        /// </summary>
        public Workbook Open(object Filename, object UpdateLinks = null, object ReadOnly = null, object Format = null,
            object Password = null, object WriteResPassword = null, object IgnoreReadOnlyRecommended = null,
            object Origin = null, object Delimiter = null, object Editable = null, object Notify = null,
            object Converter = null, object AddToMru = null, object Local = null, object CorruptLoad = null)
        {
            string path = IOPath.GetFullPath(Application.FileName(Filename));
            Workbook wb = List.Find(w => string.Equals(w.FullName, path, StringComparison.OrdinalIgnoreCase));
            if (wb == null)
            {
                if (!File.Exists(path))
                    throw new COMException("Cannot open '" + path + "': there is no such file.", unchecked((int)0x800AC472));
                string name = IOPath.GetFileName(path);
                if (List.Exists(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase)) || !Application.CanRead(path))
                    return null;
                wb = new Workbook(m_app, name, IOPath.GetDirectoryName(path),
                    (XlFileFormat)Application.FormatOf(path, (int)XlFileFormat.xlOpenXMLWorkbook), File.ReadAllBytes(path));
                wb.ReadOnly = (ReadOnly is bool ro && ro) || (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0;
                List.Add(wb);
                if (AddToMru is bool mru && mru)
                    m_app.RecentFiles.Add(path);
            }
            m_app.Activate(wb);
            return wb;
        }

        /// <summary>The workbook the program opens, without a visible window, to embed a file of a kind it reads.</summary>
        internal void OpenForEmbedding(string path)
        {
            if (!Application.CanRead(path) || List.Exists(w => string.Equals(w.Name, IOPath.GetFileName(path), StringComparison.OrdinalIgnoreCase)))
                return;
            var wb = new Workbook(m_app, IOPath.GetFileName(path), IOPath.GetDirectoryName(path),
                (XlFileFormat)Application.FormatOf(path, (int)XlFileFormat.xlOpenXMLWorkbook), File.ReadAllBytes(path));
            wb.ReadOnly = true;
            wb.Windows[1].Visible = false;
            List.Add(wb);
        }
    }

    public class Workbook
    {
        readonly Application m_app;
        byte[] m_content;

        internal Workbook(Application app, string name, string path, XlFileFormat format, byte[] content)
        {
            m_app = app;
            Name = name;
            Path = path;
            FileFormat = format;
            m_content = content;
            Windows = new Windows(this);
            Worksheets = new Sheets(this);
            Worksheets.Add("Sheet1");
        }

        internal Application App { get { return m_app; } }
        public string Name { get; private set; }
        public string Path { get; private set; }
        public string FullName { get { return Path == "" ? Name : IOPath.Combine(Path, Name); } }
        public bool Saved { get; set; } = true;
        /// <summary>The content written to the workbook's file; a change leaves the workbook unsaved.</summary>
        public string Text
        {
            get { return Encoding.UTF8.GetString(m_content); }
            set { m_content = Encoding.UTF8.GetBytes(value); Saved = false; }
        }
        public bool ReadOnly { get; set; }
        public bool Final { get; set; }
        public bool HasPassword { get; set; }
        public string CodeName { get; set; } = "";
        public XlFileFormat FileFormat { get; private set; }
        public Windows Windows { get; }
        public Sheets Worksheets { get; }
        public Sheets Sheets { get { return Worksheets; } }

        public void Activate() { m_app.Activate(this); }

        /// <summary>
        /// The program's plain save: before-save event, then the file is written and Saved set. A workbook without a
        /// file asks the program's own save-as dialog (DialogPath) instead.
        /// </summary>
        public void Save()
        {
            if (m_app.RaiseBeforeSave(this, Path == ""))
                return;
            if (Path == "")
            {
                string path = m_app.TakeDialogPath();
                if (path != null)
                    WriteAs(path, Application.FormatOf(path, (int)m_app.DefaultSaveFormat));
                return;
            }
            if (ReadOnly)
                throw new COMException("'" + FullName + "' is read-only.");
            File.WriteAllBytes(FullName, m_content);
            Saved = true;
        }

        public void SaveAs(object Filename, object FileFormat, object Password, object WriteResPassword,
            object ReadOnlyRecommended, object CreateBackup, XlSaveAsAccessMode AccessMode = XlSaveAsAccessMode.xlNoChange,
            object ConflictResolution = null, object AddToMru = null, object TextCodepage = null,
            object TextVisualLayout = null, object Local = null)
        {
            if (m_app.RaiseBeforeSave(this, false))
                return;
            string path = (string)Filename;
            WriteAs(path, FileFormat is int format ? format : Application.FormatOf(path, (int)this.FileFormat));
        }

        /// <summary>Writes the file; add-in, PDF and XPS are exports, after which the workbook keeps its name.</summary>
        internal void WriteAs(string path, int format)
        {
            path = IOPath.GetFullPath(path);
            File.WriteAllBytes(path, m_content);
            if (format == (int)XlFileFormat.xlOpenXMLAddIn || format == 57 || format == 58)
                return;
            Name = IOPath.GetFileName(path);
            Path = IOPath.GetDirectoryName(path);
            FileFormat = (XlFileFormat)format;
            ReadOnly = false;
            Saved = true;
        }

        /// <summary>
        /// Before-close event, then (SaveChanges true) a save, then the workbook leaves Workbooks. Without SaveChanges
        /// changes are dropped (there is no one to ask); a save that does not happen keeps the workbook open.
        /// </summary>
        public void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null)
        {
            if (!m_app.Workbooks.List.Contains(this) || m_app.RaiseBeforeClose(this) || !m_app.Workbooks.List.Contains(this))
                return;
            if (SaveChanges is bool save && save && !Saved)
            {
                if (Filename is string path)
                    WriteAs(path, (int)FileFormat);
                else
                    Save();
                if (!Saved)
                    return;
            }
            m_app.Workbooks.List.Remove(this);
            m_app.Removed(this);
        }
    }

    public class Windows
    {
        readonly List<Window> m_list = new List<Window>();
        internal Windows(Workbook wb) { m_list.Add(new Window(wb)); }
        public int Count { get { return m_list.Count; } }
        public Window this[int Index] { get { return m_list[Index - 1]; } }
    }

    public class Window
    {
        readonly Workbook m_workbook;
        System.Windows.Forms.Form m_form;
        internal Window(Workbook wb) { m_workbook = wb; }
        public bool Visible { get; set; } = true;
        /// <summary>The handle of a hidden form that stands for the window.</summary>
        public int Hwnd { get { return (m_form ?? (m_form = new System.Windows.Forms.Form { ShowInTaskbar = false })).Handle.ToInt32(); } }
        public void Activate() { m_workbook.Activate(); }
    }

    /// <summary>The worksheets of a workbook: by 1-based index or by name; an unknown one throws.</summary>
    public class Sheets : IEnumerable
    {
        readonly Workbook m_workbook;
        readonly List<Worksheet> m_list = new List<Worksheet>();
        internal Sheets(Workbook wb) { m_workbook = wb; }

        public int Count { get { return m_list.Count; } }
        public object this[object Index]
        {
            get
            {
                Worksheet ws = Index is int i ? (i >= 1 && i <= m_list.Count ? m_list[i - 1] : null)
                    : m_list.Find(s => string.Equals(s.Name, Index as string, StringComparison.OrdinalIgnoreCase));
                return ws ?? throw new COMException("No sheet " + Index, unchecked((int)0x8002000B));
            }
        }
        public Worksheet Add(string name)
        {
            var ws = new Worksheet(m_workbook, name);
            m_list.Add(ws);
            return ws;
        }
        public IEnumerator GetEnumerator() { return m_list.GetEnumerator(); }
    }

    public class Worksheet
    {
        internal readonly Workbook Workbook;
        internal readonly Dictionary<(int Row, int Col), object> Cells = new Dictionary<(int, int), object>();

        internal Worksheet(Workbook wb, string name) { Workbook = wb; Name = name; Shapes = new Shapes(this); }

        public string Name { get; set; }
        public bool ProtectContents { get; set; }
        public Shapes Shapes { get; }

        /// <summary>One cell by its address, e.g. "B2".</summary>
        public Range get_Range(object Cell1)
        {
            string address = (string)Cell1;
            int digits = address.IndexOfAny("0123456789".ToCharArray());
            return (Range)new Range(this, 1, 1, 1, 1)[int.Parse(address.Substring(digits)), address.Substring(0, digits)];
        }

        /// <summary>From the first to the last filled row and column (A1 alone when the sheet is empty).</summary>
        public Range UsedRange
        {
            get
            {
                if (Cells.Count == 0)
                    return new Range(this, 1, 1, 1, 1);
                int r1 = int.MaxValue, c1 = int.MaxValue, r2 = 0, c2 = 0;
                foreach (var key in Cells.Keys)
                {
                    r1 = Math.Min(r1, key.Row); c1 = Math.Min(c1, key.Col);
                    r2 = Math.Max(r2, key.Row); c2 = Math.Max(c2, key.Col);
                }
                return new Range(this, r1, c1, r2 - r1 + 1, c2 - c1 + 1);
            }
        }
    }

    /// <summary>A block of cells; Value2 and Formula are those of its top-left cell. Count counts what Rows, Columns or Cells gave.</summary>
    public class Range
    {
        readonly Worksheet m_sheet;
        readonly int m_row, m_col, m_rows, m_cols;
        readonly char m_countBy;

        internal Range(Worksheet sheet, int row, int col, int rows, int cols, char countBy = 'c')
        {
            m_sheet = sheet; m_row = row; m_col = col; m_rows = rows; m_cols = cols; m_countBy = countBy;
        }

        public Range Rows { get { return new Range(m_sheet, m_row, m_col, m_rows, m_cols, 'r'); } }
        public Range Columns { get { return new Range(m_sheet, m_row, m_col, m_rows, m_cols, 'k'); } }
        public Range Cells { get { return new Range(m_sheet, m_row, m_col, m_rows, m_cols); } }
        public int Count { get { return m_countBy == 'r' ? m_rows : m_countBy == 'k' ? m_cols : m_rows * m_cols; } }

        /// <summary>One cell, relative to this range; the column is a number or letters ("A", "AB").</summary>
        public object this[object RowIndex, object ColumnIndex]
        {
            get
            {
                int col = 0;
                if (ColumnIndex is string letters)
                    foreach (char ch in letters.ToUpperInvariant())
                        col = col * 26 + (ch - 'A' + 1);
                else
                    col = Convert.ToInt32(ColumnIndex);
                return new Range(m_sheet, m_row + Convert.ToInt32(RowIndex) - 1, m_col + col - 1, 1, 1);
            }
        }

        public object Value2
        {
            get { return m_sheet.Cells.TryGetValue((m_row, m_col), out object value) ? value : null; }
            set
            {
                if (value == null || value as string == "")
                    m_sheet.Cells.Remove((m_row, m_col));
                else
                    m_sheet.Cells[(m_row, m_col)] = value;
                m_sheet.Workbook.Saved = false;
            }
        }

        public object Formula
        {
            get { return Value2?.ToString() ?? ""; }
            set { Value2 = value; }
        }

        // Default row height 15 points, column width 48 points.
        public object Top { get { return (m_row - 1) * 15.0; } }
        public object Left { get { return (m_col - 1) * 48.0; } }
    }

    public class Shapes
    {
        readonly Worksheet m_sheet;
        readonly List<Shape> m_list = new List<Shape>();
        internal Shapes(Worksheet sheet) { m_sheet = sheet; }

        public int Count { get { return m_list.Count; } }
        public Shape this[int Index] { get { return m_list[Index - 1]; } }

        public Shape AddPicture(string Filename, MsoTriState LinkToFile, MsoTriState SaveWithDocument,
            float Left, float Top, float Width, float Height)
        {
            Filename = Application.FileName(Filename);
            if (!File.Exists(Filename))
                throw new COMException("Cannot insert '" + Filename + "': there is no such file.");
            return Add(new Shape("Picture " + (m_list.Count + 1), Filename, Left, Top, Width, Height));
        }

        public Shape AddOLEObject(object ClassType, object Filename, object Link, object DisplayAsIcon,
            object IconFileName, object IconIndex, object IconLabel, object Left, object Top, object Width, object Height)
        {
            string file = Filename == null || Filename == Type.Missing ? null : Application.FileName(Filename);
            if (file != null && !File.Exists(file))
                throw new COMException("Cannot insert '" + file + "': there is no such file.");
            // A file of a kind the program reads is opened, unseen, to be embedded, and stays open.
            if (file != null)
                m_sheet.Workbook.App.Workbooks.OpenForEmbedding(IOPath.GetFullPath(file));
            return Add(new Shape("Object " + (m_list.Count + 1), file, ToFloat(Left), ToFloat(Top), ToFloat(Width), ToFloat(Height)));
        }

        static float ToFloat(object value) { return value is IConvertible ? Convert.ToSingle(value) : 0f; }

        Shape Add(Shape shape)
        {
            m_list.Add(shape);
            m_sheet.Workbook.Saved = false;
            return shape;
        }
    }

    /// <summary>An inserted picture or object. The stand-in does not know a picture's own size, so scaling multiplies the current size.</summary>
    public class Shape
    {
        internal Shape(string name, string sourceFile, float left, float top, float width, float height)
        {
            Name = name; SourceFile = sourceFile; Left = left; Top = top; Width = width; Height = height;
        }

        public string Name { get; }
        public string SourceFile { get; }
        public float Left { get; set; }
        public float Top { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }

        public void ScaleHeight(float Factor, MsoTriState RelativeToOriginalSize, object Scale = null) { Height *= Factor; }
        public void ScaleWidth(float Factor, MsoTriState RelativeToOriginalSize, object Scale = null) { Width *= Factor; }
    }

    public class RecentFiles
    {
        internal readonly List<RecentFile> List = new List<RecentFile>();
        public int Count { get { return List.Count; } }
        public RecentFile this[int Index] { get { return List[Index - 1]; } }

        internal void Add(string path)
        {
            List.RemoveAll(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));
            List.Insert(0, new RecentFile(this, path));
        }
    }

    public class RecentFile
    {
        readonly RecentFiles m_owner;
        internal RecentFile(RecentFiles owner, string path) { m_owner = owner; Path = path; }
        public string Path { get; }
        public void Delete() { m_owner.List.Remove(this); }
    }
}
