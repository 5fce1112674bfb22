/*
 * One clinic's name, address and phone, keyed by the same ClinicCode that the appointment and
 * patient objects carry.
 */
namespace Renmera.Office.DataTransferObjects
{
    public class ClinicDetails
    {
        public string ClinicCode { get; set; }
        public string ClinicName { get; set; }
        public string AddressLine1 { get; set; }
        public string AddressLine2 { get; set; }
        public string SuburbTown { get; set; }
        public string PhoneNumber { get; set; }
    }
}
