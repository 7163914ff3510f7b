/*
 * Keeps the master-database table that links a supplier's printed product code, name and pack to a
 * local product, and provides lookups to find products from printed invoice text. All comparisons
 * go through Normalize, which keeps only uppercase letters and digits, and mappings store these
 * normalized keys so queries can compare them directly. A lookup tries the normalized supplier
 * code first, then the exact name-and-pack pair. Each public method opens and disposes its own
 * master context. GetMappings, FindMatch and SaveMapping run
 * PurchaseImportSchemaUpgrader.EnsureMasterUpToDate before touching mappings.
 * FindSmartProductSuggestion scores every active product in memory and returns the best match only
 * if it reaches 0.60.
 */
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

public sealed class SupplierProductMappingService
{
    private readonly IDatabaseManager _databaseManager;

    public SupplierProductMappingService(IDatabaseManager databaseManager)
    {
        _databaseManager = databaseManager;
    }

    /// <summary>
    /// Party and Product are loaded with each mapping. Rows are sorted by party name and then by
    /// printed product name.
    /// </summary>
    public IReadOnlyList<SupplierProductMapping> GetMappings(bool includeInactive = true)
    {
        using var db = _databaseManager.GetMasterContext();
        PurchaseImportSchemaUpgrader.EnsureMasterUpToDate(db);
        IQueryable<SupplierProductMapping> query = db.SupplierProductMappings.AsNoTracking()
            .Include(mapping => mapping.Party)
            .Include(mapping => mapping.Product);
        if (!includeInactive)
            query = query.Where(mapping => mapping.IsActive);
        return query.OrderBy(mapping => mapping.Party.Name)
            .ThenBy(mapping => mapping.PrintedProductName)
            .ToList();
    }

    /// <summary>
    /// Only active mappings of the given party are searched. With countUse set, the matched row's
    /// UseCount and LastUsedDate are updated and saved at once.
    /// </summary>
    public SupplierProductMapping? FindMatch(int partyId, string? supplierProductCode,
        string? printedProductName, string? printedPack, bool countUse = false)
    {
        using var db = _databaseManager.GetMasterContext();
        PurchaseImportSchemaUpgrader.EnsureMasterUpToDate(db);
        var code = Normalize(supplierProductCode);
        var name = Normalize(printedProductName);
        var pack = Normalize(printedPack);

        SupplierProductMapping? match = null;
        // An empty normalized code skips the code lookup, because an empty string would match
        // every mapping stored without a code.
        if (!string.IsNullOrEmpty(code))
        {
            match = db.SupplierProductMappings.FirstOrDefault(item =>
                item.PartyId == partyId && item.IsActive &&
                item.NormalizedProductCode == code);
        }
        // The name-and-pack lookup also runs when a code was given but found nothing. Empty name
        // or pack values match stored empty strings exactly.
        match ??= db.SupplierProductMappings.FirstOrDefault(item =>
            item.PartyId == partyId && item.IsActive &&
            item.NormalizedProductName == name &&
            item.NormalizedPack == pack);
        // The query is tracked, so changing the found entity and calling SaveChanges updates that
        // row.
        if (match != null && countUse)
        {
            match.UseCount++;
            match.LastUsedDate = DateTime.Now;
            db.SaveChanges();
        }
        return match;
    }

    /// <summary>
    /// All active products are loaded first, and Normalize then runs in memory on each of their
    /// fields.
    /// </summary>
    public Product? FindExactProduct(string? supplierCode, string? printedName,
        string? printedPack)
    {
        using var db = _databaseManager.GetMasterContext();
        var code = Normalize(supplierCode);
        var name = Normalize(printedName);
        var pack = Normalize(printedPack);
        var products = db.Products.AsNoTracking().Where(product => product.IsActive).ToList();

        if (!string.IsNullOrEmpty(code))
        {
            // A code can match a product's Barcode, Code or LegacyCode, and the first product in
            // list order wins.
            var byCode = products.FirstOrDefault(product =>
                Normalize(product.Barcode) == code ||
                Normalize(product.Code) == code ||
                Normalize(product.LegacyCode) == code);
            if (byCode != null) return byCode;
        }

        // An empty printed pack accepts a product with any pack; otherwise the normalized pack
        // must be equal.
        return products.FirstOrDefault(product =>
            Normalize(product.ItemName) == name &&
            (string.IsNullOrEmpty(pack) || Normalize(product.Pack) == pack));
    }

