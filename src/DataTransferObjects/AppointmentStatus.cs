/*
 * Appointment statuses, each tagged with a Code attribute holding the same text as its name;
 * StatusByCode maps stored codes back through these attributes.
 */
using Renmera.Common;

namespace Renmera.Office.DataTransferObjects
{
    public enum AppointmentStatus
    {
        [Code("CU")]
        CU,
        [Code("AT")]
        AT,
        [Code("FP")]
        FP,
        [Code("AV")]
        AV
    }
}
