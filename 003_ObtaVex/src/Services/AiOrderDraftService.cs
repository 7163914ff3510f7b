/*
 * Turns a JSON sales order proposal into an unsaved sales order draft envelope. It can do this by
 * exact, case-insensitive matching of party and product text against active master records
 * (MatchAsync). It can also build the draft from ids that staff picked after searching with
 * SearchPartiesAsync and SearchProductsAsync (PrepareReviewedDraftAsync). Every public method
 * first checks that the user may create sales orders, then opens and disposes its own master
 * context. Both draft paths price lines the same way, and a failed check returns a null draft with
 * a message.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.DTOs.EntryDrafts;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

public sealed record AiOrderMatch(TransactionEntryDraftEnvelope? Draft, string Message);
public sealed record AiPartyCandidate(int Id,string Code,string Name){public string Display=>Name+" ["+Code+"]";}

public sealed class AiOrderDraftService
{
    private readonly IDatabaseManager _database;
    public AiOrderDraftService(IDatabaseManager database){_database=database;}

    public async Task<AiOrderMatch> MatchAsync(string proposal, CancellationToken ct = default)
    {
        UserAuthorization.EnsureCanCreateTransactions("sales orders");
        // Invalid JSON, a missing "party" or "lines" property, or a non-string or non-array value
        // throws here instead of returning a message.
        using var json = JsonDocument.Parse(proposal);
        var partyText = json.RootElement.GetProperty("party").GetString()?.Trim() ?? "";
        var proposedLines = json.RootElement.GetProperty("lines").EnumerateArray().ToArray();
        // The line count is checked before the party, so a proposal with 31 lines is rejected even
        // if its party is fine.
        if (proposedLines.Length is 0 or > 30) return new(null, "The proposal must contain 1–30 order lines.");
        // This rejects a party text that is empty after trimming or longer than 200 characters.
        if (partyText is not { Length: > 0 and <= 200 }) return new(null, "AI did not identify an exact party. Choose it in Sales Order entry.");
        using var master = _database.GetMasterContext();
        var partyKey = partyText.ToLowerInvariant();
        // Take(3) is enough to tell zero, one and several matches apart. A party whose name equals
        // another party's code yields two rows and counts as "multiple".
        var parties = await master.Parties.AsNoTracking().Where(p=>p.IsActive && (p.Name.ToLower()==partyKey||p.Code.ToLower()==partyKey)).Take(3).ToListAsync(ct);
        if (parties.Count!=1) return new(null, $"Party “{partyText}” has {(parties.Count==0?"no":"multiple")} exact active matches.");
        var lines = new List<TransactionEntryDraftItemLine>();
        foreach (var raw in proposedLines)
        {
            var text = raw.GetProperty("product").GetString()?.Trim() ?? "";
            var pack = raw.GetProperty("pack").GetString()?.Trim() ?? "";
            // GetDecimal throws if quantity is not a JSON number; the range check below then
            // bounds it to (0, 100000].
            var quantity = raw.GetProperty("quantity").GetDecimal();
            if (text is not {Length:> 0 and <=200} || pack.Length > 50 || quantity <= 0 || quantity > 100000)
                return new(null, $"Line {lines.Count+1} has an unclear product, pack or quantity.");
            var key = text.ToLowerInvariant(); var packKey = pack.ToLowerInvariant();
            // An empty pack matches any pack, so a product sold in two packs gives two rows and
            // rejects the line. A product with a null Pack matches only when the pack is empty.
            var products = await master.Products.AsNoTracking().Include(p=>p.Tax)
                .Where(p=>p.IsActive && (p.ItemName.ToLower()==key||p.Code.ToLower()==key) && (packKey==""||(p.Pack!=null && p.Pack.ToLower()==packKey))).Take(3).ToListAsync(ct);
            // The first unmatched line aborts the whole proposal; no partial draft is returned.
            if (products.Count!=1) return new(null, $"Line {lines.Count+1}: “{text}” / “{pack}” has {(products.Count==0?"no":"multiple")} exact active catalog matches. Open Sales Order entry and choose the correct item manually.");
            var p = products[0];
            // Only the quantity comes from the proposal. The rate is SaleRate1, GST is the product
            // tax rate or 0 without a tax, and SerialNo is 1-based in proposal order.
            lines.Add(new TransactionEntryDraftItemLine{SerialNo=lines.Count+1,ProductId=p.Id,Pack=p.Pack,Qty=quantity,ConversionFactor=1,Rate=p.SaleRate1,SaleRate1=p.SaleRate1,Mrp=p.Mrp,GSTRate=p.Tax?.Rate??0});
        }
        var d = new SalesOrderEntryDraftPayload{Source="AI-Text",OrderNoText="(Auto)",OrderDateText=DateEntryService.ToDisplayString(DateTime.Today),PartyId=parties[0].Id,PartyDisplayName=parties[0].Name,
            Remarks="AI text proposal — verify every party, product, pack, qty, rate and tax before saving.",Items=lines};
        // The payload is wrapped as a "SalesOrder" draft for the current user and the active
        // financial year; nothing is saved to the database.
        var env = TransactionEntryDraftService.CreateEnvelope(TransactionEntryDraftService.ResolveUsername(), _database.ActiveFinancialYearId, "SalesOrder","Review AI Sales Order",false,0,
            new TransactionEntryDraftSummary{PartyName=parties[0].Name,ItemCount=lines.Count},d);
        return new(env,$"Exact catalog match: {parties[0].Name}; {lines.Count} line(s). This is not saved. Inspect all values in Sales Order entry before saving.");
    }

    /// <summary>
    /// Returns up to 15 active parties whose name or code contains the search text
    /// case-insensitively, ordered by name. Input shorter than 2 characters throws through
    /// SearchPattern.
    /// </summary>
    public async Task<IReadOnlyList<AiPartyCandidate>> SearchPartiesAsync(string search, CancellationToken ct=default)
    {
        UserAuthorization.EnsureCanCreateTransactions("sales orders");
        var pattern = SearchPattern(search);
        using var master=_database.GetMasterContext();
        return await master.Parties.AsNoTracking()
            .Where(p=>p.IsActive&&(EF.Functions.ILike(p.Name,pattern,"\\")||EF.Functions.ILike(p.Code,pattern,"\\")))
            .OrderBy(p=>p.Name).Select(p=>new AiPartyCandidate(p.Id,p.Code,p.Name)).Take(15).ToListAsync(ct);
    }

    /// <summary>
    /// Same rules as the party search; products are ordered by name then pack, with a null pack
    /// shown as "".
    /// </summary>
    public async Task<IReadOnlyList<AiProductCandidate>> SearchProductsAsync(string search, CancellationToken ct=default)
    {
        UserAuthorization.EnsureCanCreateTransactions("sales orders");
        var pattern = SearchPattern(search);
        using var master=_database.GetMasterContext();
        return await master.Products.AsNoTracking()
            .Where(p=>p.IsActive&&(EF.Functions.ILike(p.ItemName,pattern,"\\")||EF.Functions.ILike(p.Code,pattern,"\\")))
            .OrderBy(p=>p.ItemName).ThenBy(p=>p.Pack).Select(p=>new AiProductCandidate(p.Id,p.Code,p.ItemName,p.Pack??"")).Take(15).ToListAsync(ct);
    }
    public async Task<AiOrderMatch> PrepareReviewedDraftAsync(int partyId,IReadOnlyList<AiConfirmedLine> confirmed,CancellationToken ct=default)
    {
        UserAuthorization.EnsureCanCreateTransactions("sales orders");
        // Bad input returns a message instead of throwing; the same product may appear on several
        // lines.
        if(partyId<=0||confirmed.Count is<1or>30||confirmed.Any(x=>x.ProductId<=0||x.Quantity<=0||x.Quantity>100000))return new(null,"Select a party and 1–30 valid product/quantity lines.");
        using var master=_database.GetMasterContext();
        var party=await master.Parties.AsNoTracking().FirstOrDefaultAsync(p=>p.Id==partyId&&p.IsActive,ct);
        if(party==null)return new(null,"The selected party is no longer active.");
        // Ids are de-duplicated, so the count check below compares unique ids with the active
        // products found, and any inactive or unknown id fails it.
        var ids=confirmed.Select(x=>x.ProductId).Distinct().ToArray();
        var products=await master.Products.AsNoTracking().Include(p=>p.Tax).Where(p=>ids.Contains(p.Id)&&p.IsActive).ToDictionaryAsync(p=>p.Id,ct);
        if(products.Count!=ids.Length)return new(null,"A selected product is no longer active.");
        // The dictionary lookup cannot miss after that check; SerialNo follows the order staff
        // confirmed.
        var lines=confirmed.Select((line,i)=>{var p=products[line.ProductId];return new TransactionEntryDraftItemLine{SerialNo=i+1,ProductId=p.Id,Pack=p.Pack,Qty=line.Quantity,ConversionFactor=1,Rate=p.SaleRate1,SaleRate1=p.SaleRate1,Mrp=p.Mrp,GSTRate=p.Tax?.Rate??0};}).ToList();
        var d=new SalesOrderEntryDraftPayload{Source="AI-Text",OrderNoText="(Auto)",OrderDateText=DateEntryService.ToDisplayString(DateTime.Today),PartyId=party.Id,PartyDisplayName=party.Name,
            Remarks="AI text proposal — staff selected catalog matches; check qty, rate and tax before saving.",Items=lines};
        var env=TransactionEntryDraftService.CreateEnvelope(TransactionEntryDraftService.ResolveUsername(),_database.ActiveFinancialYearId,"SalesOrder","Review AI Sales Order",false,0,
            new TransactionEntryDraftSummary{PartyName=party.Name,ItemCount=lines.Count},d);
        return new(env,$"Staff selected {party.Name} and {lines.Count} product line(s). Not saved yet.");
    }

    /// <summary>
    /// Backslash is escaped first so the escapes added for % and _ are not doubled; for example,
    /// "50%_x" becomes "%50\%\_x%", which matches the literal text anywhere in the field.
    /// </summary>
    private static string SearchPattern(string search){var text=(search??"").Trim();if(text is not{Length:>=2 and<=120})throw new ArgumentException("Enter 2–120 characters to find a party or product.");return "%"+text.Replace("\\","\\\\").Replace("%","\\%").Replace("_","\\_")+"%";}
}
