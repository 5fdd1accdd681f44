/*
 * Loads Visio into the example host with the add-in and runs the open, save, Save As, export,
 * close, properties, insert and switch jobs against Visio's object model. Open adds a drawing to
 * the store, loads a fresh host, queues a DMS answer and opens it from the ribbon, returning that
 * host for the test. Active reads the document that the asserts inspect. Visio's ReadOnly is a
 * number, and a read-only drawing reads -1. Results that only appear after a close or check-in are
 * awaited with Until, and its boolean result is asserted.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Host;
using pwintegrator.Interop;
using Xunit;
using Visio = Microsoft.Office.Interop.Visio;

namespace PWOfficeAddIn.Tests
{
    /// <summary>The Visio jobs, run as Office runs them through the add-in's ribbon and Visio's events.</summary>
    public class VisioTests : AddInTest
    {
        /// <summary>Visio with the add-in loaded and a drawing of the store opened from the ribbon.</summary>
        OfficeHost Open(string answer = "Plans/site.vsdx")
        {
            // site.vsdx is always added, even when the answer differs, such as the "|ro" variant.
            AddDocument("Plans/site.vsdx", "shapes");
            OfficeHost host = Load("visio");
            host.Integrator.Answers.Enqueue(answer);
            // True means the add-in took FileOpen over from Visio.
            Assert.True((bool)host.Click("FileOpen"));
            return host;
        }

        static Visio.Document Active(OfficeHost host) { return host.App<Visio.Application>().ActiveDocument; }

        [Fact]
        public void OpenFromTheRibbonChecksTheDrawingOutAndListsItAsRecent()
        {
            OfficeHost host = Open();
            Assert.Equal(WorkingCopy("Plans/site.vsdx"), Active(host).FullName);
            Assert.Equal("shapes", Active(host).Text);
            Assert.True(CheckedOut("Plans/site.vsdx"));
            // The usage log names the product as "PW MS Visio.16", then the action and the working
            // copy, separated by tabs.
            Assert.Contains("PW MS Visio.16\topen\t" + WorkingCopy("Plans/site.vsdx"), Usage());
            Assert.Contains("site.vsdx", (string)host.Click("PWMRUdynMenu"));
        }

        [Fact]
        public void DdeOpensReadOnlyAndRefusesToOpenThatDrawingForEditing()
        {
            AddDocument("Plans/site.vsdx", "shapes");
            OfficeHost host = Load("visio");
            // True asks for a read-only open, so the drawing reads -1 and is not checked out.
            host.Integrator.RequestOpen(PWIntegratorClass.IdOf("Plans/site.vsdx"), true);
            Assert.Equal(-1, Active(host).ReadOnly);
            Assert.False(CheckedOut("Plans/site.vsdx"));

            // Asking for the same drawing for editing is refused with a message, and it stays
            // read-only and unchecked.
            host.Integrator.RequestOpen(PWIntegratorClass.IdOf("Plans/site.vsdx"), false);
            Assert.Contains(host.Messages, m => m.Contains("already open read-only"));
            Assert.Equal(-1, Active(host).ReadOnly);
            Assert.False(CheckedOut("Plans/site.vsdx"));
        }

        [Fact]
        public void RecentListAndBackstageReopenAClosedDrawing()
        {
            OfficeHost host = Open();
            host.Click("FileClose");
            // Check-in after a close is not immediate, so the test waits for it before reopening.
            Assert.True(Until(host, () => !CheckedOut("Plans/site.vsdx")));

            host.Click("PWMRUdynMenu");
            host.Click("MRUItem_0");
            Assert.Equal(WorkingCopy("Plans/site.vsdx"), Active(host).FullName);
            Assert.True(CheckedOut("Plans/site.vsdx"));

            host.Click("FileClose");
            Assert.True(Until(host, () => !CheckedOut("Plans/site.vsdx")));
            // After the second close, the backstage item itm_1 carries the drawing's name and
            // reopens it.
            Assert.Equal("site.vsdx", host.Get("itm_1", "getLabel"));
            host.Click("itm_1");
            Assert.Equal(WorkingCopy("Plans/site.vsdx"), Active(host).FullName);
        }

        [Fact]
        public void SaveWritesTheDrawingIntoTheStore()
        {
            OfficeHost host = Open();
            Active(host).Text += " and more";
            // False leaves the save to Visio, and the store is updated once the add-in reports it.
            Assert.False((bool)host.Click("FileSave"));
            Assert.True(Until(host, () => Stored("Plans/site.vsdx") == "shapes and more"));
            Assert.True(CheckedOut("Plans/site.vsdx"));
        }

        [Fact]
        public void AReadOnlyDrawingIsSavedAsANewDocumentOnlyWhenConfirmed()
        {
            OfficeHost host = Open("Plans/site.vsdx|ro");
            Active(host).Text += "+mine";
            host.Integrator.Answers.Enqueue("Plans/mine.vsdx");
            Assert.True((bool)host.Click("FileSave"));
            // No reply is queued, so the read-only prompt ends in No and mine.vsdx is not created.
            // The queued answer therefore stays unused.
            Assert.Contains(host.Messages, m => m.Contains("site.vsdx is open read-only") && m.EndsWith("No"));
            Assert.False(File.Exists(Path.Combine(Store, "Plans/mine.vsdx")));

            // With Yes, the save uses the answer still waiting from before, moving the drawing to
            // mine.vsdx while site.vsdx keeps its content.
            host.Replies.Enqueue(DialogResult.Yes);
            Assert.True((bool)host.Click("FileSave"));
            Assert.Equal(WorkingCopy("Plans/mine.vsdx"), Active(host).FullName);
            Assert.Equal("shapes+mine", Stored("Plans/mine.vsdx"));
            Assert.Equal("shapes", Stored("Plans/site.vsdx"));
        }

        [Fact]
        public void SaveAsStoresVisioFormatsAndExportsPictures()
        {
            OfficeHost host = Open();
            Active(host).Text += "+x";
            // Saving as a stencil (.vssx) moves the drawing, and the original is checked in
            // unchanged.
            host.Integrator.Answers.Enqueue("Plans/parts.vssx");
            Assert.True((bool)host.Click("FileSaveAs"));
            Assert.Equal(WorkingCopy("Plans/parts.vssx"), Active(host).FullName);
            Assert.Equal("shapes+x", Stored("Plans/parts.vssx"));
            // The original is checked in unchanged and freed.
            Assert.True(Until(host, () => !CheckedOut("Plans/site.vsdx")));
            Assert.Equal("shapes", Stored("Plans/site.vsdx"));

            // A .png answer exports a picture of the page instead of moving the drawing. The
            // export is checked in, and parts.vssx stays active and checked out.
            host.Integrator.Answers.Enqueue("Plans/parts.png");
            host.Click("PWSaveAsDocument");
            Assert.Equal("Page-1 of parts.vssx: shapes+x", Stored("Plans/parts.png"));
            Assert.True(Until(host, () => !CheckedOut("Plans/parts.png")));
            Assert.Equal(WorkingCopy("Plans/parts.vssx"), Active(host).FullName);
            Assert.True(CheckedOut("Plans/parts.vssx"));
        }

        [Fact]
        public void ShortcutsRunTheCommandsThroughTheMenuButtons()
        {
            Assert.Equal(WorkingCopy("Plans/o.vsdx"), Active(Shortcut("visio", "Ctrl+O", "Plans/o.vsdx")).FullName);
            // The shortcut-opened drawing holds "Tasks", so Ctrl+S and F12 with " B" appended
            // store "Tasks B".
            Shortcut("visio", "Ctrl+S", "Plans/s.vsdx", " B");
            Assert.Equal("Tasks B", Stored("Plans/s.vsdx"));
            Assert.Equal(WorkingCopy("Plans/a2.vsdx"), Active(Shortcut("visio", "F12", "Plans/a.vsdx", " B", "Plans/a2.vsdx")).FullName);
            Assert.Equal("Tasks B", Stored("Plans/a2.vsdx"));
        }

        [Fact]
        public void CloseAfterASaveChecksTheDrawingInAndFreesIt()
        {
            // Answered No, the change is dropped and the drawing is checked in all the same.
            OfficeHost host = Open();
            Active(host).Text += "+0";
            // Answering No at close drops the edit but still checks the drawing in.
            host.Replies.Enqueue(DialogResult.No);
            host.Click("FileClose");
            Assert.True(Until(host, () => !CheckedOut("Plans/site.vsdx")));
            Assert.Equal("shapes", Stored("Plans/site.vsdx"));

            host.Integrator.Answers.Enqueue("Plans/site.vsdx");
            host.Click("FileOpen");
            Active(host).Text += "+1";
            host.Click("FileSave");
            Active(host).Text += "+2";
            host.Replies.Enqueue(DialogResult.Yes);
            // Yes at close saves "+2" after the earlier "+1". The close returns false, leaves no
            // document and stores "shapes+1+2".
            Assert.False((bool)host.Click("FileClose"));
            Assert.Empty(host.Documents());
            Assert.True(Until(host, () => !CheckedOut("Plans/site.vsdx")));
            Assert.Equal("shapes+1+2", Stored("Plans/site.vsdx"));
        }

        [Fact]
        public void ANewDrawingIsSavedIntoTheDms()
        {
            OfficeHost host = Load("visio");
            var visio = host.App<Visio.Application>();
            Assert.False((bool)host.Click("FileNew"));
            Active(host).Text = "new";
            // PromptForSummary is set, and the DMS save then runs exactly one Visio command, the
            // one recorded as 1009.
            visio.PromptForSummary = 1;
            // A folder-only answer takes the file name from the drawing's name, giving
            // Drawing1.vsdx.
            host.Integrator.Answers.Enqueue("Plans/");
            host.Click("PWSaveAsDocument");
            Assert.Equal(WorkingCopy("Plans/Drawing1.vsdx"), Active(host).FullName);
            Assert.Equal("new", Stored("Plans/Drawing1.vsdx"));
            Assert.True(CheckedOut("Plans/Drawing1.vsdx"));
            Assert.Equal(new short[] { 1009 }, visio.CommandsRun);
        }

        [Fact]
        public void PropertiesAreEditedForTheActiveDmsDrawingOnly()
        {
            AddDocument("Plans/site.vsdx", "shapes");
            OfficeHost host = Load("visio");
            host.Click("FileNew");
            // Properties is enabled only while the active drawing comes from the DMS.
            Assert.False((bool)host.Get("PWDocumentProperties", "getEnabled"));

            host.Integrator.Answers.Enqueue("Plans/site.vsdx");
            host.Click("FileOpen");
            Assert.True((bool)host.Get("PWDocumentProperties", "getEnabled"));
            host.Integrator.Answers.Enqueue("STATUS=Draft");
            host.Click("PWDocumentProperties");
            string status = Property(host, "Plans/site.vsdx", "STATUS");
            Assert.Equal("Draft", status);
        }

        [Fact]
        public void PicturesAndObjectsAreInsertedFromTheDms()
        {
            AddDocument("Images/logo.png", "logo");
            AddDocument("Plans/parts.vssx", "stencil");
            OfficeHost host = Load("visio");
            // The insert buttons are disabled with no drawing open and enabled once one exists.
            Assert.False((bool)host.Get("InsertPictureFromPW", "getEnabled"));
            host.Click("FileNew");
            Assert.True((bool)host.Get("InsertPictureFromPW", "getEnabled"));

            host.Integrator.Answers.Enqueue("Images/logo.png");
            host.Click("InsertPictureFromPW");
            host.Integrator.Answers.Enqueue("Plans/parts.vssx");
            host.Click("InsertObjectFromPW");
            // Both inserts add their content to the active drawing, in order.
            Assert.Equal("logostencil", Active(host).Text);
            // Visio opened the inserted drawing as a document; the add-in closes it.
            Assert.True(Until(host, () => host.Documents().SequenceEqual(new[] { "Drawing1" })));
            // The inserted documents are not left checked out, and the usage log records an
            // "insert" line.
            Assert.False(CheckedOut("Images/logo.png") || CheckedOut("Plans/parts.vssx"));
            Assert.Contains("PW MS Visio.16\tinsert\t" + WorkingCopy("Plans/parts.vssx"), Usage());
        }

        [Fact]
        public void TheIntegrationSwitchLeavesOpeningToVisioUntilSwitchedBackOn()
        {
            AddDocument("Plans/site.vsdx", "shapes");
            string local = AddDocument("local.vsdx", "mine");
            OfficeHost host = Load("visio");
            // Switching off writes the product name into .dmsoff in the store.
            host.Click("PWIntegrationSwitch");
            Assert.Equal("Enable Integration", host.Get("PWIntegrationSwitch", "getLabel"));
            Assert.Contains("PW MS Visio.16", File.ReadAllLines(Path.Combine(Store, ".dmsoff")));

            host.Integrator.Answers.Enqueue("Plans/site.vsdx");
            // With the switch off, FileOpen uses Visio's dialog answer, and the queued DMS answer
            // waits.
            host.DialogAnswer(Path.Combine(Store, local));
            Assert.False((bool)host.Click("FileOpen"));
            Assert.Equal(Path.Combine(Store, local), Active(host).FullName);

            // PWOpenDocument asks to switch back on. Yes opens the waiting DMS answer, and the
            // switch is then disabled because a DMS drawing is open.
            host.Replies.Enqueue(DialogResult.Yes);
            host.Click("PWOpenDocument");
            Assert.Equal(WorkingCopy("Plans/site.vsdx"), Active(host).FullName);
            Assert.Equal("Disable Integration", host.Get("PWIntegrationSwitch", "getLabel"));
            Assert.False((bool)host.Get("PWIntegrationSwitch", "getEnabled"));
        }

        [Fact]
        public void TheAdministratorsSwitchKeepsEveryDmsActionOff()
        {
            AddDocument("Plans/site.vsdx", "shapes");
            Environment.SetEnvironmentVariable("DMS_GENERAL_OFF", "1");
            OfficeHost host = Load("visio");
            // The administrator's switch shows the PWAdminOff control and disables the user's
            // switch.
            Assert.True((bool)host.Get("PWAdminOff", "getVisible"));
            Assert.False((bool)host.Get("PWIntegrationSwitch", "getEnabled"));

            host.Integrator.Answers.Enqueue("Plans/site.vsdx");
            Assert.False((bool)host.Click("FileOpen"));
            host.Click("PWOpenDocument");
            host.Integrator.RequestOpen(PWIntegratorClass.IdOf("Plans/site.vsdx"), false);
            // Of the three attempts (ribbon open, DMS open button and DDE request), exactly two
            // report the administrator's switch, and none opens or checks out the drawing.
            Assert.Equal(2, host.Messages.Count(m => m.Contains("disabled by the administrator.")));
            Assert.Empty(host.Documents());
            Assert.False(CheckedOut("Plans/site.vsdx"));
        }

        [Fact]
        public void UnloadStopsAtTheFirstReleaseAfterTheVersionWasRecorded()
        {
            AddDocument("Plans/site.vsdx", "shapes");
            // The installed product, as the machine's registry names it.
            string registry = Path.Combine(Store, ".registry");
            string key = Path.Combine(registry, "LocalMachine/software/microsoft/office/clicktorun/configuration");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"), "<values><value name=\"ProductReleaseIds\" type=\"string\">O365ProPlusRetail,VisioPro2019Retail</value>"
                + "<value name=\"Platform\" type=\"string\">x64</value></values>");
            // Unloading stops at the ArgumentException, so the drawing opened in the script stays
            // checked out.
            Assert.Contains("Unloading stopped: ArgumentException", RunHost("visio answer:Plans/site.vsdx click:FileOpen", "MONO_REGISTRY_PATH=" + registry));
            Assert.Contains("PW MS Visio.16\tversion 2019 64-bit", Usage());
            Assert.True(CheckedOut("Plans/site.vsdx"));
        }

        [Fact]
        public void CancellingTheSaveAsDialogLeavesTheDrawingAsItWas()
        {
            OfficeHost host = Open();
            // No answer is queued, so the DMS Save As is cancelled and nothing changes.
            host.Click("PWSaveAsDocument");
            // From the ribbon's Save As, a cancel hands over to Visio's own Save As, here cancelled too.
            Assert.False((bool)host.Click("FileSaveAs"));
            host.Pump(500);
            Assert.Equal(WorkingCopy("Plans/site.vsdx"), Active(host).FullName);
            Assert.True(CheckedOut("Plans/site.vsdx"));
            // The Plans folder still holds only the original drawing.
            Assert.Equal(new[] { "Plans/site.vsdx" }, Directory.GetFiles(Path.Combine(Store, "Plans")).Select(f => "Plans/" + Path.GetFileName(f)));
        }

        [Fact]
        public void AFailingSaveAsDialogKeepsVisiosOwnSaveAsFromRunning()
        {
            OfficeHost host = Open();
            AddDocument("Plans/taken.vsdx", "other");
            host.Integrator.Answers.Enqueue("Plans/taken.vsdx");
            host.DialogAnswer(Path.Combine(Store, "local.vsdx"));
            // The failing DMS Save As shows an error and returns true, so Visio's dialog answer is
            // never used and the drawing keeps its path.
            Assert.True((bool)host.Click("FileSaveAs"));
            Assert.Contains(host.Messages, m => m.Contains("could not be saved"));
            Assert.Equal(WorkingCopy("Plans/site.vsdx"), Active(host).FullName);
            Assert.Equal("other", Stored("Plans/taken.vsdx"));
        }

        [Fact]
        public void ATooLongPathIsRemovedFromTheDmsAndTheDialogShownAgain()
        {
            OfficeHost host = Open();
            // A 120-character folder and a 120-character name make the first answer too long. The
            // add-in reports it, leaves no file behind and shows the dialog again, which takes the
            // second answer.
            string tooLong = "Plans/" + new string('d', 120) + "/" + new string('n', 120) + ".vsdx";
            host.Integrator.Answers.Enqueue(tooLong);
            host.Integrator.Answers.Enqueue("Plans/short.vsdx");
            host.Click("FileSaveAs");
            Assert.Contains(host.Messages, m => m.Contains("too long"));
            Assert.False(File.Exists(Path.Combine(Store, tooLong)));
            Assert.Equal(WorkingCopy("Plans/short.vsdx"), Active(host).FullName);
        }
    }
}
