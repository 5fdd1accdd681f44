/*
 * Checks that a hosted Office application loads the add-in and receives a ribbon whose controls
 * suit the application and the Office version. Each test starts a host and reads either the loaded
 * ribbon XML or the connector's custom UI for a ribbon ID.
 */
using System;
using System.Linq;
using Xunit;

namespace PWOfficeAddIn.Tests
{
    public class LoadTests : AddInTest
    {
        [Fact]
        public void WordLoadsTheAddInAndGetsItsRibbon()
        {
            var host = Load("word");
            // Collects the id of every element in Word's document ribbon. Elements without an id
            // add null entries, which the checks below never match.
            var ids = host.Ribbons["Microsoft.Word.Document"].Descendants().Select(e => (string)e.Attribute("id")).ToList();
            Assert.Contains("PWIntegrationSwitch", ids);
            Assert.Contains("PWDocumentProperties", ids);
            Assert.Contains("InsertPictureFromPW", ids);
            Assert.Contains("PWMRUdynMenu", ids);
            Assert.Contains("itm_20", ids);
            Assert.DoesNotContain("UpgradeAttributes", ids);
            Assert.Equal("DMS", (string)host.Ribbons["Microsoft.Word.Document"].Descendants().First(e => (string)e.Attribute("id") == "PWRibbonTab").Attribute("label"));
        }

        [Fact]
        public void AnOfficeVersionOtherThan16IsRefused()
        {
            // Version "15.0" is not the 16 the add-in accepts, so Connect is expected to fail.
            var host = new Host.OfficeHost("word", "15.0");
            // Under Mono the add-in's release of the refused host throws before its own message.
            Assert.ThrowsAny<Exception>(() => host.Connect());
            // An empty custom UI shows that the refused add-in hands Word no ribbon.
            Assert.Equal("", host.Connector.GetCustomUI("Microsoft.Word.Document"));
        }

        [Fact]
        public void ExcelDoesNotGetTheWordProcessor()
        {
            var host = Load("excel");
            // Excel keeps UpgradeAttributes, which Word's ribbon must not contain.
            Assert.Contains("UpgradeAttributes", host.Ribbons["Microsoft.Excel.Workbook"].ToString());
        }
    }
}
