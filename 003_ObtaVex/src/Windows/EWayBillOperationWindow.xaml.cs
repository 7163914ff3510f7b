/*
 * A WPF dialog for queueing one e-Way Bill operation against a single sales invoice. The
 * constructor reads the invoice without tracking and fills the form from it. Both buttons go
 * through QueueCurrentOperationAsync. That method writes the form's transport fields onto a
 * tracked copy, marks the status Pending, saves it, re-reads the invoice into _invoice, and then
 * queues work through GstComplianceQueueService. A Generate request on an invoice with no IRN also
 * queues the e-Invoice first. Input problems surface as InvalidOperationException and are shown as
 * warnings, leaving the dialog open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows;

public partial class EWayBillOperationWindow : Window
{
    private readonly IDatabaseManager _databaseManager;
    /// <summary>
    /// Untracked snapshot of the invoice. It is replaced after each save, so later reads of Id, Irn
    /// and EwayBillNo see the stored values rather than the ones from when the dialog opened.
    /// </summary>
    private SalesInvoice _invoice;

    public EWayBillOperationWindow(IDatabaseManager databaseManager, int invoiceId)
    {
        _databaseManager = databaseManager;
        // The context is disposed when the constructor ends, which is why the read uses
        // AsNoTracking. First throws if no invoice has this id, so the window is never built for a
        // missing invoice.
        using var year = databaseManager.GetActiveYearContext();
        _invoice = year.SalesInvoices.AsNoTracking().First(x => x.Id == invoiceId);
        // Must run before LoadValues, which writes to the named XAML controls.
        InitializeComponent();
        LoadValues();
    }

    private void LoadValues()
    {
        InvoiceSummary.Text = $"Invoice {_invoice.InvoiceNo} dated {_invoice.InvoiceDate:dd-MM-yyyy} | " + $"IRN: {Short(_invoice.Irn)} | EWB: {Short(_invoice.EwayBillNo)} | " + $"Status: {_invoice.EwayBillStatus ?? "Not queued"}";
        // Picks the first operation item when the invoice has no e-Way Bill number yet, otherwise
        // the second.
        OperationCombo.SelectedIndex = string.IsNullOrWhiteSpace(_invoice.EwayBillNo) ? 0 : 1;
        // SelectTag falls back to the first item when no tag matches, so an unknown stored code
        // still leaves a selection.
        SelectTag(TransactionTypeCombo, _invoice.EwayTransactionType.ToString(CultureInfo.InvariantCulture));
        SelectTag(ModeCombo, _invoice.EwayTransportMode ?? "1");
        SelectTag(VehicleTypeCombo, _invoice.EwayVehicleType ?? "R");
        DistanceText.Text = _invoice.EwayDistanceKm.ToString(CultureInfo.InvariantCulture);
        TransporterIdText.Text = _invoice.EwayTransporterId;
        TransporterNameText.Text = _invoice.EwayTransporterName;
        VehicleText.Text = _invoice.EwayVehicleNo;
        TransportDocNoText.Text = _invoice.EwayTransportDocumentNo;
        TransportDocDatePicker.SelectedDate = _invoice.EwayTransportDocumentDate;
        ShipGstinText.Text = _invoice.EwayShipToGstin;
        ShipNameText.Text = _invoice.EwayShipToTradeName;
        ShipAddress1Text.Text = _invoice.EwayShipToAddress1;
        ShipAddress2Text.Text = _invoice.EwayShipToAddress2;
        ShipPlaceText.Text = _invoice.EwayShipToPlace;
        ShipPinText.Text = _invoice.EwayShipToPincode?.ToString(CultureInfo.InvariantCulture);
        // Two-digit formatting shows state code 7 as "07"; a null code leaves the box empty.
        ShipStateText.Text = _invoice.EwayShipToStateCode?.ToString("00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// In an async void handler, an exception would otherwise go unobserved, so every failure from
    /// queueing, validation included, is caught here. Setting DialogResult closes the dialog with
    /// success.
    /// </summary>
    private async void Queue_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var result = await QueueCurrentOperationAsync();
            MessageBox.Show(result.Message, "e-Way Bill", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "e-Way Bill validation", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }


    private async void QueueAndProcess_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var result = await QueueCurrentOperationAsync();
            // The inner try keeps a launcher failure from being reported as a validation error.
            // The work is already queued at this point, so the dialog still closes with true.
            try
            {
                ServiceHostProcessLauncher.TryOpenProcessQueueForDocument(_invoice.Id);
                MessageBox.Show(result.Message + "\n\nServiceHost Process Queue opened for this invoice. " + "Select the row(s) and click Process selected.", "e-Way Bill", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception launchEx)
            {
                MessageBox.Show(result.Message + "\n\nCould not open ServiceHost:\n" + launchEx.Message + "\n\nOpen ServiceHost manually → e-Invoice → Process Queue Now…", "e-Way Bill", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "e-Way Bill validation", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async Task<(string Message, IReadOnlyList<long> OutboxIds)> QueueCurrentOperationAsync()
    {
        // When nothing is selected, or the selected item has no Tag, the operation defaults to
        // GenerateEWayBill.
        var operation = SelectedTag(OperationCombo) ?? "GenerateEWayBill";
        string requestJson;
        SalesInvoice updated;
        // The form values and the Pending status are saved before any request is built. A later
        // validation exception in BuildOperationRequest therefore leaves these edits stored.
        using (var year = _databaseManager.GetActiveYearContext())
        {
            var invoice = await year.SalesInvoices.FirstAsync(x => x.Id == _invoice.Id);
            ApplyTransportValues(invoice);
            invoice.EwayBillStatus = "Pending";
            invoice.EwayLastError = null;
            await year.SaveChangesAsync();
            // Re-reading untracked replaces _invoice with what the database now holds, so the IRN
            // check and BuildOperationRequest's EwayBillNo parse use the saved record.
            updated = await year.SalesInvoices.AsNoTracking().FirstAsync(x => x.Id == _invoice.Id);
            _invoice = updated;
        }

        var queue = new GstComplianceQueueService(_databaseManager);
        var outboxIds = new List<long>();

        // e-Way Bill Generate uses IRN. If this invoice was not queued/exported for e-Invoice
        // beforehand, generate both documents in one user action:
        // GenerateEInvoice first, followed by GenerateEWayBill using that same IRN.
        if (operation == "GenerateEWayBill" && string.IsNullOrWhiteSpace(_invoice.Irn))
        {
            // If the service reports Ok false, its Error text, or the fallback message, becomes
            // the warning shown to the user. In that case no e-Way Bill work is queued.
            var invQueued = await queue.TryQueueSalesInvoiceAsync(_invoice.Id, force: true);
            if (!invQueued.Ok)
            {
                throw new InvalidOperationException(invQueued.Error ?? "The invoice could not be queued for e-Invoice (required before generate-by-IRN e-Way).");
            }

            // No request JSON is passed for this generate work, and only this one outbox id is
            // returned in the list.
            var ewbOutbox = await queue.QueueEWayBillOperationAsync(_invoice.Id, "GenerateEWayBill", null);
            outboxIds.Add(ewbOutbox);
            return ("Queued combined work:\n• e-Invoice (IRN) — export / upload first\n" + $"• e-Way Bill generate (work #{ewbOutbox}) — process after IRN is available\n\n" + "Use ServiceHost → Process Queue Now… (or Queue & Process) to write manual JSON.", outboxIds);
        }

        // Both generate operations pass null. Every other operation gets JSON from
        // BuildOperationRequest, which throws for names it does not handle.
        requestJson = operation is "GenerateEWayBill" or "GenerateEWayBillPortalUpload" ? null! : BuildOperationRequest(operation);
        var outboxId = await queue.QueueEWayBillOperationAsync(_invoice.Id, operation, requestJson);
        outboxIds.Add(outboxId);
        // The hint text depends only on whether ProviderMode equals "ManualJson", ignoring case.
        var nextText = string.Equals(ServiceHostConfigReader.GetEInvoiceOptions().ProviderMode, "ManualJson", StringComparison.OrdinalIgnoreCase) ? "Next: ServiceHost → e-Invoice → Process Queue Now… writes JSON under Data/EInvoice/Outbox." : "The configured provider adapter will process it when enabled in ServiceHost.";
        return ($"Queued successfully (work #{outboxId}).\n\n{nextText}", outboxIds);
    }

    /// <summary>
    /// Copies the form onto a tracked invoice. Blank text becomes null through Clean. An unparsable
    /// distance becomes 0 and an unparsable transaction type becomes 1. An unparsable PIN or state
    /// code becomes null. The sub-supply type is always set to "1".
    /// </summary>
    private void ApplyTransportValues(SalesInvoice invoice)
    {
        invoice.EwayTransactionType = ParseInt(SelectedTag(TransactionTypeCombo), 1);
        invoice.EwaySubSupplyType = "1";
        invoice.EwayTransportMode = SelectedTag(ModeCombo) ?? "1";
        invoice.EwayDistanceKm = ParseInt(DistanceText.Text, 0);
        invoice.EwayTransporterId = Clean(TransporterIdText.Text);
        invoice.EwayTransporterName = Clean(TransporterNameText.Text);
        invoice.EwayVehicleNo = Clean(VehicleText.Text);
        invoice.EwayVehicleType = SelectedTag(VehicleTypeCombo) ?? "R";
        invoice.EwayTransportDocumentNo = Clean(TransportDocNoText.Text);
        invoice.EwayTransportDocumentDate = TransportDocDatePicker.SelectedDate;
        invoice.EwayShipToGstin = Clean(ShipGstinText.Text);
        invoice.EwayShipToTradeName = Clean(ShipNameText.Text);
        invoice.EwayShipToAddress1 = Clean(ShipAddress1Text.Text);
        invoice.EwayShipToAddress2 = Clean(ShipAddress2Text.Text);
        invoice.EwayShipToPlace = Clean(ShipPlaceText.Text);
        invoice.EwayShipToPincode = ParseNullableInt(ShipPinText.Text);
        invoice.EwayShipToStateCode = ParseNullableInt(ShipStateText.Text);
    }

    /// <summary>
    /// Requires the saved EwayBillNo to parse as a long. Each switch arm validates its own required
    /// fields through Required and ParseRequiredInt, so the first missing one throws with its
    /// label. Dates are sent as dd/MM/yyyy, and vehicle numbers are normalized, for example "ka-01
    /// ab 1234" becomes "KA01AB1234".
    /// </summary>
    private string BuildOperationRequest(string operation)
    {
        if (!long.TryParse(_invoice.EwayBillNo, out var ewb))
        {
            throw new InvalidOperationException("A valid e-Way Bill number is required for this operation.");
        }

        var mode = SelectedTag(ModeCombo) ?? "1";
        var vehicle = NormalizeVehicle(VehicleText.Text);
        var transportDocDate = TransportDocDatePicker.SelectedDate?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        object request = operation switch
        {
            "UpdateEWayBillPartB" => new { ewbNo = ewb, vehicleNo = vehicle, fromPlace = Required(FromPlaceText.Text, "Current place"), fromState = ParseRequiredInt(FromStateText.Text, "Current state code"), reasonCode = ParseRequiredInt(ReasonCodeText.Text, "Reason code").ToString(CultureInfo.InvariantCulture), reasonRem = Required(ReasonText.Text, "Remarks"), transDocNo = Clean(TransportDocNoText.Text), transDocDate = transportDocDate, transMode = mode, vehicleType = SelectedTag(VehicleTypeCombo) ?? "R" },
            "UpdateEWayBillTransporter" => new { ewbNo = ewb, transporterId = Required(TransporterIdText.Text, "Transporter GSTIN/TRANSIN") },
            "ExtendEWayBill" => new { ewbNo = ewb, vehicleNo = vehicle, fromPlace = Required(FromPlaceText.Text, "Current place"), fromState = ParseRequiredInt(FromStateText.Text, "Current state code"), remainingDistance = ParseInt(DistanceText.Text, 0), transDocNo = Clean(TransportDocNoText.Text), transDocDate = transportDocDate, transMode = mode, reasonCode = ParseRequiredInt(ReasonCodeText.Text, "Reason code"), reasonRem = Required(ReasonText.Text, "Remarks"), extnRsnCode = ParseRequiredInt(ReasonCodeText.Text, "Reason code"), fromPincode = ParseRequiredInt(FromPinText.Text, "Current PIN code"), consignmentStatus = "M", transitType = "", fromAddress1 = Required(FromPlaceText.Text, "Current place"), fromAddress2 = (string)null!, fromAddress3 = (string)null! },
            "CancelEWayBill" => new { ewbNo = ewb, cancelRsnCode = ParseRequiredInt(ReasonCodeText.Text, "Reason code"), cancelRmrk = Required(ReasonText.Text, "Remarks") },
            "CloseEWayBill" => new { ewbNo = ewb, closeDate = DateTime.Today.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), closeReason = Required(ReasonText.Text, "Remarks") },
            _ => throw new InvalidOperationException($"Unsupported operation '{operation}'.")
        };
        // With default options, null properties such as an empty transDocDate or fromAddress2 are
        // written as JSON null rather than left out.
        return JsonSerializer.Serialize(request, new JsonSerializerOptions { WriteIndented = true });
    }

    private void OperationCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
    }

    /// <summary>
    /// Returns null, despite the non-null return type, when no ComboBoxItem is selected or its Tag
    /// is null. Callers supply their own defaults with ??.
    /// </summary>
    private static string SelectedTag(ComboBox combo)
    {
        return (combo.SelectedItem as ComboBoxItem)?.Tag?.ToString()!;
    }

    private static void SelectTag(ComboBox combo, string tag)
    {
        // Matching ignores case. When no item matches, Items[0] is used, which requires the combo
        // to hold at least one item.
        combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(x => string.Equals(x.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase)) ?? combo.Items[0];
    }

    private static int ParseInt(string value, int fallback)
    {
        // Any text that does not parse gives the fallback. For example, "12 km" gives 0 when the
        // fallback is 0.
        return int.TryParse(value, out var parsed) ? parsed : fallback;
    }

    private static int? ParseNullableInt(string value)
    {
        return int.TryParse(value, out var parsed) ? parsed : null;
    }

    /// <summary>
    /// Non-numeric input is reported as "required" too, so "abc" for a reason code gets the same
    /// message as an empty box.
    /// </summary>
    private static int ParseRequiredInt(string value, string label)
    {
        if (!int.TryParse(value, out var parsed))
        {
            throw new InvalidOperationException($"{label} is required.");
        }

        return parsed;
    }

    private static string Required(string value, string label)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException($"{label} is required.");
        }

        return value.Trim();
    }

    private static string Clean(string value)
    {
        // Whitespace-only input becomes null rather than an empty string, so blank fields are
        // stored as null.
        return string.IsNullOrWhiteSpace(value) ? null! : value.Trim();
    }

    private static string NormalizeVehicle(string value)
    {
        // Drops every character that is not a letter or digit after upper-casing, and returns null
        // for blank input.
        return string.IsNullOrWhiteSpace(value) ? null! : new string(value.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
    }

    private static string Short(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "Not available";
        }

        // Values longer than 18 characters are cut to their first 18 plus an ellipsis, so a
        // 20-character number shows 18 characters and "…".
        return value.Length > 18 ? value.Substring(0, 18) + "…" : value;
    }
}
