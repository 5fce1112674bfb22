using System.Globalization;

namespace Renmera.Common
{
    /// <summary>
    /// The database that a web-service session works on, as "host:database path".
    /// </summary>
    public class DatabaseSession
    {
        public string PatientsDBName { get; set; }
    }

    public static class DatabaseSessionHandler
    {
        /// <summary>
        /// The session configured for the port. With useDefault, a port that has none gets the
        /// default session; otherwise null.
        /// </summary>
        public static DatabaseSession getSessionByPort(int port, bool useDefault)
        {
            string dbName = DBAccess.GetSetting(port.ToString(CultureInfo.InvariantCulture));
            if (string.IsNullOrEmpty(dbName) && useDefault)
            {
                dbName = DBAccess.GetSetting("Default");
            }
            return string.IsNullOrEmpty(dbName) ? null : new DatabaseSession { PatientsDBName = dbName };
        }

        /// <summary>
        /// A blank or non-numeric port gives null.
        /// </summary>
        public static DatabaseSession getSessionByPort(string port)
        {
            int portNumber;
            return int.TryParse(port, NumberStyles.Integer, CultureInfo.InvariantCulture, out portNumber) ? getSessionByPort(portNumber, false) : null;
        }
    }
}
