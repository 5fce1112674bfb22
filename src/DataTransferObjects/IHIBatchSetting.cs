/*
 * Settings for a scheduled batch run: whether it is on, how often it runs, when it starts, how
 * many records go into each run and where the report is sent. BatchFrequency members have the
 * underlying values 0, 1 and 2 in their declared order, and the tests expect stored numbers to map
 * onto them that way.
 */
using System;

namespace Renmera.Office.DataTransferObjects
{
    public enum BatchFrequency
    {
        ONCE,
        DAILY,
        VERIFYBUNDLE
    }

    public class IHIBatchSetting
    {
        public bool Enabled { get; set; }
        public BatchFrequency Frequency { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime StartTime { get; set; }
        public int BatchSize { get; set; }
        public DateTime? LastRunDate { get; set; }
        public string EmailReportTo { get; set; }
        public string IntraMailReportTo { get; set; }
        public int TriggerNumber { get; set; }
        public BatchFrequency TriggerFrequency { get; set; }
    }
}
