namespace Microsoft.Office.Interop.PowerPoint
{
}
