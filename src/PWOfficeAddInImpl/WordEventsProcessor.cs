using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using System.Runtime.InteropServices;

using Word = Microsoft.Office.Interop.Word;
using Microsoft.Office.Core;
using res = PWOfficeAddinImpl.res;

namespace PWOfficeAddInImpl
{
    // The class WordEventsProcessor provides interaction of applications and the MicrosoftOffice via events.
    // COM events has low priority than some user operations, so, after occurance of some COM events 
    // we shall check results of these events. For example, after calling of Application.Save we can't 
    // immediated check that the document file is saved, since it could be saved later. If instead of it we call 
    // some other operation with MicrosoftOffice objects, it will be called before actual saving.
    // In these cases a timer is used that is called after some time (COM events has 
    // higher priority) and it checks the document state. After successfull saving the timer 
    // calls OnDocumentSaved function.
    internal class WordEventsProcessor : EventsProcessor
    {
        /// <summary>
        /// Index-parallel with WORD_SAVE_FORMAT_STRINGS, 14 entries each, where entry i of both
        /// names the same format. A new format goes into both at the same position.
        /// </summary>
        static readonly int[] WORD_SAVE_FORMATS = new int[] { (int)Word.WdSaveFormat.wdFormatXMLDocument, (int)Word.WdSaveFormat.wdFormatXMLDocumentMacroEnabled, 
                                                        (int)Word.WdSaveFormat.wdFormatDocument97, (int)Word.WdSaveFormat.wdFormatXMLTemplate, (int)Word.WdSaveFormat.wdFormatXMLTemplateMacroEnabled, 
                                                        (int)Word.WdSaveFormat.wdFormatTemplate97, (int)Word.WdSaveFormat.wdFormatPDF, (int)Word.WdSaveFormat.wdFormatXPS,
                                                        (int)Word.WdSaveFormat.wdFormatWebArchive, (int)Word.WdSaveFormat.wdFormatRTF, (int)Word.WdSaveFormat.wdFormatText, 
                                                        (int)Word.WdSaveFormat.wdFormatFlatXML, (int)Word.WdSaveFormat.wdFormatXML, (int)ExtraSaveFormats.wdODT};

        /// <summary>
        /// WORD_SAVE_FORMATS with wdStrictOpenXMLDocument inserted before wdODT, 15 entries,
        /// parallel to WORD_SAVE_FORMAT_STRINGS2013. Positions 0 to 12 match the older table; from
        /// 13 on they differ.
        /// </summary>
        static readonly int[] WORD_SAVE_FORMATS2013 = new int[] { (int)Word.WdSaveFormat.wdFormatXMLDocument, (int)Word.WdSaveFormat.wdFormatXMLDocumentMacroEnabled,
                                                        (int)Word.WdSaveFormat.wdFormatDocument97, (int)Word.WdSaveFormat.wdFormatXMLTemplate, (int)Word.WdSaveFormat.wdFormatXMLTemplateMacroEnabled, 
                                                        (int)Word.WdSaveFormat.wdFormatTemplate97, (int)Word.WdSaveFormat.wdFormatPDF, (int)Word.WdSaveFormat.wdFormatXPS,
                                                        (int)Word.WdSaveFormat.wdFormatWebArchive, (int)Word.WdSaveFormat.wdFormatRTF, (int)Word.WdSaveFormat.wdFormatText, 
                                                        (int)Word.WdSaveFormat.wdFormatFlatXML, (int)Word.WdSaveFormat.wdFormatXML, (int)ExtraSaveFormats.wdStrictOpenXMLDocument, (int)ExtraSaveFormats.wdODT};

        static readonly string[] WORD_SAVE_FORMAT_STRINGS = new string[] {"", "MacroEnabledDocument", "Doc", "Template", "MacroEnabledTemplate", "Dot", "", "", "WebArchive", 
                                                             "Rtf", "Text", "FlatXML", "XML", "ODT"};

        static readonly string[] WORD_SAVE_FORMAT_STRINGS2013 = new string[] {"", "MacroEnabledDocument", "Doc", "Template", "MacroEnabledTemplate", "Dot", "", "", "WebArchive", 
                                                             "Rtf", "Text", "FlatXML", "XML", "DocxStrict", "ODT"};

        /// <summary>
        /// Positions in the format tables; in both tables 10 and 11 are Text and FlatXML, so
        /// inserting a format before them requires changing these numbers.
        /// </summary>
        static readonly List<int> m_lNotSupportedSaveFormatIndex = new List<int>(new int[] { 10, 11 });

        /// <summary>
        /// Returned when no extension matches, which is position 0 of the format tables.
        /// </summary>
        static readonly uint WORD_DEFAULT_FORMAT = 0;

        protected  static readonly int DOCUMENTS_AUTOCLOSE_PERIOD = 10000;

        /// <summary>
        /// The parts before and after the first '|' list the same extensions; keep both in step
        /// when adding one.
        /// </summary>
        static readonly string WORD_OPEN_FILTER = "*.docx;*.docm;*.dotx;*.dotm;*.doc;*.dot;*.htm;*.html;*.rtf;*.mht;*.mhtml;*.xml;*.odt;*.pdf|*.docx;*.docm;*.dotx;*.dotm;*.doc;*.dot;*.htm;*.html;*.rtf;*.mht;*.mhtml;*.xml;*.odt;*.pdf||";

        static readonly int SAVEAS_ID = 748;

        /// <summary>
        /// Cast to int and stored beside WdSaveFormat values in the format tables.
        /// </summary>
        private enum ExtraSaveFormats
        {
            wdODT = 23,
            wdStrictOpenXMLDocument = 24
        }

        private bool _disposed;
                
        // Represents the Microsoft Word application
        private Word.Application m_application = null; 

        // Represents the instance of ApplicationEvents4_Event interface that receives delegates of application events
        private Word.ApplicationEvents4_Event m_appEvents = null;            
        
        // Represent the Microsoft Word Documents collection
        private Word.Documents m_appDocuments = null;

        // List of documents to report about their states.
        // * a word document can be saved by callind word app. api. This function return after sending a command 
        // and not waiting the actual saving. So we need to wait and then reply that the document has been saved;
        private List<FileInformation> m_documentsToReportSaved = new List<FileInformation>();

        // * same for save as
        private List<FileInformation> m_documentsToReportSavedAs = new List<FileInformation>();

        // * same for close operation
        private List<FileInformation> m_documentsToReportClosed = new List<FileInformation>();

        // List of inserted documents to close after they have been opened by MS Word
        private List<string> m_insertedDocuments = new List<string>();

        // timer for processing tasks that shall be started with a delay
        private System.Windows.Forms.Timer m_documentsAutoCloseTimer = null;

        // Documents that are being closed in PW
        private List<string> m_documentsInClosingState = new List<string>();

        // Full name of the invisible placeholder document
        private string m_placeholderName = "";

        private bool m_bSaveAsCmd = true;

        private bool m_bReenter = false;

        private bool m_bNeedCloseAfterSave = false;

        #region Microsoft Word events delegates     

        // Delegates for the MS Word application events.
        private Word.ApplicationEvents4_DocumentBeforeSaveEventHandler m_documentBeforeSaveEventHandler = null;

        private Word.ApplicationEvents4_DocumentBeforeCloseEventHandler m_documentBeforeCloseEventHandler = null;
        
        private Word.ApplicationEvents4_WindowActivateEventHandler m_windowActivateEventHandler = null;
       
        private Word.ApplicationEvents4_QuitEventHandler m_quitEventHandler = null;

        private OfficeKeyboardHook.OfficeShortcutEventHandler m_openDocumentHandler = null;

        private OfficeKeyboardHook m_keyboardHook = null;

        #endregion
        

        public WordEventsProcessor()
        {
            m_applicationID = "PW MS Word";
        }

