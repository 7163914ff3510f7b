/*
 * Keeps the list of bill layouts that the import screens choose from, and the saved layouts behind
 * it. List builds one definition per built-in reader name, with Id 0 and IsBuiltIn set, then
 * appends the active saved rows sorted by name. Save, Delete and MarkUsed each open their own
 * master context and dispose of it before returning. Save, List and Delete run
 * PurchaseImportSchemaUpgrader.EnsureMasterUpToDate on that context before they touch the table.
 * Saved rows pass through ToDefinition, which turns the ColumnMapJson text back into the column
 * list that Save wrote.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>
/// Lists, saves, deletes and counts the use of purchase bill layouts. The built-in readers of
/// PurchaseBillDocumentExtractor come first, then the active layouts saved in the master
/// "PurchaseBillFormats" table, whose column grid is kept as JSON in ColumnMapJson.
/// </summary>
public sealed class PurchaseBillFormatService
{
    private readonly IDatabaseManager _databaseManager;

    public PurchaseBillFormatService(IDatabaseManager databaseManager)
    {
        _databaseManager = databaseManager;
    }

    public IReadOnlyList<PurchaseBillFormatDefinition> List()
    {
        var formats = PurchaseBillDocumentExtractor.BuiltInFormatNames
            .Select(name => new PurchaseBillFormatDefinition
            {
                Name = name,
                BuiltInKey = name,
                IsBuiltIn = true,
                Description = $"Built-in reader for {name} bills."
            })
            .ToList();

        using var db = _databaseManager.GetMasterContext();
        PurchaseImportSchemaUpgrader.EnsureMasterUpToDate(db);
        // The rows are materialised with ToList before ToDefinition runs, because ToDefinition
        // calls JsonSerializer, which the database query cannot translate; inactive layouts are
        // left out here.
        formats.AddRange(db.PurchaseBillFormats.AsNoTracking()
            .Where(format => format.IsActive)
            .OrderBy(format => format.Name)
            .ToList()
            .Select(ToDefinition));
        return formats;
    }

    /// <summary>
    /// Adds the layout when its Id is 0, otherwise updates the saved row, and returns it as stored.
    /// A name already used by another layout is refused.
    /// </summary>
    public PurchaseBillFormatDefinition Save(PurchaseBillFormatDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        var name = definition.Name.Trim();
        if (name.Length == 0)
            throw new InvalidOperationException("Enter a format name.");

        using var db = _databaseManager.GetMasterContext();
        PurchaseImportSchemaUpgrader.EnsureMasterUpToDate(db);
        // Names are compared in lower case on both sides, so "Abc Pharma" clashes with "abc
        // pharma". The check covers every row other than the one being saved, inactive rows
        // included. For a new layout with Id 0, that means all rows.
        var lowered = name.ToLower();
        if (db.PurchaseBillFormats.Any(format => format.Id != definition.Id && format.Name.ToLower() == lowered))
            throw new InvalidOperationException($"A purchase bill format named \"{name}\" already exists.");

        var user = UserAuthorization.Session?.CurrentUsername ?? Environment.UserName;
        // An Id above 0 whose row no longer exists falls through to the add branch, so the layout
        // is stored as a new row with a new Id.
        var entity = definition.Id > 0
            ? db.PurchaseBillFormats.FirstOrDefault(format => format.Id == definition.Id)
            : null;
        if (entity == null)
        {
            entity = new PurchaseBillFormat
            {
                CreatedBy = user,
                CreatedDate = DateTime.Now
            };
            db.PurchaseBillFormats.Add(entity);
        }
        else
        {
            entity.ModifiedDate = DateTime.Now;
        }

        // A blank sample supplier is stored as null and any other value is trimmed. Saving always
        // sets IsActive. ToDefinition reads the entity after SaveChanges, so the returned Id is
        // the stored one.
        entity.Name = name;
        entity.Signature = definition.Signature ?? string.Empty;
        entity.SampleSupplier = string.IsNullOrWhiteSpace(definition.SampleSupplier) ? null : definition.SampleSupplier.Trim();
        entity.ColumnMapJson = JsonSerializer.Serialize(definition.Columns.ToList());
        entity.IsActive = true;
        db.SaveChanges();
        return ToDefinition(entity);
    }

    public void Delete(int id)
    {
        using var db = _databaseManager.GetMasterContext();
        PurchaseImportSchemaUpgrader.EnsureMasterUpToDate(db);
        var entity = db.PurchaseBillFormats.FirstOrDefault(format => format.Id == id);
        // An unknown id is ignored; a row that is found is removed from the table, not just marked
        // inactive.
        if (entity == null)
            return;
        db.PurchaseBillFormats.Remove(entity);
        db.SaveChanges();
    }

    /// <summary>Counts one more bill read with the saved layout.</summary>
    public void MarkUsed(int id)
    {
        // Built-in readers and unsaved layouts have Id 0, so their use is never counted.
        if (id <= 0)
            return;
        using var db = _databaseManager.GetMasterContext();
        var entity = db.PurchaseBillFormats.FirstOrDefault(format => format.Id == id);
        if (entity == null)
            return;
        entity.UseCount++;
        entity.LastUsedDate = DateTime.Now;
        db.SaveChanges();
    }

    private static PurchaseBillFormatDefinition ToDefinition(PurchaseBillFormat format) => new()
    {
        Id = format.Id,
        Name = format.Name,
        Signature = format.Signature,
        SampleSupplier = format.SampleSupplier,
        Description = string.IsNullOrWhiteSpace(format.SampleSupplier)
            ? "Saved layout."
            : $"Saved layout from {format.SampleSupplier}.",
        UseCount = format.UseCount,
        Columns = JsonSerializer.Deserialize<List<PurchaseBillFormatColumn>>(
            string.IsNullOrWhiteSpace(format.ColumnMapJson) ? "[]" : format.ColumnMapJson) ?? []
    };
}
