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
            }
        }

        private partial class OutlookExplorerWrapper
        {
            public OutlookExplorerWrapper(ExplorerClass explorer, ResourceManager resManager)
            {
                m_explorer = explorer;
            }
        }
    }
}
