/*
 * Enumerations naming the exception categories for batch IHI search and batch verify reports, and
 * the kinds of provider and organisation reference data lists.
 */
namespace Renmera.Office.Data
{
    /// <summary>
    /// Other is listed first, so it is the value 0 that an unset field of this type holds.
    /// </summary>
    public enum BatchSearchExceptionReportExceptionType
    {
        Other,
        IHIAssignedToAnotherPatientRecordDuplicate,
        IHIAssignedToAnotherPatientRecordReplica,
        IHIRecordStatusOtherThanVerified,
        IHINumberStatusOtherThanActive,
        MoreThan1IHIMatch,
        NoIHIMatch
    }

    public enum BatchVerifyExceptionReportExceptionType
    {
        Other,
        IHIDetailsUpdated,
        NoIHIMatch
    }

    public enum ReferenceDataListType
    {
        ProviderTypeCode,
        ProviderSpecialty,
        ProviderSpecialisation,
        OrganisationTypeCode,
        OrganisationService,
        OrganisationServiceUnit
    }
}
