/*
 * Drives the add-in inside a hosted Outlook: items are received, composed or shown in the current
 * folder, ribbon buttons are pressed, and the DMS dialogs take their replies from the integrator's
 * queued Answers. Results are read back from the store, the check-out state and the usage log kept
 * by AddInTest. The helpers reach the item of the active inspector or explorer, write files to
 * attach, and read the add-in's own localized strings. Several presses end in an ArgumentException
 * after their work is done, so those tests assert the throw first and check the store afterwards.
 */
using System;
using System.IO;
using System.Linq;
using Host;
using Microsoft.Office.Interop.Outlook;
using Xunit;

namespace PWOfficeAddIn.Tests
{
    public class OutlookTests : AddInTest
    {
        static Application Outlook(OfficeHost host) { return host.App<Application>(); }

        static AttachableItem Item(OfficeHost host)
        {
            object window = Outlook(host).ActiveWindow();
            // An inspector yields its current item; otherwise the first item of the explorer's
            // selection is taken, since Outlook collections start at 1. Either way the cast throws
            // unless the item is an AttachableItem.
            return (AttachableItem)(window is InspectorClass inspector ? inspector.CurrentItem : ((ExplorerClass)window).Selection[1]);
        }

        /// <summary>A file outside the store's documents, for attaching.</summary>
        string File(string name, string content)
        {
            // Files go under the store's ".files" folder. The leading dot keeps them out of the
            // last test's store listing, which skips every path containing a separator followed by
            // a dot.
            string path = Path.Combine(Store, ".files", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, content);
            return path;
        }

        static string Localized(string key)
        {
            // Reads the key from the add-in's LocalizedStrings resources, so expected names match
            // the text the add-in builds itself.
            return new System.Resources.ResourceManager("PWOfficeAddInImpl.res.LocalizedStrings", typeof(PWOfficeAddInImpl.SaveAsMailItems).Assembly).GetString(key);
        }

        [Fact]
        public void TheOpenItemIsExportedInItsDefaultFormat()
        {
            var host = Load("outlook");
            // The received item is given as type, subject and body, separated by bars.
            host.Receive("MailItem|Q1: figures?|The figures are in.");
            // An answer ending in "/" names only a folder, so the add-in picks the file name, here
            // from the subject.
            host.Integrator.Answers.Enqueue("Mail/");
            host.Press("MailItemSaveToPW");
            // The expected name shows the subject's colon and question mark replaced by
            // underscores, and .msg following from the default olMSGUnicode format.
            string stored = Stored("Mail/Q1_ figures_.msg");
            Assert.StartsWith("Item: MailItem\r\nFormat: " + OlSaveAsType.olMSGUnicode + "\r\nSubject: Q1: figures?", stored);
            Assert.EndsWith("The figures are in.", stored);
            Assert.False(CheckedOut("Mail/Q1_ figures_.msg"));
            // The usage line ends with the action and the working copy path, separated by tabs.
            Assert.Contains(Usage(), l => l.EndsWith("\texport\t" + WorkingCopy("Mail/Q1_ figures_.msg")));
        }

        [Fact]
        public void TheSelectedAppointmentIsExportedAsICalendarAfterTheAttachmentWarning()
        {
            var host = Load("outlook");
            host.Folder("AppointmentItem|Review|Room 4");
            // Attaching a file brings up the attachment warning. The export that follows must not
            // contain the attachment.
            host.AttachFile(File("agenda.txt", "Agenda"));
            // The .ics extension of the answer selects the iCalendar format.
            host.Integrator.Answers.Enqueue("Calendar/review.ics");
            host.Press("MailItemSaveToPW");
            string stored = Stored("Calendar/review.ics");
            Assert.Contains("Format: " + OlSaveAsType.olICal, stored);
            Assert.DoesNotContain("agenda.txt", stored);
            Assert.False(CheckedOut("Calendar/review.ics"));
        }

        [Fact]
        public void AFormatTheItemRefusesFallsBackToPlainText()
        {
            var host = Load("outlook");
            host.Folder("NoteItem|Idea|Ask for the figures");
            // A note cannot be saved as a template, so the stored file keeps the chosen name but
            // holds plain text.
            host.Integrator.Answers.Enqueue("Notes/idea.oft");
            host.Press("MailItemSaveToPW");
            Assert.Contains("Format: " + OlSaveAsType.olTXT, Stored("Notes/idea.oft"));
            Assert.False(CheckedOut("Notes/idea.oft"));
        }

