namespace Microsoft.Office.Interop.Outlook
{
    public class Placeholder { }
}
