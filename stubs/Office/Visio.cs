namespace Microsoft.Office.Interop.Visio
{
}
