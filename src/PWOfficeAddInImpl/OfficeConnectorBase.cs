using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Core;
using System.Runtime.InteropServices;

using Extensibility;
using System.Resources;
using System.Globalization;
using System.Windows.Forms;
using System.Reflection;
using System.Threading;

namespace PWOfficeAddInImpl
{
    /// <summary>
    /// Base class for all ProjectWise Office Add-In connectors.
    /// </summary>
    public abstract class OfficeConnectorBase : IDTExtensibility2, IRibbonExtensibility
    {
        private const String titleBlockProgId = "BSIPWOfficeAttr.AttrConnect.1";
        private object m_applicationObject = null;
        private object m_addInInstance = null;
        private IRibbonUI m_Ribbon = null;
        private EventsProcessor m_eventProcessor = null;
        private bool m_InOnActionAppSaveAsDoc = false;

        /// <summary>
        /// Returns the ProgId of the Add-In.
        /// These ProgIds are used to register the Add-In with the appropriate office
        /// application. Different ProgIds are necessary 
        /// going from Office 2013 to 2016. Therefore we have ProgId function
        /// that will be overridden in the derived classes.
        /// </summary>
        public abstract string GetAddinProgId();

        /// <summary>
        /// Returns true if the ProjectWise Office Add-In can be run above 
        /// specified version of the Office application.
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        public abstract bool IsSupportedOfficeVersion(String version);

        /// <summary>
        /// Returns interface to the Ribbon UI.
        /// </summary>
        /// <returns></returns>
        public IRibbonUI GetRibbonUI()
        {
            return m_Ribbon;
        }

        /// <summary>
        /// Returns true if showing the backstage view when opening/saving a new file 
        /// is enabled in the Office registry. False otherwise.
        /// </summary>
        /// <returns></returns>
        public bool ShowBackstageOnOpenSaveAs
        {
            get
            {
                if (m_eventProcessor != null)
                {
                    // Office writes its version as "16.0" or similar, so for processor version 16
                    // this reads the 16.0 key. A missing value falls back to 0, which counts as
                    // showing the backstage.
                    Object oRegValObj = Microsoft.Win32.Registry.GetValue($@"HKEY_CURRENT_USER\Software\Microsoft\Office\{m_eventProcessor.Version}.0\Common\General", "SkipOpenAndSaveAsPlace", 0);
                    // A value that isn't a DWORD, such as a string, leaves the check false, and
                    // the backstage is treated as skipped.
                    if (oRegValObj is int)
                        return (int)oRegValObj == 0;
                }
                // With no processor there is no version to build the key path from, so the
                // backstage is reported as off.
                return false; 
            }
        }

        /// <summary>
        /// Called when the ribbon extension is loaded.
        /// </summary>
        /// <param name="ribbon"></param>
        public void OnLoad(IRibbonUI ribbon)
        {
            using (new ScopesLogger())
            {
                // The ribbon is only stored here. GetRibbonUI returns null until Office calls this
                // load callback.
                m_Ribbon = ribbon;
            }
        }

