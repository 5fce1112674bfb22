/*
 * Records a patient's arrival against an appointment and reads appointment status back from the
 * database. AddPatientAttendance drives the flow. It draws a new attendance id and reads the
 * appointment's START_POINT. It then looks up an active referral through GetReferralId, inserts
 * the ATTENDANCES row, and calls UpdateAppointment to link the appointment to that attendance and
 * mark it AT. The helpers open their own connections from OfficeDBConnection instead of using the
 * caller's. GetAppointmentStatus stands apart and only tells AT from everything else.
 */
using System;
using System.Data.Common;
using System.Globalization;
using System.Text;
using Renmera.Common;
using Renmera.Office.DataTransferObjects;

namespace Renmera.Office.Data
{
    public class Attendance
    {
        /// <summary>
        /// Fills in and returns the same details object that was passed in, so callers can use
        /// either the argument or the result to see AttendanceId, Status and AppointmentTime.
        /// </summary>
        public static AttendanceDetails AddPatientAttendance(AttendanceDetails details)
        {
            using (DbConnection connection = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                connection.Open();
                // The id is drawn before anything is written, so the same value goes into the
                // ATTENDANCES insert and the appointment update.
                int attendanceId = OfficeDBConnection.getNextOfficeGenId("ATTENDANCE_ID");
                // If ArrivalDateTime does not match RequestFriendlyDateTimeFormat, TryParseExact
                // leaves this at DateTime.MinValue, and that value is what gets inserted as
                // ARRIVAL_DATE.
                DateTime arrivalDate;
                // Stays at the default DateTime, which is midnight, when the appointment row is
                // missing or its START_POINT is null.
                DateTime startTime = new DateTime();

                // These details are really important, but the call will succeed if they cannot be determined,
                // so the app should ensure these details are prepopulated.
                DateTime.TryParseExact(details.ArrivalDateTime,
                    OfficeDBConnection.RequestFriendlyDateTimeFormat,
                    null,
                    DateTimeStyles.None,
                    out arrivalDate);

                string query = "SELECT START_POINT FROM UNIFIED_APPOINTMENTS WHERE APPOINTMENT_ID=" + details.AppointmentId;
                using (DbCommand command = OfficeDBConnection.getPatientsCommand(query, connection))
                {
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        // If several rows come back, the last non-null START_POINT wins.
                        while (reader.Read())
                        {
                            int ixStartTime = reader.GetOrdinal("START_POINT");
                            if (!reader.IsDBNull(ixStartTime))
                            {
                                startTime = reader.GetDateTime(ixStartTime);
                            }
                        }
                        reader.Close();
                    }
                }
                string sql = "";
                string referralId = GetReferralId(details);
                // Only the time of day from START_POINT is kept, and the date part is replaced by
                // the fixed date in the constructor. A start at 14:30:00 on any day is stored as
                // that fixed date at 14:30:00.
                DateTime time = new DateTime(1899, 12, 30, startTime.Hour, startTime.Minute, startTime.Second);
                // The referral id goes in as a parameter; a null one is stored as SQL NULL.
                string sqlFormat = "INSERT INTO ATTENDANCES(ATTENDANCE_ID, PATIENT_ID, CLINIC_CODE, DOCTOR_CODE, ARRIVAL_DATE, APPOINTMENT_ID, APPOINTMENT_TIME, REFERRAL_ID ) VALUES ({0}, @PATIENTID, @CLINICCODE, @DOCTORID, '{1}', '{2}', '{3}', @REFERRALID)";
                // The id, arrival date, appointment id and appointment time are formatted into the
                // text using OfficeDBConnection.DateTimeFormat. Patient, clinic, doctor and
                // referral go in as command parameters.
                sql = string.Format(sqlFormat,
                    attendanceId,
                    arrivalDate.ToString(OfficeDBConnection.DateTimeFormat),
                    details.AppointmentId,
                    time.ToString(OfficeDBConnection.DateTimeFormat));
                using (DbCommand command = OfficeDBConnection.getPatientsCommand(sql, connection))
                {
                    command.AddParameter("PATIENTID", details.PatientId);
                    command.AddParameter("CLINICCODE", details.ClinicCode);
                    command.AddParameter("DOCTORID", details.DoctorId);
                    command.AddParameter("REFERRALID", referralId);
                    command.ExecuteNonQuery();
                }
                // Runs on its own connection after the insert has executed. It writes attendanceId
                // and the AT code onto the appointment row.
                UpdateAppointment(details.AppointmentId, attendanceId, AppointmentStatus.AT);
                connection.Close();
                details.AttendanceId = attendanceId;
                details.Status = AppointmentStatus.AT;
                // AppointmentTime carries the full START_POINT value, date included. The
                // attendance row holds only its time of day.
                details.AppointmentTime = startTime.ToString(OfficeDBConnection.RequestFriendlyDateTimeFormat);
            }
            return details;
        }

