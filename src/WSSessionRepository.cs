/*
 * Stores web service sessions in ws_sessions and checks them against an inactivity cutoff.
 * startSessionForUser creates a session and inserts its row. getSessions lists the sessions active
 * after a given time. updateSessionActivity refreshes last_activity only while a session is still
 * inside the cutoff. Callers choose the cutoff, and the repository only compares last_activity
 * against the time passed in.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Renmera.Office.DataTransferObjects;
using Renmera.Common;
using System.Data.Common;

namespace Renmera.Office.Data
{
    public class WSSessionRepository
    {
        public static List<WSSession> getSessions(DateTime earliestTime)
        {
            List<WSSession> activeWSSessions = new List<WSSession>();
            using (DbConnection connection = OfficeDBConnection.OfficeDBConnectionFactory())            
            {
                // The comparison is strictly later than earliestTime, so a session whose last
                // activity equals the cutoff is left out.
                string query = string.Format("select * from ws_sessions where last_activity>'{0}'",
                                             earliestTime.ToString(OfficeDBConnection.DateTimeFormat));
                                                                             
                connection.Open();
                using (DbCommand command = OfficeDBConnection.getPatientsCommand(query, connection))
                {
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            WSSession session = new WSSession(reader.GetString(reader.GetOrdinal("session_id")) ?? "");
                            session.LastActivity = reader.GetDateTime(reader.GetOrdinal("last_activity"));
                            session.UserName = reader.GetString(reader.GetOrdinal("user_name")) ?? "";
                            if (!reader.IsDBNull(reader.GetOrdinal("port")))
                            {
                                session.Port = reader.GetInt32(reader.GetOrdinal("port"));
                            }
                            else
                            {
                                session.Port = 0; /* for the Doctor.exe running on IIS */
                            }
                            
                            activeWSSessions.Add(session);
                        }

                        reader.Close();
                    }
                }
                connection.Close();

            }
            // Empty list when no session is recent enough.
            return activeWSSessions;
        }


        public static WSSession startSessionForUser(string userId, string port)
        {
            WSSession session = new WSSession(null); /* generate a new session - that will give us the new Id, and the current time as last access */

            using (DbConnection connection = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                // last_activity is set to the current local time at insert. User id and port go in
                // as parameters, with the port stored as the string passed in.
                string sql = string.Format("insert into ws_sessions(session_id, last_activity, user_name, port) values ('{0}', '{1}', @userId, @port)",
                                                                 session.SessionId, DateTime.Now.ToString(OfficeDBConnection.DateTimeFormat));
                connection.Open();
                using (DbCommand command = OfficeDBConnection.getPatientsCommand(sql, connection))
                {
                    command.AddParameter("userId", userId);
                    command.AddParameter("port", port);
                    command.ExecuteNonQuery();
                }

                connection.Close();
            }

            return session;
        }

        /// <summary>
        /// Update the last activity time for the provided sessionId, only if there has been activity recently
        /// </summary>
        /// <param name="sessionId"></param>
        /// <param name="earliestInactivityTime"></param>
        /// <param name="activityTime"></param>
        /// <returns>true if the session was active the update succeeded (there was activity recently enough, false otherwise</returns>
        public static bool updateSessionActivity(string sessionId, DateTime earliestInactivityTime, DateTime activityTime)
        {
            int rows = 0;
            
            using (DbConnection connection = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                // The time check is in the WHERE clause, so testing and refreshing happen in one
                // statement. With a cutoff of 10:00, a row last active at 10:05 is moved to
                // activityTime and the method returns true. A row last active at 09:55, or an
                // unknown session id, is left unchanged and the method returns false.
                string query = string.Format("update ws_sessions set last_activity='{0}' where session_id=@sessionId and last_activity>'{1}'",
                                                                                                activityTime.ToString(OfficeDBConnection.DateTimeFormat),
                                                                                                earliestInactivityTime.ToString(OfficeDBConnection.DateTimeFormat));
                connection.Open();
                using (DbCommand command = OfficeDBConnection.getPatientsCommand(query, connection))
                {
                    command.AddParameter("sessionId", sessionId);
                    rows = command.ExecuteNonQuery();
                }
                connection.Close();
            }
            return rows > 0; /* if there are no rows updated, there were no recent activity... */
        }

    }
}
