// Host actions of Excel only (Host.exe offers them as <method>:<argument>).
using Microsoft.Office.Interop.Excel;

namespace Host
{
    public partial class OfficeHost
    {
        /// <summary>The DMS starts Excel without a window and opens this file in it.</summary>
        public void Automation(string path)
        {
            App<Application>().Visible = false;
            App<Application>().Workbooks.Open(path);
        }

        /// <summary>Excel's activation dialog opens ("show") or closes ("close").</summary>
        public void ActivationDialog(string state)
        {
            App<Application>().ShowActivationDialog(state == "show");
        }

        /// <summary>"Sheet!A1=value" fills a cell of the active workbook (the sheet is added when missing);
        /// "Sheet!A1" gives what the cell holds.</summary>
        public object Cell(string assignment)
        {
            string[] parts = assignment.Split(new[] { '=' }, 2);
            string[] place = parts[0].Split('!');
            Workbook workbook = App<Application>().ActiveWorkbook;
            Worksheet sheet = null;
            foreach (Worksheet candidate in workbook.Worksheets)
                if (candidate.Name == place[0])
                    sheet = candidate;
            sheet = sheet ?? workbook.Worksheets.Add(place[0]);
            Range cell = sheet.get_Range(place[1]);
            if (parts.Length == 1)
                return cell.Formula;
            cell.Formula = parts[1];
            return null;
        }
    }
}
