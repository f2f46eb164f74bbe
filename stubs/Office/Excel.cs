// Stand-in for the Excel interop types (Microsoft.Office.Interop.Excel), which no registry serves:
// only the members that the project's code uses. There is no Excel here to attach to.
namespace Microsoft.Office.Interop.Excel
{
    public interface Application
    {
        /// <summary>
        /// The Office COM add-ins; late bound, so a program's own COMAddIns declaration fits it.
        /// </summary>
        dynamic COMAddIns { get; }
    }
}
