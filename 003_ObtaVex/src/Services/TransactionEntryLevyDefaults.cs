using System;
using System.Collections.Generic;
using ObtaVex.Models.Enums;

namespace ObtaVex.Services;

/// <summary>
/// Shared levy column defaults and code sets for transaction entry screens.
/// </summary>
public static class TransactionEntryLevyDefaults
{
    /// <summary>Levy codes visible by default on sales entry screens.</summary>
    public static readonly HashSet<string> SalesLevyCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        "BILL_DISC",
        "FREIGHT",
        "TCS",
        "CREDIT_NOTE",
        "ADJ"
    };

    /// <summary>Levy codes visible by default on purchase entry screens.</summary>
    public static readonly HashSet<string> PurchaseLevyCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        "BILL_DISC",
        "FREIGHT",
        "TCS",
        "SUPPLIER_CREDIT_NOTE",
        "SUPPLIER_DEBIT_NOTE",
        "ADJ"
    };

    /// <summary>Resolves sales vs purchase levy scope for a transaction screen.</summary>
    public static LevyDocumentScope ResolveDocumentScope(string screenKey)
    {
        var profile = TransactionEntryScreenRegistry.ResolveProfile(screenKey);
        // Only the four purchase profiles map to Purchase; every other profile, including any not
        // listed, defaults to Sales.
        return profile is TransactionEntryProfile.PurchaseInvoice
            or TransactionEntryProfile.PurchaseReturn
            or TransactionEntryProfile.PurchaseReturnChallan
            or TransactionEntryProfile.PurchaseOrder
                ? LevyDocumentScope.Purchase
                : LevyDocumentScope.Sales;
    }

    /// <summary>True when the footer uses the fixed right-hand levy grid.</summary>
    public static bool UsesLevyFooterGrid(string screenKey)
    {
        var profile = TransactionEntryScreenRegistry.ResolveProfile(screenKey);
        // Profiles not listed here use the other footer layout, so a new profile must be added
        // explicitly.
        return profile is TransactionEntryProfile.PurchaseInvoice
            or TransactionEntryProfile.PurchaseReturn
            or TransactionEntryProfile.PurchaseReturnChallan
            or TransactionEntryProfile.PurchaseOrder
            or TransactionEntryProfile.SalesInvoice
            or TransactionEntryProfile.SalesChallan
            or TransactionEntryProfile.SalesReturn
            or TransactionEntryProfile.SalesOrder
            or TransactionEntryProfile.SalesReturnChallan;
    }

    /// <summary>Returns default visible levy codes for a transaction screen.</summary>
    public static HashSet<string> GetDefaultVisibleLevyCodes(string screenKey)
    {
        var profile = TransactionEntryScreenRegistry.ResolveProfile(screenKey);
        // The shared set instances are returned, not copies, so a caller that changes the result
        // changes the defaults for every screen.
        return profile is TransactionEntryProfile.PurchaseInvoice
            or TransactionEntryProfile.PurchaseReturn
            or TransactionEntryProfile.PurchaseReturnChallan
            or TransactionEntryProfile.PurchaseOrder
            ? PurchaseLevyCodes
            : SalesLevyCodes;
    }
}
