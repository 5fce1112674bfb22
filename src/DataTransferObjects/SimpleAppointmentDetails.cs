/*
 * The fields that an appointment update may change; the tests expect the stored patient name to
 * become the family name, a space, then the given name.
 */
namespace Renmera.Office.DataTransferObjects
{
    public class SimpleAppointmentDetails
    {
        public int AppointmentId { get; set; }
        public int PatientId { get; set; }
        public string PatientFamilyName { get; set; }
        public string PatientGivenName { get; set; }
        public string Notes { get; set; }
    }
}
