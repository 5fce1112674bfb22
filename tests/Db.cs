using System;
using System.Data.Common;
using Renmera.Common;
using Renmera.Office.Data;
using Xunit;

namespace Renmera.Office.Data.Tests
{
    /// <summary>
    /// Selects the office database on the calling thread, as the web service does, and makes the
    /// rows that a test needs.
    /// </summary>
    internal static class Db
    {
        public static void Select()
        {
            Assert.True(OfficeDBConnection.setDefaultConnectionString(""));
        }

        /// <summary>A code of eight characters that no other test uses.</summary>
        public static string Code()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
        }

        /// <summary>A positive id that no other test uses.</summary>
        public static int Id()
        {
            return BitConverter.ToInt32(Guid.NewGuid().ToByteArray(), 0) & 0x3FFFFFFF;
        }

        /// <summary>Runs the statement with the values as @P0, @P1, ...; returns the rows changed.</summary>
        public static int Exec(string sql, params object[] values)
        {
            return Run(sql, values, cmd => cmd.ExecuteNonQuery());
        }

        /// <summary>The first column of the first row, or null.</summary>
        public static object Scalar(string sql, params object[] values)
        {
            object value = Run(sql, values, cmd => cmd.ExecuteScalar());
            return value is DBNull ? null : value;
        }

        private static T Run<T>(string sql, object[] values, Func<DbCommand, T> run)
        {
            using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                conn.Open();
                using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(sql, conn))
                {
                    for (int i = 0; i < values.Length; i++)
                    {
                        cmd.AddParameter("P" + i, values[i]);
                    }
                    return run(cmd);
                }
            }
        }
    }
}
