/*
 * Integration tests for the HI audit and reference-data writes, run against the default office
 * database. Each test seeds its own rows under fresh codes from Db, calls an HI method, then reads
 * the stored columns back as one concatenated string or a LIST over ordered rows. A single
 * equality check can then cover many fields at once. COALESCE in those reads turns nulls into
 * empty segments, so a null column still leaves its '|' in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renmera.Office.Data;
using Renmera.Office.DataTransferObjects;
using Xunit;

namespace Renmera.Office.Data.Tests
{
    /// <summary>
    /// Classes that share this xUnit collection name run one after another rather than in parallel,
    /// which matters because a test here empties and refills the PRACTICE table.
    /// </summary>
    [Collection("Practice settings")]
    public class HITests
    {
        /// <summary>
        /// Only the id and family name vary; the birth date, gender, IHI and both statuses are
        /// fixed, so the number status read back from the batch tables is always 1.
        /// </summary>
        private static PatientHILite Patient(int id, string family)
        {
            return new PatientHILite { PatientID = id, FamilyName = family, GivenName = "Ann", DateOfBirth = new DateTime(1980, 1, 2), Gender = "F", EHealthID = "8003601111111111", EHealthIDNumberStatus = 1, EHealthIDRecordStatus = 2 };
        }

        [Fact]
        public void AddAuditTrailRecordsTheInitiatorAndTheHpiO()
        {
            Db.Select();
            // Fresh eight-character codes keep these rows from clashing with other tests or
            // earlier runs against the same database.
            string user = Db.Code(), doctor = Db.Code(), clinic = Db.Code(), bare = Db.Code(), ihi = Db.Code();
            // The doctor carries the HPI-I that must reach the audit row through the staff
            // member's DOCTOR_CODE; the doubled quote stores O'Neil.
            Db.Exec("INSERT INTO TREATING_DOCTORS (DOCTOR_CODE, EHEALTHID) VALUES (@P0, 'HPII1')", doctor);
            Db.Exec("INSERT INTO STAFF (STAFF_ID, USER_NAME, GIVEN_NAME, FAMILY_NAME, DOCTOR_CODE) VALUES (@P0, @P0, 'Kim', 'O''Neil', @P1)", user, doctor);
            Db.Exec("INSERT INTO CLINICS (CLINIC_CODE, EHEALTHID) VALUES (@P0, 'HPIO-BRANCH')", clinic);
            // A clinic with no EHEALTHID, used below to force the fallback to the practice's
            // identifier.
            Db.Exec("INSERT INTO CLINICS (CLINIC_CODE) VALUES (@P0)", bare);
            // Emptying PRACTICE first leaves exactly one row, so the fallback value is known.
            Db.Exec("DELETE FROM PRACTICE");
            Db.Exec("INSERT INTO PRACTICE (EHEALTHID) VALUES ('HPIO-PRACTICE')");

            // The returned value is the new HI_AUDIT_REQUESTS_ID; 42 is the patient id to be
            // stored.
            int id = HI.AddAuditTrail(new DateTime(2026, 5, 6, 7, 8, 9), "T1", ihi, 42, user, clinic, "search", "3.0");
            Assert.True(id > 0);
            // The initiator's names, doctor code and HPI-I are expected to come from STAFF and
            // TREATING_DOCTORS by user name, and the HPI-O from the branch clinic.
            Assert.Equal("T1|" + ihi + "|42|" + user + "|Kim|O'Neil|" + doctor + "|HPII1|HPIO-BRANCH|search|3.0",
                Db.Scalar("SELECT HI_TRANSACTION_ID || '|' || EHEALTHID || '|' || PATIENT_ID || '|' || INITIATOR_USER_NAME || '|' || INITIATOR_GIVEN_NAME || '|' || INITIATOR_FAMILY_NAME || '|' || INITIATOR_DOCTOR_CODE || '|' || DOCTOR_EHEALTHID_HPII || '|' || CLINIC_EHEALTHID_HPIO || '|' || HI_SERVICE_OPERATION || '|' || HI_SERVICE_VERSION FROM HI_AUDIT_REQUESTS WHERE HI_AUDIT_REQUESTS_ID = @P0", id));
            Assert.Equal(new DateTime(2026, 5, 6, 7, 8, 9), HI.getLastRequestDate(ihi));

            int other = HI.AddAuditTrail(new DateTime(2026, 5, 7), "T2", ihi, null, user, bare, "search", "3.0");
            // The test expects the next request to take the very next id.
            Assert.Equal(id + 1, other);
            // The bare clinic has no HPI-O, so the practice's value is stored instead.
            Assert.Equal("HPIO-PRACTICE", Db.Scalar("SELECT CLINIC_EHEALTHID_HPIO FROM HI_AUDIT_REQUESTS WHERE HI_AUDIT_REQUESTS_ID = @P0", other));
            // Both requests name the same IHI, and the later request date wins.
            Assert.Equal(new DateTime(2026, 5, 7), HI.getLastRequestDate(ihi));

            HI.AddAuditTrailResponseId(id, ihi);
            // An empty IHI is expected to add no response row, so the LIST over this request holds
            // only the first IHI.
            HI.AddAuditTrailResponseId(id, "");
            Assert.Equal(ihi, Db.Scalar("SELECT LIST(EHEALTHID) FROM HI_AUDIT_RESPONSE_IDS WHERE HI_AUDIT_REQUESTS_ID = @P0", id));
        }

        [Fact]
        public void AddAuditErrorRecordsTheErrorAndItsDate()
        {
            Db.Select();
            string ihi = Db.Code();
            // An IHI with no audit rows gives DateTime.MinValue rather than null from both
            // lookups.
            Assert.Equal(DateTime.MinValue, HI.getLastErrorDate(ihi));
            Assert.Equal(DateTime.MinValue, HI.getLastRequestDate(ihi));
            HI.AddAuditError("T1", new DateTime(2026, 1, 2), "E01", "it's wrong", ihi, 7, "Lee", "Ann", new DateTime(1980, 1, 2));
            // Nulls for the patient id, names and birth date must be accepted.
            HI.AddAuditError("T2", new DateTime(2026, 3, 4), "E02", "again", ihi, null, null, null, null);
            // Of the two errors for this IHI, the later error date is returned.
            Assert.Equal(new DateTime(2026, 3, 4), HI.getLastErrorDate(ihi));
            // Casting to DATE makes the birth date print as 1980-01-02; the apostrophe in the
            // message must come back unchanged.
            Assert.Equal("E01|it's wrong|7|Lee|1980-01-02", Db.Scalar("SELECT ERROR_NUMBER || '|' || ERROR_MESSAGE_TEXT || '|' || PATIENT_ID || '|' || FAMILY_NAME || '|' || CAST(DATE_OF_BIRTH AS DATE) FROM HI_AUDIT_ERRORS WHERE EHEALTHID = @P0 AND HI_TRANSACTION_ID = 'T1'", ihi));
        }

        [Fact]
        public void BatchReportsRecordThePatientsAndTheIhis()
        {
            Db.Select();
            string batch = Db.Code();
            int id = Db.Id();
            // Report type 1 carries new and original IHI details; type 2 below passes nulls for
            // all of them.
            HI.AddAuditBatchUpdateReport(1, batch, DateTime.Now, Patient(id, "O'Hara"), "8003602222222222", 3, 4, "8003601111111111", 2, 1);
            HI.AddAuditBatchUpdateReport(2, batch, DateTime.Now, Patient(id, "Lee"), null, null, null, null, null, null);
            // LIST over a subquery ordered by REPORT_TYPE fixes the row order, and the three empty
            // segments of the type-2 row come from COALESCE on its nulls.
            Assert.Equal("1|O'Hara|8003602222222222|4|2;2|Lee|||",
                Db.Scalar("SELECT LIST(REPORT_TYPE || '|' || FAMILY_NAME || '|' || COALESCE(NEW_EHEALTHID, '') || '|' || COALESCE(NEW_EHEALTHID_NUMBER_STATUS, '') || '|' || COALESCE(ORIG_EHEALTHID_RECORD_STATUS, ''), ';') FROM (SELECT * FROM HI_AUDIT_BATCH_UPDATE WHERE BATCH_ID = @P0 ORDER BY REPORT_TYPE)", batch));

            // The expected string shows these two exception kinds stored as 5 and 6.
            HI.AddAuditBatchSearchReport(DateTime.Now, batch, BatchSearchExceptionReportExceptionType.MoreThan1IHIMatch, Patient(id, "Lee"), "8003603333333333", 1, 2, Patient(id + 1, "Roe"), "E1", "two");
            // This call passes an empty IHI and no other patient, and both come back as empty
            // segments.
            HI.AddAuditBatchSearchReport(DateTime.Now, batch, BatchSearchExceptionReportExceptionType.NoIHIMatch, Patient(id, "Lee"), "", null, null, null, "E2", "none");
            Assert.Equal("5|8003603333333333|1|Roe|E1;6||||E2",
                Db.Scalar("SELECT LIST(EXCEPTION_TYPE || '|' || COALESCE(NEW_EHEALTHID, '') || '|' || COALESCE(NEW_EHEALTHID_NUMBER_STATUS, '') || '|' || COALESCE(OTHER_FAMILY_NAME, '') || '|' || ERROR_NUMBER, ';') FROM (SELECT * FROM HI_AUDIT_BATCH_SRCH_EXCPT WHERE BATCH_ID = @P0 ORDER BY EXCEPTION_TYPE)", batch));

            HI.AddAuditBatchVerifyReport(DateTime.Now, batch, BatchVerifyExceptionReportExceptionType.IHIDetailsUpdated, Patient(id, "Lee"), Patient(id + 1, "Roe"), "8003604444444444", 2, 1, "E3", "changed");
            HI.AddAuditBatchVerifyReport(DateTime.Now, batch, BatchVerifyExceptionReportExceptionType.NoIHIMatch, Patient(id, "Lee"), null, null, null, null, "E4", "none");
            // ORIG_EHEALTHID_NUMBER_STATUS is 1 in both rows because the Patient helper fixes it.
            Assert.Equal("1|1|8003604444444444|1|Roe|E3;2|1||||E4",
                Db.Scalar("SELECT LIST(EXCEPTION_TYPE || '|' || ORIG_EHEALTHID_NUMBER_STATUS || '|' || COALESCE(OTHER_EHEALTHID, '') || '|' || COALESCE(OTHER_EHEALTHID_NUMBER_STATUS, '') || '|' || COALESCE(OTHER_FAMILY_NAME, '') || '|' || ERROR_NUMBER, ';') FROM (SELECT * FROM HI_AUDIT_BATCH_VERIFY_EXCPT WHERE BATCH_ID = @P0 ORDER BY EXCEPTION_TYPE)", batch));
        }

        [Fact]
        public void UpdateReferenceDataInsertsUpdatesAndDeletesForItsListTypeAlone()
        {
            Db.Select();
            // Reads one list type only, ordered by code, as code=description pairs joined with
            // ';'.
            Func<ReferenceDataListType, object> stored = type => Db.Scalar("SELECT LIST(REFERENCE_CODE || '=' || REFERENCE_DESCRIPTION, ';') FROM (SELECT * FROM HI_REFERENCE_DATA WHERE LIST_TYPE = @P0 ORDER BY REFERENCE_CODE)", (int)type);
            // Splitting on '=' means a description containing '=' would be cut short.
            Func<string[], Dictionary<string, ReferenceElement>> list = pairs => pairs.Select(p => p.Split('=')).ToDictionary(p => p[0], p => new ReferenceElement(p[0], p[1]));

            HI.UpdateReferenceData(ReferenceDataListType.ProviderSpecialty, list(new[] { "A=Anaesthetics", "B=Cardiology" }));
            HI.UpdateReferenceData(ReferenceDataListType.OrganisationService, list(new[] { "A=Hospital" }));
            Assert.Equal("A=Anaesthetics;B=Cardiology", stored(ReferenceDataListType.ProviderSpecialty));

            // Code A is dropped, B gets a new description and C is added; C's description also
            // checks that an apostrophe round-trips.
            HI.UpdateReferenceData(ReferenceDataListType.ProviderSpecialty, list(new[] { "B=Cardiac surgery", "C=Children's" }));
            Assert.Equal("B=Cardiac surgery;C=Children's", stored(ReferenceDataListType.ProviderSpecialty));
            // The OrganisationService list also has a code A, and it must survive the
            // ProviderSpecialty update.
            Assert.Equal("A=Hospital", stored(ReferenceDataListType.OrganisationService));
        }
    }
}
