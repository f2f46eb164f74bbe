namespace BELLERO.ClientVSTO
{
    /// <summary>
    /// Size of an Excel worksheet grid (xlsx): a whole column has ROW_MAX_NUMBER rows and a whole
    /// row has COLUMN_MAX_NUMBER columns (XFD), so a range of that height or width is an entire
    /// column or row.
    /// </summary>
    internal static class ExcelLimits
    {
        public const int ROW_MAX_NUMBER = 1048576;
        public const int COLUMN_MAX_NUMBER = 16384;
    }
}
