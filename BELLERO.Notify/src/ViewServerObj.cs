/*
 * Pairs a host name with an integer state value.
 */
namespace BELLERO.Notify
{
    public class ViewServerObj
    {
        public string hostname;
        public int state;
    }
}
