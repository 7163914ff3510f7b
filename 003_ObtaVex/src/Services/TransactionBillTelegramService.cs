/*
 * Sends a saved transaction to a party over Telegram. TelegramDocument checks the bot settings
 * first. It then routes the Receipt and Payment screen keys to plain-text summaries read straight
 * from the active-year database. Every other key goes through the print service's document bundle
 * and the export service's temporary PDF, which is sent as a document with a caption. All paths
 * share ResolveChatId, where a chat entered at send time wins over the party's stored Telegram
 * fields, and every outcome comes back as a BillEmailResult.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services;

public sealed class TransactionBillTelegramService
{
    private readonly TransactionBillPrintService _printService;
    private readonly TransactionBillExportService _exportService;
    private readonly IReportTelegramService _telegram;
    private readonly IReportTelegramSettingsService _telegramSettings;
    private readonly IReportTelegramChatResolver _chatResolver;
    private readonly IFirmContextService _firmContext;
    private readonly IDatabaseManager _databaseManager;

    public TransactionBillTelegramService(
        TransactionBillPrintService printService,
        TransactionBillExportService exportService,
        IReportTelegramService telegram,
        IReportTelegramSettingsService telegramSettings,
        IReportTelegramChatResolver chatResolver,
        IFirmContextService firmContext,
        IDatabaseManager databaseManager)
    {
        _printService = printService ?? throw new ArgumentNullException(nameof(printService));
        _exportService = exportService ?? throw new ArgumentNullException(nameof(exportService));
        _telegram = telegram ?? throw new ArgumentNullException(nameof(telegram));
        _telegramSettings = telegramSettings ?? throw new ArgumentNullException(nameof(telegramSettings));
        _chatResolver = chatResolver ?? throw new ArgumentNullException(nameof(chatResolver));
        _firmContext = firmContext ?? throw new ArgumentNullException(nameof(firmContext));
        _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
    }

    public BillEmailResult TelegramDocument(string screenKey, int documentId, string? manualChatId = null)
    {
        // Settings are checked before any database or export work, so an unconfigured bot fails
        // fast for every screen key.
        var telegramConfig = _telegramSettings.GetSettings();
        if (!telegramConfig.IsConfigured)
            return BillEmailResult.Fail("Telegram bot token is not configured. Open Firm → Report Telegram Settings.");

        // Screen keys match case-insensitively, so "receipt" also takes the summary path, and
        // receipts and payments are never sent as a PDF here.
        if (string.Equals(screenKey, "Receipt", StringComparison.OrdinalIgnoreCase))
            return SendReceiptSummary(documentId, manualChatId);

        if (string.Equals(screenKey, "Payment", StringComparison.OrdinalIgnoreCase))
            return SendPaymentSummary(documentId, manualChatId);

        var bundle = _printService.GetDocumentBundle(screenKey, documentId);
        if (!bundle.Success)
            return BillEmailResult.Fail(bundle.ErrorMessage ?? "Telegram failed.");

        // The chat is resolved before the PDF is exported, so no temporary file is made when there
        // is no recipient. The bundle's mobile is only a fallback, because the party's own stored
        // Mobile is tried first.
        var chatId = ResolveChatId(bundle.PartyId, manualChatId, bundle.PartyMobile);
        if (string.IsNullOrWhiteSpace(chatId))
        {
            return BillEmailResult.Fail(
                "No Telegram chat for this party. Set Party Master → Telegram Chat Id (or Username), ask them to Start your bot, or enter a Chat ID when sending.");
        }

        var export = _exportService.ExportToTemp(screenKey, documentId);
        if (!export.Success || string.IsNullOrEmpty(export.PdfPath))
            return BillEmailResult.Fail(export.ErrorMessage ?? "Could not create PDF for Telegram.");

        var firm = _firmContext.GetPrintDetails();
        var firmLabel = firm.IsConfigured ? firm.Name : "ObtaVex";
        // The caption is five newline-separated lines. A net total of 12345.5 shows as "Net:
        // 12,345.50" under a culture with comma grouping, since N2 follows the current culture.
        var caption =
            $"{bundle.DocumentTitle} {bundle.DocumentNo}\n" +
            $"Date: {bundle.DocumentDate:dd-MM-yyyy}\n" +
            $"Party: {bundle.PartyName}\n" +
            $"Net: {bundle.NetTotal:N2}\n" +
            $"From: {firmLabel}";

        // When the send result carries a message, it replaces the default text in both the failure
        // and the success result.
        var send = _telegram.SendDocument(chatId, export.PdfPath, caption);
        if (!send.Success)
            return BillEmailResult.Fail(send.Message ?? "Telegram failed.");

        return BillEmailResult.Ok(send.Message ?? $"Telegram sent to {chatId}.");
    }

    private BillEmailResult SendReceiptSummary(int voucherId, string? manualChatId)
    {
        // The voucher is read untracked from the active financial year's database with its bill
        // allocations loaded, because the summary lists them.
        using var context = _databaseManager.GetActiveYearContext();
        var voucher = context.ReceiptVouchers
            .AsNoTracking()
            .Include(v => v.BillAllocations)
            .FirstOrDefault(v => v.Id == voucherId);
        if (voucher == null)
            return BillEmailResult.Fail("Receipt voucher was not found.");

        // The name and chat lookups each open their own master context. No mobile fallback is
        // passed for vouchers, so only the party's stored Mobile can reach the resolver.
        var partyName = ResolvePartyName(voucher.PartyId);
        var chatId = ResolveChatId(voucher.PartyId, manualChatId, null);
        if (string.IsNullOrWhiteSpace(chatId))
        {
            return BillEmailResult.Fail(
                "No Telegram chat for this party. Set Party Master → Telegram Chat Id first.");
        }

        var firm = _firmContext.GetPrintDetails();
        var text = new System.Text.StringBuilder();
        text.AppendLine($"Receipt {voucher.VoucherNo}");
        text.AppendLine($"Date: {voucher.VoucherDate:dd-MM-yyyy}");
        text.AppendLine($"Party: {partyName}");
        text.AppendLine($"Amount: {voucher.Amount:N2}");
        // A zero discount line is left out, while Net is always printed.
        if (voucher.DiscountAllowed != 0)
            text.AppendLine($"Discount: {voucher.DiscountAllowed:N2}");
        text.AppendLine($"Net: {voucher.NetAmount:N2}");
        if (!string.IsNullOrWhiteSpace(voucher.Narration))
            text.AppendLine($"Narration: {voucher.Narration}");
        if (voucher.BillAllocations is { Count: > 0 } allocations)
        {
            text.AppendLine("Bills:");
            // Allocations are listed oldest bill first, with ties broken by bill number, and each
            // date is shown with a two-digit year.
            foreach (var alloc in allocations.OrderBy(x => x.BillDate).ThenBy(x => x.BillNumber))
                text.AppendLine($"  {alloc.BillNumber} {alloc.BillDate:dd-MM-yy} = {alloc.AllocatedAmount:N2}");
        }
        // Without configured firm details, a fixed label is used instead of the firm name.
        text.AppendLine($"From: {(firm.IsConfigured ? firm.Name : "ObtaVex")}");

        var result = _telegram.SendText(chatId, text.ToString());
        return result.Success
            ? BillEmailResult.Ok(result.Message ?? $"Telegram receipt sent to {chatId}.")
            : BillEmailResult.Fail(result.Message ?? "Telegram failed.");
    }

    /// <summary>
    /// Mirrors SendReceiptSummary for payment vouchers, with DiscountReceived in place of
    /// DiscountAllowed and a payment-specific success text.
    /// </summary>
    private BillEmailResult SendPaymentSummary(int voucherId, string? manualChatId)
    {
        using var context = _databaseManager.GetActiveYearContext();
        var voucher = context.PaymentVouchers
            .AsNoTracking()
            .Include(v => v.BillAllocations)
            .FirstOrDefault(v => v.Id == voucherId);
        if (voucher == null)
            return BillEmailResult.Fail("Payment voucher was not found.");

        var partyName = ResolvePartyName(voucher.PartyId);
        var chatId = ResolveChatId(voucher.PartyId, manualChatId, null);
        if (string.IsNullOrWhiteSpace(chatId))
        {
            return BillEmailResult.Fail(
                "No Telegram chat for this party. Set Party Master → Telegram Chat Id first.");
        }

        var firm = _firmContext.GetPrintDetails();
        var text = new System.Text.StringBuilder();
        text.AppendLine($"Payment {voucher.VoucherNo}");
        text.AppendLine($"Date: {voucher.VoucherDate:dd-MM-yyyy}");
        text.AppendLine($"Party: {partyName}");
        text.AppendLine($"Amount: {voucher.Amount:N2}");
        if (voucher.DiscountReceived != 0)
            text.AppendLine($"Discount: {voucher.DiscountReceived:N2}");
        text.AppendLine($"Net: {voucher.NetAmount:N2}");
        if (!string.IsNullOrWhiteSpace(voucher.Narration))
            text.AppendLine($"Narration: {voucher.Narration}");
        if (voucher.BillAllocations is { Count: > 0 } allocations)
        {
            text.AppendLine("Bills:");
            foreach (var alloc in allocations.OrderBy(x => x.BillDate).ThenBy(x => x.BillNumber))
                text.AppendLine($"  {alloc.BillNumber} {alloc.BillDate:dd-MM-yy} = {alloc.AllocatedAmount:N2}");
        }
        text.AppendLine($"From: {(firm.IsConfigured ? firm.Name : "ObtaVex")}");

        var result = _telegram.SendText(chatId, text.ToString());
        return result.Success
            ? BillEmailResult.Ok(result.Message ?? $"Telegram payment sent to {chatId}.")
            : BillEmailResult.Fail(result.Message ?? "Telegram failed.");
    }

    private string ResolvePartyName(int partyId)
    {
        // An id of zero or less, a missing party and a null name all fall back to the word Party.
        if (partyId <= 0) return "Party";
        using var master = _databaseManager.GetMasterContext();
        return master.Parties
            .AsNoTracking()
            .Where(p => p.Id == partyId)
            .Select(p => p.Name)
            .FirstOrDefault() ?? "Party";
    }

    private string? ResolveChatId(int partyId, string? manualChatId, string? fallbackMobile)
    {
        // A manual entry always overrides the party's stored data. When the resolver finds
        // nothing, the trimmed manual value or its digits are returned, so a manual send always
        // has a non-empty target.
        if (!string.IsNullOrWhiteSpace(manualChatId))
        {
            var manual = manualChatId.Trim();
            // An entry starting with @ is passed only as a username, e.g. " @shop " becomes
            // "@shop".
            if (manual.StartsWith('@'))
                return _chatResolver.ResolveChatId(null, manual, null) ?? manual;

            // Digits are pulled out of mixed text, so "12-345" gives "12345", and with five or
            // more digits that string is tried as both chat id and mobile. "id 1234" has only four
            // digits and falls through to the next branch.
            var digits = new string(manual.Where(char.IsDigit).ToArray());
            if (digits.Length >= 5)
                return _chatResolver.ResolveChatId(digits, null, digits) ?? digits;

            // Anything else is offered to the resolver as both a chat id and a username.
            return _chatResolver.ResolveChatId(manual, manual, null) ?? manual;
        }

        if (partyId <= 0)
            return null;

        using var master = _databaseManager.GetMasterContext();
        var party = master.Parties
            .AsNoTracking()
            .Where(p => p.Id == partyId)
            .Select(p => new { p.TelegramChatId, p.TelegramUsername, p.Mobile })
            .FirstOrDefault();
        // An unknown party id gives no chat, which the callers turn into a failure message.
        if (party == null)
            return null;

        // When the resolver returns nothing, the stored chat id is used trimmed. Failing that, the
        // username is used with exactly one leading @, so " @@bob " becomes "@bob".
        var resolved = _chatResolver.ResolveChatId(party.TelegramChatId, party.TelegramUsername, party.Mobile ?? fallbackMobile);
        if (!string.IsNullOrWhiteSpace(resolved))
            return resolved;
        if (!string.IsNullOrWhiteSpace(party.TelegramChatId))
            return party.TelegramChatId.Trim();
        if (!string.IsNullOrWhiteSpace(party.TelegramUsername))
            return "@" + party.TelegramUsername.Trim().TrimStart('@');

        return null;
    }

}
