/*
 * The full patient record: everything in PatientDetails plus title, alerts, email, home and work
 * phones, marital status, next of kin and emergency contact. Unlike the flat address fields of
 * AppointmentDetails, the home and mailing addresses are held as two Address objects.
 */
namespace Renmera.Office.DataTransferObjects
{
    public class PatientDetailsExt : PatientDetails
    {
        public Address HomeAddess { get; set; }
        public Address MailingAddess { get; set; }
        public string Title { get; set; }
        public string Alerts { get; set; }
        public string EmailAddress { get; set; }
        public string HomePhone { get; set; }
        public string WorkPhone { get; set; }
        public string MaritalStatus { get; set; }
        public string NokName { get; set; }
        public string NokRelationship { get; set; }
        public string NokHomePhone { get; set; }
        public string NokWorkPhone { get; set; }
        public string NokMobile { get; set; }
        public string EmergContactName { get; set; }
        public string EmergContactHomePhone { get; set; }
        public string EmergContactWorkPhone { get; set; }
        public string EmergContactMobile { get; set; }
    }

    /// <summary>
    /// One shape serves both the home and the mailing address; each is a reference, so a patient
    /// without one of them can leave it null.
    /// </summary>
    public class Address
    {
        public string AddressLine1 { get; set; }
        public string AddressLine2 { get; set; }
        public string Suburb { get; set; }
        public string PostCode { get; set; }
    }
}
