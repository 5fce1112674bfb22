/*
 * Reads and writes appointment data in the office database through ADO.NET: appointment types,
 * booked appointments joined to patient and doctor rows, free doctor slots, rosters and recalls,
 * plus booking, updating and deleting appointments. Each public method opens its own connection
 * from OfficeDBConnection.OfficeDBConnectionFactory, runs one or more commands built by
 * getPatientsCommand, and disposes the connection, so calls share no state. Listing and counting
 * share two private builders that return a FROM ... WHERE tail, one for UNIFIED_APPOINTMENTS and
 * one for unbooked DOCTOR_APPT_SLOTS, and one reader mapping turns either result into
 * AppointmentDetails objects. Booking goes through ReserveAppointment, which must find a roster
 * clinic and see no overlap before AddAppointment inserts the row. Request dates arrive as
 * strings, are parsed with TryParseExact, and are written into SQL text in DateTimeFormat; values
 * read back are formatted with OfficeDateTimeFormat.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;

using FirebirdSql.Data.FirebirdClient;

using Renmera.Common;

namespace Renmera.Office.Data
{
  /// <summary>
  /// Has only static members, so callers use the methods directly on the type and nothing is kept
  /// between calls.
  /// </summary>
  public class Appointment
  {
    /// <summary>
    /// Returns every row of APPOINTMENT_TYPES sorted by TYPE_CODE, active or not; filtering by
    /// IsActive is left to the caller.
    /// </summary>
    public static List<DataTransferObjects.AppointmentTypeDetails> GetAppointmentTypes()
    {
      var list = new List<DataTransferObjects.AppointmentTypeDetails>();

      using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
      {
        conn.Open();

        string sql = @"
                        SELECT APPOINTMENT_TYPE_ID, TYPE_CODE, DESCRIPTION,
                        DURATION, IS_ACTIVE, CAN_LINK_OTHER_APPT
                        FROM APPOINTMENT_TYPES 
                        ORDER BY TYPE_CODE
                    ";

        using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(sql, conn))
        {
          using (DbDataReader reader = cmd.ExecuteReader())
          {
            // Ordinals are looked up once before the loop so each row is read by index; a renamed
            // column in the SELECT makes GetOrdinal fail before any row is read.
            int idxAppointmentTypeId = reader.GetOrdinal("APPOINTMENT_TYPE_ID");
            int idxTypeCode = reader.GetOrdinal("TYPE_CODE");
            int idxDescription = reader.GetOrdinal("DESCRIPTION");
            int idxDuration = reader.GetOrdinal("DURATION");
            int idxIsActive = reader.GetOrdinal("IS_ACTIVE");
            int idxCanLinkOther = reader.GetOrdinal("CAN_LINK_OTHER_APPT");

            while (reader.Read())
            {
              // DURATION is stored as a date-time and passed on as formatted text, with an empty
              // string for a null duration; IS_ACTIVE and CAN_LINK_OTHER_APPT stay as the raw flag
              // strings from the table.
              var atd = new DataTransferObjects.AppointmentTypeDetails
              {
                AppointmentTypeId = reader.GetInt32(idxAppointmentTypeId),
                TypeCode = reader.GetString(idxTypeCode),
                Description = reader.GetString(idxDescription),
                Duration = reader.IsDBNull(idxDuration) ? "" : reader.GetDateTime(idxDuration).ToString(OfficeDBConnection.OfficeDateTimeFormat),
                CanLinkOther = reader.GetString(idxCanLinkOther),
                IsActive = reader.GetString(idxIsActive),
              };

              list.Add(atd);
            }

            reader.Close();
          }
        }

        conn.Close();
      }

      return list;
    }

    /// <summary>
    /// Builds the FROM and WHERE tail shared by GetAppointmentCount and GetAppointments, so both
    /// see exactly the same rows. A zero id, patient or type, or an empty date, status or doctor,
    /// adds no condition. For example id 0, patientid 42, status "aa" and nothing else gives the
    /// joins followed by " AND A.PATIENT_ID=42 AND A.STATUS_CODE in ('CU', 'AT', 'FP')".
    /// </summary>
    private static string GetAppointmentFromWhereSqlClause(uint id, string startdate, string enddate, uint patientid, string status, uint typeid, string doctorid)
    {
      // All joins are LEFT OUTER so an appointment still appears without a type, doctor or patient
      // row. PATIENT_CLASSIFICATION is joined five times, once per definable field number 1 to 5,
      // under the aliases CODEDESC1 to CODEDESC5 that the SELECT in GetAppointments reads. WHERE
      // 1=1 lets every filter below start with " AND".
      string sql = " \r\n                  FROM UNIFIED_APPOINTMENTS A LEFT OUTER JOIN APPOINTMENT_TYPES ATYPE ON (A.APPOINTMENT_TYPE_ID=ATYPE.APPOINTMENT_TYPE_ID) \r\n                  LEFT OUTER JOIN TREATING_DOCTORS D ON (A.DOCTOR_CODE=D.DOCTOR_CODE) \r\n                  LEFT OUTER JOIN PATIENTS P ON (A.PATIENT_ID=P.PATIENT_ID) \r\n                  LEFT OUTER JOIN PATIENT_CLASSIFICATION CODEDESC1 ON (CODEDESC1.PATIENT_DETAILS_FIELD_NUMBER=1 AND CODEDESC1.CLASSIFICATION_CODE=P.PRACTICE_DEFINABLE_FIELD1_CODE)\r\n                  LEFT OUTER JOIN PATIENT_CLASSIFICATION CODEDESC2 ON (CODEDESC2.PATIENT_DETAILS_FIELD_NUMBER=2 AND CODEDESC2.CLASSIFICATION_CODE=P.PRACTICE_DEFINABLE_FIELD2_CODE)\r\n                  LEFT OUTER JOIN PATIENT_CLASSIFICATION CODEDESC3 ON (CODEDESC3.PATIENT_DETAILS_FIELD_NUMBER=3 AND CODEDESC3.CLASSIFICATION_CODE=P.PRACTICE_DEFINABLE_FIELD3_CODE)\r\n                  LEFT OUTER JOIN PATIENT_CLASSIFICATION CODEDESC4 ON (CODEDESC4.PATIENT_DETAILS_FIELD_NUMBER=4 AND CODEDESC4.CLASSIFICATION_CODE=P.PRACTICE_DEFINABLE_FIELD4_CODE)\r\n                  LEFT OUTER JOIN PATIENT_CLASSIFICATION CODEDESC5 ON (CODEDESC5.PATIENT_DETAILS_FIELD_NUMBER=5 AND CODEDESC5.CLASSIFICATION_CODE=P.PRACTICE_DEFINABLE_FIELD5_CODE)\r\n                  WHERE 1=1\r\n                ";

      // The unsigned ids are numbers, so they are concatenated into the SQL text directly.
      if (id > 0)
      {
        sql += " AND A.APPOINTMENT_ID=" + id;
      }

      if (patientid > 0)
      {
        sql += " AND A.PATIENT_ID=" + patientid;
      }

      if (typeid > 0)
      {
        sql += " AND A.APPOINTMENT_TYPE_ID=" + typeid;
      }

      // A date is first tried as a date-time and then as a date only. TryParseExact leaves dt at
      // DateTime.MinValue when it fails, which is why MinValue is the test for trying the second
      // format and for dropping the filter when both fail.
      if (!string.IsNullOrEmpty(startdate))
      {
        DateTime dt = DateTime.MinValue;

        // A null format provider makes TryParseExact use the current culture.
        DateTime.TryParseExact(startdate, OfficeDBConnection.RequestFriendlyDateTimeFormat, null, DateTimeStyles.None, out dt);
        if (dt.Equals(DateTime.MinValue))
        {
          DateTime.TryParseExact(startdate, OfficeDBConnection.RequestFriendlyDateFormat, null, DateTimeStyles.None, out dt);
        }

        // The start bound applies to START_POINT and the end bound to END_POINT, both inclusive,
        // so only appointments lying wholly inside the range match.
        if (!dt.Equals(DateTime.MinValue))
        {
          sql += string.Format(" AND A.START_POINT>='{0}'", dt.ToString(OfficeDBConnection.DateTimeFormat));
        }
      }

      if (!string.IsNullOrEmpty(enddate))
      {
        DateTime dt = DateTime.MinValue;

        DateTime.TryParseExact(enddate, OfficeDBConnection.RequestFriendlyDateTimeFormat, null, DateTimeStyles.None, out dt);
        if (dt.Equals(DateTime.MinValue))
        {
          DateTime.TryParseExact(enddate, OfficeDBConnection.RequestFriendlyDateFormat, null, DateTimeStyles.None, out dt);
        }

        if (!dt.Equals(DateTime.MinValue))
        {
          sql += string.Format(" AND A.END_POINT<='{0}'", dt.ToString(OfficeDBConnection.DateTimeFormat));
        }
      }

      // IP and AA are matched case-insensitively and expand to other conditions; any other status
      // is compared as given, without changing its case.
      if (!string.IsNullOrEmpty(status))
      {
        if (status.ToUpper().Equals("IP"))
        {
          // IP selects current appointments whose notes hold exactly the in-progress marker text,
          // so the match depends on that exact string.
          sql += " AND A.STATUS_CODE='CU' AND A.NOTES='... in progress ...'";
        }
        else if (status.ToUpper().Equals("AA"))
        {
          // AA covers the three codes CU, AT and FP together.
          sql += " AND A.STATUS_CODE in ('CU', 'AT', 'FP')";
        }
        else
        {
          // Single quotes are doubled so the status stays one SQL string literal.
          sql += string.Format(" AND A.STATUS_CODE='{0}'", status.Replace("'", "''"));
        }
      }

      if (!string.IsNullOrEmpty(doctorid))
      {
        // The doctor code is quoted the same way as the status.
        sql += string.Format(" AND A.DOCTOR_CODE='{0}'", doctorid.Replace("'", "''"));
      }

      return sql;
    }

    /// <summary>
    /// Builds the FROM and WHERE tail for free slots: only rows with IS_BOOKED='N', optionally
    /// narrowed by type, date range and doctor. It has no id, patient or status filter, because a
    /// free slot has none.
    /// </summary>
    private static string GetApptSlotsFromWhereSqlClause(string startdate, string enddate, uint typeid, string doctorid)
    {
      string sql = " FROM DOCTOR_APPT_SLOTS A LEFT OUTER JOIN TREATING_DOCTORS D ON (A.DOCTOR_CODE=D.DOCTOR_CODE) WHERE A.IS_BOOKED='N'";

      if (typeid > 0)
      {
        // A slot carries an activity type rather than an appointment type, so the appointment type
        // id is mapped to its APPOINTMENT_ACTIVITY_TYPE_ID by a subquery.
        sql += " AND A.APPOINTMENT_ACTIVITY_TYPE_ID=(SELECT APPOINTMENT_ACTIVITY_TYPE_ID FROM APPOINTMENT_TYPES WHERE APPOINTMENT_TYPE_ID=" + typeid + ")";
      }

      // Dates are parsed and applied exactly as in GetAppointmentFromWhereSqlClause, with
      // inclusive bounds on START_POINT and END_POINT.
      if (!string.IsNullOrEmpty(startdate))
      {
        DateTime dt = DateTime.MinValue;

        DateTime.TryParseExact(startdate, OfficeDBConnection.RequestFriendlyDateTimeFormat, null, DateTimeStyles.None, out dt);
        if (dt.Equals(DateTime.MinValue))
        {
          DateTime.TryParseExact(startdate, OfficeDBConnection.RequestFriendlyDateFormat, null, DateTimeStyles.None, out dt);
        }

        if (!dt.Equals(DateTime.MinValue))
        {
          sql += string.Format(" AND A.START_POINT>='{0}'", dt.ToString(OfficeDBConnection.DateTimeFormat));
        }
      }

      if (!string.IsNullOrEmpty(enddate))
      {
        DateTime dt = DateTime.MinValue;

        DateTime.TryParseExact(enddate, OfficeDBConnection.RequestFriendlyDateTimeFormat, null, DateTimeStyles.None, out dt);
        if (dt.Equals(DateTime.MinValue))
        {
          DateTime.TryParseExact(enddate, OfficeDBConnection.RequestFriendlyDateFormat, null, DateTimeStyles.None, out dt);
        }

        if (!dt.Equals(DateTime.MinValue))
        {
          sql += string.Format(" AND A.END_POINT<='{0}'", dt.ToString(OfficeDBConnection.DateTimeFormat));
        }
      }

      if (!string.IsNullOrEmpty(doctorid))
      {
        sql += string.Format(" AND A.DOCTOR_CODE='{0}'", doctorid.Replace("'", "''"));
      }

      return sql;
    }

    /// <summary>
    /// Counts appointments that match the filters and, for no status or AV, adds the matching free
    /// slots. For example 5 matching appointments and 3 free slots with an empty status give 8. The
    /// two queries run one after the other on the same open connection.
    /// </summary>
    public static int GetAppointmentCount(uint id, string startdate, string enddate, uint patientid, string status, uint typeid, string doctorid)
    {
      // Stays -1 when the first query returns no row.
      int count = -1;

      using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
      {
        conn.Open();

        string sql = "SELECT COUNT(*) CNT";
        // With status AV the appointment query gets STATUS_CODE='AV' through the general branch of
        // the builder, so it counts stored rows with that code before the slots are added.
        sql += Appointment.GetAppointmentFromWhereSqlClause(id, startdate, enddate, patientid, status, typeid, doctorid);

        using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(sql, conn))
        {
          using (DbDataReader reader = cmd.ExecuteReader())
          {
            if (reader.Read())
            {
              // The first reader is disposed at the end of this block, before the second command
              // runs on the same connection.
              count = reader.GetInt32(reader.GetOrdinal("CNT"));
            }
          }
        }

        // Free slots are added to the count only when no status filter is given, or when the
        // status is AV. Any other status counts only booked appointments.
        if (string.IsNullOrEmpty(status) || status.ToUpper().Equals("AV"))
        {
          // Only type, dates and doctor pass on to the slot filter; id and patient do not apply to
          // slots.
          sql = "SELECT COUNT(*) CNT";
          sql += Appointment.GetApptSlotsFromWhereSqlClause(startdate, enddate, typeid, doctorid);

          using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(sql, conn))
          {
            using (DbDataReader reader = cmd.ExecuteReader())
            {
              if (reader.Read())
              {
                // Added to the result of the first query, so if that query read no row the total
                // starts from -1.
                count += reader.GetInt32(reader.GetOrdinal("CNT"));
              }
            }
          }
        }

        conn.Close();
      }

      return count;
    }

    /// <summary>
    /// Runs sql on the caller's open connection and appends one AppointmentDetails per row to list.
    /// The result set must have every column named below, under these exact aliases; both queries
    /// in GetAppointments are written to provide them.
    /// </summary>
    private static void FillAppoinmentsFromSql(string sql, DbConnection conn, ref List<DataTransferObjects.AppointmentDetails> list)
    {
      using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(sql, conn))
      {
        using (DbDataReader reader = cmd.ExecuteReader())
        {
          // GetOrdinal fails on a missing column, so adding a column here means adding it to both
          // SELECTs in GetAppointments.
          int idxApptId = reader.GetOrdinal("APPOINTMENT_ID");
          int idxDoctorCode = reader.GetOrdinal("DOCTOR_CODE");
          int idxClinicCode = reader.GetOrdinal("CLINIC_CODE");
          int idxStartPoint = reader.GetOrdinal("START_POINT");
          int idxEndPoint = reader.GetOrdinal("END_POINT");
          int idxPatientId = reader.GetOrdinal("PATIENT_ID");
          int idxStatusCode = reader.GetOrdinal("STATUS_CODE");
          int idxTypeDesc = reader.GetOrdinal("TYPE_DESCRIPTION");
          int idxDocFN = reader.GetOrdinal("DOCTOR_FAMILY_NAME");
          int idxDocGN = reader.GetOrdinal("DOCTOR_GIVEN_NAME");
          int idxPatFN = reader.GetOrdinal("PATIENT_FAMILY_NAME");
          int idxPatGN = reader.GetOrdinal("PATIENT_GIVEN_NAME");
          int idxNotes = reader.GetOrdinal("NOTES");
          int idxTitle = reader.GetOrdinal("TITLE");
          int idxGender = reader.GetOrdinal("GENDER");
          int idxHomeAddressLine1 = reader.GetOrdinal("HOME_ADDRESS_LINE_1");
          int idxHomeAddressLine2 = reader.GetOrdinal("HOME_ADDRESS_LINE_2");
          int idxHomeSubarb = reader.GetOrdinal("HOME_SUBURB_TOWN");
          int idxHomePostcode = reader.GetOrdinal("HOME_POSTCODE");
          int idxMailingAddressLine1 = reader.GetOrdinal("MAILING_ADDRESS_LINE_1");
          int idxMailingAddressLine2 = reader.GetOrdinal("MAILING_ADDRESS_LINE_2");
          int idxMailingSubarb = reader.GetOrdinal("MAILING_SUBURB_TOWN");
          int idxMailingPostcode = reader.GetOrdinal("MAILING_POSTCODE");
          int idxHomePhone = reader.GetOrdinal("HOME_PHONE");
          int idxWorkPhone = reader.GetOrdinal("WORK_PHONE");
          int idxMobilePhone = reader.GetOrdinal("MOBILE_PHONE");
          int idxMedicareExpirity = reader.GetOrdinal("MEDICARE_NUMBER_EXPIRY");
          int idxDob = reader.GetOrdinal("DATE_OF_BIRTH");
          int idxMedicareNumber = reader.GetOrdinal("MEDICARE_NUMBER");
          int idxEmail = reader.GetOrdinal("EMAIL_ADDRESS");
          int idxNokName = reader.GetOrdinal("NOK_NAME");
          int idxNokRelationship = reader.GetOrdinal("NOK_RELATIONSHIP");
          int idxNokHomePhone = reader.GetOrdinal("NOK_HOME_PHONE");
          int idxNokWorkPhone = reader.GetOrdinal("NOK_WORK_PHONE");
          int idxNokMobile = reader.GetOrdinal("NOK_MOBILE_PHONE");
          int idxEmergencyContactName = reader.GetOrdinal("EMERG_CONTACT_NAME");
          int idxEmergencyContactHomePhone = reader.GetOrdinal("EMERG_CONTACT_HOME_PHONE");
          int idxEmergencyContactWorkPhone = reader.GetOrdinal("EMERG_CONTACT_WORK_PHONE");
          int idxEmergencyContactMobile = reader.GetOrdinal("EMERG_CONTACT_MOBILE_PHONE");
          int idxCode1 = reader.GetOrdinal("CODE1");
          int idxCodeDesc1 = reader.GetOrdinal("CODEDESC1");
          int idxCode2 = reader.GetOrdinal("CODE2");
          int idxCodeDesc2 = reader.GetOrdinal("CODEDESC2");
          int idxCode3 = reader.GetOrdinal("CODE3");
          int idxCodeDesc3 = reader.GetOrdinal("CODEDESC3");
          int idxCode4 = reader.GetOrdinal("CODE4");
          int idxCodeDesc4 = reader.GetOrdinal("CODEDESC4");
          int idxCode5 = reader.GetOrdinal("CODE5");
          int idxCodeDesc5 = reader.GetOrdinal("CODEDESC5");
          int idxFreeCode1 = reader.GetOrdinal("FREECODE1");
          int idxFreeCode2 = reader.GetOrdinal("FREECODE2");
          int idxFreeCode3 = reader.GetOrdinal("FREECODE3");
          int idxFreeCode4 = reader.GetOrdinal("FREECODE4");
          int idxFreeCode5 = reader.GetOrdinal("FREECODE5");
          int idxAppointmentTypeId = reader.GetOrdinal("APPOINTMENT_TYPE_ID");

          while (reader.Read())
          {
            // Nullable date, patient id and type id columns become an empty string or 0. Patient,
            // address and code fields are trimmed; clinic code, doctor code, doctor names and
            // notes are kept as read. The status code is turned into the status value by
            // StatusByCode.
            var appt = new DataTransferObjects.AppointmentDetails
            {
              AppointmentId = reader.GetInt32(idxApptId),
              ClinicCode = reader.GetString(idxClinicCode),
              DoctorId = reader.GetString(idxDoctorCode),
              DoctorFamilyName = reader.GetString(idxDocFN),
              DoctorGivenName = reader.GetString(idxDocGN),
              StartPoint = reader.IsDBNull(idxStartPoint) ? "" : reader.GetDateTime(idxStartPoint).ToString(OfficeDBConnection.OfficeDateTimeFormat),
              EndPoint = reader.IsDBNull(idxEndPoint) ? "" : reader.GetDateTime(idxEndPoint).ToString(OfficeDBConnection.OfficeDateTimeFormat),
              Notes = reader.GetString(idxNotes),
              PatientId = reader.IsDBNull(idxPatientId) ? 0 : reader.GetInt32(idxPatientId),
              PatientFamilyName = reader.GetString(idxPatFN).Trim(),
              PatientGivenName = reader.GetString(idxPatGN).Trim(),
              Status = DataTransferObjects.AppointmentDetails.StatusByCode(reader.GetString(idxStatusCode)),
              TypeDescription = reader.GetString(idxTypeDesc).Trim(),
              Title = reader.GetString(idxTitle).Trim(),
              AddressLineOne = reader.GetString(idxHomeAddressLine1).Trim(),
              AddressLineTwo = reader.GetString(idxHomeAddressLine2).Trim(),
              Subarb = reader.GetString(idxHomeSubarb).Trim(),
              HomePostcode = reader.GetString(idxHomePostcode).Trim(),
              MailingAddressLineOne = reader.GetString(idxMailingAddressLine1).Trim(),
              MailingAddressLineTwo = reader.GetString(idxMailingAddressLine2).Trim(),
              MailingSubarb = reader.GetString(idxMailingSubarb).Trim(),
              MailingPostcode = reader.GetString(idxMailingPostcode).Trim(),
              HomePhone = reader.GetString(idxHomePhone).Trim(),
              WorkPhone = reader.GetString(idxWorkPhone).Trim(),
              MobilePhone = reader.GetString(idxMobilePhone).Trim(),
              MedicareNumberExpirity = reader.IsDBNull(idxMedicareExpirity) ? "" :
                              reader.GetDateTime(idxMedicareExpirity).ToString(OfficeDBConnection.OfficeDateTimeFormat),
              Dob = reader.IsDBNull(idxDob) ? "" : reader.GetDateTime(idxDob).ToString(OfficeDBConnection.OfficeDateTimeFormat),
              MedicareNumber = reader.GetString(idxMedicareNumber).Trim(),
              EmailAddress = reader.GetString(idxEmail).Trim(),
              NokName = reader.GetString(idxNokName).Trim(),
              NokRelationship = reader.GetString(idxNokRelationship).Trim(),
              NokHomePhone = reader.GetString(idxNokHomePhone).Trim(),
              NokWorkPhone = reader.GetString(idxNokWorkPhone).Trim(),
              NokMobile = reader.GetString(idxNokMobile).Trim(),
              EmergContactName = reader.GetString(idxEmergencyContactName).Trim(),
              EmergContactHomePhone = reader.GetString(idxEmergencyContactHomePhone).Trim(),
              EmergContactWorkPhone = reader.GetString(idxEmergencyContactWorkPhone).Trim(),
              EmergContactMobile = reader.GetString(idxEmergencyContactMobile).Trim(),
              Code1 = reader.GetString(idxCode1).Trim(),
              CodeDesc1 = reader.GetString(idxCodeDesc1).Trim(),
              Code2 = reader.GetString(idxCode2).Trim(),
              CodeDesc2 = reader.GetString(idxCodeDesc2).Trim(),
              Code3 = reader.GetString(idxCode3).Trim(),
              CodeDesc3 = reader.GetString(idxCodeDesc3).Trim(),
              Code4 = reader.GetString(idxCode4).Trim(),
              CodeDesc4 = reader.GetString(idxCodeDesc4).Trim(),
              Code5 = reader.GetString(idxCode5).Trim(),
              CodeDesc5 = reader.GetString(idxCodeDesc5).Trim(),
              FreeCode1 = reader.GetString(idxFreeCode1).Trim(),
              FreeCode2 = reader.GetString(idxFreeCode2).Trim(),
              FreeCode3 = reader.GetString(idxFreeCode3).Trim(),
              FreeCode4 = reader.GetString(idxFreeCode4).Trim(),
              FreeCode5 = reader.GetString(idxFreeCode5).Trim(),
              AppointmentTypeId = reader.IsDBNull(idxAppointmentTypeId) ? 0 : reader.GetInt32(idxAppointmentTypeId),
            };

            // Gender is set only when present, so a null keeps the default of the property; the
            // free-slot query selects null here.
            if (!reader.IsDBNull(idxGender))
            {
              appt.Gender = reader.GetChar(idxGender);
            }

            list.Add(appt);
          }

          reader.Close();
        }
      }
    }

    /// <summary>
    /// Lists appointments matching the filters, ordered by start time and then doctor. Only for
    /// status AV are free slots appended as extra rows, after all appointment rows, so the list is
    /// sorted within each part and not across both.
    /// </summary>
    public static List<DataTransferObjects.AppointmentDetails> GetAppointments(uint id, string startdate, string enddate, uint patientid, string status, uint typeid, string doctorid)
    {
      var list = new List<DataTransferObjects.AppointmentDetails>();

      using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
      {
        conn.Open();

        // Each alias here matches a name that FillAppoinmentsFromSql looks up; CODEDESCn and CODEn
        // come from the classification joins set up by GetAppointmentFromWhereSqlClause.
        string sql = @"
                            SELECT A.APPOINTMENT_ID, A.DOCTOR_CODE, A.CLINIC_CODE, A.START_POINT, A.END_POINT, A.PATIENT_ID, A.STATUS_CODE,
                            ATYPE.DESCRIPTION TYPE_DESCRIPTION, D.FAMILY_NAME AS DOCTOR_FAMILY_NAME, D.GIVEN_NAME AS DOCTOR_GIVEN_NAME, A.NOTES,
                            P.FAMILY_NAME AS PATIENT_FAMILY_NAME, P.GIVEN_NAME AS PATIENT_GIVEN_NAME, A.APPOINTMENT_TYPE_ID,
                            
                            P.TITLE, P.GENDER, P.HOME_ADDRESS_LINE_1, P.HOME_ADDRESS_LINE_2, P.HOME_SUBURB_TOWN,
                            P.HOME_POSTCODE, P.MAILING_ADDRESS_LINE_1, P.MAILING_ADDRESS_LINE_2, P.MAILING_SUBURB_TOWN,
                            P.MAILING_POSTCODE, P.HOME_PHONE, P.WORK_PHONE, P.MOBILE_PHONE, P.MEDICARE_NUMBER_EXPIRY, P.DATE_OF_BIRTH,
                            P.MEDICARE_NUMBER, P.EMAIL_ADDRESS, P.NOK_NAME, P.NOK_RELATIONSHIP, P.NOK_HOME_PHONE, P.NOK_WORK_PHONE,
                            P.NOK_MOBILE_PHONE, P.EMERG_CONTACT_NAME, P.EMERG_CONTACT_HOME_PHONE,
                            P.EMERG_CONTACT_WORK_PHONE, P.EMERG_CONTACT_MOBILE_PHONE,

                            CODEDESC1.CLASSIFICATION CODEDESC1,
                            P.PRACTICE_DEFINABLE_FIELD1_CODE CODE1,

                            CODEDESC2.CLASSIFICATION CODEDESC2,  
                            P.PRACTICE_DEFINABLE_FIELD2_CODE CODE2,
  
                            CODEDESC3.CLASSIFICATION CODEDESC3,
                            P.PRACTICE_DEFINABLE_FIELD3_CODE CODE3,
  
                            CODEDESC4.CLASSIFICATION CODEDESC4,
                            P.PRACTICE_DEFINABLE_FIELD4_CODE CODE4,
  
                            CODEDESC5.CLASSIFICATION CODEDESC5,
                            P.PRACTICE_DEFINABLE_FIELD5_CODE CODE5,
  
                            P.PRACTICE_DEFINABLE_FIELD6  FREECODE1,
                            P.PRACTICE_DEFINABLE_FIELD7  FREECODE2,
                            P.PRACTICE_DEFINABLE_FIELD8  FREECODE3,
                            P.PRACTICE_DEFINABLE_FIELD9  FREECODE4,
                            P.PRACTICE_DEFINABLE_FIELD10 FREECODE5
                           ";

        // The where clause is built from the same arguments as in GetAppointmentCount, so the list
        // and the count agree on booked rows.
        sql += Appointment.GetAppointmentFromWhereSqlClause(id, startdate, enddate, patientid, status, typeid, doctorid);
        sql += " ORDER BY A.START_POINT, A.DOCTOR_CODE";

        // The list is filled in place, and the free slots below are appended to the same list.
        Appointment.FillAppoinmentsFromSql(sql, conn, ref list);

        // Unlike GetAppointmentCount, an empty status adds no slot rows here; only AV does.
        if (!string.IsNullOrEmpty(status) && status.ToUpper().Equals("AV"))
        {
          // A slot has no patient or type, so this SELECT gives constants under every alias the
          // shared reader mapping needs: 0 for ids, 'AV' as status, empty strings for text and
          // null for gender and the two dates, which the mapping turns into defaults.
          sql = @"SELECT 0 AS APPOINTMENT_ID, A.DOCTOR_CODE AS DOCTOR_CODE, '' AS CLINIC_CODE, A.START_POINT, A.END_POINT, 0 AS PATIENT_ID, 'AV' AS STATUS_CODE,
                          '' AS TYPE_DESCRIPTION, D.FAMILY_NAME AS DOCTOR_FAMILY_NAME, D.GIVEN_NAME AS DOCTOR_GIVEN_NAME, '' AS NOTES,
                          '' AS PATIENT_FAMILY_NAME, '' AS PATIENT_GIVEN_NAME,
                          '' AS TITLE, null AS GENDER, '' AS HOME_ADDRESS_LINE_1, '' AS HOME_ADDRESS_LINE_2, '' AS HOME_SUBURB_TOWN,
                          '' AS HOME_POSTCODE, '' AS MAILING_ADDRESS_LINE_1, '' AS MAILING_ADDRESS_LINE_2, '' AS MAILING_SUBURB_TOWN,
                          '' AS MAILING_POSTCODE, '' AS HOME_PHONE, '' AS WORK_PHONE, '' AS MOBILE_PHONE, null AS MEDICARE_NUMBER_EXPIRY, null AS DATE_OF_BIRTH,
                          '' AS MEDICARE_NUMBER, '' AS EMAIL_ADDRESS,
                          '' AS NOK_NAME, '' AS NOK_RELATIONSHIP, '' AS NOK_HOME_PHONE, '' AS NOK_WORK_PHONE,
                          '' AS NOK_MOBILE_PHONE, '' AS EMERG_CONTACT_NAME, '' AS EMERG_CONTACT_HOME_PHONE,
                          '' AS EMERG_CONTACT_WORK_PHONE, '' AS EMERG_CONTACT_MOBILE_PHONE,
                          '' AS CODEDESC1,
                          '' AS CODE1,

                          '' AS CODEDESC2,  
                          '' AS CODE2,
  
                          '' AS CODEDESC3,
                          '' AS CODE3,
  
                          '' AS CODEDESC4,
                          '' AS CODE4,
  
                          '' AS CODEDESC5,
                          '' AS CODE5,
  
                          '' AS FREECODE1,
                          '' AS FREECODE2,
                          '' AS FREECODE3,
                          '' AS FREECODE4,
                          '' AS FREECODE5,
                          0 AS APPOINTMENT_TYPE_ID
                          ";

          // Slots use their own where clause; id, patient and status do not narrow them.
          sql += Appointment.GetApptSlotsFromWhereSqlClause(startdate, enddate, typeid, doctorid);
          sql += " ORDER BY A.START_POINT, A.DOCTOR_CODE";

          Appointment.FillAppoinmentsFromSql(sql, conn, ref list);
        }

        conn.Close();
      }

      return list;
    }

    /// <summary>
    /// Deletes one appointment and first marks its slots as free again. Returns false without
    /// writing when no appointment has this id, otherwise true if the DELETE removed a row.
    /// </summary>
    public static bool DeleteAppointment(uint id)
    {
      bool ret = false;
      // Only the id filter is set, so the lookup returns at most the one appointment with that id.
      List<DataTransferObjects.AppointmentDetails> list = Appointment.GetAppointments(id, "", "", 0, "", 0, "");
      if (list.Count > 0)
      {
        DataTransferObjects.AppointmentDetails details = list[0];
        using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
        {
          conn.Open();

          // If the stored time cannot be parsed, the value stays DateTime.MinValue and that is
          // what goes into the slot update.
          DateTime dtStart = DateTime.MinValue;
          // The details times were formatted with OfficeDateTimeFormat, so they are parsed back
          // with it.
          DateTime.TryParseExact(details.StartPoint, OfficeDBConnection.OfficeDateTimeFormat, null, DateTimeStyles.None, out dtStart);
          DateTime dtEnd = DateTime.MinValue;
          DateTime.TryParseExact(details.EndPoint, OfficeDBConnection.OfficeDateTimeFormat, null, DateTimeStyles.None, out dtEnd);

          // Frees the booked slots of the same clinic, doctor and type description whose
          // START_POINT lies between the appointment start and end, both bounds inclusive. For a
          // 09:00 to 09:30 appointment this matches slots starting at 09:00, 09:15 and 09:30.
          string sql = @"UPDATE DOCTOR_APPT_SLOTS SET IS_BOOKED='N' WHERE CLINIC_CODE=@CLINICCODE AND START_POINT>='{0}' AND START_POINT<='{1}' AND DOCTOR_CODE=@DOCTORCODE AND APPT_ACTIVITY_TYPE_DESCRIPTION=@TYPEDESCRIPTION AND IS_BOOKED='Y'";
          // The times are placed in the text while clinic, doctor and type are passed as
          // parameters.
          sql = string.Format(sql, dtStart.ToString(OfficeDBConnection.DateTimeFormat),
                                      dtEnd.ToString(OfficeDBConnection.DateTimeFormat));

          using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(sql, conn))
          {
            DbUtils.AddParameter(cmd, "CLINICCODE", details.ClinicCode);
            DbUtils.AddParameter(cmd, "DOCTORCODE", details.DoctorId);
            DbUtils.AddParameter(cmd, "TYPEDESCRIPTION", details.TypeDescription);

            cmd.ExecuteNonQuery();
          }

          // Runs as a separate command after the slot update on the same connection; the slots are
          // freed first whatever this delete returns.
          sql = string.Format("DELETE FROM UNIFIED_APPOINTMENTS WHERE APPOINTMENT_ID={0}", details.AppointmentId);

          using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(sql, conn))
          {
            // ExecuteNonQuery returns the number of rows deleted, so true means at least one row
            // went away.
            ret = (cmd.ExecuteNonQuery() > 0);
          }

          conn.Close();
        }
      }

      return ret;
    }

    /// <summary>
    /// Books an appointment and returns the new id, or -1 when the doctor has no roster covering
    /// the requested time at an active clinic, or when the time overlaps a current appointment of
    /// that doctor. The roster lookup runs first, so the overlap check only happens once a clinic
    /// is found.
    /// </summary>
    public static int ReserveAppointment(DataTransferObjects.BookingAppointmentDetails bookingAppointmentDetails)
    {
      var clinicCode = GetClinicCode(bookingAppointmentDetails);

      if (string.IsNullOrEmpty(clinicCode))
      {
        return -1;
      }

      // Each check opens its own connection; nothing holds the time between this check and the
      // insert.
      bool overlapped = IsAppointmentOverlapped(bookingAppointmentDetails);
      if (overlapped)
      {
        return -1;
      }

      // The appointment is stored under the clinic of the roster that was found.
      bookingAppointmentDetails.ClinicCode = clinicCode;
      return AddAppointment(bookingAppointmentDetails);
    }

    /// <summary>
    /// Returns true when the doctor already has a current ('CU') appointment at an active clinic
    /// that overlaps the requested time.
    /// </summary>
    private static bool IsAppointmentOverlapped(DataTransferObjects.BookingAppointmentDetails bookingAppointmentDetails)
    {
      // Stays -1 when no row comes back, which the final comparison treats as no overlap.
      int overlappedCount = -1;

      using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
      {
        conn.Open();

        // The request times use RequestFriendlyDateTimeFormat only; the date-only fallback of the
        // where builders is not tried here.
        DateTime.TryParseExact(bookingAppointmentDetails.StartPoint, OfficeDBConnection.RequestFriendlyDateTimeFormat, null, DateTimeStyles.None, out var dtStart);
        DateTime.TryParseExact(bookingAppointmentDetails.EndPoint, OfficeDBConnection.RequestFriendlyDateTimeFormat, null, DateTimeStyles.None, out var dtEnd);

        string startPoint = dtStart.ToString(OfficeDBConnection.DateTimeFormat);
        string endPoint = dtEnd.ToString(OfficeDBConnection.DateTimeFormat);

        // Two ranges overlap when each starts before the other ends. Both comparisons are strict,
        // so touching ranges do not clash: an existing 09:00 to 09:30 and a request for 09:30 to
        // 10:00 give 09:30 < 09:30, which is false, while a request for 09:15 to 09:45 matches.
        var sql = $@"SELECT 1 as F_1 FROM UNIFIED_APPOINTMENTS a JOIN CLINICS c ON c.CLINIC_CODE = a.CLINIC_CODE WHERE '{startPoint}' < a.END_POINT and '{endPoint}' > a.START_POINT and a.DOCTOR_CODE = @DOCTORCODE and a.STATUS_CODE = 'CU' and c.ISACTIVE = 'Y'";

        using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(sql, conn))
        {
          DbUtils.AddParameter(cmd, "DOCTORCODE", bookingAppointmentDetails.DoctorId);

          using (DbDataReader reader = cmd.ExecuteReader())
          {
            int idxField1 = reader.GetOrdinal("F_1");

            if (reader.Read())
            {
              // Only the first row is read; the query selects the constant 1, so any match sets
              // the count to 1.
              overlappedCount = reader.IsDBNull(idxField1) ? 0 : reader.GetInt32(idxField1);
            }

            reader.Close();
          }
        }

        conn.Close();

        return overlappedCount == 1;
      }
    }

    /// <summary>
    /// Finds the clinic where the doctor has a roster covering the requested dates and times, or
    /// returns an empty string when none does. The schedule must begin on or before the start date
    /// and end on or after the end date, or have no end date; the clinic must be active; and a
    /// daily schedule must start at or before the start time and end at or after the end time.
    /// </summary>
    private static string GetClinicCode(DataTransferObjects.BookingAppointmentDetails bookingAppointmentDetails)
    {
      var clinicCode = "";

      using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
      {
        conn.Open();

        DateTime.TryParseExact(bookingAppointmentDetails.StartPoint, OfficeDBConnection.RequestFriendlyDateTimeFormat, null, DateTimeStyles.None, out var dtStart);
        DateTime.TryParseExact(bookingAppointmentDetails.EndPoint, OfficeDBConnection.RequestFriendlyDateTimeFormat, null, DateTimeStyles.None, out var dtEnd);

        // Only the calendar date is kept for comparing with the schedule begin and end dates.
        string startDate = dtStart.Date.ToString(OfficeDBConnection.DateTimeFormat);
        string endDate = dtEnd.Date.ToString(OfficeDBConnection.DateTimeFormat);
        // The time of day is joined to a fixed date part so the literal can be compared with
        // START_TIME and END_TIME, which this query treats as date-times on that date.
        string startTime = "30.12.1899 " + dtStart.ToString(OfficeDBConnection.TimeFormat);
        string endTime = "30.12.1899 " + dtEnd.ToString(OfficeDBConnection.TimeFormat);

        var sql = $"SELECT s.CLINIC_CODE, d.DAY_ID, s.DAYS_TO_REPEAT, s.BEGIN_DATE FROM SCHEDULES s JOIN DAILY_SCHEDULES d ON s.SCHEDULE_ID = d.SCHEDULE_ID JOIN CLINICS c ON c.CLINIC_CODE = s.CLINIC_CODE where s.DOCTOR_CODE = @DOCTORCODE and s.begin_date <= '{startDate}' and ((s.end_date >= '{endDate}') or s.end_date is null) and c.ISACTIVE = 'Y' and d.START_TIME <= '{startTime}' and d.END_TIME >= '{endTime}'";

        using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(sql, conn))
        {
          DbUtils.AddParameter(cmd, "DOCTORCODE", bookingAppointmentDetails.DoctorId);

          using (DbDataReader reader = cmd.ExecuteReader())
          {
            int idxCode = reader.GetOrdinal("CLINIC_CODE");

            // Every matching row overwrites clinicCode, so with several matches the last one read
            // wins; there is no ORDER BY, so the database decides which one that is.
            while (reader.Read())
            {
                clinicCode = reader.GetString(idxCode);
            }

            reader.Close();
          }
        }

        conn.Close();
      }

      return clinicCode;
    }

    /// <summary>
    /// Inserts the appointment as current ('CU') and returns its new id. The id comes from the
    /// generator before the insert, so a failed insert uses up that id and the exception reaches
    /// the caller.
    /// </summary>
    private static int AddAppointment(DataTransferObjects.BookingAppointmentDetails bookingAppointmentDetails)
    {
      int apptId = -1;

      using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
      {
        conn.Open();

        // getNextOfficeGenId takes no connection, so the id is fetched apart from conn.
        apptId = OfficeDBConnection.getNextOfficeGenId("appointment_gen");

        DateTime dtStart = DateTime.MinValue;
        DateTime.TryParseExact(bookingAppointmentDetails.StartPoint, OfficeDBConnection.RequestFriendlyDateTimeFormat, null, DateTimeStyles.None, out dtStart);
        DateTime dtEnd = DateTime.MinValue;
        DateTime.TryParseExact(bookingAppointmentDetails.EndPoint, OfficeDBConnection.RequestFriendlyDateTimeFormat, null, DateTimeStyles.None, out dtEnd);

        // A missing staff id becomes "EXT", and this default is written back onto the caller's
        // object.
        if (string.IsNullOrEmpty(bookingAppointmentDetails.StaffId))
        {
          bookingAppointmentDetails.StaffId = "EXT";
        }

        // Placeholders: {0} id, {1} and {2} start and end, {3} patient id, {4} status, {5}
        // HIDE_NOTES, {6} ALLOW_SMS, {7} CANCEL_WAIT_PRIORITY_ID, {8} BOOKINGTIME, {9} type id.
        // Text from the request goes in through the @ parameters.
        string sql = @"
                                INSERT INTO UNIFIED_APPOINTMENTS(
                                APPOINTMENT_ID,
                                DOCTOR_CODE,
                                CLINIC_CODE,
                                START_POINT,
                                END_POINT,
                                PATIENT_ID,
                                APPOINTMENT_SOURCE_ID,
                                STATUS_CODE,
                                STAFF_ID,
                                HIDE_NOTES,
	                            ALLOW_SMS,
	                            CANCEL_WAIT_PRIORITY_ID,
                                BOOKINGTIME,
	                            NOTES, APPOINTMENT_TYPE_ID)
                                VALUES ({0}, @DOCTORID, @CLINICCODE, '{1}', '{2}', {3}, @APPTSOURCE, '{4}', @STAFFID, '{5}', '{6}', '{7}', '{8}', @NOTES, {9})
                        ";

        // The booking time is the local time of this process. If the boxed type id is null, the
        // bare word NULL is written, which stores SQL NULL.
        sql = string.Format(sql, apptId, dtStart.ToString(OfficeDBConnection.DateTimeFormat), dtEnd.ToString(OfficeDBConnection.DateTimeFormat),
            bookingAppointmentDetails.PatientId, "CU", 'N', 'N', 0,
            DateTime.Now.ToString(OfficeDBConnection.DateTimeFormat), (object)bookingAppointmentDetails.AppointmentTypeId ?? "NULL");

        using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(sql, conn))
        {
          DbUtils.AddParameter(cmd, "DOCTORID", bookingAppointmentDetails.DoctorId);
          // ReserveAppointment has set the clinic to the one GetClinicCode found for the roster.
          DbUtils.AddParameter(cmd, "CLINICCODE", bookingAppointmentDetails.ClinicCode);
          // Convert.ToString gives the source as text for the parameter, and ?? turns a null
          // result into an empty string.
          DbUtils.AddParameter(cmd, "APPTSOURCE", Convert.ToString(bookingAppointmentDetails.AppointmentSource) ?? "");
          DbUtils.AddParameter(cmd, "STAFFID", bookingAppointmentDetails.StaffId);
          DbUtils.AddParameter(cmd, "NOTES", bookingAppointmentDetails.Notes);

          cmd.ExecuteNonQuery();
        }

        conn.Close();
      }

      return apptId;
    }

    /// <summary>
    /// Sets patient, patient name and notes on an existing appointment and returns the number of
    /// rows updated: 0 for null details or an unknown id.
    /// </summary>
    public static int UpdateAppointment(DataTransferObjects.SimpleAppointmentDetails details)
    {
      int ret = 0;
      if (details != null)
      {
        using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
        {
          conn.Open();

          string sql = "UPDATE UNIFIED_APPOINTMENTS SET PATIENT_ID={0}, PATIENT_NAME=@PATIENTNAME, NOTES=@NOTES WHERE APPOINTMENT_ID={1}";
          // Both ids are numbers placed in the text; name and notes go through parameters.
          sql = string.Format(sql, details.PatientId.ToString(), details.AppointmentId);
          using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(sql, conn))
          {
            // The stored name is family name, a space, then given name, so family "A" and given
            // "B" give "A B".
            DbUtils.AddParameter(cmd, "PATIENTNAME", details.PatientFamilyName + " " + details.PatientGivenName);
            DbUtils.AddParameter(cmd, "NOTES", details.Notes);

            ret = cmd.ExecuteNonQuery();
          }

          conn.Close();
        }
      }

      return ret;
    }

    /// <summary>
    /// Puts the new message in front of a recall's existing notes and returns true when a row was
    /// updated.
    /// </summary>
    public static bool UpdateRecalls(int recallId, string message)
    {
      // The old notes come from a subquery on the same row; coalesce turns null notes into an
      // empty string so the concatenation does not become null. Existing "old" with message "new"
      // becomes "new   |   old", and a recall with no notes becomes "new   |   ".
      var sql = $"update RECALLS set notes =@NOTES " +
        $"  ||'   |   '||coalesce((select notes from RECALLS where recall_id = {recallId}),'') " +
        $"  where recall_id = {recallId} ";

      bool ret;

      using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
      {
        conn.Open();

        using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(sql, conn))
        {
          DbUtils.AddParameter(cmd, "NOTES", message);

          // The connection is closed when the using block disposes it.
          ret = cmd.ExecuteNonQuery() > 0;
        }
      }

      return ret;
    }

    /// <summary>
    /// Calls the DOCTOR_SCHEDULE_FOR_PERIOD procedure for one doctor and turns each returned day
    /// into a Schedules entry with full start and end date-times.
    /// </summary>
    public static List<DataTransferObjects.Schedules> GetSchedules(string doctorcode, string startdate, string enddate)
    {
      // With no end date, the period is just the start day.
      if (string.IsNullOrEmpty(enddate))
      {
        enddate = startdate;
      }

      DateTime.TryParseExact(startdate, OfficeDBConnection.RequestFriendlyDateTimeFormat, null, DateTimeStyles.None, out DateTime dtStart);
      DateTime.TryParseExact(enddate, OfficeDBConnection.RequestFriendlyDateTimeFormat, null, DateTimeStyles.None, out DateTime dtEnd);
      // Whole days between the two times, with any part of a day cut off: 36 hours apart gives 1,
      // and equal times give 0.
      var days = (int)(dtEnd - dtStart).TotalDays;

      var sDate = dtStart.ToString(OfficeDBConnection.DateTimeFormat);

      var list = new List<DataTransferObjects.Schedules>();

      using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
      {
        conn.Open();

        // The procedure takes the start date, the doctor code as a parameter and the day count.
        string sql = $"select * from DOCTOR_SCHEDULE_FOR_PERIOD('{sDate}', @DOCTORCODE, {days})";

        using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(sql, conn))
        {
          DbUtils.AddParameter(cmd, "DOCTORCODE", doctorcode);
          using (DbDataReader reader = cmd.ExecuteReader())
          {
            int idxStartTime = reader.GetOrdinal("START_TIME");
            int idxEndTime = reader.GetOrdinal("END_TIME");
            int idxTargetDate = reader.GetOrdinal("TARGET_DATE");
            int idxClinicCode = reader.GetOrdinal("CLINIC_CODE");
            int idxInterval = reader.GetOrdinal("INTERVAL");
            int idxApptActivityTypeId = reader.GetOrdinal("APPOINTMENT_ACTIVITY_TYPE_ID");
            int idxDescription = reader.GetOrdinal("DESCRIPTION");

            while (reader.Read())
            {
              // new DateTime() equals DateTime.MinValue, so a row whose END_TIME is MinValue keeps
              // that value as its end and it is formatted as such.
              DateTime dtScheduleEnd = new DateTime();
              DateTime dtStartTime = reader.GetDateTime(idxStartTime);
              DateTime dtEndTime = reader.GetDateTime(idxEndTime);
              DateTime dtTarget = reader.GetDateTime(idxTargetDate);
              if (dtEndTime != DateTime.MinValue) {
                dtScheduleEnd = dtTarget.Add(dtEndTime.TimeOfDay);
              }

              // The procedure returns the date and the times apart; each time of day is added to
              // TARGET_DATE, so target day D with START_TIME 09:00 gives D at 09:00.
              var s = new DataTransferObjects.Schedules
              {
                StartTime = dtTarget.Add(dtStartTime.TimeOfDay).ToString(OfficeDBConnection.OfficeDateTimeFormat),
                EndTime = dtScheduleEnd.ToString(OfficeDBConnection.OfficeDateTimeFormat),
                ClinicCode = reader.GetString(idxClinicCode),
                Interval = reader.GetInt32(idxInterval),
                AppointmentActivityTypeId = reader.GetInt32(idxApptActivityTypeId),
                Description = reader.GetString(idxDescription)
              };

              list.Add(s);
            }

            reader.Close();
          }
        }

        conn.Close();
      }

      return list;
    }

    /// <summary>
    /// Lists ongoing recalls of active recall types due between 30 days ago and 14 days ahead, with
    /// patient contact data and the patient's latest booking and appointment times.
    /// </summary>
    public static List<DataTransferObjects.Recalls> GetRecalls()
    {
        var list = new List<DataTransferObjects.Recalls>();

        // Each CASE chooses the mailing address only when its first line, suburb and postcode are
        // all present and non-empty, and otherwise the home address, so all four address fields
        // switch together. The LEFT JOIN keeps patients with no CU, AT or FP appointment, whose
        // MAX values are then null. The GROUP BY repeats each CASE because those expressions are
        // selected alongside the aggregates.
        string sql = @" 
                SELECT a.RECALL_ID as id
                 , a.PATIENT_ID as patient_id
                 , a.DOCTOR_CODE as doctor_id
                 , a.MATURITY_DATE as recall_due
                 , t.RECALL_TYPE_DESCRIPTION as reason
                 , pt.GIVEN_NAME as first_name
                 , pt.FAMILY_NAME as last_name
                 , CASE WHEN pt.MAILING_ADDRESS_LINE_1 is not null AND pt.MAILING_SUBURB_TOWN is not null AND pt.MAILING_POSTCODE is not null AND
                         pt.MAILING_ADDRESS_LINE_1 != '' AND pt.MAILING_SUBURB_TOWN != '' AND pt.MAILING_POSTCODE != ''
                 	THEN pt.MAILING_ADDRESS_LINE_1 ELSE pt.HOME_ADDRESS_LINE_1 END as address_line_1
                 , CASE WHEN pt.MAILING_ADDRESS_LINE_1 is not null AND pt.MAILING_SUBURB_TOWN is not null AND pt.MAILING_POSTCODE is not null AND
                         pt.MAILING_ADDRESS_LINE_1 != '' AND pt.MAILING_SUBURB_TOWN != '' AND pt.MAILING_POSTCODE != ''
                 	THEN pt.MAILING_ADDRESS_LINE_2 ELSE pt.HOME_ADDRESS_LINE_2 END as address_line_2
                 , CASE WHEN pt.MAILING_ADDRESS_LINE_1 is not null AND pt.MAILING_SUBURB_TOWN is not null AND pt.MAILING_POSTCODE is not null AND
                         pt.MAILING_ADDRESS_LINE_1 != '' AND pt.MAILING_SUBURB_TOWN != '' AND pt.MAILING_POSTCODE != ''
                 	THEN pt.MAILING_SUBURB_TOWN ELSE pt.HOME_SUBURB_TOWN END as suburb
                 , CASE WHEN pt.MAILING_ADDRESS_LINE_1 is not null AND pt.MAILING_SUBURB_TOWN is not null AND pt.MAILING_POSTCODE is not null AND
                         pt.MAILING_ADDRESS_LINE_1 != '' AND pt.MAILING_SUBURB_TOWN != '' AND pt.MAILING_POSTCODE != ''
                 	THEN pt.MAILING_POSTCODE ELSE pt.HOME_POSTCODE END as postcode
                 , pt.DATE_OF_BIRTH as date_of_birth
                 , pt.GENDER as gender
                 , pt.MOBILE_PHONE as phone
                 , max(p.BOOKINGTIME) as last_booked
                 , max(p.START_POINT) as last_appointment_time
                 FROM RECALLS a
                 INNER JOIN RECALL_TYPES t ON a.RECALL_TYPE_ID = t.RECALL_TYPE_ID
                 INNER JOIN PATIENTS pt ON pt.PATIENT_ID = a.PATIENT_ID
                 LEFT JOIN UNIFIED_APPOINTMENTS p 
                 ON a.PATIENT_ID = p.PATIENT_ID
                 and p.STATUS_CODE IN ('CU', 'AT', 'FP')
                 WHERE ON_GOING = 'Y'
                 AND t.IS_ACTIVE = 'Y'
                 AND a.MATURITY_DATE > current_timestamp - 30
                 AND a.MATURITY_DATE < current_timestamp + 14
                 GROUP BY a.RECALL_ID
                 , a.PATIENT_ID
                 , a.CLINIC_CODE
                 , a.DOCTOR_CODE
                 , a.MATURITY_DATE
                 , t.RECALL_TYPE_DESCRIPTION
                 , pt.GIVEN_NAME
                 , pt.FAMILY_NAME
                 , pt.DATE_OF_BIRTH
                 , pt.GENDER
                 , CASE WHEN pt.MAILING_ADDRESS_LINE_1 is not null AND pt.MAILING_SUBURB_TOWN is not null AND pt.MAILING_POSTCODE is not null AND
                         pt.MAILING_ADDRESS_LINE_1 != '' AND pt.MAILING_SUBURB_TOWN != '' AND pt.MAILING_POSTCODE != ''
                 	THEN pt.MAILING_ADDRESS_LINE_1 ELSE pt.HOME_ADDRESS_LINE_1 END
                 , CASE WHEN pt.MAILING_ADDRESS_LINE_1 is not null AND pt.MAILING_SUBURB_TOWN is not null AND pt.MAILING_POSTCODE is not null AND
                         pt.MAILING_ADDRESS_LINE_1 != '' AND pt.MAILING_SUBURB_TOWN != '' AND pt.MAILING_POSTCODE != ''
                 	THEN pt.MAILING_ADDRESS_LINE_2 ELSE pt.HOME_ADDRESS_LINE_2 END
                 , CASE WHEN pt.MAILING_ADDRESS_LINE_1 is not null AND pt.MAILING_SUBURB_TOWN is not null AND pt.MAILING_POSTCODE is not null AND
                         pt.MAILING_ADDRESS_LINE_1 != '' AND pt.MAILING_SUBURB_TOWN != '' AND pt.MAILING_POSTCODE != ''
                 	THEN pt.MAILING_SUBURB_TOWN ELSE pt.HOME_SUBURB_TOWN END
                 , CASE WHEN pt.MAILING_ADDRESS_LINE_1 is not null AND pt.MAILING_SUBURB_TOWN is not null AND pt.MAILING_POSTCODE is not null AND
                         pt.MAILING_ADDRESS_LINE_1 != '' AND pt.MAILING_SUBURB_TOWN != '' AND pt.MAILING_POSTCODE != ''
                 	THEN pt.MAILING_POSTCODE ELSE pt.HOME_POSTCODE END
                 , pt.MOBILE_PHONE
                ";

      using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
      {
          conn.Open();

          using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(sql, conn))
          {
              using (DbDataReader reader = cmd.ExecuteReader())
              {
                  // The aliases are unquoted, so the reader reports them in upper case; the
                  // mixed-case names here depend on GetOrdinal matching without regard to case.
                  int idxId = reader.GetOrdinal("ID");
                  int idxPatientId = reader.GetOrdinal("Patient_Id");
                  int idxDoctorId = reader.GetOrdinal("Doctor_Id");

                  int idxRecallDue = reader.GetOrdinal("Recall_Due");
                  int idxReason = reader.GetOrdinal("Reason");

                  int idxFirstName = reader.GetOrdinal("First_Name");
                  int idxLastName = reader.GetOrdinal("Last_Name");

                  int idxAddressLine1 = reader.GetOrdinal("Address_Line_1");
                  int idxAddressLine2 = reader.GetOrdinal("Address_Line_2");
                  int idxSuburb = reader.GetOrdinal("Suburb");
                  int idxPostcode = reader.GetOrdinal("Postcode");

                  int idxDateOfBirth = reader.GetOrdinal("DATE_OF_BIRTH");

                  int idxGender = reader.GetOrdinal("Gender");

                  int idxPhone = reader.GetOrdinal("Phone");

                  int idxLastBooked = reader.GetOrdinal("Last_Booked");

                  int idxLastAppointmentTime = reader.GetOrdinal("Last_Appointment_Time");

                  while (reader.Read())
                  {
                      // The latest booking and appointment times are null for a patient with no
                      // matching appointment and become empty strings here, as does a missing date
                      // of birth.
                      var recalls = new DataTransferObjects.Recalls()
                      {
                          Id = reader.GetInt32(idxId),
                          PatientId = reader.GetInt32(idxPatientId),
                          DoctorId = reader.GetString(idxDoctorId),
                          RecallDue = reader.GetDateTime(idxRecallDue).ToString(OfficeDBConnection.OfficeDateTimeFormat),
                          Reason = reader.GetString(idxReason),
                          FirstName = reader.GetString(idxFirstName),
                          LastName = reader.GetString(idxLastName),
                          AddressLine1 = reader.GetString(idxAddressLine1),
                          AddressLine2 = reader.GetString(idxAddressLine2),
                          Suburb = reader.GetString(idxSuburb),
                          Postcode = reader.GetString(idxPostcode),
                          Phone = reader.GetString(idxPhone),
                          Dob = reader.IsDBNull(idxDateOfBirth) ? "" : reader.GetDateTime(idxDateOfBirth).ToString(OfficeDBConnection.OfficeDateTimeFormat),
                          LastBooked = reader.IsDBNull(idxLastBooked) ?  "" : 
                                              reader.GetDateTime(idxLastBooked).ToString(OfficeDBConnection.OfficeDateTimeFormat),
                          LastAppointmentTime = reader.IsDBNull(idxLastAppointmentTime) ? "" : 
                                                         reader.GetDateTime(idxLastAppointmentTime).ToString(OfficeDBConnection.OfficeDateTimeFormat)
                      };

                      // Gender is set only when present, leaving the property default otherwise,
                      // as in FillAppoinmentsFromSql.
                      if (!reader.IsDBNull(idxGender))
                      {
                          recalls.Gender = reader.GetChar(idxGender);
                      }

                      list.Add(recalls);
                  }

                  reader.Close();
              }
          }

          conn.Close();
      }

      return list;
    }
  }
}
