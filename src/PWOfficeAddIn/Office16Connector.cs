using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Core;
using System;
using Extensibility;
using System.Runtime.InteropServices;

namespace PWOfficeAddIn
{
    /// <summary>
    /// Connector that will control the Add-In in Office 2016.
    /// </summary>
    [ProgId("PWOfficeAddIn.Office16Connector"), Guid("A2D0B51F-AF3D-413F-8A9D-1F25D119D415")]
    public class Office16Connector : PWOfficeAddInImpl.OfficeConnectorBase
    {
        /// <summary>
        /// Returns the ProgId of the Add-In used for Office 2016.
        /// These ProgIds are used to register the Add-In with the appropriate office
        /// application. Different ProgIds are necessary 
        /// going from Office 2013 to 2016.
        /// </summary>
        public override string GetAddinProgId()
        {
            // This ProgId is the one Office 2016 registers, which differs from the Office 2013
            // ProgId.
            return "PWOfficeAddIn.ConnectProxy_16";
        }

        /// <summary>
        /// Returns true if the ProjectWise Office Add-In can be run above 
        /// specified version of the Office application. Since the Office 2016 we have
        /// different ProgId so we might use this function to 
        /// check the office version at runtime.
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        public override bool IsSupportedOfficeVersion(String version)
        {
            // Ordinal-culture prefix test on the normalized version string. For example
            // "16.0.4266.1001" passes, while "15.0" or an empty string fails.
            return version.StartsWith("16.0");
        }
    }
}
