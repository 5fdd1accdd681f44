/*
 * Connects Microsoft Visio to the document integrator held in m_integrator. It hooks Visio's
 * before-save, before-close and window-activated events and the keyboard shortcuts, and routes
 * open, insert, properties and save-as through the integrator's dialogs. Work that can only finish
 * after Visio has written or closed a file is queued in three lists (saved, saved-as, closed).
 * TimerCallback polls these lists and reports each entry to the integrator once Visio and the file
 * system show it is done. The flags m_bSaveAsCmd, m_bReenter, m_cancelDefault and
 * CommandHandling_Enabled carry state from the ribbon command handlers into OnDocumentBeforeSave.
 * Initialize must run before OnAddInStartupComplete, and Dispose detaches everything and releases
 * the COM objects.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Visio;

using PWOfficeAddinImpl.res;

namespace PWOfficeAddInImpl
{
    /// <summary>
    /// Fields used here but not declared in this class, such as m_integrator, m_timer, m_parent,
    /// m_isAppShuttingDown and MAX_FILE_PATH, come from EventsProcessor.
    /// </summary>
    class VisioEventsProcessor : EventsProcessor
    {
        /// <summary>
        /// Pre-2013 list of save-format descriptions. It pairs index for index with
        /// SAVE_FORMAT_TYPES, 19 entries each: the first 7 are Save and the remaining 12 are
        /// Export, so both arrays must be edited together.
        /// </summary>
        private static readonly string[] SAVE_FORMAT_STRINGS =
        {
            LocalizedStrings.Visio_2003_2010_Drawing                      /*Visio 2003-2010 Drawing (*.vsd) */
            ,LocalizedStrings.Visio_2010_Web_Drawing                      /*Visio 2010 Web Drawing (*.vdw) */
            ,LocalizedStrings.Visio_2003_2010_Stencil                     /*Visio 2003-2010 Stencil (*.vss) */
            ,LocalizedStrings.Visio_2003_2010_Template                    /*Visio 2003-2010 Template (*.vst) */
            ,LocalizedStrings.XML_Drawing                                 /*XML Drawing (*.xml) */
            ,LocalizedStrings.XML_Stencil                                 /*XML Stencil (*.xms) */
            ,LocalizedStrings.XML_Template                                /*XML Template (*.xmt) */

            ,LocalizedStrings.Scalable_Vector_Graphics                    /*Scalable Vector Graphics (*.svg) */
            ,LocalizedStrings.Scalable_Vector_Graphics_Compressed         /*Scalable Vector Graphics Compressed (*.svgz) */
            ,LocalizedStrings.AutoCAD_Drawing                             /*AutoCAD Drawing (*.dwg) */
            ,LocalizedStrings.AutoCAD_Interchange                         /*AutoCAD Interchange (*.dxf) */
            ,LocalizedStrings.Compressed_Enhanced_Metafile                /*Compressed Enhanced Metafile (*.emz) */
            ,LocalizedStrings.Enhanced_Metafile                           /*Enhanced Metafile (*.emf) */
            ,LocalizedStrings.Graphics_Interchange_Format                 /*Graphics Interchange Format (*.gif) */
            ,LocalizedStrings.JPEG_File_Interchange_Format                /*JPEG File Interchange Format (*.jpg) */
            ,LocalizedStrings.Portable_Network_Graphics                   /*Portable Network Graphics (*.png) */
            ,LocalizedStrings.Tag_Image_File_Format                       /*Tag Image File Format (*.tif) */
            ,LocalizedStrings.Windows_Bitmap_BMP                          /*Windows Bitmap(*.bmp) */
            ,LocalizedStrings.Windows_Metafile                            /*Windows Metafile (*.wmf) */
        };

        /// <summary>
        /// FormatType for each entry of SAVE_FORMAT_STRINGS at the same index.
        /// </summary>
        private static readonly FormatType[] SAVE_FORMAT_TYPES =
        {
            FormatType.Save, //Visio 2003 - 2010 Drawing(*.vsd)
            FormatType.Save, //Visio 2010 Web Drawing(*.vdw)
            FormatType.Save, //Visio 2003 - 2010 Stencil(*.vss)
            FormatType.Save, //Visio 2003 - 2010 Template(*.vst)
            FormatType.Save, //XML Drawing(*.xml)
            FormatType.Save, //XML Stencil(*.xms)
            FormatType.Save, //XML Template(*.xmt)

            FormatType.Export, //Scalable Vector Graphics(*.svg)
            FormatType.Export, //Scalable Vector Graphics Compressed(*.svgz)
            FormatType.Export, //AutoCAD Drawing(*.dwg)
            FormatType.Export, //AutoCAD Interchange(*.dxf)
            FormatType.Export, //Compressed Enhanced Metafile(*.emz)
            FormatType.Export, //Enhanced Metafile(*.emf)
            FormatType.Export, //Graphics Interchange Format(*.gif)
            FormatType.Export, //JPEG File Interchange Format(*.jpg)
            FormatType.Export, //Portable Network Graphics(*.png)
            FormatType.Export, //Tag Image File Format(*.tif)
            FormatType.Export, //Windows Bitmap(*.bmp)
            FormatType.Export, //Windows Metafile(*.wmf)
        };

        /// <summary>
        /// Format descriptions shown in the integrated save-as dialog. OnDocumentBeforeSave takes
        /// each file extension from the text inside the parentheses, so every localized string must
        /// keep a "(*.ext)" part. Its 23 entries line up with SAVE_FORMAT_TYPES_2013.
        /// </summary>
        private static readonly string[] SAVE_FORMAT_STRINGS_2013 =
        {
            LocalizedStrings.Visio_Drawing                                //Visio Drawing (*.vsdx)
            ,LocalizedStrings.Visio_Stencil                               //Visio Stencil (*.vssx)
            ,LocalizedStrings.Visio_Template                              //Visio Template (*.vstx)
            ,LocalizedStrings.Visio_MacroEnabled_Drawing                  //Visio Macro - Enabled Drawing (*.vsdm)
            ,LocalizedStrings.Visio_MacroEnabled_Stencil                  //Visio Macro - Enabled Stencil (*.vssm)
            ,LocalizedStrings.Visio_MacroEnabled_Template                //Visio Macro - Enabled Template (*.vstm)

            ,LocalizedStrings.Visio_2003_2010_Drawing                     //Visio 2003-2010 Drawing (*.vsd)
            ,LocalizedStrings.Visio_2010_Web_Drawing                      //Visio 2010 Web Drawing (*.vdw)
            ,LocalizedStrings.Visio_2003_2010_Stencil                     //Visio 2003-2010 Stencil (*.vss)
            ,LocalizedStrings.Visio_2003_2010_Template                    //Visio 2003-2010 Template (*.vst)

            ,LocalizedStrings.Scalable_Vector_Graphics                    //Scalable Vector Graphics (*.svg)
            ,LocalizedStrings.Scalable_Vector_Graphics_Compressed         //Scalable Vector Graphics Compressed (*.svgz)
            ,LocalizedStrings.AutoCAD_Drawing                             //AutoCAD Drawing (*.dwg)
            ,LocalizedStrings.AutoCAD_Interchange                         //AutoCAD Interchange (*.dxf)
            ,LocalizedStrings.Compressed_Enhanced_Metafile                //Compressed Enhanced Metafile (*.emz)
            ,LocalizedStrings.Enhanced_Metafile                           //Enhanced Metafile (*.emf)
            ,LocalizedStrings.Graphics_Interchange_Format                 //Graphics Interchange Format (*.gif)
            ,LocalizedStrings.JPEG_File_Interchange_Format                //JPEG File Interchange Format (*.jpg)
            ,LocalizedStrings.Portable_Network_Graphics                   //Portable Network Graphics (*.png)
            ,LocalizedStrings.Tag_Image_File_Format                       //Tag Image File Format (*.tif)
            ,LocalizedStrings.Windows_Bitmap_BMP                          //Windows Bitmap(*.bmp)
            ,LocalizedStrings.Windows_Bitmap_DIB                          //Windows Bitmap_DIB (*.dib)
            ,LocalizedStrings.Windows_Metafile                            //Windows Metafile (*.wmf)
        };

        /// <summary>
        /// Looked up with the format index the save-as dialog returns. Save means document.SaveAs
        /// to the chosen file, and Export means exporting a page, which leaves the drawing itself
        /// unchanged. The first 10 entries are Save and the last 13 are Export.
        /// </summary>
        private static readonly FormatType[] SAVE_FORMAT_TYPES_2013 =
        {
            FormatType.Save, //Visio Drawing (*.vsdx)
            FormatType.Save, //Visio Stencil (*.vssx)
            FormatType.Save, //Visio Template (*.vstx)
            FormatType.Save, //Visio Macro - Enabled Drawing (*.vsdm)
            FormatType.Save, //Visio Macro - Enabled Stencil (*.vssm)
            FormatType.Save, //Visio Macro - Enabled Template (*.vstm)

            FormatType.Save, //Visio 2003-2010 Drawing(*.vsd)
            FormatType.Save, //Visio 2010 Web Drawing(*.vdw)
            FormatType.Save, //Visio 2003 - 2010 Stencil(*.vss)
            FormatType.Save, //Visio 2003 - 2010 Template(*.vst)

            FormatType.Export, //Scalable Vector Graphics(*.svg)
            FormatType.Export, //Scalable Vector Graphics Compressed(*.svgz)
            FormatType.Export, //AutoCAD Drawing(*.dwg)
            FormatType.Export, //AutoCAD Interchange(*.dxf)
            FormatType.Export, //Compressed Enhanced Metafile(*.emz)
            FormatType.Export, //Enhanced Metafile(*.emf)
            FormatType.Export, //Graphics Interchange Format(*.gif)
            FormatType.Export, //JPEG File Interchange Format(*.jpg)
            FormatType.Export, //Portable Network Graphics(*.png)
            FormatType.Export, //Tag Image File Format(*.tif)
            FormatType.Export, //Windows Bitmap(*.bmp)
            FormatType.Export, //Windows Bitmap_DIB (*.dib)
            FormatType.Export, //Windows Metafile (*.wmf)
        };

        /// <summary>
        /// Makes a second Dispose call return at once, so COM objects are not released twice.
        /// </summary>
        private bool _disposed = false;
        
        /// <summary>
        /// Set only by Initialize and cleared after Dispose releases it. Almost every member
        /// dereferences it without a null check.
        /// </summary>
        private Microsoft.Office.Interop.Visio.Application m_application = null;

        /// <summary>
        /// The hook and the three delegates are kept in fields so that EnableEvents can attach and
        /// later detach the same handler instances.
        /// </summary>
        private OfficeKeyboardHook m_keyboardHook = null;
        private OfficeKeyboardHook.OfficeShortcutEventHandler m_openDocumentHandler = null;
        private OfficeKeyboardHook.OfficeShortcutEventHandler m_saveDocumentHandler = null;
        private OfficeKeyboardHook.OfficeShortcutEventHandler m_saveAsDocumentHandler = null;

        /// <summary>
        /// Plain saves of integrator documents. Each entry keeps the file's LastWriteTime from
        /// before Visio writes, and TimerCallback reports the save once the file on disk is newer.
        /// </summary>
        private List<FileInformation> m_documentsToReportSaved = new List<FileInformation>();
        /// <summary>
        /// Save-as results waiting until the original file can be opened, after which
        /// OnDocumentSavedAs registers the new path and frees the original.
        /// </summary>
        private List<FileInformation> m_documentsToReportSavedAs = new List<FileInformation>();
        /// <summary>
        /// Documents whose close (or replacement by a save to disk) must be reported to the
        /// integrator once Visio no longer has them open and no other process locks the file.
        /// </summary>
        private List<FileInformation> m_documentsToReportClosed = new List<FileInformation>();
        /// <summary>
        /// Lower-cased paths of files inserted as objects. TimerCallback closes any Visio document
        /// opened under such a path.
        /// </summary>
        private List<string> m_insertedDocuments = new List<string>();

        private EApplication_BeforeDocumentSaveEventHandler m_documentBeforeSaveEventHandler = null;
        private EApplication_BeforeDocumentCloseEventHandler m_documentBeforeCloseEventHandler = null;
        private EApplication_WindowActivatedEventHandler m_windowActivateEventHandler = null;
        private EApplication_BeforeDocumentSaveAsEventHandler m_documentBeforeSaveAsEventHandler = null;
        //==============================================================================

        private static readonly Int32 SAVEAS_ID = 748;
        //==============================================================================
        private bool m_bSaveAsCmd = true;
        /// <summary>
        /// Outcome of the last save-as handled in OnDocumentBeforeSave, with true meaning Visio's
        /// own action is cancelled. OnDocumentSaveAs copies it into its cancelDefault argument.
        /// </summary>
        private bool m_cancelDefault = false;
        /// <summary>
        /// True while TimerCallback runs, so that OnBeginShutdown can wait for it to finish.
        /// </summary>
        private bool m_bInTimerCallback = false;
        /// <summary>
        /// Set after the user confirms saving a read-only drawing, so the repeated call Visio makes
        /// does not ask again. While set, the disabled-command branch of OnDocumentBeforeSave also
        /// queues nothing.
        /// </summary>
        private bool m_bReenter = false;

        //==============================================================================
        public VisioEventsProcessor()
        {
            using (new ScopesLogger())
            {
                // Application identifier stored in the base-class field.
                m_applicationID = "PW MS Visio";
            }
        }

        //==============================================================================
        protected override void Initialize(object officeApplication, OfficeConnectorBase parent, object addInObject)
        {
            using (new ScopesLogger())
            {
                // Any other host is refused, so that the next processor is tried.
                m_application = officeApplication as Microsoft.Office.Interop.Visio.Application;
                if (null == m_application)
                    throw new EventsProcessorInitializationException("The host is not MS Visio");

                // Runs only after the host check passes, so the base class is never set up for a
                // host other than Visio.
                base.Initialize(officeApplication, parent, addInObject);

                m_projectWiseMRUList = new ProjectWiseMRUList(ProjectWiseMRUList.MRUApplication.Visio);

                // Handlers are only created here. EnableEvents attaches them when the add-in
                // finishes starting.
                m_documentBeforeSaveEventHandler = new EApplication_BeforeDocumentSaveEventHandler(OnDocumentBeforeSave);
                m_documentBeforeCloseEventHandler = new EApplication_BeforeDocumentCloseEventHandler(OnDocumentBeforeClose);
                m_windowActivateEventHandler = new EApplication_WindowActivatedEventHandler(OnWindowActivate);
                m_documentBeforeSaveAsEventHandler = new EApplication_BeforeDocumentSaveAsEventHandler(OnDocumentBeforeSaveAs);

                m_openDocumentHandler = new OfficeKeyboardHook.OfficeShortcutEventHandler(OnDocumentOpen);
                // The save and save-as shortcuts go to the parent connector's handlers, while the
                // open shortcut is handled by OnDocumentOpen in this class.
                m_saveDocumentHandler = new OfficeKeyboardHook.OfficeShortcutEventHandler(m_parent.OnAppSaveDoc);
                m_saveAsDocumentHandler = new OfficeKeyboardHook.OfficeShortcutEventHandler(m_parent.OnAppSaveAsDoc);
                // The hook receives GetAppCommandBar as a callback to reach Visio's "Menu Bar".
                m_keyboardHook = new OfficeKeyboardHook(GetAppCommandBar);
            }
        }

        //==============================================================================
        public override void OnAddInStartupComplete()
        {
            using (new ScopesLogger())
            {
                // Attaches to the Visio events once the add-in has started.
                EnableEvents(true);
            }
        }
        
        //==============================================================================
        protected override void EnableEvents(bool state)
        {
            using (new ScopesLogger())
            {
                // Handlers are attached only when both m_DMSOFF and m_generalDMSOFF are false.
                // Every other call, including state == false, detaches them.
                if (state && !m_DMSOFF && !m_generalDMSOFF)
                {
                    m_application.BeforeDocumentSave += m_documentBeforeSaveEventHandler;
                    m_application.BeforeDocumentClose += m_documentBeforeCloseEventHandler;
                    m_application.WindowActivated += m_windowActivateEventHandler;
                    m_application.BeforeDocumentSaveAs += m_documentBeforeSaveAsEventHandler;

                    m_keyboardHook.OpenShortcutDown += m_openDocumentHandler;
                    m_keyboardHook.SaveShortcutDown += m_saveDocumentHandler;
                    m_keyboardHook.SaveAsShortcutDown += m_saveAsDocumentHandler;
                }
                else
                {
                    // If Initialize never ran, m_application is null and the first removal throws
                    // NullReferenceException, which is ignored.
                    try
                    {
                        m_application.BeforeDocumentSave -= m_documentBeforeSaveEventHandler;
                        m_application.BeforeDocumentClose -= m_documentBeforeCloseEventHandler;
                        m_application.WindowActivated -= m_windowActivateEventHandler;
                        m_application.BeforeDocumentSaveAs -= m_documentBeforeSaveAsEventHandler;

                        m_keyboardHook.OpenShortcutDown -= m_openDocumentHandler;
                        m_keyboardHook.SaveShortcutDown -= m_saveDocumentHandler;
                        m_keyboardHook.SaveAsShortcutDown -= m_saveAsDocumentHandler;
                    }
                    catch (System.NullReferenceException) { }
                }
            }
        }
        
        //==============================================================================
        public override bool IsAnyPWDocumentOpened()
        {
            using (new ScopesLogger())
            {
                // Returns true at the first open document the integrator recognises. With no
                // documents open it returns false.
                foreach (Document document in m_application.Documents)
                {
                    if (m_integrator.IsProjectWiseDocument(document.FullName))
                        return true;
                }
                return false;
            }
        }

        //==============================================================================
        public override void OnBeginShutdown()
        {
            using (new ScopesLogger())
            {
                // Setting this flag stops TimerCallback from restarting the timer, both in its
                // end-of-queue check and in its finally block.
                m_isAppShuttingDown = true;
                m_timer.Stop();

                // Waits at most 1000 × 10 ms, about 10 seconds, for a running timer callback to
                // finish. DoEvents pumps pending window messages on each pass.
                int counter = 1000;
                while ((m_timer.Enabled || m_bInTimerCallback) && counter > 0)
                {
                    System.Threading.Thread.Sleep(10);
                    --counter;
                    System.Windows.Forms.Application.DoEvents();
                }
            }
        }

        //==============================================================================
        protected override void Dispose(bool disposing)
        {
            if (_disposed) {
                return;
            }

            // Order matters: the hook is disposed and the events detached while m_application is
            // still valid, and only then are the COM add-in object, the add-in, the add-in
            // collection and the application released.
            if (disposing) {
                using (new ScopesLogger()) {
                    m_keyboardHook.Dispose();
                    EnableEvents(false);
                    if (m_application != null) {
                        object obj = m_parent.GetAddinProgId();
                        var AddIns = (COMAddIns)m_application.COMAddIns;
                        // The add-in entry is looked up in Visio's COMAddIns collection by the
                        // ProgId the parent connector reports.
                        COMAddIn addin = AddIns.Item(ref obj);
                        Marshal.ReleaseComObject(addin.Object);
                        Marshal.ReleaseComObject(addin);
                        Marshal.ReleaseComObject(AddIns);
                        Marshal.ReleaseComObject(m_application);
                        m_application = null;
                    }
                    // Forces a collection so that runtime wrappers for other COM objects no longer
                    // referenced can be finalised before shutdown.
                    GC.Collect();
                }
            }

            // base.Dispose runs on every first call, including when disposing is false and the COM
            // cleanup above is skipped.
            base.Dispose(disposing);
            _disposed = true;
        }

        //==============================================================================
        public override void OnDocumentOpen(IRibbonControl control, ref bool cancelDefault)
        {
            using (var logger = new ScopesLogger())
            {
                string fileName = "";
                bool isReadOnly = false;
                // The dialog receives the caller's cancel flag. When it returns true, the
                // integrated dialog has taken over the open, and Visio's default open is
                // cancelled.
                bool cancelled = cancelDefault;
                // Run UI actions in a helper function
                var bErr = ExceptionsHandler.RunInTryCatch(() =>
                {
                    // Show standard PW doc open dialog
                    m_integrator.OpenDocumentDlg(ref fileName, ref isReadOnly, ref cancelled);
                });
                // On an exception in the dialog the user is told and cancelDefault is left
                // unchanged, so Visio's own open still runs.
                if (bErr != null)
                {
                    // there were exception inside lambda function above
                    System.Windows.Forms.MessageBox.Show(LocalizedStrings.Could_not_open_messagebox_text, LocalizedStrings.PW_MessageBox_Title, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                    return;
                }
                cancelDefault = cancelled;
                // A file is opened only when the open was taken over and the dialog returned a
                // non-empty path.
                if (cancelDefault && fileName != null && "" != fileName)
                {
                    if (!isReadOnly)
                    {
                        // Opening for edit a file already open read-only is refused.
                        // AlreadyOpenAsReadOnly shows the warning, and the integrator's hold on
                        // the document is released.
                        if (AlreadyOpenAsReadOnly(fileName))
                        {   // the only open opportunity is 'read - only' because 'for edit' document is already open
                            var hrErr = ExceptionsHandler.RunInTryCatch(() => { m_integrator.CloseDocumentAndFree(fileName); });
                            return;
                        }
                    }
                    logger.ContextInfo("Document opening: " + fileName);
                    OpenVisioDrawing(fileName, isReadOnly);
                }
            }
        }

        //==============================================================================
        public override void OnDocumentSave(IRibbonControl control, ref bool cancelDefault)
        {
            using (new ScopesLogger())
            {
                // Reached only for a drawing that cannot be saved in place (never saved, or
                // read-only; see UseIntegratedSaveAsInsteadSave). ExecuteSaveAs sets m_bSaveAsCmd
                // back to true, so the integrated save-as runs. m_bReenter is reset for this command.
                m_bSaveAsCmd = false;
                m_bReenter = false;
                ExecuteSaveAs();
            }
        }
        
        //==============================================================================
        public override void OnDocumentSaveAs(IRibbonControl control, ref bool cancelDefault)
        {
            using (new ScopesLogger())
            {
                // The save-as branch of OnDocumentBeforeSave runs only if CommandHandling_Enabled
                // is already true. Otherwise that method returns early and m_cancelDefault keeps
                // its value from the last save-as.
                m_bReenter = false;
                m_bSaveAsCmd = true;
                OnDocumentBeforeSave(m_application.ActiveDocument);
                cancelDefault = m_cancelDefault;
            }
        }
        
        //==============================================================================
        protected override void OnDocumentProperties(IRibbonControl control, ref bool cancelDefault)
        {
            using (new ScopesLogger())
            {
                // Throws if no drawing is active, since ActiveDocument is used directly.
                string fileName = m_application.ActiveDocument.FullName;
                bool cancelled = cancelDefault;
                // The result of RunInTryCatch is ignored, so after a failure cancelDefault
                // receives whatever cancelled then holds.
                ExceptionsHandler.RunInTryCatch(() =>
                {
                    m_integrator.PropertiesDlg(fileName, out cancelled);
                });
                cancelDefault = cancelled;
            }
        }
        
        //=================================================================================
        public void OnDocumentBeforeClose(Document document)
        {
            using (var logger = new ScopesLogger())
            {
                logger.ContextInfo("Document closing: " + document.FullName);
                // When AddDocumentToPWMRU returns false, nothing is queued and the close is not
                // tracked.
                if (!AddDocumentToPWMRU(document.FullName, document.Name, -1 == document.ReadOnly)) return;

                m_documentsToReportClosed.Add(new FileInformation(document.FullName, m_application.Window.Caption, false));
                m_timer.Start();

                // Read and cleared by the next OnDocumentBeforeSave. If the save dialog Visio
                // shows while closing returns no path, the cancel is turned into go-ahead so that
                // the close can continue.
                LocalDialogOnCancel = true;

                // Makes a save raised during this close go through the integrated save handling
                // instead of the early return in OnDocumentBeforeSave.
                CommandHandling_Enabled = true;
            }
        }

        //=================================================================================
        public void OnWindowActivate(Window window)
        {
            using (new ScopesLogger())
            {
                // Ribbon controls are refreshed for the drawing in the newly active window.
                UpdateRibbonCtls();
            }
        }
        //=================================================================================
        public bool ConfirmReadOnlyDocumentSave()
        {
            using (new ScopesLogger())
            {
                // Visio reports a set read-only flag as -1. The method returns false only when the
                // active drawing is read-only and the user answers No.
                if (-1 == m_application.ActiveDocument.ReadOnly)
                {
                    if (DialogResult.No == System.Windows.Forms.MessageBox.Show(ParentWindow, String.Format(LocalizedStrings.Save_read_only_document, Path.GetFileName(m_application.ActiveDocument.FullName)),
                        LocalizedStrings.PW_MessageBox_Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question))
                        return false;
                }
                return true;
            }
        }

        //================================================================================
        public void OnDocumentBeforeSave(Document document)
        {
            using (var logger = new ScopesLogger())
            {
                // The close flag applies to this save only, so it is copied and cleared before
                // anything can return.
                var localDialogOnCancel = LocalDialogOnCancel;
                LocalDialogOnCancel = false;

                var filePath = document.FullName;

                logger.ContextInfo("Document saving: " + filePath);

                bool retry = true;
                // When the save was not started through an integrated command, nothing else runs.
                // An integrator document is only queued as closed with savingToFS set, so that
                // TimerCallback can follow it.
                if (!CommandHandling_Enabled) 
                {
                    if (!m_bReenter && m_integrator.IsProjectWiseDocument(filePath))
                    {
                        m_documentsToReportClosed.Add(new FileInformation(filePath, m_application.Window.Caption, true, filePath));
                        m_timer.Start();
                        m_application.AlertResponse = 0;
                    }
                    return;
                }

                CommandHandling_SetDefault();

                // Read-only check for a plain save. On the first call No cancels the save and
                // switches to save-as mode for the save-as call Visio makes next, while Yes sets
                // m_bReenter. On Visio's second call the prompt is skipped.
                if (!m_bSaveAsCmd) //Read-Only check
                {
                    if (!m_bReenter)
                    {
                        if (-1 == document.ReadOnly)
                        {
                            if (DialogResult.No == System.Windows.Forms.MessageBox.Show(ParentWindow, String.Format(LocalizedStrings.Save_read_only_document, Path.GetFileName(filePath)),
                            LocalizedStrings.PW_MessageBox_Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question))
                            {
                                m_cancelDefault = true;

                                //*
                                //***** Visio calls SaveAs function for the same document, if we cancel MS Save  
                                //*
                                m_bSaveAsCmd = true;
                                return;
                            }
                        }
                        m_bReenter = true; //Visio calls the function again after read-only dialog confirmation
                    }
                }

                // Plain save: Visio writes the file itself. Only integrator documents are queued,
                // with the current write time kept for comparison in TimerCallback.
                if (!m_bSaveAsCmd) //Save function: Only PW docs are processed
                {
                    if (!m_integrator.IsProjectWiseDocument(filePath)) return;

                    m_documentsToReportSaved.Add(new FileInformation(filePath, new FileInfo(filePath).LastWriteTime));
                    m_timer.Start();
                    return; //The standard function is executed
                }

                //From here, function is SaveAs
                var listExtensions = new List<string>(0);
                // Extensions are cut out of each description. For example, "Visio Drawing
                // (*.vsdx)" gives "*.vsdx)", then "*.vsdx", then ".vsdx". With "(*.a;*.b)" only
                // ".a" is kept.
                var listDescriptions = new List<string>(0);
                Int32 iArray = 0;
                foreach (var str in SAVE_FORMAT_STRINGS_2013)
                {
                    Int32 iSubStr = str.IndexOf("(");
                    String sExtension = str.Substring(iSubStr + 1);
                    sExtension = sExtension.Replace(")", "");
                    Int32 iSemicolon = sExtension.IndexOf(';');
                    if (0 < iSemicolon) sExtension = sExtension.Substring(0, iSemicolon);
                    listExtensions.Add(sExtension.Replace("*", ""));
                    listDescriptions.Add(str);
                    ++iArray;
                }

                var strExtensions = listExtensions.ToArray();
                var strDescriptions = listDescriptions.ToArray();
                var strPathAtStart = filePath;

                // Preselects the drawing's current format. For example, "plan.VSD" matches ".vsd"
                // at index 6, while a never-saved drawing starts at 0.
                var nFormatIndex = FindCurrentSaveFormatIdx(filePath, document.Name, strExtensions);
                // The dialog can change nFormatIndex, filePath and m_cancelDefault. The loop
                // repeats only when the chosen path is longer than MAX_FILE_PATH.
                do //Do while a wrong file path is selected in SaveAs dialog which is too long, so document is not renamed  
                {
                    //showing the save as dialog
                    var bErr = ExceptionsHandler.RunInTryCatch(() =>
                    {
                        m_integrator.SaveDocumentAsDlg2(document.Name, ref nFormatIndex, ref strExtensions, ref strDescriptions, ref filePath, out m_cancelDefault);
                    });
                    // A failure inside the dialog cancels Visio's save and skips all later steps.
                    if (bErr != null)
                    {
                        System.Windows.Forms.MessageBox.Show(ParentWindow, LocalizedStrings.Could_not_save_messagebox_text,
                        LocalizedStrings.PW_MessageBox_Title, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        m_cancelDefault = true;
                        return;
                    }

                    // No path returned means the dialog was cancelled.
                    if (String.IsNullOrEmpty(filePath))
                    {
                        m_cancelDefault = true;
                        break;
                    }

                    // The integrator has already created a document for the overlong path, so it
                    // is deleted and the dialog is shown again; `continue` re-tests retry, which
                    // is still true.
                    if (MAX_FILE_PATH < filePath.Length)
                    {
                        System.Windows.Forms.MessageBox.Show(ParentWindow, LocalizedStrings.Save_filepath_too_long, LocalizedStrings.PW_MessageBox_Title, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        //Delete the new document with a faulty path 
                        var unused = ExceptionsHandler.RunInTryCatch(() =>
                        {
                            m_integrator.DeleteDocument(filePath);
                        });
                        continue;
                    }

                    retry = false;

                } while (retry);

                // This is the close flow prepared by OnDocumentBeforeClose: a cancelled dialog
                // does not block the close.
                if (null == filePath && localDialogOnCancel && m_cancelDefault)
                {
                    m_cancelDefault = false;
                }
                // When the cancel stands, nothing happens. Otherwise the drawing is queued as
                // closed with its original path, so TimerCallback reports the close once Visio has
                // let go of it.
                if (null == filePath)
                {
                    if (m_cancelDefault)
                        return;
                    m_documentsToReportClosed.Add(new FileInformation(document.FullName, m_application.Window.Caption, true, strPathAtStart));
                    m_timer.Start();
                    m_application.AlertResponse = 0;
                    return;
                }

                // Any existing file at the target is removed before Export or SaveAs writes it.
                if (File.Exists(filePath))
                    File.Delete(filePath);

                try
                {
                    // Export writes only the active page, or else page 1 (Visio's page collections
                    // start at 1). With neither available, the method returns without writing
                    // anything.
                    if (FormatType.Export == SAVE_FORMAT_TYPES_2013[nFormatIndex])
                    {
                        if (m_application.ActivePage != null) m_application.ActivePage.Export(filePath);
                        else if (m_application.ActiveDocument != null && m_application.ActiveDocument.Pages.Count > 0) m_application.ActiveDocument.Pages[1].Export(filePath);
                        else return;

                        if (m_integrator.IsProjectWiseDocument(filePath))
                            m_integrator.UpdateServerCopy(filePath, false);

                        // The exported file is queued as closed under its new path, so the
                        // integrator is told once no process holds it.
                        m_documentsToReportClosed.Add(new FileInformation(filePath, m_application.Window.Caption, true, strPathAtStart));
                        m_timer.Start();
                    }
                    else
                    {
                        // For a new drawing that is neither an integrator document nor on disk,
                        // Visio's document properties command is run before saving when
                        // PromptForSummary is non-zero. Failures there are only logged.
                        if (!m_integrator.IsProjectWiseDocument(strPathAtStart) && !File.Exists(strPathAtStart) && m_application.PromptForSummary != 0)
                        {
                            try
                            {
                                m_application.DoCmd(1009); //CustomProperties
                            }
                            catch (Exception e) { ScopesLogger.WriteWarnException(e, "Exception on document.SaveAs"); };
                        }

                        // After SaveAs the drawing is marked saved, and an integrator target has
                        // its server copy updated.
                        document.SaveAs(filePath);
                        document.Saved = true;

                        if (m_integrator.IsProjectWiseDocument(filePath))
                            m_integrator.UpdateServerCopy(filePath, false);

                        // Check required because SaveAs funtion works in parallel. Document can be closed already, so this is not exactly 
                        // correct call, because OnDocumentSavedAs function calls CloseDocument function and tries to close already closed document.
                        // In case. if no verification below the document staying opened.
                        if (File.Exists(strPathAtStart))
                        {
                            // Queued only when the original file exists, so that TimerCallback can
                            // test the original for locks before OnDocumentSavedAs frees it.
                            m_documentsToReportSavedAs.Add(new FileInformation(filePath, m_application.Window.Caption, false, strPathAtStart));
                            m_timer.Start();
                        }

                        // If old filename in mru then set the new name
                        AddDocumentToPWMRU(filePath, document.Name, -1 == document.ReadOnly);
                    }
                }
                catch (Exception e) // System.Runtime.InteropServices.COMException
                {
                    // Any failure in export or save-as is shown with the exception's own text. The
                    // integrator document created for filePath is then deleted, and the ribbon is
                    // not refreshed.
                    ScopesLogger.WriteWarnException(e, "Exception on document.SaveAs");
                    System.Windows.Forms.MessageBox.Show(e.Message, e.Source, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    var unused = ExceptionsHandler.RunInTryCatch(() =>
                    {
                        m_integrator.DeleteDocument(filePath);
                    });
                    return;
                }
                UpdateRibbonCtls();
            }
        }

        //================================================================================
        public void OnDocumentBeforeSaveAs(Document document)
        {
            // Does nothing beyond the scope log. Save-as handling is done in OnDocumentBeforeSave.
            using (new ScopesLogger())
            {
            }
        }

        //================================================================================
        void OnDocumentSaved(string documentPath)
        {
            using (var logger = new ScopesLogger().ParamTrace("documentPath", documentPath))
            {
                // Called from TimerCallback once the file on disk is newer than when the save
                // began. If the integrator fails, the ribbon and log are left untouched.
                var bErr = ExceptionsHandler.RunInTryCatch(() =>
                {
                    m_integrator.SaveDocument(documentPath);
                });
                if (bErr != null)
                {
                    return;
                }
                UpdateRibbonCtls();
                logger.ContextInfo("Document saved: " + documentPath);
            }
        }

        //================================================================================
        void OnDocumentSavedAs(string documentPath, string origDocumentPath)
        {
            using (var logger = new ScopesLogger().ParamTrace("documentPath", documentPath))
            {
                var bErr = ExceptionsHandler.RunInTryCatch(() =>
                {
                    // Registers the new path first, then frees the original when the integrator
                    // knows it. A failure at either step returns early, skipping the ribbon
                    // refresh and the AlertResponse reset.
                    m_integrator.DocumentSavedAs(documentPath);
                });
                if (bErr != null)
                {
                    return;
                }
                if (!String.IsNullOrEmpty(origDocumentPath) && m_integrator.IsProjectWiseDocument(origDocumentPath))
                {
                    const int CLOSE_DOCUMENT_FREE = 1;
                    bErr = ExceptionsHandler.RunInTryCatch(() =>
                    {
                        m_integrator.CloseDocument(origDocumentPath, CLOSE_DOCUMENT_FREE);
                    });
                    if (bErr != null)
                    {
                        return;
                    }
                }
                UpdateRibbonCtls();
                logger.ContextInfo("Document saved as: " + documentPath);
                m_application.AlertResponse = 0;
            }
        }

        //================================================================================
        void OnDocumentClosed(string documentPath)
        {
            using (var logger = new ScopesLogger().ParamTrace("documentPath", documentPath))
            {
                const int CLOSE_DOCUMENT_FREE = 1;
                // Frees the integrator's hold on the file. CommandHandling_SetDefault runs only
                // after a successful close.
                var bError = ExceptionsHandler.RunInTryCatch(() =>
                {
                    m_integrator.CloseDocument(documentPath, CLOSE_DOCUMENT_FREE);
                });
                if (bError != null)
                {
                    return;
                }
                UpdateRibbonCtls();
                CommandHandling_SetDefault();
                logger.ContextInfo("Document closed: " + documentPath);
            }
        }
        
        //=================================================================================
        protected override void OnPWInsertDocument(IRibbonControl control, ref bool cancelDefault)
        {
            using (var logger = new ScopesLogger())
            {
                var path = "";
                var dlgCancelDefault = false;
                // The ribbon control id picks both the dialog title and the insert method used
                // below.
                string dialogTitle = (control.Id == "InsertPictureFromPW"
                                          ? LocalizedStrings.Insert_Picture_dialog_title
                                          : LocalizedStrings.Insert_Object_dialog_title);
                // Windows on this thread are disabled around the dialog and enabled again in the
                // lambda. If the dialog throws, that line is skipped, so the error branch enables
                // them instead.
                m_integrator.EnableCurrThreadWindows(false); //To avoid Visio message box overlapping the integrator error messages
                var bErr = ExceptionsHandler.RunInTryCatch(() =>
                {
                    m_integrator.InsertFileDlgEx(ref path, ref dlgCancelDefault, dialogTitle,
                        EventsProcessor.ODMA_OPENDLG_NOOPENFROMDISK);
                    m_integrator.EnableCurrThreadWindows(true); //Enable back again
                });
                if (bErr != null)
                {
                    System.Windows.Forms.MessageBox.Show(ParentWindow, LocalizedStrings.Insert_operation_failed,
                        LocalizedStrings.PW_MessageBox_Title, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    m_integrator.EnableCurrThreadWindows(true);
                    return;
                }

                // Both conditions are evaluated here because the operator is the non-short-circuit
                // &, which gives the same result for these two bools.
                if (!String.IsNullOrEmpty(path) & dlgCancelDefault)
                {
                    // The path comes back padded with NUL characters; the document Visio opens
                    // for it has the name without them.
                    path = path.TrimEnd((char)0);
                    logger.ContextInfo("Document inserting: " + path);
                    RecordFeature("insert", path);
                    try
                    {
                        switch (control.Id)
                        {
                            case "InsertPictureFromPW":
                                // A picture is imported onto the active page. Any other control
                                // inserts the file as an object and records its lower-cased path,
                                // so the timer can close the document Visio opens for it.
                                m_application.ActivePage.Import(path);
                                break;

                            default:
                                m_application.ActivePage.InsertFromFile(path, 0);
                                m_insertedDocuments.Add(path.ToLower());//Add a file path for delete on timer tick
                                m_timer.Start();
                                break;
                        }
                        logger.ContextInfo("Document inserted: " + path);
                    }
                    catch (Exception e)
                    {
                        ScopesLogger.WriteErrorException(e, "Could not insert document");
                        System.Windows.Forms.MessageBox.Show(ParentWindow, LocalizedStrings.Insert_operation_failed,
                            dialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                }
            }
        }

        //==============================================================================
        public void OpenVisioDrawing(string filePath, bool readOnly)
        {
            using (var logger = new ScopesLogger().ParamTrace("filePath", filePath))
            {
                Document document = null;
                // Visio is made visible before opening, so a drawing opened through the integrator
                // is shown.
                m_application.Visible = true;
                try
                {
                    // visOpenRO is passed only for read-only opens, and 0 means a normal open.
                    document = m_application.Documents.OpenEx(filePath, readOnly ? (Int16)VisOpenSaveArgs.visOpenRO : (Int16)0);
                }
                catch (COMException e)
                {
                    ScopesLogger.WriteErrorException(e, "ComException on application.Documents.OpenEx");
                    // Messages containing StringErrorTemplateHR get the generic text, and others
                    // show Visio's own message. In both cases the integrator's hold on the file is
                    // then released.
                    if (e.Message.Contains(StringErrorTemplateHR))
                        System.Windows.Forms.MessageBox.Show(LocalizedStrings.Could_not_open_messagebox_text,
                            LocalizedStrings.PW_MessageBox_Title, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    else
                        System.Windows.Forms.MessageBox.Show(e.Message.Trim(), "Microsoft Visio", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                    const int CLOSE_DOCUMENT_FREE = 1;
                    var unused = ExceptionsHandler.RunInTryCatch(() =>
                    {
                        m_integrator.CloseDocument(filePath, CLOSE_DOCUMENT_FREE);
                    });
                    return;
                }
                string strTitle = "";
                var bErr = ExceptionsHandler.RunInTryCatch(() =>
                {
                    // strTitle is filled by the integrator but not used further here. A failure
                    // stops the method before the feature record, MRU and ribbon updates.
                    m_integrator.DocumentOpened(filePath, readOnly, out strTitle);
                });
                if (bErr != null)
                {
                    return;
                }
                RecordFeature("open", filePath);
                logger.ContextInfo("Document opened: " + filePath);
                AddDocumentToPWMRU(filePath, document.Name, -1 == document.ReadOnly);
                UpdateRibbonCtls();
            }
        }

        //==============================================================================
        protected override void UpdateRibbonCtls()
        {
            using (new ScopesLogger())
            {
                var ribbon = m_parent.GetRibbonUI();
                // The ribbon may not be loaded yet, in which case nothing is refreshed.
                if (ribbon == null) return;

                // Invalidating these four controls makes Visio query their ribbon callbacks again
                // for the current drawing.
                ribbon.InvalidateControl("PWIntegrationSwitch");
                ribbon.InvalidateControl("PWDocumentProperties");
                ribbon.InvalidateControl("InsertPictureFromPW");
                ribbon.InvalidateControl("InsertObjectFromPW");
                m_parent.UpdateTitleblockRibbon();
            }
        }

        //==============================================================================
        public override string CustomRibbonUI(string ribbonID)
        {
            using (new ScopesLogger())
            {
                // The same parsed ribbon resource is returned for every ribbonID.
                return m_resManager.GetParsedString("Microsoft_Visio_Drawing_16");
            }
        }

        //==============================================================================
        public override void TimerCallback(object source, EventArgs e)
        {
            using (new ScopesLogger())
            {
                // The callback stops the timer on entry and decides at the end whether it
                // restarts, so two ticks never overlap.
                m_bInTimerCallback = true;
                var restartTimer = true;
                try
                {
                    m_timer.Stop();

                    string filePath = "";
                    Document document = null;
                    // Only the first open document whose lower-cased path was inserted is closed
                    // on each tick. If Close throws, the entry stays for a later tick. Pending
                    // inserted paths do not keep the timer running.
                    foreach (Document doc in m_application.Documents)
                    {
                        string path = doc.FullName.ToLower();
                        if (!m_insertedDocuments.Contains(path)) continue;

                        document = doc;
                        filePath = path;
                        break;
                    }

                    if (document != null)
                    {
                        try
                        {
                            document.Close();
                            m_insertedDocuments.Remove(filePath);
                        }
                        catch { }
                    }

                    // For each open drawing, at most one pending save is reported per tick. It
                    // requires Visio's Saved flag and a file write time later than the one
                    // recorded before the save.
                    foreach (Document doc in m_application.Documents)
                    {
                        for (int i = 0; i < m_documentsToReportSaved.Count; ++i)
                        {
                            var fileName = m_documentsToReportSaved[i].fileName;
                            if (fileName.ToLower() == doc.FullName.ToLower()) //Is it a saved PW-document
                            {
                                var fileInfo = new FileInfo(fileName);
                                if (doc.Saved && fileInfo.LastWriteTime > m_documentsToReportSaved[i].LastWriteTime)
                                {
                                    m_documentsToReportSaved.RemoveAt(i);
                                    OnDocumentSaved(fileName);
                                    break;
                                }
                            }
                            //When tempfolder path is used, original file is needed to be checked before deleting in OnDocumentSavedAs function  
                        }

                        // A save-as is reported only when the drawing is saved, active and its
                        // window enabled, and the original can be opened for writing while others
                        // may read it. An IOException leaves the entry for the next tick.
                        for (int i = 0; i < m_documentsToReportSavedAs.Count; ++i)
                        {
                            var fileName = m_documentsToReportSavedAs[i].fileName;
                            var origFilePath = m_documentsToReportSavedAs[i].origFileName;
                            if (fileName.ToLower() == doc.FullName.ToLower()) //Is it a saved PW-document
                            {
                                if (doc.Saved && m_application.ActiveDocument.FullName == doc.FullName) //Is the document saved for sure, and also the saved one is active
                                {
                                    //Check, if the document closing occurs in property window
                                    if (NativeMethods.IsWindowEnabled(m_documentsToReportSavedAs[i].hWnd)) //and not in the property window
                                    {
                                        //Original file verification is made for multi-device locking check; while the original is held, try again on the next tick
                                        FileStream fStream = null;
                                        try
                                        {
                                            fStream = File.Open(origFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
                                        }
                                        catch (IOException)
                                        {
                                        }
                                        if (fStream != null)
                                        {
                                            fStream.Close();
                                            m_documentsToReportSavedAs.RemoveAt(i);
                                            OnDocumentSavedAs(fileName, origFilePath);
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Each closed entry is checked against the open drawings first, and the file
                    // lock is checked only when the drawing has left Visio.
                    for (int i = 0; i < m_documentsToReportClosed.Count; ++i)
                    {
                        var fileName = m_documentsToReportClosed[i].fileName;

                        bool bIsInDocList = false;
                        foreach (Document doc in m_application.Documents)
                        {
                            if (fileName.ToLower() == doc.FullName.ToLower())
                            {
                                bIsInDocList = true;
                                try
                                {
                                    if (m_application.ActiveDocument.FullName.ToLower() == doc.FullName.ToLower()) //Is active document still in list?
                                    {
                                        if (NativeMethods.IsWindowEnabled(m_documentsToReportClosed[i].hWnd)) //Is it not in 'save as' mode, or the close operation is not aborted in Property window?
                                        {
                                            // While still open and active, a save-to-disk entry is
                                            // replaced by a two-argument FileInformation, which
                                            // the next tick judges again.
                                            if(m_documentsToReportClosed[i].savingToFS) //In 'save as' module, file can be checked
                                            {
                                                m_documentsToReportClosed[i] = new FileInformation(fileName, m_documentsToReportClosed[i].hWnd);
                                                break;
                                            }
                                            else
                                            {
                                                bool restoreClosing = false;
                                                // A pending plain save for the same path, compared
                                                // case-sensitively, keeps the entry. Otherwise it is
                                                // dropped without reporting a close, since the
                                                // drawing is still open.
                                                foreach(FileInformation fi in m_documentsToReportSaved) if (fi.fileName == fileName)
                                                    {
                                                        restoreClosing = true;
                                                        break;
                                                    }
                                                if (restoreClosing)
                                                {   //Close operation is aborted, so closing must be restored
                                                    continue;
                                                }
                                                else
                                                {
                                                    m_documentsToReportClosed.RemoveAt(i);
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception) //Sometimes throws COM exception in Visio 
                                    {
                                    // A COM failure while reading the active document drops the
                                    // entry without reporting.
                                    m_documentsToReportClosed.RemoveAt(i);
                                }
                                break;
                            }
                        }
                        // The document has left Visio. It is reported closed unless opening the
                        // file exclusively fails with IOException: then another process still
                        // holds it, so the entry is retried next tick.
                        if (!bIsInDocList) //We could not find an active document
                        {
                            bool bIsFileLocked = false;
                            //*******
                            //Multi-device locking check
                            //*******
                            var fileInfo = new FileInfo(fileName);
                            // A file that no longer exists cannot be locked, so its close is
                            // reported at once.
                            if (fileInfo.Exists) 
                            {
                                try
                                {
                                    // The lock test opens the file for writing with no sharing and
                                    // closes it again at once.
                                    var fStream = fileInfo.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                                    fStream.Close();
                                }
                                catch (IOException)
                                {
                                    bIsFileLocked = true;
                                }
                                catch (Exception) //UnauthorizedAccessException, file exists but process has not access to it 
                                {
                                    // That says nothing of a holder (e.g. a read-only copy): the close is reported now.
                                    m_documentsToReportClosed.RemoveAt(i);
                                    OnDocumentClosed(fileName);
                                    // Set so the removal below does not run a second time for this
                                    // entry.
                                    bIsFileLocked = true;
                                }
                            }

                            if (!bIsFileLocked)
                            {
                                m_documentsToReportClosed.RemoveAt(i);
                                OnDocumentClosed(fileName);
                            }
                        }
                    }

                    // The timer stops when shutdown has begun, or when the saved, saved-as and
                    // closed queues are all empty.
                    if (m_isAppShuttingDown || (m_documentsToReportClosed.Count == 0 && m_documentsToReportSaved.Count == 0 && m_documentsToReportSavedAs.Count == 0))
                    {
                        restartTimer = false;
                    }
                }
                catch (Exception) { } //Catch need for COM error at time of multiple document closing
                finally { if (restartTimer && !m_isAppShuttingDown) m_timer.Start(); }
                m_bInTimerCallback = false;
            }
        }
        
        //=================================================================================
        public override void Open(string documentName, bool readOnly, bool byDDE = false)
        {
            using (new ScopesLogger().ParamTrace("documentName", documentName))
            {
                string filePath = "";
                var bErr = ExceptionsHandler.RunInTryCatch(() =>
                {
                    // The integrator resolves documentName to a local filePath and may change
                    // readOnly. An empty path opens nothing.
                    m_integrator.OpenDocument(documentName, out filePath, ref readOnly);
                });
                if (bErr != null)
                {
                    return;
                }
                if (filePath != null && filePath.Length != 0)
                {
                    if (!readOnly)
                    {
                        // Same refusal as in OnDocumentOpen: an edit open of a drawing already
                        // open read-only only releases the integrator's hold.
                        if (AlreadyOpenAsReadOnly(filePath))
                        { // the only open opportunity is 'read-only' because 'for edit' document is already open
                            ExceptionsHandler.RunInTryCatch(() =>
                            {
                                m_integrator.CloseDocumentAndFree(filePath);
                            });
                            return;
                        }
                    }
                    OpenVisioDrawing(filePath, readOnly);
                }
            }
        }

        //==============================================================================
        protected override void OpenMRUItem(string odmaId, string filePath, bool readOnly)
        {
            using (var logger = new ScopesLogger().ParamTrace("odmaId", odmaId).ParamTrace("filePath", filePath))
            {
                if (filePath != null && filePath.Length != 0)
                {
                    // Visio's Documents and Windows collections start at 1. A drawing already open
                    // is brought forward by activating each window showing it, without opening it
                    // again.
                    for (Int32 docCounter = 1; docCounter <= m_application.Documents.Count; ++docCounter)
                    {
                        var document = m_application.Documents[docCounter];
                        if (document.FullName.ToLower() == filePath.ToLower())
                        {
                            for (Int16 windCounter = 1; windCounter <= m_application.Windows.Count; ++windCounter)
                                if (m_application.Windows[windCounter].Document.FullName.ToLower() == filePath.ToLower())
                                    m_application.Windows[windCounter].Activate();

                            AddDocumentToPWMRU(document.FullName, document.Name, -1 == document.ReadOnly);
                            return; //if already open in Visio, do not Open again
                        }
                    }
                }
                logger.ContextInfo("Document opening: " + odmaId);
                // Only a file not already open is opened, by its odmaId through Open.
                Open(odmaId, readOnly);
            }
        }

        //==============================================================================
        uint FindCurrentSaveFormatIdx(string sFilePath, string sDocName, string[] arrExtensions)
        {
            using (new ScopesLogger())
            {
                // A never-saved drawing, whose FullName equals its Name, starts at format 0.
                if (sFilePath == sDocName) return 0;

                UInt32 iIdx = 0;
                foreach (var strExt in arrExtensions)
                {
                    // Extensions are compared case-insensitively. The first match wins, and no
                    // match returns 0.
                    if (Path.GetExtension(sFilePath).ToLower() == strExt.ToLower()) return iIdx;
                    ++iIdx;
                }

                return 0;
            }
        }

        //=================================================================================
        public override bool IsProjectWiseDocument()
        {
            using (new ScopesLogger())
            {
                // Returns false when there are no documents or no active document, before the
                // integrator is asked.
                if (m_application.Documents.Count == 0 || m_application.ActiveDocument == null) return false;
                return m_integrator.IsProjectWiseDocument(m_application.ActiveDocument.FullName);
            }
        }

        //==============================================================================
        protected override bool IsPossibleToInsertObject()
        {
            using (new ScopesLogger())
            {
                // Inserting needs an active drawing, and nothing else is checked.
                if (m_application.Documents.Count == 0 || m_application.ActiveDocument == null) return false;
                return true;
            }
        }

        //==============================================================================
        public override void ExecuteSaveAs()
        {
            using (new ScopesLogger())
            {
                // Both flags are set before Visio's own Save As command runs, so
                // OnDocumentBeforeSave takes the integrated save-as branch.
                CommandHandling_Enabled = true; 
                m_bSaveAsCmd = true; 
                CommandBar oCommandBar = ((CommandBars)m_application.CommandBars)["Menu Bar"];
                var oCommandBarButton = oCommandBar.FindControl(MsoControlType.msoControlButton, SAVEAS_ID, Recursive: true);
                oCommandBarButton.Execute();
            }
        }

        //==============================================================================
        public override bool UseIntegratedSaveAsInsteadSave
        {
            get
            {
                // The integrated save-as replaces a plain save for a never-saved drawing (empty
                // Path) or a read-only one.
                if (String.IsNullOrEmpty(m_application.ActiveDocument.Path) || -1 == m_application.ActiveDocument.ReadOnly) return true;
                return false;
            }
        }

        //==============================================================================
        public void ResetSaveAsMode()
        {
            using (new ScopesLogger())
            {
                m_bSaveAsCmd = false;
            }
        }

        //==============================================================================
        public override bool ShowBackstageSaveAs(ref bool cancelDefault)
        {
            using (new ScopesLogger())
            {
                // Only a never-saved drawing gets true, with cancelDefault cleared. For any other
                // drawing cancelDefault is left as passed in.
                if (String.IsNullOrEmpty(m_application.ActiveDocument.Path)) //Saved PW document cannot be saved with relocating
                {
                    cancelDefault = false;
                    return true;
                }
                return false;
            }
        }

        //==============================================================================
        public bool IsSavePossible
        {
            get
            {
                // The check applies only when Ctrl alone is held. For example, Ctrl+Shift gives
                // Control|Shift, which is not equal to Control, so true is returned.
                if (Keys.Control == Control.ModifierKeys)
                {
                    if (-1 == m_application.ActiveDocument.ReadOnly || String.IsNullOrEmpty(m_application.ActiveDocument.Path)) return false;
                }
                return true;
            }
        }

        //==============================================================================
        public CommandBar GetAppCommandBar()
        {
            if (m_application != null)
            {
                // Returns null when there is no application or no command bars.
                if (m_application.CommandBars != null) return ((CommandBars)m_application.CommandBars)["Menu Bar"];
            }
            return null;
        }

        //==============================================================================
        protected override bool AlreadyOpenAsReadOnly(string docPath)
        {
            bool bIsRead = false;
            foreach (Document document in m_application.Documents)
            {
                // Matches only an integrator document open read-only under the same path, compared
                // case-insensitively. When one is found, the warning is shown before returning
                // true.
                if (m_integrator.IsProjectWiseDocument(document.FullName) && -1 == document.ReadOnly && (docPath.ToLower() == document.FullName.ToLower()))
                {
                    bIsRead = true;
                    break;
                }
            }
            if (bIsRead)
            {
                System.Windows.Forms.MessageBox.Show(ParentWindow, LocalizedStrings.Open_read_only_doc_for_edit_message,
                    LocalizedStrings.PW_MessageBox_Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            return bIsRead;
        }
        
        //==============================================================================
        protected override EventsProcessor.AppWindow ParentWindow
        {
            get
            {
                // Without an active window, a handle of 0 is used as the message-box owner.
                if (m_application.ActiveWindow == null)
                    return new AppWindow(0);
                return new AppWindow(m_application.ActiveWindow.WindowHandle32);
            }
        }
        
        //===============================================================================
        enum FormatType { Save, Export };

        //==============================================================================
        // Determine Visio version from the installed product signatures
        protected override int GetOfficeVersion(string[] productSignatures)
        {
            // The first signature that matches decides, tested in the order 2021, 2019, 2016. For
            // example, a signature containing "VisioPro2019Retail" returns 2019. With no match the
            // base class decides.
            foreach (var productSignature in productSignatures)
            {
                if (productSignature.Contains("VisioStd2021Volume") ||
                    productSignature.Contains("VisioStd2021Retail") ||
                    productSignature.Contains("VisioPro2021Volume") ||
                    productSignature.Contains("VisioPro2021Retail"))
                    return 2021;

                if (productSignature.Contains("VisioStd2019Volume") ||
                    productSignature.Contains("VisioStd2019Retail") ||
                    productSignature.Contains("VisioPro2019Volume") ||
                    productSignature.Contains("VisioPro2019Retail"))
                    return 2019;

                if (productSignature.Contains("VisioStdXVolume") ||
                    productSignature.Contains("VisioStdRetail") ||
                    productSignature.Contains("VisioProXVolume"))
                    return 2016;
            }
            return base.GetOfficeVersion(productSignatures);
        }
        //==============================================================================
    }
}
