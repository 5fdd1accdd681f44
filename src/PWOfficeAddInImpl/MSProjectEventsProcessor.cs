namespace PWOfficeAddInImpl
{
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

using Microsoft.Office.Core;
using Microsoft.Office.Interop.MSProject;

using res = PWOfficeAddinImpl.res;

/// <summary>
/// Microsoft MSProject implementation of Events Processor abstract class
/// </summary>
internal class MSProjectEventsProcessor : EventsProcessor
{
	#region Variables

	#region Memebers
	private bool _disposed;
	/// <summary>
	/// Handle on MS Project application
	/// </summary>
	private Microsoft.Office.Interop.MSProject.Application m_application = null;

	/// <summary>
	/// Handle on hook instance
	/// </summary>
	private OfficeKeyboardHook m_keyboardHook = null;

	/// <summary>
	/// Contains documents to process later
	/// </summary>
	private List<FileInformation> m_documentsToReportSaved = new List<FileInformation>();

	/// <summary>
	/// Contains documents to process later
	/// </summary>
	private List<FileInformation> m_documentsToReportSavedAs = new List<FileInformation>();

	/// <summary>
	/// Contains documents to process later
	/// </summary>
	private List<FileInformation> m_documentsToReportClosed = new List<FileInformation>();

	/// <summary>
	/// Event hadler for BeforeSave event
	/// </summary>
	private Microsoft.Office.Interop.MSProject._EProjectApp2_ProjectBeforeSaveEventHandler m_documentBeforeSaveEventHandler = null;

	/// <summary>
	/// Event handler for BeforeClose event
	/// </summary>
	private Microsoft.Office.Interop.MSProject._EProjectApp2_ProjectBeforeCloseEventHandler m_documentBeforeCloseEventHandler = null;

	/// <summary>
	/// Event handler for WindowActivate event
	/// </summary>
	private Microsoft.Office.Interop.MSProject._EProjectApp2_WindowActivateEventHandler m_windowActivateEventHandler = null;

	/// <summary>
	/// Event handler for the BeforeClose event of the application
	/// </summary>
	private Microsoft.Office.Interop.MSProject._EProjectApp2_ApplicationBeforeCloseEventHandler m_applicationBeforeCloseEventHandler = null;

	/// <summary>
	/// Event handler for shortcuts pressed: open document
	/// </summary>
	private OfficeKeyboardHook.OfficeShortcutEventHandler m_openDocumentHandler = null;

	/// <summary>
	/// Event handler for shortcuts pressed: save document
	/// </summary>
	private OfficeKeyboardHook.OfficeShortcutEventHandler m_saveDocumentHandler = null;

	/// <summary>
	/// Event handler for shortcuts pressed: save document as
	/// </summary>
	private OfficeKeyboardHook.OfficeShortcutEventHandler m_saveAsDocumentHandler = null;

	/// <summary>
	/// Points if we are currently in timer callback
	/// </summary>
	private bool m_bInTimerCallback = false;

	/// <summary>
	/// It is true when we need to execute Save or Save As
	/// </summary>
	private bool m_bSaveAsCmd = true;

	/// <summary>
	/// For default Save As cmd
	/// </summary>
	private bool m_bReenter = false;

	/// <summary>
	/// Whether to display alerts
	/// </summary>
	private bool m_bDisplayAlerts = true;

	/// <summary>
	/// Contains MS Project version
	/// </summary>
	private string m_version = null;

	/// <summary>
	/// Holds project while Save As is proceeding
	/// </summary>
	private Microsoft.Office.Interop.MSProject.Project m_projectToBeClosed = null;

	string m_CurrentlySavedAsPwDocument;

	/// <summary>
	/// Contains project to close after save to non ProjectWise location completed
	/// </summary>
	private String m_documentPathToCloseAfterSave = null;
	#endregion Memebers

	#region inner enums
	private enum AllSaveFormats
	{
		pjMPP  = 0,
		pjTXT  = 3,
		pjCSV  = 4,
		pjXLS  = 5,
		pjMPT  = 11,
		pjXLSX = 20,
		pjXLSB = 21,
		pjMPP9 = 22,
		pjMPP12 = 23,
		exPDF  = 100,
		exXPS  = 101,
		pjXML = 102
	}

	#endregion inner enums

	#region mpp12 to mpp2007 handling Data
	/// <summary>
	/// Each SAVE_FORMATS_* array must match its SAVE_FORMATS_STRINGS_* array entry for entry,
	/// because the index returned by the DMS dialog into the string list is used directly to index
	/// the format list.
	/// </summary>
	private static readonly AllSaveFormats[] SAVE_FORMATS_2007 =
	{
		AllSaveFormats.pjMPP,
		AllSaveFormats.pjMPT,
		AllSaveFormats.pjXLS,
		AllSaveFormats.pjCSV,
		AllSaveFormats.pjTXT
	};

	private static readonly string[] SAVE_FORMATS_STRINGS_2007 =
	{
		res.LocalizedStrings.Microsoft_Project_2007,
		res.LocalizedStrings.Project_Template,
		res.LocalizedStrings.Excel_Workbook,
		res.LocalizedStrings.CSV_Comma_delimited,
		res.LocalizedStrings.Text_Tab_delimited
	};

	private static readonly AllSaveFormats[] SAVE_FORMATS_2010 =
	{
		AllSaveFormats.pjMPP,
		AllSaveFormats.pjMPP12,
		AllSaveFormats.pjMPP9,
		AllSaveFormats.pjMPT,
		AllSaveFormats.exPDF,
		AllSaveFormats.exXPS,
		AllSaveFormats.pjXLSX,
		AllSaveFormats.pjXLSB,
		AllSaveFormats.pjXLS,
		AllSaveFormats.pjTXT,
		AllSaveFormats.pjCSV,
		AllSaveFormats.pjXML
	};

	private static readonly string[] SAVE_FORMATS_STRINGS_2010 =
	{
		res.LocalizedStrings.Project,
		res.LocalizedStrings.Microsoft_Project_2007,
		res.LocalizedStrings.Microsoft_Project_2000_2003,
		res.LocalizedStrings.Project_Template,
		res.LocalizedStrings.PDF_Files,
		res.LocalizedStrings.XPS_Files,
		res.LocalizedStrings.Excel_Workbook,
		res.LocalizedStrings.Excel_Binary_Workbook,
		res.LocalizedStrings.Excel_97_2003_Workbook,
		res.LocalizedStrings.Text_Tab_delimited,
		res.LocalizedStrings.CSV_Comma_delimited,
		res.LocalizedStrings.XML_Format
	};

	private static AllSaveFormats[] saveFormats           = null;
	private static string[]         saveFormatsStrings    = null;
	#endregion mpp12 to mpp2007 handling Data

	#region Private constants
	/// <summary>
	/// Save As
	/// </summary>
	private static readonly int SAVEAS_ID = 748;

	#endregion Private constants

	#endregion Variables

	#region Constructor
	/// <summary>
	/// Public constructor
	/// </summary>
	public MSProjectEventsProcessor() : base()
	{
		m_applicationID = "PW MS Project";
	}
	#endregion Constructor

	/// <summary>
	/// Attaches the processor to MS Project; any other host is refused so that the next processor is tried.
	/// </summary>
	protected override void Initialize(object officeApplication, OfficeConnectorBase parent, object addInObject)
	{
		using (ScopesLogger logger = new ScopesLogger())
		{
			m_application = officeApplication as Microsoft.Office.Interop.MSProject.Application;
			if (null == m_application)
				throw new EventsProcessorInitializationException("The host is not MS Project");

			base.Initialize(officeApplication, parent, addInObject);

			m_version = Version;
			saveFormats        = "12" == m_version ? SAVE_FORMATS_2007 : SAVE_FORMATS_2010;
			saveFormatsStrings = "12" == m_version ? SAVE_FORMATS_STRINGS_2007 : SAVE_FORMATS_STRINGS_2010;
			m_projectWiseMRUList = new ProjectWiseMRUList(ProjectWiseMRUList.MRUApplication.MSProject);

			m_documentBeforeSaveEventHandler = new _EProjectApp2_ProjectBeforeSaveEventHandler(OnDocumentBeforeSave);
			m_documentBeforeCloseEventHandler = new _EProjectApp2_ProjectBeforeCloseEventHandler(OnDocumentBeforeClose);
			m_windowActivateEventHandler = new _EProjectApp2_WindowActivateEventHandler(OnWindowActivate);
			m_applicationBeforeCloseEventHandler = new _EProjectApp2_ApplicationBeforeCloseEventHandler(OnApplicationBeforeClose);

			m_openDocumentHandler = new OfficeKeyboardHook.OfficeShortcutEventHandler(OnDocumentOpen);
			m_saveDocumentHandler = new OfficeKeyboardHook.OfficeShortcutEventHandler(m_parent.OnAppSaveDoc);
			m_saveAsDocumentHandler = new OfficeKeyboardHook.OfficeShortcutEventHandler(m_parent.OnAppSaveAsDoc);
			m_keyboardHook = new OfficeKeyboardHook(GetAppCommandBar);

			EnableEvents(true);
		}
	}

	protected override void EnableEvents(bool state)
	{
		using (ScopesLogger logger = new ScopesLogger())
		{
			if (state && !m_DMSOFF && !m_generalDMSOFF)
			{
				m_application.ProjectBeforeSave += m_documentBeforeSaveEventHandler;
				m_application.ProjectBeforeClose += m_documentBeforeCloseEventHandler;
				m_application.WindowActivate += m_windowActivateEventHandler;
				m_application.ApplicationBeforeClose += m_applicationBeforeCloseEventHandler;

				m_keyboardHook.OpenShortcutDown += m_openDocumentHandler;
				m_keyboardHook.SaveShortcutDown += m_saveDocumentHandler;
				m_keyboardHook.SaveAsShortcutDown += m_saveAsDocumentHandler;
			}
			else
			{
				try
				{
					m_application.ProjectBeforeSave -= m_documentBeforeSaveEventHandler;
					m_application.ProjectBeforeClose -= m_documentBeforeCloseEventHandler;
					m_application.WindowActivate -= m_windowActivateEventHandler;
					// Removal can throw NullReferenceException if the application or hook was
					// never set; that is ignored so that disabling always completes.
					m_application.ApplicationBeforeClose -= m_applicationBeforeCloseEventHandler;

					m_keyboardHook.OpenShortcutDown -= m_openDocumentHandler;
					m_keyboardHook.SaveShortcutDown -= m_saveDocumentHandler;
					m_keyboardHook.SaveAsShortcutDown -= m_saveAsDocumentHandler;
				}
				catch (NullReferenceException)
				{
				}
			}
		}
	}

	/// <summary>
	/// Checks if there are PW documents opened
	/// </summary>
	/// <returns> True if PW documents were found </returns>
	public override bool IsAnyPWDocumentOpened()
	{
		using (ScopesLogger logger = new ScopesLogger())
		{
			foreach (Microsoft.Office.Interop.MSProject.Project doc in m_application.Projects)
			{
				if (m_integrator.IsProjectWiseDocument(doc.FullName))
					return true;
			}
			return false;
		}
	}

	/// <summary>
	/// Shut down of application
	/// </summary>
	public override void OnBeginShutdown()
	{
		using (ScopesLogger logger = new ScopesLogger())
		{
			// Do stop timer and close all documents here
			m_isAppShuttingDown = true;

			//stop timer
			m_timer.Stop();

			// The wait for the timer is capped at about 1000 × 10 ms. DoEvents keeps messages
			// flowing so that a running callback can finish.
			int c = 1000;

			while ((m_timer.Enabled || m_bInTimerCallback) && c > 0)
			{
				System.Threading.Thread.Sleep(10);
				c--;
				System.Windows.Forms.Application.DoEvents();
			}

			CloseAllProjects();
		}
	}

	/// <summary>
	///  Closes all Projects
	/// </summary>
	public void CloseAllProjects()
	{
		using (ScopesLogger logger = new ScopesLogger())
		{
			foreach (Microsoft.Office.Interop.MSProject.Project pj in m_application.Projects)
			{
				bool activated = false;
				try
				{
					//Set doc to active and get parent
					pj.Activate();
					activated = true;
				}
				catch (Exception e)
				{
					ScopesLogger.WriteWarnException(e, "Exception on project.Activate");
				}
				finally
				{
					// A project that could not be activated is skipped, so that no other project
					// is closed in its place and the remaining ones are still closed.
					if (activated && IsProjectWiseDocument())
					{
						//close doc
						m_application.FileCloseEx(PjSaveType.pjDoNotSave);
					}
				}
			}
			//need to add any new for proper closing
			m_application.Projects.Add(false, "", false);
			m_application.ActiveWindow.Visible = false;
		}
	}

	/// <summary>
	/// Deinitializes this instance.
	/// </summary>
	protected override void Dispose(bool disposing)
	{
		// The base class is disposed before the hook and events are released. _disposed makes
		// repeated calls do nothing.
		if (_disposed) return;
		base.Dispose (disposing);
		if (disposing)
		{
			using (ScopesLogger logger = new ScopesLogger())
			{
				m_keyboardHook.Dispose();

				//release event handlers
				EnableEvents(false);

				//Release the add-in and application COM objects explicitly
				if (m_application != null)
				{
					object id = m_parent.GetAddinProgId();
					Microsoft.Office.Core.COMAddIns coms = m_application.COMAddIns;
					Microsoft.Office.Core.COMAddIn addin = coms.Item(ref id);
					// The add-in's COM references are released before the application reference,
					// and m_application is then cleared so the released object is not used again.
					Marshal.ReleaseComObject(addin.Object);
					Marshal.ReleaseComObject(addin);
					Marshal.ReleaseComObject(coms);
					Marshal.ReleaseComObject(m_application);
					m_application = null;
				}
				GC.Collect();
			}
		}
		_disposed = true;
	}

	public void OnApplicationBeforeClose(
		EventInfo ei
		)
	{
		using (ScopesLogger logger = new ScopesLogger())
		{
			LocalDialogOnCancel = true;
			CommandHandling_Enabled = true;

			if( m_application.ActiveProject != null )
			{
				// Unsaved or read-only projects are not marked to close after save.
				m_projectToBeClosed = String.IsNullOrEmpty(m_application.ActiveProject.Path) || m_application.ActiveProject.ReadOnly ? null : m_application.ActiveProject;
				if( m_projectToBeClosed != null )
					ScopesLogger.WriteTrace("Recognized active project to be closed");
			}
		}
	}

	/// <summary>
	/// Custom Open document
	/// </summary>
	public override void OnDocumentOpen(IRibbonControl control, ref bool cancelDefault)
	{
		using (ScopesLogger logger = new ScopesLogger())
		{
			string fileName = "";
			bool isReadOnly = false;
			bool cancelled = cancelDefault;

			if (null != ExceptionsHandler.RunInTryCatch(delegate
			{
				m_integrator.OpenDocumentDlg(ref fileName, ref isReadOnly, ref cancelled);
			}))
			{
				MessageBox.Show(
					res.LocalizedStrings.Could_not_open_messagebox_text,
					res.LocalizedStrings.PW_MessageBox_Title, MessageBoxButtons.OK,
					MessageBoxIcon.Error);
				return;
			}
			cancelDefault = cancelled;

			//not interested in this document
			if (!cancelDefault || string.IsNullOrEmpty(fileName))
				return;

			logger.ContextInfo("Document opening: " + fileName);

			OpenMSProjectProject(fileName, isReadOnly);
		}
	}

	/// <summary>
	/// Custom Save document
	/// </summary>
	public override void OnDocumentSave(IRibbonControl control, ref bool cancelDefault)
	{
		using (ScopesLogger logger = new ScopesLogger())
		{
			//If file saving was initated by Save As UI then m_bSaveAsCmd must be set to false
			m_bSaveAsCmd	   = false;
			m_bReenter         = false;
			m_projectToBeClosed = null;

			// Override default behavior and save without any dialog except "Save read-only document"
			SetDisplayAlerts(false);
			ExecuteSaveAs();
		}
	}

	/// <summary>
	/// Custom Save As document
	/// </summary>
	public override void OnDocumentSaveAs(IRibbonControl control, ref bool cancelDefault)
	{
		using (ScopesLogger logger = new ScopesLogger())
		{
			m_projectToBeClosed = null;
			cancelDefault = false;
			m_bReenter    = false;
		}
	}

	protected override void OnDocumentProperties(IRibbonControl control, ref bool cancelDefault)
	{
		using (ScopesLogger logger = new ScopesLogger())
		{
			string filePath = m_application.ActiveProject.FullName;
			bool cancelled  = cancelDefault;

			ExceptionsHandler.RunInTryCatch(delegate
			{
				m_integrator.PropertiesDlg(filePath, out cancelled);
			});

			cancelDefault = cancelled;
		}
	}

	/// <summary>
	/// Handles closing of a project
	/// </summary>
	/// <param name="pj">Project</param>
	public void OnDocumentBeforeClose(
		Microsoft.Office.Interop.MSProject.Project pj,
		ref bool cancelDefault)
	{
		using (ScopesLogger logger = new ScopesLogger())
		{
			LocalDialogOnCancel = true;
			CommandHandling_Enabled = true;

			logger.ContextInfo("Document closing: " + pj.FullName);

			m_projectToBeClosed = String.IsNullOrEmpty(pj.Path) || pj.ReadOnly ? null : pj;

			// AddDocumentToPWMRU returning false ends the close handling before anything is
			// queued.
			if (false == AddDocumentToPWMRU(pj.FullName, pj.Name, pj.ReadOnly))
				return;

			//If it's PW document processing should be postponed since while
			//closing locks in rms_Closefile cannot be acquired
			if (m_integrator.IsProjectWiseDocument(pj.FullName))
			{
				m_documentsToReportClosed.Add(new FileInformation(pj.FullName, m_application.Caption, false));
				m_timer.Start();
			}
		}
	}

	/// <summary>
	/// Handles WindowActivate event
	/// </summary>
	/// <param name="window">Window handler</param>
	public void OnWindowActivate(Window window)
	{
		using (ScopesLogger logger = new ScopesLogger())
		{
			UpdateRibbonCtls();
			m_projectToBeClosed = null;
		}
	}

	/// <summary>
	/// Saving Document
	/// </summary>
	/// <param name="pj">Project</param>
	public void OnDocumentBeforeSave(
		Microsoft.Office.Interop.MSProject.Project pj,
		bool saveAsUI,
		ref bool cancelDefault)
	{
		using (ScopesLogger logger = new ScopesLogger())
		{
			//This parameter need to prevent sending 'Save As failed' message to non-PW
			//save as document
			bool bPrevDialogCancelled = LocalDialogOnCancel;
			LocalDialogOnCancel       = false;

			// The close is only honoured when the project being saved is the same one recorded by
			// BeforeClose and it is still active. The record is then cleared so a later save
			// cannot reuse it.
			bool bNeedToClose     = (m_projectToBeClosed == pj) && (m_projectToBeClosed == m_application.ActiveProject);
			m_projectToBeClosed   = null;
			m_documentPathToCloseAfterSave = null;

			string filePath = pj.FullName;

			logger.ContextInfo("Document saving: " + filePath);

			bool bRepeatInCaseTemporaryFileReadingIssue = true;

			// When command handling is off the save did not come through the add-in's UI. In that
			// case a DMS document, unless it is the one being saved as right now, is only queued
			// as closed, and the save is not intercepted.
			if (CommandHandling_Enabled == false)
			{
				//If save As was done recently we assume that the effect should
				//be replicated for anonymous document
				if (m_integrator.IsProjectWiseDocument(filePath) && m_CurrentlySavedAsPwDocument != filePath)
				{
					m_documentsToReportClosed.Add(new FileInformation(filePath, m_application.Caption, true, filePath));
					m_timer.Start();
				}
				return;
			}

			CommandHandling_SetDefault();
			SetDisplayAlerts(m_bDisplayAlerts);

			// When Save came from the ribbon, m_bSaveAsCmd is false. On the first pass, a
			// read-only document asks for confirmation before it is turned into a Save As.
			// m_bReenter stops the question from being asked again when the event fires again for
			// the same command.
			if (m_bSaveAsCmd == false)
			{
				if (m_bReenter == false)
				{
					// Read-only document
					if (pj.ReadOnly && m_bSaveAsCmd == false)
					{
						// Ask user what to do
						// If YES -> do a SAVE AS
						// If NO  -> cancel
						if (DialogResult.No == MessageBox.Show(
							string.Format(res.LocalizedStrings.Save_read_only_document, Path.GetFileName(filePath)),
							res.LocalizedStrings.PW_MessageBox_Title,
							MessageBoxButtons.YesNo,
							MessageBoxIcon.Question))
						{
							cancelDefault = true;
							m_bSaveAsCmd  = true;
							return;
						}
					}
					m_bReenter = true;
				}
				m_bSaveAsCmd = true;
			}

			// A plain save of a DMS file is queued together with its current write time, so the
			// timer reports it only after the file on disk becomes newer.
			if (saveAsUI == false)
			{
				cancelDefault = false;
				if (!m_integrator.IsProjectWiseDocument(filePath))
					return; // do default save, do not register it in DMS

				m_documentsToReportSaved.Add(new FileInformation(filePath, new FileInfo(filePath).LastWriteTime));
				m_timer.Start();
				return;
			}

			List<string> saveFormatsArray = new List<string>(0);
			List<string> saveFormatsStringsArray = new List<string>(0);
			int nDocTypesCount = 0;
			foreach (string saveFormatsString in saveFormatsStrings)
			{
				// The extension is taken from the parenthesised part of the description. For "Name
				// (*.a;*.b)" this gives "*.a" after cutting at ';' and dropping ')', and ".a"
				// after removing '*'. If there is no '(' then IndexOf returns -1, and the whole
				// string is used.
				int nPos1 = saveFormatsString.IndexOf("(");
				string sExtensionsPart = saveFormatsString.Substring(nPos1 + 1);
				sExtensionsPart = sExtensionsPart.Replace(")","");
				int nPos2 = sExtensionsPart.IndexOf(';');
				if (0 < nPos2)
					sExtensionsPart = sExtensionsPart.Substring(0, nPos2);
				saveFormatsArray.Add(sExtensionsPart.Replace("*",""));//"*.vsd"

				saveFormatsStringsArray.Add(saveFormatsString);

				nDocTypesCount++;
			}

			string[] strExtensions = saveFormatsArray.ToArray();
			string[] strDescriptions = saveFormatsStringsArray.ToArray();
			string initialFilePath = filePath;
			uint nFormatIndex = FindCurrentSaveFormatIdx(filePath, pj.Name, strExtensions);

			// Repeat until nonexistent document is provided
			do
			{
				// Display PW dialog
				bool cancelled = cancelDefault;

				// Read-write document or Read-only
				if (null != ExceptionsHandler.RunInTryCatch(delegate
				{
					m_integrator.SaveDocumentAsDlg2(
						pj.Name,
						ref nFormatIndex,
						ref strExtensions,
						ref strDescriptions,
						ref filePath,
						out cancelled);
				}))
				{
					MessageBox.Show(
							res.LocalizedStrings.Could_not_save_messagebox_text,
							res.LocalizedStrings.PW_MessageBox_Title, MessageBoxButtons.OK,
							MessageBoxIcon.Error);
					return;
				}
				cancelDefault = cancelled;

				if (string.IsNullOrEmpty(filePath))
				{
					// Cancel was pressed
					cancelDefault = true;
					break;
				}

				if (MAX_FILE_PATH < filePath.Length)
				{
					MessageBox.Show(this.ParentWindow, res.LocalizedStrings.Save_filepath_too_long, res.LocalizedStrings.PW_MessageBox_Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
					ExceptionsHandler.RunInTryCatch(delegate
					{
						m_integrator.DeleteDocument(filePath);
					});
				}
				else
				{
					bRepeatInCaseTemporaryFileReadingIssue = false;
				}
			}
			while (bRepeatInCaseTemporaryFileReadingIssue);

            // A null path after a cancelled earlier dialog counts as not cancelled, so callers
            // such as the close confirmation do not raise a second cancel message.
            if (null == filePath  && bPrevDialogCancelled && cancelDefault)
                cancelDefault = false; // to prevent Cancel message fired by callers in case of cancel (like in close confirmation dialog pressed no)

			if (filePath == null)
			{
				if (cancelDefault)
					return;

				// Create a fake FileInfo object so that the OnDocumentClosed is called
				m_documentsToReportClosed.Add(new FileInformation(pj.FullName,
					m_application.Caption, true, initialFilePath));
				m_timer.Start();
				return;
			}

			// delete file. MS will throw dialog 'file exists'
			if (File.Exists(filePath))
				File.Delete(filePath);

			// Save project using MS standard functionality
			try
			{
				// This is set for the duration of SaveAs, because the nested BeforeSave with
				// command handling off compares against it to skip queueing a close for the
				// original path.
				m_CurrentlySavedAsPwDocument = initialFilePath;

				// nFormatIndex is the index the dialog returned into strExtensions, which was
				// built from saveFormatsStrings in the same order, so it also indexes saveFormats.
				if (saveFormats[nFormatIndex] == AllSaveFormats.exPDF ||
					saveFormats[nFormatIndex] == AllSaveFormats.exXPS)
				{
					// PDF and XPS enum values are their PjDocExportType value plus 100, so
					// subtracting 100 gives the export type. For example, exXPS = 101 becomes
					// export type 1.
					m_application.DocumentExport(filePath, (PjDocExportType)((int)saveFormats[nFormatIndex] - 100), Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
				}
                else if (saveFormats[nFormatIndex] == AllSaveFormats.pjXML)
                {
                    // XML is saved through SaveAs with the "MSProject.xml" format name; the pjMPP
                    // argument is passed alongside that name rather than being the format that is
                    // written.
                    pj.SaveAs(filePath, PjFileFormat.pjMPP, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, "MSProject.xml", Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                }
				else
				{
					pj.SaveAs(filePath, (PjFileFormat)saveFormats[nFormatIndex], Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
				}
				// If SaveAs returns without writing the file, the DMS placeholder is deleted and
				// nothing is reported.
				if (!File.Exists(filePath))
				{
					m_integrator.DeleteDocument(filePath);
					return;
				}
			}
			catch (Exception e)
			{
				ScopesLogger.WriteWarnException(e, "Exception on project.SaveAs");
				ExceptionsHandler.RunInTryCatch(delegate
				{
					m_integrator.DeleteDocument(filePath);
				});
				return;
			}
			finally
			{
				m_CurrentlySavedAsPwDocument = null;
			}

            //close actual version
            if (m_integrator.IsProjectWiseDocument(filePath))
            {
                //update modified document in server
                ExceptionsHandler.RunInTryCatch(delegate
                {
                    m_integrator.UpdateServerCopy(filePath, false);
                });

                // When the original path no longer exists on disk, the timer reports a save with
                // MinValue as the baseline, so any saved state on disk counts as newer.
                if (!File.Exists(initialFilePath))
                {
                    m_documentsToReportSaved.Add(new FileInformation(filePath, DateTime.MinValue));
                    m_timer.Start();
                }
            }

            // Export-only formats leave the open project on its previous file, so the new path is
            // reported as closed rather than saved-as.
            if (saveFormats[nFormatIndex] == AllSaveFormats.pjCSV ||
                saveFormats[nFormatIndex] == AllSaveFormats.pjTXT ||
                saveFormats[nFormatIndex] == AllSaveFormats.pjXLS ||
                saveFormats[nFormatIndex] == AllSaveFormats.pjXLSB ||
                saveFormats[nFormatIndex] == AllSaveFormats.pjXLSX ||
                saveFormats[nFormatIndex] == AllSaveFormats.exPDF ||
                saveFormats[nFormatIndex] == AllSaveFormats.exXPS ||
                saveFormats[nFormatIndex] == AllSaveFormats.pjXML)
            {
                m_documentsToReportClosed.Add(new FileInformation(filePath,
                    m_application.Caption, true, initialFilePath));
                m_timer.Start();
            }
            else
            {
                // Raise "Save As" event with original and new document names
                if (File.Exists(initialFilePath))
                {
                    m_documentsToReportSavedAs.Add(new FileInformation(filePath,
                    m_application.Caption, false, initialFilePath));
                    m_timer.Start();
                }
            }

			AddDocumentToPWMRU(filePath, pj.Name, pj.ReadOnly);
			UpdateRibbonCtls();

			if (bNeedToClose)
			{
				// The actual close waits for OnDocumentSaved, because the save is reported to the
				// server asynchronously by the timer.
				m_documentPathToCloseAfterSave = m_application.ActiveProject.FullName;
				ScopesLogger.WriteTrace("Schedule close for " + m_documentPathToCloseAfterSave);
			}
		}
	}

	private void OnDocumentSaved(string documentPath)
	{
		using (ScopesLogger logger = new ScopesLogger().ParamTrace("documentPath", documentPath))
		{
			ScopesLogger.WriteTrace("OnDocumentSaved: " + documentPath);

			if (null != ExceptionsHandler.RunInTryCatch(delegate
			{
				m_integrator.SaveDocument(documentPath);
			}))
			{
				return;
			}

			CloseAfterSave(documentPath);

			UpdateRibbonCtls();
			logger.ContextInfo("Document saved: " + documentPath);
		}
	}

	/// <summary>
	/// Runs the close scheduled for this document, once its save or Save As is reported
	/// </summary>
	private void CloseAfterSave(string documentPath)
	{
		// The path is compared without regard to case against the saved path, but compared
		// exactly against the active project, so the scheduled close only runs while that
		// document is still in front.
		if( m_documentPathToCloseAfterSave != null
			&& m_documentPathToCloseAfterSave.ToLower() == documentPath.ToLower() 
			&& m_documentPathToCloseAfterSave == m_application.ActiveProject.FullName )
		{
			ScopesLogger.WriteTrace("Document should be closed");
			m_documentPathToCloseAfterSave = null;

			if( m_application.ActiveProject.Saved )
				m_application.ActiveWindow.Close();
			else ScopesLogger.WriteTrace("Document cannot be closed because not saved");
		}
	}

	private void OnDocumentSavedAs(string documentPath, string origDocumentPath)
	{
		using (ScopesLogger logger = new ScopesLogger().ParamTrace("documentPath", documentPath))
		{
			if (null != ExceptionsHandler.RunInTryCatch(delegate
			{
				m_integrator.DocumentSavedAs(documentPath);
			}))
			{
				return;
			}

			if (!String.IsNullOrEmpty(origDocumentPath) && m_integrator.IsProjectWiseDocument(origDocumentPath))
			{
				if (null != ExceptionsHandler.RunInTryCatch(delegate
				{
					m_integrator.CloseDocument(origDocumentPath, 1);
				}))
				{
					return;
				}
			}

			CloseAfterSave(documentPath);

			UpdateRibbonCtls();
			logger.ContextInfo("Document saved as: " + documentPath);
		}
	}

	private void OnDocumentClosed(string documentPath)
	{
		using (ScopesLogger logger = new ScopesLogger().ParamTrace("documentPath", documentPath))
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
			logger.ContextInfo("Document closed: " + documentPath);
		}
	}

	/// <summary>
	/// Opens in MS Project
	/// </summary>
	/// <param name="filePath">FilePath</param>
	/// <param name="readOnly">True if no changes can be done to this document</param>
	public void OpenMSProjectProject(string filePath, bool readOnly)
	{
		using (ScopesLogger logger = new ScopesLogger().ParamTrace("filePath", filePath))
		{
			Microsoft.Office.Interop.MSProject.Project pj = null;
			m_application.Visible = true;

			try
			{
				if (!m_application.FileOpenEx(
					filePath, readOnly,
					Type.Missing, Type.Missing, Type.Missing,
					Type.Missing, Type.Missing, Type.Missing,
					Type.Missing, Type.Missing, Type.Missing,
					PjPoolOpen.pjPromptPool, Type.Missing,
					Type.Missing, Type.Missing, Type.Missing,
					Type.Missing))
				{
					// cannot open the document
					m_integrator.CloseDocumentAndFree(filePath);
					return;
				}

				pj = m_application.ActiveProject;
			}
			catch (COMException comException)
			{
				if (comException.Message.Contains(StringErrorTemplateHR))
					MessageBox.Show(
						res.LocalizedStrings.Could_not_open_messagebox_text,
						res.LocalizedStrings.PW_MessageBox_Title,
						MessageBoxButtons.OK,
						MessageBoxIcon.Error);

				ScopesLogger.WriteErrorException(comException, "Exception on application.FileOpenEx");

				ExceptionsHandler.RunInTryCatch(delegate
				{
					m_integrator.CloseDocumentAndFree(filePath);
				});
				return;
			}

			string strTitle = "";

			if (null != ExceptionsHandler.RunInTryCatch(delegate
			{
				m_integrator.DocumentOpened(
					filePath,
					readOnly,
					out strTitle);
			}))
			{
				return;
			}

			RecordFeature("open", filePath);

			logger.ContextInfo("Document opened: " + filePath);

			//Add document to the MRU list
			if (null != pj)
				AddDocumentToPWMRU(filePath, pj.Name, pj.ReadOnly);

			UpdateRibbonCtls();
		}
	}

	/// <summary>
	/// Update Ribbon Controls
	/// </summary>
	protected override void UpdateRibbonCtls()
	{
		using (ScopesLogger logger = new ScopesLogger())
		{
			IRibbonUI ribbonUI = m_parent.GetRibbonUI();
			if (ribbonUI == null)
				return;

			ribbonUI.InvalidateControl("PWIntegrationSwitch");
			ribbonUI.InvalidateControl("PWDocumentProperties");
			m_parent.UpdateTitleblockRibbon();
		}
	}

	public override string CustomRibbonUI(string ribbonID)
	{
		using (ScopesLogger logger = new ScopesLogger())
		{
			return m_resManager.GetParsedString("Microsoft_MSProject_Project_16");
		}
	}

	/// <summary>
	/// Event handler for timer
	/// </summary>
	/// <param name="source">Source</param>
	/// <param name="e">Event arguments</param>
	public override void TimerCallback(Object source, EventArgs e)
	{
		// m_bInTimerCallback lets OnBeginShutdown wait until a running callback has finished.
		using (ScopesLogger logger = new ScopesLogger())
		{
			m_bInTimerCallback = true;

			bool restartTimer = true;
			try
			{
				//Stop timer
				m_timer.Stop();

				List<string> openProjects = new List<string>();
				foreach (Microsoft.Office.Interop.MSProject.Project doc in m_application.Projects)
				{
					openProjects.Add(doc.FullName.ToLower());

					//Process documents to be reported as saved
					for (int i = 0; i < m_documentsToReportSaved.Count; ++i)
					{
						string savedPath = m_documentsToReportSaved[i].fileName;
						// Ignore file name comparison case
						if (savedPath.ToLower() == doc.FullName.ToLower())
						{
							FileInfo fi = new FileInfo(savedPath);
							// Fires only once when doc is saved
							if (doc.Saved && fi.LastWriteTime > m_documentsToReportSaved[i].LastWriteTime)
							{
								//Order is important
								m_documentsToReportSaved.RemoveAt(i);
								OnDocumentSaved(savedPath);
								break;
							}
						}
					}

					//Process documents to be reported as "Save As"
					for (int i = 0; i < m_documentsToReportSavedAs.Count; ++i)
					{
						string savedPath = m_documentsToReportSavedAs[i].fileName;
						string origPath = m_documentsToReportSavedAs[i].origFileName;

						if (savedPath.ToLower() == doc.FullName.ToLower())
						{
							if (m_application.ActiveProject.FullName == doc.FullName)
							{
								if (NativeMethods.IsWindowEnabled(m_documentsToReportSavedAs[i].hWnd))
								{
									//Try to get read permissions; while the original is held, try again on the next tick
									FileStream fs = null;
									try
									{
										fs = File.Open(origPath, FileMode.Open, FileAccess.Read, FileShare.Read);
									}
									catch (IOException)
									{
									}
									if (null != fs)
									{
										//if succeeded, file was saved
										//Order is important
										fs.Close();
										m_documentsToReportSavedAs.RemoveAt(i);
										OnDocumentSavedAs(savedPath, origPath);
										break;
									}
								}
							}
						}
					}
				}

				// Saved and Save As entries of a file that is not an open project (closed, or an export) can
				// never be reported; they are dropped so that the timer can stop.
				m_documentsToReportSaved.RemoveAll(fi => !openProjects.Contains(fi.fileName.ToLower()));
				m_documentsToReportSavedAs.RemoveAll(fi => !openProjects.Contains(fi.fileName.ToLower()));

				//Process documents to be reported as closed
				for (int i = 0; i < m_documentsToReportClosed.Count; ++i)
				{
					string closedPath = m_documentsToReportClosed[i].fileName;
					bool bProjectExists = false;
					foreach (Microsoft.Office.Interop.MSProject.Project pj in m_application.Projects)
					{
						if (closedPath.ToLower() == pj.FullName.ToLower())
						{
							bProjectExists = true;
							try
							{
								if ((m_application.ActiveProject.FullName.ToLower() == pj.FullName.ToLower()) &&
									NativeMethods.IsWindowEnabled(m_documentsToReportClosed[i].hWnd))
								{
									// A save to the file system replaces the entry with one that
									// has savingToFS cleared. The document is then reported closed
									// only after it leaves Project.
									if (m_documentsToReportClosed[i].savingToFS)
									{
										// File has been moved to FS. Do not communicate to DMS that the file has been closed.
										m_documentsToReportClosed[i] = new FileInformation(closedPath, m_documentsToReportClosed[i].hWnd);
										break;
									}
									else
									{
										// There's been a case reported that document is still open with document actually closed.
										// So asking the documents internal save state as well
										bool saveStillQueued = false;
										// While a save of the same path is still queued the close
										// is held back, because the document may still be open.
										foreach (FileInformation fi in m_documentsToReportSaved)
											if (fi.fileName == closedPath)
											{
												saveStillQueued = true;
												break;
											}

										if (saveStillQueued)
										{
											// This continue moves to the next project in the inner
											// foreach, not to the next closed item.
											continue;
										}
										
											// Order is important
											m_documentsToReportClosed.RemoveAt(i);
											break;
									}
								}
							}
							catch (Exception)
							{
								m_documentsToReportClosed.RemoveAt(i);
							}
							break;
						}
					}
					// Document that was closed before document the start to effectively close
					if (!bProjectExists)
					{
						FileInfo fi = new FileInfo(closedPath);
						if (fi.Exists)
						{
							try
							{
								// For a file that is no longer open in Project, an exclusive open
								// that fails with IOException means something still holds it, so
								// the close is retried on the next tick.
								FileStream fs = fi.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
								fs.Close();
							}
							catch (IOException)
							{
								bProjectExists = true;
							}
							catch (Exception)
							{
								// Any other failure, such as access denied on a read-only copy, says
								// nothing of a holder: the close is reported now.
								m_documentsToReportClosed.RemoveAt(i);
								OnDocumentClosed(closedPath);
								bProjectExists = true;
							}
						}
					}

					// Document that was closed before document the start to effectively close
					if (!bProjectExists)
					{
						// Removing the item at i shifts the next entry into i, and the loop
						// increment then skips it until the next tick.
						m_documentsToReportClosed.RemoveAt(i);
						OnDocumentClosed(closedPath);
					}

				}
				// The timer stops once all queues are empty or shutdown has begun. Any exception
				// leaves restartTimer true, so the timer keeps retrying until shutdown.
				if (m_isAppShuttingDown ||
					(m_documentsToReportClosed.Count == 0 && m_documentsToReportSaved.Count == 0 && m_documentsToReportSavedAs.Count == 0))
				{
					restartTimer = false;
					return;
				}
			}
			catch (System.Exception)
			{
				//This can be if document was saved from another application
				//or when Window is closed
			}
			finally
			{
				if (restartTimer && !m_isAppShuttingDown)
					m_timer.Start();
				m_bInTimerCallback = false;
			}
		}  
	}
	
	/// <summary>
	/// Opens document
	/// </summary>
	/// <param name="documentName">Document name</param>
	/// <param name="readOnly">Read only</param>
	/// <param name="byDDE">If it was opened from DDE</param>
	public override void Open(string documentName, bool readOnly, bool byDDE = false)
	{
		using (ScopesLogger logger = new ScopesLogger().ParamTrace("documentName", documentName))
		{
			string filePath = "";
			if (null != ExceptionsHandler.RunInTryCatch(delegate
			{
				m_integrator.OpenDocument(
					documentName,
					out filePath,
					ref readOnly);
			}))
			{
				return;
			}

			//Not interested in any DMS file
			if (filePath != null && filePath.Length != 0)
				OpenMSProjectProject(filePath, readOnly);
		}
	}

	/// <summary>
	/// Open ODMA document
	/// </summary>
	/// <param name="odmaId">ODMA Id</param>
	/// <param name="filePath">File path</param>
	/// <param name="readOnly">Read only</param>
	protected override void OpenMRUItem(string odmaId, string filePath, bool readOnly)
	{
		using (ScopesLogger logger = new ScopesLogger().ParamTrace("odmaId", odmaId).ParamTrace("filePath", filePath))
		{
			//Not interested in any DMS file
			if (filePath != null && filePath.Length != 0)
			{
				//Check if document is open already. If so activate it
				for (int i = 1; i <= m_application.Projects.Count; ++i)
				{
					Microsoft.Office.Interop.MSProject.Project doc = m_application.Projects[i];
					// A match needs an open window, because the project is brought forward by
					// activating its first window.
					if (doc.FullName.ToLower() == filePath.ToLower() && null != doc.Windows && doc.Windows.Count != 0)
					{
						doc.Windows[1].Activate();
						AddDocumentToPWMRU(doc.FullName, doc.Name, doc.ReadOnly);
						return;
					}
				}
			}

			logger.ContextInfo("Document opening: " + odmaId);

			Open(odmaId, readOnly);
		}
	}

	private uint FindCurrentSaveFormatIdx(string sFilePath, string sDocName, string[] arrExtensions)
	{
		using (ScopesLogger logger = new ScopesLogger())
		{
			// Anonymous document
			if (sFilePath == sDocName)
				return 0;
			uint nIdx = 0;
			foreach (string sExt in arrExtensions)
			{
				// A matching extension selects that format's position. An unknown extension and an
				// unsaved document both fall back to index 0, the first format.
				if (Path.GetExtension(sFilePath).ToLower() == sExt.ToLower())
					return nIdx;
				nIdx++;
			}
			return 0;
		}
	}

	/// <summary>
	/// Does the current document is the PW one
	/// </summary>
	/// <returns>True if PW one</returns>
	public override bool IsProjectWiseDocument()
	{
		using (ScopesLogger logger = new ScopesLogger())
		{
			if (m_application.Projects.Count == 0 || m_application.ActiveProject == null)
				return false;

			return m_integrator.IsProjectWiseDocument(m_application.ActiveProject.FullName);
		}
	}

	public override void ExecuteSaveAs()
	{
		using (ScopesLogger logger = new ScopesLogger())
		{
			CommandHandling_Enabled = true;

			// Find the "Save As" (id=748) button
			CommandBar bar = m_application.CommandBars["Menu Bar"];
			// The built-in Save As command is found on "Menu Bar" by SAVEAS_ID and run, which
			// makes Project raise BeforeSave with the Save As UI.
			CommandBarButton srchCtl  = (CommandBarButton)bar.FindControl(
				MsoControlType.msoControlButton,
				SAVEAS_ID, Type.Missing, Type.Missing, true);

			// invoke the button behavior
			srchCtl.Execute();
		}
	}

	public override bool UseIntegratedSaveAsInsteadSave
	{
		get
		{
			// Unsaved and read-only projects are always sent through the integrated Save As
			// instead of Save.
			if (String.IsNullOrEmpty(m_application.ActiveProject.Path) || m_application.ActiveProject.ReadOnly)
				return true;
			return false;
		}
	}

	private void SetDisplayAlerts(bool bDisplayAlerts)
	{
		using (ScopesLogger logger = new ScopesLogger())
		{
			//This is to avoid error "String was not recognized..." when executing macroes
			//in EN locale on computer with different locales
			CultureInfo ci = System.Threading.Thread.CurrentThread.CurrentCulture;
			try
			{
				// DisplayAlerts is set under en-US, because otherwise a different thread culture
				// causes a "String was not recognized" error.
				System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
				m_application.DisplayAlerts = bDisplayAlerts;
			}
			finally
			{
				System.Threading.Thread.CurrentThread.CurrentCulture = ci;
			}
		}
	}

	public override bool ShowBackstageSaveAs(ref bool cancelDefault)
	{
		using (ScopesLogger logger = new ScopesLogger())
		{
			if (m_application.ActiveProject.ReadOnly)
				return false;

			cancelDefault = false;
			return true;
		}
	}

	public CommandBar GetAppCommandBar()
	{
		using (ScopesLogger logger = new ScopesLogger())
		{
			if(null != m_application && m_application.Visible)
			{
				if (m_application.CommandBars != null)
					return m_application.CommandBars["Menu Bar"];
			}
			return null;
		}
	}

	protected override int GetOfficeVersion(string[] productSignatures)
	{
		foreach(var signature in productSignatures)
		{
			// Signatures are checked from the newest release down, and the first match for any
			// signature wins. Anything unmatched goes to the base implementation.
			if(signature.Contains("ProjectStd2021Volume") ||
				signature.Contains("ProjectStd2021Retail") ||
				signature.Contains("ProjectPro2021Volume") ||
				signature.Contains("ProjectPro2021Retail"))
				return 2021;
            if(signature.Contains("ProjectStd2019Volume") ||
                signature.Contains("ProjectStd2019Retail") ||
                signature.Contains("ProjectPro2019Volume") ||
                signature.Contains("ProjectPro2019Retail"))
             return 2019;
			if(signature.Contains("ProjectStdXVolume") ||
			   signature.Contains("ProjectStdRetail") ||
			   signature.Contains("ProjectProXVolume"))
				return 2016;
		}
		return base.GetOfficeVersion(productSignatures);
	}
}
//namespace
}
