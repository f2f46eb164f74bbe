namespace BELLERO.Client.Common
{
    /// <summary>
    /// Pairs the local name of a table with its original name.
    /// </summary>
    public class TableName
    {
        [Newtonsoft.Json.JsonConstructor]
        public TableName(string localName, string originalName)
        {
            this.localName = localName;
            this.originalName = originalName;
        }

        /// <summary>
        /// A copy of another pair, so that changing the copy leaves the original as it was.
        /// </summary>
        public TableName(TableName tableName)
        {
            this.localName = tableName.localName;
            this.originalName = tableName.originalName;
        }

        public string localName;
        public string originalName;
    }
}
