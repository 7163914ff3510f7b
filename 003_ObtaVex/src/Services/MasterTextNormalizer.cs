/*
 * Trims and upper-cases master-record text in place so stored values are consistent. Required
 * fields turn blank input into an empty string, and optional fields turn it into null. ApplyParty
 * and ApplyCity pass each property through one of the two helpers.
 */
namespace ObtaVex.Services
{
    using ObtaVex.Models;

    public static class MasterTextNormalizer
    {
        /// <summary>
        /// Example: "  ab12 " becomes "AB12", while null, "" or "   " become string.Empty, so the
        /// result is never null.
        /// </summary>
        public static string ToUpperRequired(string value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? string.Empty
                : value.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Trims and upper-cases the same way, but blank input gives null, so optional fields stay
        /// unset instead of holding empty text.
        /// </summary>
        public static string? ToUpperOrNull(string? value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? null
                : value.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Code and Name are handled as required and always end up non-null; every other listed
        /// field becomes null when it is blank.
        /// </summary>
        public static void ApplyParty(Party party)
        {
            party.Code = ToUpperRequired(party.Code)!;
            party.ReferenceNumber = ToUpperOrNull(party.ReferenceNumber);
            party.Name = ToUpperRequired(party.Name)!;
            party.PrintName = ToUpperOrNull(party.PrintName);
            party.AddressLine1 = ToUpperOrNull(party.AddressLine1);
            party.AddressLine2 = ToUpperOrNull(party.AddressLine2);
            party.AddressLine3 = ToUpperOrNull(party.AddressLine3);
            party.Address = ToUpperOrNull(party.Address);
            party.PinCode = ToUpperOrNull(party.PinCode);
            party.GSTIN = ToUpperOrNull(party.GSTIN);
            party.DrugLicenseNumber = ToUpperOrNull(party.DrugLicenseNumber);
            party.PanNumber = ToUpperOrNull(party.PanNumber);
            party.AadhaarNumber = ToUpperOrNull(party.AadhaarNumber);
            party.Phone = ToUpperOrNull(party.Phone);
            party.Description = ToUpperOrNull(party.Description);
        }

        public static void ApplyCity(City city)
        {
            city.Code = ToUpperRequired(city.Code)!;
            city.Name = ToUpperRequired(city.Name)!;
            city.Pincode = ToUpperOrNull(city.Pincode);
            city.Description = ToUpperOrNull(city.Description);
        }

    }
}
