// Temporary declaration-only placeholders so that method bodies bind while the Excel stand-in is written; removed by it.
namespace Microsoft.Office.Interop.Excel
{
    public class AppEvents_WindowActivateEventHandler { }
    public class AppEvents_WorkbookActivateEventHandler { }
    public class AppEvents_WorkbookBeforeCloseEventHandler { }
    public class AppEvents_WorkbookBeforeSaveEventHandler { }
    public class AppEvents_WorkbookDeactivateEventHandler { }
    public class Application { }
    public class Window { }
    public class Workbook { }
}
