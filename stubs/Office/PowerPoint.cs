namespace Microsoft.Office.Interop.PowerPoint
{
    public class Placeholder { }
}