        [Fact]
        public void TheChosenAttachmentsBecomeDmsDocumentsUnderTheirNames()
        {
            var host = Load("outlook");
            host.Receive("MailItem|Plans");
            host.AttachFile(File("agenda.txt", "Agenda"));
            // The trailing bar leaves the second attachment without a usable name, so it is stored
            // under the localized untitled name numbered 1.
            host.AttachFile(File("scan.pdf", "Scan") + "|");
            // An empty pick chooses every attachment.
            host.Pick("");
            host.Integrator.Answers.Enqueue("Mail/");
            // The attachments are saved; then Mono refuses the release of the first attachment.
            Assert.Throws<ArgumentException>(() => host.Press("AttachmentsSaveToPW"));
            // Formats the localized pattern with 1, giving the name expected for the first
            // attachment without a name.
            string untitled = string.Format(Localized("Untitled_Attachment"), 1);
            Assert.Equal("Agenda", Stored("Mail/agenda.txt"));
            Assert.Equal("Scan", Stored("Mail/" + untitled));
            Assert.False(CheckedOut("Mail/agenda.txt") || CheckedOut("Mail/" + untitled));
            Assert.Contains(Usage(), l => l.EndsWith("\texport attachment"));
        }

        [Fact]
        public void OnlyTheAttachmentsPickedInTheExplorerAreSaved()
        {
            var host = Load("outlook");
            host.Folder("MailItem|Plans");
            host.AttachFile(File("agenda.txt", "Agenda"));
            host.AttachFile(File("scan.pdf", "Scan"));
            // Only scan.pdf is picked; agenda.txt must stay out of the store.
            host.Pick("scan.pdf");
            host.Integrator.Answers.Enqueue("Mail/");
            Assert.Throws<ArgumentException>(() => host.Press("AttachmentsSaveToPW"));
            Assert.Equal("Scan", Stored("Mail/scan.pdf"));
            Assert.False(System.IO.File.Exists(Path.Combine(Store, "Mail", "agenda.txt")));
        }

        [Fact]
        public void ADmsDocumentIsAttachedToTheItemBeingComposed()
        {
            var host = Load("outlook");
            AddDocument("Reports/q1.docx", "Figures");
            host.Compose("MailItem|Q1");
            host.Integrator.Answers.Enqueue("Reports/q1.docx");
            host.Press("AttachFileFromPW");
            // Single fails unless exactly one attachment was added.
            Attachment attachment = Item(host).Attachments.Cast<Attachment>().Single();
            string copy = Path.Combine(Store, ".files", "copy");
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            // Copies the attachment's content under ".files" so it can be compared without
            // creating a store document.
            attachment.SaveAsFile(copy);
            Assert.Equal("q1.docx", attachment.FileName);
            Assert.Equal("Figures", System.IO.File.ReadAllText(copy));
            Assert.Contains(Usage(), l => l.Contains("\tinsert\t" + WorkingCopy("Reports/q1.docx")));
        }

        [Fact]
        public void ADmsLinkIsInsertedIntoTheBody()
        {
            var host = Load("outlook");
            AddDocument("Reports/q1.docx", "Figures");
            host.Compose("MailItem|Q1|See ");
            host.Integrator.Answers.Enqueue("Reports/q1.docx");
            host.Press("InsertPWMoniker");
            // The link is the document's ODM_PW_MONIKER property, appended directly after the
            // body's existing text.
            string moniker = Property(host, "Reports/q1.docx", "ODM_PW_MONIKER");
            Assert.Equal("See " + moniker, Item(host).Body);
            Assert.Contains(Usage(), l => l.EndsWith("\tinsert URL"));
        }

