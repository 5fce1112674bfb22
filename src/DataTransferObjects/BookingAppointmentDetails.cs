/*
 * The request to book an appointment, with start and end points as yyyyMMddHHmmss text.
 * AppointmentTypeId is nullable, so a booking may carry no type.
 */
namespace Renmera.Office.DataTransferObjects
{
    public class BookingAppointmentDetails
    {
        public string DoctorId { get; set; }
        public string ClinicCode { get; set; }
        public string StartPoint { get; set; }
        public string EndPoint { get; set; }
        public int PatientId { get; set; }
        public int? AppointmentTypeId { get; set; }
        public string AppointmentSource { get; set; }
        public string StaffId { get; set; }
        public string Notes { get; set; }
    }
}
