/*
 * Adds one patient built from the five arguments on the default database, prints the returned id,
 * then prints each listed patient tab-separated; returns 0 on success or 2 on a wrong argument
 * count.
 */
using System;
using Renmera.Office.Data;
using Renmera.Office.DataTransferObjects;

namespace Renmera.Office.Example
{
    /// <summary>
    /// Adds the patient given on the command line and lists the patients with that family name:
    /// Example given-name family-name gender date-of-birth(yyyyMMddHHmmss) clinic
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Any count other than five prints usage and stops before any database work.
            if (args.Length != 5)
            {
                Console.Error.WriteLine("usage: Example <given name> <family name> <gender> <date of birth yyyyMMddHHmmss> <clinic>");
                return 2;
            }

            OfficeDBConnection.setDefaultConnectionString("");

            // Gender keeps only the first character of the third argument, so "female" gives 'f';
            // an empty argument throws.
            PatientDetails added = Patient.AddPatient(new PatientDetails
            {
                GivenName = args[0],
                FamilyName = args[1],
                Gender = args[2][0],
                Dob = args[3],
                ClinicCode = args[4]
            });
            Console.WriteLine("Added patient " + added.PatientId);

            // The family name is the fifth argument here.
            foreach (PatientDetails p in Patient.GetPatientList(1, 100, 0, "", args[1], ""))
            {
                Console.WriteLine(p.PatientId + "\t" + p.FamilyName + ", " + p.GivenName + "\t" + p.Dob);
            }
            return 0;
        }
    }
}
