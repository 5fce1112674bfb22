/*
 * A small patient record for identifier work: name, birth date as a DateTime rather than text,
 * gender as a string, EHealthID with its two nullable status numbers, and the MedicareNumber and
 * VeteranAffairsNumber.
 */
using System;

namespace Renmera.Office.DataTransferObjects
{
    public class PatientHILite
    {
        public int PatientID { get; set; }
        public string GivenName { get; set; }
        public string FamilyName { get; set; }
        public DateTime DateOfBirth { get; set; }
        public string Gender { get; set; }
        public string EHealthID { get; set; }
        public int? EHealthIDNumberStatus { get; set; }
        public int? EHealthIDRecordStatus { get; set; }
        public string MedicareNumber { get; set; }
        public string VeteranAffairsNumber { get; set; }
    }
}