        // Attaches the processor to MS Word; any other host is refused so that the next processor is tried.
        protected override void Initialize(object officeApplication, OfficeConnectorBase parent, object addInObject)
        {
            using (new ScopesLogger())
            {
                m_application = officeApplication as Word.Application;
                if (null == m_application)
                    throw new EventsProcessorInitializationException("The host is not MS Word");

                base.Initialize(officeApplication, parent, addInObject);

                m_appEvents = m_application;
                m_appDocuments = m_application.Documents;
                m_projectWiseMRUList = new ProjectWiseMRUList(ProjectWiseMRUList.MRUApplication.Word);

                m_documentBeforeSaveEventHandler = new Word.ApplicationEvents4_DocumentBeforeSaveEventHandler(OnDocumentBeforeSave);
                m_documentBeforeCloseEventHandler = new Word.ApplicationEvents4_DocumentBeforeCloseEventHandler(OnDocumentBeforeClose);
                m_windowActivateEventHandler = new Word.ApplicationEvents4_WindowActivateEventHandler(OnWindowActivate);
                m_quitEventHandler = new Word.ApplicationEvents4_QuitEventHandler(OnQuit);
                m_openDocumentHandler = new OfficeKeyboardHook.OfficeShortcutEventHandler(OnDocumentOpen);
                m_keyboardHook = new OfficeKeyboardHook(GetAppCommandBar);

                m_documentsAutoCloseTimer = new System.Windows.Forms.Timer();
                m_documentsAutoCloseTimer.Interval = DOCUMENTS_AUTOCLOSE_PERIOD;
                m_documentsAutoCloseTimer.Tick += new EventHandler(DocumentsAutoCloseTimer_Tick);
                m_documentsAutoCloseTimer.Start();
            }
        }

        // Attaches to the MS Word events after the add-in has started.
        public override void OnAddInStartupComplete()
        {
            using (new ScopesLogger())
            {
                // The addin is required for integration activation\deactivation.
                EnableEvents(true);
            }
        }

        // Handles events connection states
        protected override void EnableEvents(bool state)
        {
            using (new ScopesLogger())
            {
                // Handlers are attached only when neither m_DMSOFF nor m_generalDMSOFF is set;
                // otherwise this call detaches. Each true call adds the handlers again, so two
                // calls without a false in between deliver every event twice.
                if (state && !m_DMSOFF && !m_generalDMSOFF)
                {
                    // Attach to DocumentSave event
                    m_appEvents.DocumentBeforeSave += m_documentBeforeSaveEventHandler;
                    // Attach to DocumentClose event
                    m_appEvents.DocumentBeforeClose += m_documentBeforeCloseEventHandler;
                    // Attach to WindowActivate event
                    m_appEvents.WindowActivate += m_windowActivateEventHandler;
                    // Attach to QuitHandler event
                    m_appEvents.Quit += m_quitEventHandler;
                    // Attach to open comand event
                    m_keyboardHook.OpenShortcutDown += m_openDocumentHandler;
                }
                else
                {
                    try 
                    {
                        //for MS word 2013, without the try, we are getting an exception " The remote server machine does not exist or is not available."
                        // Detach to DocumentSave event
                        m_appEvents.DocumentBeforeSave -= m_documentBeforeSaveEventHandler;
                        // Detach to DocumentClose event
                        m_appEvents.DocumentBeforeClose -= m_documentBeforeCloseEventHandler;
                        // Detach to WindowActivate event
                        m_appEvents.WindowActivate -= m_windowActivateEventHandler;
                        // Detach to QuitHandler event
                        m_appEvents.Quit -= m_quitEventHandler;
                        // Detach to open comand event
                        m_keyboardHook.OpenShortcutDown -= m_openDocumentHandler;
                    }
                    catch (NullReferenceException) { }
                    catch (COMException) { }
                }
            }
        }
        
        // Check current state.
        public override bool IsAnyPWDocumentOpened()
        {
            using (new ScopesLogger())
            {
                foreach (Word.Document document in m_application.Documents)
                    if (m_integrator.IsProjectWiseDocument(document.FullName))
                        return true;

                return false;
            }
        }
        
        // Close the placeholder document
        public override void OnBeginShutdown()
        {
            using (new ScopesLogger())
            {
                ClosePWPlaceholderDoc();
                // Set after ClosePWPlaceholderDoc, which may already quit an invisible Word; from
                // here on TimerCallback no longer reschedules itself.
                m_isAppShuttingDown = true;
                // No need in a timer in this case.
                m_timer.Stop();
            }
        }

        // This function called when AddIn is closing.
        // If some MS office document has been saved or closed recently then it won't be finished immediately, 
        // so we wait till MS word finishes background saving.
        protected override void Dispose(bool disposing)
        {
            // _disposed is set only at the end, after base.Dispose, so a second call returns here.
            if (_disposed)
                return;

            if (disposing)
            {
                using (new ScopesLogger())
                {
                    m_keyboardHook.Dispose();
                    // Detach from MS Word events.
                    EnableEvents(false);
                    m_appEvents = null;
                    
                    // It is impossible to reproduce MS-word delay, so, when current integration
                    // on documents and till MS word is still "visible", during closing we shall wait till
                    // MS word is busy. Quick waiting version
                    if (m_documentsToReportClosed.Count != 0 || m_documentsToReportSaved.Count != 0 ||
                        m_documentsToReportSavedAs.Count != 0)
                    {
                        // 200 polls of 50 ms cap the wait at about 10 seconds plus whatever
                        // DoEvents spends. Afterwards TimerCallback makes one last reporting pass.
                        // It restarts m_timer in its finally block while entries remain, which is
                        // why the timer is stopped again right after.
                        int n = 200;

                        // DoEvents keeps the UI thread pumping so Word's callbacks and queued
                        // ticks can run while background saves finish.
                        while (m_application.BackgroundSavingStatus > 0)
                        {
                            Application.DoEvents();
                            System.Threading.Thread.Sleep(50);
                            if (--n == 0)
                                break;
                        }
                        // Do report to DMS that something has been done.
                        TimerCallback(null, null);

                        // Do not collect a recently created documents.
                        m_timer.Stop();
                    }

                    if (m_documentsAutoCloseTimer != null)
                    {
                        m_documentsAutoCloseTimer.Stop();
                        m_documentsAutoCloseTimer.Dispose();
                        m_documentsAutoCloseTimer = null;
                    }

                    Marshal.ReleaseComObject(m_appDocuments);

                    // Release the current word object
                    if (null != m_application)
                    {
                        // Released innermost first: the add-in's automation object, the COMAddIn,
                        // the collection, then the application. m_application is nulled so
                        // GetAppCommandBar and DocumentsAutoCloseTimer_Tick treat Word as
                        // released.
                        object progId = m_parent.GetAddinProgId();
                        Microsoft.Office.Core.COMAddIns comAddIns = m_application.COMAddIns;
                        Microsoft.Office.Core.COMAddIn pwAddIn = comAddIns.Item(ref progId);
                        Marshal.ReleaseComObject(pwAddIn.Object);
                        Marshal.ReleaseComObject(pwAddIn);
                        Marshal.ReleaseComObject(comAddIns);
                        Marshal.ReleaseComObject(m_application);
                        m_application = null;
                    }

                    // Forces a collection so runtime callable wrappers still holding Word objects
                    // are finalized now rather than later.
                    GC.Collect();
                }
            }

            base.Dispose(disposing);
            _disposed = true;
        }

