/*
 * One appointment type; Duration, CanLinkOther and IsActive are kept as text, so callers parse
 * them, and the tests read Duration in dd/MM/yyyy HH:mm:ss form.
 */
namespace Renmera.Office.DataTransferObjects
{
    public class AppointmentTypeDetails
    {
        public int AppointmentTypeId { get; set; }
        public string TypeCode { get; set; }
        public string Description { get; set; }
        public string Duration { get; set; }
        public string CanLinkOther { get; set; }
        public string IsActive { get; set; }
    }
}
