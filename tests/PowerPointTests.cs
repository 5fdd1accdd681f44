/*
 * Exercises the add-in inside a hosted PowerPoint. Each test puts two store documents in place,
 * clicks ribbon or backstage controls with the DMS dialog answers queued on the integrator, and
 * then waits on the host until the add-in's deferred work shows in the store, the check-out state
 * or the list of open documents. Save As runs on a thread of its own that turns the add-in's
 * handlers off and back on, so the SavedAs and EventsOn checks gate any reading of the store.
 * Cases that end or unload the add-in run in a separate process. A few tests set the environment
 * or the registry around one load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Host;
using Microsoft.Office.Core;
using Microsoft.Win32;
using pwintegrator.Interop;
using Xunit;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace PWOfficeAddIn.Tests
{
    public class PowerPointTests : AddInTest
    {
        OfficeHost Load()
        {
            // Both documents exist before the host loads, so every test can open q1 and q2 by
            // their store paths.
            AddDocument("Decks/q1.pptx", "Slides");
            AddDocument("Decks/q2.pptx", "Other");
            return Load("powerpoint");
        }

        static PowerPoint.Application App(OfficeHost host) { return host.App<PowerPoint.Application>(); }

        static object Click(OfficeHost host, string id, params string[] answers)
        {
            // Answers are queued before the click because the add-in's dialogs read them while the
            // click runs.
            foreach (string answer in answers)
                host.Integrator.Answers.Enqueue(answer);
            // Tests read true from an open the add-in handled itself, and false where the command
            // was left to PowerPoint.
            return host.Click(id);
        }

        /// <summary>
        /// Appending text leaves the presentation unsaved and changes the content the store should
        /// receive.
        /// </summary>
        static void Edit(OfficeHost host, string text) { App(host).ActivePresentation.Text += text; }

        /// <summary>Whether the add-in's handlers are on. The Save As thread turns them off for the save and back on
        /// as its last step, after the store update, so the store is read only once they are on again.</summary>
        static bool EventsOn(OfficeHost host)
        {
            // Reads by reflection the backing field of the PresentationSave event. A non-null
            // delegate means at least one handler is attached.
            return typeof(PowerPoint.Application).GetField("PresentationSave", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(App(host)) != null;
        }

        /// <summary>Whether the Save As thread is done with the presentation it saved as this store document: the
        /// presentation carries the working copy's path (the handlers are off from then on) and the handlers are on again.</summary>
        bool SavedAs(OfficeHost host, string relative)
        {
            // Both checks are needed, because the working copy's path appears before the thread
            // turns the handlers back on.
            return host.Documents().Contains(WorkingCopy(relative)) && EventsOn(host);
        }

        // Open from the DMS.

        [Fact]
        public void RibbonOpenChecksTheDocumentOutAndOpensItsWorkingCopy()
        {
            var host = Load();
            Assert.Equal(true, Click(host, "FileOpen", "Decks/q1.pptx"));
            Assert.Equal(new[] { WorkingCopy("Decks/q1.pptx") }, host.Documents());
            Assert.Equal("Slides", App(host).ActivePresentation.Text);
            Assert.True(CheckedOut("Decks/q1.pptx"));
            // The open is logged together with the working copy path.
            Assert.Contains(Usage(), l => l.EndsWith("\topen\t" + WorkingCopy("Decks/q1.pptx")));
            // The recent-documents menu now lists q1.
            Assert.Contains("q1.pptx", (string)host.Click("PWMRUdynMenu"));
        }

        [Fact]
        public void ADdeRequestOpensTheDocumentOnTheNextTick()
        {
            var host = Load();
            // The request only schedules the open, so nothing is open until the host runs. With
            // true, the document opens read-only and is not checked out.
            host.Integrator.RequestOpen(PWIntegratorClass.IdOf("Decks/q2.pptx"), true);
            Assert.Empty(host.Documents());
            Until(host, () => host.Documents().Any());
            Assert.Equal(MsoTriState.msoTrue, App(host).ActivePresentation.ReadOnly);
            Assert.False(CheckedOut("Decks/q2.pptx"));
        }

        [Fact]
        public void TheRecentListAndTheBackstageItemsOpenAClosedDocumentAgain()
        {
            var host = Load();
            Click(host, "FileOpen", "Decks/q1.pptx");
            host.Click("FileClose");
            // Check-in follows the close asynchronously, so the test waits before reopening.
            Until(host, () => !CheckedOut("Decks/q1.pptx"));
            host.Click("PWMRUdynMenu");
            // MRUItem_0 is the most recently used entry, q1.
            host.Click("MRUItem_0");
            Until(host, () => host.Documents().Any());
            Assert.True(CheckedOut("Decks/q1.pptx"));

            host.Click("FileClose");
            Until(host, () => !CheckedOut("Decks/q1.pptx"));
            // The backstage item itm_1 shows q1's name and reopens it.
            Assert.Equal("q1.pptx", host.Get("itm_1", "getLabel"));
            host.Click("itm_1");
            Until(host, () => host.Documents().Any());
            Assert.True(CheckedOut("Decks/q1.pptx"));
        }

        [Fact]
        public void TheCustomOpenButtonOpensFromTheDmsOnly()
        {
            var host = Load();
            // This path is the reply PowerPoint's own file dialog will give once the add-in leaves
            // the choice to the file system.
            App(host).DialogAnswers.Enqueue(Path.Combine(Store, "Decks/q1.pptx"));
            // Choosing "local" from the custom button opens nothing, and the queued dialog reply
            // is left unused.
            Click(host, "PWOpenDocument", "local");
            Assert.Empty(host.Documents());
            Click(host, "PWOpenDocument", "Decks/q2.pptx");
            Assert.Equal(new[] { WorkingCopy("Decks/q2.pptx") }, host.Documents());
            // The ribbon's Open leaves the choice of the file system to PowerPoint's own dialog.
            Assert.Equal(false, Click(host, "FileOpen", "local"));
            // The queued reply opens the store file directly, not a working copy.
            Assert.Contains(Path.Combine(Store, "Decks/q1.pptx"), host.Documents());
        }

        [Fact]
        public void ADocumentOpenReadOnlyIsNotOpenedForEditingToo()
        {
            var host = Load();
            // The "|ro" suffix opens read-only. The second, editable open of the same document is
            // refused with a message and no check-out.
            Click(host, "FileOpen", "Decks/q1.pptx|ro");
            Click(host, "FileOpen", "Decks/q1.pptx");
            Assert.Contains("already open read-only", host.Messages.Single());
            Assert.False(CheckedOut("Decks/q1.pptx"));
            Assert.Single(host.Documents());
        }

        [Fact]
        public void ARecentItemAlreadyOpenIsActivatedNotOpenedAgain()
        {
            var host = Load();
            Click(host, "FileOpen", "Decks/q1.pptx");
            Click(host, "FileOpen", "Decks/q2.pptx");
            host.Click("PWMRUdynMenu");
            // q2 was opened last, so MRUItem_1 is q1. Because q1 is already open, it is activated
            // rather than opened again, and two documents remain.
            host.Click("MRUItem_1");
            host.Pump(300);
            Assert.Equal(WorkingCopy("Decks/q1.pptx"), App(host).ActivePresentation.FullName);
            Assert.Equal(2, host.Documents().Count());
        }

        // Save, and the before-save engine.

        [Fact]
        public void SavingADmsPresentationUpdatesTheStore()
        {
            var host = Load();
            Click(host, "FileOpen", "Decks/q1.pptx");
            Edit(host, " and more");
            // PowerPoint performs the save itself. The store update follows later, so the test
            // waits for the new content.
            Assert.Equal(false, host.Click("FileSave"));
            Until(host, () => Stored("Decks/q1.pptx") == "Slides and more");
            Assert.Equal("Slides and more", Stored("Decks/q1.pptx"));
            Assert.True(CheckedOut("Decks/q1.pptx"));
        }

        [Fact]
        public void SaveAsIntoTheDmsTakesTheChosenPlaceAndFormat()
        {
            var host = Load();
            host.Click("FileNew");
            Edit(host, " new");
            Click(host, "FileSaveAs", "Decks/new.pptx");
            Until(host, () => SavedAs(host, "Decks/new.pptx"));
            // The new presentation's text starts with "Presentation1\n", the name the host gave
            // it.
            Assert.Equal("Presentation1\n new", Stored("Decks/new.pptx"));

            // Saving again as .pdf stores a copy and checks it in, while the open presentation
            // stays the .pptx working copy.
            Click(host, "FileSaveAs", "Decks/new.pdf");
            Until(host, () => !CheckedOut("Decks/new.pdf"));
            Assert.Equal("Presentation1\n new", Stored("Decks/new.pdf"));
            Assert.Equal(WorkingCopy("Decks/new.pptx"), App(host).ActivePresentation.FullName);
        }

        [Fact]
        public void APathTooLongIsRefusedAndAskedAgain()
        {
            var host = Load();
            host.Click("FileNew");
            // The relative path is 6 + 240 + 5 = 251 characters. The add-in refuses it and takes
            // the second queued answer.
            string tooLong = "Decks/" + new string('a', 240) + ".pptx";
            Click(host, "FileSaveAs", tooLong, "Decks/short.pptx");
            Until(host, () => SavedAs(host, "Decks/short.pptx"));
            Assert.NotEqual("", Stored("Decks/short.pptx"));
            Assert.Contains(WorkingCopy("Decks/short.pptx"), host.Documents());
            Assert.Contains("too long", host.Messages.Single());
            // Nothing was written under the refused name.
            Assert.False(File.Exists(Path.Combine(Store, tooLong)));
        }

        [Fact]
        public void ChoosingTheFileSystemSavesLocallyAndChecksTheDocumentIn()
        {
            var host = Load();
            Click(host, "FileOpen", "Decks/q1.pptx");
            string local = Path.Combine(Store, "local.pptx");
            App(host).DialogAnswers.Enqueue(local);
            // Choosing "local" hands the save to PowerPoint's dialog, which takes the queued path.
            // The presentation then points to the local file, and the DMS document is checked in.
            Click(host, "FileSaveAs", "local");
            Until(host, () => !CheckedOut("Decks/q1.pptx"));
            Assert.Equal("Slides", File.ReadAllText(local));
            Assert.Equal(new[] { local }, host.Documents());
            Assert.False(CheckedOut("Decks/q1.pptx"));
        }

        [Fact]
        public void SavingChangesOnCloseSavesIntoTheDmsThenCloses()
        {
            var host = Load();
            host.Click("FileNew");
            Edit(host, " new");
            // Answering Yes to the save-changes prompt leads to the DMS save under the queued
            // name, and then to the close.
            host.Replies.Enqueue(DialogResult.Yes);
            Click(host, "FileClose", "Decks/new.pptx");
            Until(host, () => !host.Documents().Any() && !CheckedOut("Decks/new.pptx"));
            Assert.Empty(host.Documents());
            Assert.Equal("Presentation1\n new", Stored("Decks/new.pptx"));
            Assert.False(CheckedOut("Decks/new.pptx"));
        }

        [Fact]
        public void ACancelledDmsSaveAsDialogSavesNothing()
        {
            var host = Load();
            host.Click("FileNew");
            Edit(host, " new");
            // No answer is queued, so the DMS dialog is cancelled.
            host.Click("PWSaveAsDocument");
            host.Pump(300);
            Assert.Equal(new[] { "Presentation1" }, host.Documents());
            Assert.Equal(MsoTriState.msoFalse, App(host).ActivePresentation.Saved);
            // The store root holds only Decks apart from dot-named entries, so nothing new was
            // saved.
            Assert.Equal(new[] { "Decks" }, Directory.GetFileSystemEntries(Store).Select(Path.GetFileName).Where(f => !f.StartsWith(".")));
        }

        // Close.

        [Fact]
        public void ClosingADmsPresentationChecksItIn()
        {
            var host = Load();
            Click(host, "FileOpen", "Decks/q1.pptx");
            // PowerPoint performs the close, and the check-in follows asynchronously.
            Assert.Equal(false, host.Click("FileClose"));
            Assert.Empty(host.Documents());
            Until(host, () => !CheckedOut("Decks/q1.pptx"));
            Assert.False(CheckedOut("Decks/q1.pptx"));
        }

        // Properties, insert.

        [Fact]
        public void PropertiesAreSetOnTheActiveDmsPresentation()
        {
            var host = Load();
            // The button stays off until a DMS presentation is active.
            Assert.Equal(false, host.Get("PWDocumentProperties", "getEnabled"));
            Click(host, "FileOpen", "Decks/q1.pptx");
            Assert.Equal(true, host.Get("PWDocumentProperties", "getEnabled"));
            // The answer sets one attribute in the form name=value, which Property then reads back
            // from the store.
            Click(host, "PWDocumentProperties", "STATUS=Draft");
            string value = Property(host, "Decks/q1.pptx", "STATUS");
            Assert.Equal("Draft", value);
        }

        [Fact]
        public void InsertPlacesTheDmsFileCentredOnTheActiveSlide()
        {
            var host = Load();
            AddDocument("Decks/logo.png", "PNG");
            Click(host, "FileOpen", "Decks/q1.pptx");
            // The slide is taken before the inserts because each click throws after placing its
            // shape.
            var slide = (PowerPoint.Slide)App(host).ActiveWindow.View.Slide;
            // Under Mono the release of the inserted shape refuses the stand-in: the click ends there.
            Assert.ThrowsAny<Exception>(() => Click(host, "InsertPictureFromPW", "Decks/logo.png"));
            Assert.ThrowsAny<Exception>(() => Click(host, "InsertObjectFromPW", "Decks/q2.pptx"));
            // Both shapes refer to the working copies, in the order they were inserted.
            Assert.Equal(new[] { WorkingCopy("Decks/logo.png"), WorkingCopy("Decks/q2.pptx") }, slide.Shapes.Cast<PowerPoint.Shape>().Select(s => s.FileName));
            PowerPoint.PageSetup page = App(host).ActivePresentation.PageSetup;
            // A shape is centred when Left = (SlideWidth - Width) / 2; for example, a 720-wide
            // slide and a 200-wide shape give 260, and Top is found the same way from the heights.
            Assert.All(slide.Shapes.Cast<PowerPoint.Shape>(), s => Assert.Equal(((page.SlideWidth - s.Width) / 2, (page.SlideHeight - s.Height) / 2), (s.Left, s.Top)));
            Assert.Contains(Usage(), l => l.Contains("\tinsert\t" + WorkingCopy("Decks/logo.png")));
        }

        // Switches, New, Upgrade.

        [Fact]
        public void SwitchingTheIntegrationOffLeavesOpenToPowerPoint()
        {
            var host = Load();
            Click(host, "FileOpen", "Decks/q1.pptx");
            // The switch cannot be used while a DMS document is open.
            Assert.Equal(false, host.Get("PWIntegrationSwitch", "getEnabled"));
            host.Click("FileClose");
            Until(host, () => !CheckedOut("Decks/q1.pptx"));
            host.Click("PWIntegrationSwitch");
            Assert.Equal("Enable Integration", host.Get("PWIntegrationSwitch", "getLabel"));
            // Switching off records this entry in the store's .dmsoff file.
            Assert.Contains("PW MS PPoint.16", File.ReadAllLines(Path.Combine(Store, ".dmsoff")));
            App(host).DialogAnswers.Enqueue(Path.Combine(Store, "Decks/q2.pptx"));
            // With the integration off, FileOpen goes to PowerPoint, whose dialog opens q2 from
            // the store, and the DMS answer is ignored.
            Assert.Equal(false, Click(host, "FileOpen", "Decks/q1.pptx"));
            Assert.Equal(new[] { Path.Combine(Store, "Decks/q2.pptx") }, host.Documents());
        }

        [Fact]
        public void TheAdministratorsSwitchRefusesDmsActions()
        {
            // Set before Load so the add-in finds the administrator's switch on when it starts.
            Environment.SetEnvironmentVariable("DMS_GENERAL_OFF", "1");
            var host = Load();
            Click(host, "PWOpenDocument", "Decks/q1.pptx");
            // The custom Open button reports the refusal, while FileOpen falls through and opens
            // nothing.
            Assert.Contains("disabled by the administrator", host.Messages.Single());
            Assert.Equal(false, host.Get("PWIntegrationSwitch", "getEnabled"));
            Assert.Equal(false, host.Click("FileOpen"));
            Assert.Empty(host.Documents());
        }

        [Fact]
        public void NewFallsThroughToPowerPointAndThereIsNoUpgrade()
        {
            var host = Load();
            // The command is left to PowerPoint, which creates Presentation1 itself.
            Assert.Equal(false, host.Click("FileNew"));
            Assert.Equal(new[] { "Presentation1" }, host.Documents());
            Assert.DoesNotContain("UpgradeAttributes", host.Ribbons["Microsoft.PowerPoint.Presentation"].ToString());
        }

        // The rules and error paths the jobs rest on.

        /// <summary>Another program's presentation without a window, which the add-in's close check cannot read.</summary>
        void OpenWindowless(OfficeHost host)
        {
            string hidden = Path.Combine(Store, "hidden.pptx");
            File.WriteAllText(hidden, "Hidden");
            // The fourth argument, WithWindow, is msoFalse, so the presentation has no window.
            App(host).Presentations.Open(hidden, MsoTriState.msoFalse, MsoTriState.msoFalse, MsoTriState.msoFalse);
        }

        [Fact]
        public void AReadFailureOnAnotherPresentationDoesNotCheckInAnOpenOne()
        {
            var host = Load();
            OpenWindowless(host);
            Click(host, "FileOpen", "Decks/q1.pptx");
            Edit(host, " more");
            // Cancelling at the save prompt keeps q1 open. The failure to read the windowless
            // presentation must not make the add-in treat q1 as closed and check it in.
            host.Replies.Enqueue(DialogResult.Cancel);
            host.Click("FileClose");
            host.Pump(500);
            Assert.Contains(WorkingCopy("Decks/q1.pptx"), host.Documents());
            Assert.True(CheckedOut("Decks/q1.pptx"));
        }

        [Fact]
        public void TwoClosesAreBothReportedWhileAWindowlessPresentationIsOpen()
        {
            var host = Load();
            OpenWindowless(host);
            Click(host, "FileOpen", "Decks/q1.pptx");
            Click(host, "FileOpen", "Decks/q2.pptx");
            host.Click("FileClose");
            host.Click("FileClose");
            // Both closes must lead to a check-in, despite the windowless presentation.
            Until(host, () => !CheckedOut("Decks/q1.pptx") && !CheckedOut("Decks/q2.pptx"));
            Assert.False(CheckedOut("Decks/q1.pptx"));
            Assert.False(CheckedOut("Decks/q2.pptx"));
        }

        [Fact]
        public void DeferredOpensRunInTheOrderAsked()
        {
            var host = Load();
            AddDocument("Decks/q3.pptx", "Third");
            var opened = new List<string>();
            // Each activation records the presentation's name. q1's activation requests q3 while
            // q2 is still pending, and q3 must still come after q2.
            App(host).WindowActivate += (pres, window) =>
            {
                opened.Add(pres.Name);
                if (pres.Name == "q1.pptx")
                    host.Integrator.RequestOpen(PWIntegratorClass.IdOf("Decks/q3.pptx"), false);
            };
            host.Integrator.RequestOpen(PWIntegratorClass.IdOf("Decks/q1.pptx"), false);
            host.Integrator.RequestOpen(PWIntegratorClass.IdOf("Decks/q2.pptx"), false);
            Until(host, () => opened.Count == 3);
            Assert.Equal(new[] { "q1.pptx", "q2.pptx", "q3.pptx" }, opened);
        }

        [Fact]
        public void AFailedOpenIsToldAndTheAlertLevelRestored()
        {
            var host = Load();
            // An alert level set before the open must be found again after the failed open.
            App(host).DisplayAlerts = (PowerPoint.PpAlertLevel)1;
            host.Integrator.RequestOpen(PWIntegratorClass.IdOf("Decks/q1.pptx"), false);
            // Deleting the working copy after the request but before the host runs makes the
            // deferred open fail.
            File.Delete(WorkingCopy("Decks/q1.pptx"));
            Until(host, () => host.Messages.Any());
            Assert.Contains("could not open", host.Messages.Single());
            Assert.Empty(host.Documents());
            Assert.Equal((PowerPoint.PpAlertLevel)1, App(host).DisplayAlerts);
        }

        [Fact]
        public void AFailedSaveAsOfAFinalPresentationDoesNotStopLaterSaveReports()
        {
            var host = Load();
            // A folder stands where the new document's working copy would be written.
            Directory.CreateDirectory(WorkingCopy("Decks/final.pptx"));
            host.Click("FileNew");
            // The presentation is marked final before its Save As meets the folder.
            App(host).ActivePresentation.Final = true;
            Click(host, "FileSaveAs", "Decks/final.pptx");
            Until(host, () => host.Messages.Any());
            Assert.Contains("could not be saved", host.Messages.Single());
            // The save thread must turn the handlers back on after the failure, or the later save
            // would not be reported.
            Until(host, () => EventsOn(host));

            Click(host, "FileOpen", "Decks/q1.pptx");
            Edit(host, " more");
            host.Click("FileSave");
            Until(host, () => Stored("Decks/q1.pptx") == "Slides more");
            Assert.Equal("Slides more", Stored("Decks/q1.pptx"));
        }

        /// <summary>An error the save thread leaves unhandled ends its process, so the case runs in a test run of its own.</summary>
        [Fact]
        public void AStoreUpdateFailingOnTheSaveThreadIsToldAndPowerPointGoesOn()
        {
            // Without SAVE_THREAD_CASE, the test reruns only itself in a child xunit console with
            // that variable set, and passes only if the child exits with 0. On failure, the
            // child's output becomes the message.
            if (Environment.GetEnvironmentVariable("SAVE_THREAD_CASE") == null)
            {
                string tests = new Uri(GetType().Assembly.CodeBase).LocalPath;
                var start = new System.Diagnostics.ProcessStartInfo("mono", "\"" + Path.Combine(Path.GetDirectoryName(tests), "runner", "xunit.console.exe")
                    + "\" \"" + tests + "\" -noshadow -method \"*." + nameof(AStoreUpdateFailingOnTheSaveThreadIsToldAndPowerPointGoesOn) + "\"")
                    { UseShellExecute = false, RedirectStandardOutput = true };
                start.EnvironmentVariables["SAVE_THREAD_CASE"] = "1";
                using (var run = System.Diagnostics.Process.Start(start))
                {
                    string output = run.StandardOutput.ReadToEnd();
                    run.WaitForExit();
                    Assert.True(run.ExitCode == 0, output);
                }
                return;
            }
            var host = Load();
            host.Click("FileNew");
            // Another program reads the new store document while the save writes its server copy.
            FileStream reader = null;
            // The handler opens the new store document for reading as soon as the save starts, so
            // the store update meets a file held open. The reader is disposed once the message has
            // arrived.
            App(host).PresentationSave += p => reader = File.OpenRead(Path.Combine(Store, "Decks/new.pptx"));
            Click(host, "FileSaveAs", "Decks/new.pptx");
            Until(host, () => host.Messages.Any());
            reader.Dispose();
            Assert.Contains("could not be saved", host.Messages.Single());
        }

        [Fact]
        public void AReadOnlyPresentationClosedUnchangedDoesNotKeepTheNextOneOpen()
        {
            var host = Load();
            Click(host, "FileOpen", "Decks/q1.pptx|ro");
            // The unchanged read-only presentation is closed first. The next close, of a changed
            // new presentation answered with Yes, must still leave nothing open.
            host.Click("FileClose");
            host.Pump(300);
            host.Click("FileNew");
            Edit(host, " new");
            host.Replies.Enqueue(DialogResult.Yes);
            Click(host, "FileClose", "Decks/new.pptx");
            Until(host, () => !host.Documents().Any());
            Assert.Empty(host.Documents());
        }

        [Fact]
        public void ANewPresentationIsProposedInTheUsersDefaultFormat()
        {
            const string options = @"Software\Microsoft\Office\16.0\PowerPoint\Options";
            // With this DefaultFormat value set, a folder-only answer is expected to produce the
            // name Presentation1.ppt.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(options))
                key.SetValue("DefaultFormat", 1);
            try
            {
                var host = Load();
                host.Click("FileNew");
                // An answer ending in "/" leaves the file name to the add-in.
                Click(host, "FileSaveAs", "Decks/");
                Until(host, () => SavedAs(host, "Decks/Presentation1.ppt"));
                Assert.NotEqual("", Stored("Decks/Presentation1.ppt"));
                Assert.Equal(new[] { WorkingCopy("Decks/Presentation1.ppt") }, host.Documents());
            }
            finally
            {
                // The false argument stops DeleteSubKeyTree from throwing if the key is missing,
                // and the finally block removes the key even when an assertion fails.
                Registry.CurrentUser.DeleteSubKeyTree(options, false);
            }
        }

        // Unload, in a process of its own (an unload here would break later loads).

        [Fact]
        public void UnloadingStopsAtTheFirstReleaseUnderMono()
        {
            AddDocument("Decks/q1.pptx", "Slides");
            // The separate host opens q1 and then unloads. Unloading stops at the first release
            // with this error, and q1 stays checked out.
            Assert.Contains("Unloading stopped: ArgumentException: Value must be a Com object.", RunHost("powerpoint answer:Decks/q1.pptx click:FileOpen"));
            Assert.True(CheckedOut("Decks/q1.pptx"));
        }
    }
}
