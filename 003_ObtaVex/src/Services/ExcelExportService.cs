/*
 * Writes master data and arbitrary object lists to single-sheet Excel workbooks, and applies bulk
 * changes to product sale rates. The product and party exports each open their own master context
 * from the injected database manager and load only active rows with their related lookups. Both
 * export paths put bold, light-grey headers in row 1 and data from row 2, then auto-fit the
 * columns and save to the given path. The reflection exports pass every cell through
 * WriteCellValue, which applies ledger-balance and expiry formatting before plain type handling.
 * Rate updates go through matching read, compute and write helpers and are saved with a single
 * SaveChangesAsync.
 */
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>
/// Service for exporting data to Excel files.
/// </summary>
public class ExcelExportService
{
    /// <summary>
    /// Source of the master database contexts; each method that touches data opens a fresh context
    /// and disposes it before returning.
    /// </summary>
    private readonly IDatabaseManager _databaseManager;

    /// <summary>
    /// Initializes a new instance of the <see cref="ExcelExportService"/> class.
    /// </summary>
    public ExcelExportService(IDatabaseManager databaseManager)
    {
        // A null manager is rejected here, so the methods never have to check it.
        _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
    }

    /// <summary>
    /// Exports Product Master data to Excel.
    /// </summary>
    public async Task<string> ExportProductMaster(string outputPath)
    {
        // The `using` disposes the context when the method ends, after the query has already been
        // materialised.
        using var masterCtx = _databaseManager.GetMasterContext();
        // The three Includes let the loop read division, group and HSN names without further
        // queries; if a relation is missing, its column gets empty text.
        var products = await masterCtx.Products
            .Include(p => p.CompanyDivision)
            .Include(p => p.ItemGroup)
            .Include(p => p.HSN)
            .Where(p => p.IsActive)
            .ToListAsync();

        using var workbook = new XLWorkbook();
        var worksheet = workbook.Worksheets.Add("Products");

        // Header row
        worksheet.Cell(1, 1).Value = "Code";
        worksheet.Cell(1, 2).Value = "Item Name";
        worksheet.Cell(1, 3).Value = "Pack";
        worksheet.Cell(1, 4).Value = "Company";
        worksheet.Cell(1, 5).Value = "Group";
        worksheet.Cell(1, 6).Value = "HSN";
        worksheet.Cell(1, 7).Value = "MRP";
        worksheet.Cell(1, 8).Value = "Purchase Rate";
        worksheet.Cell(1, 9).Value = "Sale Rate 1";
        worksheet.Cell(1, 10).Value = "Sale Rate 2";
        worksheet.Cell(1, 11).Value = "Sale Rate 3";
        worksheet.Cell(1, 12).Value = "Sale Rate 4";
        worksheet.Cell(1, 13).Value = "Closing Qty";
        worksheet.Cell(1, 14).Value = "Min Stock";
        worksheet.Cell(1, 15).Value = "Max Stock";

        // Style header
        var headerRange = worksheet.Range(1, 1, 1, 15);
        headerRange.Style.Font.Bold = true;
        headerRange.Style.Fill.BackgroundColor = XLColor.LightGray;

        // Data rows
        for (int i = 0; i < products.Count; i++)
        {
            // Data starts at row 2 because row 1 holds the headers, so product i lands on row i +
            // 2.
            var row = i + 2;
            var product = products[i];
            worksheet.Cell(row, 1).Value = product.Code;
            worksheet.Cell(row, 2).Value = product.ItemName;
            worksheet.Cell(row, 3).Value = product.Pack ?? string.Empty;
            worksheet.Cell(row, 4).Value = product.CompanyDivision?.Name ?? string.Empty;
            worksheet.Cell(row, 5).Value = product.ItemGroup?.Name ?? string.Empty;
            worksheet.Cell(row, 6).Value = product.HSN?.Code ?? string.Empty;
            // Decimal amounts are cast to double so the cells are stored as numbers rather than
            // text.
            worksheet.Cell(row, 7).Value = (double)product.Mrp;
            worksheet.Cell(row, 8).Value = (double)product.PurchaseRate;
            worksheet.Cell(row, 9).Value = (double)product.SaleRate1;
            worksheet.Cell(row, 10).Value = (double)product.SaleRate2;
            worksheet.Cell(row, 11).Value = (double)product.SaleRate3;
            worksheet.Cell(row, 12).Value = (double)product.SaleRate4;
            worksheet.Cell(row, 13).Value = (double)product.ClosingQty;
            worksheet.Cell(row, 14).Value = (double)product.MinStock;
            worksheet.Cell(row, 15).Value = (double)product.MaxStock;
        }

        worksheet.Columns().AdjustToContents();
        // SaveAs writes to the path it is given; the same path is returned so callers can chain on
        // it.
        workbook.SaveAs(outputPath);

        return outputPath;
    }

