// Temporary declaration-only placeholders so that method bodies bind while the Visio stand-in is written; removed by it.
namespace Microsoft.Office.Interop.Visio
{
    public class Application { }
    public class Document { }
    public class EApplication_BeforeDocumentCloseEventHandler { }
    public class EApplication_BeforeDocumentSaveAsEventHandler { }
    public class EApplication_BeforeDocumentSaveEventHandler { }
    public class EApplication_WindowActivatedEventHandler { }
    public class Window { }
    public class Style { }
}
