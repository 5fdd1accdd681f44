// Addition to the office.dll stand-in (Core.cs) for the Visio processor, to be merged into Core.cs:
// VisioEventsProcessor.ExecuteSaveAs calls FindControl(type, id, Recursive: true), so Tag and Visible
// must be optional. Merged, this is simply "object Tag = null, object Visible = null, object Recursive = null"
// on CommandBar.FindControl; until then an extension method takes the short call.
namespace Microsoft.Office.Core
{
    public static class CommandBarVisioExtensions
    {
        public static CommandBarControl FindControl(this CommandBar bar, object Type, object Id, object Tag = null, object Visible = null, object Recursive = null)
        {
            return bar.FindControl(Type, Id, Tag, Visible, Recursive);
        }
    }
}
