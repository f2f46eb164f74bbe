/*
 * Five kinds numbered 0 to 4; NONE is the zero default.
 */
namespace BELLERO.Client.Common
{
    public enum PartialType
    {
        NONE,
        INTERVAL,
        FULL_SHEET,
        CHART,
        WORKBOOK
    }
}
