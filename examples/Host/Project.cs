// Host actions of Project only.
using System;
using Microsoft.Office.Interop.MSProject;

namespace Host
{
    public partial class OfficeHost
    {
        /// <summary>The user's answer to Project's "save changes?" when a project with changes closes (savechanges:Yes|No|Cancel).</summary>
        public void SaveChanges(string answer)
        {
            App<Application>().SaveChangesAnswer = answer == "Cancel" ? (bool?)null : answer == "Yes";
        }

        /// <summary>The user closes Project (quit): ApplicationBeforeClose, then each project is closed.</summary>
        public object Quit(string unused)
        {
            return App<Application>().Quit();
        }
    }
}
