/*
 * Connects the add-in to Outlook 12 and turns its ribbon and command bar clicks into document
 * management operations through m_integrator. Initialize first checks the host through
 * InitializeApplication, then hooks the NewInspector and NewExplorer events. Each new window gets
 * a wrapper, which is kept in a list until its close event removes it. Button handlers build an
 * OutlookItemWrapper, which finds the concrete Outlook item type, and pass it to DoSaveItem,
 * DoSaveAttachments or DoInsertAttachment. Across calls the processor keeps m_application, the two
 * wrapper lists and m_recentTargetLocation, which remembers the folder of the last saved
 * attachment.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Extensibility;
using PWOfficeAddinImpl;
using PWOfficeAddinImpl.res;
using pwintegrator.Interop;

namespace PWOfficeAddInImpl
{
    partial class Outlook12EventsProcessor : EventsProcessor
    {

        /// <summary>
        /// Flag passed as the first argument of m_integrator.NewDocument to try creating the
        /// document without a dialog. When that attempt fails, callers retry with 0. DoSaveItem
        /// declares a local constant of the same name and value, which hides this field inside that
        /// method.
        /// </summary>
        const UInt32 ODM_SILENT = 0x00000010;

        const UInt32 ODM_E_FAIL = 0x00000001;
        /// <summary>
        /// ODMA result codes, compared against the low 16 bits of a COMException's ErrorCode in
        /// DoSaveAttachments. CANCEL and APPSELECT are the two codes treated there as a user
        /// cancel.
        /// </summary>
        const UInt32 ODM_E_CANCEL = 0x00000002;
        const UInt32 ODM_E_APPSELECT = 0x00000006;
        const UInt32 ODM_E_USERINT = 0x00000007;

        /// <summary>
        /// Set only by InitializeApplication, and only after the type and version checks pass.
        /// Initialize and ParentWindow read it, so it must be assigned before either of them runs.
        /// </summary>
        protected Microsoft.Office.Interop.Outlook.Application m_application = null;

        /// <summary>
        /// Folder path of the last attachment that saved successfully, or empty until one does. It
        /// lives as long as the processor, so it carries over between separate DoSaveAttachments
        /// calls and takes priority over the per-document last-saved lookup.
        /// </summary>
        protected string m_recentTargetLocation = "";

        public Outlook12EventsProcessor()
            : base()
        {
            m_applicationID = "PW MS Outlook";
        }

        /// <summary>
        /// Accepts only an object that casts to Outlook.Application and whose Version string starts
        /// with "12.0". Anything else throws EventsProcessorInitializationException before
        /// m_application is touched. The method is virtual, so a derived processor can replace the
        /// version rule.
        /// </summary>
        protected virtual void InitializeApplication(Object officeApplication)
        {
            using (new ScopesLogger())
            {
                Microsoft.Office.Interop.Outlook.Application outlookApplication = officeApplication as Microsoft.Office.Interop.Outlook.Application;
                if (outlookApplication == null)
                    throw new EventsProcessorInitializationException("Could not cast officeApplication to Outlook.Application");

                // A plain prefix test on the version text: "12.0.6423.1000" passes, while
                // "14.0.4760.1000" and "11.0.5510" are rejected.
                if (!outlookApplication.Version.StartsWith("12.0") )
                    throw new EventsProcessorInitializationException("Outlook.Application version " + outlookApplication.Version + " is not supported by this processor");

                m_application = outlookApplication;

            }
        }

        /// <summary>
        /// A host that InitializeApplication refuses stops here, so the next processor is tried.
        /// New inspector and explorer windows then get their wrappers.
        /// </summary>
        protected override void Initialize(object officeApplication, OfficeConnectorBase parent, object addInObject)
        {
            using (new ScopesLogger())
            {
                InitializeApplication(officeApplication);

                base.Initialize(officeApplication, parent, addInObject);

                // The Inspectors and Explorers collections are stored in fields, not locals, so
                // the objects that raise NewInspector and NewExplorer stay referenced for as long
                // as the processor does.
                m_inspectors = m_application.Inspectors;
                m_inspectors.NewInspector += new NewInspectorEventHandler(OnNewInspector);
                m_explorers = m_application.Explorers;
                m_explorers.NewExplorer += new NewExplorerEventHandler(OnNewExplorer);
            }
        }

        /// <summary>
        /// Always true. Any base logic that asks whether a document is open sees one, even though
        /// Outlook has no document in that sense.
        /// </summary>
        public override bool IsAnyPWDocumentOpened()
        {
            return true;
        }

        Microsoft.Office.Interop.Outlook.Inspectors m_inspectors = null;
        Microsoft.Office.Interop.Outlook.Explorers m_explorers = null;

        /// <summary>
        /// Passed as the trailing optional arguments of Attachments.Add in DoInsertAttachment, so
        /// Outlook uses its own defaults for them.
        /// </summary>
        private object vtMissing = System.Type.Missing;

        /// <summary>
        /// Holds every inspector wrapper created by OnNewInspector until OnInspectorClosed removes
        /// it. The list keeps each wrapper, and the handlers subscribed on it, reachable while its
        /// window is open.
        /// </summary>
        List<OutlookInspectorWrapper> m_inspectorWrappers = new List<OutlookInspectorWrapper>();

        public delegate void OutlookInspectorWrapper_CloseInspector(OutlookInspectorWrapper sender);
        public delegate void OutlookInspectorWrapper_InspectorActivated(OutlookInspectorWrapper sender);

        // Wrapper class created to allow delegates subscription
        // to be used instead of event subscription

        public partial class OutlookInspectorWrapper
        {
            private InspectorClass m_inspector;

            /// <summary>
            /// Raised to ask this processor to drop the wrapper. OnInspectorClosed is the
            /// subscriber, and it unsubscribes itself from both events before removing the wrapper
            /// from the list.
            /// </summary>
            public event OutlookInspectorWrapper_CloseInspector eventCloseInspector;
            public event OutlookInspectorWrapper_InspectorActivated eventInspectorActivated;

            /// <summary>
            /// Forwards an activation to whoever subscribed, passing this wrapper as the sender.
            /// The null test skips the call when nobody is subscribed.
            /// </summary>
            void OnActivateInspector()
            {
                using (new ScopesLogger())
                {
                    if (eventInspectorActivated != null)
                        eventInspectorActivated(this);
                }
            }

        }

        // Outlook inspector callback. Recollect relevant inspectors
        // and their environments
        private void OnNewInspector(Microsoft.Office.Interop.Outlook.Inspector inspector)
        {
            using (new ScopesLogger())
            {

                // A direct cast. A null inspector becomes a null insp and is ignored by the check
                // below; a non-null object that is not an InspectorClass throws here instead.
                InspectorClass insp = (InspectorClass)inspector;

                if (insp != null)
                {
                    OutlookInspectorWrapper wrap = new OutlookInspectorWrapper(insp);
                    // Both handlers are attached before the wrapper is stored, so the wrapper is
                    // wired up from the moment it enters the list.
                    wrap.eventCloseInspector += new OutlookInspectorWrapper_CloseInspector(OnInspectorClosed);
                    wrap.eventInspectorActivated += new OutlookInspectorWrapper_InspectorActivated(OnInspectorActivated);
                    m_inspectorWrappers.Add(wrap);
                }
            }
        }

        /// <summary>
        /// Removing with a fresh delegate instance works because delegates compare equal when they
        /// share the same target and method. After both removals the wrapper is taken out of
        /// m_inspectorWrappers, and this processor keeps no reference to it.
        /// </summary>
        private void OnInspectorClosed(OutlookInspectorWrapper inspectorWrapper)
        {
            using (new ScopesLogger())
            {

                inspectorWrapper.eventCloseInspector -= new OutlookInspectorWrapper_CloseInspector(OnInspectorClosed);
                inspectorWrapper.eventInspectorActivated -= new OutlookInspectorWrapper_InspectorActivated(OnInspectorActivated);
                m_inspectorWrappers.Remove(inspectorWrapper);
            }
        }

        private void OnInspectorActivated(OutlookInspectorWrapper inspectorWrapper)
        {
            using (new ScopesLogger())
            {
                // Switching to another inspector can change whether the current item has
                // attachments. Refreshing the ribbon makes Office query PWButtonEnabled again.
                UpdateRibbonCtls();
            }
        }

        private delegate void OutlookExplorerWrapper_CloseExplorer(OutlookExplorerWrapper sender);
        private delegate void OutlookExplorerWrapper_OnSaveAttachments(ExplorerClass explorer);
        /// <summary>
        /// cancelDefault is passed by reference so the handler's answer reaches the command bar
        /// click that triggered it.
        /// </summary>
        private delegate void OutlookExplorerWrapper_OnSaveAsItem(ExplorerClass explorer, ref bool cancelDefault);

        // Wrapper class created to allow delegates subscription
        // to be used instead of event subscription

        private partial class OutlookExplorerWrapper
        {
            private ExplorerClass m_explorer;

            /// <summary>
            /// The command bar button whose click reaches OnSaveAttachmentsClick.
            /// </summary>
            private Microsoft.Office.Core.CommandBarButton m_saveAttachmentsButton;

            private object vtMissing;

            public event OutlookExplorerWrapper_CloseExplorer eventCloseExplorer;
            public event OutlookExplorerWrapper_OnSaveAttachments eventSaveAttachments;
            public event OutlookExplorerWrapper_OnSaveAsItem eventSaveAsItem;

            /// <summary>
            /// Passes the wrapped explorer to eventSaveAttachments and leaves cancelDefault as
            /// Office supplied it, so Office's built-in action for the button is not cancelled
            /// here.
            /// </summary>
            void OnSaveAttachmentsClick(Microsoft.Office.Core.CommandBarButton Ctrl, ref bool cancelDefault)
            {
                using (new ScopesLogger())
                {
                    if (eventSaveAttachments != null)
                        eventSaveAttachments(m_explorer);
                }
            }

            void OnSaveAsClick(Microsoft.Office.Core.CommandBarButton Ctrl, ref bool cancelDefault)
            {
                using (new ScopesLogger())
                {
                    // Reset to false first, so the built-in action runs unless a subscriber sets
                    // it to true. OnPWSaveItemFromExplorer sets it to the result of DoSaveItem.
                    cancelDefault = false;
                    if (eventSaveAsItem != null)
                        eventSaveAsItem(m_explorer, ref cancelDefault);
                }
            }


            /// <summary>
            /// Static, so one button reference is shared by every explorer wrapper rather than held
            /// once per window.
            /// </summary>
            static private Microsoft.Office.Core.CommandBarButton m_saveAsButton = null;
        }

        /// <summary>
        /// Holds every explorer wrapper from OnNewExplorer until OnExplorerClosed removes it, in
        /// the same way m_inspectorWrappers does for inspectors.
        /// </summary>
        private List<OutlookExplorerWrapper> m_explorerWrappers = new List<OutlookExplorerWrapper>();

        /// <summary>
        /// Virtual so a derived processor can wrap explorers differently. The wrapper receives
        /// m_resManager, and its close, save-attachments and save-as events are routed to this
        /// class before the wrapper is stored.
        /// </summary>
        virtual protected void OnNewExplorer(Microsoft.Office.Interop.Outlook.Explorer explorer)
        {
            using (new ScopesLogger())
            {
                ExplorerClass exp = (ExplorerClass)explorer;

                if (exp != null)
                {

                    OutlookExplorerWrapper wrap = new OutlookExplorerWrapper(exp, m_resManager);
                    wrap.eventCloseExplorer += new OutlookExplorerWrapper_CloseExplorer(OnExplorerClosed);
                    wrap.eventSaveAttachments += new OutlookExplorerWrapper_OnSaveAttachments(OnPWSaveAttachmentsFromExplorer);

                    wrap.eventSaveAsItem += new OutlookExplorerWrapper_OnSaveAsItem(OnPWSaveItemFromExplorer);

                    m_explorerWrappers.Add(wrap);
                }
            }
        }

        /// <summary>
        /// Mirrors OnNewExplorer: it removes the same three handlers and then the wrapper. Each
        /// delegate must match the one added there, or the subscription stays in place.
        /// </summary>
        private void OnExplorerClosed(OutlookExplorerWrapper explorerWrapper)
        {
            using (new ScopesLogger())
            {

                explorerWrapper.eventCloseExplorer -= new OutlookExplorerWrapper_CloseExplorer(OnExplorerClosed);
                explorerWrapper.eventSaveAttachments -= new OutlookExplorerWrapper_OnSaveAttachments(OnPWSaveAttachmentsFromExplorer);
                explorerWrapper.eventSaveAsItem -= new OutlookExplorerWrapper_OnSaveAsItem(OnPWSaveItemFromExplorer);
                m_explorerWrappers.Remove(explorerWrapper);

            }
        }

        public override void OnDocumentOpen(IRibbonControl control, ref bool cancelDefault)
        {
            // No actions here, no documents in PW
        }

        public override void Open(string documentName, bool readOnly, bool byDDE = false)
        {
        }

        public override void OnDocumentSave(IRibbonControl control, ref bool cancelDefault)
        {
            // No actions here, no documents in PW
        }

        /// <summary>
        /// Sets cancelDefault to false so Office's own properties handling goes ahead; nothing is
        /// done here on the document management side.
        /// </summary>
        protected override void OnDocumentProperties(IRibbonControl control, ref bool cancelDefault)
        {
            using (new ScopesLogger())
            {
                cancelDefault = false;
            }
        }

        /// <summary>
        /// Exports one Outlook item as a new document-management document. The steps are: create an
        /// id, label it, ask the user for a location and format, write the file with Outlook's
        /// SaveAs, then save and close it through m_integrator. It returns true only when every
        /// step succeeds. It returns false for a null wrapper, a failed creation, a failed Outlook
        /// save, or a failed save or close. When the save dialog throws or reports false, it
        /// returns that flag.
        /// </summary>
        private bool DoSaveItem(OutlookItemWrapper itemWrapper)
        {
            using (ScopesLogger logger = new ScopesLogger())
            {
                if (itemWrapper == null)
                    return false;

                // A null subject becomes "" before NormalizeSubject runs, because that method
                // calls Replace on its argument and would fail on null.
                string documentName = NormalizeSubject(itemWrapper.subject == null ? "" : itemWrapper.subject);

                const uint ODM_SILENT = 0x00000010;

                string odmaId = "";
                // RunInTryCatch swallows exceptions and, as its uses in this class show, returns
                // the exception or null. A failed call therefore leaves odmaId at "", and that is
                // what the length check detects. The silent attempt comes first, and only an empty
                // result leads to the interactive retry with flags 0.
                ExceptionsHandler.RunInTryCatch(() => { odmaId = m_integrator.NewDocument(ODM_SILENT, null, documentName); });
                if (odmaId.Length == 0)
                {
                    ExceptionsHandler.RunInTryCatch(() => { odmaId = m_integrator.NewDocument(0, null, documentName); });
                    if (odmaId.Length == 0)
                        return false;
                }

                // The document's file name and description are set before the dialog opens, so the
                // dialog can start from these values.
                m_integrator.SetDocumentInfo(odmaId, OdmaDocumentInfoTypes.ODM_FILENAME, documentName);

                m_integrator.SetDocumentInfo(odmaId, OdmaDocumentInfoTypes.ODM_DESCRIPTION, PWOfficeAddinImpl.res.LocalizedStrings.Save_Message_Text_dialog_title);

                // The three parallel tables and the default index all come from the same item
                // type. Entry i of each table describes the same choice, and the dialog returns
                // its pick in nFormatIndex.
                string[] strExtensions = itemWrapper.saveExtensions;

                string[] strDescriptions = itemWrapper.saveDescriptions;

                uint nFormatIndex = itemWrapper.saveFormatDefault;

                bool cancelDefault = false;

                // filePath starts as the new ODMA id and is passed by reference, so after the
                // dialog it holds whatever the integrator wrote back, the path the item is then
                // written to.
                string filePath = odmaId;
                if (null != ExceptionsHandler.RunInTryCatch(() => { m_integrator.SaveDocumentAsDlg2(documentName, ref nFormatIndex, ref strExtensions, ref strDescriptions, ref filePath, out cancelDefault); }))
                {
                    MessageBox.Show(ParentWindow, PWOfficeAddinImpl.res.LocalizedStrings.Could_not_save_messagebox_text,
                        PWOfficeAddinImpl.res.LocalizedStrings.PW_MessageBox_Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // A throw inside the dialog shows an error box and returns the flag as it
                    // stands. That is false unless the call assigned it before throwing.
                    return cancelDefault;
                }

                // Work continues only when the dialog reported true and supplied a path. A false
                // flag ends the method and is returned as the result, false.
                if (!cancelDefault || filePath == null)
                    return cancelDefault;

                // The zero-based index picks the Outlook save type from the item's table. For a
                // mail item left at the default 3 this is olMSGUnicode; for an appointment at
                // default 5 it is olICal; for a contact at default 5 it is olVCard.
                object outlookFormat = itemWrapper.saveFormats[(int)nFormatIndex];
                // If the item has attachments and the chosen format is iCal or vCal, a warning box
                // is shown. Saving still goes ahead in that format.
                if (itemWrapper.GetAttachments() != null && itemWrapper.GetAttachments().Count > 0)
                {
                    if (itemWrapper.saveFormats[(int)nFormatIndex] == Convert.ToInt32(OlSaveAsType.olICal) ||
                        itemWrapper.saveFormats[(int)nFormatIndex] == Convert.ToInt32(OlSaveAsType.olVCal))
                    {
                        MessageBox.Show(ParentWindow, PWOfficeAddinImpl.res.LocalizedStrings.Item_Contains_Not_Supported_Attachment,
                            PWOfficeAddinImpl.res.LocalizedStrings.PW_MessageBox_Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }

                // If Outlook cannot save in the chosen format, one retry is made as plain text to
                // the same path. The method returns false only when both attempts fail.
                if (!itemWrapper.SaveAs(filePath, outlookFormat))
                {
                    // in case target doesn't support the format selected 
                    outlookFormat = OlSaveAsType.olTXT;
                    if (!itemWrapper.SaveAs(filePath, outlookFormat))
                        return false;
                }

                // The file written by Outlook is saved and then closed through the integrator, in
                // that order. A failure in either step returns false before the feature is
                // recorded.
                if (null != ExceptionsHandler.RunInTryCatch(() => { m_integrator.SaveDocument(filePath); }))
                    return false;

                if (null != ExceptionsHandler.RunInTryCatch(() => { m_integrator.CloseDocument(filePath, 1); }))
                    return false;

                RecordFeature("export", filePath);

                logger.ContextInfo("Document saved: " + filePath);

                return true;
            }
        }

        /// <summary>
        /// Replaces each of the nine characters Windows forbids in file names (backslash, slash,
        /// colon, asterisk, question mark, angle brackets, pipe and double quote) with an
        /// underscore. For example, "Re: Q1/Q2?" becomes "Re_ Q1_Q2_". A null argument would throw,
        /// so callers pass "" instead.
        /// </summary>
        private string NormalizeSubject(string subject)
        {
            using (new ScopesLogger())
            {
                return subject.Replace('\\', '_').Replace('/', '_').Replace(':', '_').Replace('*', '_').Replace('?', '_').Replace(
                    '<', '_').Replace('>', '_').Replace('|', '_').Replace('"', '_');
            }
        }

        /// <summary>
        /// Holds one typed reference per Outlook item interface, so later code can call Subject,
        /// Attachments or SaveAs without late binding. The getters test the fields in a fixed order
        /// and act on the first that is non-null. When the constructors' conditions fail, every
        /// field stays null: GetAttachments returns null, subject returns "", the format getters
        /// return null or 0, and both capability flags are false.
        /// </summary>
        protected class OutlookItemWrapper
        {

            private Microsoft.Office.Interop.Outlook.MailItem mailItem = null;
            private Microsoft.Office.Interop.Outlook.AppointmentItem appointmentItem = null;
            private Microsoft.Office.Interop.Outlook.ContactItem contactItem = null;
            private Microsoft.Office.Interop.Outlook.DistListItem distListItem = null;
            private Microsoft.Office.Interop.Outlook.DocumentItem documentItem = null;
            private Microsoft.Office.Interop.Outlook.JournalItem journalItem = null;
            private Microsoft.Office.Interop.Outlook.MeetingItem meetingItem = null;
            private Microsoft.Office.Interop.Outlook.PostItem postItem = null;
            private Microsoft.Office.Interop.Outlook.RemoteItem remoteItem = null;
            private Microsoft.Office.Interop.Outlook.ReportItem reportItem = null;
            private Microsoft.Office.Interop.Outlook.SharingItem sharingItem = null;
            private Microsoft.Office.Interop.Outlook.StorageItem storageItem = null;
            private Microsoft.Office.Interop.Outlook.TaskItem taskItem = null;
            private Microsoft.Office.Interop.Outlook.TaskRequestItem taskRequestItem = null;
            private Microsoft.Office.Interop.Outlook.TaskRequestAcceptItem taskRequestAcceptItem = null;
            private Microsoft.Office.Interop.Outlook.TaskRequestDeclineItem taskRequestDeclineItem = null;
            private Microsoft.Office.Interop.Outlook.TaskRequestUpdateItem taskRequestUpdateItem = null;
            private Microsoft.Office.Interop.Outlook.NoteItem noteItem = null;

            /// <summary>
            /// Used in place of a null save type, so Outlook's SaveAs receives its "argument not
            /// supplied" marker and uses its own default format.
            /// </summary>
            object vtMissing = System.Reflection.Missing.Value;

            /// <summary>
            /// Each field is set with an "as" cast, so any interface the item does not implement is
            /// left null. Fields from a previous item are overwritten, not kept.
            /// </summary>
            private void ReinitOutlookItems(Object item)
            {
                mailItem = item as Microsoft.Office.Interop.Outlook.MailItem;
                appointmentItem = item as Microsoft.Office.Interop.Outlook.AppointmentItem;
                contactItem = item as Microsoft.Office.Interop.Outlook.ContactItem;
                distListItem = item as Microsoft.Office.Interop.Outlook.DistListItem;
                documentItem = item as Microsoft.Office.Interop.Outlook.DocumentItem;
                journalItem = item as Microsoft.Office.Interop.Outlook.JournalItem;
                meetingItem = item as Microsoft.Office.Interop.Outlook.MeetingItem;
                postItem = item as Microsoft.Office.Interop.Outlook.PostItem;
                remoteItem = item as Microsoft.Office.Interop.Outlook.RemoteItem;
                reportItem = item as Microsoft.Office.Interop.Outlook.ReportItem;
                sharingItem = item as Microsoft.Office.Interop.Outlook.SharingItem;
                storageItem = item as Microsoft.Office.Interop.Outlook.StorageItem;
                taskItem = item as Microsoft.Office.Interop.Outlook.TaskItem;
                taskRequestItem = item as Microsoft.Office.Interop.Outlook.TaskRequestItem;
                taskRequestAcceptItem = item as Microsoft.Office.Interop.Outlook.TaskRequestAcceptItem;
                taskRequestDeclineItem = item as Microsoft.Office.Interop.Outlook.TaskRequestDeclineItem;
                taskRequestUpdateItem = item as Microsoft.Office.Interop.Outlook.TaskRequestUpdateItem;
                noteItem = item as Microsoft.Office.Interop.Outlook.NoteItem;
            }

            /// <summary>
            /// Wraps the explorer's selection only when exactly one item is selected. With no
            /// selection or several items, every field stays null. Outlook collections are 1-based,
            /// so Selection[1] is the single selected item.
            /// </summary>
            public OutlookItemWrapper(Microsoft.Office.Interop.Outlook.Explorer explorer)
            {
                using (new ScopesLogger())
                {
                    if (explorer == null || explorer.Selection == null || 1 != explorer.Selection.Count)
                        return;

                    ReinitOutlookItems(explorer.Selection[1]);
                }

            }

            /// <summary>
            /// Wraps the item currently shown in the inspector. A null inspector or a null
            /// CurrentItem leaves every field null.
            /// </summary>
            public OutlookItemWrapper(Microsoft.Office.Interop.Outlook.Inspector inspector)
            {
                using (new ScopesLogger())
                {
                    if (inspector == null || inspector.CurrentItem == null)
                        return;

                    ReinitOutlookItems(inspector.CurrentItem);
                }

            }

            /// <summary>
            /// Returns the Attachments collection of the first non-null item field, in declaration
            /// order. Note items are not checked, so for them, as for an empty wrapper, the result
            /// is null.
            /// </summary>
            public Microsoft.Office.Interop.Outlook.Attachments GetAttachments()
            {
                using (new ScopesLogger())
                {
                    if (mailItem != null)
                        return mailItem.Attachments;

                    if (appointmentItem != null)
                        return appointmentItem.Attachments;

                    if (contactItem != null)
                        return contactItem.Attachments;

                    if (distListItem != null)
                        return distListItem.Attachments;

                    if (documentItem != null)
                        return documentItem.Attachments;

                    if (journalItem != null)
                        return journalItem.Attachments;

                    if (meetingItem != null)
                        return meetingItem.Attachments;

                    if (postItem != null)
                        return postItem.Attachments;

                    if (remoteItem != null)
                        return remoteItem.Attachments;

                    if (reportItem != null)
                        return reportItem.Attachments;

                    if (sharingItem != null)
                        return sharingItem.Attachments;

                    if (storageItem != null)
                        return storageItem.Attachments;

                    if (taskItem != null)
                        return taskItem.Attachments;

                    if (taskRequestItem != null)
                        return taskRequestItem.Attachments;

                    if (taskRequestAcceptItem != null)
                        return taskRequestAcceptItem.Attachments;

                    if (taskRequestDeclineItem != null)
                        return taskRequestDeclineItem.Attachments;

                    if (taskRequestUpdateItem != null)
                        return taskRequestUpdateItem.Attachments;


                    return null;
                }

            }

            /// <summary>
            /// Distribution lists and notes are not in this test, so both report false here.
            /// PWButtonEnabled uses this flag to grey out the attachment buttons.
            /// </summary>
            public bool canHaveAttachments
            {
                get
                {
                    if (mailItem != null ||
                        appointmentItem != null ||
                        contactItem != null ||
                        documentItem != null ||
                        journalItem != null ||
                        meetingItem != null ||
                        postItem != null ||
                        remoteItem != null ||
                        reportItem != null ||
                        sharingItem != null ||
                        storageItem != null ||
                        taskItem != null ||
                        taskRequestItem != null ||
                        taskRequestAcceptItem != null ||
                        taskRequestDeclineItem != null ||
                        taskRequestUpdateItem != null
                        )
                    {
                        return true;
                    }
                    return false;
                }

            }


            /// <summary>
            /// Returns false for a null path. Without a type, Outlook picks its default format.
            /// Unlike the other getters, this method does not stop at the first match: it calls
            /// SaveAs on every non-null field in turn. A storage item returns false, and so does
            /// any exception from SaveAs, which is logged as a warning. DoSaveItem reacts to false
            /// by retrying as plain text.
            /// </summary>
            public bool SaveAs(string path, Object type)
            {
                using (new ScopesLogger())
                {
                    if (path == null)
                        return false;

                    if (type == null)
                        type = vtMissing;
                    try
                    {
                        if (mailItem != null)
                            mailItem.SaveAs(path, type);

                        if (appointmentItem != null)
                            appointmentItem.SaveAs(path, type);

                        if (contactItem != null)
                            contactItem.SaveAs(path, type);

                        if (distListItem != null)
                            distListItem.SaveAs(path, type);

                        if (documentItem != null)
                            documentItem.SaveAs(path, type);

                        if (journalItem != null)
                            journalItem.SaveAs(path, type);

                        if (meetingItem != null)
                            meetingItem.SaveAs(path, type);

                        if (postItem != null)
                            postItem.SaveAs(path, type);

                        if (remoteItem != null)
                            remoteItem.SaveAs(path, type);

                        if (reportItem != null)
                            reportItem.SaveAs(path, type);

                        if (sharingItem != null)
                            sharingItem.SaveAs(path, type);

                        if (storageItem != null)
                            return false;

                        if (taskItem != null)
                            taskItem.SaveAs(path, type);

                        if (taskRequestItem != null)
                            taskRequestItem.SaveAs(path, type);

                        if (taskRequestAcceptItem != null)
                            taskRequestAcceptItem.SaveAs(path, type);

                        if (taskRequestDeclineItem != null)
                            taskRequestDeclineItem.SaveAs(path, type);

                        if (taskRequestUpdateItem != null)
                            taskRequestUpdateItem.SaveAs(path, type);

                        if (noteItem != null)
                            noteItem.SaveAs(path, type);
                    }
                    catch (System.Exception ex)
                    {
                        ScopesLogger.WriteWarnException(ex, "Exception on item.SaveAs");
                        return false;
                    }

                    return true;
                }
            }

            /// <summary>
            /// Exactly the eleven types for which the four format getters below return tables, so
            /// passing this test guarantees that DoSaveItem receives non-null arrays and a real
            /// default index.
            /// </summary>
            public bool canSaveItem
            {
                get
                {
                    if (mailItem != null ||
                        appointmentItem != null ||
                        contactItem != null ||
                        distListItem != null ||
                        postItem != null ||
                        journalItem != null ||
                        meetingItem != null ||
                        taskItem != null ||
                        reportItem != null ||
                        sharingItem != null ||
                        noteItem != null
                        )
                    {
                        return true;
                    }
                    return false;
                }
            }

            /// <summary>
            /// Uses the same first-match order as GetAttachments. Storage items are not covered and
            /// fall through to "". The value is Outlook's Subject property, so DoSaveItem still
            /// guards it against null.
            /// </summary>
            public string subject
            {
                get
                {
                    if (mailItem != null)
                        return mailItem.Subject;

                    if (appointmentItem != null)
                        return appointmentItem.Subject;

                    if (contactItem != null)
                        return contactItem.Subject;

                    if (distListItem != null)
                        return distListItem.Subject;

                    if (documentItem != null)
                        return documentItem.Subject;

                    if (journalItem != null)
                        return journalItem.Subject;

                    if (meetingItem != null)
                        return meetingItem.Subject;

                    if (postItem != null)
                        return postItem.Subject;

                    if (remoteItem != null)
                        return remoteItem.Subject;

                    if (reportItem != null)
                        return reportItem.Subject;

                    if (sharingItem != null)
                        return sharingItem.Subject;

                    if (taskItem != null)
                        return taskItem.Subject;

                    if (taskRequestItem != null)
                        return taskRequestItem.Subject;

                    if (taskRequestAcceptItem != null)
                        return taskRequestAcceptItem.Subject;

                    if (taskRequestDeclineItem != null)
                        return taskRequestDeclineItem.Subject;

                    if (taskRequestUpdateItem != null)
                        return taskRequestUpdateItem.Subject;

                    if (noteItem != null)
                        return noteItem.Subject;

                    return "";
                }
            }

            /// <summary>
            /// Format tables for mail and post items. Each family uses three parallel arrays
            /// (extensions, descriptions, Outlook formats) that must keep the same length and
            /// order. ".msg" appears twice because olMSG and olMSGUnicode share that extension.
            /// </summary>
            private static readonly string[] OUTLOOK_DEFAULT_SAVE_EXTENSIONS = { ".txt", ".oft", ".msg", ".msg", ".mht" };
            private static readonly string[] OUTLOOK_DEFAULT_SAVE_DESCRIPTIONS = { PWOfficeAddinImpl.res.LocalizedStrings.Text_Only, PWOfficeAddinImpl.res.LocalizedStrings.Outlook_Template, PWOfficeAddinImpl.res.LocalizedStrings.Outlook_Message_Format,
                                                                      PWOfficeAddinImpl.res.LocalizedStrings.Outlook_Message_Format_Unicode, PWOfficeAddinImpl.res.LocalizedStrings.MHT_files  };
            private static readonly int[] OUTLOOK_DEFAULT_SAVE_FORMATS = { Convert.ToInt32(OlSaveAsType.olTXT), Convert.ToInt32(OlSaveAsType.olTemplate), Convert.ToInt32(OlSaveAsType.olMSG), Convert.ToInt32(OlSaveAsType.olMSGUnicode), Convert.ToInt32(OlSaveAsType.olMHTML) };
            /// <summary>
            /// Zero-based index into the default tables: 3 selects olMSGUnicode with extension
            /// ".msg".
            /// </summary>
            private static readonly uint OUTLOOK_DEFAULT_DEFAULT_FORMAT = 3;

            /// <summary>
            /// Index 5 in the appointment tables, which selects olICal with extension ".ics".
            /// </summary>
            private static readonly uint OUTLOOK_APPOINTMENT_DEFAULT_FORMAT = 5;

            /// <summary>
            /// Appointment tables: the five default entries plus iCalendar and vCalendar at indexes
            /// 5 and 6. These are the two formats that DoSaveItem warns about when the item has
            /// attachments.
            /// </summary>
            private static readonly string[] OUTLOOK_APPOINTMENT_SAVE_EXTENSIONS = {".txt", ".oft", ".msg", ".msg", ".mht", ".ics", ".vcs"};
            private static readonly string[] OUTLOOK_APPOINTMENT_SAVE_DESCRIPTIONS = { PWOfficeAddinImpl.res.LocalizedStrings.Text_Only, PWOfficeAddinImpl.res.LocalizedStrings.Outlook_Template, PWOfficeAddinImpl.res.LocalizedStrings.Outlook_Message_Format,
                                                                      PWOfficeAddinImpl.res.LocalizedStrings.Outlook_Message_Format_Unicode, PWOfficeAddinImpl.res.LocalizedStrings.MHT_files, PWOfficeAddinImpl.res.LocalizedStrings.iCalendar_Format, PWOfficeAddinImpl.res.LocalizedStrings.vCalendar_Format  };
            private static readonly int[] OUTLOOK_APPOINTMENT_SAVE_FORMATS = { Convert.ToInt32(OlSaveAsType.olTXT), Convert.ToInt32(OlSaveAsType.olTemplate), Convert.ToInt32(OlSaveAsType.olMSG), Convert.ToInt32(OlSaveAsType.olMSGUnicode), Convert.ToInt32(OlSaveAsType.olMHTML),
                                                                      Convert.ToInt32(OlSaveAsType.olICal), Convert.ToInt32(OlSaveAsType.olVCal) };

            /// <summary>
            /// Contact tables: plain text, RTF, template, the two MSG variants, and vCard at index
            /// 5, which OUTLOOK_CONTACT_DEFAULT_FORMAT selects.
            /// </summary>
            private static readonly string[] OUTLOOK_CONTACT_SAVE_EXTENSIONS = { ".txt", ".rtf", ".oft", ".msg", ".msg", ".vcf" };
            private static readonly string[] OUTLOOK_CONTACT_SAVE_DESCRIPTIONS = { PWOfficeAddinImpl.res.LocalizedStrings.Text_Only, PWOfficeAddinImpl.res.LocalizedStrings.Rich_Text_Format, PWOfficeAddinImpl.res.LocalizedStrings.Outlook_Template, PWOfficeAddinImpl.res.LocalizedStrings.Outlook_Message_Format,
                                                                      PWOfficeAddinImpl.res.LocalizedStrings.Outlook_Message_Format_Unicode, PWOfficeAddinImpl.res.LocalizedStrings.vCard_Files };
            private static readonly int[] OUTLOOK_CONTACT_SAVE_FORMATS = { Convert.ToInt32(OlSaveAsType.olTXT), Convert.ToInt32(OlSaveAsType.olRTF), Convert.ToInt32(OlSaveAsType.olTemplate), Convert.ToInt32(OlSaveAsType.olMSG),
                                                                           Convert.ToInt32(OlSaveAsType.olMSGUnicode), Convert.ToInt32(OlSaveAsType.olVCard) };
            private static readonly uint OUTLOOK_CONTACT_DEFAULT_FORMAT = 5;
            /// <summary>
            /// Shared by journal, meeting, task, sharing, report and note items. The arrays hold
            /// five entries in the order text, RTF, template, MSG, Unicode MSG, and index 4 below
            /// selects olMSGUnicode.
            /// </summary>
            private static readonly string[] OUTLOOK_JOURNAL_SAVE_DESCRIPTIONS = { PWOfficeAddinImpl.res.LocalizedStrings.Text_Only, PWOfficeAddinImpl.res.LocalizedStrings.Rich_Text_Format, PWOfficeAddinImpl.res.LocalizedStrings.Outlook_Template, PWOfficeAddinImpl.res.LocalizedStrings.Outlook_Message_Format,
                                                                      PWOfficeAddinImpl.res.LocalizedStrings.Outlook_Message_Format_Unicode  };
            private static readonly int[] OUTLOOK_JOURNAL_SAVE_FORMATS = { Convert.ToInt32(OlSaveAsType.olTXT), Convert.ToInt32(OlSaveAsType.olRTF), Convert. ToInt32(OlSaveAsType.olTemplate), Convert.ToInt32(OlSaveAsType.olMSG),
                                                                      Convert.ToInt32(OlSaveAsType.olMSGUnicode) };
            private static readonly uint OUTLOOK_JOURNAL_DEFAULT_FORMAT = 4;

            private static readonly string[] OUTLOOK_JOURNAL_SAVE_EXTENSIONS = { ".txt", ".rtf", ".oft", ".msg", ".msg" };

            /// <summary>
            /// Distribution list tables have the same five entries as the journal ones, and their
            /// default index 4 also selects olMSGUnicode.
            /// </summary>
            private static readonly string[] OUTLOOK_DISTLIST_SAVE_EXTENSIONS = { ".txt", ".rtf", ".oft", ".msg", ".msg" };
            private static readonly string[] OUTLOOK_DISTLIST_SAVE_DESCRIPTIONS = { PWOfficeAddinImpl.res.LocalizedStrings.Text_Only, PWOfficeAddinImpl.res.LocalizedStrings.Rich_Text_Format, PWOfficeAddinImpl.res.LocalizedStrings.Outlook_Template, PWOfficeAddinImpl.res.LocalizedStrings.Outlook_Message_Format,
                                                                      PWOfficeAddinImpl.res.LocalizedStrings.Outlook_Message_Format_Unicode };
            private static readonly int[] OUTLOOK_DISTLIST_SAVE_FORMATS = { Convert.ToInt32(OlSaveAsType.olTXT), Convert.ToInt32(OlSaveAsType.olRTF), Convert. ToInt32(OlSaveAsType.olTemplate), Convert.ToInt32(OlSaveAsType.olMSG),
                                                                      Convert.ToInt32(OlSaveAsType.olMSGUnicode) };
            private static readonly uint OUTLOOK_DISTLIST_DEFAULT_FORMAT_14 = 4;

            /// <summary>
            /// All four format getters use the same branch order and the same type groups, so
            /// extensions, descriptions, formats and the default index always come from one family.
            /// A change to the groups must be made in all four getters.
            /// </summary>
            public string[] saveExtensions
            {
                get
                {
                    if (mailItem != null || postItem != null)
                        return OUTLOOK_DEFAULT_SAVE_EXTENSIONS;
                    else if (appointmentItem != null)
                        return OUTLOOK_APPOINTMENT_SAVE_EXTENSIONS;
                    else if (contactItem != null)
                        return OUTLOOK_CONTACT_SAVE_EXTENSIONS;
                    else if (journalItem != null || meetingItem != null || taskItem != null || sharingItem != null || reportItem != null || noteItem != null)
                        return OUTLOOK_JOURNAL_SAVE_EXTENSIONS;
                    else if (distListItem != null)
                        return OUTLOOK_DISTLIST_SAVE_EXTENSIONS;
                    else
                        return null;


                }
            }

            public string[] saveDescriptions
            {
                get
                {
                    if (mailItem != null || postItem != null)
                        return OUTLOOK_DEFAULT_SAVE_DESCRIPTIONS;
                    else if (appointmentItem != null)
                        return OUTLOOK_APPOINTMENT_SAVE_DESCRIPTIONS;
                    else if (contactItem != null)
                        return OUTLOOK_CONTACT_SAVE_DESCRIPTIONS;
                    else if (journalItem != null || meetingItem != null || taskItem != null || sharingItem != null || reportItem != null || noteItem != null)
                        return OUTLOOK_JOURNAL_SAVE_DESCRIPTIONS;
                    else if (distListItem != null)
                        return OUTLOOK_DISTLIST_SAVE_DESCRIPTIONS;
                    else
                        return null;
                }
            }

            public int[] saveFormats
            {
                get
                {
                    if (mailItem != null || postItem != null)
                        return OUTLOOK_DEFAULT_SAVE_FORMATS;
                    else if (appointmentItem != null)
                        return OUTLOOK_APPOINTMENT_SAVE_FORMATS;
                    else if (contactItem != null)
                        return OUTLOOK_CONTACT_SAVE_FORMATS;
                    else if (journalItem != null || meetingItem != null || taskItem != null || sharingItem != null || reportItem != null || noteItem != null)
                        return OUTLOOK_JOURNAL_SAVE_FORMATS;
                    else if (distListItem != null)
                        return OUTLOOK_DISTLIST_SAVE_FORMATS;
                    else
                        return null;
                }
            }

            /// <summary>
            /// Returns 0 when no family matches. DoSaveItem never sees that case, because callers
            /// first check canSaveItem.
            /// </summary>
            public uint saveFormatDefault
            {
                get
                {
                    if (mailItem != null || postItem != null)
                        return OUTLOOK_DEFAULT_DEFAULT_FORMAT;
                    else if (appointmentItem != null)
                        return OUTLOOK_APPOINTMENT_DEFAULT_FORMAT;
                    else if (contactItem != null)
                        return OUTLOOK_CONTACT_DEFAULT_FORMAT;
                    else if (journalItem != null || meetingItem != null || taskItem != null || sharingItem != null || reportItem != null || noteItem != null)
                        return OUTLOOK_JOURNAL_DEFAULT_FORMAT;
                    else if (distListItem != null)
                    {
                        return OUTLOOK_DISTLIST_DEFAULT_FORMAT_14;
                    }
                    else
                        return 0;
                }
            }

        }

        /// <summary>
        /// List box entry for one Outlook attachment. The WinForms list box displays its ToString,
        /// which is the attachment's display name. Dispose releases the COM object.
        /// </summary>
        private class AttachmentItem : IDisposable
        {
            private Microsoft.Office.Interop.Outlook.Attachment m_attachment = null;

            public AttachmentItem(Microsoft.Office.Interop.Outlook.Attachment attachment)
            {
                m_attachment = attachment;
            }

            public Microsoft.Office.Interop.Outlook.Attachment Attachment
            {
                get
                {
                    return m_attachment;
                }
            }

            public override string ToString()
            {
                if (m_attachment == null)
                    return base.ToString();

                return m_attachment.DisplayName;

            }
            public void Dispose()
            {
                if (m_attachment != null)
                {
                    // Releases the runtime wrapper's hold on the COM attachment and clears the
                    // field. A second Dispose does nothing, and ToString afterwards falls back to
                    // the base text.
                    Marshal.ReleaseComObject(m_attachment);
                    m_attachment = null;
                }
            }

        }

        /// <summary>
        /// Lets the user choose attachments in a dialog, then saves each one as a new document. For
        /// each attachment it creates an ODMA id and names it, picks a target folder, saves, opens
        /// the local copy, writes the attachment bytes into it, saves it and checks it in silently.
        /// A cancel code or a failure to create the id stops the whole loop. Other per-attachment
        /// failures skip only that attachment.
        /// </summary>
        void DoSaveAttachments(Microsoft.Office.Interop.Outlook.Attachments attachments)
        {
            using (ScopesLogger logger = new ScopesLogger())
            {
                if (attachments == null)
                    return;

                PWOfficeAddInImpl.SaveAsMailItems dialog = new SaveAsMailItems();

                // Counter for attachments without a display name. The first unnamed one gets 1 and
                // the second gets 2, each formatted into the Untitled_Attachment text. The
                // generated name is written back to the Outlook attachment itself.
                uint numUntitled = 0;

                // Collecting attachments // For each have AttachmentItem created and added to listbox associated
                foreach (Microsoft.Office.Interop.Outlook.Attachment outlookAttachment in attachments)
                {
                    if (string.IsNullOrEmpty(outlookAttachment.DisplayName))
                        outlookAttachment.DisplayName = string.Format(PWOfficeAddinImpl.res.LocalizedStrings.Untitled_Attachment, ++numUntitled).ToString();

                    dialog.lbxAttachments.Items.Add(new AttachmentItem(outlookAttachment));

                }
               

                 // Select all items in listbox
                for (int i = 0; i < dialog.lbxAttachments.Items.Count; i++)
                    dialog.lbxAttachments.SetSelected(
                        i
                        , true);

                    //  Opening dialog:
                    if (DialogResult.OK == dialog.ShowDialog())
                    {
                        // Declared outside the loop, so once a folder is known for one attachment,
                        // later attachments reuse it and the last-saved lookup below is skipped.
                        string targetLocation = "";

                        RecordFeature("export attachment", "");

						// Iterating over selected attachments // Making folder ODM Id New Document // Save attachment to it // Checkin silently
                        foreach (AttachmentItem selectedAttachment in dialog.lbxAttachments.SelectedItems)
                        {
                            string documentOdmaId = "";
                            string newOdmaId = "";
                            // Here failure is detected by a thrown exception, not by an empty id.
                            // A silent attempt that throws is retried with the dialog. If that
                            // throws too, the loop ends and the remaining attachments are not
                            // saved.
                            if (null != ExceptionsHandler.RunInTryCatch(() => { newOdmaId = m_integrator.NewDocument(ODM_SILENT, "", selectedAttachment.Attachment.FileName); }))
                            {
                                if (null != ExceptionsHandler.RunInTryCatch(() => { newOdmaId = m_integrator.NewDocument(0, "", selectedAttachment.Attachment.FileName); }))
                                    break;
                            }

                            // The ODMA file name uses the attachment's DisplayName, while
                            // NewDocument above was given its FileName.
                            m_integrator.SetDocumentInfo(newOdmaId, OdmaDocumentInfoTypes.ODM_FILENAME, selectedAttachment.Attachment.DisplayName);

                            m_integrator.SetDocumentInfo(newOdmaId, OdmaDocumentInfoTypes.ODM_DESCRIPTION, PWOfficeAddinImpl.res.LocalizedStrings.Save_Message_Attachment_dialog_title);

                            // Implement last-saved folder feature on saving attachments
                            if (targetLocation.Length == 0)
                            {
                                // Sends "ODM_PW_LAST_SAVED_DOCID=" as a request key through the
                                // by-reference argument. If the reply is non-empty and differs
                                // from the key, it is treated as a document id, and that
                                // document's ODM_PATH becomes targetLocation. Any exception is
                                // ignored, and targetLocation stays empty.
                                if (null != ExceptionsHandler.RunInTryCatch(() =>
                                {

                                    string strLastSavedParam = "ODM_PW_LAST_SAVED_DOCID=";
                                    m_integrator.GetDocumentInfo(newOdmaId, OdmaDocumentInfoTypes.ODM_CUSTOM_PROPERTIES, ref strLastSavedParam);

                                    if (strLastSavedParam.Length != 0 && !strLastSavedParam.Equals("ODM_PW_LAST_SAVED_DOCID="))
                                        m_integrator.GetDocumentInfo(strLastSavedParam, OdmaDocumentInfoTypes.ODM_PATH, ref targetLocation);

                                }))
                                {

                                    // Do nothing
                                }
                            }
                            // A folder remembered from an earlier save overrides the lookup above
                            // and is also set as the new document's ODM_PATH.
                            if (m_recentTargetLocation.Length != 0)
                            {
                                targetLocation = m_recentTargetLocation;
                                m_integrator.SetDocumentInfo(newOdmaId, OdmaDocumentInfoTypes.ODM_PATH, targetLocation);
                            }

                            // A silent save needs both the default-names checkbox and a known
                            // folder. Without a folder, the save dialog is always shown.
                            bool silentSave = dialog.chkDefaultNames.Checked && targetLocation.Length > 0;

                            if (silentSave)
                                m_integrator.SetDocumentInfo(newOdmaId, OdmaDocumentInfoTypes.ODM_CUSTOM_PROPERTIES, "ODM_PW_CREATE_CHECKEDOUT=ON");

                            if (dialog.chkDefaultNames.Checked)
                                m_integrator.SetDocumentInfo(newOdmaId, OdmaDocumentInfoTypes.ODM_CUSTOM_PROPERTIES, "ODM_PW_USE_COMMENTS=OFF");

                            long ret = 0;
                            // A COMException's ErrorCode is masked to its low 16 bits to get the
                            // ODMA code. For example, a result ending in 0x0002 gives ret = 2,
                            // which is ODM_E_CANCEL. The type test is exact, so subclasses of
                            // COMException leave ret at 0. Errors are logged only for a dialog
                            // save that was not cancelled.
                            System.Exception ex = ExceptionsHandler.RunInTryCatch(() => { documentOdmaId = m_integrator.OdmaSaveAs(newOdmaId, silentSave ? 1 : 0); });
                            if (ex != null && typeof(COMException) == ex.GetType())
                            {
                                COMException ce = (COMException)ex;

                                ret = (ce.ErrorCode & 0xFFFF);

                                if (!silentSave && ODM_E_CANCEL != ret && ODM_E_APPSELECT != ret)
                                    ScopesLogger.WriteError("Save " + selectedAttachment.Attachment.FileName + (silentSave ? " silently" : " using dialog") + " with error: " + ret.ToString());


                            }

                            // A silent save that produced any non-zero code is retried once with
                            // the dialog. ret is reset first, so only the second attempt's code
                            // decides what follows.
                            if (0 != ret && silentSave)
                            {
                                ret = 0;
                                ex = ExceptionsHandler.RunInTryCatch(() => { documentOdmaId = m_integrator.OdmaSaveAs(newOdmaId, 0); });
                                if (ex != null && typeof(COMException) == ex.GetType())
                                {
                                    COMException ce = (COMException)ex;

                                    ret = (ce.ErrorCode & 0xFFFF);

                                    if (ODM_E_CANCEL != ret && ODM_E_APPSELECT != ret)
                                        ScopesLogger.WriteError("Save " + selectedAttachment.Attachment.FileName + " using dialog with error: " + ret.ToString());

                                }
                            }
                            // A cancel, or an application-select reply, from either attempt ends
                            // the whole loop, not just this attachment.
                            if (ODM_E_CANCEL == ret || ODM_E_APPSELECT == ret)
                            {
                                ScopesLogger.WriteInfo("User cancelled saving on " + selectedAttachment.Attachment.FileName);
                                break;
                            }

                            // No id was returned. The user is told which file failed, and the loop
                            // moves on to the next attachment.
                            if (string.IsNullOrEmpty(documentOdmaId))
                            {
                                MessageBox.Show(ParentWindow, String.Format(PWOfficeAddinImpl.res.LocalizedStrings.CannotExportAttachmentWarn, selectedAttachment.Attachment.FileName),
                                    PWOfficeAddinImpl.res.LocalizedStrings.PW_MessageBox_Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                continue;
                            }


                            string attachmentPath = "";
                            bool readOnly = false;
                            // Opening the new document gives the local path to write into. If
                            // opening throws and an id exists, the created document is looked up
                            // by id and deleted, and failures there are swallowed.
                            if (null != ExceptionsHandler.RunInTryCatch(() => { m_integrator.OpenDocument(documentOdmaId, out attachmentPath, ref readOnly); }))
                            {
                                if (!string.IsNullOrEmpty(documentOdmaId))
                                {
                                    ExceptionsHandler.RunInTryCatch(() =>
                                    {
                                        string path = m_integrator.GetDocumentPathByODMAId(documentOdmaId);
                                        m_integrator.DeleteDocument(path);
                                    });
                                }

                            }

                            // An attachment with no local path is skipped before anything is
                            // written.
                            if (attachmentPath.Length == 0)
                                continue;

                            // Writes the attachment's content over the opened local file. The
                            // following SaveDocument pushes it back through the integrator.
                            selectedAttachment.Attachment.SaveAsFile(attachmentPath);

                            if (null != ExceptionsHandler.RunInTryCatch(() => { m_integrator.SaveDocument(attachmentPath); }))
                                continue;

                            logger.ContextInfo("Attachment document saved: " + attachmentPath);

                            // Implement last-saved folder feature on saving attachments
                            if (null != ExceptionsHandler.RunInTryCatch(() => { m_integrator.GetDocumentInfo(documentOdmaId, OdmaDocumentInfoTypes.ODM_PATH, ref targetLocation); }))
                            {

                            }
                            m_recentTargetLocation = targetLocation;

                            // Perform check-in
                            if (null != ExceptionsHandler.RunInTryCatch(() => { m_integrator.SilentCheckin(attachmentPath, ""); }))
                            {

                            }
                        }
                    }

                // Runs whether or not the user pressed OK. Every list entry releases its COM
                // attachment, and then the dialog is disposed.
                foreach (AttachmentItem attItem in dialog.lbxAttachments.Items)
                    attItem.Dispose();
                dialog.Dispose();

            }
        }

        /// <summary>
        /// Asks the integrator for a file, with opening from local disk not offered. If a non-empty
        /// path comes back, that file is attached to the given collection. A throw from the dialog
        /// shows an error box and attaches nothing.
        /// </summary>
        void DoInsertAttachment(Microsoft.Office.Interop.Outlook.Attachments attachments)
        {
            using (ScopesLogger logger = new ScopesLogger())
            {
                if (attachments == null)
                    return;

                string path = "";
                bool cancelDefault = false;
                string dialogTitle = PWOfficeAddinImpl.res.LocalizedStrings.Insert_File_dialog_title;
                if (null != ExceptionsHandler.RunInTryCatch(() => { m_integrator.InsertFileDlgEx(ref path, ref cancelDefault, dialogTitle, ODMA_OPENDLG_NOOPENFROMDISK); }))
                {
                    MessageBox.Show(ParentWindow, PWOfficeAddinImpl.res.LocalizedStrings.Insert_operation_failed,
                        PWOfficeAddinImpl.res.LocalizedStrings.PW_MessageBox_Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                if (path != null && path.Length != 0)
                {
                    RecordFeature("insert", path);
                    // The three trailing optional arguments are passed as missing, so Outlook uses
                    // its default attachment type, position and display name.
                    attachments.Add(path, vtMissing, vtMissing, vtMissing);
                    logger.ContextInfo("Document inserted: " + path);
                }
            }
        }

        /// <summary>
        /// The base class handles the click first. Then the control id selects the Outlook-specific
        /// action, and ids not listed here do nothing further.
        /// </summary>
        public override void PWButtonClicked(IRibbonControl control)
        {
            using (new ScopesLogger())
            {
                base.PWButtonClicked(control);

                switch (control.Id)
                {
                    case "AttachmentsSaveToPW":
                        {
                            bool cancelDefault = false;
                            OnPWSaveAttachments(control, ref cancelDefault);
                        }
                        break;
                    case "AttachFileFromPW":
                        {
                            bool cancelDefault = false;
                            OnPWInsertDocument(control, ref cancelDefault);
                        }
                        break;
                    case "MailItemSaveToPW":
                        {
                            OnPWSaveMailItem(control);
                        }
                        break;
                    case "InsertPWMoniker":
                        {
                            OnInsertPWMoniker(control);
                        }
                        break;
                }

            }

        }

        protected override void UpdateRibbonCtls()
        {
            using (new ScopesLogger())
            {
                // Nothing happens when the parent returns no ribbon. Otherwise only
                // AttachmentsSaveToPW is invalidated, which makes Office call PWButtonEnabled for
                // it again.
                IRibbonUI outlookRibbon = m_parent.GetRibbonUI();

                if (outlookRibbon == null)
                    return;
                outlookRibbon.InvalidateControl("AttachmentsSaveToPW");
            }
        }

        /// <summary>
        /// A true answer from the base class wins, and GeneralDMSOFF disables everything else. The
        /// control's context is treated as the current inspector. AttachmentsSaveToPW needs an item
        /// that can have attachments and has at least one. MailItemSaveToPW is always enabled. The
        /// two insert buttons need only an item type that can hold attachments. Any other id is
        /// disabled.
        /// </summary>
        public override bool PWButtonEnabled(IRibbonControl control)
        {
            using (new ScopesLogger())
            {
                if (base.PWButtonEnabled(control))
                    return true;

                if (GeneralDMSOFF)
                    return false;

                switch (control.Id)
                {
                    case "AttachmentsSaveToPW":
                        {
                            Microsoft.Office.Interop.Outlook.Inspector inspector = (Microsoft.Office.Interop.Outlook.Inspector)control.Context;
                            if (inspector == null)
                                return false;

                            OutlookItemWrapper item = new OutlookItemWrapper(inspector);
                            if (!item.canHaveAttachments)
                                return false;

                            Microsoft.Office.Interop.Outlook.Attachments attachments = item.GetAttachments();
                            if (attachments == null || attachments.Count == 0)
                                return false;

                            return true;
                        }

                    case "MailItemSaveToPW":
                        {
                            return true;
                        }
                    case "AttachFileFromPW":
                    case "InsertPWMoniker":
                        {
                            Microsoft.Office.Interop.Outlook.Inspector inspector = (Microsoft.Office.Interop.Outlook.Inspector)control.Context;
                            if (inspector == null)
                                return false;

                            OutlookItemWrapper item = new OutlookItemWrapper(inspector);
                            if (!item.canHaveAttachments)
                                return false;

                            return true;
                        }
                }

                return false;
            }

        }

        protected void OnPWSaveAttachments(IRibbonControl control, ref bool cancelDefault)
        {
            using (new ScopesLogger())
            {
                // The context is cast to the concrete InspectorClass, unlike the other handlers,
                // which cast to the Inspector interface.
                InspectorClass inspector = (InspectorClass)control.Context;
                if (inspector == null)
                    return;

                OutlookItemWrapper item = new OutlookItemWrapper(inspector);
                Microsoft.Office.Interop.Outlook.Attachments attachments = item.GetAttachments();
                // An item with no attachments ends here, so the selection dialog never opens
                // empty.
                if (attachments == null || attachments.Count == 0)
                    return;

                DoSaveAttachments(attachments);
            }
        }

        protected void OnPWSaveAttachmentsFromExplorer(ExplorerClass explorer)
        {
            using (new ScopesLogger())
            {
                // Because the wrapper is built from the explorer, attachments are found only when
                // exactly one item is selected.
                OutlookItemWrapper item = new OutlookItemWrapper(explorer);
                Microsoft.Office.Interop.Outlook.Attachments attachments = item.GetAttachments();
                if (attachments != null && attachments.Count != 0)
                    DoSaveAttachments(attachments);
            }
        }

        protected void OnPWSaveMailItem(IRibbonControl control)
        {
            using (new ScopesLogger())
            {
                Inspector inspector = (Inspector)control.Context;
                if (inspector == null)
                    return;

                OutlookItemWrapper item = new OutlookItemWrapper(inspector);

                // The canSaveItem check guarantees that DoSaveItem gets non-null format tables.
                // Its result is not used here.
                if (!item.canSaveItem)
                    return;

                DoSaveItem(item);
            }
        }

        /// <summary>
        /// Lets the user pick a document read-only, with opening from local disk not offered. It
        /// then asks for the document's moniker and inserts it as a hyperlink at the cursor in the
        /// inspector's Word editor. The editor is taken before the dialog opens.
        /// </summary>
        protected void OnInsertPWMoniker(IRibbonControl control)
        {
            using (new ScopesLogger())
            {
                Inspector inspector = (Inspector)control.Context;
                if (inspector == null)
                    return;

                Microsoft.Office.Interop.Word.Document wordDocument = (Microsoft.Office.Interop.Word.Document)inspector.WordEditor;

                // documentMoniker starts as the request key "ODM_PW_MONIKER" and is replaced by
                // the integrator's reply through the by-reference argument. Both dialog flags are
                // added into one mask.
                string documentId = "", documentMoniker = "ODM_PW_MONIKER", dialogTitle = PWOfficeAddinImpl.res.LocalizedStrings.Insert_URL_dialog_title;

                if (null != ExceptionsHandler.RunInTryCatch(() =>
                {
                    m_integrator.SelectDocumentDlg(ref documentId, dialogTitle, ODMA_OPENDLG_NOOPENFROMDISK + ODMA_OPENDLG_READONLY);
                    m_integrator.GetDocumentInfo(documentId, OdmaDocumentInfoTypes.ODM_CUSTOM_PROPERTIES, ref documentMoniker);
                }))
                {
                    MessageBox.Show(ParentWindow, PWOfficeAddinImpl.res.LocalizedStrings.Insert_operation_failed,
                        PWOfficeAddinImpl.res.LocalizedStrings.PW_MessageBox_Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // An empty reply means no moniker, so nothing is inserted and no feature is
                // recorded.
                if (documentMoniker.Length == 0)
                    return;

                RecordFeature("insert URL", "");

                object anchor = "";
                object documentMonikerObject = documentMoniker;
                // The link is added on the current selection range, with the moniker as its
                // address. The same empty-string object is passed for the remaining optional
                // arguments.
                Microsoft.Office.Interop.Word.Hyperlink link =
                    wordDocument.Application.Selection.Range.Hyperlinks.Add(wordDocument.Application.Selection.Range, ref documentMonikerObject, ref anchor, ref anchor, ref anchor, ref anchor);
            }
        }

        protected void OnPWSaveItemFromExplorer(ExplorerClass explorer, ref bool cancelDefault)
        {
            using (new ScopesLogger())
            {
                // cancelDefault is reset to false, so the built-in Save As still runs when the
                // item cannot be saved. Otherwise the flag becomes DoSaveItem's result.
                cancelDefault = false;
                OutlookItemWrapper item = new OutlookItemWrapper(explorer);
                if (item != null && item.canSaveItem)
                    cancelDefault = DoSaveItem(item);


            }
        }

        protected override void OnPWInsertDocument(IRibbonControl control, ref bool cancelDefault)
        {
            using (new ScopesLogger())
            {
                Inspector inspector = (Inspector)control.Context;
                if (inspector == null)
                    return;

                OutlookItemWrapper item = new OutlookItemWrapper(inspector);
                Microsoft.Office.Interop.Outlook.Attachments attachments = item.GetAttachments();
                // An item type without an Attachments collection gives null here, and no insert
                // dialog is shown.
                if (attachments != null)
                    DoInsertAttachment(attachments);
            }
        }

        protected override bool IsPossibleToInsertObject()
        {
            // Always true, so the base class treats inserting as possible for every Outlook
            // window.
            return true;
        }

        /// <summary>
        /// Maps Office ribbon ids to customization markup taken from resources. Compose-style
        /// windows get "Microsoft_Outlook_Mail_Compose_16" and reading windows get
        /// "Microsoft_Outlook_Mail_Read_16". The two id lists do not overlap, so at most one
        /// assignment applies. Any other id returns the empty string.
        /// </summary>
        public override string CustomRibbonUI(string ribbonID)
        {
            using (new ScopesLogger())
            {

                string result = "";

                if ("Microsoft.Outlook.Mail.Compose" == ribbonID || "Microsoft.Outlook.Task" == ribbonID ||
                    "Microsoft.Outlook.Appointment" == ribbonID
                    || "Microsoft.Outlook.Contact" == ribbonID || "Microsoft.Outlook.Post.Compose" == ribbonID ||
                    "Microsoft.Outlook.MeetingRequest.Send" == ribbonID
                    || "Microsoft.Outlook.DistributionList" == ribbonID || "Microsoft.Outlook.Response.Compose" == ribbonID ||
                    "Microsoft.Outlook.Journal" == ribbonID || "Microsoft.Outlook.Sharing.Compose" == ribbonID)
                {
                    result = m_resManager.GetParsedString("Microsoft_Outlook_Mail_Compose_16");
                }

                if ("Microsoft.Outlook.Mail.Read" == ribbonID || "Microsoft.Outlook.MeetingRequest.Read" == ribbonID ||
                    "Microsoft.Outlook.Response.Read" == ribbonID
                    || "Microsoft.Outlook.Post.Read" == ribbonID || "Microsoft.Outlook.RSS" == ribbonID ||
                    "Microsoft.Outlook.Report" == ribbonID || "Microsoft.Outlook.Sharing.Read" == ribbonID)
                {
                    result = m_resManager.GetParsedString("Microsoft_Outlook_Mail_Read_16");
                }

                return result;
            }


        }

        protected override EventsProcessor.AppWindow ParentWindow
        {
            get
            {
                // With no active Outlook window, a handle of 0 is returned so message boxes still
                // have an owner value.
                if (m_application.ActiveWindow() == null)
                    return new EventsProcessor.AppWindow(0);

                // The active window object is cast to IWin32Window, and its handle is narrowed to
                // int for AppWindow.
                return new EventsProcessor.AppWindow((int)((IWin32Window)m_application.ActiveWindow()).Handle);
            }
        }

        protected override int GetOfficeVersion(string[] productSignatures)
        {
            // Signatures are checked in list order, and the first one that matches any pattern
            // decides the result. "OutlookRetail" cannot match "Outlook2021Retail" because the
            // year sits between the two words. For example, { "Outlook2019Volume", "OutlookRetail"
            // } gives 2019, while a list with no match falls through to the base class.
            foreach (string productSignature in productSignatures)
            {
                if (productSignature.Contains("Outlook2021Volume") ||
                    productSignature.Contains("Outlook2021Retail"))
                {
                    return 2021;
                }

                if (productSignature.Contains("Outlook2019Volume") ||
                    productSignature.Contains("Outlook2019Retail"))
                {
                    return 2019;
                }

                if (productSignature.Contains("OutlookRetail"))
                {
                    return 2016;
                }

            }

            return base.GetOfficeVersion(productSignatures);
        }

    }
}
