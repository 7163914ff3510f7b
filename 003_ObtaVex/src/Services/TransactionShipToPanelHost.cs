using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Shared;
using ObtaVex.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ObtaVex.Services;

/// <summary>
/// Host for the Ship-to party panel shared by every transaction whose editor
/// card carries <c>BillToShipToPanel</c> — Sales Invoice, Purchase Invoice,
/// Sales Order, Purchase Order.
///
/// <para><b>Why a host instead of inline code</b>: one copy per document
/// would mean four copies of the same checkbox/grid wiring, where the next
/// fix must land in all of them.</para>
///
/// <para><b>How it hooks up</b> (deliberately not code-behind-per-page): the
/// host locates its controls BY NAME inside the supplied root element at
/// every call — the <c>PartyOrderRemarksPanelHost</c> pattern. A page is
/// migrated by adding the named controls to its XAML and a few lines of
/// wiring (construct / apply visibility / load / clear); no named field on
/// the page.</para>
///
/// <para><b>What it does NOT do</b>: it never touches header totals, embarked
/// columns, presets, or any payload. The snapshot values ride on
/// <see cref="TransactionDocumentHeaderFields"/>, which the owning page's own
/// save path forwards — so the §12.3 interface-skip traps on
/// <c>IAccountingService</c> cannot apply here.</para>
/// </summary>
public sealed class TransactionShipToPanelHost
{
    /// <summary>
    /// Controls are never cached. Each property below calls FindName on this root on every access,
    /// so a page may load its XAML after construction.
    /// </summary>
    private readonly FrameworkElement _root;
    private readonly IDatabaseManager _databaseManager;
    private readonly Func<int?> _getBillPartyId;
    private readonly Action? _onChanged;
    /// <summary>
    /// Set once EnsureWired has attached its handlers. It stays false while the checkbox cannot be
    /// found, so wiring is retried on the next ApplyVisibility.
    /// </summary>
    private bool _wired;

    public TransactionShipToPanelHost(
        FrameworkElement root,
        IDatabaseManager databaseManager,
        Func<int?> getBillPartyId,
        Action? onChanged = null)
    {
        // Root, database manager and bill-party callback are required; onChanged is optional and
        // every call through it is null-conditional.
        _root = root ?? throw new ArgumentNullException(nameof(root));
        _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
        _getBillPartyId = getBillPartyId ?? throw new ArgumentNullException(nameof(getBillPartyId));
        _onChanged = onChanged;
    }

    /// <summary>
    /// Every named control is optional. A missing or mistyped name yields null, and each method
    /// then skips that control instead of throwing.
    /// </summary>
    private StackPanel? Panel => _root.FindName("BillToShipToPanel") as StackPanel;
    private CheckBox? SameAsBillCheck => _root.FindName("ShipSameAsBillCheck") as CheckBox;
    private Grid? FieldsGrid => _root.FindName("ShipToFieldsGrid") as Grid;
    private ComboBox? PartyCombo => _root.FindName("ShipToPartyCombo") as ComboBox;
    private TextBox? PlaceText => _root.FindName("ShipToPlaceText") as TextBox;
    private TextBox? GstinText => _root.FindName("ShipToGstinText") as TextBox;
    private TextBox? AddressText => _root.FindName("ShipToAddressText") as TextBox;

    /// <summary>
    /// Shows or hides the whole panel from the setting and puts the empty
    /// state back to "checked": with the feature off nothing may carry a
    /// ship-to block.
    /// </summary>
    public void ApplyVisibility()
    {
        if (Panel == null)
        {
            return;
        }

        // The setting is read again on every call, so a change to it takes effect the next time
        // visibility is applied.
        var enabled = StockBillingSettings.EnableBillToShipTo;
        Panel.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;

        if (!enabled)
        {
            // With the feature off, the panel also goes back to "same as bill", so every Resolve
            // method returns null even though they do not require the feature flag.
            Clear(sameAsBill: true);
        }
        else
        {
            ApplySameAsBillState();
        }

        // Wiring runs after the state has been set, so the clear above does not raise onChanged on
        // the first call.
        EnsureWired();
    }

