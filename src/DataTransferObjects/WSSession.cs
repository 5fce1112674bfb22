using System;

namespace Renmera.Office.DataTransferObjects
{
    public class WSSession
    {
        public string SessionId { get; set; }
        public DateTime LastActivity { get; set; }
        public string UserName { get; set; }
        public int Port { get; set; }

        /// <summary>
        /// A null id makes a new session: a new unique id, active now.
        /// </summary>
        public WSSession(string sessionId)
        {
            if (sessionId == null)
            {
                SessionId = Guid.NewGuid().ToString("N");
                LastActivity = DateTime.Now;
            }
            else
            {
                SessionId = sessionId;
            }
        }
    }
}