    /// <summary>
    /// Exports Party Master data to Excel.
    /// </summary>
    public async Task<string> ExportPartyMaster(string outputPath)
    {
        using var masterCtx = _databaseManager.GetMasterContext();
        // Only active parties are exported; State and City are loaded eagerly for the name
        // columns.
        var parties = await masterCtx.Parties
            .Include(p => p.State)
            .Include(p => p.City)
            .Where(p => p.IsActive)
            .ToListAsync();

        using var workbook = new XLWorkbook();
        var worksheet = workbook.Worksheets.Add("Parties");

        // Header row
        worksheet.Cell(1, 1).Value = "Code";
        worksheet.Cell(1, 2).Value = "Name";
        worksheet.Cell(1, 3).Value = "Address";
        worksheet.Cell(1, 4).Value = "City";
        worksheet.Cell(1, 5).Value = "State";
        worksheet.Cell(1, 6).Value = "Phone";
        worksheet.Cell(1, 7).Value = "GSTIN";
        worksheet.Cell(1, 8).Value = "Drug License";
        worksheet.Cell(1, 9).Value = "Opening Balance";
        worksheet.Cell(1, 10).Value = "Closing Balance";

        // Style header
        var headerRange = worksheet.Range(1, 1, 1, 10);
        headerRange.Style.Font.Bold = true;
        headerRange.Style.Fill.BackgroundColor = XLColor.LightGray;

        // Data rows
        for (int i = 0; i < parties.Count; i++)
        {
            var row = i + 2;
            var party = parties[i];
            worksheet.Cell(row, 1).Value = party.Code;
            worksheet.Cell(row, 2).Value = party.Name;
            worksheet.Cell(row, 3).Value = party.AddressLine1 ?? string.Empty;
            worksheet.Cell(row, 4).Value = party.City?.Name ?? string.Empty;
            worksheet.Cell(row, 5).Value = party.State?.Name ?? string.Empty;
            worksheet.Cell(row, 6).Value = party.Phone ?? string.Empty;
            worksheet.Cell(row, 7).Value = party.GSTIN ?? string.Empty;
            worksheet.Cell(row, 8).Value = party.DrugLicenseNumber ?? string.Empty;
            // Balances go through the shared ledger formatter rather than being written as raw
            // numbers, matching how WriteCellValue treats ledger-balance properties.
            worksheet.Cell(row, 9).Value = MasterDisplayFormatService.FormatLedgerBalance(party.OpeningBalance);
            worksheet.Cell(row, 10).Value = MasterDisplayFormatService.FormatLedgerBalance(party.ClosingBalance);
        }

        worksheet.Columns().AdjustToContents();
        workbook.SaveAs(outputPath);

        return outputPath;
    }

    /// <summary>
    /// Generic method to export any list to Excel using reflection.
    /// </summary>
    public string ExportToExcel<T>(IEnumerable<T> data, string sheetName, string outputPath) where T : class
    {
        using var workbook = new XLWorkbook();
        var worksheet = workbook.Worksheets.Add(sheetName);

        // Columns come only from properties whose type is primitive, string, decimal, DateTime or
        // any Nullable<T>; properties of other reference types, such as navigation objects, are
        // left out.
        var properties = typeof(T).GetProperties()
            .Where(p => p.PropertyType.IsPrimitive || p.PropertyType == typeof(string) || p.PropertyType == typeof(decimal) || p.PropertyType == typeof(DateTime) || p.PropertyType == typeof(DateTime?) || Nullable.GetUnderlyingType(p.PropertyType) != null)
            .ToList();

        // Header row
        for (int i = 0; i < properties.Count; i++)
        {
            // Header text comes from the property name split at capitals, e.g. "ClosingQty"
            // becomes "Closing Qty".
            worksheet.Cell(1, i + 1).Value = FormatPropertyName(properties[i].Name);
        }

        // Style header
        var headerRange = worksheet.Range(1, 1, 1, properties.Count);
        headerRange.Style.Font.Bold = true;
        headerRange.Style.Fill.BackgroundColor = XLColor.LightGray;

        // Data rows
        var items = data.ToList();
        for (int i = 0; i < items.Count; i++)
        {
            for (int j = 0; j < properties.Count; j++)
            {
                var value = properties[j].GetValue(items[i]);
                var cell = worksheet.Cell(i + 2, j + 1);
                // The property name and the row object are passed along so WriteCellValue can
                // choose special formatting by name.
                WriteCellValue(cell, value, properties[j].Name, items[i]);
            }
        }

        worksheet.Columns().AdjustToContents();
        workbook.SaveAs(outputPath);

        return outputPath;
    }

