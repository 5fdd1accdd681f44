// Temporary declaration-only placeholders so that method bodies bind while the Outlook stand-in is written; removed by it.
namespace Microsoft.Office.Interop.Outlook
{
    public class Application { }
    public class AppointmentItem { }
    public class Attachment { }
    public class Attachments { }
    public class ContactItem { }
    public class DistListItem { }
    public class DocumentItem { }
    public class Explorer { }
    public class ExplorerClass { }
    public class Explorers { }
    public class Inspector { }
    public class InspectorClass { }
    public class Inspectors { }
    public class JournalItem { }
    public class MailItem { }
    public class MeetingItem { }
    public class NoteItem { }
    public class PostItem { }
    public class RemoteItem { }
    public class ReportItem { }
    public class SharingItem { }
    public class StorageItem { }
    public class TaskItem { }
    public class TaskRequestAcceptItem { }
    public class TaskRequestDeclineItem { }
    public class TaskRequestItem { }
    public class TaskRequestUpdateItem { }
}
