/*
 * Drives Microsoft Project through the example OfficeHost with the add-in loaded: it presses
 * ribbon buttons, shortcuts and DDE requests, then checks the project's path, the store's content
 * and its checkout state. Each test queues its answers before the click that needs them.
 * Integrator.Answers feeds the DMS dialogs in order, Replies feeds message boxes, DialogAnswer
 * feeds Project's own file dialog, and SaveChanges answers the save-changes prompt. Assertions on
 * the store after a save or close come only after Pump has been called. Field reads private fields
 * by reflection so one test can look inside the connector's event processor.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Host;
using Microsoft.Office.Interop.MSProject;
using Microsoft.Win32;
using pwintegrator.Interop;
using Xunit;
using Application = Microsoft.Office.Interop.MSProject.Application;

namespace PWOfficeAddIn.Tests
{
    /// <summary>Project's jobs through Office16Connector, as the example host runs them.</summary>
    public class ProjectTests : AddInTest, IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of the class for every test, so each test gets its own
        /// freshly loaded Project host.
        /// </summary>
        readonly OfficeHost m_host;
        Application App { get { return m_host.App<Application>(); } }
        /// <summary>
        /// Reaches the connector's private m_eventProcessor through Field; the test that checks for
        /// pending reports reads its m_documentsToReportSaved and m_timer.
        /// </summary>
        object Processor { get { return Field(m_host.Connector, "m_eventProcessor"); } }

        public ProjectTests() { m_host = Load("project"); }

        /// <summary>
        /// GetField with NonPublic and Instance does not return private fields declared on a base
        /// class, so the loop walks from the runtime type up through BaseType until one class
        /// declares the name.
        /// </summary>
        static object Field(object owner, string name)
        {
            // The loop has no end condition. A name that no class declares runs past object, where
            // type becomes null and the next GetField call throws a NullReferenceException.
            for (Type type = owner.GetType(); ; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
                if (field != null)
                    return field.GetValue(owner);
            }
        }

        /// <summary>Puts a project into the store and opens it with the ribbon's Open.</summary>
        Project Open(string relative, string content = "Tasks")
        {
            // The content defaults to "Tasks", which is why later asserts expect "Tasks more"
            // after an edit.
            AddDocument(relative, content);
            m_host.Integrator.Answers.Enqueue(relative);
            // A true result here means the add-in handled FileOpen itself. With the switch off,
            // the same click returns false and Project's own dialog runs.
            Assert.Equal(true, m_host.Click("FileOpen"));
            return App.ActiveProject;
        }

        /// <summary>
        /// Builds a path beside the store, not inside it. For example, a Store of "/tmp/s" gives
        /// "/tmp/s-a.mpp"; Project's own dialog saves there in the tests.
        /// </summary>
        string Local(string name) { return Store + "-" + name; }

        /// <summary>Also removes the files saved outside the store.</summary>
        public new void Dispose()
        {
            // File.Delete does not throw for a missing file, so tests that never wrote a.mpp or
            // b.mpp clean up without errors.
            foreach (string name in new[] { "a.mpp", "b.mpp" })
                File.Delete(Local(name));
            base.Dispose();
        }

        [Fact]
        public void RibbonOpenAndDmsOpenButtonCheckTheProjectOut()
        {
            Project pj = Open("Plans/build.mpp");
            Assert.Equal(WorkingCopy("Plans/build.mpp"), pj.FullName);
            Assert.True(CheckedOut("Plans/build.mpp"));
            // The usage log records one line per action, ending in "open", a tab and the working
            // copy path.
            Assert.Contains(Usage(), line => line.EndsWith("open\t" + pj.FullName));

            AddDocument("Plans/old.mpp", "Old");
            // The "|ro" suffix makes the DMS dialog answer a read-only open, so no checkout
            // follows and build.mpp stays open beside it, giving two projects.
            m_host.Integrator.Answers.Enqueue("Plans/old.mpp|ro");
            m_host.Click("PWOpenDocument");
            Assert.Equal(WorkingCopy("Plans/old.mpp"), App.ActiveProject.FullName);
            Assert.True(App.ActiveProject.ReadOnly);
            Assert.False(CheckedOut("Plans/old.mpp"));
            Assert.Equal(2, App.Projects.Count);
        }

        [Fact]
        public void DdeRecentListAndBackstageOpenOrActivateTheProject()
        {
            AddDocument("Plans/a.mpp", "A");
            // Simulates the DMS asking, by document id, for an open that is not read-only.
            m_host.Integrator.RequestOpen(PWIntegratorClass.IdOf("Plans/a.mpp"), false);
            Assert.Equal(WorkingCopy("Plans/a.mpp"), App.ActiveProject.FullName);
            m_host.Click("FileClose");
            m_host.Pump(400);
            Assert.False(CheckedOut("Plans/a.mpp"));

            // Clicking the dynamic menu returns its content as a string, which must list the
            // closed project; MRUItem_0 is its first entry.
            Assert.Contains("a.mpp", (string)m_host.Click("PWMRUdynMenu"));
            m_host.Click("MRUItem_0");
            Assert.Equal(WorkingCopy("Plans/a.mpp"), App.ActiveProject.FullName);
            Assert.True(CheckedOut("Plans/a.mpp"));

            // FileNew leaves a new project active, and the backstage item itm_1 is labelled with
            // the recent DMS document. Clicking it activates the open a.mpp instead of opening a
            // second copy, so the count stays at two.
            m_host.Click("FileNew");
            Assert.Equal("a.mpp", m_host.Get("itm_1", "getLabel"));
            m_host.Click("itm_1");
            Assert.Equal(WorkingCopy("Plans/a.mpp"), App.ActiveProject.FullName);
            Assert.Equal(2, App.Projects.Count);
        }

        [Fact]
        public void SavingADmsProjectUpdatesTheStore()
        {
            Project pj = Open("Plans/build.mpp");
            pj.Text += " more";
            // False leaves the save to Project; the store picks up the edited content only after
            // pumping.
            Assert.Equal(false, m_host.Click("FileSave"));
            m_host.Pump(400);
            Assert.Equal("Tasks more", Stored("Plans/build.mpp"));
            Assert.True(CheckedOut("Plans/build.mpp"));
        }

        [Fact]
        public void ReadOnlyOrNewProjectIsSavedThroughTheDmsSaveAs()
        {
            AddDocument("Plans/build.mpp", "Tasks");
            m_host.Integrator.Answers.Enqueue("Plans/build.mpp|ro");
            m_host.Click("PWOpenDocument");
            App.ActiveProject.Text += " edited";
            // No reply is queued, so the read-only prompt is answered No. The save is swallowed
            // (true) and the path does not change.
            Assert.Equal(true, m_host.Click("FileSave"));
            Assert.Contains(m_host.Messages, m => m.Contains("build.mpp is open read-only. Save it as a new document? -> No"));
            Assert.Equal(WorkingCopy("Plans/build.mpp"), App.ActiveProject.FullName);

            // With Yes, the next queued answer names the copy. The project moves to copy.mpp while
            // build.mpp keeps its old content.
            m_host.Replies.Enqueue(DialogResult.Yes);
            m_host.Integrator.Answers.Enqueue("Plans/copy.mpp");
            Assert.Equal(true, m_host.Click("FileSave"));
            Assert.Equal(WorkingCopy("Plans/copy.mpp"), App.ActiveProject.FullName);
            m_host.Pump(400);
            Assert.Equal("Tasks edited", Stored("Plans/copy.mpp"));
            Assert.Equal("Tasks", Stored("Plans/build.mpp"));

            // A new project goes to the DMS dialog when Office is told to skip its Save As place.
            WithoutBackstage(() =>
            {
                m_host.Click("FileNew");
                App.ActiveProject.Text = "New plan";
                // An answer ending in "/" names only a folder, so the file name comes from the
                // project's name, Project1, giving Plans/Project1.mpp.
                m_host.Integrator.Answers.Enqueue("Plans/");
                Assert.Equal(true, m_host.Click("FileSave"));
            });
            Assert.Equal(WorkingCopy("Plans/Project1.mpp"), App.ActiveProject.FullName);
            m_host.Pump(400);
            Assert.Equal("New plan", Stored("Plans/Project1.mpp"));
        }

        [Fact]
        public void DmsSaveAsSavesTheProjectOrExportsIt()
        {
            Project pj = Open("Plans/build.mpp");
            string original = pj.FullName;
            // Each export keeps the project at its original path. The pdf stores a "pjPDF" line
            // before the content, the xml and csv store the bare text, and none of them is checked
            // out.
            foreach (string export in new[] { "Plans/out.pdf", "Plans/out.xml", "Plans/out.csv" })
            {
                m_host.Integrator.Answers.Enqueue(export);
                m_host.Click("FileSaveAs");
                Assert.Equal(original, App.ActiveProject.FullName);
            }
            m_host.Pump(400);
            Assert.Equal("pjPDF\nTasks", Stored("Plans/out.pdf"));
            Assert.Equal("Tasks", Stored("Plans/out.xml"));
            Assert.Equal("Tasks", Stored("Plans/out.csv"));
            Assert.False(CheckedOut("Plans/out.pdf") || CheckedOut("Plans/out.xml") || CheckedOut("Plans/out.csv"));

            // A Save As to another .mpp moves the project: v2.mpp is checked out and build.mpp is
            // checked in.
            m_host.Integrator.Answers.Enqueue("Plans/v2.mpp");
            m_host.Click("FileSaveAs");
            Assert.Equal(WorkingCopy("Plans/v2.mpp"), App.ActiveProject.FullName);
            m_host.Pump(400);
            Assert.False(CheckedOut("Plans/build.mpp"));
            Assert.True(CheckedOut("Plans/v2.mpp"));
        }

        [Fact]
        public void CancelledDmsSaveAsSavesNothingOrLeavesItToProjectsOwnDialog()
        {
            Project pj = Open("Plans/build.mpp");
            // No answer is queued, so the DMS dialog is cancelled: no message appears and the
            // Plans folder still holds only build.mpp.
            m_host.Click("PWSaveAsDocument");
            Assert.Equal(WorkingCopy("Plans/build.mpp"), pj.FullName);
            Assert.Empty(m_host.Messages);
            Assert.Single(Directory.GetFiles(Path.Combine(Store, "Plans")));

            // Cancelled from the ribbon's Save As, the command falls through to Project's dialog.
            // Its answer moves the project outside the store, and build.mpp is checked in.
            m_host.DialogAnswer(Local("a.mpp"));
            m_host.Click("FileSaveAs");
            Assert.Equal(Local("a.mpp"), pj.FullName);
            m_host.Pump(400);
            Assert.False(CheckedOut("Plans/build.mpp"));
        }

        [Fact]
        public void ClosingOrQuittingChecksTheProjectsIn()
        {
            Project pj = Open("Plans/a.mpp");
            pj.Text += " more";
            // "Yes" makes the close save the edit first, so the store holds "Tasks more" and the
            // project is checked in.
            m_host.SaveChanges("Yes");
            m_host.Click("FileClose");
            m_host.Pump(400);
            Assert.Equal("Tasks more", Stored("Plans/a.mpp"));
            Assert.False(CheckedOut("Plans/a.mpp"));

            Open("Plans/b.mpp");
            Open("Plans/c.mpp");
            // Quit returns true and checks in every project still open.
            Assert.Equal(true, m_host.Quit(null));
            m_host.Pump(400);
            Assert.False(CheckedOut("Plans/b.mpp") || CheckedOut("Plans/c.mpp"));
        }

        [Fact]
        public void PropertiesGoToTheDmsAndWindowActivateRefreshesTheRibbon()
        {
            Project pj = Open("Plans/a.mpp");
            // The properties dialog's answer is a name=value pair, stored against the document and
            // read back by Property.
            m_host.Integrator.Answers.Enqueue("Phase=Design");
            m_host.Click("PWDocumentProperties");
            string phase = Property(m_host, "Plans/a.mpp", "Phase");
            Assert.Equal("Design", phase);

            m_host.Click("FileNew");
            // A new project is not in the store, so Properties is disabled for it.
            Assert.Equal(false, m_host.Get("PWDocumentProperties", "getEnabled"));
            // The list is cleared so that the assert sees only what activating pj's window
            // invalidates: the switch and Properties, in that order.
            m_host.Ribbon.Invalidated.Clear();
            pj.Windows[1].Activate();
            Assert.Equal(new[] { "PWIntegrationSwitch", "PWDocumentProperties" }, m_host.Ribbon.Invalidated);
            Assert.Equal(true, m_host.Get("PWDocumentProperties", "getEnabled"));
        }

        [Fact]
        public void IntegrationSwitchLeavesCommandsToProjectAndTheRecentListAsksToSwitchBack()
        {
            Open("Plans/a.mpp");
            // The switch is disabled while a DMS project is open and becomes usable after the
            // close.
            Assert.Equal(false, m_host.Get("PWIntegrationSwitch", "getEnabled"));
            m_host.Click("FileClose");
            m_host.Pump(400);
            m_host.Click("PWIntegrationSwitch");
            // The label "Enable Integration" shows that the integration is now off.
            Assert.Equal("Enable Integration", m_host.Get("PWIntegrationSwitch", "getLabel"));

            File.WriteAllText(Local("a.mpp"), "Local");
            m_host.DialogAnswer(Local("a.mpp"));
            // With integration off, FileOpen and FileNew return false and Project does the work,
            // using the local file dialog answer.
            Assert.Equal(false, m_host.Click("FileOpen"));
            Assert.Equal(Local("a.mpp"), App.ActiveProject.FullName);
            Assert.Equal(false, m_host.Click("FileNew"));
            Assert.Equal("Project1", App.ActiveProject.Name);

            m_host.Click("PWMRUdynMenu");
            m_host.Replies.Enqueue(DialogResult.Yes);
            // A recent DMS item clicked while the switch is off asks to switch back on. Yes opens
            // the document and restores the "Disable Integration" label.
            m_host.Click("MRUItem_0");
            Assert.Contains(m_host.Messages, m => m.Contains("switched off. Switch it on and open the document? -> Yes"));
            Assert.Equal(WorkingCopy("Plans/a.mpp"), App.ActiveProject.FullName);
            Assert.Equal("Disable Integration", m_host.Get("PWIntegrationSwitch", "getLabel"));
        }

        [Fact]
        public void AdministratorsSwitchLeavesEveryCommandToProject()
        {
            // The variable is set before Load, so this second host starts with every DMS command
            // switched off.
            Environment.SetEnvironmentVariable("DMS_GENERAL_OFF", "1");
            OfficeHost off = Load("project");
            AddDocument("Plans/a.mpp", "A");
            off.Integrator.Answers.Enqueue("Plans/a.mpp");
            Assert.Equal(false, off.Click("FileOpen"));
            // PWOpenDocument only reports the administrator's switch, so no project is opened even
            // though an answer was queued.
            off.Click("PWOpenDocument");
            Assert.Equal(0, off.App<Application>().Projects.Count);
            Assert.Contains(off.Messages, m => m.Contains("disabled by the administrator"));
            Assert.Equal(false, off.Get("PWIntegrationSwitch", "getEnabled"));
        }

        [Fact]
        public void ShortcutsRunTheCommandsThroughTheMenuButtons()
        {
            // Shortcut returns the host it ran in. Ctrl+O opens and checks out, and Ctrl+F4 closes
            // and checks in, leaving no project.
            Assert.Equal(WorkingCopy("Plans/o.mpp"), Shortcut("project", "Ctrl+O", "Plans/o.mpp").App<Application>().ActiveProject.FullName);
            Assert.True(CheckedOut("Plans/o.mpp"));

            // Ctrl+S and F12 do what the ribbon's Save and Save As do.
            Shortcut("project", "Ctrl+S", "Plans/s.mpp", " more");
            Assert.Equal("Tasks more", Stored("Plans/s.mpp"));
            Assert.Equal(WorkingCopy("Plans/a2.mpp"), Shortcut("project", "F12", "Plans/a.mpp", null, "Plans/a2.mpp").App<Application>().ActiveProject.FullName);
            Assert.False(CheckedOut("Plans/a.mpp"));

            Assert.Equal(0, Shortcut("project", "Ctrl+F4", "Plans/c.mpp").App<Application>().Projects.Count);
            Assert.False(CheckedOut("Plans/c.mpp"));
        }

        [Fact]
        public void UnloadingClosesTheDmsProjectsWithoutSavingAndStopsAtTheFirstRelease()
        {
            AddDocument("Plans/a.mpp", "Tasks");
            // The script opens a.mpp, edits it and lets the host unload. The output lists the open
            // documents, and unloading stops at the ArgumentException, while the working copy
            // keeps "Tasks" because nothing was saved.
            string output = RunHost("project answer:Plans/a.mpp click:FileOpen edit:x");
            Assert.Contains("Documents open in project: " + WorkingCopy("Plans/a.mpp"), output);
            Assert.Contains("Unloading stopped: ArgumentException: Value must be a Com object.", output);
            Assert.Equal("Tasks", File.ReadAllText(WorkingCopy("Plans/a.mpp")));
        }

        [Fact]
        public void NothingIsLeftToReportAfterACloseWithSaveOrAnExport()
        {
            Project pj = Open("Plans/a.mpp");
            pj.Text += " more";
            m_host.SaveChanges("Yes");
            m_host.Click("FileClose");
            // The close saved a.mpp, and a PDF export of a new project is then saved through the
            // DMS.
            m_host.Click("FileNew");
            m_host.Integrator.Answers.Enqueue("Plans/new.pdf");
            m_host.Click("PWSaveAsDocument");
            m_host.Pump(400);
            Assert.False(CheckedOut("Plans/a.mpp") || CheckedOut("Plans/new.pdf"));
            // An empty report queue and a stopped timer show that the event processor has no saved
            // document left to report after these steps.
            Assert.Empty((ICollection)Field(Processor, "m_documentsToReportSaved"));
            Assert.False(((System.Timers.Timer)Field(Processor, "m_timer")).Enabled);
        }

        [Fact]
        public void SaveAsIsReportedWhileOthersReadTheOriginalAndAHeldOriginalHoldsNoClose()
        {
            Open("Plans/a.mpp");
            Project pj = Open("Plans/build.mpp");
            // Another reader holds build.mpp open with FileShare.Read, and the Save As to v2.mpp
            // still checks it in.
            using (File.Open(pj.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                m_host.Integrator.Answers.Enqueue("Plans/v2.mpp");
                m_host.Click("FileSaveAs");
                m_host.Pump(400);
                Assert.False(CheckedOut("Plans/build.mpp"));
            }

            Project v2 = App.ActiveProject;
            // FileShare.None holds v2.mpp. After the Save As to v3, closing a.mpp still checks it
            // in while v2.mpp stays checked out.
            using (File.Open(v2.FullName, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                m_host.Integrator.Answers.Enqueue("Plans/v3.mpp");
                m_host.Click("FileSaveAs");
                App.Projects[1].Windows[1].Activate();
                m_host.Click("FileClose");
                m_host.Pump(400);
                Assert.False(CheckedOut("Plans/a.mpp"));
                Assert.True(CheckedOut("Plans/v2.mpp"));
            }
            // Once the hold is released and the host is pumped again, v2.mpp is checked in as
            // well.
            m_host.Pump(400);
            Assert.False(CheckedOut("Plans/v2.mpp"));
        }

        [Fact]
        public void ACloseCancelledBeforeADmsSaveAsIsCarriedOutAfterIt()
        {
            Project pj = Open("Plans/build.mpp");
            pj.Text += " more";
            // Cancel at the save-changes prompt stops the close, so the project stays open.
            m_host.SaveChanges("Cancel");
            m_host.Click("FileClose");
            m_host.Pump(400);
            Assert.Equal(1, App.Projects.Count);

            m_host.Integrator.Answers.Enqueue("Plans/v2.mpp");
            m_host.Click("PWSaveAsDocument");
            // The DMS Save As then carries out the held close. The longer pump leaves no project,
            // v2.mpp holds the edit, and both documents are checked in.
            m_host.Pump(600);
            Assert.Equal(0, App.Projects.Count);
            Assert.Equal("Tasks more", Stored("Plans/v2.mpp"));
            Assert.False(CheckedOut("Plans/v2.mpp") || CheckedOut("Plans/build.mpp"));
        }

        [Fact]
        public void DmsDialogErrorsAreShownAndLeaveTheCommandToProject()
        {
            m_host.Integrator.Answers.Enqueue("Plans/none.mpp");
            // A document missing from the store makes FileOpen show an error and return false,
            // leaving the command to Project.
            Assert.Equal(false, m_host.Click("FileOpen"));
            Assert.Contains(m_host.Messages, m => m.Contains("The document could not be opened."));

            Project pj = Open("Plans/build.mpp");
            AddDocument("Plans/taken.mpp", "Other");
            m_host.Integrator.Answers.Enqueue("Plans/taken.mpp");
            // The Save As to a taken name fails with a message. Project's own dialog then saves to
            // b.mpp, and taken.mpp keeps "Other".
            m_host.DialogAnswer(Local("b.mpp"));
            m_host.Click("FileSaveAs");
            Assert.Contains(m_host.Messages, m => m.Contains("The document could not be saved."));
            Assert.Equal(Local("b.mpp"), pj.FullName);
            Assert.Equal("Other", Stored("Plans/taken.mpp"));
        }
    }
}
