// Temporary declaration-only placeholders so that method bodies bind while the PowerPoint stand-in is written; removed by it.
namespace Microsoft.Office.Interop.PowerPoint
{
    public class Application { }
    public class DocumentWindow { }
    public class EApplication_PresentationBeforeSaveEventHandler { }
    public class EApplication_PresentationCloseEventHandler { }
    public class EApplication_PresentationSaveEventHandler { }
    public class EApplication_WindowActivateEventHandler { }
    public class PpSaveAsFileType { }
    public class Presentation { }
}
