/*
 * Connects PowerPoint to the document-management integrator held in m_integrator. It hooks
 * PowerPoint application events and an open shortcut, then routes save, close, open, insert and
 * properties commands through the integrator's dialogs and notifications. Event handlers mostly
 * queue paths into the m_documentsTo* lists and start m_timer. TimerCallback later drains those
 * lists once PowerPoint's state has settled, reporting saves, copies and closes and opening queued
 * files. An integrated Save As runs on a worker thread through the nested PPTSaveAsProcessor,
 * which feeds its results back into the same lists. Shared flags such as m_saveAsUI, m_bSaveAsCmd,
 * m_bReenter and m_presentationToBeClosed carry intent from ribbon and close handlers into the
 * next OnPresentationBeforeSave, so the order in which those handlers run matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Office.Interop.PowerPoint;
using Office = Microsoft.Office.Core;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;
using res = PWOfficeAddinImpl.res;
using System.IO;

namespace PWOfficeAddInImpl
{
	/// <summary>
	/// Derives from EventsProcessor, which supplies the m_integrator, m_timer and m_parent members
	/// and the CommandHandling_* helpers used here; this class fills in the PowerPoint-specific
	/// overrides.
	/// </summary>
	class PowerPointEventsProcessor : EventsProcessor
	{
        #region IDisposable

		/// <summary>
		/// Set at the end of Dispose so a second Dispose call returns at once and releases nothing
		/// twice.
		/// </summary>
		private bool _disposed = false;
        
        /// <summary>
        /// Runs the base cleanup first, then, only when disposing, tears down the keyboard hook,
        /// unhooks PowerPoint events and releases this add-in's COM objects. The flag is set even
        /// when disposing is false.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            // The base class disposes before this class's members, whichever way Dispose was
            // called.
            base.Dispose(disposing);

            if (disposing)
            {
                using (new ScopesLogger())
                {
                    // The hook is disposed before the events are unhooked; the unhook below still
                    // removes the shortcut handler from this same hook object.
                    m_keyboardHook.Dispose();

                    // Must run while m_application is still set, because EnableEvents returns
                    // immediately once it is null, which would leave the handlers attached.
                    EnableEvents(false);

                    if (m_application != null)
                    {
                        // The add-in looks itself up in PowerPoint's COMAddIns collection by its
                        // prog id so that it can release its own entry.
                        Object strProgId = m_parent.GetAddinProgId();

                        Microsoft.Office.Core.COMAddIns comAddIns = m_application.COMAddIns;
                        Microsoft.Office.Core.COMAddIn comAddin = comAddIns.Item(ref strProgId);

                        // Releases go from the innermost object outwards: the add-in's Object,
                        // then the COMAddIn item, then the collection, and last the application.
                        Marshal.ReleaseComObject(comAddin.Object);
                        Marshal.ReleaseComObject(comAddin);
                        Marshal.ReleaseComObject(comAddIns);

                        Marshal.ReleaseComObject(m_application);
                        // Nulling the field makes later EnableEvents calls no-ops and marks that
                        // the application has been released.
                        m_application = null;
                    }
                    // Forces a garbage collection straight after the explicit COM releases.
                    GC.Collect();
                }
            }

            // Recorded even for a finalizer-style call (disposing false), so no later call repeats
            // the base cleanup.
            _disposed = true;
        }

        #endregion

        #region Ctor

        /// <summary>
        /// Only fixed settings are set here; m_application, the event delegates and the keyboard
        /// hook stay null until Initialize runs.
        /// </summary>
        public PowerPointEventsProcessor()
        {
            using (new ScopesLogger())
            {
                // The identifier is stored in the inherited m_applicationID field for the base
                // class to use.
                m_applicationID = "PW MS PPoint";
                
                m_saveAsUI = false;
                m_saveCmdFromRibbon = false;
                // A single Save As processor is created per instance and reused for every
                // integrated Save As; each run overwrites its fields through InitSaveAs.
                m_SaveAsProcessor = new PPTSaveAsProcessor(this);
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Rejects any host that is not PowerPoint before the base class is initialized, then
        /// builds the MRU list, the event delegates and the keyboard hook, finds PowerPoint's own
        /// Save As button and fills the default-format map. Hooking events comes last, once every
        /// member those handlers use exists.
        /// </summary>
        protected override void Initialize(object officeApplication, OfficeConnectorBase parent, object addInObject)
        {
            using (new ScopesLogger())
            {
                // The as-cast yields null for a host of another type, which turns into the
                // exception below.
                m_application = officeApplication as PowerPoint.Application;
                if (null == m_application)
                    throw new EventsProcessorInitializationException("The host is not MS PowerPoint");

                base.Initialize(officeApplication, parent, addInObject);

                m_projectWiseMRUList = new ProjectWiseMRUList(ProjectWiseMRUList.MRUApplication.PowerPoint);

                // The delegates are kept in fields so EnableEvents adds and removes exactly these
                // instances.
                m_presentationBeforeSaveEventHandler = new EApplication_PresentationBeforeSaveEventHandler(OnPresentationBeforeSave);
                m_presentationCloseEventHandler = new EApplication_PresentationCloseEventHandler(OnPresentationClose);
                m_windowActivateEventHandler = new EApplication_WindowActivateEventHandler(OnWindowActivate);
                m_presentationSaveEventHandler = new EApplication_PresentationSaveEventHandler(OnPresentationSave);
                m_openDocumentHandler = new OfficeKeyboardHook.OfficeShortcutEventHandler(OnDocumentOpen);
                // The hook receives GetAppCommandBar as a callback rather than a command bar, so
                // it can fetch the menu bar whenever it needs one.
                m_keyboardHook = new OfficeKeyboardHook(GetAppCommandBar);
                // The final argument true makes FindControl search sub-controls too. The stored
                // control is PowerPoint's native Save As command, which OnPresentationBeforeSave
                // runs when a read-only document leaves the integrated dialog without a path.
                m_oLocalSaveAs = GetAppCommandBar().FindControl(Office.MsoControlType.msoControlButton, SAVEAS_ID, System.Type.Missing, System.Type.Missing, true);

                // DefaultFormat holds a save format; its filtered index is its place in POWERPOINT_SAVE_FORMATS2013.
                for (int i = 0; i < POWERPOINT_SAVE_FORMATS2013.Length; i++)
                    m_DefaultSaveFormatMap[POWERPOINT_SAVE_FORMATS2013[i]] = (uint)i;

                // Events are attached only if neither m_DMSOFF nor m_generalDMSOFF is set;
                // otherwise this call detaches them.
                EnableEvents(true);
            }
        }

        /// <summary>
        /// Stops queued work before PowerPoint exits: marks shutdown so TimerCallback stops
        /// restarting the timer, stops the timer, then waits for any callback that is still
        /// running.
        /// </summary>
        public override void OnBeginShutdown()
        {
            using (new ScopesLogger())
            {
                // TimerCallback checks this flag at its end and leaves the timer stopped once it
                // is set.
                m_isAppShuttingDown = true;
                m_timer.Stop();

                // Worked numbers: 1000 attempts of a 10 ms sleep bound the wait to about 10
                // seconds, plus the time spent in DoEvents, after which shutdown continues even if
                // the callback has not finished.
                int attemptsToCancelTimer = 1000;
                while (m_bInTimerCallback && attemptsToCancelTimer > 0)
                {
                    System.Threading.Thread.Sleep(10);
                    attemptsToCancelTimer--;
                    // Messages are pumped between sleeps so work queued to this thread can still
                    // run while it waits.
                    System.Windows.Forms.Application.DoEvents();
                }
            }
        }

	    /// <summary>
	    /// With state true and both DMSOFF flags clear, the four PowerPoint events and the open
	    /// shortcut get their handlers; every other combination removes them. Each true call adds
	    /// the handlers again, so callers such as SaveAsThread pair a false with a later true.
	    /// </summary>
	    protected override void EnableEvents(bool state)
        {
            using (new ScopesLogger())
            {
                // m_application is null before Initialize and after Dispose, so the call does
                // nothing then.
                if (m_application == null) //means that state == true
                {
                    return;
                }

                if (state && !m_DMSOFF && !m_generalDMSOFF)
                {
                    m_application.PresentationBeforeSave += m_presentationBeforeSaveEventHandler;
                    m_application.PresentationClose += m_presentationCloseEventHandler;
                    m_application.WindowActivate += m_windowActivateEventHandler;
                    m_application.PresentationSave += m_presentationSaveEventHandler;
                    m_keyboardHook.OpenShortcutDown += m_openDocumentHandler;
                }
                else
                {
                    try
                    {
                        // Removal ignores a NullReferenceException, so a detach during teardown,
                        // when some members may not be set up, does not throw.
                        m_application.PresentationBeforeSave -= m_presentationBeforeSaveEventHandler;
                        m_application.PresentationClose -= m_presentationCloseEventHandler;
                        m_application.WindowActivate -= m_windowActivateEventHandler;
                        m_application.PresentationSave -= m_presentationSaveEventHandler;
                        m_keyboardHook.OpenShortcutDown -= m_openDocumentHandler;
                    }
                    catch (NullReferenceException)
                    {
                        //ignoring this exception because this is expected case
                    }
                }
            }
        }

	    /// <summary>
	    /// Returns true at the first open presentation whose full name the integrator recognizes,
	    /// and false when none match or no presentations are open.
	    /// </summary>
	    public override bool IsAnyPWDocumentOpened()
        {
            using (new ScopesLogger())
            {
                foreach (Presentation item in m_application.Presentations)
                {
                    if(m_integrator.IsProjectWiseDocument(item.FullName))
                        return true;
                }

                return false;
            }
        }

	    #endregion

		#region Event handlers

        /// <summary>
        /// Decides whether PowerPoint's own save goes ahead (cancelDefault false) or is replaced by
        /// the integrator's Save As dialog and a background SaveAs. Its result depends on flags set
        /// beforehand by OnPresentationClose, the ribbon handlers and ExecuteSaveAs, and it
        /// consumes several of them. Out-of-context saves of managed documents are only queued for
        /// the timer.
        /// </summary>
        public void OnPresentationBeforeSave(Presentation presentation, ref bool cancelDefault)
        {
            using (var l = new ScopesLogger())
            {
                // LocalDialogOnCancel is read and cleared at once, so a value set by
                // OnPresentationClose applies to this one save only.
                bool localDialogOnCancel = LocalDialogOnCancel;
                LocalDialogOnCancel = false;

                // True when OnPresentationClose marked this same presentation, it is still the
                // active one, and it is either not Final or already counts as saved. The flag
                // later schedules the close that follows the save.
                bool bIsSaveCmd = m_presentationToBeClosed == presentation && m_presentationToBeClosed == m_application.ActivePresentation
                    && (!presentation.Final || presentation.Saved != Office.MsoTriState.msoFalse);

                // Cleared at once so a close marker never applies to more than the first save
                // after it.
                m_presentationToBeClosed = null;

                string strDocumentPath = presentation.FullName;

                l.ContextInfo("Document saving: " + strDocumentPath);

                // True for a presentation marked Final that has never been saved, so it has no
                // folder path.
                bool bIsNewFile = presentation.Final && string.IsNullOrEmpty(presentation.Path);
                bool bDocOpenedReadOnly = m_integrator.IsProjectWiseDocument(presentation.FullName) && presentation.ReadOnly == Office.MsoTriState.msoTrue;
                bool bExecInRightContext = true;
                // Either case forces the integrated dialog path; forcing localDialogOnCancel on
                // lets a dialog closed without a path hand the save back to PowerPoint further
                // down.
                if (bIsNewFile || (bDocOpenedReadOnly && CommandHandling_Enabled))
                {
                    localDialogOnCancel = true;

                    // A Final, read-only, unsaved presentation clears m_bSaveAsCmd so that the
                    // read-only prompt block below runs for it.
                    if((presentation.Final && presentation.ReadOnly == Office.MsoTriState.msoTrue && presentation.Saved == Office.MsoTriState.msoFalse))
                        m_bSaveAsCmd = false;
                }
                else
                {
                    bExecInRightContext = CommandHandling_Enabled; // don't handle if execute from different contexts ('Save as' from Backstage for exaple)

                    if (!bExecInRightContext) //cmd from non-integration context
                    {
                        if (!m_bReenter && //don't do anything on the second iteration of this method
                            m_integrator.IsProjectWiseDocument(strDocumentPath)) //something from DMS screen is saved. need to sync this process with demon
                        {
                            // Queueing the path in both lists makes TimerCallback treat the first
                            // check, while the presentation is still open and active, as the end
                            // of this save and hold back the close report until later.
                            m_documentsToReportClosed.Add(strDocumentPath);
                            m_documentsToReportSavedToFS.Add(strDocumentPath);
                            m_timer.Start();
                        }

                        return;
                    }
                }

                CommandHandling_SetDefault(); //disable DMS button and SaveAs

                // m_bSaveAsCmd false means this save cycle has not been handled yet; the block
                // sets it true on every path through it so a repeated call skips the prompt.
                if (!m_bSaveAsCmd)
                {
                    if (!m_bReenter)
                    {
                        if (Office.MsoTriState.msoTrue == m_application.ActivePresentation.ReadOnly
                            && !m_bSaveAsCmd)
                        {
                            // Answering No cancels PowerPoint's save and returns. Yes sets
                            // m_saveAsUI, which sends the save into the integrated dialog below.
                            if (DialogResult.No == MessageBox.Show(ParentWindow, string.Format(res.LocalizedStrings.Save_read_only_document, System.IO.Path.GetFileName(strDocumentPath)),
                                res.LocalizedStrings.PW_MessageBox_Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question))
                            {
                                cancelDefault = true;
                                m_bSaveAsCmd = true; // prevent reentering
                                return;
                            }
                            else
                            {
                                m_saveAsUI = true;
                            }
                        }


                        // m_bReenter stays set until a queued save clears it below or a ribbon
                        // Save or Save As resets it, so the read-only prompt appears once per
                        // cycle.
                        m_bReenter = true;
                    }

                    m_bSaveAsCmd = true; // prevent reentering
                }

                // PowerPoint's own save proceeds when no dialog was requested and the presentation
                // has a path or is not Final. For example, a saved deck with a folder path takes
                // this branch, while a Final, never-saved deck falls through to the dialog.
                if (!m_saveAsUI && ("" != presentation.Path || !presentation.Final))
                {
                    cancelDefault = false;

                    // For documents the integrator does not recognize, nothing more is done and
                    // PowerPoint saves normally.
                    if (!m_integrator.IsProjectWiseDocument(presentation.FullName)) return;

                    //additional checking for cases when user selected new folder to Save As
                    if (m_SaveAsProcessor.m_RestorFinalState) return;

                    // Unless the save came from the ribbon or is for the presentation the Save As
                    // thread is writing, the next save is set to open the dialog if this one has
                    // no path or is read-only.
                    if(!m_saveCmdFromRibbon && m_savingDocumentFullName != presentation.FullName)
                        m_saveAsUI = ("" == presentation.Path || Office.MsoTriState.msoTrue == presentation.ReadOnly);

                    // Both one-shot markers are cleared here so they cannot affect a later save.
                    m_savingDocumentFullName = "";
                    m_saveCmdFromRibbon = false;

                    // Only presentations with a path are queued as saved; TimerCallback reports
                    // one once PowerPoint shows it as saved.
                    if ("" != presentation.Path)
                    {
                        m_documentsToReportSaved.Add(strDocumentPath);
                        m_timer.Start();

                        m_bReenter = false; //allow next save process
                    }

                    return;
                }
                
                // Reset so the dialog request made for this save does not carry over into the next
                // one.
                m_saveAsUI = false;
                
                //# prepare data for save dialog
                //collect document types
                List<string> strLExtensions = new List<string>(0);
                List<string> strLDescriptions = new List<string>(0);
                // i counts the Save As dialog's filters from 1, in the order the Filters
                // collection returns them, and is checked against the 1-based positions in
                // m_lNotSupportedSaveFormatIndex2013. The kept entries form the list whose index
                // the code later uses to look up POWERPOINT_SAVE_FORMATS2013.
                int i = 1;
                foreach (Microsoft.Office.Core.FileDialogFilter stFilter in m_application.get_FileDialog(Microsoft.Office.Core.MsoFileDialogType.msoFileDialogSaveAs).Filters)
                {
                    if (m_lNotSupportedSaveFormatIndex2013.Contains(i)) //filter out 'not supported save formats'
                    {
                        i++;
                        continue;
                    }

                    string extension = stFilter.Extensions;
                    // Only the first pattern of a multi-pattern filter is kept. For example
                    // "*.pptx,*.pptm" becomes "*.pptx": the extension list gets ".pptx" and the
                    // description ends in "(*.pptx)", since the asterisk is removed only from the
                    // stored extension. A comma at position 0, or none at all, leaves the string
                    // whole.
                    int index = extension.IndexOf(',');
                    if (0 < index)
                        extension = extension.Substring(0, index);

                    strLExtensions.Add(extension.Replace("*", ""));
                    strLDescriptions.Add(stFilter.Description + " (" + extension + ")");

                    i++;
                }

                //prepare strings
                string[] strExtensions = strLExtensions.ToArray();
                string[] strDescriptions = strLDescriptions.ToArray();

                //get default save format hint
                uint nFormatIndex = FindCurrentSaveFormatIdx(strDocumentPath, presentation.Name, strExtensions);

                // The dialog is shown again for as long as the chosen path is too long;
                // bExecInRightContext is true on entry because only the in-context path reaches
                // this point.
                do
                {
                    //call DLL save dialog
                    bool bCancelled = cancelDefault;
                    var ex = ExceptionsHandler.RunInTryCatch(() =>
                    {
                        m_integrator.SaveDocumentAsDlg2(presentation.Name, ref nFormatIndex, ref strExtensions, ref strDescriptions, ref strDocumentPath, out bCancelled);
                    });

                    // If the dialog call fails, an error box is shown and the handler returns with
                    // cancelDefault unchanged.
                    if (ex != null)
                    {
                        MessageBox.Show(ParentWindow, res.LocalizedStrings.Could_not_save_messagebox_text, res.LocalizedStrings.PW_MessageBox_Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    // The dialog's flag becomes cancelDefault, so true suppresses PowerPoint's
                    // native save.
                    cancelDefault = bCancelled;

                    // A null or empty path ends the loop with the native save cancelled; the null
                    // checks below then decide what happens next.
                    if (string.IsNullOrEmpty(strDocumentPath))
                    {
                        cancelDefault = true;
                        break;
                    }

                    //check for MAX_PATH limitation
                    if (EventsProcessor.MAX_FILE_PATH < strDocumentPath.Length)
                    {
                        MessageBox.Show(ParentWindow, res.LocalizedStrings.Save_filepath_too_long, res.LocalizedStrings.PW_MessageBox_Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        ExceptionsHandler.RunInTryCatch(() => { m_integrator.DeleteDocument(strDocumentPath); });
                    }
                    else
                    {
                        // A path of acceptable length clears the loop flag, so the dialog is not
                        // shown again.
                        bExecInRightContext = false;
                    }

                } while (bExecInRightContext); //in case if user entered filename that is too long (path + filename > 256 chars)

                // When the save began in a close or on a new or read-only document, a dialog
                // closed without a path gives the save back to PowerPoint by clearing
                // cancelDefault.
                if (strDocumentPath == null && localDialogOnCancel && cancelDefault) cancelDefault = false;
                    //now DMS dialog was closed by save button clicked, but cancel was clicked in dms save dialog

                if (strDocumentPath == null)
                {
                    // With the native save still cancelled, nothing is queued and the presentation
                    // stays as it was.
                    if (cancelDefault) return;

                    //item was not move to DMS because cancel was pressed in dialog
                    m_documentsToReportClosed.Add(presentation.FullName);
                    m_documentsToReportSavedToFS.Add(presentation.FullName);
                    m_timer.Start();
                    // A read-only active presentation cannot be saved in place, so PowerPoint's
                    // own save is cancelled and its Save As command is run instead.
                    if (Office.MsoTriState.msoTrue == m_application.ActivePresentation.ReadOnly)
                    {
                        cancelDefault = true; //that document being closed on save. do not close it here
                        m_oLocalSaveAs.Execute();
                    }
                    return;
                }

                //work around for powerpoint bug with saving to an nonempty directory
                if (File.Exists(strDocumentPath))
                    File.Delete(strDocumentPath);

                //start "Save As" process.
                //unfortunately, command cannot be executed after 'BeforeSave' event handler.    So I use thread here
                //because of PWWEXM-5026
                string originalFileName = ("" != presentation.Path) ? presentation.FullName : null;
                // A Final presentation with no path gets its Final mark back after the thread's
                // SaveAs. While this flag is set, the early return above skips further handling of
                // managed documents.
                m_SaveAsProcessor.m_RestorFinalState = "" == presentation.Path && presentation.Final;
                PpSaveAsFileType newFormat = PpSaveAsFileType.ppSaveAsDefault;
                // nFormatIndex is used as a position in POWERPOINT_SAVE_FORMATS2013; for example
                // 0, the default, selects ppSaveAsOpenXMLPresentation.
                newFormat = (PpSaveAsFileType)POWERPOINT_SAVE_FORMATS2013[(int)nFormatIndex];

                // Recording the name lets the check above leave m_saveAsUI alone for a save of
                // this same presentation.
                m_savingDocumentFullName = presentation.FullName;
                // The processor's fields must be set before the thread starts, because
                // SaveAsThread reads them without taking a lock.
                m_SaveAsProcessor.InitSaveAs(presentation, strDocumentPath, newFormat, originalFileName);
                // On save-before-close, the worker thread closes the presentation once the SaveAs
                // to this path has finished, so the close is scheduled before the thread starts.
                if (bIsSaveCmd)
                {
                    // SaveAsThread compares this path, ignoring case, with the file it saved and
                    // closes the presentation only when they match.
                    m_documentPathToCloseAfterSave = strDocumentPath;
                    ScopesLogger.WriteTrace("Schedule close for " + m_documentPathToCloseAfterSave);
                }
                // The thread is started and not waited on, so this handler returns with
                // cancelDefault already decided while the SaveAs runs.
                ThreadStart starter = new ThreadStart(m_SaveAsProcessor.SaveAsThread);
                Thread newThread = new Thread(starter);
                newThread.Start();
            }
        }

        /// <summary>
        /// Queues the close report and prepares the state that the save PowerPoint may raise before
        /// closing depends on: LocalDialogOnCancel, command handling (on only while PowerPoint is
        /// visible), whether the dialog is needed, and which presentation is being closed. Embedded
        /// presentations are ignored.
        /// </summary>
        public void OnPresentationClose(Presentation presentation)
        {
            using (var l = new ScopesLogger())
            {
                // Embedded presentations are recognized by their name prefix and get no MRU entry
                // or close report.
                if (IsPresentationEmbeded(presentation))
                    return;

                l.ContextInfo("Document closing: " + presentation.FullName);

                AddDocumentToPWMRU(presentation.FullName, presentation.Name, presentation.ReadOnly == Office.MsoTriState.msoTrue);

                //event should be fire from SaveAs too
                m_documentsToReportClosed.Add(presentation.FullName);
                m_timer.Start();

                // Lets a later dialog closed without a path hand the save back to PowerPoint in
                // OnPresentationBeforeSave.
                LocalDialogOnCancel = true;
                CommandHandling_Enabled = (Office.MsoTriState.msoTrue == m_application.Visible);
                // A read-only or never-saved presentation needs the integrated dialog if
                // PowerPoint asks to save it during the close.
                m_saveAsUI = Office.MsoTriState.msoTrue == presentation.ReadOnly || "" == presentation.Path;

                // Only the first pending close is recorded. The double negation reduces to "no
                // path or read-only": a saved, writable deck is not marked, while an untitled one
                // or a read-only one is.
                if(m_presentationToBeClosed == null)
                    m_presentationToBeClosed = !(!string.IsNullOrEmpty(presentation.Path) && presentation.ReadOnly != Office.MsoTriState.msoTrue) ? presentation : null;

                if (m_presentationToBeClosed != null) ScopesLogger.WriteTrace("Document to be closed on save");
            }
        }

        /// <summary>
        /// Each window switch refreshes the ribbon controls, whose state depends on the active
        /// presentation.
        /// </summary>
        public void OnWindowActivate(Presentation presentation, DocumentWindow window)
        {
            using (new ScopesLogger())
            {
                UpdateRibbonCtls();
            }
        }

        /// <summary>
        /// Every save of a presentation refreshes its place in the MRU list, read-only state
        /// included.
        /// </summary>
        public void OnPresentationSave(Presentation presentation)
        {
            using (new ScopesLogger())
            {
                AddDocumentToPWMRU(presentation.FullName, presentation.Name, presentation.ReadOnly == Office.MsoTriState.msoTrue);
            }
        }

        /// <summary>
        /// Called from TimerCallback once PowerPoint shows the document as saved. If the integrator
        /// call fails, the ribbon refresh and the log line are skipped.
        /// </summary>
        private void OnDocumentSaved(string documentPath)
        {
            using (var l = new ScopesLogger().ParamTrace("documentPath", documentPath))
            {
                var ex = ExceptionsHandler.RunInTryCatch(() =>
                {
                    m_integrator.SaveDocument(documentPath);
                });

                if (ex != null)
                {
                    return;
                }
                UpdateRibbonCtls();

                l.ContextInfo("Document saved: " + documentPath);
            }
        }

        /// <summary>
        /// Reports the new path to the integrator and, when the old path belonged to a managed
        /// document, closes the old one with mode 1. Any failure stops the sequence before the
        /// ribbon refresh.
        /// </summary>
        private void OnDocumentSavedAs(string documentPath, string origDocumentPath)
        {
            using (var l = new ScopesLogger().ParamTrace("documentPath", documentPath))
            {
                var ex = ExceptionsHandler.RunInTryCatch(() =>
                {
                    m_integrator.DocumentSavedAs(documentPath);
                });

                if (ex != null)
                {
                    return;
                }

                if (!string.IsNullOrEmpty(origDocumentPath) && m_integrator.IsProjectWiseDocument(origDocumentPath))
                {
                    ex = ExceptionsHandler.RunInTryCatch(() =>
                    {
                        m_integrator.CloseDocument(origDocumentPath, 1); // PWMsDocumentCloseUseDMSUnchanged
                    });

                    if (ex != null)
                    {
                        return;
                    }
                }

                UpdateRibbonCtls();

                l.ContextInfo("Document saved as: " + documentPath);
            }
        }

        /// <summary>
        /// After the integrator records the close, command handling and the dialog flag are reset
        /// so the next save starts from default state. A non-empty path also drops any pending
        /// close marker.
        /// </summary>
        private void OnDocumentClosed(string documentPath)
        {
            using (var l = new ScopesLogger().ParamTrace("documentPath", documentPath))
            {
                var ex = ExceptionsHandler.RunInTryCatch(() =>
                {
                    m_integrator.CloseDocument(documentPath, 1); // PWMsDocumentCloseUseDMSUnchanged);
                });

                if( ex != null)
                {
                    return;
                }
                UpdateRibbonCtls();
                CommandHandling_SetDefault();
                m_saveAsUI = false;

                if(!string.IsNullOrEmpty(documentPath))
                    m_presentationToBeClosed = null;

                l.ContextInfo("Document closed: " + documentPath);
            }
        }

        #endregion

		#region VSTO invoked handlers

	    /// <summary>
	    /// Lets PowerPoint run its Save As (cancelDefault false) and arms the flags so the
	    /// BeforeSave it raises takes the integrated dialog path: m_saveAsUI forces the dialog, and
	    /// m_saveCmdFromRibbon keeps the handler from reconsidering that choice.
	    /// </summary>
	    public override void OnDocumentSaveAs(Office.IRibbonControl control, ref bool cancelDefault)
        {
            using(new ScopesLogger())
            {
                cancelDefault = false;

                m_saveCmdFromRibbon = true;
                m_saveAsUI = true;
                m_bReenter = false;
                m_presentationToBeClosed = null; // saveas from dms context should cancel closing
            }
        }

        /// <summary>
        /// A ribbon Save is turned into a Save As through PowerPoint's menu command. Clearing
        /// m_bSaveAsCmd and m_bReenter lets the read-only prompt in OnPresentationBeforeSave run
        /// again for it. cancelDefault is left unchanged.
        /// </summary>
        public override void OnDocumentSave(Office.IRibbonControl control, ref bool cancelDefault)
        {
            using (new ScopesLogger())
            {
                m_saveCmdFromRibbon = true;

                m_bSaveAsCmd = false;
                m_bReenter = false;
                m_saveAsUI = true;
                m_presentationToBeClosed = null; // save from dms context should cancel closing
                //just do 'SaveAs'. work around for issue PWWEXM-4138
                ExecuteSaveAs();
            }
        }

        /// <summary>
        /// Shows the integrator's open dialog and goes on only when its out flag comes back true
        /// with a non-empty file name. It then optionally sends Esc, refuses to reopen for edit a
        /// file already open read-only, and opens the presentation directly rather than through the
        /// timer queue.
        /// </summary>
        public override void OnDocumentOpen(Office.IRibbonControl control, ref bool cancelDefault)
        {
            using (var l = new ScopesLogger())
            {
                string fileName = "";
                bool bReadOnly = false;
                bool cancelled = cancelDefault;
                var ex = ExceptionsHandler.RunInTryCatch(() =>
                {
                    m_integrator.OpenDocumentDlgEx(out fileName, ref bReadOnly, out cancelled, null, POWERPOINT_OPEN_FILTER);
                });

                if (ex != null)
                {
                    // A failed dialog call shows an error box without an owner window and opens
                    // nothing.
                    MessageBox.Show(res.LocalizedStrings.Could_not_open_messagebox_text, res.LocalizedStrings.PW_MessageBox_Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                cancelDefault = cancelled;

                if (!cancelDefault || fileName == null || "" == fileName) return;

                //close dms screen
                if (m_doSendEsc)
                {
                    // Esc is sent to the foreground window, and DoEvents lets it be processed
                    // before the file opens.
                    System.Windows.Forms.SendKeys.Send("{ESC}");                    
                    System.Windows.Forms.Application.DoEvents();
                }
                
                if (false == bReadOnly)
                {
                    //if this document opened as 'Read-only' then it cannot be opened for edit
                    if (AlreadyOpenAsReadOnly(fileName))
                    {
                        // The open is refused and the integrator is asked to close and free the
                        // file it just handed out.
                        ExceptionsHandler.RunInTryCatch(() => { m_integrator.CloseDocumentAndFree(fileName); });
                        return;
                    }
                }

                l.ContextInfo("Document opening: " + fileName);

                OpenPowerPointPresentation(fileName, bReadOnly);
            }
        }

        /// <summary>
        /// Shows the integrator's properties dialog for the active presentation. The dialog's flag
        /// becomes cancelDefault; if the call fails, the captured copy keeps its starting value, so
        /// cancelDefault is unchanged.
        /// </summary>
        protected override void OnDocumentProperties(Office.IRibbonControl control, ref bool cancelDefault)
        {
            using(new ScopesLogger())
            {
                string strPath = m_application.ActivePresentation.FullName;

                var cancel = cancelDefault;
                ExceptionsHandler.RunInTryCatch(() =>
                {
                    m_integrator.PropertiesDlg(strPath, out cancel);
                });
                
                cancelDefault = cancel;
            }
        }

        #endregion 

        #region document management routines

	    /// <summary>
	    /// Resolves a document name to a local path through the integrator and queues that path for
	    /// TimerCallback to open, instead of opening it here. An empty path, a failed call, or a
	    /// conflict with a read-only copy means nothing is queued.
	    /// </summary>
	    public override void Open(string documentName, bool readOnly, bool byDDE = false)
        {
            using(var l = new ScopesLogger().ParamTrace("documentName", documentName))
            {
                string strPath = "";

                var ex = ExceptionsHandler.RunInTryCatch(() =>
                {
                    m_integrator.OpenDocument(documentName, out strPath, ref readOnly);
                });

                if (ex != null)
                {
                    return;
                }

                if (strPath != null && strPath.Length != 0)
                {
                    if (false == readOnly)
                    {
                        //if this document opened as 'Read-only' then it cannot be opened for edit
                        if (AlreadyOpenAsReadOnly(strPath))
                        {
                            ExceptionsHandler.RunInTryCatch(() => { m_integrator.CloseDocumentAndFree(strPath); });
                            return;
                        }
                    }

                    l.ContextInfo("Document opening: " + strPath);

                    // The check ignores case, so "C:\A.pptx" and "c:\a.PPTX" count as one pending
                    // open even though the dictionary's own keys are case-sensitive; it also keeps
                    // Add from throwing on an exact duplicate key.
                    if (null == m_documentsToOpen.Keys.FirstOrDefault(e => string.Equals(e.ToLower(), strPath.ToLower())))
                    {
                        m_documentsToOpen.Add(strPath, readOnly);

                        m_timer.Start();
                    }
                }
            }
        }

        /// <summary>
        /// If a presentation with the same full path, ignoring case, is already open, its first
        /// window is activated and its MRU entry refreshed. Otherwise the item is opened through
        /// Open using its odmaId.
        /// </summary>
        protected override void OpenMRUItem(string odmaId, string filePath, bool readOnly)
        {
            using (new ScopesLogger().ParamTrace("odmaId", odmaId).ParamTrace("filePath", filePath))
            {
            if (filePath != null && filePath.Length != 0 )
            {
                // PowerPoint collections are indexed from 1, so the loop runs from 1 to Count
                // inclusive.
                for (int i = 1; i <= m_application.Presentations.Count; i++)
                {
                    Presentation doc = m_application.Presentations[i];

                    if (doc.FullName.ToLower() == filePath.ToLower())
                    {
                        doc.Windows[1].Activate();
                        AddDocumentToPWMRU(doc.FullName, doc.Name, doc.ReadOnly == Office.MsoTriState.msoTrue);
                        return;
                    }
                }
            }
            Open(odmaId, readOnly);
            }
        }

        /// <summary>
        /// The same ribbon markup is returned whatever ribbonID is requested.
        /// </summary>
        public override string CustomRibbonUI(string ribbonID)
        {
            using (new ScopesLogger())
            {
                return m_resManager.GetParsedString("Microsoft_PowerPoint_Presentation_16");
            }
        }

        /// <summary>
        /// Inserts a file chosen in the integrator's dialog onto the current slide, as a picture
        /// for the InsertPictureFromPW control or as an embedded OLE object for any other control,
        /// and then centers it on the slide.
        /// </summary>
        protected override void OnPWInsertDocument(Office.IRibbonControl control, ref bool cancelDefault)
        {
            using (var l = new ScopesLogger())
            {
                // This cast assumes the active view shows a slide.
                var currentSlide = (Slide)m_application.ActiveWindow.View.Slide;

                string path = "";
                bool dlgCancelDefault = false;
                Shape shape = null;
                var dialogTitle = control.Id == "InsertPictureFromPW" ? res.LocalizedStrings.Insert_Picture_dialog_title :
                                    res.LocalizedStrings.Insert_Object_dialog_title;
                var ex = ExceptionsHandler.RunInTryCatch(() =>
                {
                    m_integrator.InsertFileDlgEx(ref path, ref dlgCancelDefault, dialogTitle, ODMA_OPENDLG_NOOPENFROMDISK);
                });

                if (ex != null)
                {
                    MessageBox.Show(ParentWindow, res.LocalizedStrings.Insert_operation_failed, res.LocalizedStrings.PW_MessageBox_Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Insertion happens only when a path came back and the dialog's flag is true.
                if (!string.IsNullOrEmpty(path) && dlgCancelDefault)
                {
                    l.ContextInfo("Document inserting: " + path);

                    RecordFeature("insert", path);

                    switch (control.Id)
                    {
                        case "InsertPictureFromPW":
                            // The picture is embedded, not linked, with a position and size of 0;
                            // the two scale calls with factor 1 relative to the original size then
                            // give it its native dimensions.
                            shape = currentSlide.Shapes.AddPicture(path, Office.MsoTriState.msoFalse, Office.MsoTriState.msoTrue, 0, 0, 0, 0);

                            shape.ScaleHeight(1, Office.MsoTriState.msoTrue, 
                                Office.MsoScaleFrom.msoScaleFromMiddle);
                            shape.ScaleWidth(1, Office.MsoTriState.msoTrue, 
                                Office.MsoScaleFrom.msoScaleFromMiddle);

                            break;
                        default:
                            // The file is embedded (Link false) and shown as content, not an icon;
                            // its position and size are fixed by the centering below.
                            shape = currentSlide.Shapes.AddOLEObject(0, 0, 0, 0, null, path, Office.MsoTriState.msoFalse, null, 0, null, Office.MsoTriState.msoFalse);

                            break;
                    }

                    l.ContextInfo("Document inserted: " + path);

                    PageSetup pageSetup = m_application.ActivePresentation.PageSetup;
                    // Worked numbers: a 540-point-high slide and a 100-point-high shape give Top =
                    // 270 - 50 = 220; Left is derived from the widths in the same way.
                    shape.Top = (pageSetup.SlideHeight / 2) - (shape.Height / 2);
                    shape.Left = (pageSetup.SlideWidth / 2) - (shape.Width / 2);

                    if (shape != null)
                        Marshal.ReleaseComObject(shape);

                    if (pageSetup != null)
                        Marshal.ReleaseComObject(pageSetup);
                }

                if (currentSlide != null)
                    Marshal.ReleaseComObject(currentSlide);
            }
        }

        /// <summary>
        /// Opens a file in PowerPoint with all alerts shown, restoring the previous alert level
        /// afterwards, and reports the open to the integrator. Wrong-password and unspecified COM
        /// errors are shown to the user and the file is handed back to the integrator; any other
        /// COM error is rethrown.
        /// </summary>
        public void OpenPowerPointPresentation(string filePath, bool readOnly)
        {
            using (var l = new ScopesLogger().ParamTrace("filePath", filePath))
            {
            Presentation newDoc = null;
            // PowerPoint is made visible first so the opened window and any alerts can appear.
            m_application.Visible = Office.MsoTriState.msoTrue;
            PpAlertLevel oldValue = PpAlertLevel.ppAlertsAll;
            oldValue = m_application.DisplayAlerts;

            try
            {
                m_application.DisplayAlerts = PpAlertLevel.ppAlertsAll;
                // Arguments: read-only as requested, not Untitled, and opened with a window.
                newDoc = m_application.Presentations.Open(filePath, readOnly? Office.MsoTriState.msoTrue : Office.MsoTriState.msoFalse, Office.MsoTriState.msoFalse,
                                                                    Office.MsoTriState.msoTrue ); 
                m_application.DisplayAlerts = oldValue;

                //if read-only presentation marked as Final then it is not possible to hide Ribbon in 2007.
                //this code updated Ribbon visibility state.
                if (m_application.Version.StartsWith("12.0"))
                    if (newDoc.Final)
                    {
                        newDoc.Final = false;
                        newDoc.Final = true;
                    }

                // A presentation that opened without a folder path is handed back to the
                // integrator with mode 1 and is not reported as opened.
                if (string.IsNullOrEmpty(newDoc.Path))
                {
                    m_integrator.CloseDocument(filePath, 1); // PWMsDocumentCloseUseDMSUnchanged);
                    return;
                }
            }
            catch (COMException e)
            {
                // The alert level is restored before any message box or rethrow, because the Open
                // call may have failed before the normal restore ran.
                m_application.DisplayAlerts = oldValue;
                if (WRONG_PASSW_ERROR_PRESENTATION == e.ErrorCode)
                {
                    MessageBox.Show(res.LocalizedStrings.Wrong_Password_Message, res.LocalizedStrings.PW_MessageBox_Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else if (UNSPECIFIED_ERROR == e.ErrorCode)
                {
                    if (e.Message.Contains(StringErrorTemplateHR))
                        MessageBox.Show(res.LocalizedStrings.Could_not_open_messagebox_text, res.LocalizedStrings.PW_MessageBox_Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    else
                        MessageBox.Show(e.Message, e.Source, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    ScopesLogger.WriteWarnException(e, "Rethrown ComException (" + e.ErrorCode + ")");
                    // When reached from TimerCallback, the rethrown exception is swallowed there
                    // and the timer restarts.
                    throw;
                }

                //It doesn't make sense to notify server that settings changed here because integration
                //doesn't add anything to dictionary if it can't find the file.
                ScopesLogger.WriteErrorException(e, "ComException (" + e.ErrorCode + ")");

                if (m_integrator != null)
                {
                    ExceptionsHandler.RunInTryCatch(() => { m_integrator.CloseDocument(filePath, 1); }); // PWMsDocumentCloseUseDMSUnchanged
                }

                return;
            }

            // The integrator is told about the open only after PowerPoint succeeded. If that call
            // fails, the MRU and the ribbon are not updated.
            string strTitle = "";
            var exception = ExceptionsHandler.RunInTryCatch(() =>
            {
                m_integrator.DocumentOpened(filePath, readOnly, out strTitle);
            });

            if (exception != null)
            {
                return;
            }
            RecordFeature("open", filePath);

            l.ContextInfo("Document opened: " + filePath);

            AddDocumentToPWMRU(filePath, newDoc.Name, newDoc.ReadOnly == Office.MsoTriState.msoTrue);
            UpdateRibbonCtls();
            }
        }

        /// <summary>
        /// The Count test comes first and short-circuits, so ActivePresentation is not read when no
        /// presentations are open.
        /// </summary>
        public override bool IsProjectWiseDocument()
        {
            using (new ScopesLogger())
            {
                if (m_application.Presentations.Count == 0 || m_application.ActivePresentation == null) return false;
                return m_integrator.IsProjectWiseDocument(m_application.ActivePresentation.FullName);
            }
        }

        /// <summary>
        /// True whenever at least one presentation is open and one is active.
        /// </summary>
        protected override bool IsPossibleToInsertObject()
        {
            using (new ScopesLogger())
            {
                if (m_application.Presentations.Count == 0 || m_application.ActivePresentation == null) return false;
                return true;
            }
        }

        /// <summary>
        /// Reports the active presentation's Final mark, or false when none is open.
        /// </summary>
        protected override bool IsDocumentMarkedFinal()
        {
            using (new ScopesLogger())
            {
                if (m_application.Presentations.Count == 0 || m_application.ActivePresentation == null) return false;
                return m_application.ActivePresentation.Final;
            }
        }

        /// <summary>
        /// Invalidating the controls makes the ribbon query their callbacks again; nothing happens
        /// before the ribbon has been loaded.
        /// </summary>
        protected override void UpdateRibbonCtls()
        {
            using (new ScopesLogger())
            {
                Office.IRibbonUI ribbonUI = m_parent.GetRibbonUI();
                if (ribbonUI == null) return;

                ribbonUI.InvalidateControl("PWIntegrationSwitch");
                ribbonUI.InvalidateControl("PWDocumentProperties");
                ribbonUI.InvalidateControl("InsertPictureFromPW");
                ribbonUI.InvalidateControl("InsertObjectFromPW");
            }
        }

        #endregion

        #region Timer callback

        /// <summary>
        /// Drains the queues in a fixed order: per open presentation it reports finished saves and
        /// renamed saves, then it resolves pending closes, reports the first copy that can be
        /// opened, and opens queued files. The timer is stopped while this runs and restarted
        /// afterwards unless shutdown began or every queue is empty. Any exception ends the pass
        /// and the timer restarts, so unfinished entries are retried.
        /// </summary>
        public override void TimerCallback(Object source, EventArgs e)
	    {
            using (new ScopesLogger())
            {
                // OnBeginShutdown polls this flag to wait for a pass to finish.
                m_bInTimerCallback = true;
                bool restartTimer = true;
                try
                {
                    // Stopped so no second pass starts while this one runs; the finally block
                    // decides whether to start it again.
                    m_timer.Stop();

                    //processing files for closing for some 'save' processes
                    foreach (Presentation item in m_application.Presentations)
                    {
                        bool bItemReadable = true;
                        try
                        {
                            // Reading FullName only tests whether the presentation can be
                            // accessed; one that throws a COMException is skipped on this pass.
                            string f = item.FullName;
                        }
                        catch (COMException)
                        {
                            bItemReadable = false;
                        }
                            
                        if(false == bItemReadable)
                        {
                            continue;
                        }

                        // The comparison is exact and case-sensitive. An entry is reported only
                        // once PowerPoint shows the presentation as saved; otherwise it waits for
                        // a later pass. The break after RemoveAt avoids reading the shifted list.
                        for(int i = 0; i < m_documentsToReportSaved.Count; i++)
                        {
                            string strDocPath = m_documentsToReportSaved[i];
                            if (strDocPath == item.FullName)
                            {
                                if (item.Saved == Office.MsoTriState.msoTrue)
                                {
                                    m_documentsToReportSaved.RemoveAt(i);
                                    OnDocumentSaved(strDocPath);
                                    break;
                                }
                            }
                        }
                        for (int i = 0; i < m_documentsToReportSavedAs.Count; i++)
                        {
                            string strNewDocFileName = m_documentsToReportSavedAs[i].fileName;
                            string strOldDocFileName = m_documentsToReportSavedAs[i].origFileName;
                            // A renamed save is reported only when the presentation is saved,
                            // active, and the window two parents above its document window is
                            // enabled.
                            if (strNewDocFileName == item.FullName)
                            {
                                //auto-save sometime assign new name to document. work around for this case.
                                if (item.Saved == Office.MsoTriState.msoTrue &&
                                    m_application.ActivePresentation.FullName == item.FullName && NativeMethods.IsWindowEnabled(NativeMethods.GetParent(NativeMethods.GetParent((IntPtr)item.Windows[1].HWND))))
                                {
                                    // Opening the old file for read-write succeeds only when
                                    // nothing holds it in a conflicting way. If the file is still
                                    // locked, File.Open throws, the outer catch ends the pass, and
                                    // the timer retries the entry later.
                                    FileStream fileStream = File.Open(strOldDocFileName, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
                                    if (fileStream != null)
                                    {
                                        fileStream.Close();
                                        m_documentsToReportSavedAs.RemoveAt(i);
                                        OnDocumentSavedAs(strNewDocFileName, strOldDocFileName);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    // Each pending close is matched against the open presentations by exact full
                    // path; entries left unresolved stay for a later pass.
                    for (int i = 0; i < m_documentsToReportClosed.Count; i++)
                    {
                        string strDocPath = m_documentsToReportClosed[i];
                        
                        //find file
                        bool bFound = false;
                        foreach (Presentation item in m_application.Presentations)
                        {
                            bool bItemReadable = true;
                            bool bWindowEnabled = false;
                            bool bFinal = true;
                            string sCurDoc = "";
                            string sItemFN = "";

                            // Any failure reading the presentation, its first window or the active
                            // presentation sends control to the catch block below.
                            try
                            {
                                sItemFN = item.FullName;
                                bWindowEnabled = NativeMethods.IsWindowEnabled(NativeMethods.GetParent(
                                                            NativeMethods.GetParent((IntPtr)item.Windows[1].HWND)));
                                sCurDoc = m_application.ActivePresentation.FullName;
                                bFinal = m_application.ActivePresentation.Final;
                            }
                            catch (Exception)
                            {
                                bItemReadable = false;
                                // A failure on another presentation is not this document's close.
                                if (sItemFN != "" && sItemFN != strDocPath)
                                    continue;
                                // A SavedToFS marker is consumed without a close report, and the
                                // close entry stays for a later pass.
                                if (m_documentsToReportSavedToFS.Remove(m_documentsToReportClosed[i])) //issue found only for previous SaveAs
                                {
                                    bFound = true;
                                    break;
                                }

                                
                                // Without the SavedToFS marker, an unreadable presentation is
                                // treated as closed and reported right away, once. The next entry
                                // now sits at index i.
                                m_documentsToReportClosed.RemoveAt(i--); //postpone exception
                                OnDocumentClosed(strDocPath);
                                bFound = true;
                                break;
                            }

                            if(!bItemReadable)
                            {
                                continue;
                            }

                            // The document is still open. If it is active and its window is
                            // enabled, a SavedToFS marker is consumed first. Otherwise a Final
                            // presentation is reported closed once its file can be opened, and a
                            // non-Final one is dropped without a report because it stays open. If
                            // it is inactive or its window is disabled, the entry waits.
                            if (strDocPath == sItemFN)
                            {
                                bFound = true;

                                // The non-short-circuit & evaluates both values, which have
                                // already been read into locals.
                                if (sCurDoc == strDocPath & bWindowEnabled)
                                {
                                    if (m_documentsToReportSavedToFS.Remove(m_documentsToReportClosed[i])) //issue found only for previous SaveAs
                                        break;

                                    if (bFinal)
                                    {
                                        //auto-save sometime assign new name to document. work around for this case
                                        FileStream fileStream = File.Open(strDocPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
                                        if (fileStream != null)
                                        {
                                            fileStream.Close();
                                            m_documentsToReportClosed.RemoveAt(i--);
                                            OnDocumentClosed(strDocPath);
                                        }
                                    }
                                    else
                                        m_documentsToReportClosed.RemoveAt(i--);
                                }

                                // The document is found, so no later presentation's read failure is
                                // taken for its close. A removed entry's place goes to the next one.
                                break;
                            }
                        }
                        // No open presentation has this path, so the close really happened: the
                        // marker is dropped, the entry removed and the close reported.
                        if (!bFound)
                        {
                            m_documentsToReportSavedToFS.Remove(m_documentsToReportClosed[i]); //issue found only for previous SaveAs
                            m_documentsToReportClosed.RemoveAt(i);
                            OnDocumentClosed(strDocPath);
                        }
                    }

                    // Only the first copied file that can be opened is reported per pass. A file
                    // still locked makes File.Open throw, which ends the pass and retries it on
                    // the next tick.
                    for (int i = 0; i < m_documentsToReportExported.Count; i++)
                    {
                        string strDocPath = m_documentsToReportExported[i];
                        FileStream fileStream = File.Open(strDocPath, FileMode.Open, FileAccess.ReadWrite,
                                                          FileShare.Read);
                        if (fileStream != null)
                        {
                            fileStream.Close();
                            m_documentsToReportExported.RemoveAt(i);
                            OnDocumentClosed(strDocPath);
                            break;
                        }
                    }


                    //open synchronized documents. PWWEXM-5975, PWWEXM-5923 fix that leads to opening PPoint with DMS screen opened
                    foreach (string docPath in m_documentsToOpen.Keys.ToList())
                    {
                        // Each entry is removed before the open is attempted, so a failed open is
                        // not retried; iterating over ToList lets the dictionary change inside the
                        // loop.
                        bool readOnly = m_documentsToOpen[docPath];
                        m_documentsToOpen.Remove(docPath);

                        if (m_application.Presentations.Count == 0) m_bInTimerCallback = false; //power point opens file manager window 
                        //that prevents application from being shut down until timer callback returns.
                        //so the fix is to set flag that prevents awaiting timer callback
                        
                        OpenPowerPointPresentation(docPath, readOnly);

                        // Restored after the open so OnBeginShutdown waits again for the rest of
                        // this pass.
                        m_bInTimerCallback = true;
                    }
      
                    // && binds tighter than ||, so the timer stays stopped when shutdown has
                    // begun, or when all five queues are empty. For example, one pending save
                    // keeps it running for another pass.
                    if (m_isAppShuttingDown || m_documentsToReportClosed.Count == 0 && m_documentsToReportSaved.Count == 0 && m_documentsToReportSavedAs.Count == 0 && m_documentsToReportExported.Count == 0 && m_documentsToOpen.Count == 0)
                    {
                        restartTimer = false;
                        return;
                    }
                }
                catch (Exception)
                {
                    //do nothing. This method is called asynchronously so we don't want to produce any exception
                }
                finally
                {
                    // restartTimer is still true on the exception path, so a failed pass is
                    // retried.
                    if (restartTimer && m_timer != null) m_timer.Start();
                    m_bInTimerCallback = false;
                }
            }
	    }

        #endregion

        #region Utility methods

        /// <summary>
        /// Picks the dialog's starting format position. A presentation whose FullName equals its
        /// Name has no folder yet, so PowerPoint's DefaultFormat registry value is mapped through
        /// m_DefaultSaveFormatMap. Otherwise the position of the file's extension in arrExtensions
        /// is used. Both fall back to POWERPOINT_DEFAULT_FORMAT.
        /// </summary>
        private uint FindCurrentSaveFormatIdx(string sFilePath, string sDocName, string[] arrExtensions)
        {
            using (new ScopesLogger())
            {
                if (sFilePath == sDocName)
                {
                    string sRegPath = "";
                    string sRegValueName = "DefaultFormat";
                    int nSaveTypeCode = 0;

                    sRegPath = "Software\\Microsoft\\Office\\16.0\\PowerPoint\\Options";
                    if (string.IsNullOrEmpty(sRegPath)) return POWERPOINT_DEFAULT_FORMAT;

                    Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(sRegPath);

                    if (key != null)
                    {
                        try
                        {
                            // A missing value yields -1, which is not in the map and leads to the
                            // default. A value that is not an Int32 throws on the cast; that
                            // exception is logged and the default is used.
                            nSaveTypeCode = (Int32)key.GetValue(sRegValueName, -1);
                            if (m_DefaultSaveFormatMap.ContainsKey(nSaveTypeCode))
                                return m_DefaultSaveFormatMap[nSaveTypeCode];
                        }
                        catch (Exception e)
                        {
                            ScopesLogger.WriteWarnException(e, "Exception on regkey.GetValue");
                        }
                        finally
                        {
                            // The key is closed whether or not the lookup succeeded.
                            key.Close();
                        }
                    }
                }
                else
                {
                    // The match ignores case. For example, "C:\x\deck.PPTM" with the list
                    // [".pptx", ".pptm", ...] returns 1; a file with no extension matches nothing
                    // and gets the default 0.
                    uint nCount = 0;
                    foreach (string sExt in arrExtensions)
                    {
                        if (Path.GetExtension(sFilePath).ToLower() == sExt.ToLower())
                            return nCount;
                        nCount++;
                    }
                }
                return POWERPOINT_DEFAULT_FORMAT;
            }
        }

        /// <summary>
        /// Runs PowerPoint's own Save As menu command after setting the flags that make the
        /// resulting BeforeSave take the integrated dialog: command handling on selects the
        /// in-context branch, and m_saveAsUI forces the dialog.
        /// </summary>
        public override void ExecuteSaveAs()
        {
            using (new ScopesLogger())
            {
                m_saveAsUI = true; // this method is invoked from save commands. Set this flag to neglect useless dlg opening

                CommandHandling_Enabled = true;
                Microsoft.Office.Core.CommandBar menuBar = m_application.CommandBars["Menu Bar"];
                // The search includes sub-controls. The cast assumes the control found is a
                // button.
                Office.CommandBarButton saveAsButton = (Office.CommandBarButton)menuBar.FindControl(Office.MsoControlType.msoControlButton, SAVEAS_ID, System.Type.Missing, System.Type.Missing, true);

                saveAsButton.Execute();
            }
        }

        /// <summary>
        /// True when the active presentation has never been saved or its ReadOnly state is anything
        /// other than msoFalse, for example msoTrue.
        /// </summary>
        public override bool UseIntegratedSaveAsInsteadSave
        {
            get
            {
                if (string.IsNullOrEmpty(m_application.ActivePresentation.Path) || m_application.ActivePresentation.ReadOnly != Office.MsoTriState.msoFalse)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// A read-only active presentation returns false and leaves cancelDefault alone; any other
        /// presentation returns true with cancelDefault cleared, so the Backstage Save As proceeds.
        /// </summary>
        public override bool ShowBackstageSaveAs(ref bool cancelDefault)
        {
            using (new ScopesLogger())
            {
                if (m_application.ActivePresentation.ReadOnly != Office.MsoTriState.msoFalse) return false;

                cancelDefault = false;
                return true;
            }
        }

        /// <summary>
        /// Presentations whose full name begins with "Presentation in" are treated as embedded and
        /// ignored by OnPresentationClose.
        /// </summary>
        private bool IsPresentationEmbeded(Presentation presentation)
        {
            using (new ScopesLogger())
            {
                return presentation.FullName.StartsWith("Presentation in");
            }
        }

        /// <summary>
        /// Returns the "Menu Bar" command bar, or null while the application or its CommandBars
        /// collection is unavailable.
        /// </summary>
        public Office.CommandBar GetAppCommandBar()
        {
            if (m_application != null)
            {
                if (m_application.CommandBars != null)
                    return m_application.CommandBars["Menu Bar"];
            }
            return null;
        }

        /// <summary>
        /// Returns true, after warning the user, when a managed document with the same path,
        /// ignoring case, is already open read-only; the caller then refuses the edit open.
        /// </summary>
        protected override bool AlreadyOpenAsReadOnly(string docPath)
        {
            bool AlreadyOpenedAsReadOnly = false;

            foreach (Presentation item in m_application.Presentations)
            {
                if (m_integrator.IsProjectWiseDocument(item.FullName) && item.ReadOnly == Office.MsoTriState.msoTrue && docPath.ToLower() == item.FullName.ToLower())
                {
                    AlreadyOpenedAsReadOnly = true;
                    break;  
                }
            }
            if(AlreadyOpenedAsReadOnly)
            {
                MessageBox.Show(ParentWindow, res.LocalizedStrings.Open_read_only_doc_for_edit_message, res.LocalizedStrings.PW_MessageBox_Title,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            return AlreadyOpenedAsReadOnly;
        }

        /// <summary>
        /// Wraps the handle of the active presentation's first window as the owner for message
        /// boxes, or handle 0 when no presentation is active.
        /// </summary>
        protected override AppWindow ParentWindow
        {
            get
            {
                if (m_application.ActivePresentation == null) return new AppWindow(0);
                return new AppWindow(m_application.ActivePresentation.Windows[1].HWND);
            }
        }

        /// <summary>
        /// Signatures are checked in array order, and within one signature the 2021 and 2019 tests
        /// come before the generic retail test. For example ["PowerPointRetail"] gives 2016. If
        /// nothing matches, the base class decides.
        /// </summary>
        protected override int GetOfficeVersion(string[] productSignatures)
        {
            foreach (var signature in productSignatures)
            {
                if(signature.Contains("PowerPoint2021Volume") || signature.Contains("PowerPoint2021Retail")) return 2021;
                if(signature.Contains("PowerPoint2019Volume") || signature.Contains("PowerPoint2019Retail"))  return 2019;
                if(signature.Contains("PowerPointRetail")) return 2016;
            }

            return base.GetOfficeVersion(productSignatures);
        }
        
        #endregion

        #region members

        /// <summary>
        /// Set by Initialize and released and nulled by Dispose; the worker thread also reads it
        /// through its parent reference.
        /// </summary>
        private PowerPoint.Application m_application = null;

	    private  PPTSaveAsProcessor m_SaveAsProcessor = null;

	    /// <summary>
	    /// These members supply the numeric format codes that are stored next to PpSaveAsFileType
	    /// values in the format arrays.
	    /// </summary>
	    private enum ExtraSaveFormats {ppODP = 35, ppPicturePresentation = 36, ppWMV = 37, ppSaveAsStrictOpenXMLPresentation = 38}

        private static readonly int[] POWERPOINT_SAVE_FORMATS2007 = new int[] {
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsOpenXMLPresentation),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsOpenXMLPresentationMacroEnabled),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsPresentation),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsPDF),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsXPS),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsOpenXMLTemplate),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsOpenXMLTemplateMacroEnabled),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsTemplate),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsOpenXMLTheme),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsOpenXMLShow),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsOpenXMLShowMacroEnabled),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsShow),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsOpenXMLAddin),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsAddIn),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsXMLPresentation),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsWebArchive),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsRTF),
            Convert.ToInt32(ExtraSaveFormats.ppODP)
        };

        private static readonly List<int> m_lExportFormats2007 =  new List<int>(new[] {
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsPDF),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsXPS),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsOpenXMLTheme),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsOpenXMLAddin),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsAddIn),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsRTF)
        });

        private static readonly int[] POWERPOINT_SAVE_FORMATS2010 = new int[] {
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsOpenXMLPresentation),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsOpenXMLPresentationMacroEnabled),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsPresentation),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsPDF),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsXPS),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsOpenXMLTemplate),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsOpenXMLTemplateMacroEnabled),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsTemplate),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsOpenXMLTheme),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsOpenXMLShow),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsOpenXMLShowMacroEnabled),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsShow),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsOpenXMLAddin),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsAddIn),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsXMLPresentation),
            Convert.ToInt32(ExtraSaveFormats.ppWMV),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsRTF),
            Convert.ToInt32(ExtraSaveFormats.ppPicturePresentation), //pptm doesn't allow choosing pictures
            Convert.ToInt32(ExtraSaveFormats.ppODP)     // broken in 2010 but they allow saving
        };

        /// <summary>
        /// Formats in this list make SaveAsThread report a copy to be closed instead of a renamed
        /// save.
        /// </summary>
        private static readonly List<int> m_lExportFormats2010 = new List<int>(new[] {
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsPDF),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsXPS),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsOpenXMLTheme),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsOpenXMLAddin),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsAddIn),
            Convert.ToInt32(ExtraSaveFormats.ppWMV),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsRTF),
            Convert.ToInt32(ExtraSaveFormats.ppPicturePresentation)
        });

        /// <summary>
        /// The position of each entry is the format index used by OnPresentationBeforeSave and
        /// stored in m_DefaultSaveFormatMap; the array holds 20 entries, so valid indexes are 0 to
        /// 19.
        /// </summary>
        private static readonly int[] POWERPOINT_SAVE_FORMATS2013 = new int[]
        {
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsOpenXMLPresentation),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsOpenXMLPresentationMacroEnabled),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsPresentation),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsPDF),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsXPS),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsOpenXMLTemplate),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsOpenXMLTemplateMacroEnabled),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsTemplate),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsOpenXMLTheme),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsOpenXMLShow),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsOpenXMLShowMacroEnabled),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsShow),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsOpenXMLAddin),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsAddIn),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsXMLPresentation),
            Convert.ToInt32(ExtraSaveFormats.ppWMV),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsRTF),
            Convert.ToInt32(ExtraSaveFormats.ppPicturePresentation), //pptm doesn't allow choosing pictures
            Convert.ToInt32(ExtraSaveFormats.ppSaveAsStrictOpenXMLPresentation),
            Convert.ToInt32(ExtraSaveFormats.ppODP)
        };

        private static readonly List<int> m_lNotSupportedSaveFormatIndex2007 = new List<int>(new[]
                                                                                                 {
                                                                                                     17, 18, 19, 20, 21, 22,23,24
                                                                                                 });

        private static readonly List<int> m_lNotSupportedSaveFormatIndex2010 = new List<int>(new[]
                                                                                                 {
                                                                                                     17, 18, 19, 20, 21, 22, 23
                                                                                                 });

        /// <summary>
        /// 1-based positions in the Save As dialog's filter list that OnPresentationBeforeSave
        /// leaves out of the choices it offers.
        /// </summary>
        private static readonly List<int> m_lNotSupportedSaveFormatIndex2013 = new List<int>(new[]
                                                                                                 {
                                                                                                     17, 18, 19, 20, 21, 22,23, 24
                                                                                                 });

        private static readonly List<int> m_lMultipleFileFormats = new List<int>(new[] {
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsGIF),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsJPG),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsPNG),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsTIF),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsBMP),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsMetaFile),
            Convert.ToInt32(Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsEMF)
        });

        /// <summary>
        /// A static map from format code to position, refilled by every Initialize with the same
        /// values, so it is shared by all instances.
        /// </summary>
        private static Dictionary<int, uint> m_DefaultSaveFormatMap = new Dictionary<int, uint> ();
        /// <summary>
        /// Position 0 is the first entry of POWERPOINT_SAVE_FORMATS2013.
        /// </summary>
        private static readonly uint POWERPOINT_DEFAULT_FORMAT = 0;//presentation [see above]
        /// <summary>
        /// The control Id passed to FindControl to find PowerPoint's Save As command.
        /// </summary>
        private static readonly int SAVEAS_ID = 748;

        /// <summary>
        /// The extension list appears twice, separated by '|', and the string ends with "||".
        /// </summary>
        private static readonly string POWERPOINT_OPEN_FILTER =
            "*.pptx;*.ppt;*.pptm;*.ppsx;*.pps;*.ppsm;*.potx;*.pot;*.potm;*.odp" +
            "|*.pptx;*.ppt;*.pptm;*.ppsx;*.pps;*.ppsm;*.potx;*.pot;*.potm;*.odp" +
            "||";

        #endregion

        #region miscelaneous

        /// <summary>
        /// Set by OnPresentationBeforeSave when a save comes from a close, then consumed and
        /// cleared by SaveAsThread when it closes the presentation.
        /// </summary>
        internal string m_documentPathToCloseAfterSave = null;

        /// <summary>
        /// Paths waiting for PowerPoint to show them as saved before the integrator is notified.
        /// </summary>
        private List<string> m_documentsToReportSaved = new List<string>();
        /// <summary>
        /// New and original paths from SaveAsThread, reported once the old file can be opened.
        /// </summary>
        private List<EventsProcessor.FileInformation> m_documentsToReportSavedAs = new List<EventsProcessor.FileInformation>();
        /// <summary>
        /// Paths whose close must be confirmed or reported by TimerCallback.
        /// </summary>
        private List<string> m_documentsToReportClosed = new List<string>();
        /// <summary>
        /// Markers that make TimerCallback hold back one close report for a path, consumed on first
        /// use.
        /// </summary>
        private List<string> m_documentsToReportSavedToFS = new List<string>();
        /// <summary>
        /// Files written in copy formats; each is reported closed once it can be opened.
        /// </summary>
        private List<string> m_documentsToReportExported = new List<string>();
        /// <summary>
        /// Paths queued by Open, with their read-only flag, for TimerCallback to open.
        /// </summary>
        private Dictionary<string, bool> m_documentsToOpen = new Dictionary<string, bool>(); // key == document path

        /// <summary>
        /// When true, the next OnPresentationBeforeSave shows the integrated dialog instead of
        /// letting PowerPoint save.
        /// </summary>
        private bool m_saveAsUI = false;
        /// <summary>
        /// Marks a save started from the ribbon so OnPresentationBeforeSave leaves m_saveAsUI
        /// alone; cleared after use.
        /// </summary>
        private bool m_saveCmdFromRibbon = false;
        private string m_savingDocumentFullName = "";

        /// <summary>
        /// True means the current save cycle has been handled and the read-only prompt is skipped;
        /// starts true.
        /// </summary>
        private bool m_bSaveAsCmd = true;
        private bool m_bReenter = false; //flag to prevent reentering on first execution

        /// <summary>
        /// Read by OnBeginShutdown; true while TimerCallback runs, except during an open when no
        /// presentations are open.
        /// </summary>
        private bool m_bInTimerCallback = false;

        private Microsoft.Office.Core.CommandBarControl m_oLocalSaveAs = null;

        private OfficeKeyboardHook m_keyboardHook = null;
        /// <summary>
        /// Set by OnPresentationClose, and cleared by OnPresentationBeforeSave, the ribbon Save and
        /// Save As handlers and OnDocumentClosed.
        /// </summary>
        private Presentation m_presentationToBeClosed = null;

        #endregion

        #region handlers

        private EApplication_PresentationBeforeSaveEventHandler m_presentationBeforeSaveEventHandler = null;
        private EApplication_PresentationCloseEventHandler m_presentationCloseEventHandler = null;
        private EApplication_WindowActivateEventHandler m_windowActivateEventHandler = null;
        private EApplication_PresentationSaveEventHandler m_presentationSaveEventHandler = null;
        private OfficeKeyboardHook.OfficeShortcutEventHandler m_openDocumentHandler = null;
        #endregion 

        #region SaveAsProcessor class
	    /// <summary>
	    /// Carries one Save As request from InitSaveAs to SaveAsThread and runs it on a worker
	    /// thread. Results are pushed into the parent's queues, with the timer started, so that
	    /// reporting happens later on the timer.
	    /// </summary>
	    private class PPTSaveAsProcessor
	    {
            
            Microsoft.Office.Interop.PowerPoint.Presentation m_presentation = null;
            string m_fileName = "";
            string m_originalFileName = "";
            Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType m_fileType = Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsPresentation;
            PowerPointEventsProcessor m_parent = null;
            /// <summary>
            /// Public so the parent can set it before the thread starts and read it in
            /// OnPresentationBeforeSave; cleared after the Final mark is restored or when the save
            /// fails.
            /// </summary>
            public bool m_RestorFinalState = false;

            public PPTSaveAsProcessor(PowerPointEventsProcessor parent)
            {
                using (new ScopesLogger())
                {
                    m_parent = parent;
                }
            }

            /// <summary>
            /// Disables the process's main window and the parent's event handlers, saves the
            /// presentation in the chosen format, then queues a copy, renamed-save or close report.
            /// Events and the window are re-enabled in every case, and the original window is
            /// reactivated unless the presentation was closed.
            /// </summary>
            public void SaveAsThread()
            {
                using (new ScopesLogger())
                {
                    // The process's main window is disabled for the duration of the SaveAs and
                    // enabled again in the finally block.
                    IntPtr applicationHandle = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                    PowerPoint.DocumentWindow originalWindow = m_parent.m_application.ActiveWindow;
                    bool restoreOriginalWindow = true;

                    try
                    {
                        NativeMethods.EnableWindow(applicationHandle, false);
                        m_parent.EnableEvents(false); //to prevent reentering. event handlers should be enabled only after save process
                        //Set readonly false and final false in case if movin final document. if final then SaveAs crashes
                        if (m_presentation.Final)
                        {
                            // The Final mark is removed for the SaveAs and put back straight after
                            // it.
                            m_presentation.Final = false;
                            m_presentation.SaveAs(
                                    m_fileName,
                                    m_fileType,
                                    Office.MsoTriState.msoTriStateMixed
                                );
                            m_presentation.Final = true;
                        }
                        else
                            m_presentation.SaveAs(
                                    m_fileName,
                                    m_fileType,
                                    Office.MsoTriState.msoTriStateMixed
                                );
                        
                        // True when the presentation's full name after SaveAs differs, ignoring
                        // case, from the path requested.
                        bool fileMovedToAnotherFolder = m_presentation.FullName.ToLower() != m_fileName.ToLower();

                        if (m_RestorFinalState)
                        {
                            m_presentation.Final = true;
                            m_RestorFinalState = false;
                        }

                        // After saving to a managed path, a non-empty file is pushed to the server
                        // copy; an empty file is not.
                        if (m_parent.m_integrator.IsProjectWiseDocument(m_fileName)) //file was saved to DMS
                        {
                            if (System.IO.File.Exists(m_fileName))
                            {
                                System.IO.FileInfo info = new System.IO.FileInfo(m_fileName);
                                if (0 < info.Length)
                                    m_parent.m_integrator.UpdateServerCopy(m_fileName, false);
                            }
                        }

                        if (m_lExportFormats2010.Contains(System.Convert.ToInt32(m_fileType)))  //not SaveAs. COPY to DMS only
                        {
                            m_parent.m_documentsToReportExported.Add(m_fileName);
                            m_parent.m_timer.Start();
                        }
                        else
                        {
                            // A renamed save is queued only when both paths are known, which
                            // excludes presentations that had never been saved.
                            if (m_fileName != null && m_originalFileName != null)
                            {
                                m_parent.m_documentsToReportSavedAs.Add(new EventsProcessor.FileInformation(m_fileName, m_originalFileName));
                                m_parent.m_timer.Start();
                            }
                            
                            // The scheduled close applies only when its path matches the saved
                            // file, ignoring case, and the presentation now carries that exact
                            // name or was moved to another path.
                            if (m_fileName != null && m_parent.m_documentPathToCloseAfterSave != null && m_parent.m_documentPathToCloseAfterSave.ToLower() == m_fileName.ToLower() && (m_parent.m_documentPathToCloseAfterSave == m_presentation.FullName || fileMovedToAnotherFolder))
                            {
                                ScopesLogger.WriteTrace("Document will be closed " + m_parent.m_documentPathToCloseAfterSave);
                                m_parent.m_documentPathToCloseAfterSave = null;

                                // A presentation PowerPoint still shows as unsaved, and that was
                                // not moved, is left open.
                                if (m_presentation.Saved != Office.MsoTriState.msoFalse || fileMovedToAnotherFolder)
                                {
                                    m_parent.AddDocumentToPWMRU(m_presentation.FullName, m_presentation.Name, m_presentation.ReadOnly == Office.MsoTriState.msoTrue);
                                    m_parent.m_documentsToReportClosed.Add(m_presentation.FullName);
                                    m_parent.m_timer.Start();

                                    // Closing removes the original window, so it must not be
                                    // reactivated in the finally block.
                                    m_presentation.Close();

                                    restoreOriginalWindow = false;
                                }
                                else
                                    ScopesLogger.WriteTrace("Cannot close document because it is not saved");
                            }
                        }

                        m_parent.UpdateRibbonCtls();
                    }
                    catch (COMException e)
                    {
                        ScopesLogger.WriteErrorException(e,"ComException (" + e.ErrorCode + ")");
                        // A failed save does not restore the Final mark; the integrator is then
                        // asked to delete the document it created at the target path.
                        m_RestorFinalState = false;
                        
                        MessageBox.Show(res.LocalizedStrings.Could_not_save_messagebox_text, res.LocalizedStrings.PW_MessageBox_Title, MessageBoxButtons.OK, MessageBoxIcon.Error);

                        //00040221 - "File path is invalid"
                        ExceptionsHandler.RunInTryCatch(() => { m_parent.m_integrator.DeleteDocument(m_fileName); });
                        return;
                    }
                    catch (Exception e)
                    {
                        // Any other error, such as a failed server update, is told here: rethrown on
                        // this thread it would end PowerPoint.
                        ScopesLogger.WriteErrorException(e, "Exception");
                        m_RestorFinalState = false;

                        MessageBox.Show(res.LocalizedStrings.Could_not_save_messagebox_text, res.LocalizedStrings.PW_MessageBox_Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    finally
                    {
                        // Paired with the EnableEvents(false) at the start, so the handlers are
                        // attached once again after every run.
                        m_parent.EnableEvents(true);

                        NativeMethods.EnableWindow(applicationHandle, true);
                       
                        if(restoreOriginalWindow)
                            originalWindow.Activate();
                    }
                }
            }

            /// <summary>
            /// Stores the request for the next SaveAsThread run; it must be called before that
            /// thread starts and overwrites any earlier request.
            /// </summary>
            public void InitSaveAs(Microsoft.Office.Interop.PowerPoint.Presentation presentation, string fileName, Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType fileType, string originalFileName)
            {
                using (new ScopesLogger())
                {
                    m_presentation = presentation;
                    m_fileType = fileType;
                    m_fileName = fileName;
                    m_originalFileName = originalFileName;
                }
            }
        }
        #endregion
    }
}