    /// <summary>
    /// Export a non-generic list to Excel using reflection (for dynamic columns).
    /// </summary>
    public string ExportToExcel(IEnumerable<object> data, Type itemType, string sheetName, string outputPath)
    {
        using var workbook = new XLWorkbook();
        var worksheet = workbook.Worksheets.Add(sheetName);

        // Properties are taken from the supplied type rather than from each item, so every item
        // must be an instance of itemType or the reflection GetValue call fails.
        var properties = itemType.GetProperties()
            .Where(p => p.PropertyType.IsPrimitive || p.PropertyType == typeof(string) || p.PropertyType == typeof(decimal) || p.PropertyType == typeof(DateTime) || p.PropertyType == typeof(DateTime?) || Nullable.GetUnderlyingType(p.PropertyType) != null)
            .ToList();

        for (int i = 0; i < properties.Count; i++)
        {
            worksheet.Cell(1, i + 1).Value = FormatPropertyName(properties[i].Name);
        }

        var headerRange = worksheet.Range(1, 1, 1, properties.Count);
        headerRange.Style.Font.Bold = true;
        headerRange.Style.Fill.BackgroundColor = XLColor.LightGray;

        var items = data.ToList();
        for (int i = 0; i < items.Count; i++)
        {
            for (int j = 0; j < properties.Count; j++)
            {
                var value = properties[j].GetValue(items[i]);
                var cell = worksheet.Cell(i + 2, j + 1);
                WriteCellValue(cell, value, properties[j].Name, items[i]);
            }
        }

        worksheet.Columns().AdjustToContents();
        workbook.SaveAs(outputPath);

        return outputPath;
    }

    /// <summary>
    /// The checks run in a fixed order: null, then ledger-balance decimals, then expiry properties,
    /// then plain type handling. Because of this order, a balance decimal is never written as a
    /// number, and an expiry field is always written as display text.
    /// </summary>
    private static void WriteCellValue(IXLCell cell, object? value, string? propertyName = null, object? row = null)
    {
        if (value == null)
        {
            cell.Value = string.Empty;
            return;
        }

        // Applies only to decimals whose property name the formatter recognises as a ledger
        // balance; other decimals fall through to the numeric case.
        if (value is decimal decimalValue && propertyName != null && MasterDisplayFormatService.IsLedgerBalanceProperty(propertyName))
        {
            cell.Value = MasterDisplayFormatService.FormatLedgerBalance(decimalValue);
            return;
        }

        // Expiry handling is chosen by property name, whatever the value's type. A boxed DateTime?
        // arrives as a DateTime and takes the first branch, while any other type becomes null
        // through the `as` cast.
        if (propertyName != null && ExpiryDateService.IsExpiryProperty(propertyName))
        {
            if (value is DateTime dt)
                cell.Value = ExpiryDateService.ToDisplayString((DateTime?)dt);
            else
                cell.Value = ExpiryDateService.ToDisplayString(value as DateTime?);
            return;
        }

        // Decimal, DateTime, int and double are stored as native cell values. Booleans become
        // "Yes"/"No", and any other type, such as long or char, is written as its ToString text.
        switch (value)
        {
            case decimal decimalVal:
                cell.Value = (double)decimalVal;
                break;
            case DateTime dateVal:
                cell.Value = dateVal;
                break;
            case int intVal:
                cell.Value = intVal;
                break;
            case double doubleVal:
                cell.Value = doubleVal;
                break;
            case bool boolVal:
                cell.Value = boolVal ? "Yes" : "No";
                break;
            default:
                cell.Value = value.ToString();
                break;
        }
    }