        /// <summary>
        /// Returns the first non-null active referral for this patient and doctor, or null when
        /// there is none.
        /// </summary>
        private static string GetReferralId(AttendanceDetails details)
        {

            string query = "SELECT REFERRAL_ID FROM REFERRALS WHERE IS_ACTIVE='Y' and PATIENT_ID=@PATIENTID and Treating_Doctor_Code=@DOCTORID";
            using (DbConnection connection = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                connection.Open();
                using (DbCommand command = OfficeDBConnection.getPatientsCommand(query, connection))
                {
                    command.AddParameter("PATIENTID", details.PatientId);
                    command.AddParameter("DOCTORID", details.DoctorId);
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            int ixReferralId = reader.GetOrdinal("REFERRAL_ID");
                            if (!reader.IsDBNull(ixReferralId))
                            {
                                // Returning from inside the using blocks still disposes the
                                // reader, command and connection. Only the first row with a
                                // non-null id is used.
                                return reader.GetString(ixReferralId);
                            }
                        }
                        reader.Close();
                    }
                }
            }
            return null;
        }

        private static int UpdateAppointment(int appointmentId, int attendanceId, AppointmentStatus status)
        {
            int rowsEffected = 0;
            using (DbConnection connection = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                connection.Open();
                // The status is written as the Value of the CodeAttribute on the enum member, not
                // as its name or number.
                string query = String.Format("UPDATE UNIFIED_APPOINTMENTS SET ATTENDANCE_ID={0},STATUS_CODE='{1}' WHERE APPOINTMENT_ID={2}",
                                        attendanceId, status.GetAttributeValue<CodeAttribute>().Value, appointmentId);
                using (DbCommand command = OfficeDBConnection.getPatientsCommand(query, connection))
                {
                    rowsEffected = command.ExecuteNonQuery();
                }
                connection.Close();
            }
            // Number of appointment rows changed; 0 when no appointment has the given id.
            return rowsEffected;
        }

        public static AppointmentStatus GetAppointmentStatus(int appointmentId)
        {
            // The cast value -1 is returned when no row is found or the stored code is anything
            // other than exactly "AT".
            AppointmentStatus status = (AppointmentStatus)(-1);
            using (DbConnection connection = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                connection.Open();
                string sql = string.Format("SELECT STATUS_CODE FROM UNIFIED_APPOINTMENTS WHERE APPOINTMENT_ID ={0}",
                                           appointmentId);
                using (DbCommand command = OfficeDBConnection.getPatientsCommand(sql, connection))
                {
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string strStatusCode = reader.GetString(reader.GetOrdinal("STATUS_CODE"));
                            // Exact, case-sensitive comparison; no other status code is mapped to
                            // an enum member.
                            if (strStatusCode == "AT")
                            {
                                status = AppointmentStatus.AT;
                            }
                        }
                        reader.Close();
                    }
                }
            }
            return status;
        }
    }
}
