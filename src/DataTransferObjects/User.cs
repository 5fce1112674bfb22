/*
 * A user's id and names, with DoctorCode and HpiI kept beside them as plain text.
 */
namespace Renmera.Office.DataTransferObjects
{
    public class User
    {
        public string UserID { get; set; }
        public string GivenName { get; set; }
        public string FamilyName { get; set; }
        public string DoctorCode { get; set; }
        public string HpiI { get; set; }
    }
}
