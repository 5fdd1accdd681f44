/*
 * Runs the add-in inside a simulated Excel host and checks what reaches the DMS store. Each test
 * puts documents into the store with AddDocument and loads the add-in with Load. It then queues
 * the user's choices before acting: Integrator.Answers for the DMS dialogs, DialogAnswer for
 * Excel's own dialogs and Replies for message boxes. After that it clicks ribbon ids or presses
 * shortcuts. Results are read back as open workbooks, stored content, check-out state, messages
 * shown and the usage log, and work finished in the background is awaited by polling with Until.
 */
using System;
using System.IO;
using System.Linq;
using Host;
using Microsoft.Win32;
using pwintegrator.Interop;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace PWOfficeAddIn.Tests
{
    public class ExcelTests : AddInTest
    {
        static Excel.Application App(OfficeHost host) { return host.App<Excel.Application>(); }

        /// <summary>Loads Excel and opens a stored workbook through the ribbon's Open.</summary>
        OfficeHost Open(string relative, string content = "Figures")
        {
            AddDocument(relative, content);
            var host = Load("excel");
            // The answer must be queued before the click, which takes it as the user's pick in the
            // DMS open dialog. The default content, Figures, is what the save tests later expect
            // in the store.
            host.Integrator.Answers.Enqueue(relative);
            host.Click("FileOpen");
            return host;
        }

        [Fact]
        public void AnotherHostDoesNotGetTheExcelProcessor()
        {
            var host = Load("powerpoint");
            // The ribbon XML the add-in gives PowerPoint for its presentation ribbon must not
            // carry the Excel-only UpgradeAttributes control.
            Assert.DoesNotContain("UpgradeAttributes", host.Ribbons["Microsoft.PowerPoint.Presentation"].ToString());
        }

        [Fact]
        public void OpenFromTheDmsOpensTheWorkingCopyAndListsItInTheRecentList()
        {
            // Entries the list cannot read are skipped: a name without a number, and too few fields.
            using (RegistryKey list = Registry.CurrentUser.CreateSubKey(PWOfficeAddInImpl.ProjectWiseMRUList.REG_NAME_ROOT + "Excel"))
            {
                list.SetValue("Item", @"C:\a.xlsx|a.xlsx|A");
                list.SetValue("Item 2", @"C:\b.xlsx|b.xlsx");
            }
            var host = Open("Reports/q1.xlsx");
            Assert.Equal(WorkingCopy("Reports/q1.xlsx"), App(host).ActiveWorkbook.FullName);
            Assert.True(CheckedOut("Reports/q1.xlsx"));
            Assert.Contains("PW MS Excel.16\topen\t" + WorkingCopy("Reports/q1.xlsx"), Usage());
            // The menu XML escapes the accelerator & as &amp;, so the first entry's label reads
            // &1, two spaces and the file name.
            Assert.Contains("label=\"&amp;1  q1.xlsx\"", (string)host.Click("PWMRUdynMenu"));
        }

        [Fact]
        public void TheRecentListAndTheBackstageReopenAClosedWorkbook()
        {
            var host = Open("Reports/q1.xlsx");
            host.Click("FileClose");
            host.Click("PWMRUdynMenu");
            // MRUItem_0 is the first entry of the menu that PWMRUdynMenu just returned; clicking
            // it reopens the same working copy after the close.
            host.Click("MRUItem_0");
            Assert.Equal(new[] { WorkingCopy("Reports/q1.xlsx") }, host.Documents());
            host.Click("FileClose");
            Assert.Equal("q1.xlsx", host.Get("itm_1", "getLabel"));
            host.Click("itm_1");
            Assert.Equal(new[] { WorkingCopy("Reports/q1.xlsx") }, host.Documents());
        }

        [Fact]
        public void AWritableOpenOfAWorkbookOpenReadOnlyIsRefused()
        {
            AddDocument("Reports/q1.xlsx", "Figures");
            var host = Load("excel");
            // The true argument makes this open read-only, as the next assertion shows. The
            // writable open that follows must then be refused, with no check-out and no second
            // copy.
            host.Integrator.RequestOpen(PWIntegratorClass.IdOf("Reports/q1.xlsx"), true);
            Assert.True(App(host).ActiveWorkbook.ReadOnly);
            host.Integrator.Answers.Enqueue("Reports/q1.xlsx");
            host.Click("FileOpen");
            Assert.Contains(host.Messages, m => m.Contains("already open read-only"));
            Assert.False(CheckedOut("Reports/q1.xlsx"));
            Assert.Single(host.Documents());
        }

        [Fact]
        public void AWorkbookWithTheNameOfAnOpenOneIsRefusedAndClosedInTheDms()
        {
            AddDocument("Old/q1.xlsx", "Old");
            var host = Open("Reports/q1.xlsx");
            host.Integrator.Answers.Enqueue("Old/q1.xlsx");
            // This q1.xlsx comes from another folder but has the same file name as the open
            // workbook, so it is refused and left checked in.
            host.Click("PWOpenDocument");
            Assert.Contains(host.Messages, m => m.Contains("same name"));
            Assert.False(CheckedOut("Old/q1.xlsx"));
            Assert.Equal(new[] { WorkingCopy("Reports/q1.xlsx") }, host.Documents());
        }

        [Fact]
        public void AFileExcelCannotReadIsClosedInTheDms()
        {
            var host = Open("Reports/memo.docx", "Memo");
            // A .docx holding Memo is not a workbook Excel can open; the add-in reports this,
            // leaves the document checked in and leaves no workbook open.
            Assert.Contains(host.Messages, m => m.Contains("could not be opened"));
            Assert.False(CheckedOut("Reports/memo.docx"));
            Assert.Empty(host.Documents());
        }

        [Fact]
        public void SaveSendsTheNewContentToTheStore()
        {
            var host = Open("Reports/q1.xlsx");
            App(host).ActiveWorkbook.Text += " and more";
            host.Click("FileSave");
            // The upload runs in the background, so the store is polled with Until; a save keeps
            // the document checked out.
            Assert.True(Until(host, () => Stored("Reports/q1.xlsx") == "Figures and more"));
            Assert.True(CheckedOut("Reports/q1.xlsx"));
        }

        [Fact]
        public void SavingANewWorkbookMakesADmsDocument()
        {
            var host = Load("excel");
            host.Click("FileNew");
            App(host).ActiveWorkbook.Text = "New book";
            // Only a folder is given, so the workbook is stored under Excel's own name, Book1,
            // with .xlsx added. The working copy then takes the untitled workbook's place.
            host.Integrator.Answers.Enqueue("Reports/");
            WithoutBackstage(() => host.Click("FileSave"));
            Assert.Equal("New book", Stored("Reports/Book1.xlsx"));
            Assert.Equal(WorkingCopy("Reports/Book1.xlsx"), App(host).ActiveWorkbook.FullName);
            Assert.True(CheckedOut("Reports/Book1.xlsx"));
        }

        [Fact]
        public void SavingAReadOnlyWorkbookAsksForANewDocument()
        {
            AddDocument("Reports/q1.xlsx", "Figures");
            var host = Load("excel");
            // The |ro suffix asks for a read-only open, so the first save asks whether to save it
            // as a new document.
            host.Integrator.Answers.Enqueue("Reports/q1.xlsx|ro");
            host.Click("FileOpen");
            host.Integrator.Answers.Enqueue("Reports/q2.xlsx");
            WithoutBackstage(() => host.Click("FileSave"));
            // With no reply queued, the question ends with No and nothing is stored; the queued
            // Yes below lets the second save go to q2.xlsx.
            Assert.Contains(host.Messages, m => m.Contains("q1.xlsx is open read-only") && m.EndsWith("No"));
            Assert.False(File.Exists(Path.Combine(Store, "Reports/q2.xlsx")));

            host.Replies.Enqueue(System.Windows.Forms.DialogResult.Yes);
            WithoutBackstage(() => host.Click("FileSave"));
            Assert.Equal("Figures", Stored("Reports/q2.xlsx"));
            Assert.Equal(WorkingCopy("Reports/q2.xlsx"), App(host).ActiveWorkbook.FullName);
        }

        [Fact]
        public void SaveAsIntoTheDmsUsesTheChosenFormatAndClosesTheOriginal()
        {
            var host = Open("Reports/q1.xlsx");
            // The .xls extension chooses the Excel 97-2003 format, xlExcel8. The new document
            // stays checked out, and q1.xlsx is checked in in the background.
            host.Integrator.Answers.Enqueue("Reports/q2.xls");
            host.Click("FileSaveAs");
            Assert.Equal("Figures", Stored("Reports/q2.xls"));
            Assert.Equal(Excel.XlFileFormat.xlExcel8, App(host).ActiveWorkbook.FileFormat);
            Assert.True(CheckedOut("Reports/q2.xls"));
            Assert.True(Until(host, () => !CheckedOut("Reports/q1.xlsx")));
        }

        [Fact]
        public void APathTooLongIsRefusedAndTheNextChoiceSaved()
        {
            var host = Open("Reports/q1.xlsx");
            // The relative name alone is 8 + 240 + 5 = 253 characters. Under the working folder it
            // is refused as too long, and the same click retries with the second queued answer.
            string tooLong = "Reports/" + new string('x', 240) + ".xlsx";
            host.Integrator.Answers.Enqueue(tooLong);
            host.Integrator.Answers.Enqueue("Reports/q2.xlsx");
            host.Click("FileSaveAs");
            Assert.Contains(host.Messages, m => m.Contains("too long"));
            Assert.False(File.Exists(Path.Combine(Store, tooLong)));
            Assert.Equal("Figures", Stored("Reports/q2.xlsx"));
        }

        [Fact]
        public void CancellingTheDmsSaveAsLeavesItToExcelAndClosesTheDmsDocument()
        {
            var host = Open("Reports/q1.xlsx");
            string local = Path.Combine(Store, "mine.xlsx");
            // No DMS answer is queued, so the DMS Save As is cancelled and Excel's own dialog
            // takes this local path. The workbook then lives outside the DMS, and the DMS document
            // is checked in.
            host.DialogAnswer(local);
            host.Click("FileSaveAs");
            Assert.Equal(new[] { local }, host.Documents());
            Assert.True(Until(host, () => !CheckedOut("Reports/q1.xlsx")));
        }

        [Fact]
        public void ShortcutsRunTheCommandsThroughTheMenuButtons()
        {
            // Each Shortcut call presses the key on the given document. Ctrl+O opens it, and
            // Ctrl+S stores the appended text, so Tasks becomes Tasks Gas 40. F12 saves as a2.xlsx
            // and releases a.xlsx, and Ctrl+F4 closes and checks in.
            Assert.Equal(WorkingCopy("Costs/o.xlsx"), App(Shortcut("excel", "Ctrl+O", "Costs/o.xlsx")).ActiveWorkbook.FullName);
            Shortcut("excel", "Ctrl+S", "Costs/rent.xlsx", " Gas 40");
            Assert.Equal("Tasks Gas 40", Stored("Costs/rent.xlsx"));
            Assert.Equal(WorkingCopy("Costs/a2.xlsx"), App(Shortcut("excel", "F12", "Costs/a.xlsx", null, "Costs/a2.xlsx")).ActiveWorkbook.FullName);
            Assert.False(CheckedOut("Costs/a.xlsx"));
            Assert.Equal(0, App(Shortcut("excel", "Ctrl+F4", "Costs/c.xlsx")).Workbooks.Count);
            Assert.False(CheckedOut("Costs/c.xlsx"));
        }

        [Fact]
        public void CloseChecksTheWorkbookIn()
        {
            var host = Open("Reports/q1.xlsx");
            host.Click("FileClose");
            Assert.Empty(host.Documents());
            Assert.True(Until(host, () => !CheckedOut("Reports/q1.xlsx")));
        }

        [Fact]
        public void ClosingAWorkbookClosesEveryUntitledWorkbookBoundToVba()
        {
            var host = Load("excel");
            // Two untitled workbooks are bound to VBA through the CodeName ThisWorkbook, and a
            // third, unbound one is active. Closing the active one must take the bound ones with
            // it, leaving none open.
            App(host).Workbooks.Add().CodeName = "ThisWorkbook";
            App(host).Workbooks.Add().CodeName = "ThisWorkbook";
            App(host).Workbooks.Add();
            host.Click("FileClose");
            Assert.Empty(host.Documents());
        }

        [Fact]
        public void ThePropertiesDialogSetsTheDocumentsProperties()
        {
            var host = Open("Reports/q1.xlsx");
            Assert.True((bool)host.Get("PWDocumentProperties", "getEnabled"));
            // The answer sets Status to Final in the properties dialog; Property then reads it
            // back from the DMS.
            host.Integrator.Answers.Enqueue("Status=Final");
            host.Click("PWDocumentProperties");
            string status = Property(host, "Reports/q1.xlsx", "Status");
            Assert.Equal("Final", status);
        }

        [Fact]
        public void APictureFromTheDmsIsPlacedAtTheActiveCell()
        {
            AddDocument("Pictures/logo.png", "PNG");
            var host = Open("Reports/q1.xlsx");
            host.Integrator.Answers.Enqueue("Pictures/logo.png");
            // Under Mono the release of the inserted picture throws; the picture is in by then.
            Assert.IsType<ArgumentException>(Record.Exception(() => host.Click("InsertPictureFromPW")).InnerException);
            Excel.Shape picture = ((Excel.Worksheet)App(host).ActiveSheet).Shapes[1];
            Assert.Equal(WorkingCopy("Pictures/logo.png"), picture.SourceFile);
            Assert.Contains("PW MS Excel.16\tinsert\t" + WorkingCopy("Pictures/logo.png"), Usage());
        }

        [Fact]
        public void AnObjectFromTheDmsIsEmbeddedAndTheWorkbookItLeavesOpenIsClosed()
        {
            AddDocument("Reports/data.xlsx", "Data");
            var host = Open("Reports/q1.xlsx");
            host.Integrator.Answers.Enqueue("Reports/data.xlsx");
            host.Click("InsertObjectFromPW");
            Assert.Equal(WorkingCopy("Reports/data.xlsx"), ((Excel.Worksheet)App(host).ActiveSheet).Shapes[1].SourceFile);
            // Embedding opens data.xlsx as a second workbook, so both are open right after the
            // click; data.xlsx is closed later in the background.
            Assert.Equal(2, host.Documents().Count());
            Assert.True(Until(host, () => host.Documents().SequenceEqual(new[] { WorkingCopy("Reports/q1.xlsx") })));
        }

        [Fact]
        public void UpgradeAttributesRewritesTheAttributeFormulas()
        {
            var host = Open("Reports/q1.xlsx");
            // Each string is sheet!cell=content, so == makes a formula. In the attributes sheet,
            // row 1 is a header and row 2 gives Title the id 1111.
            foreach (string cell in new[] { "#PW.Attributes!A1=Name", "#PW.Attributes!B1=Id", "#PW.Attributes!A2=Title",
                "#PW.Attributes!B2=1111", "Sheet1!A1=Title", "Sheet1!B1==GetDocumentProperty(A1)",
                "Sheet1!B2==GetDocumentProperty(\"Title\")", "Sheet1!B3==GetDocumentProperty(\"Author\")" })
                host.Cell(cell);
            App(host).ActiveWorkbook.Worksheets.Add("Locked").ProtectContents = true;
            Assert.True((bool)host.Get("UpgradeAttributes", "getEnabled"));
            host.Click("UpgradeAttributes");
            // B1 names Title through A1 and B2 names it in quotes, and both become =@1111. Author
            // has no row, so B3 keeps its formula. That gives 3 found, 2 upgraded (all in Sheet1)
            // and 1 failed.
            Assert.Equal("=@1111", host.Cell("Sheet1!B1"));
            Assert.Equal("=@1111", host.Cell("Sheet1!B2"));
            Assert.Equal("=GetDocumentProperty(\"Author\")", host.Cell("Sheet1!B3"));
            Assert.Equal("Upgrade Attributes: 3 attributes found, 2 upgraded in 1 sheets, 1 failed. -> OK", host.Messages.Single());
        }

        [Fact]
        public void UpgradeAttributesWithoutTheAttributesSheetOnlySaysSo()
        {
            var host = Open("Reports/q1.xlsx");
            host.Cell("Sheet1!A1==GetDocumentProperty(\"Title\")");
            host.Click("UpgradeAttributes");
            Assert.Contains(host.Messages, m => m.Contains("attributes sheet was not found"));
            Assert.Equal("=GetDocumentProperty(\"Title\")", host.Cell("Sheet1!A1"));
        }

        [Fact]
        public void WithTheIntegrationSwitchedOffExcelOpensOnItsOwn()
        {
            AddDocument("Reports/q1.xlsx", "Figures");
            string local = Path.Combine(Store, "mine.xlsx");
            File.WriteAllText(local, "Mine");
            var host = Load("excel");
            host.Click("PWIntegrationSwitch");
            // Switching off writes the host's tag into the .dmsoff file in the store folder. After
            // that, FileOpen is Excel's own, so the queued DMS answer goes unused and the local
            // file opens.
            Assert.Contains("PW MS Excel.16", File.ReadAllLines(Path.Combine(Store, ".dmsoff")));
            host.Integrator.Answers.Enqueue("Reports/q1.xlsx");
            host.DialogAnswer(local);
            host.Click("FileOpen");
            Assert.Equal(new[] { local }, host.Documents());
            Assert.False(CheckedOut("Reports/q1.xlsx"));
        }

        [Fact]
        public void TheAdministratorsSwitchRefusesTheDmsOpen()
        {
            // The variable is set for the whole test process; with it, the switch is greyed out
            // and a DMS open is refused with a message.
            Environment.SetEnvironmentVariable("DMS_GENERAL_OFF", "1");
            AddDocument("Reports/q1.xlsx", "Figures");
            var host = Load("excel");
            Assert.False((bool)host.Get("PWIntegrationSwitch", "getEnabled"));
            host.Integrator.Answers.Enqueue("Reports/q1.xlsx");
            host.Click("PWOpenDocument");
            Assert.Contains(host.Messages, m => m.Contains("disabled by the administrator"));
            Assert.Empty(host.Documents());
            Assert.False(CheckedOut("Reports/q1.xlsx"));
        }

        [Fact]
        public void TheRibbonIsRefreshedWhenInsertingBecomesImpossible()
        {
            var host = Load("excel");
            // The picture button is not refreshed during Load; the refresh comes later, so Until
            // polls the ribbon's record of invalidated controls.
            Assert.DoesNotContain("InsertPictureFromPW", host.Ribbon.Invalidated);
            Assert.True(Until(host, () => host.Ribbon.Invalidated.Contains("InsertPictureFromPW")));
        }

        [Fact]
        public void ADdeOpenWaitsUntilTheActivationDialogIsClosed()
        {
            AddDocument("Reports/q1.xlsx", "Figures");
            var host = Load("excel");
            // While the activation dialog is shown, an open requested from outside waits: after
            // pumping the host, no workbook is open yet.
            App(host).ShowActivationDialog(true);
            host.Integrator.RequestOpen(PWIntegratorClass.IdOf("Reports/q1.xlsx"), false);
            host.Pump(500);
            Assert.Empty(host.Documents());
            App(host).ShowActivationDialog(false);
            Assert.True(Until(host, () => host.Documents().SequenceEqual(new[] { WorkingCopy("Reports/q1.xlsx") })));
            Assert.True(CheckedOut("Reports/q1.xlsx"));
        }

        [Fact]
        public void HiddenExcelIsClosedWhenOnlyATemporaryDmsCopyIsLeft()
        {
            // The copy sits in a PWO1.tmp folder, which the add-in treats as temporary. Opened by
            // automation in a hidden Excel, it is the only workbook, so Excel must quit; Until
            // gets a longer wait for this.
            string copy = Path.Combine(Store, "PWO1.tmp", "book.xlsx");
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.WriteAllText(copy, "Copy");
            var host = Load("excel");
            host.Automation(copy);
            Assert.True(Until(host, () => App(host).HasQuit, 15000));
            Assert.Empty(host.Documents());
        }

        [Fact]
        public void UnloadClosesTheWorkbooksWithoutSaving()
        {
            AddDocument("Reports/q1.xlsx", "Figures");
            // RunHost runs the host as its own process with a script: answer queues the DMS
            // choice, click presses a control and edit changes the workbook text.
            string output = RunHost("excel answer:Reports/q1.xlsx click:FileOpen \"edit: more\"");
            Assert.Contains("Documents open in excel: " + WorkingCopy("Reports/q1.xlsx"), output);
            // The working copy still holds Figures, so the edit was not saved when the host
            // unloaded.
            Assert.Equal("Figures", File.ReadAllText(WorkingCopy("Reports/q1.xlsx")));
            // Under Mono the unload stops at the first release of an Office object.
            Assert.Contains("Unloading stopped: ArgumentException", output);
        }
    }
}
