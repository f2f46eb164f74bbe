namespace BELLERO.Notify
{
    /// <summary>
    /// Where a scheduled view stands against its next deadline.
    /// </summary>
    public enum ScheduleStatus
    {
        PENDING, COMPLETED, OVERDUE
    }
}
