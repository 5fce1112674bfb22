/*
 * Checks how Configuration reads settings kept for the whole practice: property rows in
 * HI_CONFIGURATION, the PRACTICE and CLINICS rows, and the batch search and verification tables.
 * Each test writes the rows it needs, calls the reader and compares the results, including the
 * defaults used when a value is missing or null. Set removes a property before writing it, so
 * passing null leaves the property absent rather than empty.
 */
using System;
using System.Linq;
using Renmera.Office.Data;
using Renmera.Office.DataTransferObjects;
using Xunit;

namespace Renmera.Office.Data.Tests
{
    /// <summary>
    /// The practice's settings are one set for the whole database, so these tests do not run
    /// beside each other or beside the HI tests.
    /// </summary>
    [Collection("Practice settings")]
    public class ConfigurationTests
    {
        /// <summary>
        /// Deleting before inserting leaves at most one row per property name, whatever an earlier
        /// test left behind.
        /// </summary>
        private static void Set(string property, string value)
        {
            Db.Exec("DELETE FROM HI_CONFIGURATION WHERE PROPERTY_NAME = @P0", property);
            if (value != null)
            {
                Db.Exec("INSERT INTO HI_CONFIGURATION (PROPERTY_NAME, PROPERTY_VALUE) VALUES (@P0, @P1)", property, value);
            }
        }

        [Fact]
        public void HiSettingsAreReadFromTheConfiguration()
        {
            Db.Select();
            Set("CERTREGNUMBER", "CERT-1");
            Set("HISERVICEURI", "https://hi.example/");
            Set("RESPONSIBLEOFFICER", "Dr Who");
            string certificate, uri;
            Configuration.GetHIServiceDetails(out certificate, out uri);
            Assert.Equal("CERT-1", certificate);
            Assert.Equal("https://hi.example/", uri);
            Assert.Equal("Dr Who", Configuration.GetResponsibleOfficer());

            Db.Exec("DELETE FROM PRACTICE");
            Db.Exec("INSERT INTO PRACTICE (EHEALTHID) VALUES ('HPIO-P')");
            string branch = Db.Code();
            Db.Exec("INSERT INTO CLINICS (CLINIC_CODE, EHEALTHID) VALUES (@P0, 'HPIO-B')", branch);
            Assert.Equal("HPIO-P", Configuration.GetPracticeHpiO());
            Assert.Equal("HPIO-B", Configuration.GetBranchHpiO(branch));
            // An empty clinic code is expected to give an empty string rather than null.
            Assert.Equal("", Configuration.GetBranchHpiO(""));
        }

        /// <summary>
        /// Case is ignored for Y, while "N" and an absent property both count as disabled.
        /// </summary>
        [Theory]
        [InlineData("1", true)]
        [InlineData("y", true)]
        [InlineData("N", false)]
        [InlineData(null, false)]
        public void HIEnabledAcceptsOneOrY(string value, bool enabled)
        {
            Db.Select();
            Set("ENABLED", value);
            Assert.Equal(enabled, Configuration.HIEnabled());
        }

        [Fact]
        public void GetSMTPServerDefaultsThePortTo25()
        {
            Db.Select();
            string server;
            int port;
            Set("SMTPSERVER", "mail.local");
            // The port is stored as text and parsed, so "2525" comes back as the number 2525.
            Set("SMTPSERVERPORT", "2525");
            Assert.True(Configuration.GetSMTPServer(out server, out port));
            Assert.Equal("mail.local", server);
            Assert.Equal(2525, port);

            // With no port row, the port falls back to 25 while the server is still found.
            Set("SMTPSERVERPORT", null);
            Assert.True(Configuration.GetSMTPServer(out server, out port));
            Assert.Equal(25, port);

            // Without a server row the call returns false, whatever the port.
            Set("SMTPSERVER", null);
            Assert.False(Configuration.GetSMTPServer(out server, out port));
        }

        [Fact]
        public void SmsSettingsAreReadFromTheClinics()
        {
            Db.Select();
            string first = Db.Code(), second = Db.Code(), user = Db.Code();
            // Both clinics share one user name, so Single below would throw if each clinic gave
            // its own entry; the test therefore expects identical settings to appear only once.
            foreach (string clinic in new[] { first, second })
            {
                Db.Exec("INSERT INTO CLINICS (CLINIC_CODE, SMS_PROVIDER_ID, SMS_URL, SMS_USERNAME, SMS_PASSWORD, SMS_SENDER, SMS_MESSAGE, SMS_CREDIT_CHECK_URL, SMS_PURCHASE_CREDIT_URL, TWO_WAY_SMS) VALUES (@P0, 'P1', 'https://sms/', @P1, 'pw', 'Clinic', 'Hello', 'https://sms/credit', 'https://sms/buy', 'Y')", clinic, user);
            }

            SMS_ConfigDetails config = Configuration.getSMSConfigsDetailsList().Single(c => c.SMS_UserName == user);
            Assert.Equal("https://sms/", config.SMS_URL);
            Assert.Equal("Hello", config.SMS_Message);
            // TWO_WAY_SMS 'Y' is expected to read as true.
            Assert.True(config.SMS_Two_Way_Enabled);

            SMS_ConfigDetails branch = Configuration.GetBranchSMSConfigDetails(first);
            Assert.Equal(user, branch.SMS_UserName);
            Assert.Equal("https://sms/buy", branch.SMS_Purchase_Credit_URL);
            // An unknown clinic is expected to give an object with an empty user name rather than
            // null.
            Assert.Equal("", Configuration.GetBranchSMSConfigDetails(Db.Code()).SMS_UserName);
        }

