/*
 * One due recall joined with the patient's name, address, birth date, phone and last booking. The
 * tests expect the address fields to come from the home address until the mailing address has a
 * postcode, and from the mailing address after that.
 */
namespace Renmera.Office.DataTransferObjects
{
    public class Recalls
    {
        public int Id { get; set; }
        public int PatientId { get; set; }
        public string DoctorId { get; set; }
        public string RecallDue { get; set; }
        public string Reason { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string AddressLine1 { get; set; }
        public string AddressLine2 { get; set; }
        public string Suburb { get; set; }
        public string Postcode { get; set; }
        public string Dob { get; set; }
        public char Gender { get; set; }
        public string Phone { get; set; }
        public string LastBooked { get; set; }
        public string LastAppointmentTime { get; set; }
    }
}
