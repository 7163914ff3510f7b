using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Enums;

namespace ObtaVex.Services;

/// <summary>
/// Adds the standard levy types (bill discount, freight, TCS, TDS, notes, adjustment) that the
/// entry screens and postings look up by code.
/// </summary>
public static class LevyTypeSeedService
{
    private static readonly (string Code, string Name, LevyEffect Effect, LevySign Sign, LevyDocumentScope AppliesTo, int Order)[] Defaults =
    [
        (LevyTypeCodes.BillDiscount, "Bill Discount", LevyEffect.BeforeGst, LevySign.Subtract, LevyDocumentScope.Both, 10),
        (LevyTypeCodes.Freight, "Freight", LevyEffect.BeforeGst, LevySign.Add, LevyDocumentScope.Both, 20),
        (LevyTypeCodes.Tcs, "TCS", LevyEffect.AfterGst, LevySign.Add, LevyDocumentScope.Both, 30),
        (LevyTypeCodes.Tds, "TDS", LevyEffect.AfterGst, LevySign.Subtract, LevyDocumentScope.Both, 35),
        (LevyTypeCodes.CreditNote, "Credit Note", LevyEffect.AfterGst, LevySign.Subtract, LevyDocumentScope.Sales, 40),
        (LevyTypeCodes.DebitNote, "Debit Note", LevyEffect.AfterGst, LevySign.Add, LevyDocumentScope.Sales, 45),
        (LevyTypeCodes.SupplierCreditNote, "Supplier Credit Note", LevyEffect.AfterGst, LevySign.Subtract, LevyDocumentScope.Purchase, 46),
        (LevyTypeCodes.SupplierDebitNote, "Supplier Debit Note", LevyEffect.AfterGst, LevySign.Add, LevyDocumentScope.Purchase, 47),
        (LevyTypeCodes.Adjustment, "Adjustment", LevyEffect.AfterGst, LevySign.Add, LevyDocumentScope.Both, 50)
    ];

    /// <summary>
    /// Inserts each standard levy type whose code is missing. Existing rows, edited or not, are
    /// left as they are.
    /// </summary>
    public static void EnsureDefaults(MasterDbContext db)
    {
        var existing = db.LevyTypes.AsNoTracking()
            .Select(t => t.Code)
            .ToList()
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var added = false;
        foreach (var seed in Defaults)
        {
            if (existing.Contains(seed.Code))
                continue;

            db.LevyTypes.Add(new LevyType
            {
                Code = seed.Code,
                Name = seed.Name,
                Effect = seed.Effect,
                Sign = seed.Sign,
                CalculationMode = LevyCalculationMode.FixedAmount,
                AppliesTo = seed.AppliesTo,
                DisplayOrder = seed.Order,
                ShowOnEntryByDefault = true,
                IsActive = true
            });
            added = true;
        }

        if (added)
            db.SaveChanges();
    }
}
