/*
 * Chooses and opens the office database connection per thread. The connection string and
 * connection type live in named thread data slots, so each value is seen only by the thread that
 * set it. The set methods fill the string from a DatabaseSession found by port, and the factory
 * then builds a SQL Server connection when the type is "MS", otherwise a Firebird one. The helpers
 * run commands on a fresh connection each call, and the format properties give the date text used
 * in SQL literals.
 */
using System.Data.Common;
using System.Threading;
using System;
using Renmera.Common;
namespace Renmera.Office.Data
{
 public static class OfficeDBConnection
 {
const string tlsSuperPlusConnection = "TLSSuperPlusConnection";
const string tlsSuperPlusConnectionType = "TLSSuperPlusConnectionType";
/// <summary>
/// Returns an empty string when nothing is set on this thread. Callers such as HI test for
/// string.Empty to skip database work.
/// </summary>
public static string OfficeDBConnectionString 
{
get
{
   var connectionString = "";
   var slot = Thread.GetNamedDataSlot(tlsSuperPlusConnection);
   var t = Thread.GetData(slot);
   if (t != null) {
    connectionString = t.ToString();
   }
   
   return connectionString;
 }
 set
{
  var slot = Thread.GetNamedDataSlot(tlsSuperPlusConnection);
  Thread.SetData(slot, value);
 }
}
 /// <summary>
 /// Defaults to "FB" when the slot is empty. Any value other than "MS", compared without case,
 /// leads to a Firebird connection.
 /// </summary>
 private static string OfficeDbConnectionType 
{
get
{
   var officeDBConnectionType = "FB";
    var slot = Thread.GetNamedDataSlot(tlsSuperPlusConnectionType);
    var t = Thread.GetData(slot);
    if (t != null)
    {
     officeDBConnectionType = t.ToString();
    }

    return officeDBConnectionType;
}
 }

 public static bool isMsSqlConnection
 {
       get { return OfficeDbConnectionType.Equals("MS", StringComparison.CurrentCultureIgnoreCase); }
  }

 /// <summary>
 /// The connection is returned unopened, and the caller owns and disposes it.
 /// </summary>
 public static DbConnection OfficeDBConnectionFactory()
{
   var connString =  OfficeDBConnectionString;
   if (isMsSqlConnection)
   {
     return new System.Data.SqlClient.SqlConnection(connString);
   }
  
     return getFbConnection(connString);
  
}
 /// <summary>
 /// removes the enclosure that could be in the password string of connection string....FB requires it to be removed
 /// </summary>
 private static FirebirdSql.Data.FirebirdClient.FbConnection getFbConnection(string dbConnString )
 {
   // Returns null when the string is empty. The string is split at its first colon into server and
   // database, so "srv:/data/office.fdb" gives DataSource "srv" and Database "/data/office.fdb".
   // Database is set only when at least two characters follow the colon, and without a colon
   // neither part is set. User and password come from DBAccess, and the port is fixed at 3050.
   FirebirdSql.Data.FirebirdClient.FbConnection conn = null;
  if (dbConnString != String.Empty)
  {
		// uses new FbConnectionStringBuilder class. build usign UserID, Password, Port etc not used in connection string

    FirebirdSql.Data.FirebirdClient.FbConnectionStringBuilder cs = new FirebirdSql.Data.FirebirdClient.FbConnectionStringBuilder();
    cs.UserID = DBAccess.User;
    cs.Password = DBAccess.GetPassword(); 
    cs.Port = 3050;

    int portIndex = dbConnString.IndexOf(":");
    if (portIndex >= 0) 
    {
     cs.DataSource = dbConnString.Substring(0,portIndex);					
     if (dbConnString.Length > portIndex+2)
     {
      cs.Database = dbConnString.Substring(portIndex + 1);
     }
    }
    
    dbConnString = DBAccess.removeEnclosureFromPasswordInDbConnString(cs);
    conn = new FirebirdSql.Data.FirebirdClient.FbConnection(dbConnString);	   
  }  
   return conn;
 }

