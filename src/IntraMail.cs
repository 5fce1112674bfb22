/*
 * Sends an internal message. It first gets a new mail id from the INTRAMAIL_ID_CALLER stored
 * procedure, then inserts one IntraMail header row and one Mail_To row for each non-blank
 * recipient. The id call must come first, because that id is what links the header row to its
 * recipient rows. Each insert goes through ExecuteWithParameters on its own connection, so the
 * rows are written as separate commands with no shared transaction.
 */
using System;
using System.Data.Common;
using System.Data.SqlClient ;
using FirebirdSql.Data.FirebirdClient;
using Renmera.Office.Data;
using Renmera.Common;
using Renmera.Office.DataTransferObjects;

namespace Renmera.Office.Data
{
    public class IntraMail
    {
        public static void SendIntraMail(String from, String[] recipientList, String subject, String body)
        {
            // This becomes true only if at least one recipient is non-blank after trimming;
            // otherwise no id is fetched and nothing is inserted.
            Boolean sendIntramail = false;
            int? new_id = 0;

            foreach (String recipient in recipientList)
            {
                if (recipient.Trim().Length > 0)
                {
                    sendIntramail = true;
                }
            }

            if (sendIntramail)
            {
                using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
                {
                    using (DbCommand cmd = OfficeDBConnection.getPatientsCommand("",conn))
                    {
                        cmd.CommandText = "INTRAMAIL_ID_CALLER";
                        cmd.CommandType = System.Data.CommandType.StoredProcedure;
                        // The return-value parameter is added with the provider's own type, so the
                        // command is cast to SqlCommand or FbCommand depending on
                        // isMsSqlConnection.
                        if (OfficeDBConnection.isMsSqlConnection)
                        {
                            ((SqlCommand)cmd).Parameters.Add("@NEW_ID", System.Data.SqlDbType.Int).Direction =
                                System.Data.ParameterDirection.ReturnValue;
                        }
                        else
                        {
                            ((FbCommand)cmd).Parameters.Add("@NEW_ID", FbDbType.Integer).Direction =
                                System.Data.ParameterDirection.ReturnValue;
                        }

                        new_id = OfficeDBConnection.ExecuteCmdReturnInt(cmd);
                    }
                    conn.Close();
                }

                String strSQL = "Insert Into IntraMail (Mail_ID, Sender_Name, Subject, Mesg, Mesg_Create_Time) ";
                // The creation time is formatted on the client with DateTimeFormat and embedded as
                // a literal, while the other four values are bound as parameters.
                strSQL = strSQL + "Values (@MAIL_ID, @SENDER_NAME, @SUBJECT, @MESG, '" +
                    DateTime.Now.ToString(OfficeDBConnection.DateTimeFormat) + "')";
                ExecuteWithParameters(strSQL,
                    new String[] { "@MAIL_ID", "@SENDER_NAME", "@SUBJECT", "@MESG" },
                    new Object[] { new_id, from, subject, body });

                foreach (String recipient in recipientList)
                {
                    // The same blank check as above is applied here, and names are stored trimmed,
                    // flagged as not main receiver and unread.
                    if (recipient.Trim().Length > 0)
                    {
                        strSQL = "Insert Into Mail_To (Mail_ID, Receiver_Name, Is_Main_Receiver, Has_Been_Read) ";
                        strSQL = strSQL + "Values (@MAIL_ID, @RECEIVER_NAME, 'N', 'N')";
                        ExecuteWithParameters(strSQL,
                            new String[] { "@MAIL_ID", "@RECEIVER_NAME" },
                            new Object[] { new_id, recipient.Trim() });
                    }
                }
            }
        }

        /// <summary>
        /// Names and values are paired by index, so values needs at least as many entries as names,
        /// and a null value is sent as DBNull.
        /// </summary>
        private static void ExecuteWithParameters(String strSQL, String[] names, Object[] values)
        {
            using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                // The connection is opened only if the factory returned it closed.
                if (conn.State != System.Data.ConnectionState.Open)
                {
                    conn.Open();
                }

                using (DbCommand cmd = OfficeDBConnection.getPatientsCommand("", conn))
                {
                    cmd.CommandText = strSQL;
                    cmd.CommandType = System.Data.CommandType.Text;
                    for (int i = 0; i < names.Length; i++)
                    {
                        DbParameter param = cmd.CreateParameter();
                        param.ParameterName = names[i];
                        param.Value = values[i] ?? DBNull.Value;
                        cmd.Parameters.Add(param);
                    }

                    cmd.ExecuteNonQuery();
                }
                conn.Close();
            }
        }
    }
}
