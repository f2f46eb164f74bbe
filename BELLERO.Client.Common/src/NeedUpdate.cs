/*
 * Three update states, with NONE first and so the zero default.
 */
namespace BELLERO.Client.Common
{
    public enum NeedUpdate
    {
        NONE, FULL, DELTA
    }
}
