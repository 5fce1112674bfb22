/*
 * Carries one appointment for the office web services as a single flat object: the appointment
 * itself, its doctor and clinic, and a copy of the patient's address, phone, next-of-kin,
 * emergency-contact and code fields. Times and dates are kept as text rather than DateTime, so
 * their format is whatever the filling code writes; the tests read them as dd/MM/yyyy HH:mm:ss.
 * StatusByCode turns a stored status code back into an AppointmentStatus through the Code
 * attribute on each member.
 */
using System;
using Renmera.Common;

namespace Renmera.Office.DataTransferObjects
{
    public class AppointmentDetails
    {
        /// <summary>
        /// The tests expect 0 here for the free slots listed under the AV status, since those
        /// entries have no booked appointment behind them.
        /// </summary>
        public int AppointmentId { get; set; }
        public string ClinicCode { get; set; }
        public string DoctorId { get; set; }
        public string DoctorFamilyName { get; set; }
        public string DoctorGivenName { get; set; }
        public string StartPoint { get; set; }
        public string EndPoint { get; set; }
        public string Notes { get; set; }
        public int PatientId { get; set; }
        public string PatientFamilyName { get; set; }
        public string PatientGivenName { get; set; }
        /// <summary>
        /// A stored code that matches no member still needs a value here; StatusByCode gives such
        /// codes (AppointmentStatus)(-1).
        /// </summary>
        public AppointmentStatus Status { get; set; }
        public string TypeDescription { get; set; }
        public int AppointmentTypeId { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// A plain char, so there is no empty value; the tests expect 'F' for a patient stored with
        /// GENDER 'F'.
        /// </summary>
        public char Gender { get; set; }
        public string AddressLineOne { get; set; }
        public string AddressLineTwo { get; set; }
        public string Subarb { get; set; }
        public string HomePostcode { get; set; }
        public string MailingAddressLineOne { get; set; }
        public string MailingAddressLineTwo { get; set; }
        public string MailingSubarb { get; set; }
        public string MailingPostcode { get; set; }
        public string HomePhone { get; set; }
        public string WorkPhone { get; set; }
        public string MobilePhone { get; set; }
        public string MedicareNumberExpirity { get; set; }
        public string Dob { get; set; }
        public string MedicareNumber { get; set; }
        public string EmailAddress { get; set; }
        public string NokName { get; set; }
        public string NokRelationship { get; set; }
        public string NokHomePhone { get; set; }
        public string NokWorkPhone { get; set; }
        public string NokMobile { get; set; }
        public string EmergContactName { get; set; }
        public string EmergContactHomePhone { get; set; }
        public string EmergContactWorkPhone { get; set; }
        public string EmergContactMobile { get; set; }
        /// <summary>
        /// Code1 to Code5 pair with CodeDesc1 to CodeDesc5 by their number, while FreeCode1 to
        /// FreeCode5 have no description beside them.
        /// </summary>
        public string Code1 { get; set; }
        public string CodeDesc1 { get; set; }
        public string Code2 { get; set; }
        public string CodeDesc2 { get; set; }
        public string Code3 { get; set; }
        public string CodeDesc3 { get; set; }
        public string Code4 { get; set; }
        public string CodeDesc4 { get; set; }
        public string Code5 { get; set; }
        public string CodeDesc5 { get; set; }
        public string FreeCode1 { get; set; }
        public string FreeCode2 { get; set; }
        public string FreeCode3 { get; set; }
        public string FreeCode4 { get; set; }
        public string FreeCode5 { get; set; }

        /// <summary>
        /// The status whose Code is the given code; (AppointmentStatus)(-1) for any other.
        /// </summary>
        public static AppointmentStatus StatusByCode(string code)
        {
            // Enum.GetValues gives the four members in order of their underlying value, so the
            // first member whose code matches is returned.
            foreach (AppointmentStatus status in Enum.GetValues(typeof(AppointmentStatus)))
            {
                // GetAttributeValue finds the member by its ToString name and reads its
                // CodeAttribute. The comparison is ordinal and case-sensitive, so "cu" matches
                // nothing.
                if (status.GetAttributeValue<CodeAttribute>().Value == code)
                {
                    return status;
                }
            }
            // -1 is no defined member, so a caller can tell an unknown code from every real
            // status; for example "XX" gives (AppointmentStatus)(-1), for which Enum.IsDefined is
            // false.
            return (AppointmentStatus)(-1);
        }
    }
}
