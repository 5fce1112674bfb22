/*
 * Runs the appointment and attendance calls against database tables and checks their results. Each
 * test builds a fresh Roster that sets up its rows, then books, lists, updates or deletes through
 * Appointment and Attendance, and reads columns back with SQL to see what was stored. Times go in
 * as yyyyMMddHHmmss text and come back as dd/MM/yyyy HH:mm:ss, so the tests compare those strings.
 * Lists are filtered by the Roster's doctor, which keeps each test to its own rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renmera.Office.Data;
using Renmera.Office.DataTransferObjects;
using Xunit;

namespace Renmera.Office.Data.Tests
{
    public class AppointmentTests
    {
        /// <summary>
        /// A doctor of its own at an active clinic, rostered 09:00 to 12:00 on day 1 and 13:00 to
        /// 17:00 on day 3 of a weekly schedule from Monday 01.03.2027, with an appointment type of
        /// 15 minutes and a patient.
        /// </summary>
        private class Roster
        {
            /// <summary>
            /// Field initialisers run before the constructor body, so the inserts below can already
            /// use these values.
            /// </summary>
            public string Clinic = Db.Code(), Doctor = Db.Code(), Type = "Consult " + Db.Code();
            public int TypeId = Db.Id(), ActivityId = Db.Id(), PatientId = Db.Id();

            public Roster()
            {
                Db.Select();
                int schedule = Db.Id();
                Db.Exec("INSERT INTO CLINICS (CLINIC_CODE, CLINIC_NAME, ISACTIVE) VALUES (@P0, 'Clinic', 'Y')", Clinic);
                Db.Exec("INSERT INTO TREATING_DOCTORS (DOCTOR_CODE, GIVEN_NAME, FAMILY_NAME, IS_ACTIVE) VALUES (@P0, 'Ann', 'Lee', 'Y')", Doctor);
                // The type's activity id is the same one the daily schedules use, which lets slots
                // and schedules show the type's description. DURATION holds 00:15 as a time of
                // day, which the schedule test expects back as an Interval of 15.
                Db.Exec("INSERT INTO APPOINTMENT_TYPES (APPOINTMENT_TYPE_ID, TYPE_CODE, DESCRIPTION, DURATION, IS_ACTIVE, CAN_LINK_OTHER_APPT, APPOINTMENT_ACTIVITY_TYPE_ID) VALUES (@P0, @P1, @P2, '30.12.1899 00:15:00', 'Y', 'N', @P3)", TypeId, Doctor, Type, ActivityId);
                // DAYS_TO_REPEAT 7 makes the schedule weekly from its Monday begin date, so day 1
                // falls on each Monday and day 3 on each Wednesday, as the schedule test expects.
                Db.Exec("INSERT INTO SCHEDULES (SCHEDULE_ID, DOCTOR_CODE, CLINIC_CODE, BEGIN_DATE, DAYS_TO_REPEAT) VALUES (@P0, @P1, @P2, '01.03.2027', 7)", schedule, Doctor, Clinic);
                Db.Exec("INSERT INTO DAILY_SCHEDULES (SCHEDULE_ID, DAY_ID, START_TIME, END_TIME, APPOINTMENT_ACTIVITY_TYPE_ID) VALUES (@P0, 1, '30.12.1899 09:00', '30.12.1899 12:00', @P1)", schedule, ActivityId);
                Db.Exec("INSERT INTO DAILY_SCHEDULES (SCHEDULE_ID, DAY_ID, START_TIME, END_TIME, APPOINTMENT_ACTIVITY_TYPE_ID) VALUES (@P0, 3, '30.12.1899 13:00', '30.12.1899 17:00', @P1)", schedule, ActivityId);
                Db.Exec("INSERT INTO PATIENTS (PATIENT_ID, GIVEN_NAME, FAMILY_NAME, GENDER) VALUES (@P0, 'Bea', 'Roe', 'F')", PatientId);
            }

            /// <summary>
            /// Books for the Roster's patient, doctor, clinic and type. The tests treat a positive
            /// return as the new appointment id and -1 as a refused booking.
            /// </summary>
            public int Book(string start, string end, string staff = null)
            {
                return Appointment.ReserveAppointment(new BookingAppointmentDetails
                {
                    DoctorId = Doctor, ClinicCode = Clinic, StartPoint = start, EndPoint = end,
                    PatientId = PatientId, AppointmentTypeId = TypeId, StaffId = staff, Notes = "note"
                });
            }

            /// <summary>
            /// Adds a slot row with no booking behind it, so a test can set up free ('N') and taken
            /// ('Y') slots. The text is parsed so that the parameter carries a date value.
            /// </summary>
            public void Slot(string start, string end, char booked)
            {
                Db.Exec("INSERT INTO DOCTOR_APPT_SLOTS (DOCTOR_CODE, CLINIC_CODE, START_POINT, END_POINT, APPOINTMENT_ACTIVITY_TYPE_ID, APPT_ACTIVITY_TYPE_DESCRIPTION, IS_BOOKED) VALUES (@P0, @P1, @P2, @P3, @P4, @P5, @P6)",
                    Doctor, Clinic, DateTime.ParseExact(start, "yyyyMMddHHmmss", null), DateTime.ParseExact(end, "yyyyMMddHHmmss", null), ActivityId, Type, booked.ToString());
            }

            /// <summary>
            /// Zeros mean no appointment id, patient or type filter, and empty strings mean no
            /// status or date bound.
            /// </summary>
            public List<AppointmentDetails> List(string status = "", string start = "", string end = "")
            {
                return Appointment.GetAppointments(0, start, end, 0, status, 0, Doctor);
            }
        }

        [Fact]
        public void GetAppointmentTypesListsEachTypeWithItsDuration()
        {
            var roster = new Roster();
            AppointmentTypeDetails type = Appointment.GetAppointmentTypes().Single(t => t.AppointmentTypeId == roster.TypeId);
            Assert.Equal(roster.Type, type.Description);
            // Duration is stored as a time on a fixed base day, so it comes back with that day in
            // front of 00:15:00.
            Assert.Equal("30/12/1899 00:15:00", type.Duration);
        }

        [Fact]
        public void ReserveAppointmentBooksACurrentAppointment()
        {
            var roster = new Roster();
            // 09:30 to 09:45 on the first Monday lies inside the 09:00 to 12:00 roster and nothing
            // else is booked yet, so the booking succeeds.
            int id = roster.Book("20270301093000", "20270301094500");
            Assert.True(id > 0);
            // Passing the id with every other filter empty or zero looks up just this appointment,
            // across all doctors.
            AppointmentDetails appt = Appointment.GetAppointments((uint)id, "", "", 0, "", 0, "").Single();
            Assert.Equal(AppointmentStatus.CU, appt.Status);
            Assert.Equal("01/03/2027 09:30:00", appt.StartPoint);
            Assert.Equal(roster.Clinic, appt.ClinicCode);
            Assert.Equal("Roe", appt.PatientFamilyName);
            Assert.Equal("Lee", appt.DoctorFamilyName);
            Assert.Equal(roster.Type, appt.TypeDescription);
            Assert.Equal('F', appt.Gender);
            // Book was given no staff, and the stored STAFF_ID is expected to be EXT.
            Assert.Equal("EXT", Db.Scalar("SELECT STAFF_ID FROM UNIFIED_APPOINTMENTS WHERE APPOINTMENT_ID = @P0", id));
        }

        [Fact]
        public void ReserveAppointmentRefusesOutsideTheRosterAndOverlaps()
        {
            var roster = new Roster();
            // 11:30 to 12:30 runs past the 12:00 end of Monday's roster, so it is refused even
            // though it starts inside the roster.
            Assert.Equal(-1, roster.Book("20270301113000", "20270301123000"));
            Assert.True(roster.Book("20270301100000", "20270301101500", "S1") > 0);
            // 10:10 to 10:20 overlaps the 10:00 to 10:15 booking by five minutes, so it is
            // refused.
            Assert.Equal(-1, roster.Book("20270301101000", "20270301102000"));
            // Ranges that only touch do not overlap: this one starts at 10:15, where the earlier
            // booking ends, and the next one ends at 10:00, where it starts.
            Assert.True(roster.Book("20270301101500", "20270301103000") > 0);
            Assert.True(roster.Book("20270301094500", "20270301100000") > 0);
            // With the clinic made inactive, a free time inside the roster is refused as well.
            Db.Exec("UPDATE CLINICS SET ISACTIVE = 'N' WHERE CLINIC_CODE = @P0", roster.Clinic);
            Assert.Equal(-1, roster.Book("20270301110000", "20270301111500"));
            // Three bookings succeeded and the three refused ones stored nothing.
            Assert.Equal(3, roster.List().Count);
        }

        [Fact]
        public void GetAppointmentsFiltersByDateAndStatus()
        {
            var roster = new Roster();
            // Three back-to-back quarter hours from 09:00; the full list is expected to give their
            // ids in start order.
            int first = roster.Book("20270301090000", "20270301091500");
            int second = roster.Book("20270301091500", "20270301093000");
            int third = roster.Book("20270301093000", "20270301094500");
            // The second is marked through its notes and the third through a status code that no
            // member has, so the status filters below can tell the three apart.
            Db.Exec("UPDATE UNIFIED_APPOINTMENTS SET NOTES = '... in progress ...' WHERE APPOINTMENT_ID = @P0", second);
            Db.Exec("UPDATE UNIFIED_APPOINTMENTS SET STATUS_CODE = 'XX' WHERE APPOINTMENT_ID = @P0", third);

            Assert.Equal(new[] { first, second, third }, roster.List().Select(a => a.AppointmentId));
            // An appointment is expected only when it lies wholly inside the range: the first
            // starts before 09:15 and the third runs on to 09:45.
            Assert.Equal(new[] { second }, roster.List("", "20270301091500", "20270301093000").Select(a => a.AppointmentId));
            Assert.Equal(new[] { first, second }, roster.List("", "", "20270301093000").Select(a => a.AppointmentId));
            // "IP" is expected to pick the second appointment by its notes, because its stored
            // status code was never changed.
            Assert.Equal(new[] { second }, roster.List("IP").Select(a => a.AppointmentId));
            // "AA" is expected to return both appointments with a known status, including the one
            // "IP" picked, and to leave out the one stored with XX.
            Assert.Equal(new[] { first, second }, roster.List("AA").Select(a => a.AppointmentId));
            // An unknown code such as XX still filters by its exact stored value.
            Assert.Equal(new[] { third }, roster.List("XX").Select(a => a.AppointmentId));
            // A date-only start in yyyyMMdd form is accepted, and the patient, type and doctor
            // filters combine; Take(1) checks that the earliest match comes first.
            Assert.Equal(new[] { first }, Appointment.GetAppointments(0, "20270301", "", (uint)roster.PatientId, "", (uint)roster.TypeId, roster.Doctor).Take(1).Select(a => a.AppointmentId));
            // A patient with no bookings gives an empty list rather than null.
            Assert.Empty(Appointment.GetAppointments(0, "", "", (uint)roster.PatientId + 1, "", 0, roster.Doctor));
        }

        [Fact]
        public void AvailableListsFreeSlotsAndTheCountAddsThemWithoutStatusOrUnderAV()
        {
            var roster = new Roster();
            // The booking covers 09:00 to 09:15 and the 'Y' slot for that quarter hour stands for
            // it, while the two 'N' slots are free.
            int booked = roster.Book("20270301090000", "20270301091500");
            roster.Slot("20270301091500", "20270301093000", 'N');
            roster.Slot("20270301093000", "20270301094500", 'N');
            roster.Slot("20270301090000", "20270301091500", 'Y');

            List<AppointmentDetails> available = roster.List("AV");
            // Only the two 'N' slots are listed; the taken slot is not.
            Assert.Equal(2, available.Count);
            // Free slots have no appointment, so their AppointmentId is 0.
            Assert.All(available, a => Assert.Equal(0, a.AppointmentId));
            Assert.Equal("01/03/2027 09:15:00", available[0].StartPoint);
            Assert.Equal(AppointmentStatus.AV, available[0].Status);

            // Without a status the count is the one booking plus the two free slots, 1 + 2 = 3;
            // the taken slot is not counted a second time.
            Assert.Equal(3, Appointment.GetAppointmentCount(0, "", "", 0, "", 0, roster.Doctor));
            Assert.Equal(1, Appointment.GetAppointmentCount(0, "", "", 0, "CU", 0, roster.Doctor));
            Assert.Equal(2, Appointment.GetAppointmentCount(0, "", "", 0, "AV", 0, roster.Doctor));
            // With an appointment id and an empty doctor, the count covers just that one
            // appointment.
            Assert.Equal(1, Appointment.GetAppointmentCount((uint)booked, "", "", 0, "CU", 0, ""));
        }

        [Fact]
        public void DeleteAppointmentFreesItsBookedSlots()
        {
            var roster = new Roster();
            // One booking from 09:00 to 09:30 with both of its quarter-hour slots marked taken,
            // and one free slot after it.
            int id = roster.Book("20270301090000", "20270301093000");
            roster.Slot("20270301090000", "20270301091500", 'Y');
            roster.Slot("20270301091500", "20270301093000", 'Y');
            roster.Slot("20270301093000", "20270301094500", 'N');

            // Deleting is expected to remove the booking and free both of its slots, so all three
            // slots are then available.
            Assert.True(Appointment.DeleteAppointment((uint)id));
            Assert.Empty(roster.List());
            Assert.Equal(3, roster.List("AV").Count);
            // A second delete of the same id finds nothing and returns false.
            Assert.False(Appointment.DeleteAppointment((uint)id));
        }

        [Fact]
        public void UpdateAppointmentSetsPatientAndNotes()
        {
            var roster = new Roster();
            int id = roster.Book("20270301090000", "20270301091500");
            // The return value is expected to be the number of updated rows, here 1.
            Assert.Equal(1, Appointment.UpdateAppointment(new SimpleAppointmentDetails
            {
                AppointmentId = id, PatientId = roster.PatientId, PatientFamilyName = "Roe", PatientGivenName = "Bea", Notes = "changed"
            }));
            Assert.Equal("changed", roster.List().Single().Notes);
            // PATIENT_NAME is built as family name, a space, then given name, so "Roe" and "Bea"
            // give "Roe Bea".
            Assert.Equal("Roe Bea", Db.Scalar("SELECT PATIENT_NAME FROM UNIFIED_APPOINTMENTS WHERE APPOINTMENT_ID = @P0", id));
        }

        [Fact]
        public void GetSchedulesGivesTheWorkingPeriodsOfEachDay()
        {
            var roster = new Roster();
            // With an empty end, only the day of the start is covered, so the second Monday gives
            // its single 09:00 to 12:00 period.
            Schedules monday = Appointment.GetSchedules(roster.Doctor, "20270308000000", "").Single();
            Assert.Equal("08/03/2027 09:00:00", monday.StartTime);
            Assert.Equal("08/03/2027 12:00:00", monday.EndTime);
            Assert.Equal(roster.Clinic, monday.ClinicCode);
            Assert.Equal(15, monday.Interval);
            Assert.Equal(roster.ActivityId, monday.AppointmentActivityTypeId);
            Assert.Equal(roster.Type, monday.Description);

            List<Schedules> week = Appointment.GetSchedules(roster.Doctor, "20270301000000", "20270310000000");
            // From the first Monday to the Wednesday a week later gives four periods in time
            // order; the end day's period is included even though the end time is midnight.
            Assert.Equal(new[] { "01/03/2027 09:00:00", "03/03/2027 13:00:00", "08/03/2027 09:00:00", "10/03/2027 13:00:00" }, week.Select(s => s.StartTime));
            // A day before the schedule's begin date gives no periods.
            Assert.Empty(Appointment.GetSchedules(roster.Doctor, "20270228000000", ""));
        }

        [Fact]
        public void GetRecallsListsDueRecallsAndUpdateRecallsPutsTheNewNoteFirst()
        {
            var roster = new Roster();
            int type = Db.Id(), due = Db.Id(), late = Db.Id();
            // The due time is set relative to today, so the recall stays due whenever the test
            // runs; the second recall, 20 days out, is expected to be left out.
            DateTime dueAt = DateTime.Today.AddDays(3).AddHours(10);
            Db.Exec("INSERT INTO RECALL_TYPES (RECALL_TYPE_ID, RECALL_TYPE_DESCRIPTION, IS_ACTIVE) VALUES (@P0, 'Review', 'Y')", type);
            Db.Exec("UPDATE PATIENTS SET HOME_ADDRESS_LINE_1 = 'Home', MAILING_ADDRESS_LINE_1 = 'Box 1', MAILING_SUBURB_TOWN = 'Town' WHERE PATIENT_ID = @P0", roster.PatientId);
            Db.Exec("INSERT INTO RECALLS (RECALL_ID, PATIENT_ID, DOCTOR_CODE, RECALL_TYPE_ID, MATURITY_DATE, ON_GOING, NOTES) VALUES (@P0, @P1, @P2, @P3, @P4, 'Y', 'called')", due, roster.PatientId, roster.Doctor, type, dueAt);
            Db.Exec("INSERT INTO RECALLS (RECALL_ID, PATIENT_ID, DOCTOR_CODE, RECALL_TYPE_ID, MATURITY_DATE, ON_GOING) VALUES (@P0, @P1, @P2, @P3, @P4, 'Y')", late, roster.PatientId, roster.Doctor, type, DateTime.Now.AddDays(20));
            // The booking gives the recall a last appointment time to report.
            roster.Book("20270301090000", "20270301091500");

            Recalls recall = Appointment.GetRecalls().Single(r => r.PatientId == roster.PatientId);
            Assert.Equal(due, recall.Id);
            Assert.Equal(dueAt.ToString("dd/MM/yyyy HH:mm:ss"), recall.RecallDue);
            Assert.Equal("Review", recall.Reason);
            Assert.Equal("Home", recall.AddressLine1);
            Assert.Equal("01/03/2027 09:00:00", recall.LastAppointmentTime);

            // Once the mailing address has a postcode, it is expected to replace the home address
            // in the recall.
            Db.Exec("UPDATE PATIENTS SET MAILING_POSTCODE = '2000' WHERE PATIENT_ID = @P0", roster.PatientId);
            Assert.Equal("Box 1", Appointment.GetRecalls().Single(r => r.PatientId == roster.PatientId).AddressLine1);

            Assert.True(Appointment.UpdateRecalls(due, "no answer"));
            // The new note goes first, joined to the old one by three spaces, a bar and three
            // spaces.
            Assert.Equal("no answer   |   called", Db.Scalar("SELECT NOTES FROM RECALLS WHERE RECALL_ID = @P0", due));
        }

        [Fact]
        public void AddPatientAttendanceRecordsTheArrivalWithTheActiveReferral()
        {
            var roster = new Roster();
            int id = roster.Book("20270301093000", "20270301094500");
            int referral = Db.Id();
            // An active referral for this patient and doctor, which the attendance is expected to
            // record.
            Db.Exec("INSERT INTO REFERRALS (REFERRAL_ID, PATIENT_ID, TREATING_DOCTOR_CODE, IS_ACTIVE) VALUES (@P0, @P1, @P2, 'Y')", referral, roster.PatientId, roster.Doctor);
            Assert.NotEqual(AppointmentStatus.AT, Attendance.GetAppointmentStatus(id));

            // The patient arrives at 09:25, five minutes before the 09:30 appointment; the
            // returned AppointmentTime is expected to be the appointment's start, not the arrival.
            AttendanceDetails details = Attendance.AddPatientAttendance(new AttendanceDetails
            {
                AppointmentId = id, PatientId = roster.PatientId, ClinicCode = roster.Clinic, DoctorId = roster.Doctor, ArrivalDateTime = "20270301092500"
            });
            Assert.Equal(AppointmentStatus.AT, details.Status);
            Assert.Equal("20270301093000", details.AppointmentTime);
            Assert.Equal(AppointmentStatus.AT, Attendance.GetAppointmentStatus(id));
            Assert.Equal(referral, Db.Scalar("SELECT REFERRAL_ID FROM ATTENDANCES WHERE ATTENDANCE_ID = @P0", details.AttendanceId));
            // The stored APPOINTMENT_TIME keeps only the time of day, set on the same base day
            // that the Roster's time columns use.
            Assert.Equal(new DateTime(1899, 12, 30, 9, 30, 0), Db.Scalar("SELECT APPOINTMENT_TIME FROM ATTENDANCES WHERE ATTENDANCE_ID = @P0", details.AttendanceId));
            // The appointment row is expected to point back to the new attendance.
            Assert.Equal(details.AttendanceId, Db.Scalar("SELECT ATTENDANCE_ID FROM UNIFIED_APPOINTMENTS WHERE APPOINTMENT_ID = @P0", id));
        }
    }
}
