/*
 * Wraps Outlook inspector and explorer COM objects so each wrapper follows the window it wraps.
 * Each constructor attaches handlers, and the Closed handler detaches them and raises
 * eventCloseInspector or eventCloseExplorer with the wrapper, so the owner can drop it.
 */
using Microsoft.Office.Interop.Outlook;

namespace PWOfficeAddInImpl
{
    partial class Outlook12EventsProcessor
    {
        public partial class OutlookInspectorWrapper
        {
            public OutlookInspectorWrapper(InspectorClass inspector)
            {
                m_inspector = inspector;
                m_inspector.Activated += OnActivateInspector;
                m_inspector.Closed += OnCloseInspector;
            }

            void OnCloseInspector()
            {
                using (new ScopesLogger())
                {
                    // Detaching both handlers first means no Activated or Closed event reaches
                    // this wrapper after close; the null check avoids a NullReferenceException
                    // when nobody listens.
                    m_inspector.Activated -= OnActivateInspector;
                    m_inspector.Closed -= OnCloseInspector;
                    if (eventCloseInspector != null)
                        eventCloseInspector(this);
                }
            }
        }

        private partial class OutlookExplorerWrapper
        {
            public OutlookExplorerWrapper(ExplorerClass explorer, ResourceManager resManager)
            {
                m_explorer = explorer;
                m_explorer.Closed += OnCloseExplorer;
            }

            void OnCloseExplorer()
            {
                using (new ScopesLogger())
                {
                    m_explorer.Closed -= OnCloseExplorer;
                    if (eventCloseExplorer != null)
                        eventCloseExplorer(this);
                }
            }
        }
    }
}
