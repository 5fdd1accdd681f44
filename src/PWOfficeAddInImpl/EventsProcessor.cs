/*
 * Provides the shared event handling for an Office add-in that links an Office application to a
 * document integrator keyed by ODMA ids. CreateEventsProcessor picks the concrete processor by
 * trying each application-specific subclass until one initializes. Initialize then sets up a
 * one-shot timer, the integrator object, localized resources and the two integration-off flags.
 * Ribbon and backstage callbacks read the shared recent list and those flags, ask the user to
 * re-enable integration when needed, and hand opens to the subclass's Open. Office version and
 * platform are read lazily from the registry and reported through the integrator once per
 * instance, and Dispose undoes the resolver hook, the timer and the integrator.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Interop.MSProject;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Office.Interop.Visio;
using Microsoft.Office.Interop.Word;
using Microsoft.Win32;
using pwintegrator.Interop;
using Application = System.Windows.Forms.Application;
using Exception = System.Exception;
using File = System.IO.File;
using Style = Microsoft.Office.Interop.Visio.Style;
using Task = System.Threading.Tasks.Task;
using PWOfficeAddinImpl.res;

namespace PWOfficeAddInImpl
{
  /// <summary>
  /// Base for the per-application processors. Subclasses supply opening, saving and property
  /// handling, while the ribbon, recent-list and integration-toggle logic lives here. The
  /// integrator calls back into it through IwpsWOdm_DDEServerEvents2, which Initialize registers by
  /// passing this.
  /// </summary>
  public abstract class EventsProcessor : IwpsWOdm_DDEServerEvents2, IDisposable
  {
    /// <summary>
    /// Tries Word, Excel, PowerPoint, Visio, MS Project, Outlook12 and then Outlook14, in that
    /// order. A candidate whose Initialize throws EventsProcessorInitializationException,
    /// TypeInitializationException or FileNotFoundException is dropped and the next one is tried;
    /// any other exception leaves the method. Returns null when every candidate fails. Only the
    /// Word, Excel and PowerPoint processors get m_doSendEsc, which makes OnActionHyperlink send
    /// ESC before opening a recent item.
    /// </summary>
    public static EventsProcessor CreateEventsProcessor(object officeApplication,
      OfficeConnectorBase parent, object addInObject)
    {
      using (new ScopesLogger())
      {
        //WordEventsProcessor
        try
        {
          WordEventsProcessor eventsProcessor = new WordEventsProcessor();
          eventsProcessor.Initialize(officeApplication, parent, addInObject);
          ScopesLogger.WriteTrace("Created Word event processor");
          
          eventsProcessor.m_doSendEsc = true;
          return eventsProcessor;
        }
        catch (EventsProcessorInitializationException)
        { /* continue initialization */
        }
        catch (TypeInitializationException)
        { /* continue initialization */
        }
        catch (FileNotFoundException)
        { /* continue initialization */
        }

        //ExcelEventsProcessor
        try
        {
          ExcelEventsProcessor eventsProcessor = new ExcelEventsProcessor();
          eventsProcessor.Initialize(officeApplication, parent, addInObject);
          ScopesLogger.WriteTrace("Created Excel event processor");

          eventsProcessor.m_doSendEsc = true;
          return eventsProcessor;
        }
        catch (EventsProcessorInitializationException)
        { /* continue initialization */
        }
        catch (TypeInitializationException)
        { /* continue initialization */
        }
        catch (FileNotFoundException)
        { /* continue initialization */
        }

        //PowerPointEventsProcessor
        try
        {
          PowerPointEventsProcessor eventsProcessor = new PowerPointEventsProcessor();
          eventsProcessor.Initialize(officeApplication, parent, addInObject);

          eventsProcessor.m_doSendEsc = true;
          ScopesLogger.WriteTrace("Created PowerPoint event processor");
          return eventsProcessor;
        }
        catch (EventsProcessorInitializationException)
        { /* continue initialization */
        }
        catch (TypeInitializationException)
        { /* continue initialization */
        }
        catch (FileNotFoundException)
        { /* continue initialization */
        }

        //VisioEventsProcessor
        try
        {
          VisioEventsProcessor eventsProcessor = new VisioEventsProcessor();
          eventsProcessor.Initialize(officeApplication, parent, addInObject);
          ScopesLogger.WriteTrace("Created Visio event processor");
          return eventsProcessor;
        }
        catch (EventsProcessorInitializationException)
        { /* continue initialization */
        }
        catch (TypeInitializationException)
        { /* continue initialization */
        }
        catch (FileNotFoundException)
        { /* continue initialization */
        }

        //MSProjectEventsProcessor
        try
        {
          MSProjectEventsProcessor eventsProcessor = new MSProjectEventsProcessor();
          eventsProcessor.Initialize(officeApplication, parent, addInObject);
          ScopesLogger.WriteTrace("Created MSProject event processor");
          return eventsProcessor;
        }
        catch (EventsProcessorInitializationException)
        { /* continue initialization */
        }
        catch (TypeInitializationException)
        { /* continue initialization */
        }
        catch (FileNotFoundException)
        { /* continue initialization */
        }

        //Outlook12EventsProcessor
        try
        {
          Outlook12EventsProcessor eventsProcessor = new Outlook12EventsProcessor();
          eventsProcessor.Initialize(officeApplication, parent, addInObject);

          ScopesLogger.WriteTrace("Created Outlook12 event processor");
          return eventsProcessor;
        }
        catch (EventsProcessorInitializationException)
        { /* continue initialization */
        }
        catch (TypeInitializationException)
        { /* continue initialization */
        }
        catch (FileNotFoundException)
        { /* continue initialization */
        }

        //Outlook14EventsProcessor
        try
        {
          Outlook14EventsProcessor eventsProcessor = new Outlook14EventsProcessor();
          eventsProcessor.Initialize(officeApplication, parent, addInObject);

          ScopesLogger.WriteTrace("Created Outlook14 event processor");
          return eventsProcessor;
        }
        catch (EventsProcessorInitializationException)
        { /* continue initialization */
        }
        catch (TypeInitializationException)
        { /* continue initialization */
        }
        catch (FileNotFoundException)
        { /* continue initialization */
        }

        //Something wrong happened
        return null;
      }
    }

    /// <summary>
    /// Thrown by initialization code to mean "not this application"; CreateEventsProcessor catches
    /// it and moves on to the next processor type.
    /// </summary>
    [Serializable]
    protected class EventsProcessorInitializationException : Exception
    {
      public EventsProcessorInitializationException(string message)
        : base(message)
      {
      }

      public EventsProcessorInitializationException(string message, Exception innerException)
        : base(message, innerException)
      {
      }
    }

    /// <summary>
    /// Wraps a raw window handle as an IWin32Window so it can be passed as the owner of WinForms
    /// dialogs.
    /// </summary>
    protected class AppWindow : IWin32Window
    {
      private IntPtr _handle;

      public IntPtr Handle
      {
        get { return _handle; }
      }

      public AppWindow(int hwnd)
      {
        _handle = new IntPtr(hwnd);
      }
    }

    /// <summary>
    /// Carries a file being tracked together with the top-level window that shows it. The lookup
    /// constructors keep only a window owned by this process.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1049:TypesThatOwnNativeResourcesShouldBeDisposable",
      Justification = "This struct does not actually own the handle to native window, it only references the window")]
    protected struct FileInformation
    {
      public string fileName;
      /// <summary>
      /// Stays IntPtr.Zero when no matching top-level window of this process exists, or when a
      /// constructor without a title is used.
      /// </summary>
      public readonly IntPtr hWnd;
      public bool savingToFS;
      public bool dialogShown;
      public string origFileName;
      public DateTime LastWriteTime;

      /// <summary>
      /// Walks the top-level windows with the given title, resuming each FindWindowEx search after
      /// the previous hit, until one belongs to the current process or the search returns zero. For
      /// example, with two windows of that title where the first belongs to another process, the
      /// second is kept; with no match, hWnd ends as zero.
      /// </summary>
      public FileInformation(string fileNameToCheck, string windowTitle, bool saveToFS, string origFileName)
      {
        uint processId = 0;
        hWnd = IntPtr.Zero;
        do
        {
          hWnd = NativeMethods.FindWindowEx(IntPtr.Zero, hWnd, null, windowTitle);
          NativeMethods.GetWindowThreadProcessId(hWnd, out processId);
        }
        while (processId != NativeMethods.GetCurrentProcessId() && hWnd != IntPtr.Zero);

        fileName = fileNameToCheck;
        savingToFS = saveToFS;
        dialogShown = false;
        this.origFileName = origFileName;
        LastWriteTime = DateTime.MinValue;
      }

      /// <summary>
      /// Same window search as the constructor above, with an empty original file name.
      /// </summary>
      public FileInformation(string fileNameToCheck, string windowTitle, bool saveToFS)
      {
        uint processId = 0;
        hWnd = IntPtr.Zero;
        do
        {
          hWnd = NativeMethods.FindWindowEx(IntPtr.Zero, hWnd, null, windowTitle);
          NativeMethods.GetWindowThreadProcessId(hWnd, out processId);
        }
        while (processId != NativeMethods.GetCurrentProcessId() && hWnd != IntPtr.Zero);

        fileName = fileNameToCheck;
        savingToFS = saveToFS;
        dialogShown = false;
        origFileName = "";
        LastWriteTime = DateTime.MinValue;
      }

      /// <summary>
      /// Takes the window handle as given, without any search.
      /// </summary>
      public FileInformation(string fileNameToCheck, IntPtr windowHandle)
      {
        hWnd = windowHandle;
        fileName = fileNameToCheck;
        savingToFS = false;
        dialogShown = false;
        origFileName = "";
        LastWriteTime = DateTime.MinValue;
      }

      public FileInformation(string fileNameToCheck, string origFileName)
      {
        hWnd = IntPtr.Zero;
        fileName = fileNameToCheck;
        savingToFS = false;
        dialogShown = false;
        this.origFileName = origFileName;
        LastWriteTime = DateTime.MinValue;
      }

      /// <summary>
      /// The only constructor that sets LastWriteTime; the others leave it at DateTime.MinValue.
      /// </summary>
      public FileInformation(string fileNameToCheck, DateTime lastWriteTime)
      {
        hWnd = IntPtr.Zero;
        fileName = fileNameToCheck;
        savingToFS = false;
        dialogShown = false;
        origFileName = "";
        LastWriteTime = lastWriteTime;
      }
    }

    public const int UNSPECIFIED_ERROR = unchecked((int)0x80004005);
    public const int UNSPECIFIED_ERROR_EXCEL = unchecked((int)0x800ac472);
    public const int UNSPECIFIED_ERROR_WORD = unchecked((int)0x800a1392);
    public const int WRONG_PASSW_ERROR_WORD = unchecked((int)0x800a0f30);
    public const int CANCEL_PASSW_ERROR_WORD = unchecked((int)0x800a08e6);
    public const int WRONG_PASSW_ERROR_PRESENTATION = unchecked((int)0xE0041FFB);
    private const int KEY_WOW64_32KEY = 0x200;
    private const int KEY_QUERY_VALUE = 1;

    protected static readonly uint ODMA_OPENDLG_NOOPENFROMDISK = 0x00000100;
    protected static readonly uint ODMA_OPENDLG_READONLY = 0x00000002;
    protected static readonly int S_OK = 0;
    protected static readonly string MRU_MENU_ITEM_NAME = "MRUItem_";
    protected static readonly uint MAX_FILE_PATH = 251;
    private nuint HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002);

    protected static readonly int TIMER_PERIOD = 100;
    public const string StringErrorTemplate = "0x8";
    public const string StringErrorTemplateHR = "HRESULT";

    /// <summary>
    /// One-shot timer created in Initialize; its Elapsed handler runs on a thread-pool thread, not
    /// the Office UI thread.
    /// </summary>
    protected System.Timers.Timer m_timer = null;
    protected OfficeConnectorBase m_parent = null;
    protected IPWIntegrator2 m_integrator = null;
    /// <summary>
    /// Read by Initialize, so a subclass has to assign it before calling base Initialize.
    /// </summary>
    protected string m_applicationID = "";
    /// <summary>
    /// Static, so it is shared by every processor in the AppDomain; Dispose sets it to null for all
    /// of them.
    /// </summary>
    protected static ResourceManager m_resManager = new ResourceManager();

    /// <summary>
    /// Set only by Dispose, so code running during teardown can check it.
    /// </summary>
    protected bool m_isAppShuttingDown = false;

    protected ProjectWiseMRUList m_projectWiseMRUList = null;
    private string m_Version;

    private static readonly string[] office2019Signatures = {
      "HomeBusiness2019Retail",
      "HomeStudent2019Retail",
      "Personal2019Retail",
      "Professional2019Retail",
      "ProPlus2019Volume",
      "ProPlus2019Retail",
      "Standard2019Volume"
    };

    private static readonly string[] office2021Signatures = {
      "HomeBusiness2021Retail",
      "HomeStudent2021Retail",
      "Personal2021Retail",
      "Professional2021Retail",
      "ProPlus2021Volume",
      "ProPlusSPLA2021Volume",
      "ProPlus2021Retail",
      "Standard2021Volume",
      "StandardSPLA2021Volume"
    };

    private static readonly string[] office365Signatures = {
      "O365ProPlusEEANoTeamsRetail",
      "O365ProPlusRetail",
      "O365BusinessEEANoTeamsRetail",
      "O365BusinessRetail"
    };

    /// <summary>
    /// Set to true only by CreateEventsProcessor, for Word, Excel and PowerPoint.
    /// </summary>
    protected bool m_doSendEsc = false;
    /// <summary>
    /// Starts true, so integration counts as off until Initialize reads the integrator's state.
    /// </summary>
    protected bool m_DMSOFF = true;
    /// <summary>
    /// Administrator-level switch. When it is set, Initialize forces m_DMSOFF to false, so the two
    /// flags are never both true after Initialize.
    /// </summary>
    protected bool m_generalDMSOFF = false;

    private bool m_DoNotHookCommands = false;
    private bool m_RecordOfficeVersion = true;
    /// <summary>
    /// Zero means "not read yet"; OfficeVer fills it on first use and caches it.
    /// </summary>
    private int m_RealOfficeVersion = 0;
    private int m_RealOfficePlatform = 0;

    private bool _disposed;


