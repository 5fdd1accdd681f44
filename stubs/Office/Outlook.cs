namespace Microsoft.Office.Interop.Outlook
{
}