    public ProductHelpSuggestion? FindSmartProductSuggestion(string? printedName,
        string? printedPack)
    {
        var sourceName = Normalize(printedName);
        if (string.IsNullOrEmpty(sourceName)) return null;
        // Tokens come from the raw printed name, not the normalized one, so word breaks are kept.
        var sourceTokens = Tokenize(printedName);
        var sourcePack = Normalize(printedPack);

        using var db = _databaseManager.GetMasterContext();
        var candidates = db.Products.AsNoTracking().Where(product => product.IsActive)
            .Select(product => new { product.Id, product.ItemName, product.Pack }).ToList();
        var ranked = candidates.Select(product =>
        {
            var candidateName = Normalize(product.ItemName);
            var candidateTokens = Tokenize(product.ItemName);
            var score = CalculateProductSimilarity(sourceName, sourceTokens, sourcePack,
                candidateName, candidateTokens, Normalize(product.Pack));
            return new { product.Id, product.ItemName, Score = score };
        }).OrderByDescending(item => item.Score).ThenBy(item => item.ItemName).FirstOrDefault();
        if (ranked == null || ranked.Score < 0.60m) return null;

        var candidateNormalized = Normalize(ranked.ItemName);
        // The search text is the longest source token of three or more characters found in the
        // winner's normalized name. For example, "Amoxy 500 Cap" against "AMOXYCILLIN 500MG" gives
        // AMOXY and 500; CAP is not found, so the result is AMOXY. If no token qualifies, the full
        // item name is used.
        var searchText = sourceTokens
            .Where(token => token.Length >= 3 && candidateNormalized.Contains(token, StringComparison.Ordinal))
            .OrderByDescending(token => token.Length).FirstOrDefault();
        return new ProductHelpSuggestion(ranked.Id, searchText ?? ranked.ItemName, ranked.Score);
    }

    /// <summary>
    /// This is an upsert. An existing mapping is found by code, then by name and pack, whether
    /// active or not, and is reactivated and overwritten. The caller must pass a non-null printed
    /// name, because Trim is called on it directly.
    /// </summary>
    public SupplierProductMapping SaveMapping(int partyId, int productId,
        string? supplierProductCode, string? printedProductName, string? printedPack)
    {
        using var db = _databaseManager.GetMasterContext();
        PurchaseImportSchemaUpgrader.EnsureMasterUpToDate(db);
        var code = Normalize(supplierProductCode);
        var name = Normalize(printedProductName);
        var pack = Normalize(printedPack);
        // The audit user is the session's current username, or the operating-system user when
        // there is no session.
        var user = UserAuthorization.Session?.CurrentUsername ?? Environment.UserName;

        var mapping = !string.IsNullOrEmpty(code)
            ? db.SupplierProductMappings.FirstOrDefault(item =>
                item.PartyId == partyId && item.NormalizedProductCode == code)
            : null;
        mapping ??= db.SupplierProductMappings.FirstOrDefault(item =>
            item.PartyId == partyId && item.NormalizedProductName == name &&
            item.NormalizedPack == pack);
        // CreatedBy and CreatedDate are set only on insert; later saves change only the Modified
        // fields.
        if (mapping == null)
        {
            mapping = new SupplierProductMapping
            {
                PartyId = partyId,
                CreatedBy = user,
                CreatedDate = DateTime.Now
            };
            db.SupplierProductMappings.Add(mapping);
        }

        mapping.SupplierProductCode = NullIfWhiteSpace(supplierProductCode);
        mapping.PrintedProductName = printedProductName!.Trim();
        mapping.PrintedPack = NullIfWhiteSpace(printedPack);
        mapping.NormalizedProductCode = code;
        mapping.NormalizedProductName = name;
        mapping.NormalizedPack = pack;
        mapping.ProductId = productId;
        mapping.IsActive = true;
        mapping.ModifiedBy = user;
        mapping.ModifiedDate = DateTime.Now;
        db.SaveChanges();
        return mapping;
    }