#region OfficeConnectorBase abstract methods
    /// <summary>
    /// Subclasses implement the application-specific open, save and properties commands and the
    /// DDE/MRU Open. Open's byDDE flag is true only when called from OnDDEOpenDocument2.
    /// </summary>
    public abstract void OnDocumentOpen(IRibbonControl control, ref bool cancelDefault);
    public abstract void OnDocumentSave(IRibbonControl control, ref bool cancelDefault);
    protected abstract void OnDocumentProperties(IRibbonControl control, ref bool cancelDefault);

    public abstract void Open(string odmaId, bool readOnly, bool byDDE = false);
    public abstract bool IsAnyPWDocumentOpened();
#endregion


#region EventsProcessor properties (consts)
    /// <summary>
    /// Default owner handle of zero; subclasses return the real application window.
    /// </summary>
    protected virtual AppWindow ParentWindow
    {
      get { return new AppWindow(0); }
    }

    public string Version
    {
      get { return m_Version; }
    }
#endregion

#region EventsProcessor general methods

#region OfficeConnectorBase virtual methods
    /// <summary>
    /// Default close, new and save-as handlers leave cancelDefault false, so Office runs its own
    /// built-in command.
    /// </summary>
    public virtual void OnDocumentClose(IRibbonControl control, ref bool cancelDefault)
    {
      using (new ScopesLogger())
      {
        cancelDefault = false;
      }
    }

    public virtual void OnNewDocument(IRibbonControl control, ref bool cancelDefault)
    {
      using (new ScopesLogger())
      {
        cancelDefault = false;
      }
    }

    public virtual void OnDocumentSaveAs(IRibbonControl control, ref bool cancelDefault)
    {
      using (new ScopesLogger())
      {
        cancelDefault = false;
      }
    }

    public virtual void OnAddInStartupComplete()
    {
    }

    /// <summary>
    /// These defaults feed PWButtonEnabled: no managed document, no insert, no attribute upgrade,
    /// not marked final, but opening is allowed.
    /// </summary>
    public virtual bool IsProjectWiseDocument()
    {
      return false;
    }
    protected virtual bool IsPossibleToInsertObject()
    {
      return false;
    }

    protected virtual bool IsPossibleToOpenFile()
    {
      return true;
    }

    protected virtual bool IsPossibleToUpgradeAttributes()
    {
      return false;
    }

    protected virtual bool IsDocumentMarkedFinal()
    {
      return false;
    }

    protected virtual void OnPWInsertDocument(IRibbonControl control, ref bool cancelDefault)
    {
    }

