/*
 * Extends the Outlook 12 events processor for newer Outlook explorer windows. It stores the
 * Outlook application object at startup and serves separate ribbon markup for the main explorer.
 * Each new explorer is wrapped in an OutlookExplorerWrapper, whose selection handler refreshes the
 * two save buttons. Enabled and click callbacks are answered here when the control's context is an
 * explorer; other contexts go to the base class. Product signatures are mapped to a version number
 * before falling back to the base mapping.
 */
using System;

using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using System.Xml.Serialization;


using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Outlook = Microsoft.Office.Interop.Outlook;

#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member

namespace PWOfficeAddInImpl
{
    /// <summary>
    /// Provides memebers for setting initial parameters 
    /// </summary>
    internal partial class Outlook14EventsProcessor : Outlook12EventsProcessor
    {
        protected override void InitializeApplication(object officeApplication)
        {
            using (new ScopesLogger())
            {
                // The pattern match both casts and null-checks, so a null or non-Outlook object
                // throws and m_application is only ever set to an Outlook.Application.
                if (!(officeApplication is Outlook.Application outlookApplication))
                    throw new EventsProcessorInitializationException("Could not cast officeApplication to Outlook.Application");
                this.m_application = outlookApplication;
            }
        }

        public override string CustomRibbonUI(string ribbonID)
        {
            using (new ScopesLogger())
            {
                // Only the main explorer ribbon gets the Outlook 16 markup from resources; every
                // other ribbon ID keeps the base markup.
                if (ribbonID == "Microsoft.Outlook.Explorer")
                {
                    return m_resManager.GetParsedString("Microsoft_Outlook_16_Explorer");
                }
                return base.CustomRibbonUI(ribbonID);
            }
        }

        protected override void OnNewExplorer(Microsoft.Office.Interop.Outlook.Explorer explorer)
        {
            using (new ScopesLogger())
            {
                ExplorerClass explorerClass = (ExplorerClass)explorer;
                if (explorerClass != null)
                    new OutlookExplorerWrapper(explorerClass, this.m_parent);
            }
        }


        private partial class OutlookExplorerWrapper
        {
            private ExplorerClass m_explorer;
            private OfficeConnectorBase m_connector;

            void OnSelectionChange()
            {
                using (new ScopesLogger())
                {
                    // Without a connector or ribbon there is nothing to refresh, so the selection
                    // change is ignored.
                    IRibbonUI ribbonUI = m_connector?.GetRibbonUI();
                    if (ribbonUI != null)
                    {
                        // Invalidating these IDs makes Office query their callbacks again, so the
                        // buttons follow the newly selected item.
                        ribbonUI.InvalidateControl("AttachmentsSaveToPW");
                        ribbonUI.InvalidateControl("MailItemSaveToPW");
                    }
                }
            }

            // static logic
            static List<OutlookExplorerWrapper> s_explorerWrappers = new List<OutlookExplorerWrapper>();
        }

        public override bool PWButtonEnabled(IRibbonControl control)
        {
            using (new ScopesLogger())
            {
                // Non-explorer contexts are handled by the base processor.
                if (!(control.Context is Outlook.Explorer))
                    return base.PWButtonEnabled(control);
                ExplorerClass explorer = (ExplorerClass)control.Context;
                if (explorer == null)
                    return false;

                // When GeneralDMSOFF is set, both buttons stay disabled whatever is selected.
                if (GeneralDMSOFF)
                    return false;

                switch (control.Id)
                {
                    case "AttachmentsSaveToPW":
                        {
                            // Enabled only if the selected item has at least one attachment; null
                            // attachments or a count of 0 fall through to the final false.
                            OutlookItemWrapper item = new OutlookItemWrapper(explorer);
                            Outlook.Attachments attachments = item.GetAttachments();
                            if (attachments != null)
                                return (0 < attachments.Count);
                        }
                        break;
                    case "MailItemSaveToPW":
                        {
                            OutlookItemWrapper item = new OutlookItemWrapper(explorer);
                            return item.canSaveItem;
                        }
                }
                // Unknown control IDs and items without attachments end up disabled.
                return false;
            }
        }

        public override void PWButtonClicked(IRibbonControl control)
        {
            using (new ScopesLogger())
            {
                if (!(control.Context is Outlook.Explorer))
                {
                    base.PWButtonClicked(control);
                    return;
                }

                switch (control.Id)
                {
                    case "AttachmentsSaveToPW":
                        OnPWSaveAttachmentsFromExplorer((ExplorerClass)control.Context);
                        break;
                    case "MailItemSaveToPW":
                        {
                            // The success flag is required by the ref parameter, but its result is
                            // not used here.
                            bool success = false;
                            OnPWSaveItemFromExplorer((ExplorerClass)control.Context, ref success);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Signatures are checked in array order, and the first one matching any pattern decides.
        /// For ["OutlookRetail", "Outlook2021Retail"], the result is 2016, because
        /// "Outlook2021Retail" does not contain "OutlookRetail" and the first element matches
        /// first.
        /// </summary>
        protected override int GetOfficeVersion(string[] productSignatures)
        {
            foreach (var signature in productSignatures)
            {
                if (signature.Contains("Outlook2021Volume") || signature.Contains("Outlook2021Retail"))
                    return 2021;

                if (signature.Contains("Outlook2019Volume") || signature.Contains("Outlook2019Retail"))
                    return 2019;

                if (signature.Contains("OutlookRetail"))
                    return 2016;
            }
            // No signature matched a known pattern, so the base mapping decides.
            return base.GetOfficeVersion(productSignatures);
        }

    }
}
