// Stand-in for the Office Core interop types (office.dll), which no registry serves: only the
// members that the project's code uses.
namespace Microsoft.Office.Core
{
    /// <summary>
    /// Base of the Office collection and object interfaces.
    /// </summary>
    public interface _IMsoDispObj
    {
    }
}
