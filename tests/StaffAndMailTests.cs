/*
 * Integration tests for staff login, web-service sessions, internal mail, clinics and doctors.
 * Each test seeds rows under fresh codes and then calls the data method, checking both what it
 * returns and, for mail, what it wrote. Session tests compare against times a minute before or
 * after now, so results depend on the session rows being written moments earlier.
 */
using System;
using System.Linq;
using Renmera.Common;
using Renmera.Office.Data;
using Renmera.Office.DataTransferObjects;
using Xunit;

namespace Renmera.Office.Data.Tests
{
    public class StaffAndMailTests
    {
        [Fact]
        public void GetUserByCredentialsLogsInWithTheHashOfThePassword()
        {
            Db.Select();
            string staff = Db.Code(), login = "u" + Db.Code(), doctor = Db.Code();
            Db.Exec("INSERT INTO TREATING_DOCTORS (DOCTOR_CODE, EHEALTHID) VALUES (@P0, '8003611111111111')", doctor);
            // The password is stored through ToggleCrypt, while the login below passes an MD5 hash
            // of a fixed prefix plus the same password.
            Db.Exec("INSERT INTO STAFF (STAFF_ID, USER_NAME, GIVEN_NAME, FAMILY_NAME, DOCTOR_CODE, FB_PASSWORD) VALUES (@P0, @P1, 'Kim', 'Lee', @P2, @P3)", staff, login, doctor, Encryption.ToggleCrypt("s3cret!"));
            string hash = Encryption.CalculateMD5Hash("Renmera" + "s3cret!");

            // An upper-cased login and a lower-cased hash still match, so neither comparison
            // depends on case.
            Office.DataTransferObjects.User user = Office.Data.User.GetUserByCredentials(login.ToUpperInvariant(), hash.ToLowerInvariant());
            Assert.Equal(staff, user.UserID);
            Assert.Equal("Kim", user.GivenName);
            Assert.Equal("Lee", user.FamilyName);
            Assert.Equal(doctor, user.DoctorCode);
            // The HPI-I comes from the linked doctor's EHEALTHID.
            Assert.Equal("8003611111111111", user.HpiI);
            Assert.Equal(staff, Office.Data.User.GetUserByCredentials(login, hash.ToUpperInvariant()).UserID);

            Assert.Null(Office.Data.User.GetUserByCredentials(login, Encryption.CalculateMD5Hash("Renmera" + "wrong")));
            Assert.Null(Office.Data.User.GetUserByCredentials("x" + login, hash));
            Assert.Equal("Kim", Office.Data.User.GetUserDetails(login).GivenName);
            // An unknown login gives a details object whose GivenName is null, not a null object.
            Assert.Null(Office.Data.User.GetUserDetails("x" + login).GivenName);
        }

        [Fact]
        public void SessionsStayActiveOnlyWhileTheyAreUsed()
        {
            Db.Select();
            WSSession session = WSSessionRepository.startSessionForUser("kim", "8080");
            WSSession portless = WSSessionRepository.startSessionForUser("lee", null);
            Assert.NotEqual(session.SessionId, portless.SessionId);

            // Only sessions active after the given time are listed; a null port is read back as 0.
            var active = WSSessionRepository.getSessions(DateTime.Now.AddMinutes(-1));
            Assert.Equal(8080, active.Single(s => s.SessionId == session.SessionId).Port);
            Assert.Equal("kim", active.Single(s => s.SessionId == session.SessionId).UserName);
            Assert.Equal(0, active.Single(s => s.SessionId == portless.SessionId).Port);
            Assert.DoesNotContain(WSSessionRepository.getSessions(DateTime.Now.AddMinutes(1)), s => s.SessionId == session.SessionId);

            DateTime later = DateTime.Today.AddDays(1);
            // Moving activity to tomorrow succeeds because the session's last activity lies after
            // the given time.
            Assert.True(WSSessionRepository.updateSessionActivity(session.SessionId, DateTime.Now.AddMinutes(-1), later));
            Assert.Equal(later, WSSessionRepository.getSessions(DateTime.Now).Single(s => s.SessionId == session.SessionId).LastActivity);

            // A time a minute ahead is later than the session's activity, so the update fails and
            // the session stays out of later lists.
            Assert.False(WSSessionRepository.updateSessionActivity(portless.SessionId, DateTime.Now.AddMinutes(1), later));
            Assert.DoesNotContain(WSSessionRepository.getSessions(DateTime.Now.AddMinutes(1)), s => s.SessionId == portless.SessionId);
        }

