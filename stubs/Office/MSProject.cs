namespace Microsoft.Office.Interop.MSProject
{
    public class Placeholder { }
}
