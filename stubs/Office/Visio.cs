namespace Microsoft.Office.Interop.Visio
{
    public class Placeholder { }
}