    /// <summary>
    /// Duplicate ids are removed, and an empty list returns before a context is opened. Ids with no
    /// row are skipped, and every reassigned mapping also becomes active.
    /// </summary>
    public void Reassign(IEnumerable<int> mappingIds, int productId)
    {
        var ids = mappingIds.Distinct().ToList();
        if (ids.Count == 0) return;
        using var db = _databaseManager.GetMasterContext();
        var user = UserAuthorization.Session?.CurrentUsername ?? Environment.UserName;
        foreach (var mapping in db.SupplierProductMappings.Where(mapping => ids.Contains(mapping.Id)).ToList())
        {
            mapping.ProductId = productId;
            mapping.IsActive = true;
            mapping.ModifiedBy = user;
            mapping.ModifiedDate = DateTime.Now;
        }
        db.SaveChanges();
    }

    /// <summary>
    /// Like Reassign, this updates only the rows that exist and records the audit user and time.
    /// </summary>
    public void SetActive(IEnumerable<int> mappingIds, bool active)
    {
        var ids = mappingIds.Distinct().ToList();
        if (ids.Count == 0) return;
        using var db = _databaseManager.GetMasterContext();
        var user = UserAuthorization.Session?.CurrentUsername ?? Environment.UserName;
        foreach (var mapping in db.SupplierProductMappings.Where(mapping => ids.Contains(mapping.Id)).ToList())
        {
            mapping.IsActive = active;
            mapping.ModifiedBy = user;
            mapping.ModifiedDate = DateTime.Now;
        }
        db.SaveChanges();
    }

    /// <summary>
    /// Trims, uppercases and drops everything that is not a letter or digit, so "Pack 10's" becomes
    /// "PACK10S". Null or whitespace input gives an empty string.
    /// </summary>
    public static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var chars = new StringBuilder(value.Length);
        foreach (var ch in value.Trim().ToUpperInvariant())
        {
            if (char.IsLetterOrDigit(ch)) chars.Append(ch);
        }
        return chars.ToString();
    }

    /// <summary>
    /// Only ASCII A–Z and 0–9 runs count as tokens. Tokens shorter than two characters are dropped
    /// and repeats removed, so "Para 500 mg x" gives PARA, 500 and MG.
    /// </summary>
    private static IReadOnlyList<string> Tokenize(string? value) =>
        Regex.Matches(value?.ToUpperInvariant() ?? string.Empty, @"[A-Z0-9]+")
            .Select(match => match.Value).Where(token => token.Length >= 2).Distinct(StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// An exact name scores 1.0, and a name where either side starts with the other scores 0.92.
    /// Any other case scores token coverage × 0.78, plus 0.12 if the first source token is found,
    /// capped at 0.90. A matching non-empty pack adds 0.08, capped at 1.0. Example: 2 of 3 tokens
    /// found, including the first, gives 0.52 + 0.12 = 0.64, or 0.72 with the same pack.
    /// </summary>
    private static decimal CalculateProductSimilarity(string sourceName,
        IReadOnlyList<string> sourceTokens, string sourcePack, string candidateName,
        IReadOnlyList<string> candidateTokens, string candidatePack)
    {
        decimal textScore;
        if (candidateName == sourceName) textScore = 1.0m;
        else if (candidateName.StartsWith(sourceName, StringComparison.Ordinal)
              || sourceName.StartsWith(candidateName, StringComparison.Ordinal)) textScore = 0.92m;
        else
        {
            // A source token counts if it equals a candidate token or appears anywhere inside the
            // normalized candidate name.
            var matched = sourceTokens.Count(token => candidateTokens.Contains(token, StringComparer.Ordinal)
                || candidateName.Contains(token, StringComparison.Ordinal));
            var coverage = sourceTokens.Count == 0 ? 0m :
                (decimal)matched / sourceTokens.Count;
            var prefix = sourceTokens.Count > 0
                && candidateName.Contains(sourceTokens[0], StringComparison.Ordinal)
                ? 0.12m : 0m;
            textScore = Math.Min(0.90m, coverage * 0.78m + prefix);
        }
        if (!string.IsNullOrEmpty(sourcePack) && sourcePack == candidatePack)
            textScore = Math.Min(1.0m, textScore + 0.08m);
        return textScore;
    }

    private static string? NullIfWhiteSpace(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

/// <summary>
/// The suggested product id, the text to search for, and the similarity score that picked the
/// product.
/// </summary>
public sealed record ProductHelpSuggestion(
    int ProductId,
    string SearchText,
    decimal Score);