        /// <summary>
        /// Called when the user creates a new document.
        /// Default file creates a blank document.
        /// </summary>
        /// <param name="control"></param>
        /// <param name="cancelDefault"></param>
        public void OnAppNewDoc(IRibbonControl control, ref bool cancelDefault)
        {
            using (new ScopesLogger())
            {
                if (m_eventProcessor != null)
                {
                    // When integration is switched off, either by the user or generally, Office's
                    // built-in command always runs unchanged.
                    if (m_eventProcessor.DMSOFF || m_eventProcessor.GeneralDMSOFF)
                    {
                        cancelDefault = false;
                        return;
                    }
                    try
                    {
                        m_eventProcessor.OnNewDocument(control, ref cancelDefault);
                    }
                    catch (Exception e)
                    {
                        // A failure in the processor must not block the user, so the error is
                        // logged and Office's default behaviour is restored.
                        ScopesLogger.WriteErrorException(e, "Exception on eventProcessor.OnNewDocument");
                        cancelDefault = false;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Called before the user opens a document.
        /// Default file lets the user select which file to open. 
        /// </summary>
        /// <param name="control"></param>
        /// <param name="cancelDefault"></param>
        public void OnAppOpenDoc(IRibbonControl control, ref bool cancelDefault)
        {
            using (new ScopesLogger())
            {
                if (m_eventProcessor != null)
                {
                    if (m_eventProcessor.DMSOFF || m_eventProcessor.GeneralDMSOFF)
                    {
                        cancelDefault = false;
                        return;
                    }
                    try
                    {
                        m_eventProcessor.OnDocumentOpen(control, ref cancelDefault);
                    }
                    catch (Exception e)
                    {
                        ScopesLogger.WriteErrorException(e, "Exception on eventProcessor.OnDocumentOpen");
                        cancelDefault = false;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Called when user executes custom command 
        /// to open a document from ProjectWise.
        /// </summary>
        /// <param name="control"></param>
        public void OnActionAppOpenDoc(IRibbonControl control)
        {
            using (new ScopesLogger())
            {
                bool cancelDefault = false;
                // This is a custom command with no default Office action, so when the processor
                // refuses nothing happens at all.
                if (m_eventProcessor != null && m_eventProcessor.CanExecuteIntegratedAction())
                {
                    // The open-from-disk option is denied only for the next open, which is the one
                    // started on the line below.
                    m_eventProcessor.DenyOpenFromDiskButtonForNextOpen();
                    m_eventProcessor.OnDocumentOpen(control, ref cancelDefault);
                }
            }
        }

        /// <summary>
        /// Called when user executes custom command to save a document to ProjectWise.
        /// Shows ProjectWise save dialog.
        /// </summary>
        /// <param name="control"></param>
        public void OnActionAppSaveAsDoc(IRibbonControl control)
        {
            using (new ScopesLogger())
            {
                if (m_eventProcessor != null && m_eventProcessor.CanExecuteIntegratedAction())
                {
                    m_eventProcessor.LocalDialogOnCancel = false; // this will allow closing the application if the user cancels the PW save dialog form
                    try
                    {
                        // OnAppSaveAsDoc reads this flag if Office fires Save As while
                        // ExecuteSaveAs runs. The finally block clears it even when ExecuteSaveAs
                        // throws, so later user-started Save As calls are not mistaken for this
                        // command.
                        m_InOnActionAppSaveAsDoc = true;
                        // If we fire the ActionAppSaveAsDoc command, always execute
                        // the PW save dialog, even if the backstage view should appear
                        // instead based on office settings.
                        m_eventProcessor.ExecuteSaveAs();
                    }
                    finally
                    {
                        m_InOnActionAppSaveAsDoc = false;
                    }
                }
            }
        }

        /// <summary>
        /// Called before the user saves an existing document.
        /// Default action saves document to it's original location. 
        /// </summary>
        /// <param name="control"></param>
        /// <param name="cancelDefault"></param>
        public void OnAppSaveDoc(IRibbonControl control, ref bool cancelDefault)
        {
            using (new ScopesLogger())
            {
                if (m_eventProcessor != null)
                {
                    if (m_eventProcessor.DMSOFF || m_eventProcessor.GeneralDMSOFF)
                    {
                        cancelDefault = false;
                        return;
                    }
                    try
                    {

                        // When integrated Save As is not used in place of Save, the plain save
                        // always goes ahead. Command handling is enabled only for documents that
                        // belong to the integration.
                        if (!m_eventProcessor.UseIntegratedSaveAsInsteadSave)
                        {
                            m_eventProcessor.CommandHandling_Enabled = m_eventProcessor.IsProjectWiseDocument();

                            // Set SaveAs mode for visio events processor. Since there is no SavaAs event, we need to figure out later
                            // if the document was really saved from the SaveDocumentAs event. By setting the SaveAs mode in the save document event,
                            // we can determine if the document was saved using SaveAs when processing old save event.
                            if (typeof(VisioEventsProcessor) == m_eventProcessor.GetType()) ((VisioEventsProcessor)m_eventProcessor).ResetSaveAsMode();

                            // normal save path - check out or unlock depending on settings.
                            cancelDefault = false;
                            return;
                        }

                        // From here on the Office save is cancelled unless a branch below sets it
                        // back to false.
                        cancelDefault = true;
                        // Visio fires save event even if nothing was changed in a document - special handling for Visio:
                        if (typeof(VisioEventsProcessor) == m_eventProcessor.GetType() && !((VisioEventsProcessor)m_eventProcessor).IsSavePossible)
                        {
                            // Visio reports nothing to save, so the default is let through instead
                            // of opening the integration dialog.
                            cancelDefault = false;
                            return;
                        }

                        // FormBackstagepkg: This seems not to be possible now, the panel 
                        //                   is not shown at all after clicking the Save
                        //                   button.
                        // FormBackstagepkgSaveAs: The issue is that the standard save
                        //                         dialog that appears after showing the
                        //                         backstage hangs PW Office on some PCs.
                        if (ShowBackstageOnOpenSaveAs)
                        {
                            // A true result means the backstage handled the save, and
                            // cancelDefault is whatever ShowBackstageSaveAs set.
                            if (m_eventProcessor.ShowBackstageSaveAs(ref cancelDefault))
                                return;
                        }

                        // Visio must confirm PW saving if need.
                        if (typeof(VisioEventsProcessor) == m_eventProcessor.GetType() && !((VisioEventsProcessor)m_eventProcessor).ConfirmReadOnlyDocumentSave())
                            return;

                        // Set before OnDocumentSave so that a cancel in the local dialog is
                        // handled as a local cancel. OnActionAppSaveAsDoc clears the same flag so
                        // the application can still close.
                        m_eventProcessor.LocalDialogOnCancel = true;
                        m_eventProcessor.OnDocumentSave(control, ref cancelDefault);
                    }
                    catch (Exception e)
                    {
                        ScopesLogger.WriteErrorException(e, "Exception on eventProcessor.OnDocumentSave");
                        cancelDefault = false;
                        return;
                    }
                }
            }
        }
        /// <summary>
        /// Called before the user saves a document to a new location.
        /// Default action saves document to specified location.
        /// </summary>
        /// <param name="control"></param>
        /// <param name="cancelDefault"></param>
        public void OnAppSaveAsDoc(IRibbonControl control, ref bool cancelDefault)
        {
            using (new ScopesLogger())
            {
                if (m_eventProcessor != null)
                {
                    if (m_eventProcessor.DMSOFF || m_eventProcessor.GeneralDMSOFF)
                    {
                        cancelDefault = false;
                        return;
                    }
                    try
                    {
                        // True for a Save As started by Office. False for one started by the
                        // custom command, which matches the false set in OnActionAppSaveAsDoc.
                        m_eventProcessor.LocalDialogOnCancel = !m_InOnActionAppSaveAsDoc;
                        m_eventProcessor.CommandHandling_Enabled = true;
                        m_eventProcessor.OnDocumentSaveAs(control, ref cancelDefault);
                    }
                    catch (Exception e)
                    {
                        ScopesLogger.WriteErrorException(e, "Exception on eventProcessor.OnDocumentSaveAs");
                        cancelDefault = false;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Called when user clicks on document properties button in the
        /// ribbon interface.
        /// Default action shows file properties dialog.
        /// </summary>
        /// <param name="control"></param>
        /// <param name="pressed"></param>
        /// <param name="cancelDefault"></param>
        public void OnAppDocumentProperties(IRibbonControl control, bool pressed, ref bool cancelDefault)
        {
            using (new ScopesLogger())
            {
                cancelDefault = false;
            }
        }

        /// <summary>
        /// Called when user clicks on the PW integration button
        /// </summary>
        /// <param name="control"></param>
        public void OnAppPWButtonClicked(IRibbonControl control)
        {
            using (new ScopesLogger())
            {
                if (m_eventProcessor != null)
                {
                    try
                    {
                        m_eventProcessor.PWButtonClicked(control);
                    }
                    catch (Exception e)
                    {
                        ScopesLogger.WriteWarnException(e, "Rethrown Exception on eventProcessor.PWButtonClicked");
                        // Unlike the document handlers, this one rethrows, so the failure reaches
                        // Office.
                        throw;
                    }
                }
            }
        }


        /// <summary>
        /// Called when the ribbon interface needs to know if the 
        /// PW integration button should be enabled or disabled.
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public bool GetAppPWButtonEnabled(IRibbonControl control)
        {
            using (new ScopesLogger())
            {
                if (m_eventProcessor != null)
                {
                    try
                    {
                        return m_eventProcessor.PWButtonEnabled(control);
                    }
                    catch (Exception e)
                    {
                        // The exception is only logged here, despite the message text, and the
                        // button falls back to disabled.
                        ScopesLogger.WriteErrorException(e, "Rethrown Exception on eventProcessor.PWButtonEnabled");
                    }
                }
                return false;
            }
        }
        /// <summary>
        /// Called when user clicks the ribbon custom button.
        /// </summary>
        /// <param name="control"></param>
        public void OnAppCustomButtonClicked(IRibbonControl control)
        {
            // Use this function when you need a custom button in the ribbon
        }

        /// <summary>
        /// Called when the ribbon interface needs to know how many items
        /// the custom drop down has.
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public int GetAppCustComboCount(IRibbonControl control)
        {
            return 0; // Use this function when you need a custom combo box/drop down button in the ribbon
        }

        /// <summary>
        /// Called when the ribbon interface needs to know which item 
        /// is selected in the custom drop down.
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public int GetAppCustDropDownSelItemIdx(IRibbonControl control)
        {
            // -1 means no item is selected, the same convention as GetRibbonComboSelItem.
            return -1; // Use this function when you need a custom combo box/drop down button in the ribbon
        }

        /// <summary>
        /// Called when ribbon interface needs to know what is
        /// the text for specified index in the drop down.
        /// </summary>
        /// <param name="control"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public string GetAppCustComboItemText(IRibbonControl control, int index)
        {
            return ""; // Use this function when you need a custom combo box/drop down button in the ribbon
        }

        /// <summary>
        /// Called when user selects the option in the custom drop
        /// down.
        /// </summary>
        /// <param name="control"></param>
        /// <param name="text"></param>
        /// <param name="index"></param>
        public void OnAppCustDropDownChange(IRibbonControl control, string text, int index)
        {
            // Use this function when you need a custom combo box/drop down button in the ribbon
        }

        /// <summary>
        /// Called when ribbon interface needs to know if the 
        /// custom button should be enabled or disabled.
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public bool GetAppCustomButtonEnabled(IRibbonControl control)
        {
            return false; // Use this function when you need a custom combo box/drop down button in the ribbon
        }

        /// <summary>
        /// Called when ribbon interface needs to know what is
        /// the supertip for the custom ctl.
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public string GetAppCustCtlSupertip(IRibbonControl control)
        {
            return ""; // Use this function when you need a custom ctl with supertip ribbon
        }

        /// <summary>
        /// Called when user clicks on the MRU item. 
        /// </summary>
        /// <param name="control"></param>
        public void OnMRUItemClick(IRibbonControl control)
        {
            using (new ScopesLogger())
            {
                if (m_eventProcessor == null) return;
                m_eventProcessor.OnMRUItemClick(control);
            }
        }

        /// <summary>
        /// Called when ribbon interface needs to know what items
        /// to show in the recent documents list. 
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public string GetMRUContent(IRibbonControl control)
        {
            using (new ScopesLogger())
            {
                if (m_eventProcessor == null) return "";
                return m_eventProcessor.MRUContentXML(control);
            }
        }
        /// <summary>
        /// Loads the specified image form appropriate resource.
        /// </summary>
        /// <param name="imageName"></param>
        /// <returns></returns>
        public System.Drawing.Bitmap LoadImage(String imageName)
        {
            using (new ScopesLogger())
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                // The resource name is the assembly's default namespace plus the file name, for
                // example "PWOfficeAddInImpl.icon.png". An unknown name gives a null stream, and
                // the Bitmap constructor then throws.
                System.IO.Stream resourceStream = assembly.GetManifestResourceStream($@"PWOfficeAddInImpl.{imageName}");
                return new System.Drawing.Bitmap(resourceStream);
            }
        }

        /// <summary>
        /// Called when the ribbon interface is created and needs to 
        /// know if it should display the PW integration interface or
        /// the custom UI.
        /// </summary>
        /// <param name="ribbonID"></param>
        /// <returns></returns>
        public String GetCustomUI(String ribbonID)
        {
            using (new ScopesLogger())
            {
                if (m_eventProcessor != null)
                    return m_eventProcessor.CustomRibbonUI(ribbonID);
                else
                    return "";
            }
        }

        /// <summary>
        /// Called when the ribbon interface needs to know if 
        /// PW integration is enabled.
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public bool GetGeneralPWEnabled(IRibbonControl control)
        {
            // With no processor, integration is reported as disabled here and as switched off in
            // GetGeneralDMSOFF, so the two stay consistent.
            return m_eventProcessor != null ? !m_eventProcessor.GeneralDMSOFF : false;
        }

        /// <summary>
        /// Called when the ribbon interface needs to know if 
        /// PW integration is disabled.
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public bool GetGeneralDMSOFF(IRibbonControl control)
        {
            return m_eventProcessor != null ? m_eventProcessor.GeneralDMSOFF : true;
        }

        /// <summary>
        /// Called when Office loads the PW Integration Add-In.
        /// </summary>
        /// <param name="application"></param>
        /// <param name="connectMode"></param>
        /// <param name="addInInst"></param>
        /// <param name="custom"></param>
        public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            using (new ScopesLogger())
            {
                m_applicationObject = application;
                m_addInInstance = addInInst;

                // Version is read under en-US and the original culture is put back afterwards. Any
                // remaining comma is then replaced, so for example "16,0" becomes "16.0" before
                // the prefix check.
                CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
                System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                String oVersion = string.Empty;
                try
                {
                    oVersion = m_applicationObject.GetType().InvokeMember("Version", BindingFlags.GetProperty, null, m_applicationObject, null).ToString();
                }
                catch (Exception ex)
                {
                    // On failure the version stays empty. No version check accepts it, so the
                    // add-in refuses to load.
                    ScopesLogger.WriteErrorException(ex, "Failed to invoke Version from application object");
                }
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
                oVersion = oVersion.Replace(",", ".");

                // The generic message remains when the version is supported but the processor
                // could not be created.
                Exception errEx = new Exception("Error initializing PW Office Add-In.");
                if (IsSupportedOfficeVersion(oVersion))
                    m_eventProcessor = EventsProcessor.CreateEventsProcessor(application, this, m_addInInstance);
                else
                    errEx = new Exception("Office version not supported.");

                if (m_eventProcessor == null)
                {
                    // Both COM references are released before throwing, so Office is not kept
                    // alive by an add-in that failed to load.
                    Marshal.ReleaseComObject(m_applicationObject);
                    m_applicationObject = null;
                    Marshal.ReleaseComObject(m_addInInstance);
                    m_addInInstance = null;
                    throw errEx;
                }
            }
        }

        /// <summary>
        /// Called when Office unloads the PWInterity Addin.
        /// </summary>
        /// <param name="disconnectMode"></param>
        /// <param name="custom"></param>
        public void OnDisconnection(ext_DisconnectMode disconnectMode, ref Array custom)
        {
            using (new ScopesLogger())
            {
                if (m_eventProcessor != null)
                {
                    // Cleanup runs only when a processor exists. A failed OnConnection has already
                    // released the COM objects.
                    m_eventProcessor.Dispose();
                    m_eventProcessor = null;

                    m_addInInstance = null;
                    m_applicationObject = null;
                    m_Ribbon = null;
                    // Forces a collection so that COM wrappers whose fields were cleared above are
                    // finalized during unload.
                    GC.Collect(); // force final cleanup!
                }
            }
        }

        /// <summary>
        /// Called when Office adds or removes Add-Ins to the running instance.
        /// </summary>
        /// <param name="custom"></param>
        public void OnAddInsUpdate(ref Array custom)
        {
        }

        /// <summary>
        /// Called when Office has completed load of all registered Add-Ins.
        /// </summary>
        /// <param name="custom"></param>
        public void OnStartupComplete(ref Array custom)
        {
            using (new ScopesLogger())
            {
                if (m_eventProcessor != null)
                {
                    m_eventProcessor.OnAddInStartupComplete();
                }
            }
        }
        /// <summary>
        /// Called when Office is shutting down.
        /// </summary>
        /// <param name="custom"></param>
        public void OnBeginShutdown(ref Array custom)
        {
            using (new ScopesLogger())
            {
                if (m_eventProcessor != null)
                {
                    m_eventProcessor.OnBeginShutdown();
                }
            }
        }

        /// <summary>
        /// Function that will invoke method InvalidateRibbonControls on NORLANIA title block 
        /// </summary>
        public void UpdateTitleblockRibbon()
        {
            using (new ScopesLogger())
            {
                if (m_applicationObject == null)
                    return;
                IEnumerable oComAddIns = null;
                try
                {
                    oComAddIns = m_applicationObject.GetType().InvokeMember("COMAddIns", System.Reflection.BindingFlags.GetProperty, null, m_applicationObject, null) as IEnumerable;
                }
                catch (Exception e)
                {
                    ScopesLogger.WriteErrorException(e, "Failed to invoke COMAddIns from application object");
                }

                if (oComAddIns == null)
                    return;

                // Each entry is cast to COMAddIn. Every add-in with the matching ProgId is
                // refreshed, and a failure on one entry is logged without stopping the loop.
                foreach (COMAddIn addIn in oComAddIns)
                {
                    if (addIn.ProgId == titleBlockProgId)
                    {
                        // Object is null when the title-block add-in is registered but has not
                        // exposed its automation object.
                        object oTitleblockAddIn = addIn.Object;
                        try
                        {
                            if (oTitleblockAddIn != null)
                                oTitleblockAddIn.GetType().InvokeMember("InvalidateRibbonControls", BindingFlags.InvokeMethod, null, oTitleblockAddIn, null);
                        }
                        catch (Exception e)
                        {
                            ScopesLogger.WriteErrorException(e, "Failed to invoke InvalidateRibbonControls from attrConnect object");
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Called by pwActions add in, Get label of button event
        /// </summary>
        /// <param name="control">Pointer to interface for ribbon controls</param>
        /// <returns>Label of ribbon control</returns>
        public string GetIntegrationSwitchLabel(IRibbonControl control)
        {
            if (m_eventProcessor == null)
                return null;
            else
            {
                // Non-short-circuit OR on bools. The label offers to enable integration whenever
                // either switch is off.
                string labelStr = m_eventProcessor.GeneralDMSOFF | m_eventProcessor.DMSOFF ?
                                             PWOfficeAddinImpl.res.LocalizedStrings.Enable_integration_button_label :
                                             PWOfficeAddinImpl.res.LocalizedStrings.Disable_integration_button_label;
                return labelStr;
            }
        }
        /// <summary>
        /// Called by pwActions add in, Get screentip of button event
        /// </summary>
        /// <param name="control">Pointer to interface for ribbon controls</param>
        /// <returns>Screentip of ribbon control</returns>
        public string GetIntegrationSwitchScreentip(IRibbonControl control)
        {
            if (m_eventProcessor == null)
                return null;
            else
            {
                var screentip = m_eventProcessor.GeneralDMSOFF | m_eventProcessor.DMSOFF ?
                    PWOfficeAddinImpl.res.LocalizedStrings.Enable_integration_button_screentip :
                    PWOfficeAddinImpl.res.LocalizedStrings.Disable_integration_button_screentip;
                return screentip;
            }
        }
        /// <summary>
        /// Called by pwActions add in, Get supertip of button event
        /// </summary>
        /// <param name="control">Pointer to interface for ribbon controls</param>
        /// <returns>Supertip of ribbon control</returns>
        public string GetIntegrationSwitchSupertip(IRibbonControl control)
        {
            // The admin-disabled message takes precedence over the open-document message. An empty
            // string means no supertip.
            if (m_eventProcessor == null)
                return null;
            else if (m_eventProcessor.GeneralDMSOFF)
                return PWOfficeAddinImpl.res.LocalizedStrings.Integration_disabled_by_admin_button_supertip;
            else if (m_eventProcessor.IsAnyPWDocumentOpened())
                return PWOfficeAddinImpl.res.LocalizedStrings.Integration_enabled_with_opened_document_button_supertip;
            else
                return "";
        }
        /// <summary>
        /// Called by pwActions add in, Get visible of button event
        /// </summary> 
        /// <param name="control">Pointer to interface for ribbon controls</param>
        /// <returns>Visible of button event</returns>
        public bool OnGetVisible(IRibbonControl control)
        {
            if (m_eventProcessor != null)
                return m_eventProcessor.OnGetVisible(control);
            else
                return false;
        }
        /// <summary>
        /// Called by pwActions add in, Get label of button event
        /// </summary> 
        /// <param name="control">Pointer to interface for ribbon controls</param>
        /// <returns>Label of button event</returns>
        public string OnGetLabel(IRibbonControl control)
        {
            if (m_eventProcessor != null) return m_eventProcessor.OnGetLabel(control);
            return "";
        }
        /// <summary>
        /// Called by pwActions add in, hyperlink action of button event
        /// </summary>
        /// <param name="control">Pointer to interface for ribbon controls</param>
        public void OnActionHyperlink(IRibbonControl control)
        {
            using (new ScopesLogger())
            {
                if (m_eventProcessor != null && m_eventProcessor.CanExecuteIntegratedAction())
                    m_eventProcessor.OnActionHyperlink(control);
            }
        }

        /// <summary>
        /// Called when the backstage view is getting visible.
        /// </summary>
        /// <param name="contextObject"></param>
        public void OnBackStageShow(object contextObject)
        {
            using (new ScopesLogger())
            {
                if (m_eventProcessor != null)
                    m_eventProcessor.OnBackStageShow(contextObject);
            }
        }

        /// <summary>
        /// Called when the backstage view is getting to be hidden.
        /// </summary>
        /// <param name="contextObject"></param>
        public void OnBackstageHide(object contextObject)
        {
            using (new ScopesLogger())
            {
                if (m_eventProcessor != null)
                    m_eventProcessor.OnBackstageHide(contextObject);
            }
        }

        /// <summary>
        /// Called when user attempts to close the Office application.
        /// </summary>
        /// <param name="control"></param>
        /// <param name="cancelDefault"></param>
        public void OnAppCloseDoc(IRibbonControl control, ref bool cancelDefault)
        {
            using (new ScopesLogger())
            {
                if (m_eventProcessor != null)
                {
                    if (m_eventProcessor.DMSOFF || m_eventProcessor.GeneralDMSOFF)
                    {
                        cancelDefault = false;
                        return;
                    }
                    try
                    {
                        m_eventProcessor.OnDocumentClose(control, ref cancelDefault);
                    }
                    catch (Exception e)
                    {
                        ScopesLogger.WriteErrorException(e, "Exception on eventProcessor.OnDocumentClose");
                        cancelDefault = false;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Called when the ribbon interface needs to know which
        /// image should be shown in the particular control. 
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public System.Drawing.Image GetPWImage(IRibbonControl control)
        {            

            // Ids are compared exactly and case-sensitively. Any unmatched id, including a null
            // resource, falls back to the general icon.
            if (m_eventProcessor == null)
                return null;
            else if (control.Id.Equals("PWDocumentProperties"))
                return (System.Drawing.Image)m_eventProcessor.GetResourceManager().GetObject("Integration_DocProps_Icon");
            else if (control.Id.Equals("PWIntegrationSwitch"))
                return (System.Drawing.Image)m_eventProcessor.GetResourceManager().GetObject("Integration_Switch_Icon");
            else if (control.Id.Equals("InsertPictureFromPW"))
                return (System.Drawing.Image)m_eventProcessor.GetResourceManager().GetObject("Integration_Picture_Icon");
            else if (control.Id.Equals("InsertObjectFromPW"))
                return (System.Drawing.Image)m_eventProcessor.GetResourceManager().GetObject("Integration_Objects_Icon");
            else
                return (System.Drawing.Image)m_eventProcessor.GetResourceManager().GetObject("ProjectWise_Icon");
        }

    }
}
