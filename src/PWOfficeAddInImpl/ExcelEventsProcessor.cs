/*
 * Routes opening, saving, Save As, closing and inserting of files in a hosting Excel application
 * through m_integrator's dialogs and bookkeeping. Excel events and keyboard shortcuts feed
 * handlers that either act at once or queue a path in one of three lists (saved, saved-as, closed)
 * and start m_timer. TimerCallback later drains each entry once the workbook's state shows Excel
 * has finished, and reports it to m_integrator. The flags m_bSaveAsCmd, m_bReenter and
 * m_bNeedCloseAfterSave are set by the save and close commands and read by OnDocumentBeforeSave,
 * so the command has to run before the event. Separate WinForms timers close hidden helper
 * workbooks, refresh the ribbon, delay opens while an activation window is up, and close a hidden
 * Excel once nothing is left to report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Extensibility;
using System.Threading;
using System.Globalization;
using System.Runtime.InteropServices;
using Office = Microsoft.Office.Core;

namespace PWOfficeAddInImpl
{
    /// <summary>
    /// Excel-specific EventsProcessor: Initialize binds one instance to one Excel Application, and
    /// Dispose releases that Application. Most COM property reads here run with the thread culture
    /// set to en-US, and a finally block restores the caller's culture.
    /// </summary>
    internal class ExcelEventsProcessor : EventsProcessor
    {
        /// <summary>
        /// Save formats as ints. OnDocumentBeforeSave passes EXCEL_SAVE_FORMATS[nFormatIndex] to
        /// SaveAs, where nFormatIndex is the position chosen in SaveDocumentAsDlg2 or returned by
        /// FindCurrentSaveFormatIdx. Position n here must therefore be the format of the n-th
        /// extension offered in that dialog, and reordering this array changes which format each
        /// choice saves in.
        /// </summary>
        static readonly int[] EXCEL_SAVE_FORMATS = new int[] {
            Convert.ToInt32(XlFileFormat.xlOpenXMLWorkbook),
            Convert.ToInt32(XlFileFormat.xlOpenXMLWorkbookMacroEnabled),
            Convert.ToInt32(XlFileFormat.xlExcel12),
            Convert.ToInt32(XlFileFormat.xlExcel8),
            Convert.ToInt32(ExtraSaveFormats.xlCSV_UTF8),
            Convert.ToInt32(XlFileFormat.xlWebArchive),
            Convert.ToInt32(XlFileFormat.xlOpenXMLTemplate),
            Convert.ToInt32(XlFileFormat.xlOpenXMLTemplateMacroEnabled),
            Convert.ToInt32(XlFileFormat.xlTemplate),
            Convert.ToInt32(XlFileFormat.xlCurrentPlatformText),
            Convert.ToInt32(XlFileFormat.xlUnicodeText),
            Convert.ToInt32(XlFileFormat.xlXMLSpreadsheet),
            Convert.ToInt32(XlFileFormat.xlExcel5),
            Convert.ToInt32(XlFileFormat.xlCSV),
            Convert.ToInt32(XlFileFormat.xlTextPrinter),
            Convert.ToInt32(XlFileFormat.xlTextMac),
            Convert.ToInt32(XlFileFormat.xlTextMSDOS),
            Convert.ToInt32(XlFileFormat.xlCSVMac),
            Convert.ToInt32(XlFileFormat.xlCSVMSDOS),
            Convert.ToInt32(XlFileFormat.xlDIF),
            Convert.ToInt32(XlFileFormat.xlSYLK),
            Convert.ToInt32(XlFileFormat.xlOpenXMLAddIn),
            Convert.ToInt32(XlFileFormat.xlAddIn),
            Convert.ToInt32(ExtraSaveFormats.xlPDF),
            Convert.ToInt32(ExtraSaveFormats.xlXPS),
            Convert.ToInt32(ExtraSaveFormats.xlOpenXMLStrictWorkbook),
            Convert.ToInt32(ExtraSaveFormats.xlODS)
        };

        /// <summary>
        /// Holds 1-based positions of Save As dialog filters that OnDocumentBeforeSave leaves out
        /// when it builds the extension list. For example, with filters 1 to 8 the list keeps 1, 2,
        /// 3, 4, 5 and 7, so the sixth entry offered is filter 7.
        /// </summary>
        static readonly List<int> m_lNotSupportedSaveFormatIndex = new List<int>(new int[] {6, 8});
        /// <summary>
        /// Fallback index returned by FindCurrentSaveFormatIdx when nothing matches; 0 selects the
        /// first entry of EXCEL_SAVE_FORMATS.
        /// </summary>
        static readonly UInt32 EXCEL_DEFAULT_FORMAT = 0;
        /// <summary>
        /// Control Id that InitFileOPenMenuButton searches for, recursively, under the Worksheet
        /// Menu Bar. The Enabled state of that button is what IsPossibleToOpenFile and
        /// IsPossibleToInsertObject report.
        /// </summary>
        static readonly int OPEN_ID = 23;
		/// <summary>
		/// Control Id that ExecuteSaveAs finds and executes.
		/// </summary>
		static readonly int SAVEAS_ID = 748;
        /// <summary>
        /// Filter string passed to OpenDocumentDlgEx. Its parts are separated by '|' and the string
        /// ends with '||'. Both parts hold the same pattern list.
        /// </summary>
        static readonly string EXCEL_OPEN_FILTER = "*.xl*;*.xlsx;*.xlsm;*.xlsb;*.xlam;*.xltx;*.xltm;*.xls;*.xlt;*.htm;*.html;*.mht;*.mhtml;*.xml;*.xla;*.xlm;*.xlw;*.odc;*.ods|*.xl*;*.xlsx;*.xlsm;*.xlsb;*.xlam;*.xltx;*.xltm;*.xls;*.xlt;*.htm;*.html;*.mht;*.mhtml;*.xml;*.xla;*.xlm;*.xlw;*.odc;*.ods||";

        protected static readonly int OLE_TMPDOC_COLLECTOR_PERIOD = 500; // ms
		protected static readonly int UI_UPDATE_PERIOD = 200; // ms
        /// <summary>
        /// In milliseconds, like the periods above, so the auto-close check runs every 10 seconds.
        /// </summary>
        protected static readonly int DOCUMENTS_AUTOCLOSE_PERIOD = 10000;
        protected static readonly int DDE_OPEN_DELAY_PERIOD = 200; // ms
        /// <summary>
        /// Window class that Open and DocumentDDEOpenTimer_Tick look for with FindWindowEx. While a
        /// top-level window of this class exists, opening a document is deferred.
        /// </summary>
        protected static readonly string ACTIVATION_WND_CLASSNAME = "NUIDialog";

        /// <summary>
        /// Format codes used next to XlFileFormat values. They are cast to int for SaveAs and for
        /// EXCEL_SAVE_FORMATS, and to XlFileFormat for FileFormat comparisons.
        /// </summary>
        private enum ExtraSaveFormats
        {
            xlPDF = 57,
            
            xlXPS = 58,

            xlODS = 60,

            xlOpenXMLStrictWorkbook = 61,

            xlCSV_UTF8 = 62,

        }

        /// <summary>
        /// Created on the first WorkbookDeactivate and reused afterwards. Its tick stops it, so
        /// each Start gives one tick.
        /// </summary>
        protected System.Windows.Forms.Timer               m_closeVBAProjectsTimer;
        /// <summary>
        /// Stopped at the start of each tick and restarted only while something still keeps Excel
        /// from being closed. OnDocumentBeforeClose pauses it around a close of its own.
        /// </summary>
        protected System.Windows.Forms.Timer               m_documentsAutoCloseTimer;
        private bool _disposed;

		/// <summary>
		/// Full paths from plain saves of PW documents. TimerCallback reports each one once the
		/// workbook reads Saved.
		/// </summary>
		private List<string>              m_documentsToReportSaved   = new List<string>();
        /// <summary>
        /// Entries carry the new path and the original path. TimerCallback reports an entry once
        /// the new workbook is saved, active, its window is enabled and the original file can be
        /// opened for writing.
        /// </summary>
        private List<EventsProcessor.FileInformation> m_documentsToReportSavedAs = 
														 new List<EventsProcessor.FileInformation>();
        /// <summary>
        /// Paths waiting to be reported as closed. TimerCallback reports an entry through
        /// OnDocumentClosed only when no open workbook has that full name. Other entries are
        /// dropped, or kept for a later pass.
        /// </summary>
        private List<EventsProcessor.FileInformation> m_documentsToReportClosed  = 
														 new List<EventsProcessor.FileInformation>();

        /// <summary>
        /// Lower-cased file names of objects embedded by OnPWInsertDocument.
        /// CloseTmpOLEDocDocuments treats an open workbook with such a name as temporary, and
        /// removes the name once it closes that workbook.
        /// </summary>
        private List<string> m_insertedDocuments        = new List<string>();

		private Microsoft.Office.Interop.Excel.Application m_application  = null;
        /// <summary>
        /// Cached COM reference to the Open button. When reading it throws the 'not found' error,
        /// InitFileOPenMenuButton fetches it again.
        /// </summary>
        private Microsoft.Office.Core.CommandBarButton m_fileOpenMnuBtn = null;

        private OfficeKeyboardHook                  m_keyboardHook         = null;
        private OfficeKeyboardHook.OfficeShortcutEventHandler  m_openDocumentHandler  = null;
        private OfficeKeyboardHook.OfficeShortcutEventHandler  m_saveDocumentHandler  = null;
        private OfficeKeyboardHook.OfficeShortcutEventHandler  m_saveasDocumentHandler   = null;
        private OfficeKeyboardHook.OfficeShortcutEventHandler  m_closeDocumentHandler   = null;

        /// <summary>
        /// False means the next BeforeSave comes from a plain Save started by OnDocumentSave or
        /// OnDocumentClose. OnDocumentBeforeSave sets it back to true.
        /// </summary>
        private bool m_bSaveAsCmd                  = true;
        /// <summary>
        /// Set once the read-only prompt of a plain Save has run, so a repeated BeforeSave for the
        /// same command skips the prompt. OnDocumentSave, OnDocumentSaveAs and OnDocumentClose
        /// clear it.
        /// </summary>
        private bool m_bReenter                    = false;
        private bool m_bDisplayAlerts              = true;
        /// <summary>
        /// Set by OnDocumentClose for a new or read-only workbook with unsaved changes. The Save As
        /// path then queues the old and new paths as closed instead of queuing a saved-as entry.
        /// </summary>
        private bool m_bNeedCloseAfterSave         = false;
        private string m_version                   = null;
        /// <summary>
        /// Static guard. While this class closes workbooks itself from OnDocumentBeforeClose, the
        /// nested BeforeClose events return at once.
        /// </summary>
        private static bool s_handlingBeforeClose  = false;

        /// <summary>
        /// The delegates are kept in fields so that the same instances can be removed with -= in
        /// EnableEvents and Dispose.
        /// </summary>
        private AppEvents_WorkbookBeforeSaveEventHandler    m_workbookBeforeSaveEventHandler    = null;
        private AppEvents_WorkbookBeforeCloseEventHandler   m_workbookBeforeCloseEventHandler   = null;
        private AppEvents_WindowActivateEventHandler        m_windowActivateEventHandler        = null;
        private AppEvents_WorkbookActivateEventHandler      m_workbookActivateEventHandler      = null;
        private AppEvents_WorkbookDeactivateEventHandler    m_workbookDeactivateEventHandler    = null;

		protected System.Windows.Forms.Timer m_oleTmpDocCollectorTimer = null;
		protected System.Windows.Forms.Timer m_uiUpdateTimer = null;
        /// <summary>
        /// Guard that makes a collector tick do nothing while a pass is still running.
        /// </summary>
        protected bool m_oleTmpDocCollectorInProcess = false;
		/// <summary>
		/// Names that qualified as temporary on the latest collector pass. A workbook is closed
		/// only if its name was already here from the pass before.
		/// </summary>
		private List<string> m_oleTmpDocCollectorDocumens = new List<string>();

        /// <summary>
        /// Holds the path and read-only flag that DocumentDDEOpenTimer_Tick needs while an open is
        /// waiting.
        /// </summary>
        protected System.Windows.Forms.Timer m_DDEdocumentOpenTimer = null;
        protected string m_DDEdocumentName = "";
        protected bool   m_DDEdocumentreadOnly = false;
        #region constructor

		/// <summary>
		/// Last value seen by UiUpdateTimer_Tick. The ribbon is invalidated only when this value
		/// changes.
		/// </summary>
		private bool m_LastPossibleToInsertState = true;
        public ExcelEventsProcessor()
        {
            m_applicationID = "PW MS Excel";
        }

        // Attaches the processor to MS Excel; any other host is refused so that the next processor is tried.
        protected override void Initialize(object officeApplication, OfficeConnectorBase parent, object addInObject)
        {
            using (new ScopesLogger())
            {
                m_application = officeApplication as Microsoft.Office.Interop.Excel.Application;
                if (null == m_application)
                    throw new EventsProcessorInitializationException("The host is not MS Excel");

                // Runs only after the host check, so a non-Excel host throws before the base class
                // is initialized.
                base.Initialize(officeApplication, parent, addInObject);

                m_projectWiseMRUList = new ProjectWiseMRUList(ProjectWiseMRUList.MRUApplication.Excel);

                // The hook receives GetAppCommandBar as a callback, and that method returns null
                // once m_application has been cleared.
                m_keyboardHook = new OfficeKeyboardHook(GetAppCommandBar);
                // The shortcut and Excel event handlers built here are attached only by
                // EnableEvents(true), which OnAddInStartupComplete calls.
                m_openDocumentHandler = new OfficeKeyboardHook.OfficeShortcutEventHandler(OnDocumentOpen);
                m_saveDocumentHandler = new OfficeKeyboardHook.OfficeShortcutEventHandler(m_parent.OnAppSaveDoc);
                m_saveasDocumentHandler = new OfficeKeyboardHook.OfficeShortcutEventHandler(m_parent.OnAppSaveAsDoc);
                m_closeDocumentHandler = new OfficeKeyboardHook.OfficeShortcutEventHandler(OnDocumentClose);

                m_workbookBeforeSaveEventHandler = new AppEvents_WorkbookBeforeSaveEventHandler(OnDocumentBeforeSave);
                m_workbookBeforeCloseEventHandler = new AppEvents_WorkbookBeforeCloseEventHandler(OnDocumentBeforeClose);
                m_windowActivateEventHandler = new AppEvents_WindowActivateEventHandler(OnWindowActivate);
                m_workbookActivateEventHandler = new AppEvents_WorkbookActivateEventHandler(WorkbookActivate);
                m_workbookDeactivateEventHandler = new AppEvents_WorkbookDeactivateEventHandler(WorkbookDeactivate);
                // Unlike the other events, this one stays subscribed until Dispose.
                m_application.WorkbookDeactivate += m_workbookDeactivateEventHandler;

                InitFileOPenMenuButton();

                // The collector starts at once and runs every 500 ms until OnBeginShutdown or
                // Dispose stops it.
                m_oleTmpDocCollectorTimer = new System.Windows.Forms.Timer();
                m_oleTmpDocCollectorTimer.Interval = OLE_TMPDOC_COLLECTOR_PERIOD;
                m_oleTmpDocCollectorTimer.Tick += new EventHandler(OLETmpDocCollectorTimerCallback);
                m_oleTmpDocCollectorTimer.Start();

                // Polls the insert and open state every 200 ms so the ribbon follows the Open
                // button's enabled state.
                m_uiUpdateTimer = new System.Windows.Forms.Timer();
                m_uiUpdateTimer.Interval = UI_UPDATE_PERIOD;
                m_uiUpdateTimer.Tick += new EventHandler(UiUpdateTimer_Tick);
                m_uiUpdateTimer.Start();

                // Started only when an open has to wait for the activation dialog.
                m_DDEdocumentOpenTimer = new System.Windows.Forms.Timer();
                m_DDEdocumentOpenTimer.Interval = DDE_OPEN_DELAY_PERIOD;
                m_DDEdocumentOpenTimer.Tick += new EventHandler(DocumentDDEOpenTimer_Tick);

                // Starts the 10-second check that may close every workbook and quit a hidden
                // Excel.
                m_documentsAutoCloseTimer = new System.Windows.Forms.Timer();
                m_documentsAutoCloseTimer.Interval = DOCUMENTS_AUTOCLOSE_PERIOD;
                m_documentsAutoCloseTimer.Tick += new EventHandler(DocumentsAutoCloseTimer_Tick);
                m_documentsAutoCloseTimer.Start();
            }
        }

        #endregion

		/// <summary>
		/// Caches the Open button (OPEN_ID), searched recursively under the Worksheet Menu Bar, in
		/// m_fileOpenMnuBtn. If the bar is not found, the method logs an error and returns without
		/// replacing the field.
		/// </summary>
		private void InitFileOPenMenuButton()
		{
			using (new ScopesLogger())
			{
				// The previous wrapper is released before it is overwritten, because this method
				// runs again each time the cached button throws 'not found'.
				if (null != m_fileOpenMnuBtn)
					Marshal.ReleaseComObject(m_fileOpenMnuBtn);

				Microsoft.Office.Core.CommandBar cmdBarWorkbook = 
					m_application.CommandBars["Worksheet Menu Bar"];
				if (null == cmdBarWorkbook)
				{
					ScopesLogger.WriteError("Could not get command bar WorksheetMenuBar");
					return;
				}

				m_fileOpenMnuBtn = 
					(Microsoft.Office.Core.CommandBarButton)cmdBarWorkbook.FindControl(
							/*Type*/		Microsoft.Office.Core.MsoControlType.msoControlButton,
							/*Id*/			OPEN_ID,
							/*Tag*/			Type.Missing,
							/*Visible*/		Type.Missing,
							/*Recursive*/	true);
			}
		}

		/// <summary>
		/// Attaches the handlers built in Initialize. Until this runs, none of the Excel events or
		/// shortcuts reach this class.
		/// </summary>
		public override void OnAddInStartupComplete()
		{
			using (new ScopesLogger())
			{
				EnableEvents(true);
			}
		}

		/// <summary>
		/// Attaches four Excel events and four shortcut events when asked to, provided neither
		/// m_DMSOFF nor m_generalDMSOFF is set. Otherwise it detaches them. WorkbookDeactivate is
		/// left alone here and is handled by Initialize and Dispose.
		/// </summary>
		protected override void EnableEvents(bool state)
		{
			using (new ScopesLogger())
			{
				// A request to enable while either switch is set falls through to the detach
				// branch.
				if (state && (!this.m_DMSOFF) && (!m_generalDMSOFF))
				{
                    m_application.WorkbookBeforeSave += m_workbookBeforeSaveEventHandler;
                    m_application.WorkbookBeforeClose += m_workbookBeforeCloseEventHandler;
                    m_application.WindowActivate += m_windowActivateEventHandler;
                    m_application.WorkbookActivate += m_workbookActivateEventHandler;

                    m_keyboardHook.OpenShortcutDown += m_openDocumentHandler;
                    m_keyboardHook.SaveShortcutDown += m_saveDocumentHandler;
                    m_keyboardHook.SaveAsShortcutDown += m_saveasDocumentHandler;
                    m_keyboardHook.CloseShortcutDown += m_closeDocumentHandler;
				}
				else
				{
					// Removing a handler that was never added has no effect. The catch absorbs the
					// NullReferenceException raised when m_application or m_keyboardHook is null.
					try
					{
                        m_application.WorkbookBeforeSave -= m_workbookBeforeSaveEventHandler;
                        m_application.WorkbookBeforeClose -= m_workbookBeforeCloseEventHandler;
                        m_application.WindowActivate -= m_windowActivateEventHandler;
                        m_application.WorkbookActivate -= m_workbookActivateEventHandler;

                        m_keyboardHook.OpenShortcutDown -= m_openDocumentHandler;
                        m_keyboardHook.SaveShortcutDown -= m_saveDocumentHandler;
                        m_keyboardHook.SaveAsShortcutDown -= m_saveasDocumentHandler;
                        m_keyboardHook.CloseShortcutDown -= m_closeDocumentHandler;
					}
					catch (System.NullReferenceException)
					{
					}
				}
			}
		}

        /// <summary>
        /// Returns true as soon as one open workbook's full name is a PW document.
        /// DocumentsAutoCloseTimer_Tick uses this to keep Excel open.
        /// </summary>
        public override bool IsAnyPWDocumentOpened()
        {
			using (new ScopesLogger())
			{
				foreach (Microsoft.Office.Interop.Excel.Workbook workbook in m_application.Workbooks)
				{
					if (m_integrator.IsProjectWiseDocument(this.WorkbookFullName(workbook)))
						return true;
				}
			}
            return false;
        }

        /// <summary>
        /// A workbook counts as an Excel helper only when it has no saved path and its first window
        /// is hidden. A pathless workbook with no windows does not count.
        /// </summary>
        private bool IsExcelTemporaryDocument(Workbook document)
        {
			using (new ScopesLogger())
			{
				string path = this.WorkbookPath(document);
				if (string.IsNullOrEmpty(path) && (document.Windows.Count > 0) && (document.Windows[1].Visible == false))
					return true;
			}
			return false;
		}

        /// <summary>
        /// Counts the workbooks that IsExcelTemporaryDocument rejects. For example, three open
        /// workbooks, one of them pathless with a hidden window, give 2.
        /// </summary>
        private int OpenedActualDocumentsCount()
        {
			using (new ScopesLogger())
			{
				int nResult = 0;
				foreach (Workbook workbook in m_application.Workbooks)
				{
					if (IsExcelTemporaryDocument(workbook))
						continue;

					nResult++;
				}
				return nResult;
			}
		}

        /// <summary>
        /// Skips Excel helpers and PW temporary copies, then reports whether any remaining workbook
        /// has unsaved changes. IsWorkbookSaved returns false when Saved cannot be read, so such a
        /// workbook counts as unsaved.
        /// </summary>
        public bool IsAnyUnsavedDocumentOpened()
        {
			using (new ScopesLogger())
			{
				foreach (Workbook workbook in m_application.Workbooks)
				{
					if (IsExcelTemporaryDocument(workbook))
						continue;

					if (IsTemporaryPwDocumentPath(WorkbookFullName(workbook)))
						continue;

					if (!IsWorkbookSaved(workbook))
						return true;
				}
				return false;
			}
		}
        
		/// <summary>
		/// Matches when the file name, or the name of the folder directly above it, starts with
		/// 'PWO' and ends with '.tmp'. The comparison is case-sensitive. For example,
		/// C:\x\PWO12.tmp\book.xlsx matches through its folder.
		/// </summary>
		private bool IsTemporaryPwDocumentPath(string path)
        {
			using (new ScopesLogger())
			{				
				string sFileName = Path.GetFileName(path);
				string sFirstParentFolder = Path.GetFileName(Path.GetDirectoryName(path));
				return  (sFileName.StartsWith("PWO")         && sFileName.EndsWith(".tmp")) || 
						(sFirstParentFolder.StartsWith("PWO") && sFirstParentFolder.EndsWith(".tmp"));
			}
        }

		/// <summary>
		/// Counts open workbooks whose full names pass IsTemporaryPwDocumentPath.
		/// DocumentsAutoCloseTimer_Tick compares this count with OpenedActualDocumentsCount.
		/// </summary>
		public int OpenedPWTemporaryDocumentsCount()
		{
			using (new ScopesLogger())
			{
				int nResult = 0;
				foreach (Workbook workbook in m_application.Workbooks)
				{
					if (IsTemporaryPwDocumentPath(WorkbookFullName(workbook)))
						nResult++;
				}
				return nResult;
			}
		}

        #region ribbon response functions

		/// <summary>
		/// Replaces Excel's Open with m_integrator's open dialog, and opens the chosen file itself
		/// when the dialog asks to cancel Excel's default. Nothing happens while Excel is hidden.
		/// </summary>
		public override void OnDocumentOpen(Office.IRibbonControl control, ref bool cancelDefault)
		{
			using (ScopesLogger scopesLogger = new ScopesLogger())
			{
				if (!m_application.Visible)
					return;

				string sFilePath = "";
				bool bReadOnly = false;
				bool bCancelled = cancelDefault;

				// RunInTryCatch returns non-null when the delegate threw. In that case an error
				// box is shown and cancelDefault keeps its incoming value.
				if (null != ExceptionsHandler.RunInTryCatch(delegate
                {
                    m_integrator.OpenDocumentDlgEx(out sFilePath, ref bReadOnly, out bCancelled, null,
                        EXCEL_OPEN_FILTER);
                }))
                {
                    MessageBox.Show(ParentWindow, PWOfficeAddinImpl.res.LocalizedStrings.Could_not_open_messagebox_text, PWOfficeAddinImpl.res.LocalizedStrings.PW_MessageBox_Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
				// True tells Excel not to run its own Open command.
				cancelDefault = bCancelled;

                if (cancelDefault && (null != sFilePath))
				{					
					// An edit request for a file that is already open read-only is refused.
					// AlreadyOpenAsReadOnly shows the message, and the document is passed to
					// CloseDocumentAndFree.
					if (!bReadOnly)
					{
						if (AlreadyOpenAsReadOnly(sFilePath))
						{
							ExceptionsHandler.RunInTryCatch(delegate
							{
								m_integrator.CloseDocumentAndFree(sFilePath);
							});
							return;
						}
					}
					scopesLogger.ContextInfo("Document opening: " + sFilePath);
					OpenExcelDocument(sFilePath, bReadOnly);
				}
			}
		}

		/// <summary>
		/// Handles WorkbookBeforeClose. With Excel hidden, it closes an idle workbook itself
		/// without saving. With Excel visible, closing a non-PW workbook also closes related
		/// pathless workbooks with saving, and a closing PW document is queued for TimerCallback.
		/// </summary>
		public void OnDocumentBeforeClose(Workbook document, ref bool cancelDefault)
		{
			using (ScopesLogger scopesLogger = new ScopesLogger())
			{
				// Workbooks closed from inside this method raise this event again, and those
				// nested calls return here.
				if (s_handlingBeforeClose)
					return;

				scopesLogger.ContextInfo("Document closing: " + this.WorkbookFullName(document));

				if (!m_application.Visible)
				{
					// autoclose timer for visible = false mode
 					bool bUnsavedDocument = !this.IsWorkbookSaved(document);
					bool bBoundDocument = "" != document.CodeName;
					bool bVisibleDocument = (document.Windows.Count > 0) && (document.Windows[1].Visible);
					bool bEmbedded = this.IsDocumentEmbeded(document);

					// Any one of these keeps Excel's close going untouched. Only a saved, hidden,
					// unbound, non-embedded workbook is closed here.
					if (bVisibleDocument || bBoundDocument || bUnsavedDocument || bEmbedded)
						return;

					// The guard makes the nested BeforeClose return early, and pausing the
					// auto-close timer keeps its tick from closing workbooks during this
					// Close(false).
					s_handlingBeforeClose = true;
					m_documentsAutoCloseTimer.Stop();
					document.Close(false);
					m_documentsAutoCloseTimer.Start();
					s_handlingBeforeClose = false;
					return;
				}

				// With Excel visible the close is never cancelled.
				cancelDefault = false;
				string fileName = this.WorkbookFullName(document);				
				// Set just before each CloseWorkbook call, so related workbooks are always closed
				// with saveChanges true.
				bool bFoundRelatedDocument = false;
				// Excel collections are 1-based. The loop runs from Count down to 1, so closing a
				// workbook does not move the next one to visit into the index just left.
				for (int i = m_application.Workbooks.Count; i >= 1; i--)
				{
					// This applies only when the closing workbook is not a PW document. Another
					// workbook with no path, whose first window is not hidden and whose CodeName
					// is not empty, is closed along with it.
					if (!this.m_integrator.IsProjectWiseDocument(fileName) &&
						(document != m_application.Workbooks[i]) &&
							("" == WorkbookPath(m_application.Workbooks[i])))
					{
						if (m_application.Workbooks[i].Windows.Count > 0
						 && m_application.Workbooks[i].Windows[1].Visible == false)
							continue;

						if ("" == (m_application.Workbooks[i]).CodeName)
						    continue;
					
						bFoundRelatedDocument = true;
						// The guard blocks nested BeforeClose handling. LocalDialogOnCancel makes
						// the next BeforeSave run as re-entered, and CommandHandling_Enabled is
						// forced on for the close and then restored to its previous value.
						s_handlingBeforeClose = true;
						LocalDialogOnCancel   = true;
						bool bCommandHandlingEnabled = CommandHandling_Enabled;
						CommandHandling_Enabled = true;
						this.CloseWorkbook(m_application.Workbooks[i], bFoundRelatedDocument);
						CommandHandling_Enabled = bCommandHandlingEnabled;
						s_handlingBeforeClose = false;
					}
				}

				// A closing PW document is queued with the flag false and m_timer is started.
				// TimerCallback reports it after the workbook has left Workbooks.
				if (m_integrator.IsProjectWiseDocument(fileName))
				{
					m_documentsToReportClosed.Add(new EventsProcessor.FileInformation(fileName, m_application.Caption, false));

					m_timer.Start();

					// remove from Excel program list of recent files
					for (int i = 1; i <= m_application.RecentFiles.Count; i++)
					{
						// Paths are compared case-insensitively. Only the first match is deleted,
						// and the loop breaks before the indices shift.
						if (m_application.RecentFiles[i].Path.ToLower() == fileName.ToLower())
						{
							m_application.RecentFiles[i].Delete();
							break;
						}
					}
				}
				// An embedded workbook leaves command handling off, so a BeforeSave raised for it
				// next takes the !CommandHandling_Enabled branch.
				LocalDialogOnCancel = true;
                CommandHandling_Enabled = !IsDocumentEmbeded(document);
			}
		}

        /// <summary>
        /// An embedded workbook is recognized only by a full name that starts with 'Worksheet in'.
        /// The test is case-sensitive.
        /// </summary>
        private bool IsDocumentEmbeded(Workbook document)
        {
			using (new ScopesLogger())
			{
				return WorkbookFullName(document).StartsWith("Worksheet in");
			}
        }

		/// <summary>
		/// Refreshes the ribbon on each window activation, because the active workbook decides what
		/// IsProjectWiseDocument and the insert checks return.
		/// </summary>
		public void OnWindowActivate(Workbook document, Window window)
		{
			using (new ScopesLogger())
			{
				this.UpdateRibbonCtls();
			}
		}

		/// <summary>
		/// Lets Excel create the workbook and only refreshes the ribbon.
		/// </summary>
		public override void OnNewDocument(Office.IRibbonControl control, ref bool cancelDefault)
		{
			using (new ScopesLogger())
			{
				cancelDefault = false;
				UpdateRibbonCtls();
			}
		}

		/// <summary>
		/// Handles WorkbookBeforeSave. Depending on state, it either lets Excel save and only
		/// queues the path, or replaces the Save As dialog with SaveDocumentAsDlg2, saves through
		/// SaveExcelWorkbook and queues the result. Flags set by OnDocumentSave, OnDocumentClose
		/// and OnDocumentBeforeClose choose the branch, and most exits reset m_bNeedCloseAfterSave
		/// to false.
		/// </summary>
		public void OnDocumentBeforeSave(Workbook document, bool saveAsUI, ref bool cancelDefault)
		{
			using (ScopesLogger scopesLogger = new ScopesLogger())
			{
				// Read once and cleared, so only the first BeforeSave after LocalDialogOnCancel
				// was set sees it.
				bool bReenter = this.LocalDialogOnCancel;
				this.LocalDialogOnCancel = false;

				string filePath = this.WorkbookFullName(document);
				scopesLogger.ContextInfo("Document saving: " + filePath);

				// A final workbook that was never saved, or a read-only PW document while command
				// handling is on, is treated as re-entered. Later, a null path from the dialog
				// then does not cancel Excel's save.
				bool bWorkbookIsFinal = this.WorkbookIsFinal(document) && string.IsNullOrEmpty(WorkbookPath(document));
				bool bIsReadOnlyDoc = m_integrator.IsProjectWiseDocument(filePath) && this.WorkbookIsReadOnly(document);

				if (bWorkbookIsFinal || (bIsReadOnlyDoc && this.CommandHandling_Enabled))
				{
					bReenter = true;
				}
				else if (!this.CommandHandling_Enabled)
				{
					// With command handling off, Excel saves on its own. A PW document is queued
					// as closed with the flag true, unless a plain Save has already passed its
					// prompt.
					if (!m_bReenter)
					{
						if (m_integrator.IsProjectWiseDocument(filePath))
						{
							m_documentsToReportClosed.Add(new EventsProcessor.FileInformation(filePath, m_application.Caption, true));
							m_timer.Start();
						}
					}
					m_bNeedCloseAfterSave = false;
					return;
				}
				this.CommandHandling_SetDefault();

				// A hidden Excel saves without the integrated dialog, and the next BeforeSave is
				// treated as coming from Save As.
				if (!m_application.Visible)
				{
					m_bNeedCloseAfterSave = false;
					m_bSaveAsCmd         = true;
					return;
				}
				this.SetDisplayAlerts(m_bDisplayAlerts);

				// Kept so the original path can be compared with the dialog's result and reported
				// afterwards.
				string startingFilePath = filePath;

				// m_bSaveAsCmd is false only after OnDocumentSave or OnDocumentClose. The
				// read-only prompt runs once per command, because m_bReenter is set right after
				// it.
				if (!m_bSaveAsCmd) // save, save is prohibited
				{
					if (!m_bReenter)
					{
						this.SetDisplayAlerts(false);

						if (this.WorkbookIsReadOnly(document) && !m_bSaveAsCmd && !m_bNeedCloseAfterSave)
						{
							// Answering No cancels Excel's save and drops any pending close.
							if (DialogResult.No == MessageBox.Show(ParentWindow, string.Format(PWOfficeAddinImpl.res.LocalizedStrings.Save_read_only_document,
								Path.GetFileName(filePath)),
								PWOfficeAddinImpl.res.LocalizedStrings.PW_MessageBox_Title,
								MessageBoxButtons.YesNo, MessageBoxIcon.Question))
							{
								cancelDefault = true;
								m_bSaveAsCmd = true;
								m_bNeedCloseAfterSave = false;
								return;
							}
						}
						m_bReenter = true;
					}
					// From here on, the next event for this command counts as Save As.
					m_bSaveAsCmd = true;
				}

				// Without the Save As UI, Excel saves to the existing path. Only a PW document is
				// queued, and TimerCallback reports it once Saved turns true.
				if (!saveAsUI) //save as intercepted
				{
					cancelDefault = false;
					if (!m_integrator.IsProjectWiseDocument(filePath))
					{
						m_bNeedCloseAfterSave = false;
						return; // save as of non-PW document
					}

					m_documentsToReportSaved.Add(filePath);
					
                    m_timer.Start();

                    m_bNeedCloseAfterSave = false;

                    return;
				}

				#region Coose extension list

				// Builds parallel extension and description lists from Excel's Save As filters,
				// skipping the positions in m_lNotSupportedSaveFormatIndex. A filter with several
				// masks keeps only the text before the first comma. For example, a filter whose
				// Extensions read '*.xls, *.xla' becomes '.xls', described as 'Description
				// (*.xls)'.
				List<string> supportedSaveExtensionsList = new List<string>(0);
				List<string> supportedSaveExtensionDescriptionsList = new List<string>(0);

				int nExtractIndex = 1;
				foreach (Microsoft.Office.Core.FileDialogFilter filter in m_application.get_FileDialog(Microsoft.Office.Core.MsoFileDialogType.msoFileDialogSaveAs).Filters)
				{
					if (!m_lNotSupportedSaveFormatIndex.Contains(nExtractIndex))
					{
						string fileMask = filter.Extensions;
						int nComaSymbolIndex = fileMask.IndexOf(',');
						if (0 < nComaSymbolIndex) // Cut 'All release..' mask
							fileMask = fileMask.Substring(0, nComaSymbolIndex);

						supportedSaveExtensionsList.Add(fileMask.Replace("*", ""));
						supportedSaveExtensionDescriptionsList.Add(filter.Description + " (" + fileMask + ")");
					}

					nExtractIndex++;
				}

				string[] strExtensions   = supportedSaveExtensionsList.ToArray();
				string[] strDescriptions = supportedSaveExtensionDescriptionsList.ToArray();

				#endregion

				// For a workbook never saved (FullName equals Name), the starting choice comes
				// from Excel's DefaultSaveFormat. For a saved workbook, it comes from matching the
				// file's extension against the filtered list.
				UInt32 nFormatIndex = FindCurrentSaveFormatIdx(filePath, document.Name, strExtensions);
				// Repeats while the dialog returns a path longer than MAX_FILE_PATH. That path is
				// deleted through m_integrator and the dialog is shown again. An empty or null
				// path ends the loop as a cancel.
				do
				{
					bool cancelled = cancelDefault;
					// If the dialog call throws, an error is shown and Excel's save goes on with
					// cancelDefault as it came in.
					if (null != ExceptionsHandler.RunInTryCatch(delegate
					{
						m_integrator.SaveDocumentAsDlg2(document.Name, ref nFormatIndex,
							ref strExtensions, ref strDescriptions, ref filePath, out cancelled);
					}))
					{
						MessageBox.Show(ParentWindow, PWOfficeAddinImpl.res.LocalizedStrings.Could_not_save_messagebox_text, PWOfficeAddinImpl.res.LocalizedStrings.PW_MessageBox_Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
						return;
					}
					cancelDefault = cancelled;

					// Cancel pressed
					if (string.IsNullOrEmpty(filePath))
					{
						cancelDefault = true;
						break;
					}

					if (EventsProcessor.MAX_FILE_PATH < filePath.Length)
					{
						MessageBox.Show(ParentWindow, PWOfficeAddinImpl.res.LocalizedStrings.Save_filepath_too_long, PWOfficeAddinImpl.res.LocalizedStrings.PW_MessageBox_Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
						ExceptionsHandler.RunInTryCatch(delegate
						{
							m_integrator.DeleteDocument(filePath);
						});
						m_bNeedCloseAfterSave = false;
					}
					else break;
				}
				while (true);

				//if save as under ParenWise controll - succeded
				if (filePath == null && bReenter && cancelDefault)
				{
					// An empty or null path has just forced cancelDefault to true. For a
					// re-entered call, a null path clears it again, so Excel is not told to
					// cancel.
					cancelDefault = false;
				}

				// A null path that is not cancelled means the dialog dealt with the save. If the
				// original file exists on disk, the document is queued as closed with the flag
				// true.
				if (filePath == null)
				{
					if (cancelDefault)
					{
						m_bNeedCloseAfterSave = false;
						return; // "Cancel" button
					}
					else
					{
						if (File.Exists(startingFilePath))
						{
							m_documentsToReportClosed.Add(new EventsProcessor.FileInformation(this.WorkbookFullName(document),
								m_application.Caption, true));
							m_timer.Start();
						}
					}

					m_bNeedCloseAfterSave = false;
					return;
				}

				// An existing target is removed first, so SaveAs writes to a path that no longer
				// exists.
				if (File.Exists(filePath))
					File.Delete(filePath);

				// The chosen index selects the format. If the save fails, the new path is deleted
				// through m_integrator and nothing is queued.
				if (!SaveExcelWorkbook(document, filePath, EXCEL_SAVE_FORMATS[nFormatIndex]))
				{
					ExceptionsHandler.RunInTryCatch(delegate
					{
						m_integrator.DeleteDocument(filePath);
						m_bNeedCloseAfterSave = false;
					});
					return;
				}

				// SaveExcelWorkbook leaves Saved untouched for add-in, PDF and XPS output, and
				// here the new file is queued as closed with the flag true.
				if (Convert.ToInt32(XlFileFormat.xlOpenXMLAddIn) == EXCEL_SAVE_FORMATS[nFormatIndex] ||
					Convert.ToInt32(ExtraSaveFormats.xlPDF) == EXCEL_SAVE_FORMATS[nFormatIndex] ||
					Convert.ToInt32(ExtraSaveFormats.xlXPS) == EXCEL_SAVE_FORMATS[nFormatIndex])
				{
					// Simply deliting tmp document
					m_documentsToReportClosed.Add(new EventsProcessor.FileInformation(filePath, m_application.Caption, true));
					m_timer.Start();
				}
				else if (File.Exists(startingFilePath))
				{
					// When the original file exists, a pending close queues both the old and the
					// new path as closed. Otherwise the new path is queued as saved-as together
					// with the original path, so OnDocumentSavedAs can close the original
					// afterwards.
					if (m_bNeedCloseAfterSave){
						m_documentsToReportClosed.Add(new EventsProcessor.FileInformation(startingFilePath, m_application.Caption, false));
						m_documentsToReportClosed.Add(new EventsProcessor.FileInformation(filePath, m_application.Caption, false));
					}
					else
						m_documentsToReportSavedAs.Add(new EventsProcessor.FileInformation(filePath, m_application.Caption, false, startingFilePath));
					
					m_timer.Start();
				}
				else
				{
					// With no original file on disk, as for a new workbook, only a pending close
					// queues anything.
					if (m_bNeedCloseAfterSave){
						m_documentsToReportClosed.Add(new EventsProcessor.FileInformation(filePath, m_application.Caption, false));
						m_timer.Start();
					}
				}

				m_bNeedCloseAfterSave = false;				
				// The MRU entry records the workbook's read-only state as it stands after the
				// save.
				this.AddDocumentToPWMRU(filePath, document.Name, this.WorkbookIsReadOnly(document));
				this.UpdateRibbonCtls();
			}
		}

		/// <summary>
		/// For a workbook never saved (path equals name), returns the position of Excel's
		/// DefaultSaveFormat in EXCEL_SAVE_FORMATS. Otherwise returns the position of the file's
		/// extension in arrExtensions, compared case-insensitively. For example, 'C:\a\b.xls'
		/// against {'.xlsx','.xlsm','.xlsb','.xls'} gives 3. With no match the result is
		/// EXCEL_DEFAULT_FORMAT.
		/// </summary>
		private UInt32 FindCurrentSaveFormatIdx(string sFilePath, string sDocName, string[] arrExtensions)
		{
			using (new ScopesLogger())
			{
				if (sFilePath == sDocName)
				{
					for (UInt32 i = 0; i < EXCEL_SAVE_FORMATS.Length; ++i)
					if (EXCEL_SAVE_FORMATS[i] == Convert.ToInt32(m_application.DefaultSaveFormat))
						return i;
				}
				else
				{
					UInt32 nExtList = 0;
					foreach (string sExt in arrExtensions)
					{
						if (Path.GetExtension(sFilePath).ToLower() == sExt.ToLower())
							return nExtList;
						++nExtList;
					}
				}
				return EXCEL_DEFAULT_FORMAT;
			}
		}

		/// <summary>
		/// Turns Save into the integrated Save As. It marks the next BeforeSave as coming from
		/// Save, clears the re-entry and pending-close flags, and runs Excel's Save As control
		/// through ExecuteSaveAs. cancelDefault is not changed.
		/// </summary>
		public override void OnDocumentSave(Office.IRibbonControl control, ref bool cancelDefault)
		{
			using (new ScopesLogger())
			{
				SetDisplayAlerts(true);
				m_bSaveAsCmd = false;
				m_bReenter = false;
				m_bNeedCloseAfterSave = false;
				this.ExecuteSaveAs();
			}
		}

		/// <summary>
		/// Lets Excel's own Save As run with command handling on and re-entry cleared, so a
		/// BeforeSave that follows reaches the integrated dialog.
		/// </summary>
		public override void OnDocumentSaveAs (Office.IRibbonControl control, ref bool cancelDefault)
		{
			using (new ScopesLogger())
			{
				CommandHandling_Enabled = true;
				cancelDefault = false;
				m_bReenter = false;
			}
		}

		protected override void OnDocumentProperties(Office.IRibbonControl control, ref bool cancelDefault)
		{
			using (new ScopesLogger())
			{
				// Seeded with cancelDefault, so a dialog call that throws leaves cancelDefault
				// unchanged.
				bool bCancelled = cancelDefault;
				ExceptionsHandler.RunInTryCatch(delegate
				{
					m_integrator.PropertiesDlg(WorkbookFullName(m_application.ActiveWorkbook), out bCancelled);
				});
				cancelDefault = bCancelled;
			}
		}

		/// <summary>
		/// Reports a plain save to m_integrator. A failing call returns before the ribbon update
		/// and the log line.
		/// </summary>
		private void OnDocumentSaved(string documentPath)
		{
			using (ScopesLogger scopesLogger = new ScopesLogger().ParamTrace("documentPath", documentPath))
			{
				if (null != ExceptionsHandler.RunInTryCatch(delegate
				{
					m_integrator.SaveDocument(documentPath);
				}))
				{
					return;
				}

				UpdateRibbonCtls();
				scopesLogger.ContextInfo("Document saved: " + documentPath);
			}
		}

		/// <summary>
		/// Reports the new path. If the original path was a PW document, the original is then
		/// closed with CloseDocument(path, 1). A failure at either step skips the ribbon update.
		/// </summary>
		private void OnDocumentSavedAs(string documentPath, string origDocumentPath)
		{
			using (ScopesLogger scopesLogger = new ScopesLogger().ParamTrace("documentPath", documentPath))
			{
				if (null != ExceptionsHandler.RunInTryCatch(delegate
				{
					m_integrator.DocumentSavedAs(documentPath);
				}))
				{
					return;
				}

				if (!string.IsNullOrEmpty(origDocumentPath) && m_integrator.IsProjectWiseDocument(origDocumentPath))			
				{
					if (null != ExceptionsHandler.RunInTryCatch(delegate
					{
						m_integrator.CloseDocument(origDocumentPath, 1);
					}))
					{
						return;
					}
				}

				UpdateRibbonCtls();
				scopesLogger.ContextInfo("Document saved as: " + documentPath);
			}
		}

		/// <summary>
		/// Reports the close to m_integrator, then refreshes the ribbon and resets command
		/// handling. A failing call skips both.
		/// </summary>
		private void OnDocumentClosed(string documentPath)
		{
			using (ScopesLogger scopesLogger = new ScopesLogger().ParamTrace("documentPath", documentPath))
			{
				if (null != ExceptionsHandler.RunInTryCatch(delegate
				{
					m_integrator.CloseDocument(documentPath, 1);
				}))
				{
					return;
				}

				UpdateRibbonCtls();
				CommandHandling_SetDefault();
				scopesLogger.ContextInfo("Document closed: " + documentPath);
			}
		}

		/// <summary>
		/// Opens a document by name through m_integrator, which returns the local path and may
		/// change readOnly. An empty or null path ends the call. A read-only copy already open
		/// blocks an edit request, as in OnDocumentOpen.
		/// </summary>
		public override void Open(string documentName, bool readOnly, bool byDDE = false)
        {
			using (ScopesLogger scopesLogger = new ScopesLogger().ParamTrace("documentName", documentName))
			{
                string filePath = "";
				if (null != ExceptionsHandler.RunInTryCatch(delegate
				{
					m_integrator.OpenDocument(documentName, out filePath, ref readOnly);
				}))
				{
					return;
				}

                if (filePath != null && filePath.Length != 0)
				{
                    // DoEvents keeps the UI thread processing messages until IsPossibleToOpenFile
                    // reports the Open button enabled. A hidden Excel skips the wait.
                    while (m_application.Visible && !IsPossibleToOpenFile())
						System.Windows.Forms.Application.DoEvents();

					// An earlier deferred open is dropped. The DDE fields hold only the latest
					// document.
					m_DDEdocumentOpenTimer.Stop();

                    // If an activation window exists, the open is handed to
                    // DocumentDDEOpenTimer_Tick, which retries every 200 ms.
                    IntPtr hwnd = NativeMethods.FindWindowEx(IntPtr.Zero, IntPtr.Zero, ACTIVATION_WND_CLASSNAME, null);
					if (IntPtr.Zero != hwnd)
					{
						// NUI dialog is open

						m_DDEdocumentName       = filePath;
						m_DDEdocumentreadOnly   = readOnly;

						m_DDEdocumentOpenTimer.Start();

						return;
					}

                    bool bEditDDE = byDDE;
                    if (byDDE)
                        bEditDDE = false;

                    if (!readOnly)
                    {
                        if (AlreadyOpenAsReadOnly(filePath))
                        {
                            ExceptionsHandler.RunInTryCatch(delegate
                            {
                                m_integrator.CloseDocumentAndFree(filePath);
                            });

                            return;
                        }
                    }

                    OpenExcelDocument(filePath, readOnly, bEditDDE);
				}
			}
		}

		/// <summary>
		/// If the MRU path is already open (full names compared case-insensitively), that workbook
		/// is activated and its MRU entry refreshed. Otherwise the document is opened by odmaId
		/// through Open.
		/// </summary>
		protected override void OpenMRUItem(string odmaId, string filePath, bool readOnly)
		{
			using (ScopesLogger scopesLogger = new ScopesLogger().ParamTrace("odmaId", odmaId).ParamTrace("filePath", filePath))
			{
				if (null != filePath && 0 < filePath.Length)
				{
					for (int i = 1; i <= m_application.Workbooks.Count; i++)
					{
						Workbook workbook = m_application.Workbooks[i];
						string localFilePath = WorkbookFullName(workbook);
						if (localFilePath.ToLower() == filePath.ToLower())
						{
                            CultureInfo originalThreadCurrentCulture =
                                System.Threading.Thread.CurrentThread.CurrentCulture;
                            try
                            {
                                System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                                workbook.Activate();
                            }
                            finally
                            {
                                System.Threading.Thread.CurrentThread.CurrentCulture = originalThreadCurrentCulture;
                            }                            
							AddDocumentToPWMRU(localFilePath, workbook.Name, WorkbookIsReadOnly(workbook));
							return;
						}
					}
				}
				scopesLogger.ContextInfo("Document opening: " + odmaId);
				Open(odmaId, readOnly);
			}
		}

        /// <summary>
        /// Brings Excel's main window to the front and sends Escape. SendWait and DoEvents let the
        /// key be processed before the caller goes on.
        /// </summary>
        public override void CloseBackstage()
        {
            using (new ScopesLogger())
            {
                NativeMethods.SetForegroundWindow(new IntPtr(m_application.Hwnd));
                System.Windows.Forms.SendKeys.SendWait("{ESC}");
                System.Windows.Forms.Application.DoEvents();
            }
        }

		/// <summary>
		/// Opens a local file in Excel. On success it notifies m_integrator, records the feature
		/// and adds the file to the MRU list. Failures with a known cause show a message and call
		/// CloseDocument(filePath, 1). Other COM errors are rethrown after the culture has been
		/// restored.
		/// </summary>
		private void OpenExcelDocument(string filePath, bool readOnly, bool skipBkStageClose = false)
		{
			using (ScopesLogger scopesLogger = new ScopesLogger().ParamTrace("filePath", filePath))
			{
				object objReadOnly          = readOnly;
				object objMissing           = Missing.Value;
				object objFalse             = false;
				Workbook wb                 = null;
				CultureInfo oOriginalCul    = Thread.CurrentThread.CurrentCulture;

				try
				{
                    if (!skipBkStageClose)
                        CloseBackstage();

					// A hidden Excel is made visible before the workbook is opened.
					if (!m_application.Visible)
						m_application.Visible = true;

					Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

					// ReadOnly comes from the caller, and AddToMru, the thirteenth argument, is
					// false, so Excel's own recent list is not touched. This class keeps its own
					// MRU through AddDocumentToPWMRU.
					wb = m_application.Workbooks.Open(filePath, objMissing, objReadOnly, objMissing, objMissing, objMissing, objMissing, objMissing, objMissing, objMissing, objMissing, objMissing, objFalse, objMissing, objMissing);

					if (null == wb)
					{						
						// Here is a bug in Excel. When try to open a document with the same name as
						// already opened it shows system alert popup two times and after that
						// returns null.
						foreach (Workbook openedwb in m_application.Workbooks)
						{							
							string curFile = openedwb.FullName;
							if (Path.GetFileName(curFile).ToLower() == Path.GetFileName(filePath).ToLower())
							{
								MessageBox.Show(PWOfficeAddinImpl.res.LocalizedStrings.Excel_cannot_open_two_workbooks_with_the_same_name, PWOfficeAddinImpl.res.LocalizedStrings.PW_MessageBox_Title, MessageBoxButtons.OK, MessageBoxIcon.Error);

								ExceptionsHandler.RunInTryCatch(delegate
								{
									m_integrator.CloseDocument(filePath, 1);
								});

								return;
							}
						}
                        MessageBox.Show(PWOfficeAddinImpl.res.LocalizedStrings.Could_not_open_messagebox_text, PWOfficeAddinImpl.res.LocalizedStrings.PW_MessageBox_Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
						ExceptionsHandler.RunInTryCatch(delegate
						{
							m_integrator.CloseDocument(filePath, 1);
						});
						return;
					}

					// activating window
					wb.Windows[1].Activate();
					// Setting Visible also shows a workbook whose first window opened hidden.
					wb.Windows[1].Visible = true;
				}
				catch (COMException ex)
				{
					Thread.CurrentThread.CurrentCulture = oOriginalCul;
					// Only UNSPECIFIED_ERROR_EXCEL is handled here. Its message is replaced by the
					// generic text when it contains StringErrorTemplate, and is shown as it is
					// otherwise.
					if (UNSPECIFIED_ERROR_EXCEL != ex.ErrorCode)
						throw; // default

                    if(ex.Message.Contains(StringErrorTemplate))
					MessageBox.Show(PWOfficeAddinImpl.res.LocalizedStrings.Could_not_open_messagebox_text, PWOfficeAddinImpl.res.LocalizedStrings.PW_MessageBox_Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    else
					MessageBox.Show(ex.Message, ex.Source, MessageBoxButtons.OK, MessageBoxIcon.Error);

					ExceptionsHandler.RunInTryCatch(delegate
					{
						m_integrator.CloseDocument(filePath, 1);
					});

					return;
				}
				finally
				{
					Thread.CurrentThread.CurrentCulture = oOriginalCul;
				}

				// successfully opened
				string sDocTitle = "";
				// Runs only after Excel has opened the file. If DocumentOpened throws, the
				// workbook stays open but is neither recorded nor added to the MRU.
				if (null != ExceptionsHandler.RunInTryCatch(delegate
				{
					m_integrator.DocumentOpened(filePath, readOnly, out sDocTitle);// Document Opened event
				}))
				{
					return;
				}

				this.RecordFeature("open", filePath);

				scopesLogger.ContextInfo("Document opened: " + filePath);
                this.AddDocumentToPWMRU(filePath, wb.Name, this.WorkbookIsReadOnly(wb));

				UpdateRibbonCtls();
			}
		}

		/// <summary>
		/// Reads Final under en-US culture. The caller's culture is restored even when the read
		/// throws, and the exception propagates.
		/// </summary>
		private bool WorkbookIsFinal(Workbook workbook)
		{
			using (new ScopesLogger())
			{
				bool isFinal = false;
				CultureInfo originalThreadCurrentCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
				try
				{
					System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
					isFinal = workbook.Final;
				}
				finally
				{
					System.Threading.Thread.CurrentThread.CurrentCulture = originalThreadCurrentCulture;
				}
				return isFinal;
			}
		}

		/// <summary>
		/// Reads ReadOnly under en-US culture. The caller's culture is restored in finally, and
		/// exceptions propagate.
		/// </summary>
		private bool WorkbookIsReadOnly(Workbook workbook)
		{
			using (new ScopesLogger())
			{
				bool isReadOnly = false;
				CultureInfo originalThreadCurrentCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
				try
				{
					System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
					isReadOnly = workbook.ReadOnly;
				}
				finally
				{
					System.Threading.Thread.CurrentThread.CurrentCulture = originalThreadCurrentCulture;
				}
				return isReadOnly;
			}
		}

		/// <summary>
		/// Returns FullName read under en-US culture. For a workbook never saved it equals Name,
		/// which FindCurrentSaveFormatIdx relies on.
		/// </summary>
		private string WorkbookFullName(Workbook workbook)
		{
			using (new ScopesLogger())
			{
				string sFullName = workbook.Name;
				CultureInfo originalThreadCurrentCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
				try
				{
					System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
					sFullName = workbook.FullName;
				}
				finally
				{
					System.Threading.Thread.CurrentThread.CurrentCulture = originalThreadCurrentCulture;
				}
				return sFullName;
			}
		}

		/// <summary>
		/// Returns Path, which is empty for a workbook never saved. Several checks in this class
		/// use that empty value to spot new or helper workbooks.
		/// </summary>
		private string WorkbookPath(Workbook workbook)
		{
			string result = "";
			CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;

			try
			{
				System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
				result = workbook.Path;
			}
			finally
			{
				System.Threading.Thread.CurrentThread.CurrentCulture = culture;
			}

			return result;
		}

		/// <summary>
		/// Unlike the other readers, this one swallows exceptions and returns false, so a workbook
		/// whose Saved cannot be read counts as having unsaved changes.
		/// </summary>
		private bool IsWorkbookSaved(Workbook workbook)
		{
			bool result = false;
			CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;

			try
			{
				System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
				result = workbook.Saved;
			}
			catch (Exception)
			{
			}
			finally
			{
				System.Threading.Thread.CurrentThread.CurrentCulture = culture;
			}

			return result;
		}

		/// <summary>
		/// Closes the workbook with the given saveChanges and Missing file name and routing. An
		/// AccessViolationException from Close is swallowed, and other exceptions propagate.
		/// </summary>
		private void CloseWorkbook(Workbook workbook, bool saveChanges)
		{
			using (new ScopesLogger())
			{
				object objSaveChanges = saveChanges;
				object objMissing = Missing.Value;
				CultureInfo originalThreadCurrentCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
				try
				{
					System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
					workbook.Close(objSaveChanges, objMissing, objMissing);
				}
				catch (System.AccessViolationException)	{
				}
				finally
				{
					System.Threading.Thread.CurrentThread.CurrentCulture = originalThreadCurrentCulture;
				}
			}
		}

		/// <summary>
		/// Sets DisplayAlerts under en-US culture and restores the caller's culture in finally.
		/// </summary>
		private void SetDisplayAlerts(bool bDisplayAlerts)
		{
			using (new ScopesLogger())
			{
				CultureInfo originalThreadCurrentCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
				try
				{
					System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
					m_application.DisplayAlerts = bDisplayAlerts;
				}
				finally
				{
					System.Threading.Thread.CurrentThread.CurrentCulture = originalThreadCurrentCulture;
				}
			}
		}

		/// <summary>
		/// Saves to fileName in the given format and returns false after showing and logging any
		/// exception. Excel events are off during the save, so this save raises no BeforeSave back
		/// into this class. Events are turned on again in finally.
		/// </summary>
		private bool SaveExcelWorkbook(Workbook workbook, string fileName, int saveFormat)
		{
			using (new ScopesLogger().ParamTrace("fileName", fileName)) {

                bool result = true;
                object objMissing = Missing.Value;
                object objFalse = false;

                CultureInfo originalThreadCurrentCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
                System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

                try {
					m_application.EnableEvents = false;
					// AccessMode is xlNoChange and AddToMru, the ninth argument, is false.
					workbook.SaveAs(fileName, saveFormat, objMissing, objMissing, objMissing, objMissing,
					               XlSaveAsAccessMode.xlNoChange, objMissing, objFalse, objMissing, objMissing, objMissing);
					// Saved is forced to true except for add-in, PDF and XPS output, where the
					// workbook itself was not written.
					if (Convert.ToInt32(XlFileFormat.xlOpenXMLAddIn) != saveFormat
					 && Convert.ToInt32(ExtraSaveFormats.xlPDF) != saveFormat
					 && Convert.ToInt32(ExtraSaveFormats.xlXPS) != saveFormat)
						workbook.Saved = true;
					// A PW target also gets UpdateServerCopy. If that call throws, the save counts
					// as failed.
					if (m_integrator.IsProjectWiseDocument(fileName))
						m_integrator.UpdateServerCopy(fileName, false);
				}
                catch (Exception ex) {
                    result = false;
					MessageBox.Show(ex.Message, ex.Source, MessageBoxButtons.OK, MessageBoxIcon.Error);
					ScopesLogger.WriteErrorException(ex, "Exception on Workbook.SaveAs");
				}finally {
                    System.Threading.Thread.CurrentThread.CurrentCulture =  originalThreadCurrentCulture;
					m_application.EnableEvents = true;
                }
                return result;
            }
		}

		/// <summary>
		/// Inserts a file chosen in m_integrator's insert dialog into the active sheet.
		/// InsertPictureFromPW places it as a picture at the active cell; any other control id
		/// embeds it as an OLE object.
		/// </summary>
		protected override void OnPWInsertDocument(Office.IRibbonControl control, ref bool cancelDefault)
        {
			using (ScopesLogger scopesLogger = new ScopesLogger())
            {
				// The insert is refused while no workbook is active or the Open button is
				// disabled.
				if (!this.IsPossibleToInsertObject())
				{
					string sDialogTitle = control.Id == "InsertPictureFromPW"
											? PWOfficeAddinImpl.res.LocalizedStrings.Insert_Picture_dialog_title 
											: PWOfficeAddinImpl.res.LocalizedStrings.Insert_Object_dialog_title;
					MessageBox.Show(ParentWindow, PWOfficeAddinImpl.res.LocalizedStrings.Cannot_perform_the_action_right_now, sDialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}

                Worksheet currentSheet = (Worksheet)m_application.ActiveSheet;
				string path = "";
                bool dlgCancelDefault = false;

				string dialogTitle = control.Id == "InsertPictureFromPW"
												? PWOfficeAddinImpl.res.LocalizedStrings.Insert_Picture_dialog_title
												: PWOfficeAddinImpl.res.LocalizedStrings.Insert_Object_dialog_title;					
				if (null != ExceptionsHandler.RunInTryCatch(delegate
				{
					m_integrator.InsertFileDlgEx(ref path, ref dlgCancelDefault, dialogTitle, EventsProcessor.ODMA_OPENDLG_NOOPENFROMDISK);
				}))
				{
					MessageBox.Show(ParentWindow, PWOfficeAddinImpl.res.LocalizedStrings.Insert_operation_failed, PWOfficeAddinImpl.res.LocalizedStrings.PW_MessageBox_Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}

				CultureInfo culture = Thread.CurrentThread.CurrentCulture;
				bool displayAlerts = true;

				try
				{
					Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

					// DisplayAlerts is switched on for the insert, and finally restores its
					// earlier value together with the culture.
					displayAlerts = this.m_application.DisplayAlerts;
					this.m_application.DisplayAlerts = true;

					// Both a non-empty path and a true dlgCancelDefault are needed before anything
					// is inserted.
					if (!string.IsNullOrEmpty(path) && dlgCancelDefault)
					{
						scopesLogger.ContextInfo("Document inserting: " + path);
						// Trailing NUL characters are trimmed from the returned path.
						path = path.TrimEnd((char)0);
						this.RecordFeature("insert", path);

						switch (control.Id)
						{
                            case "InsertPictureFromPW":
								{
                                    // If the active cell cannot be read, the picture goes to the
                                    // sheet's top-left corner at (0, 0).
                                    float top = 0.0f;
                                    float left = 0.0f;
                                    try
								    {
									    object cellTop = this.m_application.ActiveCell.Top;
									    object cellLeft = this.m_application.ActiveCell.Left;
									    top = Convert.ToSingle(cellTop);
									    left = Convert.ToSingle(cellLeft);
								    }
								    catch (Exception)
								    {
								    }

									// The picture is embedded, not linked (LinkToFile false,
									// SaveWithDocument true) and added at zero size. Scaling
									// height and width by 1 relative to the original then gives it
									// its natural size.
									Microsoft.Office.Interop.Excel.Shape pic = currentSheet.Shapes.AddPicture(path, Microsoft.Office.Core.MsoTriState.msoFalse, Microsoft.Office.Core.MsoTriState.msoTrue, left, top, 0.0f, 0.0f);
                                    object scaleFrom = Microsoft.Office.Core.MsoScaleFrom.msoScaleFromTopLeft;
									pic.ScaleHeight(1.0f, Microsoft.Office.Core.MsoTriState.msoTrue, scaleFrom);
									pic.ScaleWidth (1.0f, Microsoft.Office.Core.MsoTriState.msoTrue, scaleFrom);
                                    // The Shape wrapper is released at once, because nothing here
                                    // keeps it.
                                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pic);
                                    break;
                                }
							default:
								{
									object vObjPath = path;
									object vLink    = false;
									object vDispAsIcon = false;
									object missingObject = Type.Missing;

									// The file is embedded, not linked, shown as content rather
									// than as an icon, and placed at Excel's default position and
									// size.
									currentSheet.Shapes.AddOLEObject(
											missingObject, vObjPath, vLink, vDispAsIcon, missingObject, missingObject,
											missingObject, missingObject, missingObject, missingObject, missingObject);
									// CloseTmpOLEDocDocuments will treat an open workbook with
									// this lower-cased name as temporary and close it.
									m_insertedDocuments.Add(System.IO.Path.GetFileName(path).ToLower());
								}
								break;
                        }
						scopesLogger.ContextInfo("Document inserted: " + path);
					}
				}
				finally
				{
					Thread.CurrentThread.CurrentCulture = culture;
					this.m_application.DisplayAlerts = displayAlerts;
				}
			}
		}

		/// <summary>
		/// Returns false when no workbook is active. Otherwise it asks m_integrator about the
		/// active workbook's full name.
		/// </summary>
		public override bool IsProjectWiseDocument()
        {
			using (new ScopesLogger())
			{
				if (null == m_application.ActiveWorkbook)
					return false;
                return m_integrator.IsProjectWiseDocument(WorkbookFullName(m_application.ActiveWorkbook));
            }
        }

        /// <summary>
        /// Follows the enabled state of the cached Open button, but only when a workbook is active.
        /// </summary>
        protected override bool IsPossibleToInsertObject()
        {
            if (null == m_application.ActiveWorkbook)
				return false;
			else {
				try
				{
				if (m_fileOpenMnuBtn.Enabled)
						return true;
				}
				catch (COMException ex)
				{
					// On the 'not found' error the button is looked up again and read once more.
					// Any other COM error gives false.
					if (-2146827864 == ex.ErrorCode) // "Element is not found" (very usual)
					{
						InitFileOPenMenuButton();
						if (m_fileOpenMnuBtn.Enabled)
							return true;
					}
				}
                return false;
            }
        }

		/// <summary>
		/// Returns false when no workbook is active; otherwise returns the active workbook's Final
		/// flag, read without the culture switch.
		/// </summary>
		protected override bool IsDocumentMarkedFinal()
		{
			using (new ScopesLogger())
			{
				if (null == m_application.ActiveWorkbook)
					return false;
                return m_application.ActiveWorkbook.Final;
            }
        }

		/// <summary>
		/// Same check as IsPossibleToInsertObject, but without requiring an active workbook. Open
		/// uses it to wait until opening can proceed.
		/// </summary>
		protected override bool IsPossibleToOpenFile()
        {
			using (new ScopesLogger())
            {
				try
				{
					if (m_fileOpenMnuBtn.Enabled)
					{
						return true;
					}
				}
				catch (COMException ex)
				{
					if (-2146827864 == ex.ErrorCode) // "Element is not found" (very usual)
					{
						InitFileOPenMenuButton();
						if (m_fileOpenMnuBtn.Enabled)
							return true;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Allows upgrading only for the active PW workbook that has no password and is stored in
		/// an OpenXML workbook, template or add-in format, in strict OpenXML, or in OpenDocument
		/// format.
		/// </summary>
		protected override bool IsPossibleToUpgradeAttributes()
		{
			if (!this.IsProjectWiseDocument())
				return false;

            if (null == m_application.ActiveWorkbook)
				return false;

			if (m_application.ActiveWorkbook.HasPassword)
				return false;

			if (XlFileFormat.xlOpenDocumentSpreadsheet != m_application.ActiveWorkbook.FileFormat &&
				m_application.ActiveWorkbook.FileFormat != XlFileFormat.xlOpenDocumentSpreadsheet &&
				m_application.ActiveWorkbook.FileFormat != XlFileFormat.xlOpenXMLAddIn &&
				m_application.ActiveWorkbook.FileFormat != (XlFileFormat)ExtraSaveFormats.xlOpenXMLStrictWorkbook &&
				m_application.ActiveWorkbook.FileFormat != XlFileFormat.xlOpenXMLTemplate &&
				m_application.ActiveWorkbook.FileFormat != XlFileFormat.xlOpenXMLTemplateMacroEnabled &&
				m_application.ActiveWorkbook.FileFormat != XlFileFormat.xlOpenXMLWorkbook &&
				m_application.ActiveWorkbook.FileFormat != XlFileFormat.xlOpenXMLWorkbookMacroEnabled)
                        return false;

            return true;
		}

		/// <summary>
		/// Invalidates the PW ribbon controls so their callbacks run again, then refreshes the
		/// title block ribbon.
		/// </summary>
		protected override void UpdateRibbonCtls()
		{
			using (new ScopesLogger())
			{
				Office.IRibbonUI ribbon = m_parent.GetRibbonUI();
				if (null == ribbon)
				{
					return; // parent may have been closed
				}
				ribbon.InvalidateControl("PWIntegrationSwitch");
				ribbon.InvalidateControl("PWDocumentProperties");
				ribbon.InvalidateControl("InsertPictureFromPW");
				ribbon.InvalidateControl("InsertObjectFromPW");
				ribbon.InvalidateControl("UpgradeAttributes");
				ribbon.InvalidateControl("PWMRUdynMenu");
				m_parent.UpdateTitleblockRibbon();
			}
		}

		/// <summary>
		/// Keeps closing the workbook at index 1, without saving, until none remain. The first
		/// exception ends the loop and is swallowed, so some workbooks can remain open.
		/// </summary>
		private void CloseWorkbooks()
		{
			using (new ScopesLogger())
			{
				CultureInfo originalThreadCurrentCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
                try
				{
					System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
					while (m_application.Workbooks.Count != 0)
					{
						object objIndex = 1;
						object objFalse = false;
						object objMissing = Missing.Value;
						Workbook workbook = m_application.Workbooks.get_Item(objIndex);
						workbook.Close(objFalse, objMissing, objMissing);
					}
				}
				catch (Exception)
				{
				}
				finally
				{
					System.Threading.Thread.CurrentThread.CurrentCulture = originalThreadCurrentCulture;
				}
			}
		}

		/// <summary>
		/// Marks shutdown, which stops TimerCallback from rescheduling, stops three timers and
		/// closes every workbook without saving.
		/// </summary>
		public override void OnBeginShutdown()
		{
			using (new ScopesLogger())
			{
				m_isAppShuttingDown = true;
				m_timer.Stop();
				this.m_oleTmpDocCollectorTimer.Stop();
				this.m_uiUpdateTimer.Stop();

				// prevent 'save changes' dialog bieing shown
				CloseWorkbooks();
			}
		}

		/// <summary>
		/// Refreshes the ribbon for the newly active workbook.
		/// </summary>
		private void WorkbookActivate(Workbook Wb)
		{
			using (new ScopesLogger())
			{
				UpdateRibbonCtls();
			}
		}

		/// <summary>
		/// Starts a 10 ms one-shot timer, so the forced collection in CloseVBAProjectsTimer_Tick
		/// runs on a later message, after this event handler has returned.
		/// </summary>
		private void WorkbookDeactivate(Workbook Wb)
		{
			using (new ScopesLogger())
			{
				if (m_closeVBAProjectsTimer == null)
				{
					m_closeVBAProjectsTimer = new System.Windows.Forms.Timer();
					m_closeVBAProjectsTimer.Interval = 10;
					m_closeVBAProjectsTimer.Tick += new EventHandler(CloseVBAProjectsTimer_Tick);
				}
				m_closeVBAProjectsTimer.Start();
			}
		}

		/// <summary>
		/// Two collect-and-wait rounds: the first runs finalizers of unreachable COM wrappers, and
		/// the second collects whatever those finalizers released.
		/// </summary>
		private void CloseVBAProjectsTimer_Tick(object sender, EventArgs e)
		{
			using (new ScopesLogger())
			{
				m_closeVBAProjectsTimer.Stop();

				// workbook not released AutoOpen macro module, which may not work afterwards
				GC.Collect();
				GC.WaitForPendingFinalizers();
				GC.Collect();
				GC.WaitForPendingFinalizers();
			}
		}

		/// <summary>
		/// Tears down in this order: keyboard hook, WorkbookDeactivate, the other events, the
		/// cached button, one last TimerCallback pass, the timers, and then the add-in and
		/// Application COM references.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (_disposed)
				return;

			if (disposing)
			{
				using (new ScopesLogger())
				{

					this.m_keyboardHook.Dispose();
					m_application.WorkbookDeactivate -= m_workbookDeactivateEventHandler;

					EnableEvents(false);

					if (null != m_fileOpenMnuBtn) {
						Marshal.ReleaseComObject(m_fileOpenMnuBtn);
						m_fileOpenMnuBtn = null;
					}

					// The last pass reports whatever is still queued while m_application is still
					// set.
					TimerCallback(null, null);
					m_timer.Stop();
					if (null != m_oleTmpDocCollectorTimer)
					{
						m_oleTmpDocCollectorTimer.Dispose();
						m_oleTmpDocCollectorTimer = null;
					}
					if (null != m_uiUpdateTimer)
					{
						m_uiUpdateTimer.Dispose();
						m_uiUpdateTimer = null;
					}
					if (null != m_DDEdocumentOpenTimer)
					{
						m_DDEdocumentOpenTimer.Stop();
						m_DDEdocumentOpenTimer.Dispose();
						m_DDEdocumentOpenTimer = null;
					}

					if (null != m_application)
					{
						// Disconnect: PW Addin
						object vAddInProgId = m_parent.GetAddinProgId();
						Office.COMAddIns comAddIns = m_application.COMAddIns;
						// The ProgID is passed by ref to Item. The add-in's Object and both
						// collection wrappers are released before the Application itself.
						Office.COMAddIn pwAddIn = comAddIns.Item(ref vAddInProgId);
						Marshal.ReleaseComObject(pwAddIn.Object);
						Marshal.ReleaseComObject(pwAddIn);
						Marshal.ReleaseComObject(comAddIns);

						Marshal.ReleaseComObject(m_application);
						m_application = null;
					}

					if( null != m_closeVBAProjectsTimer)
					{
						m_closeVBAProjectsTimer.Dispose();
					}

					if( null != m_documentsAutoCloseTimer)
					{
						m_documentsAutoCloseTimer.Dispose();
					}
					// Collects so that the released COM wrappers are finalized now.
					GC.Collect();
				}
			}
			base.Dispose(disposing);
			// Set only after base.Dispose, so any later call returns at the top.
			_disposed = true;
		}

        /// <summary>
        /// Returns the same parsed ribbon resource whatever ribbonID is passed.
        /// </summary>
        public override string CustomRibbonUI(string ribbonID)
        {
			using (new ScopesLogger())
			{
				return m_resManager.GetParsedString("Microsoft_Excel_Workbook_16");
			}
		}

		/// <summary>
		/// Drains the three report lists on each m_timer tick. Exceptions are swallowed, and
		/// finally restarts the timer unless every list is empty or Excel is shutting down, so an
		/// entry that is not ready is tried again.
		/// </summary>
		public override void TimerCallback(object source, EventArgs e)
		{
			using (new ScopesLogger())
			{
				bool bStartnewTimer = true;
				try
				{
					// Stopped for the length of the pass, so a pass that pumps messages cannot
					// start another one.
					this.m_timer.Stop();

					foreach (Workbook document in m_application.Workbooks)
					{
						string documentName = this.WorkbookFullName(document);

						// The break after RemoveAt keeps the index valid, and limits each workbook
						// to one reported save per pass.
						for (int i = 0; i < m_documentsToReportSaved.Count; i++)
						{
							string savedDocName = m_documentsToReportSaved[i];
							if (savedDocName.ToLower() == this.WorkbookFullName(document).ToLower())
							{
								if (this.IsWorkbookSaved(document))
								{
									m_documentsToReportSaved.RemoveAt(i);
									this.OnDocumentSaved(savedDocName);
									break;
								}
							}
						}

						for (int i = 0; i < m_documentsToReportSavedAs.Count; i++)
						{
							string savedDocName = m_documentsToReportSavedAs[i].fileName;
							string origFileName = m_documentsToReportSavedAs[i].origFileName;
							if (savedDocName.ToLower() == documentName.ToLower())
							{
								if (this.IsWorkbookSaved(document) &&
		    						WorkbookFullName(m_application.ActiveWorkbook) == documentName)
								{
									if (NativeMethods.IsWindowEnabled(m_documentsToReportSavedAs[i].hWnd))
									{
										// Opening the original for ReadWrite with FileShare.Read
										// fails while another handle on the file conflicts. The
										// exception ends this pass through the outer catch, and
										// the entry is tried again on the next tick.
										FileStream fStream = File.Open(origFileName, FileMode.Open, FileAccess.ReadWrite,
											FileShare.Read);
										if (null != fStream)
										{
											fStream.Close();
											m_documentsToReportSavedAs.RemoveAt(i);
											this.OnDocumentSavedAs(savedDocName, origFileName);
											break;
										}
									}
								}
							}
						}
					}

					// A closed entry whose workbook is gone is reported. While its workbook is
					// still open and active, the entry waits as long as its window is disabled,
					// and a savingToFS entry waits for a dialog and is then replaced. Any other
					// such entry is dropped unless a plain save is still pending for it.
					for (int i = 0; i < m_documentsToReportClosed.Count; i++)
					{
						EventsProcessor.FileInformation closedDocument = m_documentsToReportClosed[i];
						string closedDocName = closedDocument.fileName;
						bool bIsClosed = false;
						foreach (Workbook document in m_application.Workbooks)
						{
							string documentName = this.WorkbookFullName(document);
							if (closedDocName.ToLower() == documentName.ToLower())
							{
								bIsClosed = true;
								try
								{
									// Only the active workbook is examined. An entry whose
									// workbook is open but inactive stays queued.
									if (this.WorkbookFullName(m_application.ActiveWorkbook).ToLower() == documentName.ToLower())
									{
										// A disabled window is taken to mean a dialog is up.
										// dialogShown is recorded, and the copy is written back
										// because FileInformation is a value stored in the list.
										if (!NativeMethods.IsWindowEnabled(closedDocument.hWnd))
										{
											closedDocument.dialogShown = true;
											m_documentsToReportClosed[i] = closedDocument;
											continue;
										}

										// An entry saving to the file system is kept until a
										// dialog has been seen, then replaced by a fresh
										// FileInformation that keeps only the name and window.
										if (closedDocument.savingToFS)
										{
											if (!closedDocument.dialogShown)
											{
												continue;
											}

											m_documentsToReportClosed[i] = new EventsProcessor.FileInformation (closedDocName, closedDocument.hWnd);
										    break;
										}

										// The entry stays queued until the plain save has been
										// reported.
										if (m_documentsToReportSaved.Contains(closedDocName))
										{
											continue;
										}

										m_documentsToReportClosed.RemoveAt(i);
										break;
									}
								}
								catch (Exception) // Save as <other file format> window is open, 'Save as' dialog broke down
								{
									m_documentsToReportClosed.RemoveAt(i);
								}
								break;
							}
						}

						//end of loop : foreach (Workbook document in m_application.Workbooks)
						if(!bIsClosed)
						{
							// The workbook is no longer in Workbooks, so the close is reported
							// now.
							m_documentsToReportClosed.RemoveAt(i);
							OnDocumentClosed(closedDocName);
						}
					}

					// During shutdown the pass ends without rescheduling, and finally does not
					// restart the timer either.
					if (m_isAppShuttingDown)
					{
						bStartnewTimer = false;
						UpdateRibbonCtls();
						return;
					}

					// Once every list is empty, the timer stays stopped until a handler queues
					// something and starts it again.
					if (m_documentsToReportClosed.Count == 0 &&
						m_documentsToReportSaved.Count == 0 &&
						m_documentsToReportSavedAs.Count == 0)
					{
						bStartnewTimer = false;
						UpdateRibbonCtls();
					}
				}
				catch (Exception)
				{
				}
				finally
				{
					if (bStartnewTimer && !m_isAppShuttingDown)
						m_timer.Start();
				}
			}
		}

		/// <summary>
		/// Closes helper workbooks in two steps. A workbook qualifies if its name is in
		/// m_insertedDocuments, or if it has no path, is saved, has an empty CodeName and no
		/// visible first window. A qualifying name is first only recorded, and is closed without
		/// saving when it qualifies again on the next pass, about 500 ms later.
		/// </summary>
		protected void CloseTmpOLEDocDocuments()
		{
			if (m_oleTmpDocCollectorInProcess)
				return;

			// Only the names that qualified on the previous pass are kept for this one.
			List<string> previousPassDocuments = m_oleTmpDocCollectorDocumens;
			// The list is replaced before the early returns below. If Excel has no workbooks or is
			// busy, a candidate has to qualify on two further passes before it is closed.
			m_oleTmpDocCollectorDocumens = new List<string>();

			if (null == m_application || null == m_application.Workbooks || 0 == m_application.Workbooks.Count)
				return;

			if (!m_application.Ready)
				return;

			m_oleTmpDocCollectorInProcess = true;

			// Walks from Count down to 1, so closing a workbook does not shift the ones still to
			// be visited.
			int i = m_application.Workbooks.Count;
			while (i > 0)
			{
				try
				{
					string curDocName = m_application.Workbooks[i].Name.ToLower();

					string path       = this.WorkbookPath(m_application.Workbooks[i]);
					bool bHasPath     = "" != path;
					bool bUnsaved     = !this.IsWorkbookSaved(m_application.Workbooks[i]);
					bool bBoundToVBA  = "" != m_application.Workbooks[i].CodeName;
					bool bVisible     = (m_application.Workbooks[i].Windows.Count > 0) && (m_application.Workbooks[i].Windows[1].Visible);

					if (m_insertedDocuments.Contains(curDocName) ||
						!(bVisible || bBoundToVBA || bUnsaved || bHasPath))
					{
						// A name seen on the previous pass is closed now and leaves
						// m_insertedDocuments. A name that is new only goes into this pass's list.
						if (previousPassDocuments.Contains(curDocName))
						{
							this.CloseWorkbook(m_application.Workbooks[i], false);
							m_oleTmpDocCollectorDocumens.Remove(curDocName);
							if (m_insertedDocuments.Contains(curDocName))
								m_insertedDocuments.Remove(curDocName);
						}
						else
						{
							m_oleTmpDocCollectorDocumens.Add(curDocName);
						}
					}
				}
				catch (COMException ex)
				{
					// These four COM errors skip only the current workbook, and the walk goes on.
					// Any other error stops the collector timer, clears the guard and rethrows.
					if (-2147352565 != ex.ErrorCode &&	/* Argument is bad */
						-2147319784 != ex.ErrorCode &&	/* The connection with the server was terminated abnormally */
						-2146777998 != ex.ErrorCode &&	/* Element not found */
						-2146788248 != ex.ErrorCode)	/* Out of memory */
					{
						this.m_oleTmpDocCollectorTimer.Stop();
						m_oleTmpDocCollectorInProcess = false;
						throw;
					}
				}
				--i;
			}

			m_oleTmpDocCollectorInProcess = false;
		}

		/// <summary>
		/// No collector pass runs while the backstage view is shown.
		/// </summary>
		public void OLETmpDocCollectorTimerCallback(object source, EventArgs e)
		{
			if (IsBackstageShown)
				return;

			CloseTmpOLEDocDocuments();
		}

		/// <summary>
		/// Invalidates the ribbon only when IsPossibleToInsertObject changes, and forces a garbage
		/// collection on every tick.
		/// </summary>
		private void UiUpdateTimer_Tick(object sender, EventArgs e)
		{
			bool bCurrentPossibleToInsertState = this.IsPossibleToInsertObject();
			if (bCurrentPossibleToInsertState != this.m_LastPossibleToInsertState)
			{
				ScopesLogger.WriteTrace("ExcelEventsProcessor.UiUpdateTimer_Tick : PossibleToInsertState is changed");
				this.UpdateRibbonCtls();
				this.m_LastPossibleToInsertState = bCurrentPossibleToInsertState;
			}
			GC.Collect();
		}

		/// <summary>
		/// Closes all workbooks once nothing ties Excel to the user. Each blocking condition
		/// restarts the timer, except an open PW document, which leaves it stopped until
		/// OnDocumentBeforeClose starts it again.
		/// </summary>
		private void DocumentsAutoCloseTimer_Tick(object sender, EventArgs e)
		{
			using (new ScopesLogger())
			{
				m_documentsAutoCloseTimer.Stop();
				if (null == m_application)
					return;

				if (this.IsAnyPWDocumentOpened()) // Prohibited to close Excel
					return;

				// Queued reports and collector candidates are still being worked on, so the check
				// waits for the next tick.
				if (0 != m_documentsToReportClosed.Count || 0 != m_documentsToReportSaved.Count ||
					0 != m_documentsToReportSavedAs.Count ||
					0	!= this.m_oleTmpDocCollectorDocumens.Count)
				{
					m_documentsAutoCloseTimer.Start();
					return;
				}

				// A PW temporary copy counts on both sides. For example, two workbooks of which
				// one is a PW temporary copy give 2 > 1, and Excel stays open.
				if (this.IsAnyUnsavedDocumentOpened() || this.OpenedActualDocumentsCount() > this.OpenedPWTemporaryDocumentsCount())
				{
					m_documentsAutoCloseTimer.Start();
					return;
				}

				this.CloseWorkbooks();
				// Making sure that the Excel application was open only with PW autostarter
				if (!m_application.Visible)
					m_application.Quit();
			}
		}

		/// <summary>
		/// Calls the base version lookup with en-US culture and then restores the caller's culture.
		/// </summary>
		protected override string GetMajorVersion(object officeApplication)
		{
			using (new ScopesLogger())
			{
				CultureInfo originalThreadCurrentCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
				System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
				string sResult = base.GetMajorVersion(officeApplication);
				System.Threading.Thread.CurrentThread.CurrentCulture = originalThreadCurrentCulture;
				return sResult;
			}
		}

		/// <summary>
		/// Runs the Save As control (SAVEAS_ID) from the Worksheet Menu Bar with command handling
		/// on, then closes the backstage view. The BeforeSave that follows reads the flags the
		/// caller has just set.
		/// </summary>
		public override void ExecuteSaveAs()
		{
			using (new ScopesLogger())
			{
				CommandHandling_Enabled = true;
				Microsoft.Office.Core.CommandBar cmdBarWorkbook =
					m_application.CommandBars["Worksheet Menu Bar"];
				Microsoft.Office.Core.CommandBarButton cmdBtnSaveAsWorkbook =
					(Microsoft.Office.Core.CommandBarButton)cmdBarWorkbook.FindControl(
							/*Type*/ Microsoft.Office.Core.MsoControlType.msoControlButton,
							/*Id*/ SAVEAS_ID,
							/*Tag*/ Type.Missing,
							/*Visible*/ Type.Missing,
							/*Recursive*/ true);
				cmdBtnSaveAsWorkbook.Execute();

				this.CloseBackstage();
			}
		}

		/// <summary>
		/// True when the active workbook has never been saved (empty path) or is read-only.
		/// </summary>
		public override bool UseIntegratedSaveAsInsteadSave
		{
			get
			{
				if (string.IsNullOrEmpty(WorkbookPath(m_application.ActiveWorkbook)) ||
					WorkbookIsReadOnly(m_application.ActiveWorkbook))
					return true;
				return false;
			}
		}

		/// <summary>
		/// Never cancels the close. For a new or read-only active workbook with unsaved changes, it
		/// sets the flags as OnDocumentSave does and marks a pending close. The Save As flow in
		/// OnDocumentBeforeSave then queues the old and new paths as closed.
		/// </summary>
		public override void OnDocumentClose(Office.IRibbonControl control, ref bool cancelDefault)
		{
			using (new ScopesLogger())
			{
				cancelDefault = false;
				this.SetDisplayAlerts(true);
				if ((string.IsNullOrEmpty(this.WorkbookPath(m_application.ActiveWorkbook)) ||
					 this.WorkbookIsReadOnly(m_application.ActiveWorkbook)) &&
				    !IsWorkbookSaved(m_application.ActiveWorkbook))
				{
					m_bSaveAsCmd = false;
					m_bReenter = false;
					m_bNeedCloseAfterSave = true;
				}
				else
				{
					m_bNeedCloseAfterSave = false;
				}
			}
		}

		/// <summary>
		/// Opens the stored document once no window of the activation class exists; otherwise it
		/// restarts itself for another 200 ms. CloseBackstage runs, because skipBkStageClose is
		/// left at its default.
		/// </summary>
		private void DocumentDDEOpenTimer_Tick(object sender, EventArgs e)
		{
			using (new ScopesLogger())
			{
				m_DDEdocumentOpenTimer.Stop();

				IntPtr hwnd = NativeMethods.FindWindowEx(IntPtr.Zero, IntPtr.Zero, ACTIVATION_WND_CLASSNAME, null);
				if (IntPtr.Zero == hwnd)
					OpenExcelDocument(m_DDEdocumentName, m_DDEdocumentreadOnly);
				else
					m_DDEdocumentOpenTimer.Start();
			}
		}

        /// <summary>
        /// Returns the Worksheet Menu Bar, or null once m_application has been cleared.
        /// </summary>
        public Microsoft.Office.Core.CommandBar GetAppCommandBar ()
        {
			using (new ScopesLogger())
			{
				if (null != m_application &&
					null != m_application.CommandBars)
					return m_application.CommandBars
						["Worksheet Menu Bar"];
                return null;
            }
        }

        /// <summary>
        /// Replaces each formula that contains '=GetDocumentProperty' with '=@' followed by the
        /// GUID that the '#PW.Attributes' sheet gives for the attribute's name. Protected sheets
        /// are counted as failed and skipped, and a summary box reports the counts.
        /// </summary>
        protected override void OnUpgradeAttributes()
        {
            Workbook docWorkbook = m_application.ActiveWorkbook;
            Worksheet attributesDictionary = null;
            int row = 1;
            int col = 1;
            int attributeSpottedCount = 0;
            int attributeUpgradedCount = 0;
            int upgradedInSheetCount = 0;
            int failedInSheetCount = 0;
            int upgradedSheetCount = 0;
            string attrGuid = null;
            
            Dictionary<string, string> attributes = new Dictionary<string,string>(StringComparer.InvariantCultureIgnoreCase);

            try
            {
                // If the sheet is missing, indexing Sheets throws, and the command ends with a
                // message.
                attributesDictionary = (Worksheet)docWorkbook.Sheets["#PW.Attributes"];
            }
            catch (Exception)
            {
                MessageBox.Show(this.ParentWindow, PWOfficeAddinImpl.res.LocalizedStrings.Attributes_sheet_not_found, "Upgrade Attributes");
                return;
            }

            // Row 1 of the attributes sheet is a header. Each later row holds a name in column A
            // and a GUID in column B, and names are matched case-insensitively; a row with an empty
            // cell is skipped. A duplicate name makes Add throw.
            for (row = 2; row <= attributesDictionary.UsedRange.Rows.Count; row++)
            {
                // Cells are read relative to the used range.
                Range attrNameCell = attributesDictionary.UsedRange.Cells[row, "A"] as Range;
                Range attrGUIDCell = attributesDictionary.UsedRange.Cells[row, "B"] as Range;
                if (null == attrNameCell.Value2 || null == attrGUIDCell.Value2)
                    continue;

                attributes.Add((attrNameCell.Value2).ToString(), (attrGUIDCell.Value2).ToString());
            }

            foreach (Worksheet worksheet in docWorkbook.Worksheets)
            {
                if (worksheet.Name == "#PW.Attributes") //skip attribute names
                    continue;
                if (worksheet.ProtectContents)
                {
                    ScopesLogger.WriteWarning(String.Format("Update of sheet {0} failed: contents are protected", worksheet.Name));
                    failedInSheetCount++;
                    continue;
                }

                Range sheetUsedRange = worksheet.UsedRange;
                for (row = 1; row <= sheetUsedRange.Rows.Count; row++)
                {
                    for (col = 1; col <= sheetUsedRange.Columns.Count; col++)
                    {
                        Range cell = (sheetUsedRange.Cells[row, col] as Range);
                        if (String.IsNullOrEmpty((cell.Formula).ToString()))
                            continue;

                        // The match is case-insensitive and may occur anywhere in the formula
                        // text.
                        bool spottedAttrFormula = ((cell.Formula).ToString()).IndexOf("=GetDocumentProperty", StringComparison.InvariantCultureIgnoreCase) >= 0;
                        if( !spottedAttrFormula) continue;

                        Range cellWithAttrFormula = cell;
                        attributeSpottedCount++;

                        // Captures the text inside the first pair of parentheses. For example,
                        // '=GetDocumentProperty("Title")' yields '"Title"', which is trimmed to
                        // Title, and '=GetDocumentProperty(C4)' yields 'C4', read as column 'C',
                        // row 4 of the used range.
                        var priorPropertyParser = new System.Text.RegularExpressions.Regex(@"\((.*?)\)");
                        string attrName = priorPropertyParser.Match((cell.Formula).ToString()).Groups[1].Value;
                        
                        if (!attrName.StartsWith("\""))//indirect link
                        {
                            int linkRow = Convert.ToInt32(attrName.Substring(1));
                            string linkColumn = attrName.Substring(0, 1);
                            Range cellWithAttrName = sheetUsedRange.Cells[linkRow, linkColumn] as Range;
                            attrName = (cellWithAttrName.Value2).ToString();
                        }
                        else
                            attrName = attrName.Trim('"');

                        // The lookup ignores case because the dictionary uses
                        // InvariantCultureIgnoreCase. A name that is not found is only logged.
                        if (attributes.TryGetValue(attrName, out attrGuid))
                        {
                            // The cell's whole formula becomes '=@' plus the GUID; for example, a
                            // GUID g gives '=@g'.
                            cellWithAttrFormula.Formula = "=@" + attrGuid;
                            attributeUpgradedCount++;
                            upgradedInSheetCount++;
                        }
                        else
                        {
                            ScopesLogger.WriteWarning(String.Format("Referenced PW attribute name {0} not found in sheet {1}", attrName, worksheet.Name));
                        }
                    }
                    
                }
                // The per-sheet counter is reset after each sheet with upgrades, so
                // upgradedSheetCount counts only those sheets.
                if (upgradedInSheetCount != 0)
                {
                    ScopesLogger.WriteInfo(String.Format("{0} attributes upgraded in {1}", upgradedInSheetCount, worksheet.Name));
                    upgradedInSheetCount = 0;
                    upgradedSheetCount++;
                }
            }

            MessageBox.Show(ParentWindow, String.Format(PWOfficeAddinImpl.res.LocalizedStrings.Attributes_summary, attributeSpottedCount, 
                    attributeUpgradedCount, upgradedSheetCount, failedInSheetCount), "Upgrade Attributes");
        }

        /// <summary>
        /// Returns true, after a warning box, when docPath matches, case-insensitively, an open PW
        /// workbook that is read-only. Callers then refuse to open it again for editing.
        /// </summary>
        protected override bool AlreadyOpenAsReadOnly(string docPath)
        {
            bool openReadOnly = false;
            foreach (Workbook currentDoc in m_application.Workbooks)
            {
                if (m_integrator.IsProjectWiseDocument(WorkbookFullName(currentDoc)) && WorkbookIsReadOnly(currentDoc) &&
                    docPath.ToLower() == WorkbookFullName(currentDoc).ToLower())
                {
                    openReadOnly = true;
                    break;
                }
            }

            if (openReadOnly)
            {
                MessageBox.Show(ParentWindow, PWOfficeAddinImpl.res.LocalizedStrings.Open_read_only_doc_for_edit_message, PWOfficeAddinImpl.res.LocalizedStrings.PW_MessageBox_Title, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }


            return openReadOnly;
        }

        /// <summary>
        /// Owner window for the message boxes: the first window of the active workbook, or a handle
        /// of 0 when no workbook is active.
        /// </summary>
        protected override EventsProcessor.AppWindow ParentWindow
        {
            get {
                if (null == m_application.ActiveWorkbook) 
                    return new EventsProcessor.AppWindow(0);

                return new EventsProcessor.AppWindow(m_application.ActiveWorkbook.Windows[1].Hwnd);
            }
        }

        /// <summary>
        /// Checks the signatures in order and returns at the first one that carries a recognized
        /// marker, testing the newer markers first within each signature. If none matches, the base
        /// lookup decides.
        /// </summary>
        protected override int GetOfficeVersion(string[] productSignatures)
        {
            foreach (string signature in productSignatures)
            {
                if (signature.Contains("Excel2021Volume") || signature.Contains("Excel2021Retail"))
                        return 2021;
                if (signature.Contains("Excel2019Volume") || signature.Contains("Excel2019Retail"))
                        return 2019;
                if (signature.Contains("ExcelRetail"))
                        return 2016;
            }
            return base.GetOfficeVersion(productSignatures);
        }

        #endregion
    }
}
