/*
 * Integration tests for the Patient data methods: adding, listing, updating, IHI lookups and the
 * two batch selections. Add goes through Patient.AddPatient, while AddHi inserts rows directly so
 * that IHI fields, statuses and search dates can be set freely. Every batch result is filtered
 * down to this test's own ids, because the shared database also holds rows from other tests and
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renmera.Office.Data;
using Renmera.Office.DataTransferObjects;
using Xunit;

namespace Renmera.Office.Data.Tests
{
    public class PatientTests
    {
        /// <summary>
        /// The birth date is a yyyyMMddHHmmss string; the patient is added to clinic MAIN with
        /// postcode 2000.
        /// </summary>
        private static int Add(string given, string family, string dob = "19800102000000")
        {
            return Patient.AddPatient(new PatientDetails { GivenName = given, FamilyName = family, Gender = 'M', Dob = dob, ClinicCode = "MAIN", HomePostcode = "2000" }).PatientId;
        }

        /// <summary>A patient with the IHI details given, for the batch selections.</summary>
        private static int AddHi(string medicare, string ihi, object lastSearched, object lastUpdated = null, string status = "CUR")
        {
            // The id is chosen here rather than taken from a generator; the date literal
            // '02.01.1980' is day.month.year, so it is read as 2 January 1980.
            int id = Db.Id();
            Db.Exec("INSERT INTO PATIENTS (PATIENT_ID, GIVEN_NAME, FAMILY_NAME, DATE_OF_BIRTH, GENDER, STATUS_CODE, MEDICARE_NUMBER, EHEALTHID, EHEALTHID_NUMBER_STATUS, EHEALTHID_RECORD_STATUS, EHEALTHID_LAST_UPDATED, EHEALTHID_LAST_SEARCHED) VALUES (@P0, 'Ian', 'Hill', '02.01.1980', 'M', @P1, @P2, @P3, 1, 2, @P4, @P5)",
                id, status, medicare, ihi, lastUpdated, lastSearched);
            return id;
        }

        private static string Ihi()
        {
            // Db.Id is at most 1073741823, ten digits, and D10 pads it with zeros, so the result
            // is always 16 characters.
            return "800360" + Db.Id().ToString("D10");
        }

        [Fact]
        public void AddPatientStoresThePatientAndItsFileNumber()
        {
            Db.Select();
            string family = Db.Code();
            // GEN_ID with step 0 reads the PATIENTS generator without advancing it and returns a
            // 64-bit value, hence the long cast.
            int next = (int)(long)Db.Scalar("SELECT GEN_ID(PATIENTS, 0) FROM RDB$DATABASE") + 1;
            int id = Add("Ann", family);
            // The check is >= rather than == because other inserts may advance the generator at
            // the same time.
            Assert.True(id >= next);
            Assert.Equal(new DateTime(1980, 1, 2), Db.Scalar("SELECT DATE_OF_BIRTH FROM PATIENTS WHERE PATIENT_ID = @P0", id));
            Assert.Equal("CUR", Db.Scalar("SELECT STATUS_CODE FROM PATIENTS WHERE PATIENT_ID = @P0", id));
            // The file number stored for clinic MAIN is the patient id as text.
            Assert.Equal(id.ToString(), Db.Scalar("SELECT FILE_NUMBER FROM PATIENT_FILE_NUMBERS WHERE PATIENT_ID = @P0 AND CLINIC_CODE = 'MAIN'", id));

            // "1980" is not a full date, so the patient is stored with a null birth date.
            int undated = Add("Bob", family, "1980");
            Assert.Null(Db.Scalar("SELECT DATE_OF_BIRTH FROM PATIENTS WHERE PATIENT_ID = @P0", undated));
        }

        [Fact]
        public void GetPatientListPagesAndFilters()
        {
            Db.Select();
            string family = Db.Code();
            // The suffixes a, b and c make the three family names sort in the same order as the
            // patients were created.
            int ann = Add("Ann", family + "a"), bob = Add("Bob", family + "b", "19900304000000"), cid = Add("Cid", family + "c");

            Func<uint, uint, uint, string, string, string, IEnumerable<int>> list = (start, rows, id, given, fam, dob) =>
                Patient.GetPatientList(start, rows, id, given, fam, dob).Select(p => p.PatientId);
            // The start argument counts from 1: start 2 with one row gives the second match, and
            // start 3 with five rows gives only the third.
            Assert.Equal(new[] { ann, bob, cid }, list(1, 10, 0, "", family, ""));
            Assert.Equal(new[] { bob }, list(2, 1, 0, "", family, ""));
            Assert.Equal(new[] { cid }, list(3, 5, 0, "", family, ""));
            // Lower-casing the code and adding "B" still finds bob, so the family-name filter
            // ignores case.
            Assert.Equal(new[] { bob }, list(1, 10, 0, "", family.ToLowerInvariant() + "B", ""));
            // A partial given name, "ci", still finds Cid.
            Assert.Equal(new[] { cid }, list(1, 10, 0, "ci", family, ""));
            Assert.Equal(new[] { bob }, list(1, 10, 0, "", family, "19900304000000"));
            Assert.Equal(new[] { ann }, list(1, 10, (uint)ann, "", "", ""));
            PatientDetails details = Patient.GetPatientList(1, 1, (uint)bob, "", "", "").Single();
            // The birth date comes back formatted as dd/MM/yyyy HH:mm:ss, not in the
            // yyyyMMddHHmmss form used for input.
            Assert.Equal("04/03/1990 00:00:00", details.Dob);
            Assert.Equal("2000", details.HomePostcode);
        }

        [Fact]
        public void UpdatePatientDetailsSetsOnlyTheFieldsGiven()
        {
            Db.Select();
            int id = Add("Ann", Db.Code());
            Assert.True(Patient.UpdatePatientDetails(new PatientDetailsExt
            {
                PatientId = id, Title = "Ms", NokName = "Sam", HomePhone = "0299",
                HomeAddess = new Address { AddressLine1 = "1 Main St", PostCode = "2010" },
                MailingAddess = new Address { Suburb = "Town" }
            }));
            Assert.Equal("Ms", Db.Scalar("SELECT TITLE FROM PATIENTS WHERE PATIENT_ID = @P0", id));
            // Fields that were not set, such as GIVEN_NAME, keep their stored values.
            Assert.Equal("1 Main St|2010|Town|Sam|0299|Ann", Db.Scalar("SELECT HOME_ADDRESS_LINE_1 || '|' || HOME_POSTCODE || '|' || MAILING_SUBURB_TOWN || '|' || NOK_NAME || '|' || HOME_PHONE || '|' || GIVEN_NAME FROM PATIENTS WHERE PATIENT_ID = @P0", id));

            // With nothing to set, the update returns false.
            Assert.False(Patient.UpdatePatientDetails(new PatientDetailsExt { PatientId = id, HomeAddess = new Address(), MailingAddess = new Address() }));
            // The title change makes this call return true, while the partial date "1980" leaves
            // the stored birth date as it was.
            Assert.True(Patient.UpdatePatientDetails(new PatientDetailsExt { PatientId = id, Dob = "1980", Title = "Mr", HomeAddess = new Address(), MailingAddess = new Address() }));
            Assert.Equal(new DateTime(1980, 1, 2), Db.Scalar("SELECT DATE_OF_BIRTH FROM PATIENTS WHERE PATIENT_ID = @P0", id));
            // An id that matches no patient gives false.
            Assert.False(Patient.UpdatePatientDetails(new PatientDetailsExt { PatientId = -1, Title = "Mr", HomeAddess = new Address(), MailingAddess = new Address() }));
        }

        [Fact]
        public void MedicareBatchTakesNeverSearchedPatientsThenTheOldestSearches()
        {
            Db.Select();
            string medicare = Db.Code();
            // All six rows share one Medicare code. "never" has an empty IHI while the others have
            // null, and withIhi has a real IHI.
            int searched40 = AddHi(medicare, null, DateTime.Now.AddDays(-40));
            int never = AddHi(medicare, "", null);
            int searched60 = AddHi(medicare, null, DateTime.Now.AddDays(-60));
            int searched10 = AddHi(medicare, null, DateTime.Now.AddDays(-10));
            int neverNoAppointment = AddHi(medicare, null, null);
            int withIhi = AddHi(medicare, Ihi(), null);
            // Every patient except neverNoAppointment gets a current appointment five days ahead.
            foreach (int id in new[] { never, searched40, searched60, searched10, withIhi })
            {
                Db.Exec("INSERT INTO UNIFIED_APPOINTMENTS (APPOINTMENT_ID, PATIENT_ID, START_POINT, STATUS_CODE) VALUES (@P0, @P1, @P2, 'CU')", Db.Id(), id, DateTime.Now.AddDays(5));
            }

            var ours = new[] { never, searched40, searched60, searched10, neverNoAppointment, withIhi };
            // The expected order is never-searched first, then the oldest search. The patient
            // without an appointment, the one holding an IHI and the one searched ten days ago are
            // all left out.
            Assert.Equal(new[] { never, searched60, searched40 }, Patient.GetPatientHiByMedicareVeteranAffirs(100000).Select(p => p.PatientID).Where(ours.Contains));

            PatientHILite first = Patient.GetPatientHiByMedicareVeteranAffirs(1).Single();
            // With a batch of one, never-searched patients come first, so the single result has no
            // search date.
            Assert.Null(Db.Scalar("SELECT EHEALTHID_LAST_SEARCHED FROM PATIENTS WHERE PATIENT_ID = @P0", first.PatientID));
        }

        [Fact]
        public void IhiBatchTakesNeverSearchedPatientsThenThoseSearchedLongEnoughAgo()
        {
            Db.Select();
            // All rows were updated 100 days ago except updatedLately, which sits at 5 days and is
            // left out; archived is left out for its ARC status.
            DateTime updated = DateTime.Now.AddDays(-100);
            int searched40 = AddHi(null, Ihi(), DateTime.Now.AddDays(-40), updated);
            int never = AddHi(null, Ihi(), null, updated);
            int searched60 = AddHi(null, Ihi(), DateTime.Now.AddDays(-60), updated);
            int searched10 = AddHi(null, Ihi(), DateTime.Now.AddDays(-10), updated);
            int updatedLately = AddHi(null, Ihi(), null, DateTime.Now.AddDays(-5));
            int archived = AddHi(null, Ihi(), null, updated, "ARC");

            var ours = new[] { searched40, never, searched60, searched10, updatedLately, archived };
            // With a 30-day limit, the patient searched ten days ago is excluded, and the rest
            // come never-searched first, then oldest search.
            Assert.Equal(new[] { never, searched60, searched40 }, Patient.GetPatientHibyIhiDaysLastSearched(100000, 30).Select(p => p.PatientID).Where(ours.Contains));
            Assert.Single(Patient.GetPatientHibyIhiDaysLastSearched(1, 30));
        }

        [Fact]
        public void GetPatientHibyIhiFindsThePatientHoldingTheIhi()
        {
            Db.Select();
            string ihi = Ihi();
            // AddHi stores statuses 1 and 2 and the birth date 2 January 1980, which the
            // assertions below read back.
            int id = AddHi("2951", ihi, null);
            PatientHILite patient = Patient.GetPatientHibyIhi(ihi);
            Assert.Equal(id, patient.PatientID);
            Assert.Equal(new DateTime(1980, 1, 2), patient.DateOfBirth);
            Assert.Equal("M", patient.Gender);
            Assert.Equal(1, patient.EHealthIDNumberStatus);
            Assert.Equal(2, patient.EHealthIDRecordStatus);
            Assert.Equal("2951", patient.MedicareNumber);
            // A lookup that excludes the only patient holding the IHI returns null.
            Assert.Null(Patient.GetPatientHibyIhiAndNotPatientId(ihi, id));
            int other = AddHi(null, ihi, null);
            Assert.Equal(other, Patient.GetPatientHibyIhiAndNotPatientId(ihi, id).PatientID);
            Assert.Null(Patient.GetPatientHibyIhi(Ihi()));
        }

        [Fact]
        public void UpdatePatientIhiLastSearchedKeepsTheHistoryAndSetsTheNewIhi()
        {
            Db.Select();
            string ihi = Ihi();
            // The row starts with number status 1 and record status 2.
            int id = AddHi(null, ihi, null, new DateTime(2020, 5, 6));
            Func<object> history = () => Db.Scalar("SELECT LIST(EHEALTHID || ':' || EHEALTHID_NUMBER_STATUS || ':' || EHEALTHID_RECORD_STATUS) FROM IHI_HISTORY WHERE PATIENT_ID = @P0", id);
            Func<object> patient = () => Db.Scalar("SELECT EHEALTHID || ':' || EHEALTHID_NUMBER_STATUS || ':' || EHEALTHID_RECORD_STATUS || ':' || COALESCE(EHEALTHID_LAST_UPDATED, 'none') || ':' || IIF(EHEALTHID_LAST_SEARCHED > CURRENT_TIMESTAMP - 1, 'now', 'old') FROM PATIENTS WHERE PATIENT_ID = @P0", id);

            // The old IHI and statuses move to IHI_HISTORY. The assertion that follows shows the
            // fourth argument stored as the record status and the fifth as the number status, with
            // LAST_UPDATED set to the current year.
            Patient.UpdatePatientIhiLastSearched(true, id, ihi, 4, 3);
            Assert.Equal(ihi + ":1:2", history());
            Assert.StartsWith(ihi + ":3:4:" + DateTime.Now.Year, (string)patient());

            Patient.UpdatePatientIhiLastSearched(true, id, ihi, 6, 5);
            // History still holds a single row, now carrying the 3 and 4 that this call replaced.
            Assert.Equal(ihi + ":3:4", history());

            // Clearing with an empty IHI and null statuses is expected to store '' and zeros, null
            // LAST_UPDATED and a fresh search time, leaving the history untouched.
            Patient.UpdatePatientIhiLastSearched(false, id, "", null, null);
            Assert.Equal(":0:0:none:now", patient());
            Assert.Equal(ihi + ":3:4", history());
        }

        [Fact]
        public void UpdatePatientLastSearchedStampsOnlyTheSearchTime()
        {
            Db.Select();
            string ihi = Ihi();
            int id = AddHi(null, ihi, new DateTime(2020, 1, 1));
            Patient.UpdatePatientLastSearched(id);
            // The row is found only if its search time falls within the last day, and the IHI and
            // number status must be unchanged.
            Assert.Equal(ihi + ":1", Db.Scalar("SELECT EHEALTHID || ':' || EHEALTHID_NUMBER_STATUS FROM PATIENTS WHERE PATIENT_ID = @P0 AND EHEALTHID_LAST_SEARCHED > CURRENT_TIMESTAMP - 1", id));
        }
    }
}
