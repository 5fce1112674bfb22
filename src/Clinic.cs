/*
 * Lists active clinics by turning each CLINICS row whose ISACTIVE is 'Y' into a ClinicDetails
 * holding the code, name, two address lines, suburb or town, and first phone number.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using Renmera.Office.DataTransferObjects;

namespace Renmera.Office.Data
{
    public class Clinic
    {
        public static List<ClinicDetails> GetClinics()
        {
            List<ClinicDetails> clinicList = new List<ClinicDetails>();

            // Only rows with ISACTIVE equal to 'Y' match. Any other value, null included, is
            // excluded by the filter.
            string query = " SELECT CLINIC_CODE , CLINIC_NAME , ADDRESS_LINE_1 , ADDRESS_LINE_2 , SUBURB_TOWN , PHONE_NUMBER_1 FROM CLINICS WHERE ISACTIVE='Y'";

            using (DbConnection connection = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                connection.Open();
                using (DbCommand command = OfficeDBConnection.getPatientsCommand(query, connection))
                {
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        // Ordinals are resolved once from the result schema before the first Read
                        // and reused for every row.
                        int ixClinicCode = reader.GetOrdinal("CLINIC_CODE");
                        int ixClinicName = reader.GetOrdinal("CLINIC_NAME");
                        int ixClinicAddress1 = reader.GetOrdinal("ADDRESS_LINE_1");
                        int ixClinicAddress2 = reader.GetOrdinal("ADDRESS_LINE_2");
                        int ixClinicAddress3 = reader.GetOrdinal("SUBURB_TOWN");
                        int ixPhone1        = reader.GetOrdinal("PHONE_NUMBER_1");
                        
                        // Returns an empty list, not null, when no clinic is active.
                        while (reader.Read())
                        {
                            ClinicDetails clinic = new ClinicDetails
                            {
                                ClinicCode    = reader.GetString(ixClinicCode),
                                ClinicName    = reader.GetString(ixClinicName),
                                AddressLine1  = reader.GetString(ixClinicAddress1),
                                AddressLine2  = reader.GetString(ixClinicAddress2),
                                SuburbTown    = reader.GetString(ixClinicAddress3),
                                PhoneNumber   = reader.GetString(ixPhone1)
                            };

                            clinicList.Add(clinic);
                        }

                        reader.Close();
                    }
                }
                connection.Close();
            }
            return clinicList;
        }
    }
}
