namespace BELLERO.Notify
{
    /// <summary>
    /// The tag a user gave a version on the history server.
    /// </summary>
    public class VersionTag
    {
        public string title;
        public string comment;
    }
}
