/*
 * Holds one party's id, code, name and city with two ordering numbers; the strings default to
 * empty rather than null.
 */
using ObtaVex.Data;
using ObtaVex.Models;
using Npgsql;

namespace ObtaVex.Services
{
    public sealed class PartySequenceRow
    {
        public int PartyId { get; init; }
        public string Code { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public string CityName { get; init; } = string.Empty;
        /// <summary>
        /// Only DisplayOrder and Seq can change after construction; the identity fields above are
        /// init-only.
        /// </summary>
        public int DisplayOrder { get; set; }
        public int Seq { get; set; }
    }
}
