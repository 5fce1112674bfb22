/*
 * Reads staff records from the office database and checks login credentials against them.
 * GetUserByCredentials finds the staff row by upper-cased user name and checks the password. On
 * success it calls GetUserDetails, keyed by staff_id, to fill the returned DTO. Each public method
 * opens its own connection and builds its commands through the two private helpers, which bind
 * parameters and read nullable text columns.
 */
using Renmera.Common;
using Renmera.Office.DataTransferObjects;
using System;
using System.Data;
using System.Data.Common;

namespace Renmera.Office.Data
{
    public class User
    {
        /// <summary>
        /// findBy goes into the SQL as a column name, while userID is bound as a parameter. The
        /// returned DTO always carries the given userID. With no matching row the other fields stay
        /// unset, and with several rows the last one read wins.
        /// </summary>
        public static Office.DataTransferObjects.User GetUserDetails(string userID, string findBy = "user_name")
        {
            Office.DataTransferObjects.User user = new Office.DataTransferObjects.User()
            {
                UserID = userID
            };
            using (var connection = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                string sql = "select staff.user_name, staff.given_name, staff.family_name, staff.doctor_code, ehealthid from staff " +
                             "left outer join treating_doctors on (staff.doctor_code = treating_doctors.doctor_code) " +
                             $"where (staff.{findBy} = @userID)";
                connection.Open();
                using (var command = OfficeDBConnection.getPatientsCommand(sql, connection))
                {
                    AddParameter(command, "@userID", userID);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            user.GivenName = GetStringOrEmpty(reader, "given_name");
                            user.FamilyName = GetStringOrEmpty(reader, "family_name");
                            user.DoctorCode = GetStringOrEmpty(reader, "doctor_code");
                            user.HpiI = GetStringOrEmpty(reader, "ehealthid");
                        }
                        reader.Close();
                    }
                }
                connection.Close();
            }
            return user;
        }

        public static Office.DataTransferObjects.User GetUserByCredentials(string login, string pswd)
        {
            using (var connection = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                string sql = "SELECT staff_id, fb_password FROM staff WHERE UPPER(user_name)=@login";
                connection.Open();
                using (var command = OfficeDBConnection.getPatientsCommand(sql, connection))
                {
                    // Both sides are upper-cased so the user name match ignores case; login must
                    // not be null.
                    AddParameter(command, "@login", login.ToUpper());
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            string UserPswd = "Renmera" + Encryption.ToggleCrypt(GetStringOrEmpty(reader, "fb_password"));
                            // The stored fb_password goes through Encryption.ToggleCrypt, gets a
                            // fixed prefix and is hashed; pswd must equal that hash, compared
                            // ignoring case.
                            if (Encryption.CalculateMD5Hash(UserPswd).Equals(pswd, StringComparison.CurrentCultureIgnoreCase))
                            {
                                // Returning here still disposes the reader, command and connection
                                // through the using blocks.
                                return GetUserDetails(reader.GetString(reader.GetOrdinal("staff_id")), "staff_id");
                            }
                        }
                        reader.Close();
                    }
                }
                connection.Close();
            }
            // Reached when no user name matches or the password hash differs.
            return null;
        }

        private static void AddParameter(DbCommand command, string name, object value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            // A null value is sent as DBNull.Value, which providers map to SQL NULL.
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        private static string GetStringOrEmpty(DbDataReader reader, string column)
        {
            int ordinal = reader.GetOrdinal(column);
            return reader.IsDBNull(ordinal) ? "" : reader.GetString(ordinal) ?? "";
        }
    }
}
