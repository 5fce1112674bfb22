/*
 * Reads treating-doctor and referral-doctor records from the office database. GetTreatingDoctors
 * returns active treating doctors as DTOs. The two name lookups return the names of other doctors
 * that share a given eHealth identifier, joined into one string. Each method opens its own
 * connection through OfficeDBConnection, which reads the connection string set on the current
 * thread, so the caller's thread must have that string set before any call.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Text;
using Renmera.Common;
using Renmera.Office.DataTransferObjects;
using FirebirdSql.Data.FirebirdClient;

namespace Renmera.Office.Data
{
  public class Doctor
  {
    /// <summary>
    /// Because of the LEFT OUTER JOIN, one TreatingDoctorDetails is added per doctor-location row.
    /// A doctor linked to three clinics therefore appears three times, once with each CLINIC_CODE.
    /// With a null or empty id, every active doctor except code '???' is returned; otherwise only
    /// the active doctor whose code equals id.
    /// </summary>
    public static List<TreatingDoctorDetails> GetTreatingDoctors(string id)
    {
      List<TreatingDoctorDetails> doctors = new List<TreatingDoctorDetails>();

      string sql;
      // This test and the one before AddParameter must stay in step. The second query needs the
      // DOCTORCODE parameter, and the first has no placeholder for it.
      if (string.IsNullOrEmpty (id))
        sql = @"SELECT D.DOCTOR_CODE, D.GIVEN_NAME, D.FAMILY_NAME, DL.CLINIC_CODE FROM TREATING_DOCTORS D LEFT OUTER JOIN TREATING_DOCTOR_LOCATIONS DL ON (D.DOCTOR_CODE=DL.DOCTOR_CODE) WHERE D.DOCTOR_CODE<>'???' AND D.IS_ACTIVE='Y'";
      else
        sql = @"
                       SELECT D.DOCTOR_CODE, D.GIVEN_NAME, D.FAMILY_NAME, DL.CLINIC_CODE
                       FROM TREATING_DOCTORS D LEFT OUTER JOIN TREATING_DOCTOR_LOCATIONS DL ON (D.DOCTOR_CODE=DL.DOCTOR_CODE)
                       WHERE D.IS_ACTIVE='Y' AND D.DOCTOR_CODE= @DOCTORCODE
                      ";

      using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory()){
        conn.Open();
        // getPatientsCommand builds a Firebird or SQL Server command depending on the class of
        // conn.
        using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(sql, conn))
        {
          if (!string.IsNullOrEmpty(id))
            DbUtils.AddParameter(cmd, "DOCTORCODE", id);

          using (DbDataReader dr = cmd.ExecuteReader())
          {
            // Column positions are resolved once by name so the loop can read by index.
            int ordinalDoctorCode = dr.GetOrdinal("DOCTOR_CODE");
            int ordinalForname = dr.GetOrdinal("GIVEN_NAME");
            int ordinalSurname = dr.GetOrdinal("FAMILY_NAME");
            int ordinalClinicCode = dr.GetOrdinal("CLINIC_CODE");

            while (dr.Read())
            {
              TreatingDoctorDetails doctorDetails = new TreatingDoctorDetails
              {
                DoctorId = dr.GetString(ordinalDoctorCode),
                FamilyName = dr.GetString(ordinalSurname),
                GivenName = dr.GetString(ordinalForname),
                ClinicCode = dr.GetString(ordinalClinicCode)
              };
              doctors.Add(doctorDetails);
            }
            dr.Close();
          }
        }
        conn.Close();
      }
      // When no row matches, the list is empty rather than null.
      return doctors;
    }


    /// <summary>
    /// Looks up the database to see if there are other doctors with the same HPII number as the one given
    /// </summary>
    /// <param name="hpii"></param>
    /// <param name="excludeCode">this is not to be included in the list</param> 
    public string GetTreatingDoctorsName(string hpii, string excludeCode)
    {
      // Returns an empty string when no other doctor matches. Otherwise it returns each "Given
      // Family" joined by CRLF, so two matches give "Ann Lee\r\nBob Tan". A null hpii or
      // excludeCode is sent as an empty string parameter.
      string doctorsName = "";
      using (var conn = OfficeDBConnection.OfficeDBConnectionFactory())
      {
        conn.Open();
       using( var cmd = OfficeDBConnection.getPatientsCommand("SELECT GIVEN_NAME, FAMILY_NAME FROM TREATING_DOCTORS WHERE EHEALTHID = @HPII AND DOCTOR_CODE <> @EXCLUDECODE",conn))
       {
        DbUtils.AddParameter(cmd, "HPII", hpii ?? "");
        DbUtils.AddParameter(cmd, "EXCLUDECODE", excludeCode ?? "");
        using(DbDataReader doctorsReader = cmd.ExecuteReader())
        {
          int ixGivenName = doctorsReader.GetOrdinal("GIVEN_NAME");
          int ixFamilyName = doctorsReader.GetOrdinal("FAMILY_NAME");
          while (doctorsReader.Read())
          {
            // The separator is added only once doctorsName already holds text, so there is no
            // leading CRLF.
            doctorsName = doctorsName + (string.IsNullOrEmpty(doctorsName) ? "" : "\r\n") + doctorsReader.GetString(ixGivenName) + " " + doctorsReader.GetString(ixFamilyName);
          }
          doctorsReader.Close();
        }
       }
          conn.Close();
      }
      return doctorsName;
    }


    /// <summary>
    /// Looks up the database to see if there are other Referral doctors in a local patient database with the same HPII number as the one given
    /// </summary>
    /// <param name="hpii"></param>
    /// <param name="referralDoctorId">this is not to be included in the list</param> 
    public string GetReferalDoctorsName(string hpii, int referralDoctorId)
    {
      // Works like GetTreatingDoctorsName but against REFERRAL_DOCTORS. The excluded id is an int
      // placed directly into the SQL text, while hpii goes in as a parameter.
      string doctorsName = "";
      using (var conn = OfficeDBConnection.OfficeDBConnectionFactory())
      {
        conn.Open();
        using (var cmd = OfficeDBConnection.getPatientsCommand("SELECT GIVEN_NAME, FAMILY_NAME FROM REFERRAL_DOCTORS WHERE EHEALTHID = @HPII and REFERRAL_DOCTOR_ID <> " + referralDoctorId, conn))
        {
          DbUtils.AddParameter(cmd, "HPII", hpii ?? "");
          using (DbDataReader doctorsReader = cmd.ExecuteReader())
          {
            int ixGivenName = doctorsReader.GetOrdinal("GIVEN_NAME");
            int ixFamilyName = doctorsReader.GetOrdinal("FAMILY_NAME");
            while (doctorsReader.Read())
            {
              doctorsName = doctorsName + (string.IsNullOrEmpty(doctorsName) ? "" : "\r\n") + doctorsReader.GetString(ixGivenName) + " " + doctorsReader.GetString(ixFamilyName);
            }
            doctorsReader.Close();
          }
        }
        conn.Close();
      }
      return doctorsName;
    }
  }
}
