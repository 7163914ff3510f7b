/*
 * Builds display text for ledger balances, parties, products and stock batches. Each entity
 * overload returns empty for null, else passes its fields to the matching label builder. Label
 * builders use the name, or the code when the name is blank, and append a trimmed second part
 * after a comma. Batch labels also read a global inventory setting.
 */
using System.Collections.Generic;
using System;
using System.Windows;
using ObtaVex.Models;
using ObtaVex.Windows;

namespace ObtaVex.Services;

public static class MasterDisplayFormatService
{
    public static string FormatLedgerBalance(decimal amount)
    {
        // Zero gets a fixed string instead of going through culture-dependent N2 formatting.
        if (amount == 0)
            return "0.00 Dr";

        string suffix = amount >= 0 ? "Dr" : "Cr";
        // Shows the magnitude with two decimals and culture grouping, so -1234.5 becomes "1,234.50
        // Cr".
        return $"{Math.Abs(amount):N2} {suffix}";
    }

    public static string FormatLedgerBalanceAbsolute(decimal amount, bool isDebit)
    {
        // The sign of amount is ignored and isDebit alone picks the suffix: (-50, true) gives
        // "50.00 Dr". Zero still gives "0.00 Dr" even when isDebit is false.
        return FormatLedgerBalance(isDebit ? Math.Abs(amount) : -Math.Abs(amount));
    }

    public static bool IsLedgerBalanceProperty(string propertyName)
    {
        // Case-insensitive match; propertyName must not be null.
        return propertyName.Equals("ClosingBalance", StringComparison.OrdinalIgnoreCase)
               || propertyName.Equals("OpeningBalance", StringComparison.OrdinalIgnoreCase)
               || propertyName.Equals("TotalDebit", StringComparison.OrdinalIgnoreCase)
               || propertyName.Equals("TotalCredit", StringComparison.OrdinalIgnoreCase);
    }

    public static string FormatPartyLabel(string? name, string? cityName = null, string? code = null)
    {
        // Blank name with code "P01" and city "Pune" gives "P01, Pune". The city is dropped when
        // both name and code are blank.
        var display = string.IsNullOrWhiteSpace(name) ? code : name;
        if (string.IsNullOrWhiteSpace(display))
            return string.Empty;

        if (!string.IsNullOrWhiteSpace(cityName))
            return $"{display.Trim()}, {cityName.Trim()}";

        return display.Trim();
    }

    public static string FormatParty(Party? party)
    {
        if (party == null)
            return string.Empty;

        return FormatPartyLabel(party.Name, party.City?.Name, party.Code);
    }

    public static string FormatProductLabel(string? itemName, string? pack = null, string? code = null)
    {
        var display = string.IsNullOrWhiteSpace(itemName) ? code : itemName;
        if (string.IsNullOrWhiteSpace(display))
            return string.Empty;

        if (!string.IsNullOrWhiteSpace(pack))
            return $"{display.Trim()}, {pack.Trim()}";

        return display.Trim();
    }

    public static string FormatProduct(Product? product)
    {
        if (product == null)
            return string.Empty;

        return FormatProductLabel(product.ItemName, product.Pack, product.Code);
    }

    public static string FormatBatchLabel(string? batchNo, DateTime? expiryDate = null, decimal? mrp = null)
    {
        if (string.IsNullOrWhiteSpace(batchNo))
            return string.Empty;

        var parts = new List<string> { batchNo.Trim() };
        // Expiry appears only when the setting is on and a date exists. MRP appears only when
        // above zero, as in "B12, MRP 45.00".
        if (InventoryLabelSettings.ShowExpiry && expiryDate.HasValue)
            parts.Add(ExpiryDateService.ToDisplayString(expiryDate));
        if (mrp is > 0)
            parts.Add($"MRP {mrp.Value:N2}");

        return string.Join(", ", parts);
    }

    public static string FormatStockBatch(StockBatch? batch)
    {
        if (batch == null)
            return string.Empty;

        return FormatBatchLabel(batch.BatchNo, batch.ExpiryDate, batch.MRP);
    }

    public static string FormatLedgerAccountLabel(string? name, string? cityName = null, string? code = null)
    {
        return FormatPartyLabel(name, cityName, code);
    }
}
