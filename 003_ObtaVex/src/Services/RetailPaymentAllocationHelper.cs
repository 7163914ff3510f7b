/*
 * Splits a retail bill's net total across up to five configured payment slots, one of which takes
 * the remaining balance as the pending amount. Slot settings are first normalized to exactly five
 * ordered entries with a single pending slot. They can then be given cash and pending ledger ids,
 * and the active slots that have a ledger become payment lines. The first line starts with the
 * whole net, and after each edit the pending line is recalculated as the net minus the other
 * lines. Lines are validated against the net before being mapped to DTOs.
 */
using System.Collections.ObjectModel;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services;

public static class RetailPaymentAllocationHelper
{
    /// <summary>
    /// Caps how many input slots are kept, how many slots normalization pads up to, and how many
    /// register headers are produced.
    /// </summary>
    public const int MaxSlots = 5;

    /// <summary>
    /// Builds a new array on each call, so callers can change the returned objects; NormalizeSlots
    /// adds them to its list and then resets their IsPendingSlot.
    /// </summary>
    public static IReadOnlyList<RetailPaymentSlotSetting> CreateDefaultSlots() =>
        new[]
        {
            new RetailPaymentSlotSetting { Label = "Cash", DisplayOrder = 1, IsActive = true, IsPendingSlot = false },
            new RetailPaymentSlotSetting { Label = "Online/UPI", DisplayOrder = 2, IsActive = false, IsPendingSlot = false },
            new RetailPaymentSlotSetting { Label = "Card", DisplayOrder = 3, IsActive = false, IsPendingSlot = false },
            new RetailPaymentSlotSetting { Label = "Bank", DisplayOrder = 4, IsActive = false, IsPendingSlot = false },
            new RetailPaymentSlotSetting { Label = "Pending", DisplayOrder = 5, IsActive = true, IsPendingSlot = true },
        };

    public static List<RetailPaymentSlotSetting> NormalizeSlots(IList<RetailPaymentSlotSetting> slots)
    {
        // Copies each input slot into a new object, so the caller's settings are not changed here.
        // A blank label becomes "Pay n" for the 1-based input position, and a non-positive
        // DisplayOrder becomes that position. OrderBy is stable, so ties keep input order.
        var list = (slots ?? Array.Empty<RetailPaymentSlotSetting>())
            .Take(MaxSlots)
            .Select((s, i) => new RetailPaymentSlotSetting
            {
                Label = string.IsNullOrWhiteSpace(s.Label) ? $"Pay {i + 1}" : s.Label.Trim(),
                PartyId = s.PartyId,
                IsActive = s.IsActive,
                IsPendingSlot = s.IsPendingSlot,
                DisplayOrder = s.DisplayOrder > 0 ? s.DisplayOrder : i + 1,
            })
            .OrderBy(s => s.DisplayOrder)
            .ToList();

        // Pads from the defaults indexed by the current count: with two input slots, Card, Bank
        // and Pending are appended. They are added after the sort, so list position and
        // DisplayOrder can differ.
        while (list.Count < MaxSlots)
        {
            var defaults = CreateDefaultSlots();
            list.Add(defaults[list.Count]);
        }

        // The last flagged slot wins, and if none is flagged the last slot in the list becomes
        // pending; every other flag is cleared, leaving exactly one.
        var pendingSlot = list.LastOrDefault(s => s.IsPendingSlot) ?? list[^1];
        foreach (var s in list)
            s.IsPendingSlot = ReferenceEquals(s, pendingSlot);

        return list;
    }

