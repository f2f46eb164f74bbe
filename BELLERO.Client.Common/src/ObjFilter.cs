/*
 * Nine object categories; NONE, being zero, is the default for an unassigned value.
 */
namespace BELLERO.Client.Common
{
    public enum ObjFilter
    {
        NONE,
        SNAPSHOT,
        CONNECTION,
        SHARING,
        FORM_FILLOUT,
        FORM_REPORT,
        COEDIT,
        OWNED,
        RECEIVED
    }
}