    /// <summary>
    /// Restores the panel from a loaded/duplicated/carried header. The
    /// checkbox is unchecked when the header carries a ship-to party, name
    /// or address.
    /// </summary>
    public void LoadFromHeader(TransactionDocumentHeaderFields header)
    {
        ApplyVisibility();

        if (SameAsBillCheck == null)
        {
            return;
        }

        // Place and GSTIN alone do not count here: a header with only those set loads as mirrored
        // and those values are cleared.
        var legacyShipToHeader = header.ShipToPartyId is > 0
            || !string.IsNullOrWhiteSpace(header.ShipToName)
            || !string.IsNullOrWhiteSpace(header.ShipToAddress);
        SameAsBillCheck.IsChecked = !legacyShipToHeader;

        if (!legacyShipToHeader)
        {
            // keepCheckbox keeps the check already set above. sameAsBill: true disables the fields
            // and the address box.
            Clear(sameAsBill: true, keepCheckbox: true);
            return;
        }

        // An un-mirrored header unlocks the fields.
        if (FieldsGrid != null)
        {
            FieldsGrid.IsEnabled = true;
        }

        if (AddressText != null)
        {
            AddressText.IsEnabled = true;
        }

        // A stored party id takes precedence over a stored free-text name. If the party row no
        // longer exists, the combo keeps whatever it showed before.
        if (header.ShipToPartyId is > 0 && PartyCombo != null)
        {
            using var db = _databaseManager.GetMasterContext();
            var party = db.Parties
                .AsNoTracking()
                .Where(p => p.Id == header.ShipToPartyId)
                .Select(p => new { p.Id, p.Name })
                .FirstOrDefault();

            if (party != null)
            {
                TransactionEntryMasterHelpHelper.ApplyComboSelection(PartyCombo, party.Id, party.Name);
            }
        }
        else if (PartyCombo != null && !string.IsNullOrWhiteSpace(header.ShipToName))
        {
            // A free-text name with no party id — show it without binding it.
            PartyCombo.ItemsSource = null;
            // A null SelectedValue keeps ResolvePartyId returning null, so the name round-trips as
            // text only and never as a party link.
            PartyCombo.SelectedValue = null;
            PartyCombo.Text = header.ShipToName;
        }

        // These texts are set only after the party selection, because setting the party through
        // the combo must not overwrite the saved place, GSTIN and address.
        if (PlaceText != null)
        {
            PlaceText.Text = header.ShipToPlace ?? string.Empty;
        }

        if (GstinText != null)
        {
            GstinText.Text = header.ShipToGstin ?? string.Empty;
        }

        if (AddressText != null)
        {
            AddressText.Text = header.ShipToAddress ?? string.Empty;
        }
    }

    /// <summary>Clears every field; optionally returns the checkbox to "same as bill".</summary>
    public void Clear(bool sameAsBill, bool keepCheckbox = false)
    {
        // The checkbox is changed first. Setting it may raise Checked or Unchecked, whose handler
        // clears the fields again, which is harmless because the fields are about to be emptied
        // anyway.
        if (!keepCheckbox && SameAsBillCheck != null)
        {
            SameAsBillCheck.IsChecked = sameAsBill;
        }

        if (PartyCombo != null)
        {
            PartyCombo.ItemsSource = null;
            PartyCombo.SelectedValue = null;
            PartyCombo.Text = string.Empty;
        }

        if (PlaceText != null)
        {
            PlaceText.Text = string.Empty;
        }

        if (GstinText != null)
        {
            GstinText.Text = string.Empty;
        }

        if (AddressText != null)
        {
            AddressText.Text = string.Empty;
        }

        if (FieldsGrid != null)
        {
            // Clearing to unchecked (sameAsBill false) leaves the fields empty but editable.
            FieldsGrid.IsEnabled = !sameAsBill;
        }

        if (AddressText != null)
        {
            AddressText.IsEnabled = !sameAsBill;
        }
    }

    /// <summary>
    /// The <c>ShipToPartyId</c> to persist: null when the mirror is on, no
    /// ship-to party was chosen, or it is the same party as the bill-to.
    /// </summary>
    public int? ResolvePartyId(int billPartyId)
    {
        // IsChecked != false treats a null (indeterminate) check as mirrored. When the feature is
        // off, the checkbox is ignored and the typed values are returned.
        if (StockBillingSettings.EnableBillToShipTo && SameAsBillCheck?.IsChecked != false)
        {
            return null;
        }

        // Choosing the bill-to party as ship-to stores no id, so a document never links the same
        // party twice. Example: billPartyId 12, combo 12 gives null; combo 15 gives 15.
        if (PartyCombo?.SelectedValue is int shipToId && shipToId > 0 && shipToId != billPartyId)
        {
            return shipToId;
        }

        return null;
    }

    /// <summary>The typed/selected name, or null when the mirror is on.</summary>
    public string? ResolveName()
    {
        if (StockBillingSettings.EnableBillToShipTo && SameAsBillCheck?.IsChecked != false)
        {
            return null;
        }

        // The null check just before it guarantees PartyCombo and its Text are non-null here,
        // which is what the ! relies on.
        return string.IsNullOrWhiteSpace(PartyCombo?.Text) ? null : PartyCombo!.Text.Trim();
    }

    /// <summary>The display address, or null when the mirror is on.</summary>
    public string? ResolveAddress()
    {
        if (StockBillingSettings.EnableBillToShipTo && SameAsBillCheck?.IsChecked != false)
        {
            return null;
        }

        return string.IsNullOrWhiteSpace(AddressText?.Text) ? null : AddressText!.Text.Trim();
    }

