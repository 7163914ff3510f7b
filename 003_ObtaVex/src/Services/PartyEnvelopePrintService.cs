/*
 * Opens an envelope print window for a party. The party is loaded with its city, area and state,
 * and the firm's print details are fetched. A "To," block of lines is built from the party and a
 * "From," block from the firm. Both blocks skip blank values and trim what they keep.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using ObtaVex.Windows;

namespace ObtaVex.Services;

public static class PartyEnvelopePrintService
{
    /// <returns>True when the print window was opened.</returns>
    public static bool TryPrintEnvelope(int partyId)
    {
        // City, Area and State are included so they are loaded with the party that the address
        // lines are built from.
        using var master = AppServiceProvider.Current.GetRequiredService<IDatabaseManager>().GetMasterContext();
        var party = master.Parties.AsNoTracking()
            .Include(p => p.City)
            .Include(p => p.Area)
            .Include(p => p.State)
            .FirstOrDefault(p => p.Id == partyId);

        if (party == null)
        {
            MessageBox.Show("Party not found.", "Envelope",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        FirmPrintDetails firm;
        try
        {
            firm = AppServiceProvider.Current.GetRequiredService<IFirmContextService>().GetPrintDetails();
        }
        catch
        {
            firm = FirmPrintDetails.Empty;
        }

        var toLines = BuildToLines(party);
        var fromLines = BuildFromLines(firm);
        // The print name is preferred whenever it has any non-blank text; otherwise the party name
        // is used.
        var toName = string.IsNullOrWhiteSpace(party.PrintName) ? party.Name : party.PrintName;

        EnvelopePrintWindow.Show(toName, toLines, fromLines, firm.IsConfigured);
        return true;
    }

    public static List<string> BuildToLines(Party party)
    {
        var lines = new List<string> { "To," };
        var toName = string.IsNullOrWhiteSpace(party.PrintName) ? party.Name : party.PrintName.Trim();
        if (!string.IsNullOrWhiteSpace(toName))
            lines.Add(toName.Trim());
        lines.AddRange(PartyStatusFormatting.BuildAddressLines(party));
        var phone = PartyStatusFormatting.FormatPhone(party);
        if (!string.IsNullOrWhiteSpace(phone))
            lines.Add(phone);
        if (!string.IsNullOrWhiteSpace(party.Email))
            lines.Add(party.Email.Trim());
        return lines;
    }

    public static List<string> BuildFromLines(FirmPrintDetails firm)
    {
        var lines = new List<string> { "From," };
        // A null or unconfigured firm yields only the "From," heading.
        if (firm == null || !firm.IsConfigured)
            return lines;

        lines.Add(firm.Name.Trim());
        Add(lines, firm.AddressLine1);
        Add(lines, firm.AddressLine2);
        Add(lines, firm.AddressLine3);

        // City and pin share one line joined by " - "; if only one is present, it stands alone.
        var cityPin = new List<string>();
        if (!string.IsNullOrWhiteSpace(firm.CityName)) cityPin.Add(firm.CityName.Trim());
        if (!string.IsNullOrWhiteSpace(firm.Pin)) cityPin.Add(firm.Pin.Trim());
        if (cityPin.Count > 0)
            lines.Add(string.Join(" - ", cityPin));

        Add(lines, firm.StateName);

        // Numbers are trimmed before duplicates are removed, so an identical mobile and second
        // phone print once; two different numbers print as "mobile / phone2".
        var phones = new[] { firm.Mobile, firm.Phone2 }
            .Where(phone => !string.IsNullOrWhiteSpace(phone))
            .Select(phone => phone.Trim())
            .Distinct()
            .ToList();
        if (phones.Count > 0)
            lines.Add(string.Join(" / ", phones));

        Add(lines, firm.Email);
        return lines;
    }

    /// <summary>
    /// Appends the trimmed value only when it has non-blank text.
    /// </summary>
    private static void Add(List<string> lines, string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            lines.Add(value.Trim());
    }
}
