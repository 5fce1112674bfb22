/*
 * One working period of a doctor on one day, with times as text. Interval is in minutes; the tests
 * expect 15 for a 15-minute appointment type.
 */
namespace Renmera.Office.DataTransferObjects
{
    public class Schedules
    {
        public string StartTime { get; set; }
        public string EndTime { get; set; }
        public string ClinicCode { get; set; }
        public int Interval { get; set; }
        public int AppointmentActivityTypeId { get; set; }
        public string Description { get; set; }
    }
}
