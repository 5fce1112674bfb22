/*
 * A patient's arrival for an appointment, passed in to be recorded; the tests expect AttendanceId,
 * AppointmentTime and Status to be filled in on the returned object.
 */
namespace Renmera.Office.DataTransferObjects
{
    public class AttendanceDetails
    {
        public int AttendanceId { get; set; }
        public int AppointmentId { get; set; }
        public int PatientId { get; set; }
        public string ClinicCode { get; set; }
        public string DoctorId { get; set; }
        public string ArrivalDateTime { get; set; }
        public string AppointmentTime { get; set; }
        public AppointmentStatus Status { get; set; }
    }
}