        // The event that is called when user click on the open document icon in the ribbon.
        // function Open content dialog asks a user for a document to open
        public override void OnDocumentOpen(IRibbonControl control, ref bool cancelDefault)
        {
            using (ScopesLogger logger = new ScopesLogger())
            {
                string filePath = "";
                bool readOnly = false;
                bool cancelled = cancelDefault;

                // Disable current thread windows because if the file is opened via API call below
                // and uses site password protection, the password window would be hidden by some(ms word) of  
                // current thread windows.
                m_integrator.EnableCurrThreadWindows(false);
                
                // This dialog works asynchronously, so wait till it hides, because it is modal, but stole
                // a messages before Modal dialog menu items are active.
                void action()
                {
                    // Call method that shows modal open document dialog that in turn calls MS Word file 
                    // opening function.
                    m_integrator.OpenDocumentDlgEx(out filePath, ref readOnly, out cancelled, null, WORD_OPEN_FILTER);
                    // To show a regular dialogs.
                    m_integrator.EnableCurrThreadWindows(true);
                }

                // If the dialog throws, the re-enable inside action never ran, so the error branch
                // re-enables windows itself.
                Exception exception = ExceptionsHandler.RunInTryCatch(action);
                // Show message to the user if some error occurs.
                if (null != exception)
                {
                    MessageBox.Show(ParentWindow, res.LocalizedStrings.Could_not_open_messagebox_text, res.LocalizedStrings.PW_MessageBox_Title,
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // To show a regular dialogs.
                    m_integrator.EnableCurrThreadWindows(true);
                    return;
                }

                // True means the add-in handled the command, so Word's own Open is suppressed and
                // the file is opened below.
                cancelDefault = cancelled;

                if(cancelDefault && filePath != null)
                {
                    // We shall check state after opening, since planned request may not work in this case, so it need to
                    // check.
                    if (!readOnly)
                    {
                        // If a document is already open as a read only then we shall close it.
                        if (AlreadyOpenAsReadOnly(filePath))
                        {
                            // The user asked to edit a file already open read-only.
                            // AlreadyOpenAsReadOnly has already shown its warning, the PW side is
                            // closed and freed, and the read-only copy stays open in Word.
                            ExceptionsHandler.RunInTryCatch(() => { m_integrator.CloseDocumentAndFree(filePath); });
                            return;
                        }
                    }

                    logger.ContextInfo("Document opening: " + filePath);
                    OpenWordDocument(filePath, readOnly);
                }
            }
        }

        protected override void OnDocumentProperties(IRibbonControl control, ref bool cancelDefault)
        {
            using (new ScopesLogger())
            {
                // Needs an active document, because ActiveDocument raises a COM error when none is
                // open.
                string filePath = m_application.ActiveDocument.FullName;

                // Disable current thread windows because if the file is opened via API call below
                // and uses site password protection, the password window would be hidden by some(ms word) of  
                // current thread windows.
                m_integrator.EnableCurrThreadWindows(false);
                // RunInTryCatch catches anything the dialog throws, so windows are re-enabled
                // either way.
                bool cancelled = cancelDefault;

                // Call method that shows modal dialog.
                ExceptionsHandler.RunInTryCatch(() => { m_integrator.PropertiesDlg(filePath, out cancelled); });

                cancelDefault = cancelled;

                // To show a regular dialogs.
                m_integrator.EnableCurrThreadWindows(true);
                
            }
        }

        // Checks whether docunet is embeded into another document
        private bool IsDocumentEmbeded(Word.Document document)
        {
            using (new ScopesLogger())
            {
                // Culture-sensitive, case-sensitive prefix test on FullName.
                return document.FullName.StartsWith("Document in");
            }
        }

        // Hides the placeholder window and updates the ribbon on window activation
        public void OnWindowActivate(Word.Document document, Word.Window window)
        {
            using (new ScopesLogger())
            {
                // An empty name means no placeholder. The name is compared case-insensitively, and
                // the placeholder window is hidden every time it is activated. The ribbon
                // refreshes on every activation because its state depends on the active document.
                if ("" != m_placeholderName && m_placeholderName.ToLower() == document.FullName.ToLower())
                    window.Visible = false;
                UpdateRibbonCtls();
            }
        }

        public void OnQuit()
        {
            using (new ScopesLogger())
            {
            }
        }

        // Before MS Word saves a document: a plain save of a PW document is reported to PW once MS Word has written
        // it; a save that asks for a name and was started by the add-in's commands goes to the PW save dialog
        // instead of MS Word's, and the document is saved under the chosen name.
        public void OnDocumentBeforeSave(Word.Document document, ref bool saveAsUI, ref bool cancel)
        {
            using (ScopesLogger logger = new ScopesLogger())
            {
                // MS Word raises the event again for the SaveAs2 call below.
                if (m_bReenter)
                    return;

                string filePath = document.FullName;
                logger.ContextInfo("Document saving: " + filePath);

                // Read once, so that it concerns this save only.
                bool localDialogOnCancel = LocalDialogOnCancel;
                LocalDialogOnCancel = false;

                if (!saveAsUI)
                {
                    if (m_integrator.IsProjectWiseDocument(filePath))
                    {
                        m_documentsToReportSaved.Add(new FileInformation(filePath, File.GetLastWriteTime(filePath)));
                        m_timer.Start();
                    }
                    return;
                }

                // MS Word's own Save As, when the add-in's commands did not start it.
                if (!CommandHandling_Enabled)
                {
                    CloseAfterSaveToFS(filePath, document.ActiveWindow.Caption);
                    return;
                }
                CommandHandling_SetDefault();

                // The formats of MS Word's Save As dialog, without those PW does not take.
                List<string> extensions = new List<string>();
                List<string> descriptions = new List<string>();
                List<int> formats = new List<int>();
                int nFilterIndex = 0;
                foreach (Microsoft.Office.Core.FileDialogFilter filter in m_application.get_FileDialog(Microsoft.Office.Core.MsoFileDialogType.msoFileDialogSaveAs).Filters)
                {
                    if (!m_lNotSupportedSaveFormatIndex.Contains(nFilterIndex))
                    {
                        string fileMask = filter.Extensions.Split(',')[0];
                        extensions.Add(fileMask.Replace("*", ""));
                        descriptions.Add(filter.Description + " (" + fileMask + ")");
                        formats.Add(WORD_SAVE_FORMATS2013[nFilterIndex]);
                    }
                    nFilterIndex++;
                }
                string[] strExtensions = extensions.ToArray();
                string[] strDescriptions = descriptions.ToArray();
                uint nFormatIndex = FindCurrentSaveFormatIdx(filePath, document.Name, strExtensions);

                // The dialog is shown again while the chosen path is too long; the document it made is deleted.
                string newFilePath;
                bool handled;
                do
                {
                    newFilePath = filePath;
                    handled = true;
                    if (null != ExceptionsHandler.RunInTryCatch(() => { m_integrator.SaveDocumentAsDlg2(document.Name, ref nFormatIndex, ref strExtensions, ref strDescriptions, ref newFilePath, out handled); }))
                    {
                        cancel = true;
                        MessageBox.Show(ParentWindow, res.LocalizedStrings.Could_not_save_messagebox_text, res.LocalizedStrings.PW_MessageBox_Title,
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }

                    if (!string.IsNullOrEmpty(newFilePath) && MAX_FILE_PATH < newFilePath.Length)
                    {
                        MessageBox.Show(ParentWindow, res.LocalizedStrings.Save_filepath_too_long, res.LocalizedStrings.PW_MessageBox_Title,
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        ExceptionsHandler.RunInTryCatch(() => { m_integrator.DeleteDocument(newFilePath); });
                    }
                    else break;
                }
                while (true);

                // Cancelled, or the user chose the file system: MS Word's own dialog runs for the file system, and
                // for a cancelled Save As that MS Word started.
                if (string.IsNullOrEmpty(newFilePath))
                {
                    cancel = handled && !localDialogOnCancel;
                    if (!cancel)
                        CloseAfterSaveToFS(filePath, document.ActiveWindow.Caption);
                    return;
                }

                // MS Word's own dialog is replaced by the save below.
                cancel = true;
                object fileName = newFilePath;
                object fileFormat = formats[(int)nFormatIndex];
                try
                {
                    m_bReenter = true;
                    document.SaveAs2(ref fileName, ref fileFormat);
                }
                catch (Exception ex)
                {
                    ScopesLogger.WriteErrorException(ex, "Exception on document.SaveAs2");
                    ExceptionsHandler.RunInTryCatch(() => { m_integrator.DeleteDocument(newFilePath); });
                    MessageBox.Show(ParentWindow, res.LocalizedStrings.Could_not_save_messagebox_text, res.LocalizedStrings.PW_MessageBox_Title,
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                finally
                {
                    m_bReenter = false;
                }

                // A document that had a file reports a Save As, which also closes the original in PW; a new one
                // reports its first save.
                if (File.Exists(filePath))
                    m_documentsToReportSavedAs.Add(new FileInformation(newFilePath, document.ActiveWindow.Caption, false, filePath));
                else
                    m_documentsToReportSaved.Add(new FileInformation(newFilePath, DateTime.MinValue));
                m_timer.Start();

                AddDocumentToPWMRU(newFilePath, document.Name, document.ReadOnly);
                UpdateRibbonCtls();
            }
        }

        // A PW document that MS Word saves to the file system on its own is reported closed once MS Word has let go
        // of it; the close report loop gives the save one more pass before it drops the entry.
        private void CloseAfterSaveToFS(string filePath, string windowTitle)
        {
            if (m_integrator.IsProjectWiseDocument(filePath))
            {
                m_documentsToReportClosed.Add(new FileInformation(filePath, windowTitle, true));
                m_timer.Start();
            }
        }

        // Before MS Word closes a document: a PW document is reported closed once MS Word has let go of it.
        public void OnDocumentBeforeClose(Word.Document document, ref bool cancel)
        {
            using (new ScopesLogger())
            {
                ClosePWDocument(document.FullName, document.ActiveWindow.Caption);
            }
        }

        // The function calls after MS word has been saved document.
        // Reports the saving of the document to PW.
        private void OnDocumentSaved(string documentPath)
        {
            using (ScopesLogger logger = new ScopesLogger().ParamTrace("documentPath", documentPath))
            {
                // A failed PW save is swallowed: the ribbon is not refreshed and nothing is logged
                // as saved.
                if (null != ExceptionsHandler.RunInTryCatch( () => { m_integrator.SaveDocument(documentPath); }))
                {
                    // Ignore error, since actual saving in MS Word doesn't depend on PW.
                    return;
                }

                // Update ribbon according to new state
                UpdateRibbonCtls();
                logger.ContextInfo("Document saved: " + documentPath);
            }
        }

        // Handles document save as event, to ensure that new file path is under PW control
        // otherwise function performs save operation in workflow
        private void OnDocumentSavedAs(string documentPath, string origDocumentPath)
        {
            using (ScopesLogger logger = new ScopesLogger().ParamTrace("documentPath", documentPath))
            {
                // If document saved file path is not under PW control (external file), try add it to PW
                if (null != ExceptionsHandler.RunInTryCatch( () => { m_integrator.DocumentSavedAs(documentPath); }))
                {
                    return;
                }

                // If original file path is under PW control and currently saved as external file, auto close it.
                if (! String.IsNullOrEmpty(origDocumentPath) && m_integrator.IsProjectWiseDocument(origDocumentPath))
                {
                    // Runs only after DocumentSavedAs succeeded; the original path is closed on
                    // the PW side because Word now holds the file under the new path.
                    if (null != ExceptionsHandler.RunInTryCatch(() => { m_integrator.CloseDocument(origDocumentPath, 1); } ))
                    {
                        // Ignore error for closing a document, because the file will be not shown as
                        // saved inside PW, either.
                        return;
                    }
                }

                // Update ribbon according to new state
                UpdateRibbonCtls();
                logger.ContextInfo("Document saved as: " + documentPath);
            }
        }

        //function is called when the document is closed.
        private void OnDocumentClosed(string documentPath)
        {
            using (ScopesLogger logger = new ScopesLogger().ParamTrace("documentPath", documentPath))
            {
                // This file will soon be automatically closed 
                m_documentsInClosingState.Add(documentPath);

                // Close document
                if (null != ExceptionsHandler.RunInTryCatch(() =>
                {
                    // The path stays in m_documentsInClosingState only while CloseDocument runs;
                    // it is removed on success here and on failure below. Remove drops one
                    // occurrence, so nested adds of the same path stay balanced.
                    m_integrator.CloseDocument(documentPath, 1);
                    m_documentsInClosingState.Remove(documentPath);
                }))
                {
                    m_documentsInClosingState.Remove(documentPath);
                    return;
                }

                // If there are no more documents to report about closing, then the placeholder shall be closed
                if (m_documentsToReportClosed.Count == 0)
                    // Close empty new document that is not visible
                    ClosePWPlaceholderDoc();

                // Update ribbon according to new state
                UpdateRibbonCtls();
                CommandHandling_SetDefault();
                logger.ContextInfo("Document closed: " + documentPath);
            }
        }

        // Finds MS Word save format for given documents
        private uint FindCurrentSaveFormatIdx(string sFilePath, string sDocName, string []arrExtensions)
        {
            // sFilePath == sDocName is an ordinal, case-sensitive comparison. Equal names use
            // Word's default save format, otherwise the extension decides.
            using (new ScopesLogger())
            {
                // Check opened document
                if (sFilePath == sDocName)
                {
                    // Only the 2013 tables are searched, so the result is a position in
                    // WORD_SAVE_FORMAT_STRINGS2013 and WORD_SAVE_FORMATS2013.
                    string[] MSOffice_WordDocument_SaveFormatStrings = WORD_SAVE_FORMAT_STRINGS2013;

                    for (uint nFormat = 0; nFormat < MSOffice_WordDocument_SaveFormatStrings.Length; nFormat++)
                    {
                        // Exact, case-sensitive match against Word's DefaultSaveFormat; the first
                        // match wins.
                        if (MSOffice_WordDocument_SaveFormatStrings[nFormat] == m_application.DefaultSaveFormat)
                            return nFormat;
                    }

                    // 0 is also the position of the first entry, so a caller cannot tell no match
                    // from a match at position 0.
                    return 0; // format not supported
                }

                // Check by extension
                uint countFormatExtensions = 0;
                foreach (string docExtension in arrExtensions)
                {
                    // The result is a position in arrExtensions, so the caller must order it like
                    // the format table it indexes. The comparison ignores case, and
                    // Path.GetExtension includes the dot, so the entries must include it too.
                    if (Path.GetExtension(sFilePath).ToLower() == docExtension.ToLower())
                        return countFormatExtensions;

                    countFormatExtensions++;
                }

                return WORD_DEFAULT_FORMAT;
            }
        }

        // Runs when user saves the current document.
        public override void OnDocumentSave(IRibbonControl control, ref bool cancelDefault)
        {
            using (new ScopesLogger())
            {
                m_bNeedCloseAfterSave = false;
                m_bSaveAsCmd = false;
                m_bReenter = false;

                // Save is carried out through ExecuteSaveAs, the same menu command path as Save
                // As.
                ExecuteSaveAs();
            }
        }

        public override void OnDocumentSaveAs(IRibbonControl control, ref bool cancelDefault)
        {
            using (new ScopesLogger())
            {
                // False lets Word run its own Save As.
                cancelDefault = false;
                m_bReenter = false;
            }
        }

        public override void Open(string documentName, bool readOnly, bool byDDE = false)
        {
            using (new ScopesLogger().ParamTrace("documentName", documentName))
            {
                string filePath = "";

                // Show modal work in progress document
                Exception executionException = ExceptionsHandler.RunInTryCatch(() =>
                {
                    m_integrator.OpenDocument(documentName, out filePath, ref readOnly);
                });

                // Failures return silently here, unlike OnDocumentOpen, which shows a message box.
                if (null != executionException)
                {
                    // Avoid top error messages.
                    return;
                }

                // We shall check state after opening, since planned request may not work in this case, so it need to
                // check.
                if (null != filePath && filePath.Length != 0)
                {
                    if (!readOnly)
                    {
                        // If a document is already open as a read only then we shall close it.
                        if (AlreadyOpenAsReadOnly(filePath))
                        {
                            // Same rule as in OnDocumentOpen for a file already open read-only.
                            ExceptionsHandler.RunInTryCatch(() => { m_integrator.CloseDocumentAndFree(filePath); });
                            return;
                        }
                    }
                    OpenWordDocument(filePath, readOnly);
                }
            }
        }

        // Adds an invisible placeholder document, if one has not been added yet.
        private void AddPWPlaceholderDoc()
        {
            using (new ScopesLogger())
            {
                const bool visible = false;
                // If the remembered placeholder is no longer among the open documents, a new one
                // is added and the name replaced.
                if ("" != m_placeholderName)
                {
                    foreach (Word.Document doc in m_application.Documents)
                    {
                        if (m_placeholderName == doc.FullName)
                            // The placeholder is already open.
                            return;
                    }
                }
                object Missing = Type.Missing;
                object visibleParam = visible;
                try
                {
                    // The fourth argument of Documents.Add is Visible, so the placeholder opens
                    // without a window shown.
                    Word.Document newDoc = m_application.Documents.Add(ref Missing, ref Missing, ref Missing, ref visibleParam);
                    // An unsaved document's FullName is its generated title, which later lookups
                    // match against.
                    m_placeholderName = newDoc.FullName;
                }
                catch (Exception ex)
                {
                    // On failure only a warning is logged and the previous name is kept.
                    ScopesLogger.WriteWarnException(ex, "Exception on application.Documents.Add");
                }
            }
        }

        // Close PWPlaceholder document, if one has been opened.
        private void ClosePWPlaceholderDoc()
        {
            using (new ScopesLogger())
            {
                if ("" == m_placeholderName)
                    return;
                foreach (Word.Document doc in m_application.Documents)
                {
                    // A placeholder whose window is visible is left open and its name kept.
                    if (m_placeholderName.ToLower() == doc.FullName.ToLower() && !doc.ActiveWindow.Visible)
                    {
                        try
                        {
                            object objFalse = false;
                            object missing = Type.Missing;
                            doc.Close(ref objFalse, ref missing, ref missing);
                            // Word is quit only when this was its last document and Word itself is
                            // hidden, so a Word the user sees is never quit here.
                            m_placeholderName = "";

                            // If this is the last opened PW placeholder and this MS Office is not visible then quit MS Office.
                            if (m_application.Documents.Count == 0 && !m_application.Visible)
                                m_application.Quit(ref missing, ref missing, ref missing);
                        }
                        catch (Exception ex)
                        {
                            ScopesLogger.WriteWarnException(ex, "Exception on document.Close");
                        }
                        // The break ends the enumeration right after Close, so the Documents
                        // collection is not walked after it changed.
                        break;
                    }
                }
            }
        }

        // Checks whether a document has been marked with "MarkAsFinal" flag.
        private static bool IsDocumentFinal(Word._Document document)
        {
            using (new ScopesLogger())
            {
                try
                {
                    // A missing property makes the DocumentProperties indexer throw, and a
                    // non-bool Value makes the cast throw; both reach the catch and count as not
                    // final.
                    Microsoft.Office.Core.DocumentProperty FinalProperty = ((Microsoft.Office.Core.DocumentProperties)document.CustomDocumentProperties)["_MarkAsFinal"];
                    if (FinalProperty != null && (bool)FinalProperty.Value)
                        return true;
                }
                catch (Exception ex)
                {
                    ScopesLogger.WriteWarnException(ex, "Exception on document.CustomDocumentProperties");
                    return false;
                }
                return false;
            }
        }

        // Opens document
        private void OpenWordDocument(string filePath, bool readOnly)
        {
            using (ScopesLogger logger = new ScopesLogger().ParamTrace("filePath", filePath))
            {
                // Prepare parameters for the function call
                object fileToOpen = filePath; // File path should be specified 
                // Passed as the ReadOnly argument of Open, so it carries the requested read-only
                // state.
                object objReadOnly = readOnly;

                object Missing = Type.Missing;
                object objFalse = false;
                Word._Document document = null;

                Microsoft.Office.Interop.Word.WdAlertLevel prevAlerts = m_application.DisplayAlerts;
                // Word is made visible so its password prompt can be seen. It is not hidden again
                // afterwards, so a Word started hidden stays visible.
                if (!m_application.Visible)
                    //for showing password dialog
                    m_application.Visible = true;

                try
                {
                    // Alerts are forced on only around the Open call; finally restores the
                    // previous level on every exit, including the rethrow and the early returns.
                    m_application.DisplayAlerts = Microsoft.Office.Interop.Word.WdAlertLevel.wdAlertsAll;
                    document = m_application.Documents.Open(ref fileToOpen,
                                                ConfirmConversions: ref Missing,
                                                ReadOnly: ref objReadOnly,
                                                AddToRecentFiles: ref objFalse,
                                                PasswordDocument: ref Missing,
                                                PasswordTemplate: ref Missing,
                                                Revert: ref Missing,
                                                WritePasswordDocument: ref Missing,
                                                WritePasswordTemplate: ref Missing,
                                                Format: ref Missing,
                                                Encoding: ref Missing,
                                                Visible: ref Missing,
                                                OpenAndRepair: ref Missing,
                                                DocumentDirection: ref Missing,
                                                NoEncodingDialog: ref Missing,
                                                XMLTransform: ref Missing);
                    bool markedFinal = IsDocumentFinal(document);
                    // Warns only when editing was asked for but Word opened the file read-only
                    // because of mark-as-final or read-only recommended, and only for the
                    // wdFormatDocument and wdFormatTemplate save formats. The document stays open
                    // read-only.
                    if (!readOnly && document.ReadOnly && (markedFinal || document.ReadOnlyRecommended) && 
                        (document.SaveFormat == (int)Microsoft.Office.Interop.Word.WdSaveFormat.wdFormatDocument ||
                        document.SaveFormat == (int)Microsoft.Office.Interop.Word.WdSaveFormat.wdFormatTemplate))
                    {
                        MessageBox.Show(res.LocalizedStrings.Open_ReadOnlyRecommended_Message, res.LocalizedStrings.PW_MessageBox_Title, 
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    // Handles warning and errors on incorrect file type
                }
                catch (COMException comExecption)
                {
                    // When Word raises this code with no documents open, the file is handed to the
                    // shell, which opens it with the application associated with its extension.
                    // The integrator is told neither of an open nor of a close on this path.
                    if (unchecked((int)0x800A11FD) == comExecption.ErrorCode && 0 == m_appDocuments.Count)
                    {
                        // Ignore: "This operation is not supported for a '#FILENAME'" situation for new documents
                        ScopesLogger.WriteWarnException(comExecption, "ErrorCode(-2146823683) on application.Documents.Open");
                        
                        Process p = new Process();
                        p.StartInfo.FileName = filePath;
                        p.StartInfo.UseShellExecute = true;
                        p.Start();
                        p.Dispose();
                        if (document != null)
                            Marshal.ReleaseComObject(document);
                        return;
                    }

                    // Process cancel click on open password checkin dialog for encrypted document
                    // MS word doesn't have specific error code for these cases, so we need to 
                    // compare HRESULT with unspecified error value
                    if (UNSPECIFIED_ERROR_WORD != comExecption.ErrorCode &&
                        WRONG_PASSW_ERROR_WORD != comExecption.ErrorCode &&
                        CANCEL_PASSW_ERROR_WORD != comExecption.ErrorCode)
                    {
                        // Rethrow any unknown exception
                        ScopesLogger.WriteWarnException(comExecption, "Rethrown exception on application.Documents.Open");
                        // Unknown codes leave the method, and the PW-side close below is not
                        // called for them.
                        throw;
                    }

                    // A cancelled password prompt gets the generic message, a wrong password gets
                    // none here, and the unspecified error shows Word's own text.
                    if (CANCEL_PASSW_ERROR_WORD == comExecption.ErrorCode)
                        MessageBox.Show(res.LocalizedStrings.Could_not_open_messagebox_text, res.LocalizedStrings.PW_MessageBox_Title,
                                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    else if (!(WRONG_PASSW_ERROR_WORD == comExecption.ErrorCode))
                        // Show other error message from COM
                        MessageBox.Show(comExecption.Message, comExecption.Source, MessageBoxButtons.OK, MessageBoxIcon.Error);

                    // For the three handled codes Word holds no copy of the file, so it is closed
                    // on the PW side.
                    ScopesLogger.WriteWarnException(comExecption, "ComException on application.Documents.Open");

                    // Close this project wise document in PW, because it has never been opened in other application
                    m_integrator.CloseDocument(filePath, 1);

                    if(document != null)
                        Marshal.ReleaseComObject(document);
                    return;
                }
                catch (Exception exception)
                {
                    // Show any unknown exception
                    ScopesLogger.WriteWarnException(exception, "Exception on application.Documents.Open");
                    MessageBox.Show(exception.Message, exception.Source, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                finally
                {
                    m_application.DisplayAlerts = prevAlerts;
                }

                // if open is not succeded user cancels the open operation.
                // PW MoveOut shall be called when file is successfully opened.
                string strTitle = "";
                // Runs only after Word opened the file; if the integrator fails, the document stays
                // open, is released, and the rest of this method is skipped.
                if (null != ExceptionsHandler.RunInTryCatch( () =>{ m_integrator.DocumentOpened(filePath, readOnly, out strTitle); }))
                {
                    // Avoid opening in MS Word, when PW server doesn't support that.
                    Marshal.ReleaseComObject(document);
                    return;
                }

                RecordFeature("open", filePath);
                logger.ContextInfo("Document opened: " + filePath);
                // Uses Word's actual ReadOnly, which can differ from readOnly when Word forced
                // read-only mode.
                AddDocumentToPWMRU(filePath, document.Name, document.ReadOnly);
                
                // After add document update the ribbon control
                UpdateRibbonCtls();
                // Last use of document in this method; this drops the method's reference to it.
                Marshal.ReleaseComObject(document);
            }
        }

        // The event that is called when user click on one of the icons (Insert - Object, Insert - Picture from PW) 
        // in Integration tab group of the ribbon. Function Insert content dialog asks a user for a document to insert
        // into current Word document.
        protected override void OnPWInsertDocument(IRibbonControl control, ref bool cancelDefault)
        {
            using (ScopesLogger logger = new ScopesLogger())
            {
                #region Insert dialog

                // The insertion point is taken before the dialog, so the file lands where the
                // selection was when the command started.
                Object insertionRange = m_application.Selection.Range;
                string path = "";
                bool dlgCancelDefault = false;

                // The control Id picks both the dialog title and the insert call below; any Id
                // other than InsertPictureFromPW inserts an OLE object.
                string dialogTitle = control.Id == "InsertPictureFromPW" ? res.LocalizedStrings.Insert_Picture_dialog_title : res.LocalizedStrings.Insert_Object_dialog_title;

                // This dialog works asynchronously, so wait till it hides, because it is modal, but stole
                // a messages before Modal dialog menu items are active.
                m_integrator.EnableCurrThreadWindows(false);

                void action()
                {
                    // Call method that shows modal insert document dialog.
                    m_integrator.InsertFileDlgEx(ref path, ref dlgCancelDefault, dialogTitle, ODMA_OPENDLG_NOOPENFROMDISK);

                    // To show a regular dialogs.
                    m_integrator.EnableCurrThreadWindows(true);
                }

                // If the dialog throws, the re-enable inside action never ran, so the error branch
                // re-enables windows itself.
                Exception exception = ExceptionsHandler.RunInTryCatch(action);

                if (null != exception)
                {
                    MessageBox.Show(ParentWindow, res.LocalizedStrings.Insert_operation_failed, res.LocalizedStrings.PW_MessageBox_Title,
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // To show a regular dialogs.
                    m_integrator.EnableCurrThreadWindows(true);
                    return;
                }

                #endregion

                // A file was chosen only when the dialog returned a path and set dlgCancelDefault.
                if (!string.IsNullOrEmpty(path) & dlgCancelDefault)
                {
                    logger.ContextInfo("Document inserting: " + path);

                    RecordFeature("insert", path);

                    // Prepares parameters for file insertion

                    object valtrue = true;
                    object DontLink = false;
                    object DisplayAsIcon = false;
                    Object Missing = System.Reflection.Missing.Value;
                    object objDocPath = path;

                    try
                    {
                        switch (control.Id)
                        {
                            case "InsertPictureFromPW":
                                // LinkToFile false and SaveWithDocument true embed the picture, so
                                // the document no longer depends on the path the file came from.
                                m_application.ActiveDocument.InlineShapes.AddPicture(path, DontLink, valtrue, insertionRange);
                                break;
                            default:
                                object Class = Missing;
                                // Embedded rather than linked, and shown as content rather than as
                                // an icon.
                                m_application.ActiveDocument.InlineShapes.AddOLEObject(ref Class, ref objDocPath,
                                                                                        ref DontLink, ref DisplayAsIcon, ref Missing, ref Missing, ref Missing, ref insertionRange);
                                // Stored lower-case because TimerCallback lower-cases FullName
                                // before the lookup; a Word document opened for this file is
                                // closed there.
                                m_insertedDocuments.Add(path.ToLower());
                                break;
                        }

                        logger.ContextInfo("Document inserted: " + path);
                    }
                    catch(Exception ex)
                    {
                        ScopesLogger.WriteErrorException(ex, "Exception on AddOLEObject");
                        MessageBox.Show(ParentWindow, res.LocalizedStrings.Insert_operation_failed, dialogTitle,
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }
        
        // The overrided function of the base class
        // It checks that the active document of MS Word is a PW document, ignoring the placeholder document
        public override bool IsProjectWiseDocument()
        {
            using (new ScopesLogger())
            {
                // A lone placeholder is not a PW document even when it is active; names compare
                // case-insensitively.
                if (1 == m_appDocuments.Count && "" != m_placeholderName)
                {
                    foreach(Word.Document d in m_application.Documents)
                        if (d.FullName.ToLower() == m_placeholderName.ToLower())
                            return false;
                }

                // Count is tested first because reading ActiveDocument with no document open
                // raises a COM error, and || stops before it.
                if (m_appDocuments.Count == 0 || m_application.ActiveDocument == null)
                    return false;

                return m_integrator.IsProjectWiseDocument(m_application.ActiveDocument.FullName);
            }
        }

        // This function allows to check possibility of inserting some object in currently 
        // open document
        protected override bool IsPossibleToInsertObject()
        {
            using (new ScopesLogger())
            {
                // Same guard order as IsProjectWiseDocument: Count before ActiveDocument.
                if (0 == m_appDocuments.Count || null == m_application.ActiveDocument)
                    return false;
                return true;
            }
        }

        // This function checks whether active document is marked as final
        protected override bool IsDocumentMarkedFinal()
        {
            using (new ScopesLogger())
            {
                if (0 == m_appDocuments.Count || null == m_application.ActiveDocument)
                    return false;

                // Uses Word's Final property, not the _MarkAsFinal custom property read by
                // IsDocumentFinal.
                return m_application.ActiveDocument.Final;
            }
        }

        // Notifies ribbon control, that it shall be recreated because of some integration states have been changed
        protected override void UpdateRibbonCtls()
        {
            using (new ScopesLogger())
            {
                // A null ribbon makes this a no-op. The ids below must match those in the markup
                // from CustomRibbonUI.
                IRibbonUI ribbon = m_parent.GetRibbonUI();

                if (null == ribbon)
                    return;

                ribbon.InvalidateControl("PWIntegrationSwitch");
                ribbon.InvalidateControl("PWDocumentProperties");
                // The object is disabled when no document is open.
                ribbon.InvalidateControl("InsertPictureFromPW");
                ribbon.InvalidateControl("InsertObjectFromPW");
                m_parent.UpdateTitleblockRibbon();
            }
        }
        public override string CustomRibbonUI(string ribbonID)
        {
            using (new ScopesLogger())
            {
                // The same markup is returned for every ribbonID.
                return m_resManager.GetParsedString("Microsoft_Word_Document_16");
            }
        }


        // The timer callback function, that finds files to be closed in PW or
        // that shold be reported about their saving.
        public override void TimerCallback(Object source, EventArgs e)
        {
            using (new ScopesLogger())
            {
                // The timer is stopped first so no tick is queued during a long pass, and
                // restarting in finally measures the next interval from the end of this one.
                // bStartTimer stays true on every exit except the nothing-left return, so errors
                // and pending work both reschedule.
                bool bStartTimer = true;
                try
                {
                    // Stop timer, while saving and closing of many files could take a long time
                    m_timer.Stop();

                    // Close documents that MS Word has opened after inserting them as objects
                    string strFoundDocumentName = "";
                    Word._Document foundDocument = null;
                    // Only the first inserted document found is closed per pass; any others wait
                    // for later ticks.
                    foreach (Word.Document document in m_application.Documents)
                    {
                        string strDocumentName = document.FullName.ToLower();
                        if (m_insertedDocuments.Contains(strDocumentName))
                        {
                            foundDocument = document;
                            strFoundDocumentName = strDocumentName;
                            break;
                        }

                    }
                    if (null != foundDocument)
                    {
                        try
                        {
                            object objFalse = false;
                            object originalFormat = System.Reflection.Missing.Value;
                            object Missing = System.Reflection.Missing.Value;
                            // Closed without saving. If Close throws, the path stays listed and is
                            // retried on the next tick.
                            foundDocument.Close(ref objFalse, ref originalFormat, ref Missing);
                            m_insertedDocuments.Remove(strFoundDocumentName);
                        }
                        catch { }
                    }
                    // Processing document save and close operations

                    // Process documents that were saved or aslo closed
                    foreach (Microsoft.Office.Interop.Word.Document document in m_application.Documents)
                    {
                        // Checks documents to report save and invoke EndSaveEvent
                        for (int i = 0; i < m_documentsToReportSaved.Count; i++)
                        {
                            string documentPath = m_documentsToReportSaved[i].fileName;
                            // Paths compare case-insensitively against Word's FullName; because of
                            // the break, one saved entry is reported per Word document per pass.
                            if (documentPath.ToLower() == document.FullName.ToLower())
                            {
                                // Saved alone can be true before the write reaches disk, so a
                                // newer timestamp is also required. A missing file reports a
                                // default time earlier than any recorded one, so its entry stays
                                // pending.
                                FileInfo fi = new FileInfo(documentPath);

                                // If document was saved - file must has diferent date/time modification
                                if (document.Saved && fi.LastWriteTime > m_documentsToReportSaved[i].LastWriteTime)
                                {
                                    m_documentsToReportSaved.RemoveAt(i);
                                    OnDocumentSaved(documentPath);
                                    // We have dealt with discovering that m_documentsToReportSaved[i].fileName was saved
                                    break;
                                }
                            }
                        }

                        for (int i = 0; i < m_documentsToReportSavedAs.Count; i++)
                        {
                            string documentPath = m_documentsToReportSavedAs[i].fileName;
                            string origDocumentPath = m_documentsToReportSavedAs[i].origFileName;
                            if (documentPath.ToLower() == document.FullName.ToLower()) // This is reported SaveAs event
                            {
                                // If a new file for SaveAs event has been saved while it is activated and its window does not disabled then save it
                                if (document.Saved && m_application.ActiveDocument.FullName == document.FullName)
                                {
                                    //Checking whether the SaveAs Dialog is still open or not.
                                    //reason is once the dialog box is active no other operations are enabled
                                    if (NativeMethods.IsWindowEnabled(m_documentsToReportSavedAs[i].hWnd))
                                    {
                                        // Opening the original with write access and
                                        // FileShare.Read succeeds only when no other handle blocks
                                        // it. File.Open throws rather than returning null, so a
                                        // locked original ends this whole pass in the outer catch,
                                        // pending closes included, and the next tick retries.
                                        FileStream stream = File.Open(origDocumentPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
                                        if (stream != null)
                                        {
                                            stream.Close();
                                            m_documentsToReportSavedAs.RemoveAt(i);
                                            OnDocumentSavedAs(documentPath, origDocumentPath);
                                            // We have dealt with discovering that m_documentsToReportSavedAs[i] was saved
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Report last operation - close; backwards, so that removing an entry skips none
                    for (int i = m_documentsToReportClosed.Count - 1; i >= 0; i--)
                    {
                        string documentPath = m_documentsToReportClosed[i].fileName;
                        bool bOpenedInMicrosoftOffice = false;

                        // Check whether the document is still opened by MS Word
                        foreach (Word.Document document in m_application.Documents)
                            if (documentPath.ToLower() == document.FullName.ToLower())
                            {
                                bOpenedInMicrosoftOffice = true;
                                try
                                {
                                    // Only the active document is judged here; for an inactive one
                                    // the entry is kept. ActiveDocument can throw when Word has no
                                    // active document, and the catch below then drops the entry.
                                    if (m_application.ActiveDocument.FullName.ToLower() == document.FullName.ToLower())
                                    {
                                        // We check if the window is enabled that means no modal dialog is active
                                        if (NativeMethods.IsWindowEnabled(m_documentsToReportClosed[i].hWnd))
                                        {
                                            // A close that started while saving to disk gets one
                                            // more pass: the entry is replaced for the same path
                                            // and window, and the break keeps it for the next
                                            // tick.
                                            if (m_documentsToReportClosed[i].savingToFS)
                                            {
                                                // The user has started to close the document but it still has not been saved.
                                                // In this case we assume that the file won't be saved, so reset the flag indicated that 
                                                // currently file is being saved.
                                                m_documentsToReportClosed[i] = new FileInformation(documentPath, m_documentsToReportClosed[i].hWnd);
                                                break;
                                            }
                                            else
                                            {
                                                bool l_bFileIsUnderSaving = false;
                                                // Check whether the file is just saved
                                                foreach (FileInformation fi in m_documentsToReportSaved)
                                                    if (fi.fileName == documentPath)
                                                    {
                                                        l_bFileIsUnderSaving = true;
                                                        break;
                                                    }
                                                if (l_bFileIsUnderSaving)
                                                {
                                                    // This continue resumes the scan of Word documents,
                                                    // not the pending-close loop, so the break below is
                                                    // skipped and the entry stays until its save has
                                                    // been reported.
                                                    continue;
                                                }
                                                // The document is still open and active with no
                                                // modal dialog, and no save is pending, so the close
                                                // did not take place; the entry is dropped without a
                                                // close report.
                                                m_documentsToReportClosed.RemoveAt(i);
                                            }
                                            break;
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                    // The current instance of MS Office has been closed and
                                    // we could not access to it, so - just remove document, nobody will process it
                                    m_documentsToReportClosed.RemoveAt(i);
                                }
                                break;
                            }
                        if (!bOpenedInMicrosoftOffice)
                        {
                            FileInfo fi = new FileInfo(documentPath);
                            if (fi.Exists)
                            {
                                // Check if the file is still locked by MicrosoftOffice, even if the
                                // document is not known by MicrosoftOffice already
                                try
                                {
                                    // FileShare.None fails with IOException while any other handle
                                    // is open, which is how a file Word still holds is detected;
                                    // the test handle is closed at once.
                                    FileStream stream = fi.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                                    stream.Close();
                                }
                                catch (System.IO.IOException)
                                {
                                    // The file is still locked, so it will be reported as closed later,
                                    // at the next iteration of timer
                                    bOpenedInMicrosoftOffice = true;
                                }
                                catch (Exception)
                                {
                                    // Other failures, such as access denied on a read-only copy,
                                    // say nothing of a holder: the close is reported now; setting
                                    // the flag keeps the code below from removing it a second time.
                                    m_documentsToReportClosed.RemoveAt(i);
                                    OnDocumentClosed(documentPath);
                                    bOpenedInMicrosoftOffice = true;
                                }
                            }
                        }
                        if (!bOpenedInMicrosoftOffice)
                        {
                            // Removed before OnDocumentClosed so its check for remaining pending
                            // closes no longer counts this entry.
                            m_documentsToReportClosed.RemoveAt(i);
                            OnDocumentClosed(documentPath);
                        }
                    }
                    // On shutdown the timer stops even with work pending; the return still runs
                    // finally, which then skips the restart.
                    if (m_isAppShuttingDown || (m_documentsToReportClosed.Count == 0 && m_documentsToReportSaved.Count == 0 && m_documentsToReportSavedAs.Count == 0))
                    {
                        // Nothing is left to process, so there is no need to run this timer again
                        bStartTimer = false; // Time to stop
                        return;
                    }
                }
                catch (Exception)
                {
                    // Continue periodic processing, the error may be recovered at the next invocation
                }
                finally
                {
                    if (bStartTimer)
                        m_timer.Start();
                }
            }
        }


        // Closes PW document, opened in MS Office.
        private void ClosePWDocument(string filepath, string windowtitle)
        {
            using (new ScopesLogger().ParamTrace("filepath", filepath))
            {                
                // Only PW documents are tracked; others are left to Word alone.
                if (m_integrator.IsProjectWiseDocument(filepath))
                {
                    // Give MS Office a chance to show a save document window and close it
                    AddPWPlaceholderDoc();
                    // Move the document out
                    m_documentsToReportClosed.Add(new FileInformation(filepath, windowtitle, false));
                    // TimerCallback does the polling and reports the close once Word no longer has
                    // the document and its file is unlocked.
                    m_timer.Start();
                }
            }
        }

        public override void ExecuteSaveAs()
        {
            using (new ScopesLogger())
            {
                CommandHandling_Enabled = true;
                Microsoft.Office.Core.CommandBar menuBar = m_application.CommandBars["Menu Bar"];

                // FindControl searches Menu Bar recursively for a button with Id SAVEAS_ID. It
                // returns null when none is found, and Execute would then throw.
                Microsoft.Office.Core.CommandBarButton saveAsButton = (Microsoft.Office.Core.CommandBarButton)
                    menuBar.FindControl(Microsoft.Office.Core.MsoControlType.msoControlButton,
                                    SAVEAS_ID, Type.Missing, Type.Missing, true);

                saveAsButton.Execute();
                // Close the window if it has opened
                CloseBackstage();
            }
        }

        public override bool UseIntegratedSaveAsInsteadSave
        {
            // An empty Path means the document was never saved to disk; such documents and
            // read-only ones take the integrated Save As. An active document must exist.
            get
            {
                // A new document shall be added to PW, so in this case handle Save As Menu item for read-only documents only 
                // because of Word already exposes special Save As command for docs with no path set.
                if (string.IsNullOrEmpty(m_application.ActiveDocument.Path) || m_application.ActiveDocument.ReadOnly)
                    return true;
                else
                    return false;
            }
        }

        public override bool ShowBackstageSaveAs(ref bool cancelDefault)
        {
            using (new ScopesLogger())
            {
                // For a read-only document, Alt, F, A, Alt are sent one at a time with SendWait,
                // each processed before the next, to whatever window has focus, and cancelDefault
                // is left as it came in. Otherwise Word's own command runs.
                if (m_application.ActiveDocument.ReadOnly)
                {
                    SendKeys.SendWait("%");
                    SendKeys.SendWait("F");
                    SendKeys.SendWait("A");
                    SendKeys.SendWait("%");
                }
                else
                    cancelDefault = false;

                return true;
            }
        }

        public override void CloseBackstage()
        {
            using (new ScopesLogger())
            {
                IntPtr foreWindow = NativeMethods.GetForegroundWindow();
                IntPtr officeApp = Process.GetCurrentProcess().MainWindowHandle;
                // MainWindowHandle is zero when the process has no visible main window, as with a
                // hidden Word; no keys are sent then.
                if (IntPtr.Zero != officeApp)
                {
                    //Checking if the MS-Office is active or not
                    if (foreWindow != officeApp)
                    {
                        //Making sure the MS-Office is in the foreground by Activating the window
                        NativeMethods.SetForegroundWindow(officeApp);

                        // Hide calendar if it has opened
                        SendKeys.Send("{ESC}");
                    }
                    else
                    {
                        //press alt to jump to the first command in menu
                        SendKeys.SendWait("%");
                        //press esc to close the menu
                        SendKeys.Send("{ESC}");
                        //press alt to again bring the control to the word document.
                        SendKeys.SendWait("%");
                        //press esc to close the menu
                        SendKeys.Send("{ESC}");
                    }
                }

                // Esc is queued with SendKeys.Send rather than SendWait; DoEvents lets the queued
                // keystrokes be processed before returning.
                Application.DoEvents();
            }
        }

        public Microsoft.Office.Core.CommandBar GetAppCommandBar()
        {
            // Returns null once m_application has been released in Dispose.
            if (null != m_application)
            {
                if (null != m_application.CommandBars)
                    return m_application.CommandBars["Menu Bar"];
            }
            return null;
        }
        
        // Closes the MS-Word, if it was open in an invisible way only.
        // This timer processes a case, when some files are opened in an invisible MS Word mode, so the MS Word
        // should be closed, when the last file has been closed.
        private void DocumentsAutoCloseTimer_Tick(object sender, EventArgs e)
        {
            using (new ScopesLogger())
            {
                // One-shot: the timer stops itself on every tick and has to be started again for a
                // later check.
                m_documentsAutoCloseTimer.Stop();

                // MS Word has been released already
                if (null == m_application)
                    return;

                // Do nothing, when the current MS-Word is visible
                if (m_application.Visible)
                    return;

                // Do nothing while a PW document is open
                if (IsAnyPWDocumentOpened())
                    return;

                // Do nothing while some documents wait for reporting their saving or closing
                if (m_documentsToReportClosed.Count != 0 || m_documentsToReportSaved.Count != 0 ||
                    m_documentsToReportSavedAs.Count != 0)
                    return;

                // Also, all documents should be closed in MS Word
                if (m_application.Documents.Count > 0)
                    return;

                // Reached only when Word exists and is hidden, no PW or other documents are open,
                // and no reports are pending.
                m_application.Quit();
            }
        }

        // Checks if a document is already open in read only mode
        protected override bool AlreadyOpenAsReadOnly(string docPath)
        {
            // Only PW documents open read-only count, and paths compare case-insensitively. A
            // match also shows the warning itself.
            bool DocumentIsAlreadyOpen = false;

            foreach (Word.Document document in m_application.Documents)
            {
                if (m_integrator.IsProjectWiseDocument(document.FullName) && document.ReadOnly)
                {
                    if (docPath.ToLower() == document.FullName.ToLower())
                    {
                        DocumentIsAlreadyOpen = true;
                        break;
                    }
                }
            }

            if (DocumentIsAlreadyOpen)
            {
                MessageBox.Show(ParentWindow, res.LocalizedStrings.Open_read_only_doc_for_edit_message, res.LocalizedStrings.PW_MessageBox_Title, 
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            
            return DocumentIsAlreadyOpen;
        }

        // The owner of the add-in's message boxes: the active document's window, or none when no document is open
        // (Count is tested first because reading ActiveDocument with no document open raises a COM error).
        protected override AppWindow ParentWindow
        {
            get
            {
                if (m_appDocuments.Count == 0 || m_application.ActiveDocument == null)
                    return new AppWindow(0);
                return new AppWindow(m_application.ActiveDocument.ActiveWindow.Hwnd);
            }
        }

        // Returs an office major version from product signatures
        protected override int GetOfficeVersion(string[] productSignatures)
        {
            // In array order, the first signature matching any test decides. Word2019Retail does
            // not contain WordRetail, so each test matches only its own pattern. With no match the
            // base class decides.
            foreach(string signature in productSignatures)
            {
                if (signature.Contains("Word2021Volume") || signature.Contains("Word2021Retail"))
                    return 2021;
                else if(signature.Contains("Word2019Volume") || signature.Contains("Word2019Retail"))
                    return 2019;
                else if (signature.Contains("WordRetail"))
                    return 2016;
            }
            // Office version less than 2016 edition
            return base.GetOfficeVersion(productSignatures);
        }
    }
}