    public static void ApplyDefaultLedgers(
        IList<RetailPaymentSlotSetting> slots,
        int? cashPartyId,
        int? pendingPartyId)
    {
        // Writes the normalized values back into the caller's objects by index. Entries past the
        // fifth are left as they are, apart from the ledger fill below.
        var normalized = NormalizeSlots(slots);
        for (var i = 0; i < normalized.Count && i < slots.Count; i++)
        {
            slots[i].Label = normalized[i].Label;
            slots[i].PartyId = normalized[i].PartyId;
            slots[i].IsActive = normalized[i].IsActive;
            slots[i].IsPendingSlot = normalized[i].IsPendingSlot;
            slots[i].DisplayOrder = normalized[i].DisplayOrder;
        }

        // Appends the padded slots when the caller supplied fewer than five; these are the same
        // objects held in the normalized list.
        while (slots.Count < normalized.Count)
            slots.Add(normalized[slots.Count]);

        // Fills only slots without a positive PartyId. The pending slot takes the pending id, or
        // the cash id if there is no pending id. A non-pending slot labelled Cash
        // (case-insensitive) takes the cash id.
        foreach (var slot in slots)
        {
            if (slot.PartyId is > 0)
                continue;

            if (slot.IsPendingSlot && pendingPartyId is > 0)
                slot.PartyId = pendingPartyId;
            else if (!slot.IsPendingSlot
                     && string.Equals(slot.Label, "Cash", StringComparison.OrdinalIgnoreCase)
                     && cashPartyId is > 0)
                slot.PartyId = cashPartyId;
            else if (slot.IsPendingSlot && cashPartyId is > 0 && pendingPartyId is not > 0)
                slot.PartyId = cashPartyId;
        }

        // A first active non-pending slot with another label, such as a renamed first slot, still
        // gets the cash ledger.
        var first = slots.OrderBy(s => s.DisplayOrder).FirstOrDefault(s => s.IsActive && !s.IsPendingSlot);
        if (first is { PartyId: not > 0 } && cashPartyId is > 0)
            first.PartyId = cashPartyId;
    }

    public static ObservableCollection<RetailPaymentLineViewModel> CreateLines(
        IEnumerable<RetailPaymentSlotSetting> slots,
        decimal netTotal,
        int? fallbackCashPartyId = null,
        int? fallbackPendingPartyId = null)
    {
        // Defaults are applied to the normalized copies, not to the caller's settings.
        var normalized = NormalizeSlots(slots as IList<RetailPaymentSlotSetting> ?? slots.ToList());
        if (fallbackCashPartyId is > 0 || fallbackPendingPartyId is > 0)
            ApplyDefaultLedgers(normalized, fallbackCashPartyId, fallbackPendingPartyId);
        var active = normalized
            .Where(s => s.IsActive && s.PartyId is > 0)
            .OrderBy(s => s.DisplayOrder)
            .ToList();

        var lines = new ObservableCollection<RetailPaymentLineViewModel>();
        // Slots that are inactive or have no ledger produce no line, so SlotIndex is the position
        // among kept lines and not the setting's position.
        for (var i = 0; i < active.Count; i++)
        {
            var slot = active[i];
            lines.Add(new RetailPaymentLineViewModel
            {
                SlotIndex = i,
                Label = slot.Label,
                PartyId = slot.PartyId!.Value,
                IsPendingSlot = slot.IsPendingSlot,
            });
        }

        ApplyNetTotal(lines, netTotal, resetTouched: true);
        return lines;
    }

    public static void ApplyNetTotal(
        ObservableCollection<RetailPaymentLineViewModel> lines,
        decimal netTotal,
        bool resetTouched)
    {
        if (lines.Count == 0)
            return;

        // A negative net clamps to zero and is rounded half away from zero, so 10.005 becomes
        // 10.01.
        var net = Math.Round(Math.Max(0m, netTotal), 2, MidpointRounding.AwayFromZero);
        var first = lines[0];

        // With Cash and Pending lines and a net of 500, Cash becomes 500 and Pending 0. If the
        // only line is pending, it receives the net.
        if (resetTouched || lines.All(l => l.Amount == 0m))
        {
            foreach (var line in lines)
                line.SetAmountSilent(0m);

            first.SetAmountSilent(net);
            RecomputePending(lines, net);
            return;
        }

        // Keeps entered amounts and lets only the pending line absorb a changed net. For example,
        // Cash 300 with the net lowered to 200 leaves pending at −100.
        RecomputePending(lines, net);
    }

    public static void OnAmountEdited(
        ObservableCollection<RetailPaymentLineViewModel> lines,
        RetailPaymentLineViewModel edited,
        decimal netTotal)
    {
        // The pending amount is always derived, so a direct edit to it is overwritten.
        if (edited.IsPendingSlot)
        {
            RecomputePending(lines, netTotal);
            return;
        }

        var net = Math.Round(Math.Max(0m, netTotal), 2, MidpointRounding.AwayFromZero);
        if (edited.Amount < 0m)
            edited.SetAmountSilent(0m);

        // The sum includes the edited line. With a net of 1000, Card 400 and Cash edited to 700,
        // the overflow is 100, so Cash drops to 600 and pending becomes 0.
        var others = lines.Where(l => !l.IsPendingSlot).Sum(l => l.Amount);
        if (others > net)
        {
            var overflow = others - net;
            edited.SetAmountSilent(Math.Max(0m, edited.Amount - overflow));
        }

        RecomputePending(lines, net);
    }