        [Fact]
        public void BatchSearchSettingReadsFrequencyAndDefaults()
        {
            Db.Select();
            Db.Exec("DELETE FROM HI_BATCH_SEARCH_SETTINGS");
            // With no settings row, the batch is reported as disabled instead of the call failing.
            Assert.False(Configuration.GetIHIBatchSearchSetting().Enabled);

            // FREQUENCY_SETTING 1 is expected to map to DAILY, the member whose underlying value
            // is 1. The time part of START_DATE is dropped, and for START_TIME only its time of
            // day is compared.
            Db.Exec("INSERT INTO HI_BATCH_SEARCH_SETTINGS (ENABLED, FREQUENCY_SETTING, START_DATE, START_TIME, BATCH_SIZE) VALUES (1, 1, '03.04.2026 10:00', '30.12.1899 22:30', 50)");
            IHIBatchSetting setting = Configuration.GetIHIBatchSearchSetting();
            Assert.True(setting.Enabled);
            Assert.Equal(BatchFrequency.DAILY, setting.Frequency);
            Assert.Equal(new DateTime(2026, 4, 3), setting.StartDate);
            Assert.Equal(new TimeSpan(22, 30, 0), setting.StartTime.TimeOfDay);
            Assert.Equal(50, setting.BatchSize);
            // A null LASTRUN_DATE stays null.
            Assert.Null(setting.LastRunDate);

            Configuration.SetIHIBatchSearchSettingLastRunDate();
            // The last-run stamp is expected to be the current time, to within a minute.
            Assert.True(DateTime.Now - Configuration.GetIHIBatchSearchSetting().LastRunDate < TimeSpan.FromMinutes(1));

            // Null frequency, start date and batch size fall back to ONCE, today and 100.
            Db.Exec("UPDATE HI_BATCH_SEARCH_SETTINGS SET FREQUENCY_SETTING = NULL, START_DATE = NULL, BATCH_SIZE = NULL");
            setting = Configuration.GetIHIBatchSearchSetting();
            Assert.Equal(BatchFrequency.ONCE, setting.Frequency);
            Assert.Equal(DateTime.Today, setting.StartDate);
            Assert.Equal(100, setting.BatchSize);

            // ENABLED 0 reads as false.
            Db.Exec("UPDATE HI_BATCH_SEARCH_SETTINGS SET ENABLED = 0");
            Assert.False(Configuration.GetIHIBatchSearchSetting().Enabled);
        }

        [Fact]
        public void BatchVerifySettingReadsTheBundleFrequencyAndTrigger()
        {
            Db.Select();
            Db.Exec("DELETE FROM HI_BATCH_VERIFICATION_SETTINGS");
            // Frequency 2 is expected to give VERIFYBUNDLE and trigger frequency 1 to give DAILY,
            // following the enum's declared order.
            Db.Exec("INSERT INTO HI_BATCH_VERIFICATION_SETTINGS (ENABLED, FREQUENCY_SETTING, BATCH_SIZE, LASTRUN_DATE, TRIGGER_NUMBER, TRIGGER_FREQUENCY_SETTING) VALUES (1, 2, 20, '01.02.2026', 7, 1)");
            IHIBatchSetting setting = Configuration.GetIHIBatchVerifySetting();
            Assert.Equal(BatchFrequency.VERIFYBUNDLE, setting.Frequency);
            Assert.Equal(new DateTime(2026, 2, 1), setting.LastRunDate);
            Assert.Equal(7, setting.TriggerNumber);
            Assert.Equal(BatchFrequency.DAILY, setting.TriggerFrequency);

            // Null trigger values fall back to 0 and ONCE.
            Db.Exec("UPDATE HI_BATCH_VERIFICATION_SETTINGS SET TRIGGER_NUMBER = NULL, TRIGGER_FREQUENCY_SETTING = NULL");
            setting = Configuration.GetIHIBatchVerifySetting();
            Assert.Equal(0, setting.TriggerNumber);
            Assert.Equal(BatchFrequency.ONCE, setting.TriggerFrequency);

            Configuration.SetIHIBatchVerifySettingLastRunDate();
            Assert.True(DateTime.Now - Configuration.GetIHIBatchVerifySetting().LastRunDate < TimeSpan.FromMinutes(1));
        }
    }
}
