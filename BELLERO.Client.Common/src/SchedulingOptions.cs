/*
 * Holds a due date and an optional recurrence, given as a pattern string and an end date that may
 * be null.
 */
using System;

namespace BELLERO.Client.Common
{
    public class SchedulingOptions
    {
        public DateTime dueDate;
        public string recurrencePattern;
        public DateTime? recurrenceEndDate;
        [Newtonsoft.Json.JsonConstructor()]
        public SchedulingOptions(DateTime dueDate, string recurrencePattern, DateTime? recurrenceEndDate)
        {
            this.dueDate = dueDate;
            this.recurrencePattern = recurrencePattern;
            this.recurrenceEndDate = recurrenceEndDate;
        }
    }
}
