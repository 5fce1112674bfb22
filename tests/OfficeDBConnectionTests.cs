/*
 * Tests for choosing a connection string by port, opening connections, reading sequences and
 * counting changed rows. Expected strings come from the settings file in the test output folder.
 * Each selection test first blanks or sets the static connection string, so its assertion shows
 * what the call itself left there.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using Renmera.Common;
using Renmera.Office.Data;
using Xunit;

namespace Renmera.Office.Data.Tests
{
    public class OfficeDBConnectionTests
    {
        /// <summary>
        /// Returns the text after the first '=' on the first line starting with the key; First
        /// throws if no such line exists.
        /// </summary>
        private static string Setting(string key)
        {
            string line = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, DBAccess.SettingsFileName))
                .First(l => l.StartsWith(key + "="));
            return line.Substring(key.Length + 1);
        }

        [Fact]
        public void ConfiguredPortSelectsItsDatabase()
        {
            OfficeDBConnection.OfficeDBConnectionString = "";
            // The string and int overloads are both expected to pick the port's own entry.
            Assert.True(OfficeDBConnection.setConnectionString("8080"));
            Assert.Equal(Setting("8080"), OfficeDBConnection.OfficeDBConnectionString);

            OfficeDBConnection.OfficeDBConnectionString = "";
            Assert.True(OfficeDBConnection.setConnectionString(8080));
            Assert.Equal(Setting("8080"), OfficeDBConnection.OfficeDBConnectionString);

            OfficeDBConnection.OfficeDBConnectionString = "";
            Assert.True(OfficeDBConnection.setDefaultConnectionString("8080"));
            Assert.Equal(Setting("8080"), OfficeDBConnection.OfficeDBConnectionString);
        }

        [Theory]
        [InlineData("")]
        [InlineData(null)]
        [InlineData("9999")]
        public void DefaultConnectionFallsBackToTheDefaultDatabase(string port)
        {
            OfficeDBConnection.OfficeDBConnectionString = "";
            // An empty, null or unconfigured port falls back to the Default entry.
            Assert.True(OfficeDBConnection.setDefaultConnectionString(port));
            Assert.Equal(Setting("Default"), OfficeDBConnection.OfficeDBConnectionString);
        }

        [Theory]
        [InlineData("9999")]
        [InlineData("")]
        [InlineData("port")]
        public void UnknownPortSelectsNothing(string port)
        {
            OfficeDBConnection.OfficeDBConnectionString = Setting("Default");
            // Unlike the default variant, an unknown port returns false and clears the string to
            // "", even though it held a valid value beforehand.
            Assert.False(OfficeDBConnection.setConnectionString(port));
            Assert.Equal("", OfficeDBConnection.OfficeDBConnectionString);
            Assert.False(OfficeDBConnection.setConnectionString(9999));
        }

        [Fact]
        public void FactoryOpensTheDatabaseThatTheSettingsName()
        {
            Db.Select();
            using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                conn.Open();
                Assert.Equal(ConnectionState.Open, conn.State);
                // The Default setting has the form prefix:database, and the opened connection's
                // Database must equal the part after the first ':'.
                Assert.Equal(Setting("Default").Substring(Setting("Default").IndexOf(':') + 1), conn.Database);
            }
        }

        [Fact]
        public void GeneratorGivesConsecutiveIds()
        {
            Db.Select();
            // The sequence gets a unique name, so no other caller advances it between the two
            // reads.
            string gen = "T_" + Db.Code();
            Db.Exec("CREATE SEQUENCE " + gen);
            int first = OfficeDBConnection.getNextOfficeGenId(gen);
            Assert.Equal(first + 1, OfficeDBConnection.getNextOfficeGenId(gen));
        }

        [Fact]
        public void ExecuteSqlCountsTheRowsItChanged()
        {
            Db.Select();
            string code = Db.Code();
            Db.Exec("INSERT INTO HI_REFERENCE_DATA (LIST_TYPE, REFERENCE_CODE) VALUES (-1, @P0)", code + "A");
            Db.Exec("INSERT INTO HI_REFERENCE_DATA (LIST_TYPE, REFERENCE_CODE) VALUES (-1, @P0)", code + "B");
            // STARTING WITH the fresh code matches exactly the two rows just inserted, so the
            // count must be 2.
            Assert.Equal(2, OfficeDBConnection.ExecuteSQL("UPDATE HI_REFERENCE_DATA SET REFERENCE_DESCRIPTION = 'x' WHERE REFERENCE_CODE STARTING WITH '" + code + "'"));
            Assert.Equal(0, OfficeDBConnection.ExecuteSQL("DELETE FROM HI_REFERENCE_DATA WHERE REFERENCE_CODE = 'none'"));
        }
    }
}
