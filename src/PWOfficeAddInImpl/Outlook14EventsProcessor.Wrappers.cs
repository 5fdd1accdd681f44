/*
 * Each explorer wrapper adds itself to the shared static s_explorerWrappers, which keeps it and
 * its SelectionChange and Closed handlers reachable until the explorer closes; OnCloseExplorer
 * detaches both handlers and removes the wrapper from the list.
 */
using Microsoft.Office.Interop.Outlook;

namespace PWOfficeAddInImpl
{
    internal partial class Outlook14EventsProcessor
    {
        private partial class OutlookExplorerWrapper
        {
            public OutlookExplorerWrapper(ExplorerClass explorer, OfficeConnectorBase connector)
            {
                m_explorer = explorer;
                m_connector = connector;
                m_explorer.SelectionChange += OnSelectionChange;
                m_explorer.Closed += OnCloseExplorer;
                s_explorerWrappers.Add(this);
            }

            void OnCloseExplorer()
            {
                using (new ScopesLogger())
                {
                    m_explorer.SelectionChange -= OnSelectionChange;
                    m_explorer.Closed -= OnCloseExplorer;
                    s_explorerWrappers.Remove(this);
                }
            }
        }
    }
}