#endregion
#region (Various methodes)

    //==============================================
    #region Various button methode
    public virtual void PWButtonClicked(IRibbonControl control)
    {
      using (new ScopesLogger())
      {
        bool cancelDefault = false;

        switch (control.Id)
        {
          case "PWIntegrationSwitch":
            OnSwitchIntegrationButtonClicked();
            break;

          case "PWDocumentProperties":
            OnDocumentProperties(control, ref cancelDefault);
            break;
          case "InsertPictureFromPW":
          case "InsertObjectFromPW":
            OnPWInsertDocument(control, ref cancelDefault);
            break;

          case "UpgradeAttributes":
            OnUpgradeAttributes();
            break;
        }
      }
    }

    /// <summary>
    /// The integration switch is enabled unless the administrator disabled integration or a managed
    /// document is open, so it can't be turned off under an open document. The recent-files menu
    /// depends only on IsPossibleToOpenFile. Every other id is disabled whenever either off flag is
    /// set, and unknown ids are disabled.
    /// </summary>
    public virtual bool PWButtonEnabled(IRibbonControl control)
    {
      using (new ScopesLogger())
      {
        if (control.Id.Equals("PWIntegrationSwitch"))
          return (!m_generalDMSOFF && !IsAnyPWDocumentOpened());

        if (control.Id.Equals("PWMRUdynMenu"))
          return IsPossibleToOpenFile();

        if (m_DMSOFF || m_generalDMSOFF)
          return false;

        switch (control.Id)
        {
          case "PWDocumentProperties":
            return IsProjectWiseDocument();

          case "UpgradeAttributes":
            return !IsDocumentMarkedFinal() && IsPossibleToUpgradeAttributes();

          case "InsertPictureFromPW":
          case "InsertObjectFromPW":
            return !IsDocumentMarkedFinal() && IsPossibleToInsertObject();
          default:
            return false;
        }
      }
    }
    #endregion

    #region methodes for opening documents
    /// <summary>
    /// A DDE open with no read-only argument opens writable (0).
    /// </summary>
    public virtual void OnDDEOpenDocument(string odmaId)
    {
      using (new ScopesLogger())
      {
        OnDDEOpenDocument2(odmaId, 0);
      }
    }

    /// <summary>
    /// Nonzero isReadOnly requests read-only. Under the administrator switch the document is opened
    /// and immediately closed through the integrator, with errors swallowed, and nothing is shown.
    /// When integration is only locally off, No does the same; Yes re-enables integration and
    /// continues to Open with byDDE set.
    /// </summary>
    public virtual void OnDDEOpenDocument2(string odmaId, int isReadOnly)
    {
      using (new ScopesLogger().ParamTrace("odmaId", odmaId))
      {
        string documentPath;
        bool readOnly = isReadOnly != 0;
        if (m_generalDMSOFF)
        {
          MessageBox.Show(LocalizedStrings.Integration_is_disabled_by_administrator_message, LocalizedStrings.PW_MessageBox_Title, MessageBoxButtons.OK, MessageBoxIcon.Hand);
          //Clears workflow, that is already started  
          ExceptionsHandler.RunInTryCatch(() =>
          {
            m_integrator.OpenDocument(odmaId, out documentPath, ref readOnly);
            m_integrator.CloseDocument(documentPath, 1);
          }
          );
          return;
        }

        if (m_DMSOFF)
        {
          DialogResult result = MessageBox.Show(LocalizedStrings.Integration_is_disabled_currently_message, LocalizedStrings.PW_MessageBox_Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question);

          if (DialogResult.No == result)
          {
            //Clears workflow, that is already started
            ExceptionsHandler.RunInTryCatch(() =>
            {
              m_integrator.OpenDocument(odmaId, out documentPath, ref readOnly);
              m_integrator.CloseDocument(documentPath, 1);
            }
          );
          return;
        }

        EnableIntegration();
    }
    Open(odmaId, readOnly, true);
  }
    }

    /// <summary>
    /// Acts only when read-only was requested. It asks the integrator whether the document is
    /// writable, treating a non-null RunInTryCatch result as failure and leaving the flag
    /// unchanged. If the document is writable, a No answer to the prompt clears readOnly, so the
    /// document opens for editing.
    /// </summary>
    private void CheckDocumentAvalability(string odmaId, ref bool readOnly)
    {
      using (new ScopesLogger().ParamTrace("odmaId", odmaId))
      {

        if (!readOnly)
          return;

        bool isWritable = false;
        if (ExceptionsHandler.RunInTryCatch(() =>
          {
            isWritable = m_integrator.IsDocumentWriteable(odmaId);
          }
        ) != null)
        {
          return;
        }

        if (!isWritable)
          return;

        if (DialogResult.No ==
            MessageBox.Show(LocalizedStrings.Open_from_MRU_Message, LocalizedStrings.PW_MessageBox_Title,
              MessageBoxButtons.YesNo, MessageBoxIcon.Question))
          readOnly = false;
      }
    }
    /// <summary>
    /// Default ignores filePath and opens by ODMA id alone.
    /// </summary>
    protected virtual void OpenMRUItem(string odmaId, string filePath, bool readOnly)
    {
      using (new ScopesLogger())
      {
        Open(odmaId, readOnly);
      }
    }
    #endregion

    #region methodes for MRU menu
    /// <summary>
    /// Handles buttons built by MRUContentXML. The id "MRUItem_3" maps to the zero-based list index
    /// 3. The admin switch blocks the open; the local switch asks before re-enabling. The open is
    /// abandoned if the integrator can't map the ODMA id to a path. The placeholder button for an
    /// empty list is disabled, so it never reaches here.
    /// </summary>
    public void OnMRUItemClick(IRibbonControl control)
    {
      using (new ScopesLogger())
      {
        if (m_generalDMSOFF)
        {
          MessageBox.Show(LocalizedStrings.Integration_is_disabled_by_administrator_message, LocalizedStrings.PW_MessageBox_Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
          return;
        }

        if (m_DMSOFF)
        {
          DialogResult result = MessageBox.Show(LocalizedStrings.Integration_is_disabled_currently_message, LocalizedStrings.PW_MessageBox_Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
          if (DialogResult.No == result)
            return;

          EnableIntegration();
        }
        int index = Convert.ToInt32(control.Id.Replace(MRU_MENU_ITEM_NAME, ""));
        var item = m_projectWiseMRUList.GetAt(index);
        string odmaId = item.m_path;

        string filePath = "";

        if (ExceptionsHandler.RunInTryCatch(() =>
          {
            filePath = m_integrator.GetDocumentPathByODMAId(odmaId);
          }
        ) != null)
        {
          return;
        }

        // The ref argument lets a user's choice in CheckDocumentAvalability change the item's
        // stored m_readOnly flag.
        CheckDocumentAvalability(odmaId, ref item.m_readOnly);
        OpenMRUItem(odmaId, filePath, item.m_readOnly);
      }
    }
    #endregion

    /// <summary>
    /// Reads application properties by late-bound reflection, so it works on any of the Office COM
    /// objects. Only Version affects the result: it returns the text before the first dot, e.g.
    /// "16.0" gives "16", and if Version can't be read the result is an empty string. Name, Build
    /// (only when Version has fewer than three dot parts), Path and OperatingSystem are just
    /// logged, and failures there only log a warning.
    /// </summary>
    protected virtual string GetMajorVersion(object officeApplication)
    {
      using (new ScopesLogger())
      {
        string version = string.Empty;
        try
        {
          version = officeApplication.GetType().InvokeMember("Version",
                                              BindingFlags.GetProperty,
                                              null, officeApplication, null).ToString();
        }
        catch (Exception e)
        {
          ScopesLogger.WriteErrorException(e, "Cannot invoke application version");
        }
        string temp = string.Empty;
        try
        {
          temp = officeApplication.GetType().InvokeMember("Name",
            BindingFlags.GetProperty,
            null, officeApplication, null).ToString();
          ScopesLogger.WriteWarning("Application info - Name: " + temp);
          ScopesLogger.WriteWarning("Application info - Version: " + version);

          if (version.Split(new char[] { '.' }).Length < 3)
          {
            temp = officeApplication.GetType().InvokeMember("Build",
              BindingFlags.GetProperty,
              null, officeApplication, null).ToString();
            ScopesLogger.WriteWarning("Application info - Build: " + temp);
          }
          temp = officeApplication.GetType().InvokeMember("Path",
            BindingFlags.GetProperty,
            null, officeApplication, null).ToString();
          ScopesLogger.WriteWarning("Application info - Path: " + temp);
          temp = officeApplication.GetType().InvokeMember("OperatingSystem",
            BindingFlags.GetProperty,
            null, officeApplication, null).ToString();

          ScopesLogger.WriteWarning("Application info - OperatingSystem: " + temp);
        }
        catch (Exception e)
        {
          ScopesLogger.WriteWarnException(e, "Cannot fully log Office application info");
        }
        return version.Split(new char[] { '.' })[0];
      }
    }

    /// <summary>
    /// AssemblyResolve handler for satellite resources when the culture isn't "en". It handles a
    /// request whose lower-cased name starts with "&lt;executing assembly&gt;.resources" by loading
    /// "&lt;add-in folder&gt;\&lt;culture&gt;\&lt;name&gt;.resources.dll" if that file exists. For
    /// example, with culture "de" it looks for the file in the "de" subfolder next to the add-in.
    /// Returning null lets normal resolution continue.
    /// </summary>
    private static Assembly LocalizationResolver(object sender, ResolveEventArgs args)
    {
      using (new ScopesLogger())
      {
        if (!string.Equals(m_resManager.CultureCode, "en"))
        {
          string shortAssemblyName = Assembly.GetExecutingAssembly().GetName().Name.ToLower() + ".resources";
          if (args.Name.ToLower().StartsWith(shortAssemblyName))
          {
            string dir = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string localizedSatelliteAssembly = System.IO.Path.Combine(dir,
              m_resManager.CultureCode + "\\" + shortAssemblyName + ".dll");
            if (File.Exists(localizedSatelliteAssembly))
              return Assembly.LoadFrom(localizedSatelliteAssembly);
          }
        }
        return null;
      }
    }

    /// <summary>
    /// Base setup that subclasses extend. The timer is configured but not started. The integrator
    /// is created and given this as its event sink before ApplicationKey is built, e.g. id "X" and
    /// version "16" give "X.16". The culture is set before the resolver is hooked so lookups use
    /// it. The integrator is published through the COM add-in object when Office supplies one, and
    /// command hooking is switched off at the end.
    /// </summary>
    [SuppressMessage("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands",
      Justification = "This call does not suppose a threat, because we use integrator we trust running remotely")]
    protected virtual void Initialize(object officeApplication,
      OfficeConnectorBase parent, object addInObject)
    {
      using (new ScopesLogger())
      {
        m_timer = new System.Timers.Timer();
        m_timer.Elapsed += new System.Timers.ElapsedEventHandler(TimerCallback);
        // With AutoReset false the timer fires once per Start, after TIMER_PERIOD (100 ms).
        m_timer.Interval = TIMER_PERIOD;
        m_timer.AutoReset = false;

        m_parent = parent;

        m_integrator = new PWIntegratorClass();
        m_integrator.Initialize(m_applicationID, this);

        m_Version = GetMajorVersion(officeApplication);
        m_integrator.ApplicationKey = m_applicationID + "." + m_Version;

        // set the appropriate locale
        m_resManager.SetCulture(m_integrator.CurrentWinCultureCode);

        AppDomain.CurrentDomain.AssemblyResolve += LocalizationResolver;

        m_generalDMSOFF = m_integrator.GeneralDMSOFF;
        // The administrator switch wins: when it is on, m_DMSOFF stays false and only
        // m_generalDMSOFF gates actions.
        m_DMSOFF = !m_generalDMSOFF && m_integrator.DMSOFF;
        IsBackstageShown = false;

        // set up pointer in the AddInObject if it's suppoeted
        COMAddIn comAddIn = addInObject as COMAddIn;
        // Exposes the integrator through COMAddIn.Object, so other COM clients can reach it via
        // the add-in.
        if (comAddIn != null)
          comAddIn.Object = m_integrator;

        CommandHandling_SetDefault();
      }
    }

    /// <summary>
    /// Turns command hooking off; CommandHandling_Enabled then reads false until a caller sets it
    /// to true.
    /// </summary>
    public void CommandHandling_SetDefault()
    {
      using (new ScopesLogger())
      {
        m_DoNotHookCommands = true;
      }
    }

    public bool CommandHandling_Enabled
    {
      get { return !m_DoNotHookCommands; }
      set { m_DoNotHookCommands = !value; }
    }

    public virtual string CustomRibbonUI(string ribbonID)
    {
      return "";
    }

    /// <summary>
    /// Builds the dynamic recent-files menu from the resource template, appending buttons under the
    /// document's first child with the root element's namespace. A null list returns the template
    /// unchanged; an empty list adds one disabled button with id "MRUItem_". Otherwise button i
    /// gets id "MRUItem_i" and onAction OnMRUItemClick. Items 0 to 8 get accelerator labels
    /// "&amp;1" to "&amp;9"; later items are indented by three spaces instead, e.g. i = 9 gives "
    /// name".
    /// </summary>
    public virtual string MRUContentXML(IRibbonControl control)
    {
      using (new ScopesLogger())
      {
        string xml = m_resManager.GetParsedString("Microsoft_Office_MRU_Template");

        if (m_projectWiseMRUList == null)
          return xml;

        XmlDocument xmlDoc = new XmlDocument();
        xmlDoc.LoadXml(xml);

        if (m_projectWiseMRUList.Count == 0)
        {
          XmlElement firstButton = xmlDoc.CreateElement(@"button", xmlDoc.DocumentElement.NamespaceURI);

          XmlAttribute idAttr = xmlDoc.CreateAttribute(@"id");
          XmlAttribute enabledAttr = xmlDoc.CreateAttribute(@"enabled");

          idAttr.Value = MRU_MENU_ITEM_NAME;
          enabledAttr.Value = @"false";

          firstButton.Attributes.Append(idAttr);
          firstButton.Attributes.Append(enabledAttr);
          xmlDoc.FirstChild.AppendChild(firstButton);

          return xmlDoc.OuterXml;
        }

        for (int i = 0; i < m_projectWiseMRUList.Count; ++i)
        {
          XmlElement button = xmlDoc.CreateElement(@"button", xmlDoc.DocumentElement.NamespaceURI);

          XmlAttribute idAttr = xmlDoc.CreateAttribute(@"id");
          XmlAttribute labelAttr = xmlDoc.CreateAttribute(@"label");
          XmlAttribute onActionAttr = xmlDoc.CreateAttribute(@"onAction");

          idAttr.Value = MRU_MENU_ITEM_NAME + Convert.ToString(i);
          onActionAttr.Value = @"OnMRUItemClick";

          if (9 > i)
            labelAttr.Value = @"&" + Convert.ToString(i + 1) + @"  ";
          else
            labelAttr.Value = @"   ";

          labelAttr.Value += m_projectWiseMRUList.GetAt(i).m_name;

          button.Attributes.Append(idAttr);
          button.Attributes.Append(labelAttr);
          button.Attributes.Append(onActionAttr);

          xmlDoc.FirstChild.AppendChild(button);
        }

        return xmlDoc.OuterXml;
      }
    }

    /// <summary>
    /// Adds a document to the recent list only when both the integrator and the list exist and the
    /// integrator returns a non-empty ODMA id for the path. The id is stored as the item's path and
    /// the name is stored twice. The menu, the tab and the numbered backstage items are then
    /// invalidated, so Office asks again for their content, visibility and labels.
    /// </summary>
    protected virtual bool AddDocumentToPWMRU(string path, string name, bool readOnly)
    {
      using (new ScopesLogger().ParamTrace("path", path).ParamTrace("name", name))
      {
        if (m_integrator == null || m_projectWiseMRUList == null)
          return false;

        string odmaId = m_integrator.GetDocumentODMAId(path);
        if (odmaId == null || odmaId.Length == 0)
          return false;

        m_projectWiseMRUList.Add(odmaId, name, name, readOnly);

        if (m_parent.GetRibbonUI() != null)
        {
          m_parent.GetRibbonUI().InvalidateControl("PWMRUdynMenu");
          m_parent.GetRibbonUI().InvalidateControl("tabProjectWise");
          RefreshRecentListItems();
        }

        return true;
      }
    }

  /// <summary>
  /// Runs once; later calls return at the _disposed check. Integrator errors during Uninitialize
  /// are swallowed, and m_integrator stays set if Uninitialize throws, because the null assignment
  /// comes after it.
  /// </summary>
  protected virtual void Dispose(bool disposing)
  {
    if (_disposed)
      return;

    if (disposing)
    {
      using (new ScopesLogger())
      {
        m_isAppShuttingDown = true;
        // Must be removed, since the static AssemblyResolve event would otherwise keep this
        // instance reachable after disposal.
        AppDomain.CurrentDomain.AssemblyResolve -= LocalizationResolver;

        if (m_timer != null)
        {
          m_timer.Dispose();
          m_timer = null;
        }

        if (m_integrator != null)
        {
          ExceptionsHandler.RunInTryCatch(() =>
          {
            m_integrator.Uninitialize();
            m_integrator = null;
          }
        );
        }

        m_resManager = null;

        GC.Collect();
      }
    }
    _disposed = true;
  }

  public virtual void OnBeginShutdown()
    {
      using (new ScopesLogger())
      {
      }
    }

    /// <summary>
    /// Base handler only stops the timer; subclasses that override it do their periodic work here.
    /// </summary>
    public virtual void TimerCallback(Object source, EventArgs e)
    {
      using (new ScopesLogger())
      {
        m_timer.Stop();
      }
    }

    /// <summary>
    /// Parses backstage ids of the form "itm_N" into a zero-based index: "itm_3" gives 2. An id
    /// without "_", a non-numeric suffix, or "itm_0" gives -1, which callers treat as invalid.
    /// </summary>
    private int GetRecentItemIndex(IRibbonControl control)
    {
      using (new ScopesLogger())
      {
        string[] parts = control.Id.Split('_');
        if (parts.Length < 2)
          return -1;

        int index = -1;

        if (Int32.TryParse(parts[1], out index))
          return index - 1;

        return -1;
      }
    }

    /// <summary>
    /// Shows slot N only while the list has at least N entries; with two entries "itm_1" and
    /// "itm_2" are visible and "itm_3" is hidden.
    /// </summary>
    public bool OnGetVisible(IRibbonControl control)
    {
      using (new ScopesLogger())
      {
        int index = GetRecentItemIndex(control);
        if (-1 == index)
          return false;

        return m_projectWiseMRUList.Count > index;
      }
    }

    public string OnGetLabel(IRibbonControl control)
    {
      using (new ScopesLogger())
      {
        int index = GetRecentItemIndex(control);
        if (-1 == index)
          return String.Empty;

        var item = m_projectWiseMRUList.GetAt(index);
        if (null == item)
          return String.Empty;

        return item.m_name;
      }
    }


    /// <summary>
    /// Unlike OnMRUItemClick, the ODMA id is mapped to a path before the integration checks, and an
    /// unmapped id returns silently. For the Word, Excel and PowerPoint processors, ESC is sent to
    /// close the backstage, and DoEvents lets Office handle it before the document opens.
    /// </summary>
    public void OnActionHyperlink(IRibbonControl control)
    {
      using
        (new ScopesLogger())
      {
        int index = GetRecentItemIndex(control);
        if (-1 == index)
          return;

        var item = m_projectWiseMRUList.GetAt(index);

        string odmaId = item.m_path;
        string filePath = "";

        ExceptionsHandler.RunInTryCatch(() =>
        {
          filePath = m_integrator.GetDocumentPathByODMAId(odmaId);
        }
      );

        if (string.IsNullOrEmpty(filePath))
          return;

        if (m_generalDMSOFF)
        {
          MessageBox.Show(LocalizedStrings.Integration_is_disabled_by_administrator_message, LocalizedStrings.PW_MessageBox_Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
          return;
        }

        if (m_DMSOFF)
        {
          DialogResult result = MessageBox.Show(LocalizedStrings.Integration_is_disabled_currently_message, LocalizedStrings.PW_MessageBox_Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
          if (DialogResult.No == result)
            return;

          m_integrator.DMSOFF = m_DMSOFF = false;
          EnableEvents(true);
        }

        CheckDocumentAvalability(odmaId, ref item.m_readOnly);
        if (m_doSendEsc)
          SendKeys.Send(@"{ESC}");

        Application.DoEvents();
        OpenMRUItem(odmaId, filePath, item.m_readOnly);
      }
    }

    public bool IsBackstageShown { get; set; }
    /// <summary>
    /// Invalidates the tab and all numbered items when the backstage opens, so visibility and
    /// labels are read again from the current list.
    /// </summary>
    public void OnBackStageShow(Object contextObject)
    {
      using (new ScopesLogger())
      {
        IsBackstageShown = true;
        m_parent.GetRibbonUI().InvalidateControl("tabProjectWise");
        RefreshRecentListItems();
      }
    }

    public void OnBackstageHide(Object contextObject)
    {
      using (new ScopesLogger())
      {
        IsBackstageShown = false;
      }
    }

    public ResourceManager GetResourceManager()
    {
      return m_resManager;
    }

    protected virtual void EnableEvents(bool state)
    {
    }

    public virtual void ExecuteSaveAs()
    {
    }

    protected virtual void UpdateRibbonCtls()
    {
    }

    /// <summary>
    /// Clears the off flag both on the integrator and locally, then lets the subclass re-enable its
    /// events and refresh its ribbon controls.
    /// </summary>
    public void EnableIntegration()
    {
      using (new ScopesLogger())
      {
        m_integrator.DMSOFF = m_DMSOFF = false;
        EnableEvents(true);
        UpdateRibbonCtls();
      }
    }

    /// <summary>
    /// Flips local integration and keeps the integrator in step. The full ribbon invalidation makes
    /// Office call PWButtonEnabled again for every control.
    /// </summary>
    private void OnSwitchIntegrationButtonClicked()
    {
      using (new ScopesLogger())
      {
        m_DMSOFF = !m_DMSOFF;

        m_integrator.DMSOFF = m_DMSOFF;
        EnableEvents(!m_DMSOFF);
        m_parent.GetRibbonUI().Invalidate();
      }
    }

    public bool LocalDialogOnCancel { get; set; } = false;

    public bool DMSOFF
    {
      get { return m_DMSOFF; }
      set { m_DMSOFF = value; }
    }

    public bool GeneralDMSOFF
    {
      get { return m_generalDMSOFF; }
    }

    /// <summary>
    /// Gate for integrated commands. It returns false under the administrator switch or when the
    /// user declines to re-enable; a Yes answer re-enables integration first and then returns true.
    /// </summary>
    public bool CanExecuteIntegratedAction()
    {
      using (new ScopesLogger())
      {
        if (GeneralDMSOFF)
        {
          MessageBox.Show(LocalizedStrings.Integration_is_disabled_by_administrator_message, LocalizedStrings.PW_MessageBox_Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
          return false;
        }

        if (m_DMSOFF)
        {
          DialogResult result =
            MessageBox.Show(LocalizedStrings.Integration_is_disabled_message_continue,
              LocalizedStrings.PW_MessageBox_Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
          if (DialogResult.No == result)
          {
            return false;
          }
          EnableIntegration();
        }

        return true;
      }
    }

    public void DenyOpenFromDiskButtonForNextOpen()
    {
      using (new ScopesLogger())
      {
        // Writes history data with an empty document id, so it is not tied to any particular
        // document.
        m_integrator.SetDocumentInfo("", OdmaDocumentInfoTypes.odInfo_Hist_Data,
          "DOC_OPEN_DISABLE_OPEN_FROM_DISK_BTN=YES");
      }
    }

    public virtual bool UseIntegratedSaveAsInsteadSave
    {
      get
      {
        return false;
      }
    }

    /// <summary>
    /// Default lets Office show its own Save As (cancelDefault false) and reports true.
    /// </summary>
    public virtual bool ShowBackstageSaveAs(ref bool cancelDefault)
    {
      using (new ScopesLogger())
      {
        cancelDefault = false;
        return true;
      }
    }

    /// <summary>
    /// Sends ESC to the active window and pumps messages, so the backstage is closed before this
    /// returns.
    /// </summary>
    public virtual void CloseBackstage()
    {
      using (new ScopesLogger())
      {
        SendKeys.Send(@"{ESC}");
        Application.DoEvents();
      }
    }

    /// <summary>
    /// Invalidates "itm_1" through "itm_MAX_MRULIST_CNT" inclusive, matching the one-based ids
    /// GetRecentItemIndex parses.
    /// </summary>
    public virtual void RefreshRecentListItems()
    {
      using (new ScopesLogger())
      {
        for (int i = 1; !(i > ProjectWiseMRUList.MAX_MRULIST_CNT); ++i)
          m_parent.GetRibbonUI().InvalidateControl("itm_" + i);
      }
    }

    /// <summary>
    /// Records usage by document path when one is given, otherwise by feature id alone. The first
    /// call on each instance also reports the Office version once.
    /// </summary>
    protected void RecordFeature(string featureId, string filePath = "")
    {
      using (new ScopesLogger())
      {
        if (String.IsNullOrEmpty(filePath))
          m_integrator.RecordFeatureCommandUsage(featureId);
        else
          m_integrator.RecordFeatureCommandUsageByDocPath(featureId, filePath);

        if (m_RecordOfficeVersion)
        {
          m_RecordOfficeVersion = false;
          RecordProductVersion();
        }
      }
    }

    /// <summary>
    /// Reads a string value under HKEY_LOCAL_MACHINE in the default view, and tries the 32-bit view
    /// only when the key is missing there. The result is "" when the key exists but the value
    /// doesn't. It can be null when the 32-bit key is also missing or when the value isn't a
    /// string, so callers test with IsNullOrEmpty.
    /// </summary>
    protected string GetRegistryValue(string path, string key)
    {
      string value = "";
      RegistryKey pathKey = Registry.LocalMachine.OpenSubKey(path);

      if (pathKey != null)
      {
        value = pathKey.GetValue(key, "") as string;
        pathKey.Close();
      }
      else
      {
        using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
        {
          using (RegistryKey keyWow = hklm?.OpenSubKey(path))
          {
            value = keyWow?.GetValue(key, "") as string;
          }
        }
      }

      return value;
    }

    /// <summary>
    /// Checks the families by priority, not by list order, with exact case-sensitive matches: any
    /// 365 signature wins, then 2021, then 2019. For example, {"ProPlus2019Retail",
    /// "O365ProPlusRetail"} gives 365; no match at all gives 2016.
    /// </summary>
    protected virtual int GetOfficeVersion(string[] productSignatures)
    {
      if (!string.IsNullOrEmpty(productSignatures.FirstOrDefault(sign => office365Signatures.Contains(sign))))
        return 365;
      else if (!string.IsNullOrEmpty(productSignatures.FirstOrDefault(sign => office2021Signatures.Contains(sign))))
        return 2021;
      else if (!string.IsNullOrEmpty(productSignatures.FirstOrDefault(sign => office2019Signatures.Contains(sign))))
        return 2019;
      else
        return 2016; // Shouldn't be other ? but set to 2016 in this cases;
    }

    /// <summary>
    /// Lazily reads the comma-separated release ids. For example, "O365ProPlusRetail,
    /// ProPlus2019Volume" is split and trimmed and gives 365. Because 2016 is stored before the
    /// registry read, a missing value is cached as 2016 and never read again.
    /// </summary>
    protected int OfficeVer
    {
      get
      {
        if (m_RealOfficeVersion == 0)
        {
          m_RealOfficeVersion = 2016;
          string signatureString = "";

          signatureString = GetRegistryValue("SOFTWARE\\Microsoft\\Office\\ClickToRun\\Configuration",
            "ProductReleaseIds");

          if (!string.IsNullOrEmpty(signatureString))
          {
            string[] productSignatures = signatureString.Split(',').Select(sign => sign.Trim()).ToArray();
            m_RealOfficeVersion = GetOfficeVersion(productSignatures);
          }
        }

        return m_RealOfficeVersion;
      }
    }

    /// <summary>
    /// Defaults to 32 and becomes 64 when the Platform value contains "x64". Like OfficeVer, it is
    /// cached after the first read, including the default.
    /// </summary>
    protected int OfficePlatform
    {
      get
      {
        if (m_RealOfficePlatform == 0)
        {
          m_RealOfficePlatform = 32;
          string value = "";

          value = GetRegistryValue("SOFTWARE\\Microsoft\\Office\\ClickToRun\\Configuration", "Platform");

          if (!string.IsNullOrEmpty(value))
          {
            if (value.Contains("x64"))
              m_RealOfficePlatform = 64;
          }
        }

        return m_RealOfficePlatform;
      }
    }

    /// <summary>
    /// Reports one of eight strings; any version other than 365, 2021 or 2019 is reported as 2016
    /// with the detected bitness.
    /// </summary>
    protected void RecordProductVersion()
    {
      int officeVersion = OfficeVer;
      int officePlatform = OfficePlatform;
      if (365 == officeVersion && 64 == officePlatform)
        m_integrator.RecordFeatureCommandUsage("version 365 64-bit");
      else if (365 == officeVersion && 32 == officePlatform)
        m_integrator.RecordFeatureCommandUsage("version 365 32-bit");
      else if (2021 == officeVersion && 64 == officePlatform)
        m_integrator.RecordFeatureCommandUsage("version 2021 64-bit");
      else if (2021 == officeVersion && 32 == officePlatform)
        m_integrator.RecordFeatureCommandUsage("version 2021 32-bit");
      else if (2019 == officeVersion && 64 == officePlatform)
        m_integrator.RecordFeatureCommandUsage("version 2019 64-bit");
      else if (2019 == officeVersion && 32 == officePlatform)
        m_integrator.RecordFeatureCommandUsage("version 2019 32-bit");
      else if (64 == officePlatform)
        m_integrator.RecordFeatureCommandUsage("version 2016 64-bit");
      else
        m_integrator.RecordFeatureCommandUsage("version 2016 32-bit");
    }

    protected virtual void OnUpgradeAttributes()
    {
    }

    protected virtual bool AlreadyOpenAsReadOnly(string docPath)
    {
      return false;
    }

    #endregion

    #region IDisposable Members
    /// <summary>
    /// Runs the disposing path of Dispose(bool), so the resolver, timer and integrator are
    /// released.
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
    }
    #endregion

  #endregion
  }
}
