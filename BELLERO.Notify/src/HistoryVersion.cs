/*
 * One version entry from the /history/getList reply, with number, creation time, tag and sender.
 */
namespace BELLERO.Notify
{
    public class HistoryVersion
    {
        public string view_id;
        public string view_server;
        public long version_number;
        public long creation_time;

        public VersionTag tag;
        public string sender;
    }
}