        [Fact]
        public void SendIntraMailWritesTheMailAndOneUnreadRowPerRecipient()
        {
            Db.Select();
            string sender = Db.Code();
            // Names are trimmed and blank entries skipped, leaving rows for Ann and Bob, each
            // marked unread with 'N'.
            IntraMail.SendIntraMail(sender, new[] { " Ann ", "", "  ", "Bob" }, "Subject", "Body");
            object mailId = Db.Scalar("SELECT MAIL_ID FROM INTRAMAIL WHERE SENDER_NAME = @P0 AND SUBJECT = 'Subject' AND MESG = 'Body'", sender);
            Assert.NotNull(mailId);
            Assert.Equal("Ann:N;Bob:N", Db.Scalar("SELECT LIST(RECEIVER_NAME || ':' || HAS_BEEN_READ, ';') FROM (SELECT * FROM MAIL_TO WHERE MAIL_ID = @P0 ORDER BY RECEIVER_NAME)", mailId));

            IntraMail.SendIntraMail(sender, new[] { "Cid" }, "Next", "Body");
            // The next mail takes the next MAIL_ID.
            Assert.Equal((int)mailId + 1, Db.Scalar("SELECT MAIL_ID FROM INTRAMAIL WHERE SENDER_NAME = @P0 AND SUBJECT = 'Next'", sender));

            IntraMail.SendIntraMail(sender, new[] { " ", "" }, "Blank", "Body");
            // Recipients that are all blank write no mail, so this sender still has only two.
            Assert.Equal(2L, Db.Scalar("SELECT COUNT(*) FROM INTRAMAIL WHERE SENDER_NAME = @P0", sender));
        }

        [Fact]
        public void GetClinicsListsTheActiveClinics()
        {
            Db.Select();
            string active = Db.Code(), inactive = Db.Code();
            Db.Exec("INSERT INTO CLINICS (CLINIC_CODE, CLINIC_NAME, ADDRESS_LINE_1, SUBURB_TOWN, PHONE_NUMBER_1, ISACTIVE) VALUES (@P0, 'North', '1 Main St', 'Town', '0299', 'Y')", active);
            Db.Exec("INSERT INTO CLINICS (CLINIC_CODE, CLINIC_NAME, ISACTIVE) VALUES (@P0, 'South', 'N')", inactive);
            var clinics = Clinic.GetClinics();
            ClinicDetails clinic = clinics.Single(c => c.ClinicCode == active);
            // A null address line joins as an empty segment, giving the doubled '|'.
            Assert.Equal("North|1 Main St||Town|0299", string.Join("|", clinic.ClinicName, clinic.AddressLine1, clinic.AddressLine2, clinic.SuburbTown, clinic.PhoneNumber));
            Assert.DoesNotContain(clinics, c => c.ClinicCode == inactive);
        }

        [Fact]
        public void DoctorsAreListedWithTheirClinicAndNamedByHpiI()
        {
            Db.Select();
            string active = Db.Code(), inactive = Db.Code(), other = Db.Code(), clinic = Db.Code(), hpii = "800361" + Db.Code();
            Db.Exec("INSERT INTO TREATING_DOCTORS (DOCTOR_CODE, GIVEN_NAME, FAMILY_NAME, IS_ACTIVE, EHEALTHID) VALUES (@P0, 'Ann', 'Lee', 'Y', @P1)", active, hpii);
            Db.Exec("INSERT INTO TREATING_DOCTORS (DOCTOR_CODE, GIVEN_NAME, FAMILY_NAME, IS_ACTIVE, EHEALTHID) VALUES (@P0, 'Bob', 'Roe', 'N', @P1)", inactive, hpii);
            Db.Exec("INSERT INTO TREATING_DOCTORS (DOCTOR_CODE, GIVEN_NAME, FAMILY_NAME, IS_ACTIVE, EHEALTHID) VALUES (@P0, 'Cid', 'Poe', 'Y', @P1)", other, hpii);
            Db.Exec("INSERT INTO TREATING_DOCTOR_LOCATIONS (DOCTOR_CODE, CLINIC_CODE) VALUES (@P0, @P1)", active, clinic);

            TreatingDoctorDetails doctor = Doctor.GetTreatingDoctors(active).Single();
            Assert.Equal("Ann Lee " + clinic, doctor.GivenName + " " + doctor.FamilyName + " " + doctor.ClinicCode);
            Assert.Empty(Doctor.GetTreatingDoctors(inactive));
            var all = Doctor.GetTreatingDoctors(null);
            // A doctor with no location row is listed with an empty ClinicCode.
            Assert.Contains(all, d => d.DoctorId == other && d.ClinicCode == "");
            Assert.DoesNotContain(all, d => d.DoctorId == inactive);

            // The names of other doctors sharing the HPI-I are joined with CRLF. The inactive Bob
            // is included, and the doctor whose code is passed is left out.
            Assert.Equal("Bob Roe\r\nCid Poe", new Doctor().GetTreatingDoctorsName(hpii, active));
            Assert.Equal("", new Doctor().GetTreatingDoctorsName("800361" + Db.Code(), active));

            int first = Db.Id();
            Db.Exec("INSERT INTO REFERRAL_DOCTORS (REFERRAL_DOCTOR_ID, GIVEN_NAME, FAMILY_NAME, EHEALTHID) VALUES (@P0, 'Dee', 'Fox', @P1)", first, hpii);
            Db.Exec("INSERT INTO REFERRAL_DOCTORS (REFERRAL_DOCTOR_ID, GIVEN_NAME, FAMILY_NAME, EHEALTHID) VALUES (@P0, 'Eve', 'Kay', @P1)", first + 1, hpii);
            // Excluding the referral doctor with the first id leaves only Eve Kay.
            Assert.Equal("Eve Kay", new Doctor().GetReferalDoctorsName(hpii, first));
        }
    }
}