 /// <summary>
 /// Any connection that is not an FbConnection is cast to SqlConnection, which throws
 /// InvalidCastException for other provider types.
 /// </summary>
 public static DbCommand getPatientsCommand(string sql, DbConnection conn)
{
  if (conn is FirebirdSql.Data.FirebirdClient.FbConnection)
  {
    return  new FirebirdSql.Data.FirebirdClient.FbCommand(sql,(FirebirdSql.Data.FirebirdClient.FbConnection)conn);
  }
     return new System.Data.SqlClient.SqlCommand(sql,(System.Data.SqlClient.SqlConnection)conn);
}
 /// <summary>
 /// Opens and disposes its own connection, so each call is independent of any connection the caller
 /// holds. Returns the affected row count.
 /// </summary>
 public static int ExecuteSQL(string sql)
 {
  var affectedCount = 0;
   using (var conn = OfficeDBConnectionFactory())
  {
    conn.Open();
    using (var cmd = getPatientsCommand(sql, conn))
    {
     affectedCount = cmd.ExecuteNonQuery();
    }    
  }
  return affectedCount;
 }

 
 /// <summary>
 /// Runs a prepared command on a new connection. It returns the last ReturnValue parameter whose
 /// value parses as an int, or null if none does. The finally block detaches the connection so cmd
 /// no longer points at the disposed one.
 /// </summary>
 public static int? ExecuteCmdReturnInt(DbCommand cmd)
 {
  int? internalVal = null;
  using (var conn = OfficeDBConnectionFactory())
  {
    conn.Open();
    cmd.Connection = conn;
   try  {

    cmd.ExecuteNonQuery();

     foreach (DbParameter prm in cmd.Parameters)
     {
       int num;
       if (prm.Direction == System.Data.ParameterDirection.ReturnValue && int.TryParse(prm.Value.ToString(),out num))
       {
             internalVal = num;  
       }
     }    
   }
   finally
   {
       cmd.Connection = null;
   }
     
  }
  return internalVal;
 }




 /// <summary>
 /// HI writes dates into SQL literals with this pattern.
 /// </summary>
 public static string DateTimeFormat { get { return "dd.MM.yyyy HH:mm:ss"; } }
 public static string TimeFormat { get { return "HH:mm:ss"; } }
 public static string OfficeDateTimeFormat { get { return "dd/MM/yyyy HH:mm:ss"; } }
 public static string RequestFriendlyDateTimeFormat { get { return "yyyyMMddHHmmss"; } }
 public static string RequestFriendlyDateFormat { get { return "yyyyMMdd"; } }
 /// <summary>
 /// Sets this thread's connection string to the session's PatientsDBName, or to empty when no
 /// session is found. Returns whether a session was found.
 /// </summary>
 private static bool trySetConnectionString (DatabaseSession sessInfo)
  {
    if (sessInfo != null)
    {
      OfficeDBConnectionString = sessInfo.PatientsDBName;      
      return true;
    }

    OfficeDBConnectionString = "";      
    return false;
  }

  public static bool setDefaultConnectionString(string port)
  {
    // An empty port becomes -1. Non-numeric text makes int.Parse throw FormatException.
    int portToInt = string.IsNullOrEmpty(port) ? -1 : int.Parse(port);      
    DatabaseSession sessInfo = DatabaseSessionHandler.getSessionByPort(portToInt,true);
    return trySetConnectionString(sessInfo);
  }

  public static bool setConnectionString(string port)
  {
    DatabaseSession sessInfo = DatabaseSessionHandler.getSessionByPort(port);
    return trySetConnectionString(sessInfo);
  }
  
  public static bool setConnectionString(int port)
  {
    DatabaseSession sessInfo = DatabaseSessionHandler.getSessionByPort(port, false);
    return trySetConnectionString(sessInfo);
  }

  /// <summary>
  /// Advances the named generator by one and returns its new value, or 0 if no row is read. genName
  /// is placed directly into the SQL text.
  /// </summary>
  public static int getNextOfficeGenId(string genName)
  {
    int retVal = 0;
    using (DbConnection patientsConn = OfficeDBConnectionFactory())
    {
      patientsConn.Open();
      using (DbCommand cmd = getPatientsCommand("SELECT GEN_ID(" + genName + ", 1) as ID from RDB$DATABASE",patientsConn))
      {
        using (DbDataReader dr = cmd.ExecuteReader())
        {
          int ixID = dr.GetOrdinal("ID");
          if(dr.Read())
          {
            retVal = dr.GetInt32(ixID);
          }
          dr.Close();
        }
      }
      patientsConn.Close();
    }
    return retVal;
  }
 }

}
