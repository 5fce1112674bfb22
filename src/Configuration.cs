/*
 * Reads practice-wide and per-clinic settings from the database. These are health identifier
 * service properties from hi_configuration, ehealth ids for the practice and clinics, SMS gateway
 * settings held on clinic rows, and schedules for batch IHI search and verification.
 * SMS_ConfigDetails carries the SMS settings, and its constructor sets every string to empty so
 * that fields no reader fills are empty rather than null. The responsible officer, enabled flag
 * and SMTP accessors all go through GetHIServiceConfiguration, which looks up one property by its
 * upper-cased name. The two batch readers return a disabled setting unless a row has enabled set
 * to 1, and the matching LastRunDate setters write the current time back to those tables.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Renmera.Office.DataTransferObjects;
using System.Data.Common;
using Renmera.Common;

namespace Renmera.Office.Data
{
    #region SMS Config Details
    public class SMS_ConfigDetails
    {
        /// <summary>
        /// Backing field for SMS_Replies_URL; an empty value means there is no separate replies
        /// address.
        /// </summary>
        private string F_SMS_Replies_URL;
        public string SMS_URL { get; set; }
        public string SMS_UserName { get; set; }
        public string SMS_Password { get; set; }
        public string SMS_Sender { get; set; }
        public string SMS_Message { get; set; }
        public string SMS_Provider_ID { get; set; }
        public string SMS_Credit_Check_URL { get; set; }
        public string SMS_Purchase_Credit_URL { get; set; }
        public string SMS_Replies_URL
        {
            // Falls back to SMS_URL only when the stored value is exactly empty. If the property
            // is set to null, the getter returns null rather than SMS_URL.
            get { return F_SMS_Replies_URL != string.Empty ? F_SMS_Replies_URL : SMS_URL; }
            set { F_SMS_Replies_URL = value; }
        }
        public string SMS_ReplyType { get; set; }
        public string SMS_ReplyPath { get; set; }
        public bool SMS_Two_Way_Enabled { get; set; }

        /// <summary>
        /// Sets every string to empty so the SMS_Replies_URL fallback applies until a replies
        /// address is assigned; SMS_Two_Way_Enabled starts false.
        /// </summary>
        public SMS_ConfigDetails()
        {
            SMS_Message = string.Empty;
            SMS_URL = string.Empty;
            SMS_UserName = string.Empty;
            SMS_Password = string.Empty;
            SMS_Sender = string.Empty;
            SMS_Provider_ID = string.Empty;
            SMS_Credit_Check_URL = string.Empty;
            SMS_Purchase_Credit_URL = string.Empty;
            F_SMS_Replies_URL = string.Empty;
            SMS_ReplyType = string.Empty;
            SMS_ReplyPath = string.Empty;
        }
    }

    #endregion SMS Config Details

    public class Configuration
    {
        /// <summary>
        /// Both outputs start empty and stay empty if their property row is missing. Other property
        /// names are ignored by the switch, and with duplicate rows the last one read wins.
        /// </summary>
        public static void GetHIServiceDetails(out string certificate, out string hiServiceURI)
        {
            certificate = "";
            hiServiceURI = "";
            using (DbConnection connection = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                string query = "select property_name, property_value from hi_configuration where property_name in ('CERTREGNUMBER','HISERVICEURI')";
                connection.Open();
                using (DbCommand command = OfficeDBConnection.getPatientsCommand(query, connection))
                {
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string propertyName = reader.GetString(reader.GetOrdinal("property_name"));
                            string propertyValue = reader.GetString(reader.GetOrdinal("property_value"));
                            switch(propertyName)
                            {
                                case "CERTREGNUMBER" : 
                                    certificate = propertyValue;
                                    break;
                                case "HISERVICEURI" :
                                    hiServiceURI = propertyValue;
                                    break;
                            }
                        }

                        reader.Close();
                    }
                }
                connection.Close();
            }

        }
        /// <summary>
        /// Returns the property_value of the first matching row, or an empty string when there is
        /// none. The name is upper-cased first, so "enabled" and "ENABLED" find the same row.
        /// </summary>
        internal static string GetHIServiceConfiguration(string property)
        {
            string propertyValue = "";
            using (DbConnection connection = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                string query = "select property_name, property_value from hi_configuration where property_name = @property";
                connection.Open();
                using (DbCommand command = OfficeDBConnection.getPatientsCommand(query, connection))
                {
                    command.AddParameter("property", property.ToUpper());
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        if(reader.Read()) 
                        {
                            propertyValue = reader.GetString(reader.GetOrdinal("property_value"));
                        }

                        reader.Close();
                    }
                }
                connection.Close();
            }

            return propertyValue;
        }

        public static string GetPracticeHpiO()
        {
            string hpio = "";
            using (DbConnection connection = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                string query = "select ehealthid from practice";
                connection.Open();
                using (DbCommand command = OfficeDBConnection.getPatientsCommand(query, connection))
                {
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        // With several practice rows the last one read wins; with none the result
                        // stays empty.
                        while (reader.Read())
                        {
                            hpio = reader.GetString(reader.GetOrdinal("ehealthid"));
                        }

                        reader.Close();
                    }
                }
                connection.Close();
            }

            return hpio;
        }

        public static string GetBranchHpiO(string branchCode)
        {
            string hpio = "";
            // Only the empty string skips the query and returns empty. A null code is not equal to
            // string.Empty, so it still runs the query.
            if (branchCode != string.Empty)
            {
                using (DbConnection connection = OfficeDBConnection.OfficeDBConnectionFactory())
                {
                    string query = "select ehealthid from clinics where clinic_code = @branchCode";
                    connection.Open();
                    using (DbCommand command = OfficeDBConnection.getPatientsCommand(query, connection))
                    {
                        command.AddParameter("branchCode", branchCode);
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // If more than one clinic row matches, the last one read wins.
                                hpio = reader.GetString(reader.GetOrdinal("ehealthid"));
                            }

                            reader.Close();
                        }
                    }
                    connection.Close();
                }
            }

            return hpio;
        }
        
        public static IList<SMS_ConfigDetails> getSMSConfigsDetailsList ()
        {
            IList<SMS_ConfigDetails> smsConfigList = new List<SMS_ConfigDetails>();
            using (DbConnection connection = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                // Only clinics with a user name, password and URL all set are included. DISTINCT
                // merges clinics whose selected columns are identical into one entry.
                string query = @"select distinct C.SMS_Provider_ID, SMS_Message, C.Two_Way_SMS, 
    C.SMS_URL, C.SMS_Purchase_Credit_URL, C.SMS_Credit_Check_URL, 
    C.SMS_Sender,  C.SMS_UserName, C.SMS_Password, P.SMS_Provider_Name 
 from Clinics C 
 left join SMS_Providers P on P.SMS_Provider_ID = C.SMS_Provider_ID 
 where C.SMS_UserName is not null 
 and C.SMS_Password is not null 
 and C.SMS_URL is not null 
";
                connection.Open();
                using (DbCommand command = OfficeDBConnection.getPatientsCommand(query, connection))
                {
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            SMS_ConfigDetails smsConfig = new SMS_ConfigDetails();
                            smsConfig.SMS_URL = reader.GetString(reader.GetOrdinal("SMS_URL"));
                            smsConfig.SMS_UserName = reader.GetString(reader.GetOrdinal("SMS_UserName"));
                            smsConfig.SMS_Password = reader.GetString(reader.GetOrdinal("SMS_Password"));
                            smsConfig.SMS_Sender = reader.GetString(reader.GetOrdinal("SMS_Sender"));
                            smsConfig.SMS_Message = reader.GetString(reader.GetOrdinal("SMS_Message"));
                            smsConfig.SMS_Provider_ID = reader.GetString(reader.GetOrdinal("SMS_Provider_ID"));
                            smsConfig.SMS_Credit_Check_URL = reader.GetString(reader.GetOrdinal("SMS_Credit_Check_URL"));
                            smsConfig.SMS_Purchase_Credit_URL = reader.GetString(reader.GetOrdinal("SMS_Purchase_Credit_URL"));
                            // Two-way sending is on only for the exact value "Y". SMS_Replies_URL,
                            // SMS_ReplyType and SMS_ReplyPath are not read here and keep their
                            // constructor values.
                            smsConfig.SMS_Two_Way_Enabled = reader.GetString(reader.GetOrdinal("Two_Way_SMS")) == "Y";
                            smsConfigList.Add(smsConfig);
                        }
                    }
                }
            }
            return smsConfigList;
        }

        public static SMS_ConfigDetails GetBranchSMSConfigDetails(string branchCode)
        {
            // An empty branch code or an unknown clinic returns this object unchanged, with every
            // string empty.
            SMS_ConfigDetails smsConfig = new SMS_ConfigDetails();

            if (branchCode != string.Empty)
            {
                using (DbConnection connection = OfficeDBConnection.OfficeDBConnectionFactory())
                {
                    string query = "select SMS_URL, SMS_UserName, SMS_Password, SMS_Sender, SMS_Message, SMS_Provider_ID, SMS_Credit_Check_URL, SMS_Purchase_Credit_URL from clinics where clinic_code = @branchCode";
                    connection.Open();
                    using (DbCommand command = OfficeDBConnection.getPatientsCommand(query, connection))
                    {
                        command.AddParameter("branchCode", branchCode);
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            // Only the first matching row is read. Two_Way_SMS is not selected, so
                            // SMS_Two_Way_Enabled stays false.
                            if (reader.Read())
                            {
                                smsConfig.SMS_URL = reader.GetString(reader.GetOrdinal("SMS_URL"));
                                smsConfig.SMS_UserName = reader.GetString(reader.GetOrdinal("SMS_UserName"));
                                smsConfig.SMS_Password = reader.GetString(reader.GetOrdinal("SMS_Password"));
                                smsConfig.SMS_Sender = reader.GetString(reader.GetOrdinal("SMS_Sender"));
                                smsConfig.SMS_Message = reader.GetString(reader.GetOrdinal("SMS_Message"));
                                smsConfig.SMS_Provider_ID = reader.GetString(reader.GetOrdinal("SMS_Provider_ID"));
                                smsConfig.SMS_Credit_Check_URL = reader.GetString(reader.GetOrdinal("SMS_Credit_Check_URL"));
                                smsConfig.SMS_Purchase_Credit_URL = reader.GetString(reader.GetOrdinal("SMS_Purchase_Credit_URL"));
                            }
                        }
                    }
                }
            }
            return smsConfig;
        }

        public static IHIBatchSetting GetIHIBatchSearchSetting()
        {          
            IHIBatchSetting setting = new IHIBatchSetting();
            // Starts false, so a missing row, a null enabled column or any value other than 1
            // gives a disabled setting with every other field left at its default.
            setting.Enabled = false;
            using (DbConnection connection = OfficeDBConnection.OfficeDBConnectionFactory())            {

                string query = "select * from hi_batch_search_settings ";
                connection.Open();
                using (DbCommand command = OfficeDBConnection.getPatientsCommand(query, connection))
                {
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            int ixEnabled = reader.GetOrdinal("enabled");
                            int ixFrequency = reader.GetOrdinal("frequency_setting");
                            int ixStartDate = reader.GetOrdinal("start_date");
                            int ixStartTime = reader.GetOrdinal("start_time");
                            int ixBatchSize = reader.GetOrdinal("batch_size");
                            int ixRunDate = reader.GetOrdinal("lastrun_date");
                            
                            setting.Enabled = !reader.IsDBNull(ixEnabled) && reader.GetInt32(ixEnabled) == 1;
                            if (setting.Enabled)
                            {
                                // Null or 0 maps to ONCE, 1 maps to DAILY, and any other number
                                // also falls back to ONCE. Unlike the verification reader, there
                                // is no VERIFYBUNDLE case.
                                switch (reader.IsDBNull(ixFrequency)?0:reader.GetInt32(ixFrequency))
                                {
                                    case 0:
                                        setting.Frequency = BatchFrequency.ONCE;
                                        break;
                                    case 1:
                                        setting.Frequency = BatchFrequency.DAILY;
                                        break;
                                    default:
                                        setting.Frequency = BatchFrequency.ONCE;
                                        break;
                                 }
                                // A null start date falls back to today with only the date kept.
                                // Start time keeps the full value, so a null start time falls back
                                // to the current moment, date included.
                                setting.StartDate = (reader.IsDBNull(ixStartDate) ? DateTime.Now : reader.GetDateTime(ixStartDate)).Date;
                                setting.StartTime = reader.IsDBNull(ixStartTime) ? DateTime.Now : reader.GetDateTime(ixStartTime);
                                // Batch size defaults to 100 when the column is null.
                                setting.BatchSize = reader.IsDBNull(ixBatchSize) ? 100 : reader.GetInt32(ixBatchSize);
                                // LastRunDate stays null for a batch that has never run.
                                if (reader.IsDBNull(ixRunDate))
                                {
                                    setting.LastRunDate = null;
                                }
                                else
                                {
                                    setting.LastRunDate = reader.GetDateTime(ixRunDate);
                                }
                                setting.EmailReportTo = reader.GetString(reader.GetOrdinal("email_reports_to")) ?? "";
                                setting.IntraMailReportTo = reader.GetString(reader.GetOrdinal("intramail_reports_to")) ?? "";
                            }
                        }

                        reader.Close();
                    }
                }
                connection.Close();
            }
            
            return setting;
        }

        public static IHIBatchSetting GetIHIBatchVerifySetting()
        {
            IHIBatchSetting setting = new IHIBatchSetting();
            setting.Enabled = false;
            using (DbConnection connection = OfficeDBConnection.OfficeDBConnectionFactory())
            {

                string query = "select * from hi_batch_verification_settings ";
                connection.Open();
                using (DbCommand command = OfficeDBConnection.getPatientsCommand(query, connection))
                {
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            int ixEnabled = reader.GetOrdinal("enabled");
                            int ixFrequency = reader.GetOrdinal("frequency_setting");
                            int ixStartDate = reader.GetOrdinal("start_date");
                            int ixStartTime = reader.GetOrdinal("start_time");
                            int ixBatchSize = reader.GetOrdinal("batch_size");
                            int ixRunDate = reader.GetOrdinal("lastrun_date");

                            setting.Enabled = !reader.IsDBNull(ixEnabled) && reader.GetInt32(ixEnabled) == 1;
                            if (setting.Enabled)
                            {
                                // Uses the same mapping as the search reader plus 2 for
                                // VERIFYBUNDLE. For example, 2 gives VERIFYBUNDLE, while 3 or null
                                // gives ONCE.
                                int freqSetting = reader.IsDBNull(ixFrequency) ? 0 : reader.GetInt32(ixFrequency);
                                switch (freqSetting)
                                {
                                    case 0:
                                        setting.Frequency = BatchFrequency.ONCE;
                                        break;
                                    case 1:
                                        setting.Frequency = BatchFrequency.DAILY;
                                        break;
                                    case 2:
                                        setting.Frequency = BatchFrequency.VERIFYBUNDLE;
                                        break;
                                    default:
                                        setting.Frequency = BatchFrequency.ONCE;
                                        break;
                                }
                                // Start date, start time, batch size and last run date use the
                                // same null fallbacks as the search reader.
                                setting.StartDate = (reader.IsDBNull(ixStartDate) ? DateTime.Now : reader.GetDateTime(ixStartDate)).Date;
                                setting.StartTime = reader.IsDBNull(ixStartTime) ? DateTime.Now : reader.GetDateTime(ixStartTime);
                                setting.BatchSize = reader.IsDBNull(ixBatchSize) ? 100 : reader.GetInt32(ixBatchSize);
                                if (reader.IsDBNull(ixRunDate))
                                {
                                    setting.LastRunDate = null;
                                }
                                else
                                {
                                    setting.LastRunDate = reader.GetDateTime(ixRunDate);
                                }
                                setting.EmailReportTo = reader.GetString(reader.GetOrdinal("email_reports_to")) ?? "";
                                setting.IntraMailReportTo = reader.GetString(reader.GetOrdinal("intramail_reports_to")) ?? "";
                                // A null trigger number reads as 0, and a null trigger frequency as ONCE.
                                int ixTriggerNumber = reader.GetOrdinal("Trigger_Number");
                                int ixTriggerFrequency = reader.GetOrdinal("Trigger_Frequency_Setting");
                                setting.TriggerNumber = reader.IsDBNull(ixTriggerNumber) ? 0 : reader.GetInt32(ixTriggerNumber);
                                // Maps the trigger frequency with the same 0, 1 and 2 cases as
                                // Frequency.
                                switch (reader.IsDBNull(ixTriggerFrequency) ? 0 : reader.GetInt32(ixTriggerFrequency))
                                {
                                    case 0:
                                        setting.TriggerFrequency = BatchFrequency.ONCE;
                                        break;
                                    case 1:
                                        setting.TriggerFrequency = BatchFrequency.DAILY;
                                        break;
                                    case 2:
                                        setting.TriggerFrequency = BatchFrequency.VERIFYBUNDLE;
                                        break;
                                    default:
                                        setting.TriggerFrequency = BatchFrequency.ONCE;
                                        break;

                                }
                            }
                        }

                        reader.Close();
                    }
                }
                connection.Close();
            }

            return setting;
        }

        public static void SetIHIBatchSearchSettingLastRunDate()
        {
            // There is no WHERE clause, so every row in the table gets the current local time,
            // formatted with DateTimeFormat.
            string sql = "Update hi_batch_search_settings Set lastrun_date = '" + DateTime.Now.ToString(OfficeDBConnection.DateTimeFormat) + "'";
            OfficeDBConnection.ExecuteSQL(sql);
        }

        public static void SetIHIBatchVerifySettingLastRunDate()
        {
            // As with the search settings, every row in the table gets the current local time.
            string sql = "Update hi_batch_verification_settings Set lastrun_date = '" + DateTime.Now.ToString(OfficeDBConnection.DateTimeFormat) + "'";
            OfficeDBConnection.ExecuteSQL(sql);
        }


        public static string GetResponsibleOfficer ()
        {
           // Empty when no RESPONSIBLEOFFICER property exists.
           string responsibleOfficer = GetHIServiceConfiguration("RESPONSIBLEOFFICER");

           return responsibleOfficer;
        }

        public static bool HIEnabled()
        {
            string enabled = GetHIServiceConfiguration("ENABLED");

            // True for "1" or for Y in either case. A missing property comes back empty and gives
            // false.
            return (enabled == "1" || enabled.ToUpper() == "Y")?true:false;
        }

        /// <summary>
        /// Returns true when the lookups succeed and the server name is non-empty, whatever the
        /// port value. For example, SMTPSERVER "mail" with SMTPSERVERPORT "abc" gives true and port
        /// 25, while a missing SMTPSERVER gives false.
        /// </summary>
        public static bool GetSMTPServer (out string smtpServerName, out int smtpServerPort)
        {
            bool result = true;

            smtpServerName = "";
            smtpServerPort = 25;
            try
            {
                smtpServerName = GetHIServiceConfiguration("SMTPSERVER") ?? "";
                string strPort = GetHIServiceConfiguration("SMTPSERVERPORT") ?? "";
                // A value that does not parse leaves the port at 25, and the result is not
                // changed.
                if (Int32.TryParse(strPort, out int parsedPort))
                {
                    smtpServerPort = parsedPort;
                    result = true;
                }

                if (result)
                {
                    result = smtpServerName.Length > 0;
                }
            }
            catch
            {
                // Any exception from the lookups resets both outputs to their defaults and reports
                // false.
                smtpServerName = "";
                smtpServerPort = 25;
                result = false;
            }
           
            return result;
        }
    }
}
