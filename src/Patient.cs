/*
 * Reads and writes patient rows in the office database through static methods that open their own
 * connections from OfficeDBConnection, build SQL text and map the results into PatientDetails or
 * PatientHILite objects. One group searches, adds and partly updates patient records, turning
 * request date strings into the database date format on the way. The other group picks batches of
 * patients for identifier lookups: private builders produce a base query, public methods append
 * extra conditions, and GetPatientHibySql runs the text and maps the rows. The update methods
 * stamp EHealthID_Last_Searched, which the batch queries use to take never-searched rows first and
 * then the oldest searched ones. UpdatePatientIhiLastSearched can first copy the current
 * identifier into IHI_History, so that overwriting it does not lose the old values.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Renmera.Office.DataTransferObjects;

namespace Renmera.Office.Data
{
    /// <summary>
    /// All members are static and the class has no fields, so nothing is shared between calls
    /// except the database rows themselves.
    /// </summary>
    public class Patient
    {
        /// <summary>
        /// Get a list of patients based on the PatientId, Given name, Family name and Date of birth. Always gets DOB, Given name and Family name.
        /// </summary>
        /// <param name="start">Record to start at</param>
        /// <param name="rows">Number of maximum rows to return</param>
        /// <param name="patientid">Patient id of patient, or 0 for all</param>
        /// <param name="givenname">Given name of patient, or empty for all</param>
        /// <param name="familyname">Family name of patient, or empty for all</param>
        /// <param name="dob">Date of birth of patient, ot empty for all</param>
        /// <returns>A list of matching patients.</returns>
        public static List<PatientDetails> GetPatientList(uint start, uint rows, uint patientid, string givenname, string familyname, string dob)
        {
            List<PatientDetails> list = new List<PatientDetails>();

            using (var conn = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                conn.Open();

                // FIRST rows SKIP (start - 1) takes one page, with start counted from 1: start 1
                // and rows 20 give rows 1 to 20, and start 21 and rows 20 give rows 21 to 40.
                // WHERE 1=1 lets every optional filter below be appended as an AND clause without
                // checking whether it is the first condition.
                string sql = "SELECT FIRST " + rows + " SKIP " + (start - 1) + " PATIENT_ID, GIVEN_NAME, FAMILY_NAME, DATE_OF_BIRTH, HOME_POSTCODE, MOBILE_PHONE, USUAL_CLINIC FROM " +
                    "PATIENTS WHERE 1=1";

                if (patientid > 0)
                {
                    // patientid is unsigned and is concatenated as digits. A value of 0 adds no id
                    // filter.
                    sql += " AND PATIENT_ID=" + patientid;
                }

                if (!string.IsNullOrEmpty(givenname))
                {
                    // The name filters are case-insensitive prefix matches. The column is
                    // upper-cased here, and the parameter value below is upper-cased with %
                    // appended, so "smi" becomes "SMI%" and matches "Smith".
                    sql += " AND Upper(GIVEN_NAME) LIKE @GIVENNAME";
                }

                if (!string.IsNullOrEmpty(familyname))
                {
                    sql += string.Format(" AND Upper(FAMILY_NAME) LIKE @FAMILYNAME");
                }

                if (!string.IsNullOrEmpty(dob))
                {
                    DateTime testDate;
                    // When dob does not match RequestFriendlyDateTimeFormat, TryParseExact sets
                    // testDate to DateTime.MinValue. The test below then leaves the date filter
                    // out, so the search still runs instead of failing. A null provider means the
                    // current culture is used for parsing.
                    DateTime.TryParseExact(dob, OfficeDBConnection.RequestFriendlyDateTimeFormat, null, System.Globalization.DateTimeStyles.None, out testDate);
                    
                    if (!testDate.Equals(DateTime.MinValue))
                        sql += String.Format(" AND DATE_OF_BIRTH='{0}'", testDate.ToString(OfficeDBConnection.DateTimeFormat));
                }

                // Pages taken with start and rows follow this family-then-given-name order.
                sql += " ORDER BY FAMILY_NAME, GIVEN_NAME";

                using (var command = OfficeDBConnection.getPatientsCommand(sql, conn))
                {
                    // These checks must match the ones that put @GIVENNAME and @FAMILYNAME into
                    // the SQL above. Otherwise the command would have a placeholder with no value,
                    // or a value with no placeholder.
                    if (!string.IsNullOrEmpty(givenname))
                    {
                        Common.DbUtils.AddParameter(command, "GIVENNAME", givenname.ToUpper() + "%");
                    }

                    if (!string.IsNullOrEmpty(familyname))
                    {
                        Common.DbUtils.AddParameter(command, "FAMILYNAME", familyname.ToUpper() + "%");
                    }

                    //execute the current statement.   
                    using (var reader = command.ExecuteReader())
                    {
                        //note, a transaction is not being used.

                        int idOrd = reader.GetOrdinal("PATIENT_ID");
                        // Ordinals are looked up once before the loop, so each row is then read by
                        // position.
                        int givenNameOrd = reader.GetOrdinal("GIVEN_NAME");
                        int famliyNameOrd = reader.GetOrdinal("FAMILY_NAME");
                        int dobOrd = reader.GetOrdinal("DATE_OF_BIRTH");
                        int postcodeOrd = reader.GetOrdinal("HOME_POSTCODE");
                        int mobileOrd = reader.GetOrdinal("MOBILE_PHONE");
                        int clinicOrd = reader.GetOrdinal("USUAL_CLINIC");

                        while (reader.Read())
                        {
                            // DATE_OF_BIRTH is the only column checked for NULL here. It comes
                            // back as an empty string or is formatted with OfficeDateTimeFormat,
                            // which is a separate format constant from the one used to parse the
                            // dob filter.
                            PatientDetails details = new PatientDetails
                            {
                                PatientId = reader.GetInt32(idOrd),
                                FamilyName = reader.GetString(famliyNameOrd),
                                GivenName = reader.GetString(givenNameOrd),
                                Dob = reader.IsDBNull(dobOrd) ? "" : reader.GetDateTime(dobOrd).ToString(OfficeDBConnection.OfficeDateTimeFormat),
                                HomePostcode = reader.GetString(postcodeOrd),
                                MobilePhone = reader.GetString(mobileOrd),
                                ClinicCode = reader.GetString(clinicOrd)
                            };  
                            list.Add(details);
                        }

                        // Call Close when done reading. 
                        reader.Close();
                    }
                }
                conn.Close();
            }

            return list;
        }


        #region E-Health-ID Logic

        /// <summary>
        /// Runs a SELECT built by the methods below and maps each row to a PatientHILite. Columns
        /// are found by name, so the SQL must select every column read here, in any order;
        /// GetPatientFieldList supplies them. Names, Medicare number, veterans number and gender
        /// are trimmed. The two status columns become null when the database value is NULL.
        /// </summary>
        private static List<PatientHILite> GetPatientHibySql(string sql)
        {
            List<PatientHILite> returnList = new List<PatientHILite>();
            
            using (var conn = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                conn.Open();

                using (var command = OfficeDBConnection.getPatientsCommand(sql, conn))
                {
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            PatientHILite patientHILite = new PatientHILite
                            {
                                PatientID = reader.GetInt32(reader.GetOrdinal("Patient_ID")),
                                GivenName = (reader.GetString(reader.GetOrdinal("Given_Name")) ?? "").Trim(),
                                FamilyName = (reader.GetString(reader.GetOrdinal("Family_Name")) ?? "").Trim(),
                                DateOfBirth = reader.GetDateTime(reader.GetOrdinal("Date_Of_Birth")),
                                EHealthID = reader.GetString(reader.GetOrdinal("EHealthID")) ?? "",
                                EHealthIDNumberStatus = reader.IsDBNull(reader.GetOrdinal("EHealthID_Number_Status")) ? (int?)null : reader.GetInt32(reader.GetOrdinal("EHealthID_Number_Status")),
                                EHealthIDRecordStatus = reader.IsDBNull(reader.GetOrdinal("EHealthID_Record_Status")) ? (int?)null : reader.GetInt32(reader.GetOrdinal("EHealthID_Record_Status")),
                                MedicareNumber = (reader.GetString(reader.GetOrdinal("Medicare_Number")) ?? "").Trim(),
                                VeteranAffairsNumber = (reader.GetString(reader.GetOrdinal("Veteran_Affairs_Number")) ?? "").Trim(),
                                Gender = (reader.GetString(reader.GetOrdinal("Gender")) ?? "").Trim()
                            };

                            returnList.Add(patientHILite);                            
                        }

                        reader.Close();
                    }
                }
                conn.Close();
            }

            return returnList;
        }
        
        /// <summary>
        /// Used to get list of patients with no IHI's but with Medicare or Veteran Affairs numbers.
        /// </summary>
        public static List<PatientHILite> GetPatientHiByMedicareVeteranAffirs(int batchSize)
        {
            // Fills a batch in two passes. The first pass takes candidates that have never been
            // searched and have an appointment starting now or later; the EXISTS subquery
            // correlates on Patients.PATIENT_ID. If that returns fewer than batchSize rows, the
            // second pass asks only for the shortfall. It draws from candidates last searched
            // before CURRENT_TIMESTAMP minus 30, oldest first, without the appointment condition.
            // For batchSize 50 and 30 first-pass rows, the second query uses First 20, so at most
            // 50 rows come back.
            List<PatientHILite> tempHilist = GetPatientHibySql(GetPatientHisqlByMedicareVeteranAffirs(batchSize) + " AND EXISTS (SELECT PATIENT_ID FROM UNIFIED_APPOINTMENTS UA WHERE UA.PATIENT_ID=Patients.PATIENT_ID AND START_POINT >= CURRENT_TIMESTAMP) And (EHealthID_Last_Searched Is Null)");
            if (tempHilist.Count < batchSize)
            {
                List<PatientHILite> tempHilist2 = GetPatientHibySql(GetPatientHisqlByMedicareVeteranAffirs(batchSize - tempHilist.Count) + " And (EHealthID_Last_Searched Is Not Null) AND (EHealthID_Last_Searched< CURRENT_TIMESTAMP-30) Order By EHealthID_Last_Searched ASC");
                // When the first pass is empty, the second list is used as it is. Otherwise its
                // rows are appended after the first-pass rows, so never-searched patients come
                // first.
                if (tempHilist.Count == 0)
                {
                    tempHilist = tempHilist2;
                }
                else
                {
                    foreach (PatientHILite patientHILite in tempHilist2)
                        tempHilist.Add(patientHILite);
                }
            }
            return tempHilist;
        }



        public static List<PatientHILite> GetPatientHibyIhiDaysLastSearched(int batchSize, int daysLastSearched)
        {
            // Uses the same two-pass batch as the Medicare method, but over patients who already
            // hold an IHI. daysLastSearched serves twice. GetPatientHisqlbyIhi requires
            // EHealthID_Last_Updated to be at least that many days old, and the second pass also
            // requires EHealthID_Last_Searched to be that old. With batchSize 100,
            // daysLastSearched 7 and 60 never-searched rows, the second pass asks for First 40
            // rows last searched 7 or more days ago, oldest first.
            List<PatientHILite> tempHilist = GetPatientHibySql(GetPatientHisqlbyIhi(batchSize, daysLastSearched) + " And (EHealthID_Last_Searched Is Null)");
            if (tempHilist.Count < batchSize)
            {
                // The cutoff comes from the application clock through DateTime.Now and is written
                // as a quoted literal in DateTimeFormat. The Medicare batch instead compares
                // against the database CURRENT_TIMESTAMP.
                List<PatientHILite> tempHilist2 = GetPatientHibySql(GetPatientHisqlbyIhi(batchSize - tempHilist.Count, daysLastSearched) + " And (EHealthID_Last_Searched Is Not Null) And (EHealthID_Last_Searched <= '" + DateTime.Now.AddDays(-daysLastSearched).ToString(OfficeDBConnection.DateTimeFormat) + "') Order By EHealthID_Last_Searched ASC");
                if (tempHilist.Count == 0)
                {
                    tempHilist = tempHilist2;
                }
                else
                {
                    foreach (PatientHILite patientHILite in tempHilist2)
                        tempHilist.Add(patientHILite);
                }
            }
            return tempHilist;
        }

        /// <summary>
        /// Column list shared by the HI queries. It must name every column GetPatientHibySql reads.
        /// EHealthID_Last_Searched is selected but not mapped into PatientHILite.
        /// </summary>
        private static string GetPatientFieldList()
        {
            return "Patient_ID, Given_Name, Family_Name, Date_Of_Birth, Gender, EHealthID, EHealthID_Number_Status, EHealthID_Record_Status, Medicare_Number, Veteran_Affairs_Number, EHealthID_Last_Searched";
        }

        public static PatientHILite GetPatientHibyIhi(string ihi)
        {
            StringBuilder sbSQL = new StringBuilder();
            // Single quotes are doubled so the value stays inside its SQL string literal, and a
            // null ihi is searched as ''. Only the first row is returned, and the query has no
            // ORDER BY. If several patients share the IHI, the database decides which one comes
            // back.
            sbSQL.AppendFormat("Select {0} From Patients where ehealthid = '{1}'", GetPatientFieldList(), (ihi ?? "").Replace("'", "''"));

            List<PatientHILite> hiList = GetPatientHibySql(sbSQL.ToString());
            if (hiList.Count <= 0)
            {
                return null;
            }
            return hiList[0];
        }


        public static PatientHILite GetPatientHibyIhiAndNotPatientId(string ihi, int patientId)
        {
            StringBuilder sbSQL = new StringBuilder();
            // Looks for a different patient holding the same IHI. The given patientId is excluded,
            // and null is returned when no other patient has that IHI.
            sbSQL.AppendFormat("Select {0} From Patients where (ehealthid = '{1}') And (Patient_ID <> " + patientId + ")", GetPatientFieldList(), (ihi ?? "").Replace("'", "''"));

            List<PatientHILite> hiList = GetPatientHibySql(sbSQL.ToString());
            if (hiList.Count <= 0)
            {
                return null;
            }
            return hiList[0];
        }



        /// <summary>
        /// Base query for patients with no IHI yet. A Medicare or veterans number must be present
        /// and non-blank, names, date of birth and gender must be filled, and Status_Code must be
        /// CUR or CAS. Comparing with &gt; ' ' rejects both empty and space-only text. The text
        /// ends inside the WHERE clause with no ORDER BY, so callers can append more AND conditions
        /// and an ordering.
        /// </summary>
        private static string GetPatientHisqlByMedicareVeteranAffirs(int batchSize)
        {
            StringBuilder sbSQL = new StringBuilder();

            // First {0} caps the rows at the size passed in, which the callers shrink for their
            // second pass.
            sbSQL.AppendFormat("select First {0} {1} From Patients ", batchSize, GetPatientFieldList());
            sbSQL.AppendLine();
            sbSQL.AppendLine("where (((medicare_number is not null) and (medicare_number > ' ')) ");
            sbSQL.AppendLine(" or ((veteran_affairs_number is not null) and (veteran_affairs_number > ' '))) ");
            sbSQL.AppendLine(" and (Given_Name is Not Null) And (Family_Name Is Not Null) And (Date_Of_Birth Is Not Null) And (Gender Is Not Null) And (Gender <> ' ') ");
            sbSQL.AppendLine(" and (Given_Name > ' ') And (Family_Name > ' ') ");
            sbSQL.AppendLine(" and ((EHealthID is Null) Or (EHealthID = '')) ");
            sbSQL.AppendLine(" and (Status_Code in ('CUR','CAS')) ");

            return sbSQL.ToString();
        }

        /// <summary>
        /// Base query for patients that hold a non-blank IHI with both status columns set and are
        /// not in status ARC. EHealthID_Last_Updated must be on or before now minus daysLastUpdate
        /// days. A NULL EHealthID_Last_Updated fails that comparison, so such rows are never
        /// returned.
        /// </summary>
        private static string GetPatientHisqlbyIhi(int batchSize, int daysLastUpdate)
        {
            StringBuilder sbSQL = new StringBuilder();

            sbSQL.AppendFormat("select First {0} {1} From Patients ", batchSize, GetPatientFieldList());
            sbSQL.AppendLine();
            sbSQL.AppendLine("where (EHealthID Is Not Null) And (EHealthID > ' ') ");
            sbSQL.AppendLine(" and (Given_Name is Not Null) And (Family_Name Is Not Null) And (Date_Of_Birth Is Not Null) And (Gender Is Not Null) And (Gender <> ' ') ");
            sbSQL.AppendLine(" and (Given_Name > ' ') And (Family_Name > ' ') And (Status_Code <> 'ARC') and (EHealthID_Number_Status Is Not Null) And (EHealthID_Record_Status Is Not Null) ");
            sbSQL.AppendLine(" and (EHealthID_Last_Updated <= '" + DateTime.Now.AddDays(-daysLastUpdate).ToString(OfficeDBConnection.DateTimeFormat) + "') ");
            
            return sbSQL.ToString();
        }

        /// <summary>
        /// Stamps EHealthID_Last_Searched with the application's current time. That takes the
        /// patient out of the never-searched first pass of both batch queries, and out of their
        /// second pass until the cutoff passes.
        /// </summary>
        public static void UpdatePatientLastSearched(int patientId)
        {
            StringBuilder sbSQL = new StringBuilder();
            sbSQL.AppendLine("update patients ");
            sbSQL.AppendLine("   Set EHealthID_Last_Searched = '" + DateTime.Now.ToString(OfficeDBConnection.DateTimeFormat) + "' ");
            sbSQL.AppendLine("   Where (patient_id = " + patientId + ") ");
            OfficeDBConnection.ExecuteSQL(sbSQL.ToString());
        }

        #endregion

        /// <summary>
        /// Inserts a new patient and a matching file-number row, then returns the same details
        /// object with PatientId set. The id comes from getNextOfficeGenId before either insert, so
        /// both rows use it. The file number is the id as text, so 1234 gives FILE_NUMBER "1234".
        /// </summary>
        public static PatientDetails AddPatient(PatientDetails details)
        {
            using (var conn = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                conn.Open();

                int patientId = OfficeDBConnection.getNextOfficeGenId("patients");

                DateTime tempDob;
                string sql = "";

                // If Dob is empty or not in RequestFriendlyDateTimeFormat, tempDob is
                // DateTime.MinValue. The first insert form is then used, which leaves
                // DATE_OF_BIRTH out of the column list.
                DateTime.TryParseExact(details.Dob, OfficeDBConnection.RequestFriendlyDateTimeFormat, null, System.Globalization.DateTimeStyles.None, out tempDob);

                if (tempDob == DateTime.MinValue)
                {
                    // Only the id and the fixed codes are formatted into the text; names, gender,
                    // postcode and phone go in as parameters. The fixed values come out quoted, so
                    // ATSI receives '0' as text, as in VALUES (1234, @GIVENNAME, ..., 'P', 'CUR',
                    // '0', 'Y').
                    sql = string.Format("INSERT INTO PATIENTS(PATIENT_ID, GIVEN_NAME, FAMILY_NAME, GENDER, HOME_POSTCODE, MOBILE_PHONE, PATIENT_CODE, STATUS_CODE, ATSI, ALLOW_SMS) "
                     + "VALUES ({0}, @GIVENNAME, @FAMILYNAME, @GENDER, @HomePostcode, @MOBILEPHONE, '{1}', '{2}', '{3}', '{4}')", patientId, 'P', "CUR", 0, 'Y');
                }
                else
                {
                    // Same insert with the parsed date written as a quoted DateTimeFormat literal.
                    // The placeholders shift because of it: {1} is the date and the fixed codes
                    // move to {2} through {5}.
                    sql = string.Format("INSERT INTO PATIENTS(PATIENT_ID, GIVEN_NAME, FAMILY_NAME, GENDER, HOME_POSTCODE, DATE_OF_BIRTH, MOBILE_PHONE, PATIENT_CODE, STATUS_CODE, ATSI, ALLOW_SMS) "
                    + "VALUES ({0}, @GIVENNAME, @FAMILYNAME, @GENDER, @HomePostcode, '{1}', @MOBILEPHONE, '{2}', '{3}', '{4}', '{5}')", patientId, tempDob.ToString(OfficeDBConnection.DateTimeFormat), 'P', "CUR", 0, 'Y');
                }

                using (var command = OfficeDBConnection.getPatientsCommand(sql, conn))
                {
                    // populate the parameters
                    Common.DbUtils.AddParameter(command, "GIVENNAME", details.GivenName);
                    Common.DbUtils.AddParameter(command, "FAMILYNAME", details.FamilyName);
                    // Gender is stored as whatever text its ToString produces.
                    Common.DbUtils.AddParameter(command, "GENDER", details.Gender.ToString());
                    Common.DbUtils.AddParameter(command, "HomePostcode", details.HomePostcode);
                    Common.DbUtils.AddParameter(command, "MOBILEPHONE", details.MobilePhone);

                    //execute the command
                    command.ExecuteNonQuery();
                }

                // The file-number insert runs as a separate statement on the same open connection,
                // after the patient insert. Its clinic comes from details.ClinicCode.
                string fileno_sql = string.Format("INSERT into PATIENT_FILE_NUMBERS(PATIENT_ID, CLINIC_CODE, FILE_NUMBER) VALUES ({0}, @CLINICCODE, @FILENUMBER)", patientId);

                using (var command = OfficeDBConnection.getPatientsCommand(fileno_sql, conn))
                {
                    // populate the parameters
                    Common.DbUtils.AddParameter(command, "CLINICCODE", details.ClinicCode);
                    Common.DbUtils.AddParameter(command, "FILENUMBER", patientId.ToString());

                    //execute the command
                    command.ExecuteNonQuery();
                }

                conn.Close();

                // PatientId is assigned only after both inserts have run. An exception from either
                // leaves the caller's object without the new id.
                details.PatientId = patientId;

            }

            return details;
        }

        /// <summary>
        /// Save the IHI history of a patient if there is any.
        /// </summary>
        private static void UpdatePatientIhiHistory(int patientId)
        {
            // Copies the patient's current IHI and statuses into IHI_History. The select below
            // returns a row only when IHI_History already holds an entry for this patient with
            // this same IHI. That result decides between refreshing that entry and inserting a new
            // one.
            StringBuilder sbSQL = new StringBuilder();

            string eHealthID = "";
            int ihiNumberStatus = 0;
            int ihiRecordStatus = 0;
            DateTime eHealthIDLastUpdated = DateTime.Now;
            bool ihiExists = false;

            using (var conn = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                sbSQL.AppendLine("select patients.patient_id, patients.ehealthid, patients.EHealthID_Last_Updated, patients.EHealthID_Number_Status, patients.EHealthID_Record_Status " +
                                 "from patients " +
                                 "inner join ihi_history on (patients.ehealthid = ihi_history.ehealthid) and (patients.patient_id = ihi_history.patient_id) " +
                                 "where (patients.EHealthID > ' ') And patients.patient_id = " + patientId);

                conn.Open();

                using (var command = OfficeDBConnection.getPatientsCommand(sbSQL.ToString(), conn))
                {
                    using (var reader = command.ExecuteReader())
                    {
                        // Only the first matching row is read.
                        if (reader.Read())
                        {
                            ihiExists = true;

                            eHealthID = reader.GetString(reader.GetOrdinal("EHealthID")) ?? "";
                            ihiNumberStatus = reader.GetInt32(reader.GetOrdinal("EHealthID_Number_Status"));
                            ihiRecordStatus = reader.GetInt32(reader.GetOrdinal("EHealthID_Record_Status"));
                            eHealthIDLastUpdated = reader.GetDateTime(reader.GetOrdinal("EHealthID_Last_Updated"));
                        }

                        reader.Close();
                    }
                }

                conn.Close();
            }

            // For an existing entry, the values read above are written back into it. Otherwise an
            // INSERT ... SELECT copies them straight from Patients, and it inserts nothing when
            // the patient's EHealthID is blank.
            if (ihiExists)
            {
                // Resetting Length reuses the builder that held the select.
                sbSQL.Length = 0;
                sbSQL.AppendLine("Update IHI_History ");
                sbSQL.AppendLine("     Set ehealthid_record_status = " + ihiRecordStatus + ", ");
                sbSQL.AppendLine("         ehealthid_number_status = " + ihiNumberStatus + ", ");
                sbSQL.AppendLine("         ehealthid_last_updated = '" + eHealthIDLastUpdated.ToString(OfficeDBConnection.DateTimeFormat) + "' ");
                sbSQL.AppendLine("     Where (IHI_History.Patient_ID = " + patientId + ") And (IHI_History.EHealthID = '" + eHealthID.Replace("'", "''") + "')");
            }
            else
            {
                sbSQL.Length = 0;
                sbSQL.AppendLine("Insert Into IHI_History ");
                sbSQL.AppendLine("(patient_id, ehealthid, ehealthid_number_status, ehealthid_record_status, ehealthid_last_updated) ");
                sbSQL.AppendLine(" Select patient_id, ehealthid, ehealthid_number_status, ehealthid_record_status, ehealthid_last_updated from patients ");
                sbSQL.AppendLine("    Where (patients.ehealthid > ' ') And (patient_id = " + patientId + ") ");
            }

            OfficeDBConnection.ExecuteSQL(sbSQL.ToString());
        }


        /// <summary>
        /// Update Patient details to reflect the IHI number and associated flags as well as the last searched time.
        /// Saves any previous IHI number into the IHI history table.
        /// </summary>
        /// <param name="patientId">patientId of patient</param>
        /// <param name="ihi">E-Healthid number (IHI)</param>
        public static void UpdatePatientIhiLastSearched(bool savePreviousIhiDetails, int patientId, string ihi, int? ihiRecordStatus, int? ihiNumberStatus)
        {
            StringBuilder sbSQL = new StringBuilder();

            // The history copy must run before the update below. That update overwrites EHealthID
            // and the status columns that UpdatePatientIhiHistory reads.
            if (savePreviousIhiDetails)
            {
                UpdatePatientIhiHistory(patientId);
            }

            sbSQL.Length = 0;
            sbSQL.AppendLine("Update Patients ");
            
            // A null or empty ihi clears the identifier, setting both statuses to 0 and
            // EHealthID_Last_Updated to NULL. That NULL also keeps the row out of
            // GetPatientHisqlbyIhi. A non-empty ihi needs both status arguments to hold values,
            // because .Value is read on them.
            if (string.IsNullOrEmpty(ihi))
            {
                sbSQL.AppendLine("   Set EHealthID='', ");
                sbSQL.AppendLine("   EHealthID_Number_Status=0, ");
                sbSQL.AppendLine("   EHealthID_Record_Status=0, ");
                sbSQL.AppendLine("   EHealthID_Last_Updated=NULL, ");
            }
            else
            {
                sbSQL.AppendLine("   Set EHealthID='" + ihi.Replace("'", "''") + "', ");
                sbSQL.AppendLine("   EHealthID_Number_Status=" + ihiNumberStatus.Value + ", ");
                sbSQL.AppendLine("   EHealthID_Record_Status=" + ihiRecordStatus.Value + ", ");
                sbSQL.AppendLine("   EHealthID_Last_Updated = '" + DateTime.Now.ToString(OfficeDBConnection.DateTimeFormat) + "', ");
                sbSQL.AppendLine("   EHealthID_Last_Validated = '" + DateTime.Now.ToString(OfficeDBConnection.DateTimeFormat) + "', ");
            }

            // Both branches end their last SET item with a comma, so this assignment completes the
            // list. The search time is stamped whatever the outcome, while
            // EHealthID_Last_Validated is set only when an IHI is stored.
            sbSQL.AppendLine("   EHealthID_Last_Searched = '" + DateTime.Now.ToString(OfficeDBConnection.DateTimeFormat) + "' ");
            sbSQL.AppendLine("   Where (patient_id = " + patientId + ") ");            
            OfficeDBConnection.ExecuteSQL(sbSQL.ToString());
        }

        
        /// <summary>
        /// Update Patient Details
        /// </summary>
        /// <param name="PatientDetails">only patientId is required, other fields that have a value will be used to update the specified patient</param>
        /// <returns>true is altered a record, false otherwise</returns>
        public static bool UpdatePatientDetails(PatientDetailsExt PatientDetails)
        {

            StringBuilder sb = new StringBuilder();
            int count = 0;

            // Each field with a value adds one "COLUMN=@PARAM," line and puts its value in para,
            // and count tracks how many were added. Gender and ClinicCode are tested only against
            // null, so an empty ClinicCode clears USUAL_CLINIC. The other text fields skip empty
            // strings, so this method cannot blank them. HomeAddess and MailingAddess are read
            // without null checks and must be set.
            sb.AppendLine("update PATIENTS Set ");

            Dictionary<string, string> para = new Dictionary<string, string>();

            if (!String.IsNullOrEmpty(PatientDetails.Dob))
            {
                DateTime tempDob;
                // A Dob that does not parse leaves DATE_OF_BIRTH as it is.
                if (DateTime.TryParseExact(PatientDetails.Dob, OfficeDBConnection.RequestFriendlyDateTimeFormat, null, System.Globalization.DateTimeStyles.None, out tempDob))
                {
                    // The date is written as a literal in DateTimeFormat rather than as a
                    // parameter, so it has no entry in para.
                    sb.AppendLine(string.Format("DATE_OF_BIRTH='{0}',", tempDob.ToString(OfficeDBConnection.DateTimeFormat)));
                    count++;
                }
            }

            if (PatientDetails.Gender != null)
            {
                sb.AppendLine("GENDER=@GENDER,");
                para.Add("GENDER", PatientDetails.Gender.ToString());
                count++;
            }

            if (PatientDetails.ClinicCode != null)
            {
                sb.AppendLine("USUAL_CLINIC=@USUALCLINIC,");
                para.Add("USUALCLINIC", PatientDetails.ClinicCode);
                count++;
            }

            if (!String.IsNullOrEmpty(PatientDetails.FamilyName))
            {
                sb.AppendLine("FAMILY_NAME=@FAMILYNAME,");
                para.Add("FAMILYNAME", PatientDetails.FamilyName);
                count++;
            }

            if (!String.IsNullOrEmpty(PatientDetails.GivenName))
            {
                sb.AppendLine("GIVEN_NAME=@GIVENNAME,");
                para.Add("GIVENNAME", PatientDetails.GivenName);
                count++;
            }

            if (!String.IsNullOrEmpty(PatientDetails.MobilePhone))
            {
                sb.AppendLine("MOBILE_PHONE=@MOBILEPHONE,");
                para.Add("MOBILEPHONE", PatientDetails.MobilePhone);
                count++;
            }

            if (!String.IsNullOrEmpty(PatientDetails.HomeAddess.AddressLine1))
            {
                sb.AppendLine("HOME_ADDRESS_LINE_1=@HOMEADDRESSLINE1,");
                para.Add("HOMEADDRESSLINE1", PatientDetails.HomeAddess.AddressLine1);
                count++;
            }

            if (!String.IsNullOrEmpty(PatientDetails.HomeAddess.AddressLine2))
            {
                sb.AppendLine("HOME_ADDRESS_LINE_2=@HOMEADDRESSLINE2,");
                para.Add("HOMEADDRESSLINE2", PatientDetails.HomeAddess.AddressLine2);
                count++;
            }

            if (!String.IsNullOrEmpty(PatientDetails.HomeAddess.Suburb))
            {
                sb.AppendLine("HOME_SUBURB_TOWN=@HOMESUBURBTOWN,");
                para.Add("HOMESUBURBTOWN", PatientDetails.HomeAddess.Suburb);
                count++;
            }

            if (!String.IsNullOrEmpty(PatientDetails.HomeAddess.PostCode))
            {
                sb.AppendLine("HOME_POSTCODE=@HOMEPOSTCODE,");
                para.Add("HOMEPOSTCODE", PatientDetails.HomeAddess.PostCode);
                count++;
            }

            if (!String.IsNullOrEmpty(PatientDetails.MailingAddess.AddressLine1))
            {
                sb.AppendLine("MAILING_ADDRESS_LINE_1=@MAILINGADDRESSLINE1,");
                para.Add("MAILINGADDRESSLINE1", PatientDetails.MailingAddess.AddressLine1);
                count++;
            }

            if (!String.IsNullOrEmpty(PatientDetails.MailingAddess.AddressLine2))
            {
                sb.AppendLine("MAILING_ADDRESS_LINE_2=@MAILINGADDRESSLINE2,");
                para.Add("MAILINGADDRESSLINE2", PatientDetails.MailingAddess.AddressLine2);
                count++;
            }

            if (!String.IsNullOrEmpty(PatientDetails.MailingAddess.Suburb))
            {
                sb.AppendLine("MAILING_SUBURB_TOWN=@MAILINGSUBURBTOWN,");
                para.Add("MAILINGSUBURBTOWN", PatientDetails.MailingAddess.Suburb);
                count++;
            }

            if (!String.IsNullOrEmpty(PatientDetails.MailingAddess.PostCode))
            {
                sb.AppendLine("MAILING_POSTCODE=@MAILINGPOSTCODE,");
                para.Add("MAILINGPOSTCODE", PatientDetails.MailingAddess.PostCode);
                count++;
            }

            if (!String.IsNullOrEmpty(PatientDetails.Alerts))
            {
                sb.AppendLine("ALERTS=@ALERTS,");
                para.Add("ALERTS", PatientDetails.Alerts);
                count++;
            }

            if (!String.IsNullOrEmpty(PatientDetails.EmailAddress))
            {
                sb.AppendLine("EMAIL_ADDRESS=@EMAILADDRESS,");
                para.Add("EMAILADDRESS", PatientDetails.EmailAddress);
                count++;
            }

            if (!String.IsNullOrEmpty(PatientDetails.EmergContactHomePhone))
            {
                sb.AppendLine("EMERG_CONTACT_HOME_PHONE=@EMERGCONTACTHOMEPHONE,");
                para.Add("EMERGCONTACTHOMEPHONE", PatientDetails.EmergContactHomePhone);
                count++;
            }

            if (!String.IsNullOrEmpty(PatientDetails.EmergContactMobile))
            {
                sb.AppendLine("EMERG_CONTACT_MOBILE_PHONE=@EMERGCONTACTMOBILEPHONE,");
                para.Add("EMERGCONTACTMOBILEPHONE", PatientDetails.EmergContactMobile);
                count++;
            }

            if (!String.IsNullOrEmpty(PatientDetails.EmergContactName))
            {
                sb.AppendLine("EMERG_CONTACT_NAME=@EMERGCONTACTNAME,");
                para.Add("EMERGCONTACTNAME", PatientDetails.EmergContactName);
                count++;
            }

            if (!String.IsNullOrEmpty(PatientDetails.HomePhone))
            {
                sb.AppendLine("HOME_PHONE=@HOMEPHONE,");
                para.Add("HOMEPHONE", PatientDetails.HomePhone);
                count++;
            }

            if (!String.IsNullOrEmpty(PatientDetails.WorkPhone))
            {
                sb.AppendLine("WORK_PHONE=@WORKPHONE,");
                para.Add("WORKPHONE", PatientDetails.WorkPhone);
                count++;
            }

            if (!String.IsNullOrEmpty(PatientDetails.EmergContactWorkPhone))
            {
                sb.AppendLine("EMERG_CONTACT_WORK_PHONE=@EMERGCONTACTWORKPHONE,");
                para.Add("EMERGCONTACTWORKPHONE", PatientDetails.EmergContactWorkPhone);
                count++;
            }

            if (!String.IsNullOrEmpty(PatientDetails.MaritalStatus))
            {
                sb.AppendLine("MARITAL_STATUS=@MARITALSTATUS,");
                para.Add("MARITALSTATUS", PatientDetails.MaritalStatus);
                count++;
            }

            if (!String.IsNullOrEmpty(PatientDetails.NokHomePhone))
            {
                sb.AppendLine("NOK_HOME_PHONE=@NOKHOMEPHONE,");
                para.Add("NOKHOMEPHONE", PatientDetails.NokHomePhone);
                count++;
            }

            if (!String.IsNullOrEmpty(PatientDetails.NokMobile))
            {
                sb.AppendLine("NOK_MOBILE_PHONE=@NOKMOBILEPHONE,");
                para.Add("NOKMOBILEPHONE", PatientDetails.NokMobile);
                count++;
            }

            if (!String.IsNullOrEmpty(PatientDetails.NokName))
            {
                sb.AppendLine("NOK_NAME=@NOKNAME,");
                para.Add("NOKNAME", PatientDetails.NokName);
                count++;
            }

            if (!String.IsNullOrEmpty(PatientDetails.NokRelationship))
            {
                sb.AppendLine("NOK_RELATIONSHIP=@NOKRELATIONSHIP,");
                para.Add("NOKRELATIONSHIP", PatientDetails.NokRelationship);
                count++;
            }

            if (!String.IsNullOrEmpty(PatientDetails.NokWorkPhone))
            {
                sb.AppendLine("NOK_WORK_PHONE=@NOKWORKPHONE,");
                para.Add("NOKWORKPHONE", PatientDetails.NokWorkPhone);
                count++;
            }

            if (!String.IsNullOrEmpty(PatientDetails.Title))
            {
                sb.AppendLine("TITLE=@TITLE,");
                para.Add("TITLE", PatientDetails.Title);
                count++;
            }

            if (count > 0)
            {
                // Removes the comma that ends the last SET line. It is the last comma in the text
                // because parameter values are kept out of sb. With only GivenName and Title set,
                // the statement becomes GIVEN_NAME=@GIVENNAME, TITLE=@TITLE WHERE PATIENT_ID=42.
                sb = sb.Remove(sb.ToString().LastIndexOf(','), 1);
                sb.AppendLine(String.Format(" WHERE PATIENT_ID={0}", PatientDetails.PatientId));

                bool result;

                using (var conn = OfficeDBConnection.OfficeDBConnectionFactory())
                {
                    conn.Open();

                    using (var command = OfficeDBConnection.getPatientsCommand(sb.ToString(), conn))
                    {
                        // Each key in para was added once and matches one placeholder in the SET
                        // list.
                        foreach (KeyValuePair<string, string> p in para)
                        {
                            Common.DbUtils.AddParameter(command, p.Key, p.Value);
                        }

                        // The result is true only when at least one row changed, so an unknown
                        // PatientId gives false.
                        result = command.ExecuteNonQuery() > 0;

                    }

                    conn.Close();

                    return result;
                }

            }

            // With no field to set, no SQL runs and false is returned.
            return false;
        }
      
    }
}
