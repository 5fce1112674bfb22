/*
 * Records eHealth identifier service activity in audit tables and keeps HI_Reference_Data in step
 * with a supplied list. It also reports the latest request and error times for an identifier.
 * Inserts and reference-data changes are built as SQL text with single quotes doubled and run
 * through OfficeDBConnection.ExecuteSQL; the date reads use parameters. AddAuditTrail takes a
 * fresh id from a generator and returns it, so the caller can pass it to AddAuditTrailResponseId.
 * The AddAudit methods skip all work when the thread's connection string is empty, and
 * AddAuditTrail then returns 0.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data.Common;
using System.Text;
using Renmera.Common;
using Renmera.Office.DataTransferObjects;
using FirebirdSql.Data.FirebirdClient;

namespace Renmera.Office.Data
{
  public class HI
  {
    /// <summary>
    /// Makes a value fit inside a '...' SQL literal by doubling quotes, so O'Brien becomes
    /// O''Brien. A null value becomes an empty string.
    /// </summary>
    private static string escapeSqlString(string value)
    {
      return (value ?? "").Replace("'", "''");
    }

    /// <summary>
    /// Advances the HI_AUDIT_REQUESTS_ID_GEN generator by one and reads the new value from the
    /// single-row RDB$DATABASE table. This is Firebird syntax. Returns 0 if no row is read. Each
    /// call consumes a value whether or not a row is later inserted with it.
    /// </summary>
    private static int getNextAuditTrailId()
    {
      int auditTrailId = 0;
      using (DbConnection patientsConn = OfficeDBConnection.OfficeDBConnectionFactory())
      {
        patientsConn.Open();
        using (DbCommand cmd = OfficeDBConnection.getPatientsCommand("SELECT GEN_ID(HI_AUDIT_REQUESTS_ID_GEN, 1) as ID from RDB$DATABASE", patientsConn))
        {
          using (DbDataReader dr = cmd.ExecuteReader())
          {
            int ixID = dr.GetOrdinal("ID");
            if (dr.Read())
            {
              auditTrailId = dr.GetInt32(ixID);
            }
            dr.Close();
          }
        }
        patientsConn.Close();
      }
      return auditTrailId;
    }

    /// <summary>
    /// Links a returned identifier to the audit request with id requestId. A null or empty
    /// eHealthId writes nothing. Unlike the AddAudit methods, it does not test the connection
    /// string first.
    /// </summary>
    public static void AddAuditTrailResponseId(int requestId, string eHealthId)
    {
      if (!String.IsNullOrEmpty(eHealthId))
      {
        using (DbConnection patientsConn = OfficeDBConnection.OfficeDBConnectionFactory())
        {
          patientsConn.Open();
          using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(string.Format("insert into HI_AUDIT_RESPONSE_IDS(HI_AUDIT_REQUESTS_ID, EHEALTHID) values({0}, '{1}')", requestId, escapeSqlString(eHealthId)), patientsConn))
            cmd.ExecuteNonQuery();
          patientsConn.Close();
        }
      }


    }

    /// <summary>
    /// Writes one hi_audit_requests row and returns its id. The initiator's names, doctor code and
    /// HpiI come from the user record found for userID. The clinic HpiO comes from the branch,
    /// falling back to the practice value when the branch has none.
    /// </summary>
    public static int AddAuditTrail(
      DateTime requestDate,
      string transactionID,
      string eHealthID,
      int? patientID,
      string userID,
      string branchCode,
      string hiServiceOperation,
      string hiServiceVersion)
    {
      int auditTrailId = 0;
      if (OfficeDBConnection.OfficeDBConnectionString != string.Empty)
      {
        DataTransferObjects.User user = Office.Data.User.GetUserDetails(userID, "user_name");
        string branchHpiO = Configuration.GetBranchHpiO(branchCode);
        if (branchHpiO == string.Empty)
        {
          branchHpiO = Configuration.GetPracticeHpiO();
        }
        // The id is taken before the insert so the same value can be written into the row and
        // returned.
        auditTrailId = getNextAuditTrailId();
        StringBuilder sqlCommand = new StringBuilder(2000);
        sqlCommand.AppendLine("insert into hi_audit_requests ");
        sqlCommand.AppendLine("(hi_audit_requests_id, hi_transaction_id, request_datetime, ehealthid, patient_id, initiator_user_name, initiator_given_name, ");
        sqlCommand.AppendLine(" initiator_family_name, initiator_doctor_code, doctor_ehealthid_hpii, clinic_ehealthid_hpio, hi_service_operation, hi_service_version) ");
        sqlCommand.AppendLine("values (");
        sqlCommand.AppendFormat("{0},", auditTrailId);
        // A null patientID is written as the bare SQL NULL, not a quoted string. Dates use
        // DateTimeFormat (dd.MM.yyyy HH:mm:ss), so the day comes first and the parts are separated
        // by dots.
        sqlCommand.AppendFormat("'{0}','{1}','{2}',{3},'{4}','{5}',",
          escapeSqlString(transactionID), requestDate.ToString(OfficeDBConnection.DateTimeFormat), escapeSqlString(eHealthID), patientID.HasValue ? patientID.ToString() : "NULL", userID.Replace("'", "''"), (user.GivenName??"" ).Replace("'","''"));
        sqlCommand.AppendFormat("'{0}','{1}','{2}','{3}','{4}','{5}')",
          (user.FamilyName ?? "").Replace("'", "''"), escapeSqlString(user.DoctorCode), escapeSqlString(user.HpiI), escapeSqlString(branchHpiO), escapeSqlString(hiServiceOperation), escapeSqlString(hiServiceVersion));
        OfficeDBConnection.ExecuteSQL(sqlCommand.ToString());
      }
      return auditTrailId;
    }

    /// <summary>
    /// Writes one hi_audit_errors row for a failed call. Text values are quoted with quotes
    /// doubled; a missing patientID or dateOfBirth becomes SQL null.
    /// </summary>
    public static void AddAuditError(string transactionID, DateTime errorDate, string errorCode, string errorMessage,
      string ihi, int? patientID, string familyName, string givenName, DateTime? dateOfBirth)
    {
      if (OfficeDBConnection.OfficeDBConnectionString != string.Empty)
      {
        StringBuilder sqlCommand = new StringBuilder(2000);
        sqlCommand.AppendLine("insert into hi_audit_errors ");
        sqlCommand.AppendLine("(hi_transaction_id, error_datetime, error_number, error_message_text, ");
        sqlCommand.AppendLine(" ehealthid, patient_id, family_name, given_name, date_of_birth) ");
        sqlCommand.AppendLine("values (");
        sqlCommand.AppendFormat("'{0}','{1}','{2}','{3}',",
          escapeSqlString(transactionID), errorDate.ToString(OfficeDBConnection.DateTimeFormat), escapeSqlString(errorCode), errorMessage.Replace("'", "''"));
        // The format string itself changes with dateOfBirth. When it is null, the text has no {4}
        // placeholder and null is written literally, so the fifth argument goes unused. When it
        // has a value, '{4}' takes the formatted date.
        sqlCommand.AppendFormat("'{0}',{1},'{2}','{3}'," + (dateOfBirth == null ? "null" : "'{4}'") + ")",
          escapeSqlString(ihi), patientID.HasValue ? patientID.ToString() : "NULL", (familyName ?? "").Replace("'", "''"),
          (givenName ?? "").Replace("'", "''") ,
          dateOfBirth == null ? null : dateOfBirth.Value.ToString(OfficeDBConnection.DateTimeFormat));
        OfficeDBConnection.ExecuteSQL(sqlCommand.ToString());
      }
    }

    /// <summary>
    /// Writes one hi_audit_batch_update row comparing a patient's new and original identifiers. An
    /// empty identifier becomes NULL. A number status is written only when above 0, while a record
    /// status is written whenever present, including 0. So number status 0 with record status 0
    /// gives NULL,0.
    /// </summary>
    public static void AddAuditBatchUpdateReport(int reportType, string batchID, DateTime updateDate, PatientHILite patient,
      string newEHealthID, int? newEHealthIDRecordStatus, int? newEHealthIDNumberStatus,
      string originalEHealthID, int? originalEHealthIDRecordStatus, int? originalEHealthIDNumberStatus)
    {
      if (OfficeDBConnection.OfficeDBConnectionString != string.Empty)
      {
        StringBuilder sqlCommand = new StringBuilder(2000);
        sqlCommand.AppendLine("insert into hi_audit_batch_update ");
        sqlCommand.AppendLine("(report_type, batch_id, update_datetime, patient_id, family_name, given_name, date_of_birth, gender, ");
        sqlCommand.AppendLine(" new_ehealthid, new_ehealthid_number_status, new_ehealthid_record_status, ");
        sqlCommand.AppendLine(" orig_ehealthid, orig_ehealthid_number_status, orig_ehealthid_record_status) ");
        sqlCommand.AppendLine("values (");
        // Convert.ToString turns Gender into text before it is escaped and quoted.
        sqlCommand.AppendFormat("{0},'{1}','{2}',{3},'{4}','{5}','{6}','{7}',",
          reportType, escapeSqlString(batchID), updateDate.ToString(OfficeDBConnection.DateTimeFormat), patient.PatientID, patient.FamilyName.Replace("'", "''"), patient.GivenName.Replace("'", "''"), patient.DateOfBirth.ToString(OfficeDBConnection.DateTimeFormat), escapeSqlString(Convert.ToString(patient.Gender)));
        sqlCommand.AppendFormat("{0},{1},{2},",
          string.IsNullOrEmpty(newEHealthID) ? "NULL" : "'" + escapeSqlString(newEHealthID) + "'",
          newEHealthIDNumberStatus.HasValue && newEHealthIDNumberStatus.Value > 0 ? newEHealthIDNumberStatus.ToString() : "NULL",
          newEHealthIDRecordStatus.HasValue ? newEHealthIDRecordStatus.ToString() : "NULL");
        sqlCommand.AppendFormat("{0},{1},{2})",
          string.IsNullOrEmpty(originalEHealthID) ? "NULL" : "'" + escapeSqlString(originalEHealthID) + "'",
          originalEHealthIDNumberStatus.HasValue && originalEHealthIDNumberStatus.Value > 0 ? originalEHealthIDNumberStatus.ToString() : "NULL",
          originalEHealthIDRecordStatus.HasValue ? originalEHealthIDRecordStatus.ToString() : "NULL");
        OfficeDBConnection.ExecuteSQL(sqlCommand.ToString());
      }
    }

    /// <summary>
    /// Writes one hi_audit_batch_srch_excpt row. The column list and the values list are built in
    /// parallel, and each optional column appears in both only under the same condition. Changing
    /// one condition without its partner would misalign columns and values. Both statuses are
    /// written only when above 0, otherwise NULL.
    /// </summary>
    public static void AddAuditBatchSearchReport(DateTime exceptionDate, string batchID,
        BatchSearchExceptionReportExceptionType exceptionType, PatientHILite patient,
        string eHealthID, int? eHealthIDNumberStatus, int? eHealthIDRecordStatus,
        PatientHILite otherPatient,
        string errorNumber, string errorMessage)
    {
      if (OfficeDBConnection.OfficeDBConnectionString != string.Empty)
      {
        StringBuilder sqlCommand = new StringBuilder(2000);
        sqlCommand.AppendLine("insert into hi_audit_batch_srch_excpt ");
        sqlCommand.AppendLine("(exception_datetime, batch_id, exception_type, patient_id, family_name, given_name, date_of_birth, gender, ");
        // Paired with the check at 288: new_ehealthid is listed only when a value for it is
        // appended.
        if (!String.IsNullOrEmpty(eHealthID))
        {
          sqlCommand.AppendLine(" new_ehealthid, ");
        }
        sqlCommand.AppendLine(" new_ehealthid_number_status, new_ehealthid_record_status, ");
        // Paired with the check at 295: the other_ columns are listed only when otherPatient
        // supplies their values.
        if (otherPatient != null)
        {
          sqlCommand.AppendLine(" other_patient_id, other_family_name, other_given_name, other_date_of_birth, other_gender, ");
        }
        sqlCommand.AppendLine(" error_number, error_message_text) ");
        sqlCommand.AppendLine("values (");
        // exceptionType is written as its integer value, quoted like the neighbouring text fields.
        sqlCommand.AppendFormat("'{0}','{1}','{2}',{3},'{4}','{5}','{6}','{7}',",
          exceptionDate.ToString(OfficeDBConnection.DateTimeFormat), escapeSqlString(batchID), (int)exceptionType, patient.PatientID, patient.FamilyName.Replace("'", "''"), patient.GivenName.Replace("'", "''"), patient.DateOfBirth.ToString(OfficeDBConnection.DateTimeFormat), escapeSqlString(Convert.ToString(patient.Gender)));
        if (!String.IsNullOrEmpty(eHealthID))
        {
          sqlCommand.AppendFormat("'{0}',", escapeSqlString(eHealthID));
        }
        sqlCommand.AppendFormat("{0},{1},",
          eHealthIDNumberStatus.HasValue && eHealthIDNumberStatus.Value > 0 ? eHealthIDNumberStatus.ToString() : "NULL",
          eHealthIDRecordStatus.HasValue && eHealthIDRecordStatus.Value > 0 ? eHealthIDRecordStatus.ToString() : "NULL");
        if (otherPatient != null)
        {
          sqlCommand.AppendFormat("{0},'{1}','{2}','{3}','{4}',",
            otherPatient.PatientID, escapeSqlString(otherPatient.FamilyName), escapeSqlString(otherPatient.GivenName), otherPatient.DateOfBirth.ToString(OfficeDBConnection.DateTimeFormat), escapeSqlString(Convert.ToString(otherPatient.Gender)));
        }
        sqlCommand.AppendFormat("'{0}','{1}')",
          escapeSqlString(errorNumber), errorMessage.Replace("'", "''"));
        OfficeDBConnection.ExecuteSQL(sqlCommand.ToString());
      }
    }

    /// <summary>
    /// Writes one hi_audit_batch_verify_excpt row. The original identifier and its statuses come
    /// from patient itself; the new identifier and otherPatient are optional, as in the search
    /// report. Here exception_datetime comes last in both the column and value lists, and the error
    /// message is escaped with escapeSqlString.
    /// </summary>
    public static void AddAuditBatchVerifyReport(DateTime exceptionDate, string batchID,
      BatchVerifyExceptionReportExceptionType exceptionType,
      PatientHILite patient, PatientHILite otherPatient,
      string newEHealthID, int? newEHealthIDRecordStatus, int? newEHealthIDNumberStatus,
      string errorNumber, string errorMessage)
    {
      if (OfficeDBConnection.OfficeDBConnectionString != string.Empty)
      {
        StringBuilder sqlCommand = new StringBuilder(2000);
        sqlCommand.AppendLine("insert into hi_audit_batch_verify_excpt ");
        sqlCommand.AppendLine("(batch_id, exception_type, patient_id, family_name, given_name, date_of_birth, gender, ");
        sqlCommand.AppendLine(" orig_ehealthid, orig_ehealthid_number_status, orig_ehealthid_record_status, ");
        // Must match the check at 333 so the optional other_ehealthid column and its value appear
        // together.
        if (!String.IsNullOrEmpty(newEHealthID))
        {
          sqlCommand.AppendLine(" other_ehealthid, ");
        }
        sqlCommand.AppendLine(" other_ehealthid_number_status, other_ehealthid_record_status, ");
        // Must match the check at 340 for the five other_ patient columns.
        if (otherPatient != null)
        {
          sqlCommand.AppendLine(" other_patient_id, other_family_name, other_given_name, other_date_of_birth, other_gender, ");
        }
        sqlCommand.AppendLine(" exception_datetime, error_number, error_message_text) ");
        sqlCommand.AppendLine("values (");
        sqlCommand.AppendFormat("'{0}','{1}',{2},'{3}','{4}','{5}','{6}',",
          escapeSqlString(batchID), (int)exceptionType, patient.PatientID, patient.FamilyName.Replace("'", "''"), patient.GivenName.Replace("'", "''"), patient.DateOfBirth.ToString(OfficeDBConnection.DateTimeFormat), escapeSqlString(Convert.ToString(patient.Gender)));
        // The two original statuses are inserted unquoted, so their text form must be a valid SQL
        // number.
        sqlCommand.AppendFormat("'{0}',{1},{2},",
          escapeSqlString(Convert.ToString(patient.EHealthID)), patient.EHealthIDNumberStatus, patient.EHealthIDRecordStatus);
        if (!String.IsNullOrEmpty(newEHealthID))
        {
          sqlCommand.AppendFormat("'{0}',", escapeSqlString(newEHealthID));
        }
        sqlCommand.AppendFormat("{0},{1},",
          newEHealthIDNumberStatus.HasValue && newEHealthIDNumberStatus.Value > 0 ? newEHealthIDNumberStatus.ToString() : "NULL",
          newEHealthIDRecordStatus.HasValue && newEHealthIDRecordStatus.Value > 0 ? newEHealthIDRecordStatus.ToString() : "NULL");
        if (otherPatient != null)
        {
          sqlCommand.AppendFormat("{0},'{1}','{2}','{3}','{4}',",
            otherPatient.PatientID, escapeSqlString(otherPatient.FamilyName), escapeSqlString(otherPatient.GivenName), otherPatient.DateOfBirth.ToString(OfficeDBConnection.DateTimeFormat), escapeSqlString(Convert.ToString(otherPatient.Gender)));
        }
        sqlCommand.AppendFormat("'{0}','{1}','{2}')",
          exceptionDate.ToString(OfficeDBConnection.DateTimeFormat), escapeSqlString(errorNumber), escapeSqlString(errorMessage));
        OfficeDBConnection.ExecuteSQL(sqlCommand.ToString());
      }
    }

    /// <summary>
    /// Makes the rows of one list type match referenceList. Codes present in both have their
    /// description updated only if it differs. Codes only in referenceList are inserted, and codes
    /// only in the table are deleted. For example, a table {A:"x", B:"y"} with supplied {A:"x2",
    /// C:"z"} updates A, inserts C and deletes B. The delete pass looks up referenceList by its
    /// keys, so those keys are expected to equal the ReferenceCode values.
    /// </summary>
    public static void UpdateReferenceData(ReferenceDataListType listType, Dictionary<string, ReferenceElement> referenceList)
    {
      Dictionary<string, ReferenceElement> exstingReferenceList = new Dictionary<string, ReferenceElement>();
      using (DbConnection patientsConn = OfficeDBConnection.OfficeDBConnectionFactory())
      {
        patientsConn.Open();
        // listType is embedded as its integer value.
        using (DbCommand cmd = OfficeDBConnection.getPatientsCommand("Select Reference_Code, Reference_Description From HI_Reference_Data Where (List_Type = " + ((int)listType).ToString() + ")", patientsConn))
        using (DbDataReader ReferenceReader = cmd.ExecuteReader())
        {
          int ordinalReferenceCode = ReferenceReader.GetOrdinal("reference_code");
          int ordinalReferenceDescription = ReferenceReader.GetOrdinal("reference_description");

          while (ReferenceReader.Read())
          {
            // If the table holds a code more than once, only the first row read is kept for
            // comparison.
            if (!exstingReferenceList.ContainsKey(ReferenceReader.GetString(ordinalReferenceCode)))
            {
              ReferenceElement elem = new ReferenceElement(ReferenceReader.GetString(ordinalReferenceCode), ReferenceReader.GetString(ordinalReferenceDescription));
              exstingReferenceList.Add(elem.ReferenceCode, elem);
            }
          }
          ReferenceReader.Close();
        }
        patientsConn.Close();
      }

      // Every change below runs as its own ExecuteSQL call on a new connection, after the reading
      // connection is closed.
      ReferenceElement refElement;
      foreach (ReferenceElement elem in referenceList.Values)
      {
        if (exstingReferenceList.TryGetValue(elem.ReferenceCode, out refElement))
        {
          if (elem.ReferenceDescription != refElement.ReferenceDescription)
          {
            string createSQL = "Update HI_Reference_Data Set Reference_Description = '" + elem.ReferenceDescription.Replace("'", "''") +
              "' Where (List_Type = " + ((int)listType).ToString() + ") and (Reference_Code = '" + escapeSqlString(elem.ReferenceCode) + "')";
            OfficeDBConnection.ExecuteSQL(createSQL);
          }
        }
        else
        {
          string createSQL = "Insert Into HI_Reference_Data (List_Type, Reference_Code, Reference_Description) Values (" +
            ((int)listType).ToString() + ",'" + escapeSqlString(elem.ReferenceCode) + "','" + elem.ReferenceDescription.Replace("'", "''") + "')";
          OfficeDBConnection.ExecuteSQL(createSQL);
        }
      }
      foreach (ReferenceElement elem in exstingReferenceList.Values)
      {
        if (!referenceList.ContainsKey(elem.ReferenceCode))
        {
          string createSQL = "Delete From HI_Reference_Data Where (List_Type = " + ((int)listType).ToString() +
            ") and (Reference_Code = '" + escapeSqlString(elem.ReferenceCode) + "')";
          OfficeDBConnection.ExecuteSQL(createSQL);
        }
      }
    }
    /// <summary>
    /// Returns the latest REQUEST_DATETIME recorded for the identifier, or DateTime.MinValue when
    /// there is none. MAX returns one row holding null when nothing matches, hence the IsDBNull
    /// test. A null IHI is matched as an empty string. The early return still leaves every using
    /// block, so the reader and connection are disposed.
    /// </summary>
    public static DateTime getLastRequestDate(string IHI)
    {
      using (DbConnection patientsConn = OfficeDBConnection.OfficeDBConnectionFactory())
      {
        patientsConn.Open();
       using (DbCommand cmd = OfficeDBConnection.getPatientsCommand("SELECT max(REQUEST_DATETIME) as REQUEST_DATETIME FROM HI_AUDIT_REQUESTS WHERE EHEALTHID=@EHEALTHID",patientsConn))
       {
        DbUtils.AddParameter(cmd, "EHEALTHID", IHI ?? "");
        using (DbDataReader dr = cmd.ExecuteReader())
        {
          int ixRequestDateTime = dr.GetOrdinal("REQUEST_DATETIME");

          if (dr.Read() && !dr.IsDBNull(ixRequestDateTime))
          {
            return dr.GetDateTime(ixRequestDateTime);
          }

          dr.Close();
        }
       }
        patientsConn.Close();
      }
      return DateTime.MinValue;
    }


    /// <summary>
    /// Same approach as getLastRequestDate, reading the latest ERROR_DATETIME from HI_AUDIT_ERRORS,
    /// with DateTime.MinValue meaning no error is recorded.
    /// </summary>
    public static DateTime getLastErrorDate(string IHI)
    {
      using (DbConnection patientsConn = OfficeDBConnection.OfficeDBConnectionFactory())
      {
        patientsConn.Open();
        using(DbCommand cmd = OfficeDBConnection.getPatientsCommand("SELECT max(ERROR_DATETIME) as ERROR_DATETIME FROM HI_AUDIT_ERRORS WHERE EHEALTHID=@EHEALTHID",patientsConn))
        {
          DbUtils.AddParameter(cmd, "EHEALTHID", IHI ?? "");
          using (DbDataReader dr = cmd.ExecuteReader())
          {
            int ixErrorDateTime = dr.GetOrdinal("ERROR_DATETIME");

            if (dr.Read() && !dr.IsDBNull(ixErrorDateTime))
            {
              return dr.GetDateTime(ixErrorDateTime);
            }

            dr.Close();
          }
        }
        patientsConn.Close();
      }
      return DateTime.MinValue;
    }


  }
}
