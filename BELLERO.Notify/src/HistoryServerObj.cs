/*
 * Pairs a host name with an integer state value.
 */
namespace BELLERO.Notify
{
    public class HistoryServerObj
    {
        public string hostname;

        public int state;
    }
}
