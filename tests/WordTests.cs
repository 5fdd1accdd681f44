/*
 * Exercises the Word side of the add-in end to end through an OfficeHost that each test loads
 * itself. Each test seeds store documents with AddDocument and queues the answers the integrator's
 * dialogs will return. It then clicks ribbon controls, runs commands or sends messages, and checks
 * the active Word document, the store and the usage log. Assertions on check-in and on stored
 * content pass a condition to Until instead of checking once. Expected paths and state come from
 * the AddInTest helpers WorkingCopy, Stored, CheckedOut, Usage and Store.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Host;
using Microsoft.Win32;
using pwintegrator.Interop;
using Xunit;
using Word = Microsoft.Office.Interop.Word;

namespace PWOfficeAddIn.Tests
{
    public class WordTests : AddInTest
    {
        /// <summary>
        /// Every test reads Word state through this typed view of the host's application object.
        /// </summary>
        static Word.Application App(OfficeHost host) { return host.App<Word.Application>(); }

        /// <summary>Under Mono the add-in's release of the opened document throws once an open is done.</summary>
        static void OpensUntilTheRelease(Action open)
        {
            // Record.Exception hands back the thrown exception instead of failing the test, and
            // gives null if open does not throw; IsType then fails on null, so the throw itself is
            // asserted too.
            Exception released = Record.Exception(open);
            // A throw that surfaces through reflection arrives wrapped in
            // TargetInvocationException, so its inner exception is the one checked; any other
            // exception is checked as it stands.
            Assert.IsType<ArgumentException>(released is TargetInvocationException ? released.InnerException : released);
        }

        /// <summary>The user opens a store document through the ribbon's Open.</summary>
        OfficeHost OpenFromDms(string relative, bool readOnly = false)
        {
            var host = Load("word");
            // The answer is the store-relative path, with |ro appended for a read-only open, e.g.
            // Reports/q1.docx|ro.
            host.Integrator.Answers.Enqueue(relative + (readOnly ? "|ro" : ""));
            // This click consumes the queued answer, so callers that need more answers queue them
            // after this returns.
            host.Click("FileOpen");
            return host;
        }

        [Fact]
        public void OpenFromTheDmsChecksTheDocumentOutAndOpensItsWorkingCopy()
        {
            AddDocument("Reports/q1.docx", "Figures");
            var host = OpenFromDms("Reports/q1.docx");

            Word.Document document = App(host).ActiveDocument;
            // The opened file is the working copy for the store path, and its text is what
            // AddDocument seeded.
            Assert.Equal(WorkingCopy("Reports/q1.docx"), document.FullName);
            Assert.Equal("Figures", document.Text);
            Assert.False(document.ReadOnly);
            Assert.True(CheckedOut("Reports/q1.docx"));
            // Usage lines are tab-separated, and an open is recorded as a line ending in a tab,
            // open, a tab and the working-copy path.
            Assert.Contains(Usage(), l => l.EndsWith("\topen\t" + WorkingCopy("Reports/q1.docx")));
            // The dynamic recent menu's click returns its content as a string, which must now hold
            // the first recent item's id.
            Assert.Contains("MRUItem_0", (string)host.Click("PWMRUdynMenu"));
        }

        [Fact]
        public void AReadOnlyChoiceOpensReadOnlyAndACancelledDialogOpensNothing()
        {
            AddDocument("Reports/q1.docx", "Figures");
            var host = OpenFromDms("Reports/q1.docx", readOnly: true);
            Assert.True(App(host).ActiveDocument.ReadOnly);
            // A read-only open leaves the store document not checked out.
            Assert.False(CheckedOut("Reports/q1.docx"));

            var cancelled = Load("word");
            // This fresh host has no queued answer, so the open dialog gets nothing; the click
            // still returns true and no document is opened.
            Assert.True((bool)cancelled.Click("FileOpen"));
            Assert.Equal(0, App(cancelled).Documents.Count);
        }

        [Fact]
        public void SaveOfADmsDocumentReachesTheStore()
        {
            AddDocument("Reports/q1.docx", "Figures");
            var host = OpenFromDms("Reports/q1.docx");
            // The stored text expected later is the seed followed by these appended words.
            App(host).ActiveDocument.Text += " and more";

            host.Click("FileSave");

            Assert.True(Until(host, () => Stored("Reports/q1.docx") == "Figures and more"));
            // Saved must be true after the store holds the new text.
            Assert.True(App(host).ActiveDocument.Saved);
        }

        [Fact]
        public void SaveAsIntoTheDmsMakesANewDocumentAndClosesTheOriginal()
        {
            AddDocument("Reports/q1.docx", "Figures");
            var host = OpenFromDms("Reports/q1.docx");
            // This answer is for the save-as dialog, and its .rtf extension pairs with the RTF
            // save format asserted below.
            host.Integrator.Answers.Enqueue("Archive/copy.rtf");

            host.Click("PWSaveAsDocument");

            Assert.Equal(WorkingCopy("Archive/copy.rtf"), App(host).ActiveDocument.FullName);
            Assert.Equal((int)Word.WdSaveFormat.wdFormatRTF, App(host).ActiveDocument.SaveFormat);
            // Both must hold in one condition: the original is checked in and the new store entry
            // holds the original's text.
            Assert.True(Until(host, () => !CheckedOut("Reports/q1.docx") && Stored("Archive/copy.rtf") == "Figures"));
            // The new store document stays checked out for further editing.
            Assert.True(CheckedOut("Archive/copy.rtf"));
        }

        [Fact]
        public void SaveOfANewDocumentGoesToTheDmsDialog()
        {
            WithoutBackstage(() =>
            {
                var host = Load("word");
                host.Click("FileNew");
                App(host).ActiveDocument.Text = "Minutes";
                // An answer ending in a slash names only a folder, and the document's own name is
                // used inside it, giving Meetings/Document1.docx.
                host.Integrator.Answers.Enqueue("Meetings/");

                host.Click("FileSave");

                Assert.Equal(WorkingCopy("Meetings/Document1.docx"), App(host).ActiveDocument.FullName);
                // The && checks File.Exists first, so Stored is only read once the file is in
                // Store.
                Assert.True(Until(host, () => File.Exists(Path.Combine(Store, "Meetings/Document1.docx")) && Stored("Meetings/Document1.docx") == "Minutes"));
            });
        }

        [Fact]
        public void ACancelledDmsSaveAsFallsBackToWordOnlyWhenWordStartedIt()
        {
            AddDocument("Reports/q1.docx", "Figures");
            var host = OpenFromDms("Reports/q1.docx");
            string local = Path.Combine(Store, "local.docx");
            // DialogAnswer sets what Word's own dialog returns, while Integrator.Answers stays
            // empty, so the DMS save-as gets no answer.
            host.DialogAnswer(local);

            host.Click("PWSaveAsDocument");
            // A DMS save-as without an answer leaves the working copy active.
            Assert.Equal(WorkingCopy("Reports/q1.docx"), App(host).ActiveDocument.FullName);

            // FileSaveAs takes the local answer, moving the document to local.docx with its
            // content, after which the store document is checked in.
            host.Click("FileSaveAs");
            Assert.Equal(local, App(host).ActiveDocument.FullName);
            Assert.Equal("Figures", File.ReadAllText(local));
            Assert.True(Until(host, () => !CheckedOut("Reports/q1.docx")));
        }

        [Fact]
        public void WordsOwnSaveAsOfADmsDocumentChecksTheOriginalIn()
        {
            AddDocument("Reports/q1.docx", "Figures");
            var host = OpenFromDms("Reports/q1.docx");
            string local = Path.Combine(Store, "local.docx");
            host.DialogAnswer(local);

            // Command 748 is run directly, not through a ribbon control, and uses the same local
            // answer from DialogAnswer.
            host.RunCommand(748);

            Assert.Equal(local, App(host).ActiveDocument.FullName);
            Assert.True(Until(host, () => !CheckedOut("Reports/q1.docx")));
        }

        [Fact]
        public void ADmsSaveAsOntoAnExistingNameSaysItCouldNotBeSaved()
        {
            AddDocument("Reports/q1.docx", "Figures");
            AddDocument("Reports/q2.docx", "Others");
            var host = OpenFromDms("Reports/q1.docx");
            // The answer names q2.docx, which already exists in the store.
            host.Integrator.Answers.Enqueue("Reports/q2.docx");

            host.Click("PWSaveAsDocument");

            Assert.Contains(host.Messages, m => m.Contains("could not be saved"));
            // The failed save changes nothing: the same working copy stays active and checked out,
            // and q2 keeps its own text.
            Assert.Equal(WorkingCopy("Reports/q1.docx"), App(host).ActiveDocument.FullName);
            Assert.True(CheckedOut("Reports/q1.docx"));
            Assert.Equal("Others", Stored("Reports/q2.docx"));
        }

        [Fact]
        public void CloseChecksTheDocumentIn()
        {
            AddDocument("Reports/q1.docx", "Figures");
            var host = OpenFromDms("Reports/q1.docx");
            // The working copy is written on disk, not through Word, so the stored text shows that
            // check-in takes the file's content.
            File.WriteAllText(WorkingCopy("Reports/q1.docx"), "Edited");

            host.Click("FileClose");

            Assert.True(Until(host, () => !CheckedOut("Reports/q1.docx")));
            Assert.Equal("Edited", Stored("Reports/q1.docx"));
            // The document count is polled too, apart from the check-in.
            Assert.True(Until(host, () => App(host).Documents.Count == 0));
        }

        [Fact]
        public void NewIsWordsOwnNewDocument()
        {
            var host = Load("word");
            Assert.False((bool)host.Click("FileNew"));
            // An empty Path shows the new document was never saved, and an empty Store shows no
            // DMS entry was made for it.
            Assert.Equal("", App(host).ActiveDocument.Path);
            Assert.Empty(Directory.GetFileSystemEntries(Store));
        }

        [Fact]
        public void PropertiesAreTheDmsDialogsForADmsDocumentOnly()
        {
            AddDocument("Reports/q1.docx", "Figures");
            var host = OpenFromDms("Reports/q1.docx");
            // The properties control is enabled while the active document comes from the store.
            Assert.True((bool)host.Get("PWDocumentProperties", "getEnabled"));
            // The answer is a key=value pair that the properties dialog sets on the store
            // document, read back below by key.
            host.Integrator.Answers.Enqueue("Project=Alpha");

            host.Click("PWDocumentProperties");

            string value = Property(host, "Reports/q1.docx", "Project");
            Assert.Equal("Alpha", value);

            string local = Path.Combine(Store, "local.docx");
            File.WriteAllText(local, "Local");
            host.DialogAnswer(local);
            // A local file opened through Word's open command becomes the active document, so the
            // control turns disabled.
            host.RunCommand(Word.Application.OPEN_ID);
            Assert.False((bool)host.Get("PWDocumentProperties", "getEnabled"));
        }

        [Fact]
        public void InsertPutsTheChosenDmsDocumentsIntoTheActiveDocumentAndRecordsTheUsage()
        {
            AddDocument("Reports/q1.docx", "Figures");
            AddDocument("Images/logo.png", "PNG");
            AddDocument("Sheets/data.xlsx", "cells");
            var host = OpenFromDms("Reports/q1.docx");
            // The picture answer is queued before the object answer because the two clicks below
            // consume them in that order.
            host.Integrator.Answers.Enqueue("Images/logo.png");
            host.Integrator.Answers.Enqueue("Sheets/data.xlsx");

            host.Click("InsertPictureFromPW");
            host.Click("InsertObjectFromPW");

            var shapes = App(host).ActiveDocument.Shapes;
            // Shapes keep insertion order: the png becomes a picture, the xlsx a non-picture
            // object.
            Assert.Equal(new[] { WorkingCopy("Images/logo.png"), WorkingCopy("Sheets/data.xlsx") }, shapes.Select(s => s.FileName));
            Assert.Equal(new[] { true, false }, shapes.Select(s => s.IsPicture));
            string[] usage = Usage();
            Assert.Single(usage, l => l.Contains("\tversion "));
            // Three lines are opens or inserts: the open of q1 plus the two inserts.
            Assert.Equal(3, usage.Count(l => l.Contains("\tinsert\t") || l.Contains("\topen\t")));
        }

        [Fact]
        public void TheRecentListReopensDocumentsNewestFirst()
        {
            AddDocument("Reports/q1.docx", "One");
            AddDocument("Reports/q2.docx", "Two");
            var host = OpenFromDms("Reports/q1.docx");
            // q2 is opened second, and the two closes close both documents, so the recent list
            // holds q2 ahead of q1.
            host.Integrator.Answers.Enqueue("Reports/q2.docx");
            host.Click("FileOpen");
            host.Click("FileClose");
            host.Click("FileClose");
            Assert.True(Until(host, () => !CheckedOut("Reports/q1.docx") && !CheckedOut("Reports/q2.docx")));

            string menu = (string)host.Click("PWMRUdynMenu");
            Assert.True(menu.IndexOf("q2.docx") < menu.IndexOf("q1.docx"));
            // The itm_ controls count from 1, so itm_2 is the second entry, q1, and itm_3 is
            // hidden because only two documents were opened.
            Assert.Equal("q1.docx", host.Get("itm_2", "getLabel"));
            Assert.False((bool)host.Get("itm_3", "getVisible"));

            // MRU ids count from 0, as MRUItem_0 showed earlier, so MRUItem_1 is the second entry,
            // q1.
            OpensUntilTheRelease(() => host.Click("MRUItem_1"));
            Assert.Equal(WorkingCopy("Reports/q1.docx"), App(host).ActiveDocument.FullName);
            Assert.True(CheckedOut("Reports/q1.docx"));
            Assert.Contains("q1.docx", (string)host.Click("PWMRUdynMenu"));
        }

        [Fact]
        public void TheDmsCanAskForADocument()
        {
            AddDocument("Reports/q1.docx", "Figures");
            var host = Load("word");

            // The DMS names the document by the id the integrator derives from its store path.
            OpensUntilTheRelease(() => host.Integrator.RequestOpen(PWIntegratorClass.IdOf("Reports/q1.docx"), false));

            Assert.Equal(WorkingCopy("Reports/q1.docx"), App(host).ActiveDocument.FullName);
            Assert.True(CheckedOut("Reports/q1.docx"));
        }

        [Fact]
        public void ADmsRequestWhileTheIntegrationIsOffAndRefusedOpensNothing()
        {
            AddDocument("Reports/q1.docx", "Figures");
            var host = Load("word");
            // The switch turns the integration off, and the queued No answers the prompt the
            // request raises, so nothing opens and exactly one message is shown.
            host.Click("PWIntegrationSwitch");
            host.Replies.Enqueue(System.Windows.Forms.DialogResult.No);

            host.Integrator.RequestOpen(PWIntegratorClass.IdOf("Reports/q1.docx"), false);

            Assert.Equal(0, App(host).Documents.Count);
            Assert.False(CheckedOut("Reports/q1.docx"));
            Assert.Single(host.Messages);
        }

        [Fact]
        public void TheIntegrationSwitchHandsTheCommandsToWordAndBack()
        {
            AddDocument("Reports/q1.docx", "Figures");
            string local = Path.Combine(Store, "local.docx");
            File.WriteAllText(local, "Local");
            var host = Load("word");
            // The label names the action the switch will take, so it reads Disable while the
            // integration is on.
            Assert.Equal("Disable Integration", host.Get("PWIntegrationSwitch", "getLabel"));

            host.Click("PWIntegrationSwitch");
            Assert.Equal("Enable Integration", host.Get("PWIntegrationSwitch", "getLabel"));
            Assert.True(host.Integrator.DMSOFF);
            host.Integrator.Answers.Enqueue("Reports/q1.docx");
            host.DialogAnswer(local);
            // With the integration off, FileOpen uses Word's own dialog and leaves the DMS answer
            // in the queue.
            host.Click("FileOpen");
            Assert.Equal(local, App(host).ActiveDocument.FullName);
            Assert.Single(host.Integrator.Answers);

            host.Click("PWIntegrationSwitch");
            // Back on, the same click consumes the still-queued DMS answer.
            host.Click("FileOpen");
            Assert.Equal(WorkingCopy("Reports/q1.docx"), App(host).ActiveDocument.FullName);
            // While a DMS document is open the switch is disabled and its supertip says why.
            Assert.Equal("The integration cannot be switched while a DMS document is open.", host.Get("PWIntegrationSwitch", "getSupertip"));
            Assert.False((bool)host.Get("PWIntegrationSwitch", "getEnabled"));
        }

        [Fact]
        public void TheAdministratorsSwitchDisablesTheIntegration()
        {
            // The variable is set before Load creates the host.
            Environment.SetEnvironmentVariable("DMS_GENERAL_OFF", "1");
            AddDocument("Reports/q1.docx", "Figures");
            var host = Load("word");
            host.Integrator.Answers.Enqueue("Reports/q1.docx");

            Assert.False((bool)host.Get("PWIntegrationSwitch", "getEnabled"));
            Assert.True((bool)host.Get("PWAdminOff", "getVisible"));
            host.Click("PWOpenDocument");

            // PWOpenDocument is refused with this single message and its OK reply, and Word gets
            // no document.
            Assert.Equal(new[] { "DMS: The integration is disabled by the administrator. -> OK" }, host.Messages);
            Assert.Equal(0, App(host).Documents.Count);
        }

        [Fact]
        public void TheUsersCultureSetsTheResourceCulture()
        {
            // The thread's UI culture is saved and restored in finally, because Load changes it.
            CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
            Environment.SetEnvironmentVariable("DMS_CULTURE", "fr-FR");
            try
            {
                Load("word");
                Assert.Equal("fr-FR", Thread.CurrentThread.CurrentUICulture.Name);
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = culture;
            }
        }

        [Fact]
        public void KeyboardShortcutsRunTheCommandsThroughTheCommandBar()
        {
            // The two values are offsets from 0x0400, giving 1125 and 1126.
            const uint USER_MSG_OPEN = 0x0400 + 101, USER_MSG_SAVE = 0x0400 + 102;
            object missing = Type.Missing;
            AddDocument("Reports/q1.docx", "Figures");
            // Under Mono a second message to the same hook throws when it releases the buttons it found before.
            Action<OfficeHost, uint> shortcut = (host, message) =>
            {
                // Reflection reaches the connector's private event processor, then its private
                // keyboard hook.
                object processor = typeof(PWOfficeAddInImpl.OfficeConnectorBase).GetField("m_eventProcessor", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host.Connector);
                object hook = processor.GetType().GetField("m_keyboardHook", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(processor);
                // windowProc is called directly with the message, zero pointers and a last
                // argument of 1.
                hook.GetType().GetMethod("windowProc").Invoke(hook, new object[] { IntPtr.Zero, message, IntPtr.Zero, new IntPtr(1) });
            };
            var opening = Load("word");
            opening.Integrator.Answers.Enqueue("Reports/q1.docx");
            OpensUntilTheRelease(() => shortcut(opening, USER_MSG_OPEN));
            Assert.Equal(WorkingCopy("Reports/q1.docx"), App(opening).ActiveDocument.FullName);

            // The first document is closed and checked in before a second host opens the same
            // store path.
            App(opening).ActiveDocument.Close(ref missing, ref missing, ref missing);
            Assert.True(Until(opening, () => !CheckedOut("Reports/q1.docx")));
            var saving = OpenFromDms("Reports/q1.docx");
            App(saving).ActiveDocument.Text = "Typed";
            // This is the first message the saving host's hook receives.
            shortcut(saving, USER_MSG_SAVE);
            Assert.True(Until(saving, () => Stored("Reports/q1.docx") == "Typed"));
        }

        [Fact]
        public void UnloadReportsEveryPendingClose()
        {
            foreach (string name in new[] { "a", "b", "c" })
                AddDocument("Reports/" + name + ".docx", name);
            var host = Load("word");
            foreach (string name in new[] { "a", "b", "c" })
            {
                host.Integrator.Answers.Enqueue("Reports/" + name + ".docx");
                // Each open consumes its own answer, leaving three DMS documents open in one Word.
                host.Click("FileOpen");
            }
            foreach (Word.Document document in App(host).Documents)
            {
                object missing = Type.Missing;
                document.Close(ref missing, ref missing, ref missing);
            }
            // All documents are closed and Word quits before Disconnect, so the final assertion
            // shows every close was checked in once the unload ended.
            App(host).Quit();

            // Word is gone, so detaching from its events fails; under Mono the add-in's first release of a Word object ends the unload.
            Assert.Throws<ArgumentException>(() => host.Disconnect());

            Assert.False(CheckedOut("Reports/a.docx") || CheckedOut("Reports/b.docx") || CheckedOut("Reports/c.docx"));
        }
    }
}
