/*
 * Builds name, phone, type and discount metadata for a given set of parties. Type is first filled
 * with the raw party type number as text. It is then replaced with a resolved name wherever
 * GetPartyTypeNamesAsync supplies a non-blank one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using FastReport;
using FastReport.Export.Image;
using FastReport.Export.PdfSimple;
using FastReport.Utils;
using QRCoder;


namespace ObtaVex.Services
{
    public partial class ReportEngine : IReportEngine
    {
        private async Task<Dictionary<int, PartyMeta>> GetPartyMetaAsync(MasterDbContext masterCtx, List<int> partyIds)
        {
            // A null list is treated as empty, and non-positive and duplicate ids are dropped. Ids
            // with no matching party are simply absent from the result.
            var distinctPartyIds = partyIds?.Where(id => id > 0).Distinct().ToList() ?? new List<int>();
            if (distinctPartyIds.Count == 0)
            {
                return new Dictionary<int, PartyMeta>();
            }

            var parties = await masterCtx.Parties
                .AsNoTracking()
                .Where(p => distinctPartyIds.Contains(p.Id))
                .ToListAsync();

            var meta = parties.ToDictionary(
                p => p.Id,
                p => new PartyMeta
                {
                    Name = p.Name ?? string.Empty,
                    Phone = BuildPartyPhone(p.Mobile, p.Phone, p.Phone1, p.Phone2),
                    Type = p.PartyType?.ToString() ?? string.Empty,
                    Discount = p.Discount
                });

            // Only positive type ids are looked up, so a party type of 0 keeps its text "0".
            var partyTypeIds = parties
                .Where(p => p.PartyType.HasValue && p.PartyType.Value > 0)
                .Select(p => p.PartyType!.Value)
                .Distinct()
                .ToList();

            if (partyTypeIds.Count > 0)
            {
                var resolvedTypes = await GetPartyTypeNamesAsync(masterCtx, partyTypeIds);
                foreach (var party in parties)
                {
                    // Replacement needs a non-blank name. Type 3 starts as "3" and becomes the
                    // resolved name if one exists; otherwise it stays "3".
                    if (party.PartyType.HasValue && resolvedTypes.TryGetValue(party.PartyType.Value, out var typeName) && !string.IsNullOrWhiteSpace(typeName))
                    {
                        meta[party.Id].Type = typeName;
                    }
                }
            }

            return meta;
        }
    }
}
