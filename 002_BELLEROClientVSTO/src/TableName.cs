namespace BELLERO.ClientVSTO
{
    /// <summary>
    /// Pairs the local name of a table with its original name.
    /// </summary>
    public class TableName
    {
        public TableName(string localName, string originalName)
        {
            this.localName = localName;
            this.originalName = originalName;
        }

        public string localName;
        public string originalName;
    }
}
