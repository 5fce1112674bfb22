/*
 * The basic patient record that PatientDetailsExt extends. Gender is a nullable char, so an
 * unknown gender can be null, unlike the plain char used in AppointmentDetails and Recalls.
 */
namespace Renmera.Office.DataTransferObjects
{
    public class PatientDetails
    {
        public int PatientId { get; set; }
        public string GivenName { get; set; }
        public string FamilyName { get; set; }
        public char? Gender { get; set; }
        public string Dob { get; set; }
        public string HomePostcode { get; set; }
        public string MobilePhone { get; set; }
        public string ClinicCode { get; set; }
    }
}