    /// <summary>GSTIN for E-Way Bill / E-Invoice. Null when the mirror is on.</summary>
    public string? ResolveGstin()
    {
        if (StockBillingSettings.EnableBillToShipTo && SameAsBillCheck?.IsChecked != false)
        {
            return null;
        }

        // A GSTIN is stored trimmed and upper-cased, so " 27abc " becomes "27ABC".
        return string.IsNullOrWhiteSpace(GstinText?.Text)
            ? null
            : GstinText!.Text.Trim().ToUpperInvariant();
    }

    /// <summary>Free-text place. Null when the mirror is on.</summary>
    public string? ResolvePlace()
    {
        if (StockBillingSettings.EnableBillToShipTo && SameAsBillCheck?.IsChecked != false)
        {
            return null;
        }

        return string.IsNullOrWhiteSpace(PlaceText?.Text) ? null : PlaceText!.Text.Trim();
    }

    /// <summary>
    /// Wires the checkbox and party picker ONCE — idempotent, so re-entry on
    /// every refresh is safe and handlers cannot double-fire.
    /// </summary>
    private void EnsureWired()
    {
        if (_wired || SameAsBillCheck == null)
        {
            return;
        }

        _wired = true;
        // Both the Checked and Unchecked handlers run through ApplySameAsBillState, so enabling
        // the fields and clearing them always follow the checkbox, including changes made from
        // code.
        SameAsBillCheck.Checked += (_, _) =>
        {
            ApplySameAsBillState();
            _onChanged?.Invoke();
        };
        SameAsBillCheck.Unchecked += (_, _) =>
        {
            ApplySameAsBillState();
            _onChanged?.Invoke();
        };

        if (PartyCombo != null)
        {
            // onChanged fires on every selection change, including clearing to null. The party
            // lookup runs only for a positive int id.
            PartyCombo.SelectionChanged += (s, _) =>
            {
                // Programmatic loads (LoadFromHeader) set ItemsSource to null
                // first, so only a user's selection reaches here.
                if (PartyCombo.SelectedValue is int shipToId && shipToId > 0)
                {
                    using var db = _databaseManager.GetMasterContext();
                    var party = db.Parties
                        .AsNoTracking()
                        .Include(p => p.City)
                        .FirstOrDefault(p => p.Id == shipToId);

                    if (party != null)
                    {
                        // Picking a party overwrites place, GSTIN and address with that party's
                        // master data, replacing anything typed earlier.
                        ApplyPartySnapshot(party);
                    }
                }

                _onChanged?.Invoke();
            };

            // WPF uses LostKeyboardFocus for the Tab-exit hook: Tab moves
            // keyboard focus OUT of the combo, so this fires once per exit.
            PartyCombo.LostKeyboardFocus += (_, _) => TryOpenShipPartyHelp();
        }

        if (PlaceText != null)
        {
            PlaceText.TextChanged += (_, _) => _onChanged?.Invoke();
        }

        if (GstinText != null)
        {
            GstinText.TextChanged += (_, _) => _onChanged?.Invoke();
        }

        if (AddressText != null)
        {
            AddressText.TextChanged += (_, _) => _onChanged?.Invoke();
        }
    }

    private void ApplySameAsBillState()
    {
        if (FieldsGrid == null || AddressText == null || SameAsBillCheck == null)
        {
            return;
        }

        // Null counts as mirrored here as well, matching the Resolve methods.
        var mirrored = SameAsBillCheck.IsChecked != false;
        FieldsGrid.IsEnabled = !mirrored;
        AddressText.IsEnabled = !mirrored;

        if (mirrored)
        {
            // The mirror saves nothing for name/place/gstin/address, so a
            // leftover entry would only linger invisibly — clear it on check.
            Clear(sameAsBill: true, keepCheckbox: true);
        }
    }

    private void ApplyPartySnapshot(Party party)
    {
        if (PlaceText != null)
        {
            // Place prefers the city name and falls back to the free-text address. The result is
            // trimmed.
            PlaceText.Text = FirstNonEmpty(party.City?.Name, party.Address) ?? string.Empty;
        }

        if (GstinText != null)
        {
            GstinText.Text = party.GSTIN ?? string.Empty;
        }

        if (AddressText != null)
        {
            AddressText.Text = FormatPartyAddress(party);
        }
    }

    private void TryOpenShipPartyHelp()
    {
    }

    private static string FormatPartyAddress(Party party)
    {
        // Blank parts are skipped, so the result has no doubled separators. Example: line 1 "Shop
        // 4", city "Pune", pin "411001" gives "Shop 4, Pune, 411001".
        return string.Join(
            ", ",
            new[] { party.AddressLine1, party.AddressLine2, party.AddressLine3, party.Address, party.City?.Name, party.PinCode }
                .Where(s => !string.IsNullOrWhiteSpace(s)));
    }

    private static string? FirstNonEmpty(params string?[] values)
    {
        // Returns null when every value is null or whitespace. Callers map that to an empty
        // string.
        return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim();
    }
}