    public static void RecomputePending(ObservableCollection<RetailPaymentLineViewModel> lines, decimal netTotal)
    {
        if (lines.Count == 0)
            return;

        var net = Math.Round(Math.Max(0m, netTotal), 2, MidpointRounding.AwayFromZero);
        // With no flagged line, the last line takes the balance.
        var pending = lines.FirstOrDefault(l => l.IsPendingSlot) ?? lines[^1];
        var nonPendingSum = lines.Where(l => !ReferenceEquals(l, pending)).Sum(l => l.Amount);
        pending.SetAmountSilent(Math.Round(net - nonPendingSum, 2, MidpointRounding.AwayFromZero));
    }

    public static bool TryValidate(IEnumerable<RetailPaymentLineViewModel> lines, decimal netTotal, out string error)
    {
        var list = lines.ToList();
        if (list.Count == 0)
        {
            error = "Payment modes are enabled but no payment accounts are configured.";
            return false;
        }

        if (list.Any(l => l.PartyId <= 0))
        {
            error = "Each payment mode must have a ledger account.";
            return false;
        }

        var net = Math.Round(Math.Max(0m, netTotal), 2, MidpointRounding.AwayFromZero);
        var sum = Math.Round(list.Sum(l => l.Amount), 2, MidpointRounding.AwayFromZero);
        // A difference of exactly 0.01 still passes.
        if (Math.Abs(sum - net) > 0.01m)
        {
            error = $"Payment total ₹{sum:N2} must equal bill net ₹{net:N2}.";
            return false;
        }

        // Runs after the sum check: Cash 300 with pending −100 against a net of 200 sums correctly
        // and is rejected here.
        if (list.Any(l => l.Amount < 0m))
        {
            error = "Payment amounts cannot be negative.";
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>
    /// Drops non-pending lines whose amount is not positive but always keeps the pending line, so
    /// SlotIndex values can have gaps.
    /// </summary>
    public static List<RetailPaymentLineDto> ToDto(IEnumerable<RetailPaymentLineViewModel> lines)
        => lines
            .Select(l => new RetailPaymentLineDto
            {
                SlotIndex = l.SlotIndex,
                Label = l.Label,
                PartyId = l.PartyId,
                Amount = l.Amount,
                IsPendingSlot = l.IsPendingSlot,
            })
            .Where(l => l.Amount > 0m || l.IsPendingSlot)
            .ToList();

    /// <summary>
    /// Keeps every line, zero amounts included.
    /// </summary>
    public static List<RetailPaymentLineDto> ToDtoAll(IEnumerable<RetailPaymentLineViewModel> lines)
        => lines.Select(l => new RetailPaymentLineDto
        {
            SlotIndex = l.SlotIndex,
            Label = l.Label,
            PartyId = l.PartyId,
            Amount = l.Amount,
            IsPendingSlot = l.IsPendingSlot,
        }).ToList();

    /// <summary>Register table column headers from active configured slots.</summary>
    public static string[] GetRegisterColumnHeaders(IList<RetailPaymentSlotSetting> slots = null)
    {
        // With null slots this yields "Cash", "Pending", "Pay3", "Pay4", "Pay5", since only the
        // default Cash and Pending slots are active.
        var normalized = NormalizeSlots(slots);
        var active = normalized.Where(s => s.IsActive)
            .OrderBy(s => s.DisplayOrder)
            .Select(s => !string.IsNullOrWhiteSpace(s.Label) ? s.Label.Trim() : null)
            .ToList();

        var headers = new string[MaxSlots];
        for (var i = 0; i < MaxSlots; i++)
        {
            headers[i] = i < active.Count && !string.IsNullOrWhiteSpace(active[i])
                ? active[i]
                : $"Pay{i + 1}";
        }

        return headers;
    }
}
