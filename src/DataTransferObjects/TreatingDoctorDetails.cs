/*
 * A doctor's names with a single ClinicCode, keyed by the same DoctorId that the appointment
 * objects carry.
 */
namespace Renmera.Office.DataTransferObjects
{
    public class TreatingDoctorDetails
    {
        public string DoctorId { get; set; }
        public string FamilyName { get; set; }
        public string GivenName { get; set; }
        public string ClinicCode { get; set; }
    }
}