        [Fact]
        public void TheExplorerButtonsFollowTheSelection()
        {
            var host = Load("outlook");
            host.Folder("MailItem|Plans");
            // One selected mail without attachments: the item can be saved, but its attachments
            // cannot.
            Assert.Equal(new object[] { true, false }, new[] { host.State("MailItemSaveToPW"), host.State("AttachmentsSaveToPW") });
            host.AttachFile(File("agenda.txt", "Agenda"));
            Assert.Equal(true, host.State("AttachmentsSaveToPW"));
            host.Ribbon.Invalidated.Clear();
            // A semicolon separates two selected items. The change invalidates both buttons in the
            // order shown, and both turn off because each needs a single item.
            host.Folder("MailItem|a;MailItem|b");
            Assert.Equal(new[] { "AttachmentsSaveToPW", "MailItemSaveToPW" }, host.Ribbon.Invalidated);
            Assert.Equal(new object[] { false, false }, new[] { host.State("MailItemSaveToPW"), host.State("AttachmentsSaveToPW") });
            // A DocumentItem is not offered for export.
            host.Folder("DocumentItem|Form");
            Assert.Equal(false, host.State("MailItemSaveToPW"));
        }

        [Fact]
        public void EachWindowGetsItsRibbonAndItsButtonsFollowItsItem()
        {
            var host = Load("outlook");
            Assert.Contains("AttachmentsSaveToPW", host.Ribbons["Microsoft.Outlook.Explorer"].ToString());
            // Inspector ribbon IDs get their own XML, while an unknown ID gets an empty string.
            Assert.Contains("MailItemSaveToPW", host.LoadRibbon("Microsoft.Outlook.Mail.Read"));
            Assert.Contains("InsertPWMoniker", host.LoadRibbon("Microsoft.Outlook.Appointment"));
            Assert.Equal("", host.Connector.GetCustomUI("Microsoft.Outlook.Unknown"));
            host.Receive("MailItem|Plans");
            Assert.Equal(false, host.State("AttachmentsSaveToPW"));
            host.AttachFile(File("agenda.txt", "Agenda"));
            host.Ribbon.Invalidated.Clear();
            // Activating the received item's inspector makes the add-in re-check only
            // AttachmentsSaveToPW, which turns on because the item now has an attachment.
            Outlook(host).Inspectors[1].Activate();
            Assert.Equal(new[] { "AttachmentsSaveToPW" }, host.Ribbon.Invalidated);
            Assert.Equal(true, host.State("AttachmentsSaveToPW"));
            host.Compose("DistListItem|Team");
            // A distribution list being composed accepts neither an attached DMS file nor a link.
            Assert.Equal(new object[] { false, false }, new[] { host.State("AttachFileFromPW"), host.State("InsertPWMoniker") });
            // A DMS document counts as always open in Outlook, so the user can't switch the integration.
            Assert.Equal(false, host.State("PWIntegrationSwitch"));
        }

        [Fact]
        public void TheAdministratorsSwitchDisablesTheButtonsAndTheAddInUnloads()
        {
            // RunHost runs a host in a process of its own with DMS_GENERAL_OFF=1 set and returns
            // its output. Its arguments select an item, read a state and show a control.
            string output = RunHost("outlook \"folder:MailItem|Plans\" state:MailItemSaveToPW show:PWAdminOff", "DMS_GENERAL_OFF=1");
            Assert.Contains("state:MailItemSaveToPW -> False", output);
            Assert.Contains("PWAdminOff Visible: True", output);
            Assert.Contains("The add-in was unloaded.", output);
        }

        [Fact]
        public void CancelledDialogsAndAnItemWithoutAttachmentsChangeNothing()
        {
            var host = Load("outlook");
            host.Receive("MailItem|Plans");
            // With no attachments and no queued answer, both presses must return without doing
            // anything.
            host.Press("AttachmentsSaveToPW");
            host.Press("MailItemSaveToPW");
            host.AttachFile(File("agenda.txt", "Agenda"));
            // "cancel" dismisses the attachment choice. The press still ends in the same
            // exception, but nothing is stored.
            host.Pick("cancel");
            Assert.Throws<ArgumentException>(() => host.Press("AttachmentsSaveToPW"));
            host.Pick("");
            Assert.Throws<ArgumentException>(() => host.Press("AttachmentsSaveToPW"));
            host.Compose("MailItem|Q1|See ");
            host.Press("InsertPWMoniker");
            Assert.Equal("See ", Item(host).Body);
            // Only files inside dot-named folders may exist, so no store document was written.
            Assert.Empty(Directory.GetFiles(Store, "*", SearchOption.AllDirectories).Where(f => !f.Contains(Path.DirectorySeparatorChar + ".")));
            // Neither an item export nor a link insertion may appear in the usage log.
            Assert.DoesNotContain(Usage(), l => l.Contains("\texport\t") || l.EndsWith("\tinsert URL"));
        }
    }
}
