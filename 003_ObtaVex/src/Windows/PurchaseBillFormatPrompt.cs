/*
 * Prepares the extracted items of a purchase bill file before import. Extraction is tried first
 * with the user's saved, non-built-in formats, and that result is returned directly when it needs
 * no format name and has real item rows. When a format name is needed, a format window lets the
 * user test, choose or save a format, or use AI, and the result is rebuilt from the dialog's
 * choice and any confirmed preview lines. Otherwise, if no rows were read and an AI reader exists,
 * the user is asked before anything is sent. CreateAiReaderAsync prefers the configured free model
 * client and falls back to the licensed AI client when the file type and licence gate allow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows;

internal static class PurchaseBillFormatPrompt
{
    public static async Task<PurchaseBillExtractionResult?> PrepareAsync(
        Window owner, PurchaseBillDocumentExtractor extractor,
        PurchaseBillFormatService formats, byte[] bytes, string fileName)
    {
        // Built-in formats are excluded, so only user-saved formats take part in the automatic
        // attempt.
        var saved = formats.List().Where(item => !item.IsBuiltIn).ToList();
        var extraction = extractor.Extract(bytes, null, fileName, saved);
        // The reader is built before any branch so the format window can offer it; it may be null.
        var ai = await CreateAiReaderAsync(bytes, fileName, extraction.RawText);
        if (!extraction.NeedsFormatName && HasItems(extraction))
        {
            return extraction;
        }

        if (extraction.NeedsFormatName)
        {
            var dialog = new PurchaseBillFormatWindow(formats, extraction,
                definition => extractor.Extract(bytes, null, fileName, saved, definition),
                ai);
            AttachShownOwner(dialog, owner);
            if (dialog.ShowDialog() != true)
            {
                return null;
            }

            // The AI extraction from the dialog wins, then a format to save, then a format to
            // apply, and otherwise the first extraction is kept.
            var result = dialog.AiExtraction
                ?? (dialog.FormatToSave == null
                    ? dialog.FormatToApply == null
                        ? extraction
                        : extractor.Extract(bytes, null, fileName, saved, dialog.FormatToApply)
                    : extractor.Extract(bytes, null, fileName, saved, dialog.FormatToSave));

            var confirmed = dialog.PreviewItems;
            // Confirmed preview lines replace the extracted items, copied field by field into new
            // import items.
            if (confirmed is { Count: > 0 })
            {
                result.Items = confirmed.Select(item => new ObtaVex.Models.PurchaseBillImportItem
                {
                    LineNumber = item.LineNumber,
                    SupplierProductCode = item.SupplierProductCode,
                    PrintedProductName = item.PrintedProductName,
                    PrintedPack = item.PrintedPack,
                    ProductId = item.ProductId,
                    SupplierProductMappingId = item.SupplierProductMappingId,
                    MatchMethod = item.MatchMethod,
                    MatchConfidence = item.MatchConfidence,
                    BatchNo = item.BatchNo,
                    ExpiryDate = item.ExpiryDate,
                    Qty = item.Qty,
                    FreeQty = item.FreeQty,
                    Rate = item.Rate,
                    Discount1 = item.Discount1,
                    Discount2 = item.Discount2,
                    Discount3 = item.Discount3,
                    Discount4 = item.Discount4,
                    GSTRate = item.GSTRate,
                    Mrp = item.Mrp,
                    SaleRate1 = item.SaleRate1,
                    TaxableAmount = item.TaxableAmount,
                    GstAmount = item.GstAmount,
                    Amount = item.Amount,
                    ValidationMessage = item.ValidationMessage
                }).ToList();
                // Header totals are filled from the lines only when they are zero. For example,
                // GST 0 with line GST of 18 and 9 becomes 27.
                result.Success = result.Items.Count > 0;
                if (result.GstAmount == 0)
                {
                    result.GstAmount = result.Items.Sum(item => item.GstAmount);
                }
                if (result.TaxableAmount == 0)
                {
                    result.TaxableAmount = result.Items.Sum(item => item.TaxableAmount);
                }
            }
            return result;
        }

        // Without an AI reader the extraction is returned as it is, even when no item rows were
        // read.
        if (ai == null || HasItems(extraction))
        {
            return extraction;
        }

        var confirm = MessageBox.Show(owner,
            (App.Services.GetRequiredService<PurchaseBillFreeModelClient>().IsConfigured
                ? "No saved format read the item rows.\n\nSend the extracted text to the free OpenRouter "
                + "model on this PC? You still review every line, and nothing is posted until the purchase "
                + "bill is saved."
                : "No saved format read the item rows.\n\nExtract this file with AI? The text or image is "
                + "sent to the licensed AI service. You still review every line, and nothing is posted until "
                + "the purchase bill is saved."),
            "Extract with AI", MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Declining returns the extraction that has no usable rows.
        return confirm == MessageBoxResult.Yes ? await ai() : extraction;
    }

    // Builds a reader only when the format screens would actually offer one.
    public static async Task<Func<Task<PurchaseBillExtractionResult>>?> CreateAiReaderAsync(
        byte[] bytes, string fileName, string? preparedText)
    {
        if (!CanOfferAi(fileName))
        {
            return null;
        }
        var free = App.Services.GetRequiredService<PurchaseBillFreeModelClient>();
        if (free.IsConfigured)
        {
            // The delegate defers the call until invoked, and the free client is used for every
            // extension that CanOfferAi accepts.
            return () => free.ExtractAsync(bytes, fileName, preparedText);
        }

        var extension = Path.GetExtension(fileName);
        // On the licensed path these image types get no reader, so they can only be sent through
        // the free model.
        if (extension.Equals(".tif", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".tiff", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".bmp", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".webp", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The licence gate is checked once, when the reader is created, not when it is invoked.
        if (!await PurchaseBillAiGate.IsEnabledAsync(
            App.Services.GetRequiredService<ILicenseManagementService>()))
        {
            return null;
        }

        var client = App.Services.GetRequiredService<AiDesktopClient>();
        return () => client.ExtractPurchaseBillAsync(bytes, fileName, preparedText);
    }

    public static void AttachShownOwner(Window dialog, Window? preferred)
    {
        // The preferred window is used only if visible, then the visible main window, otherwise no
        // owner is set.
        var owner = preferred is { IsVisible: true }
            ? preferred
            : Application.Current?.MainWindow is { IsVisible: true } main
                ? main
                : null;
        // A window cannot be its own owner; WPF throws if Owner is set to the window itself.
        if (owner != null && owner != dialog)
        {
            dialog.Owner = owner;
        }
    }

    static bool HasItems(PurchaseBillExtractionResult extraction)
    {
        // A row counts only with a printed name and a nonzero quantity or amount. A named row with
        // Qty 0 and Amount 0 does not count.
        return extraction.Items.Any(item => !string.IsNullOrWhiteSpace(item.PrintedProductName)
            && (item.Qty != 0 || item.Amount != 0));
    }

    static bool CanOfferAi(string fileName)
    {
        // ToLowerInvariant makes the match case-insensitive, and a name with no extension yields
        // an empty string, which never matches.
        return Path.GetExtension(fileName).ToLowerInvariant() is ".pdf" or ".csv" or ".jpg" or ".png"
            or ".tif" or ".bmp" or ".xlsx" or ".jpeg" or ".tiff" or ".webp";
    }
}
