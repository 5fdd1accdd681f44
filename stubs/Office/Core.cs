// Stand-in for office.dll (Microsoft.Office.Core) and the Extensibility assembly: only the shared
// Office types and members that the add-in calls, written from those calls. Not the real library.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Office.Core
{
    public interface IRibbonControl
    {
        string Id { get; }
        object Context { get; }
    }

    public interface IRibbonUI
    {
        void Invalidate();
        void InvalidateControl(string ControlID);
    }

    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    /// <summary>The clicked control as the host hands it to a ribbon callback.</summary>
    public class RibbonControl : IRibbonControl
    {
        public RibbonControl(string id, object context = null) { Id = id; Context = context; }
        public string Id { get; }
        public object Context { get; }
    }

    /// <summary>The ribbon as the host hands it to OnLoad; it remembers what was invalidated.</summary>
    public class RibbonUI : IRibbonUI
    {
        public readonly List<string> Invalidated = new List<string>();
        /// <summary>
        /// Invalidate and InvalidateControl only add "*" or the control id to Invalidated; unlike
        /// Office, which then asks the add-in's get callbacks for fresh values, nothing here calls
        /// back.
        /// </summary>
        public void Invalidate() { Invalidated.Add("*"); }
        public void InvalidateControl(string ControlID) { Invalidated.Add(ControlID); }
    }

    public enum MsoControlType { msoControlButton = 1 }

    public enum MsoTriState { msoTriStateMixed = -2, msoTrue = -1, msoFalse = 0 }

    public enum MsoFileDialogType { msoFileDialogOpen = 1, msoFileDialogSaveAs = 2 }

    public enum MsoScaleFrom { msoScaleFromTopLeft = 0, msoScaleFromMiddle = 1 }

    public delegate void _CommandBarButtonEvents_ClickEventHandler(CommandBarButton Ctrl, ref bool CancelDefault);

    /// <summary>A built-in command: Execute runs the application's own action.</summary>
    public class CommandBarControl
    {
        public CommandBarControl(int id, Action action) { Id = id; Action = action; }
        public int Id { get; }
        public bool Enabled { get; set; } = true;
        public Action Action { get; set; }
        public virtual void Execute() { Action?.Invoke(); }
    }

    /// <summary>Execute raises Click first; the built-in action runs unless a handler cancels it.</summary>
    public class CommandBarButton : CommandBarControl
    {
        public CommandBarButton(int id, Action action) : base(id, action) { }
        public event _CommandBarButtonEvents_ClickEventHandler Click;
        public override void Execute()
        {
            bool cancelDefault = false;
            Click?.Invoke(this, ref cancelDefault);
            if (!cancelDefault)
                base.Execute();
        }
    }

    public class CommandBar
    {
        public CommandBar(string name) { Name = name; }
        public string Name { get; }
        public readonly List<CommandBarControl> Controls = new List<CommandBarControl>();

        public CommandBarControl FindControl(object Type, object Id, object Tag = null, object Visible = null, object Recursive = null)
        {
            // Only Id is used, and only this bar's own controls are searched: Type, Tag, Visible
            // and Recursive are ignored, whereas Office also matches on Type and Tag and searches
            // subcontrols when Recursive is true.
            return Controls.Find(c => Id is int id && c.Id == id);
        }
    }

    public class CommandBars : IEnumerable
    {
        readonly List<CommandBar> m_bars = new List<CommandBar>();
        public IEnumerator GetEnumerator() { return m_bars.GetEnumerator(); }
        public CommandBar Add(string name) { var bar = new CommandBar(name); m_bars.Add(bar); return bar; }
        /// <summary>
        /// A name that no bar has gives null here, unlike Office, which raises an error.
        /// </summary>
        public CommandBar this[object Index] { get { return m_bars.Find(b => b.Name == (string)Index); } }
    }

    public class COMAddIn
    {
        public COMAddIn(string progId) { ProgId = progId; }
        public string ProgId { get; }
        public object Object { get; set; }
    }

    public class COMAddIns : IEnumerable
    {
        public readonly List<COMAddIn> List = new List<COMAddIn>();
        public COMAddIn Item(ref object Index)
        {
            foreach (COMAddIn addIn in List)
                if (addIn.ProgId == (string)Index)
                    return addIn;
            throw new ArgumentException("No add-in " + Index);
        }
        public IEnumerator GetEnumerator() { return List.GetEnumerator(); }
    }

    public class DocumentProperty
    {
        public DocumentProperty(string name, object value) { Name = name; Value = value; }
        public string Name { get; }
        public object Value { get; set; }
    }

    /// <summary>Like Office, the indexer throws for a name that is not there.</summary>
    public class DocumentProperties : IEnumerable
    {
        readonly List<DocumentProperty> m_list = new List<DocumentProperty>();
        public DocumentProperty Add(string name, object value) { var p = new DocumentProperty(name, value); m_list.Add(p); return p; }
        public DocumentProperty this[object Index]
        {
            get { return m_list.Find(p => p.Name == (string)Index) ?? throw new ArgumentException("No property " + Index); }
        }
        public IEnumerator GetEnumerator() { return m_list.GetEnumerator(); }
    }

    public class FileDialogFilter
    {
        public FileDialogFilter(string description, string extensions) { Description = description; Extensions = extensions; }
        public string Description { get; }
        public string Extensions { get; }
    }

    public class FileDialogFilters : IEnumerable
    {
        public readonly List<FileDialogFilter> List = new List<FileDialogFilter>();
        public IEnumerator GetEnumerator() { return List.GetEnumerator(); }
    }

    public class FileDialog
    {
        public FileDialogFilters Filters { get; } = new FileDialogFilters();
    }
}

namespace Extensibility
{
    public enum ext_ConnectMode { ext_cm_AfterStartup = 0, ext_cm_Startup = 1 }

    public enum ext_DisconnectMode { ext_dm_HostShutdown = 0, ext_dm_UserClosed = 1 }

    public interface IDTExtensibility2
    {
        void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom);
        void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom);
        void OnAddInsUpdate(ref Array custom);
        void OnStartupComplete(ref Array custom);
        void OnBeginShutdown(ref Array custom);
    }
}