    /// <summary>
    /// Export stock summary data to Excel.
    /// </summary>
    public string ExportStockSummary(List<StockSummaryRow> data, string outputPath)
    {
        // Reuses the generic reflection export, so the columns follow StockSummaryRow's eligible
        // properties in reflection order.
        return ExportToExcel(data, "Stock Summary", outputPath);
    }

    /// <summary>
    /// Performs bulk rate update on specified products.
    /// </summary>
    public async Task<int> BulkUpdateRates(RateUpdateRequest request)
    {
        // An empty or null id list is rejected before any database access.
        if (request.ProductIds == null || request.ProductIds.Count == 0)
            throw new ArgumentException("No products specified for rate update.");

        using var masterCtx = _databaseManager.GetMasterContext();
        // Contains is used as a set filter: ids with no matching product are skipped and duplicate
        // ids match once. Unlike the exports, this query has no IsActive filter.
        var products = await masterCtx.Products
            .Where(p => request.ProductIds.Contains(p.Id))
            .ToListAsync();

        foreach (var product in products)
        {
            // Reading and writing use the same rate type, so each product's chosen rate is updated
            // from its own current value.
            var currentRate = GetRateByType(product, request.TargetRateType);
            var newRate = CalculateNewRate(currentRate, request.Mode, request.Value);

            SetRateByType(product, request.TargetRateType, newRate);
            // ModifiedDate is stamped with local time on every product that was loaded, even if
            // the computed rate did not change.
            product.ModifiedDate = DateTime.Now;
        }

        // One SaveChangesAsync call persists all loaded products together.
        await masterCtx.SaveChangesAsync();
        // Returns the number of products found, which can be lower than the number of ids
        // requested.
        return products.Count;
    }

    /// <summary>
    /// An unrecognised rate type falls back to SaleRate1, which matches SetRateByType's default, so
    /// reading and writing still target the same field.
    /// </summary>
    private static decimal GetRateByType(Product product, RateType rateType) => rateType switch
    {
        RateType.SaleRate1 => product.SaleRate1,
        RateType.SaleRate2 => product.SaleRate2,
        RateType.SaleRate3 => product.SaleRate3,
        RateType.SaleRate4 => product.SaleRate4,
        _ => product.SaleRate1
    };

    private static void SetRateByType(Product product, RateType rateType, decimal value)
    {
        switch (rateType)
        {
            case RateType.SaleRate1: product.SaleRate1 = value; break;
            case RateType.SaleRate2: product.SaleRate2 = value; break;
            case RateType.SaleRate3: product.SaleRate3 = value; break;
            case RateType.SaleRate4: product.SaleRate4 = value; break;
            default: product.SaleRate1 = value; break;
        }
    }

    /// <summary>
    /// Worked example: with a current rate of 200, PercentageIncrease with value 10 gives 200 ×
    /// 1.10 = 220, which is then passed through DecimalPrecision.Rate. AbsoluteDecrease is floored
    /// at zero, so 5 minus 8 gives Math.Max(0, -3) = 0. PercentageDecrease has no floor, so 150
    /// percent off 100 gives -50. An unknown mode returns the current rate unchanged, without going
    /// through Rate.
    /// </summary>
    private static decimal CalculateNewRate(decimal currentRate, RateUpdateMode mode, decimal value)
    {
        return mode switch
        {
            RateUpdateMode.PercentageIncrease => DecimalPrecision.Rate(currentRate * (1 + value / 100)),
            RateUpdateMode.PercentageDecrease => DecimalPrecision.Rate(currentRate * (1 - value / 100)),
            RateUpdateMode.AbsoluteSet => DecimalPrecision.Rate(value),
            RateUpdateMode.AbsoluteIncrease => DecimalPrecision.Rate(currentRate + value),
            RateUpdateMode.AbsoluteDecrease => DecimalPrecision.Rate(Math.Max(0, currentRate - value)),
            _ => currentRate
        };
    }

    /// <summary>
    /// A space goes before every uppercase letter except the first. "SaleRate1" becomes "Sale
    /// Rate1" (digits are not split), and "GSTIN" becomes "G S T I N".
    /// </summary>
    private static string FormatPropertyName(string propertyName)
    {
        // Insert space before capital letters
        var result = new System.Text.StringBuilder();
        foreach (char c in propertyName)
        {
            if (char.IsUpper(c) && result.Length > 0)
                result.Append(' ');
            result.Append(c);
        }
        return result.ToString();
    }
}
