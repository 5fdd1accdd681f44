namespace Microsoft.Office.Interop.MSProject
{
}
