// Temporary declaration-only placeholders so that method bodies bind while the MSProject stand-in is written; removed by it.
namespace Microsoft.Office.Interop.MSProject
{
    public class Application { }
    public class EventInfo { }
    public class Project { }
    public class Window { }
    public class _EProjectApp2_ApplicationBeforeCloseEventHandler { }
    public class _EProjectApp2_ProjectBeforeCloseEventHandler { }
    public class _EProjectApp2_ProjectBeforeSaveEventHandler { }
    public class _EProjectApp2_WindowActivateEventHandler { }
}
