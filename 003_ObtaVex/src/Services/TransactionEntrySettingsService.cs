/*
 * Loads, caches and saves per-screen transaction entry settings as indented JSON files named after
 * the screen key in the application config directory. GetSettings serves results from a
 * case-insensitive in-memory cache under a single lock. On a miss, Load reads the file or, for the
 * sales invoice and the two retail screens, builds first-time defaults from legacy header settings
 * or from another screen's settings. Every loaded result passes through BuildMergedSettings, which
 * fills in field lists and default flags. Saves write the file, replace the cache entry and raise
 * SettingsSaved, while Reload only drops the cache entry so the next read returns to disk.
 */
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using System.IO;
using System.Text.Json;

namespace ObtaVex.Services;

public static class TransactionEntrySettingsService
{
    /// <summary>
    /// These are local copies of registry screen keys, used to choose per-screen loading and
    /// mirroring rules. Their values match the TransactionEntryScreenRegistry constants of the same
    /// names.
    /// </summary>
    public const string SalesInvoiceScreen = "SalesInvoice";
    public const string RetailSalesInvoiceScreen = "RetailSalesInvoice";
    public const string PurchaseInvoiceScreen = "PurchaseInvoice";
    public const string SalesReturnScreen = "SalesReturn";
    public const string RetailSalesReturnScreen = "RetailSalesReturn";
    public const string ReceiptScreen = "Receipt";
    public const string PaymentScreen = "Payment";

    /// <summary>
    /// Holds one settings object per screen key, with keys compared without regard to case so
    /// "salesinvoice" and "SalesInvoice" share an entry. All access through the public methods is
    /// guarded by _lock.
    /// </summary>
    private static readonly Dictionary<string, TransactionEntrySettings> _cache =
        new(StringComparer.OrdinalIgnoreCase);

    private static readonly object _lock = new();

    /// <summary>Gets merged settings for a screen, reading from cache or disk.</summary>
    public static TransactionEntrySettings GetSettings(string screenKey)
    {
        lock (_lock)
        {
            // A cache hit returns the same instance that was cached earlier, so every caller
            // shares it, and changes made to it stay visible until Reload or a save replaces it.
            if (_cache.TryGetValue(screenKey, out var cached))
                return cached;

            // The load runs inside the lock, so concurrent first reads of one screen load it only
            // once. Load can call back into GetSettings for a related screen; this works because
            // Monitor locks are re-entrant on the same thread.
            var settings = Load(screenKey);
            _cache[screenKey] = settings;
            return settings;
        }
    }

    /// <summary>
    /// Raised with the screen key after each settings file is written. In SaveSettings it is raised
    /// while _lock is still held.
    /// </summary>
    public static event Action<string>? SettingsSaved;

    /// <summary>Saves settings for a screen to disk and updates the cache.</summary>
    public static void SaveSettings(string screenKey, TransactionEntrySettings settings)
    {
        lock (_lock)
        {
            // Overwrites ScreenKey on the passed object so that the file contents and the cache
            // entry agree with the key they are stored under. That same instance then becomes the
            // cache entry.
            settings.ScreenKey = screenKey;
            // Creates the config directory if needed, and WriteAllText replaces any earlier file.
            // If serialization or the write throws, the exception reaches the caller and the cache
            // keeps its previous entry, because the cache is updated only after the write.
            Directory.CreateDirectory(GetConfigDirectory());
            var path = GetSettingsPath(screenKey);
            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(path, json);
            _cache[screenKey] = settings;

            SettingsSaved?.Invoke(screenKey);
        }
    }

    /// <summary>
    /// Copies layout from an invoice screen onto its related screens. The sales invoice feeds
    /// SalesChallan, SalesReturnChallan and SalesReturn, and the purchase invoice feeds
    /// PurchaseChallan, PurchaseReturnChallan and PurchaseReturn. Any other key does nothing. For
    /// the two return screens, the header remap writes the InvoiceNo field's settings onto NoteNo.
    /// </summary>
    private static void MirrorRelatedScreens(string primaryScreenKey, TransactionEntrySettings primary)
    {
        if (string.Equals(primaryScreenKey, SalesInvoiceScreen, StringComparison.OrdinalIgnoreCase))
        {
            MirrorToTarget(primary, "SalesChallan");
            MirrorToTarget(primary, "SalesReturnChallan");
            MirrorToTarget(primary, SalesReturnScreen, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["InvoiceNo"] = "NoteNo",
            });
            return;
        }

        if (string.Equals(primaryScreenKey, PurchaseInvoiceScreen, StringComparison.OrdinalIgnoreCase))
        {
            MirrorToTarget(primary, "PurchaseChallan");
            MirrorToTarget(primary, "PurchaseReturnChallan");
            MirrorToTarget(primary, "PurchaseReturn", new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["InvoiceNo"] = "NoteNo",
            });
        }
    }

    private static void MirrorToTarget(
        TransactionEntrySettings primary,
        string targetScreenKey,
        IReadOnlyDictionary<string, string>? headerKeyRemap = null)
    {
        // The target starts from BuildMergedSettings with no saved data, not from its current
        // file. As a result, target fields that the primary does not match keep default values,
        // and options that are not copied below, such as the retail flags and payment slots, are
        // reset to defaults.
        var target = BuildMergedSettings(targetScreenKey);
        CopyMirroredFields(primary.HeaderFields, target.HeaderFields, headerKeyRemap);
        CopyMirroredFields(primary.LineColumns, target.LineColumns, keyRemap: null);
        CopyMirroredFields(primary.FooterFields, target.FooterFields, keyRemap: null);

        // Only these shared behaviour flags are copied from the primary; the retail-specific
        // options are not.
        target.AutoFullSchemeEnabled = primary.AutoFullSchemeEnabled;
        target.SaveF10Behaviour = primary.SaveF10Behaviour;
        target.PromptAdjustPendingCreditNotes = primary.PromptAdjustPendingCreditNotes;
        target.PromptAdjustPendingDebitNotes = primary.PromptAdjustPendingDebitNotes;
        target.PromptSettlePurchaseReturnChallanClaims = primary.PromptSettlePurchaseReturnChallanClaims;

        // Writes the target's file, replaces its cache entry and raises SettingsSaved with the
        // target key.
        SaveSettingsWithoutMirror(targetScreenKey, target);
    }

    /// <summary>
    /// Performs the same steps as SaveSettings, but does not acquire _lock itself.
    /// </summary>
    private static void SaveSettingsWithoutMirror(string screenKey, TransactionEntrySettings settings)
    {
        settings.ScreenKey = screenKey;
        Directory.CreateDirectory(GetConfigDirectory());
        var path = GetSettingsPath(screenKey);
        var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(path, json);
        _cache[screenKey] = settings;
        SettingsSaved?.Invoke(screenKey);
    }

    /// <summary>
    /// For each source field, finds the target field whose key matches case-insensitively, applying
    /// the optional remap first. Source fields with no match are ignored, and target fields absent
    /// from the source keep their values. Visibility, tab stop and tab order are always copied,
    /// while a blank label or a width of zero or less leaves the target's label or width unchanged.
    /// For example, source InvoiceNo with remap to NoteNo, label "Bill No" and width 0 sets
    /// NoteNo's label to "Bill No" but keeps its width.
    /// </summary>
    private static void CopyMirroredFields(
        IReadOnlyList<EntryFieldSetting> source,
        List<EntryFieldSetting> target,
        IReadOnlyDictionary<string, string>? keyRemap = null)
    {
        foreach (var sourceField in source)
        {
            var key = keyRemap is not null && keyRemap.TryGetValue(sourceField.Key, out var mapped)
                ? mapped
                : sourceField.Key;

            var targetField = target.FirstOrDefault(f =>
                string.Equals(f.Key, key, StringComparison.OrdinalIgnoreCase));
            if (targetField is null)
                continue;

            targetField.IsVisible = sourceField.IsVisible;
            targetField.TabStop = sourceField.TabStop;
            targetField.TabOrder = sourceField.TabOrder;
            if (!string.IsNullOrWhiteSpace(sourceField.Label))
                targetField.Label = sourceField.Label;
            if (sourceField.Width > 0)
                targetField.Width = sourceField.Width;
        }
    }

    /// <summary>
    /// Only evicts the cache entry, and removing an absent key does nothing. The next GetSettings
    /// call then reads from disk and merges again.
    /// </summary>
    public static void Reload(string screenKey)
    {
        lock (_lock) { _cache.Remove(screenKey); }
    }

    /// <summary>
    /// Chooses the saved source in this order: the screen's JSON file if it exists; otherwise
    /// first-time defaults for SalesInvoice (from the legacy header), RetailSalesInvoice (from
    /// SalesInvoice) or RetailSalesReturn (from RetailSalesInvoice). Every other screen starts from
    /// null. Any exception while reading, parsing or building is swallowed before saved is
    /// assigned, so a corrupt file produces plain defaults.
    /// </summary>
    private static TransactionEntrySettings Load(string screenKey)
    {
        TransactionEntrySettings? saved = null;

        try
        {
            var path = GetSettingsPath(screenKey);
            if (File.Exists(path))
                saved = JsonSerializer.Deserialize<TransactionEntrySettings>(File.ReadAllText(path));
            else if (string.Equals(screenKey, SalesInvoiceScreen, StringComparison.OrdinalIgnoreCase))
                saved = BuildFromLegacySalesHeader();
            else if (string.Equals(screenKey, RetailSalesInvoiceScreen, StringComparison.OrdinalIgnoreCase))
                saved = BuildRetailDefaultsFromSalesInvoice();
            else if (string.Equals(screenKey, RetailSalesReturnScreen, StringComparison.OrdinalIgnoreCase))
                saved = BuildRetailDefaultsFromSalesReturn();
        }
        catch { }

        // Every case goes through BuildMergedSettings, including a null saved value and settings
        // read straight from a file.
        return BuildMergedSettings(screenKey, saved);
    }

    /// <summary>
    /// Starts from catalog copies of all header, line and footer fields, then overlays the legacy
    /// sales invoice header settings onto the fields those settings cover.
    /// </summary>
    private static TransactionEntrySettings BuildFromLegacySalesHeader()
    {
        var legacy = SalesInvoiceHeaderSettingsService.Settings;
        var settings = new TransactionEntrySettings
        {
            ScreenKey = SalesInvoiceScreen,
            HeaderFields = TransactionEntryFieldCatalog.CloneCatalog(TransactionEntryFieldCatalog.AllHeaderFields),
            LineColumns = TransactionEntryFieldCatalog.CloneCatalog(TransactionEntryFieldCatalog.AllLineColumns),
            FooterFields = TransactionEntryFieldCatalog.CloneCatalog(TransactionEntryFieldCatalog.AllFooterFields),
        };
        ApplyLegacyHeader(settings, legacy);
        return settings;
    }

    /// <summary>
    /// Returns DateTime.MinValue both when no file exists and when the lookup throws. A screen that
    /// was never saved therefore compares as older than any saved one, and callers need no
    /// exception handling.
    /// </summary>
    public static DateTime GetSettingsLastWriteTimeUtc(string screenKey)
    {
        try
        {
            var path = GetSettingsPath(screenKey);
            return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
        }
        catch
        {
            return DateTime.MinValue;
        }
    }

    /// <summary>
    /// Seeds the retail sale screen from the sales invoice's current settings. Scheme and F10
    /// behaviour are copied. Header and line fields are copied except the patient, doctor and Unit
    /// keys. Header tab order stays at retail defaults while line tab order follows the sales
    /// screen, and the footer becomes a copy of the sales footer list.
    /// </summary>
    private static TransactionEntrySettings BuildRetailDefaultsFromSalesInvoice()
    {
        // This runs while the outer GetSettings already holds _lock. The re-entrant lock lets it
        // proceed, and it also caches SalesInvoice as a side effect.
        var salesSaved = GetSettings(SalesInvoiceScreen);
        var settings = BuildMergedSettings(RetailSalesInvoiceScreen);

        settings.AutoFullSchemeEnabled = salesSaved.AutoFullSchemeEnabled;
        settings.SaveF10Behaviour = salesSaved.SaveF10Behaviour;

        CopyInitialRetailFields(salesSaved.HeaderFields, settings.HeaderFields, copyTabOrder: false);
        CopyInitialRetailFields(salesSaved.LineColumns, settings.LineColumns, copyTabOrder: true);
        // Cloned rather than shared, so later edits to one screen's footer objects do not change
        // the other screen's cached settings.
        settings.FooterFields = salesSaved.FooterFields.Select(CloneField).ToList();

        return settings;
    }

    /// <summary>
    /// Seeds the retail return screen from the retail sale screen, which may itself be seeded from
    /// the sales invoice. On first use this gives the chain SalesInvoice to RetailSalesInvoice to
    /// RetailSalesReturn. Retail flags, the default doctor and normalized payment slots are carried
    /// over in addition to scheme and F10 behaviour.
    /// </summary>
    private static TransactionEntrySettings BuildRetailDefaultsFromSalesReturn()
    {
        var salesSaved = GetSettings(RetailSalesInvoiceScreen);
        var settings = BuildMergedSettings(RetailSalesReturnScreen);

        settings.AutoFullSchemeEnabled = salesSaved.AutoFullSchemeEnabled;
        settings.SaveF10Behaviour = salesSaved.SaveF10Behaviour;
        settings.RetailPatientCodeAuto = salesSaved.RetailPatientCodeAuto;
        settings.RetailPatientAutoHelp = salesSaved.RetailPatientAutoHelp;
        settings.RetailDoctorAutoHelp = salesSaved.RetailDoctorAutoHelp;
        settings.DefaultRetailDoctorId = salesSaved.DefaultRetailDoctorId;
        settings.RetailPaymentModesEnabled = salesSaved.RetailPaymentModesEnabled;
        settings.RetailPaymentSlots = RetailPaymentAllocationHelper.NormalizeSlots(salesSaved.RetailPaymentSlots);

        CopyInitialRetailFields(salesSaved.HeaderFields, settings.HeaderFields, copyTabOrder: false);
        // The return header uses NoteNo where the sale uses InvoiceNo, so NoteNo takes InvoiceNo's
        // visibility, tab stop, tab order and width, while its own label is kept. Width is copied
        // here even when it is zero. If either field is missing, nothing is copied.
        var noteNo = settings.HeaderFields.FirstOrDefault(f =>
            string.Equals(f.Key, "NoteNo", StringComparison.OrdinalIgnoreCase));
        var invoiceNo = salesSaved.HeaderFields.FirstOrDefault(f =>
            string.Equals(f.Key, "InvoiceNo", StringComparison.OrdinalIgnoreCase));
        if (noteNo is not null && invoiceNo is not null)
        {
            noteNo.IsVisible = invoiceNo.IsVisible;
            noteNo.TabStop = invoiceNo.TabStop;
            noteNo.TabOrder = invoiceNo.TabOrder;
            noteNo.Width = invoiceNo.Width;
        }

        CopyInitialRetailFields(salesSaved.LineColumns, settings.LineColumns, copyTabOrder: true);
        // Disposition is forced visible regardless of the sale screen's line settings.
        var disposition = settings.LineColumns.FirstOrDefault(f =>
            string.Equals(f.Key, "Disposition", StringComparison.OrdinalIgnoreCase));
        if (disposition is not null)
            disposition.IsVisible = true;

        settings.FooterFields = salesSaved.FooterFields.Select(CloneField).ToList();

        return settings;
    }

    /// <summary>
    /// Copies label, width, visibility and tab stop onto the target field with a matching key,
    /// compared case-insensitively. RetailHeaderKeys and Unit are skipped so those fields keep the
    /// target's defaults. Unlike CopyMirroredFields, blank labels and zero widths are copied too.
    /// Tab order is copied only when copyTabOrder is true.
    /// </summary>
    private static void CopyInitialRetailFields(
        IReadOnlyList<EntryFieldSetting> source,
        List<EntryFieldSetting> target,
        bool copyTabOrder)
    {
        foreach (var sourceField in source)
        {
            if (RetailHeaderKeys.Contains(sourceField.Key)
                || string.Equals(sourceField.Key, "Unit", StringComparison.OrdinalIgnoreCase))
                continue;

            var targetField = target.FirstOrDefault(field =>
                string.Equals(field.Key, sourceField.Key, StringComparison.OrdinalIgnoreCase));
            if (targetField is null)
                continue;

            targetField.IsVisible = sourceField.IsVisible;
            targetField.TabStop = sourceField.TabStop;
            targetField.Width = sourceField.Width;
            targetField.Label = sourceField.Label;
            if (copyTabOrder)
                targetField.TabOrder = sourceField.TabOrder;
        }
    }

    /// <summary>
    /// Copies every field into a new object so the result shares no reference with the source.
    /// </summary>
    private static EntryFieldSetting CloneField(EntryFieldSetting field) => new()
    {
        Key = field.Key,
        Label = field.Label,
        IsVisible = field.IsVisible,
        TabStop = field.TabStop,
        TabOrder = field.TabOrder,
        Width = field.Width,
    };

    /// <summary>Merges saved settings with all available fields, returning a complete list.</summary>
    private static TransactionEntrySettings BuildMergedSettings(
        string screenKey,
        TransactionEntrySettings? saved = null)
    {
        // Unregistered keys get no catalog merge: the saved lists are used as they are, as the
        // same list objects, or empty when saved is null. The retail options keep their property
        // defaults: the retail flags are true, payment modes are off, slots are empty and there is
        // no doctor.
        if (TransactionEntryScreenRegistry.Find(screenKey) is null)
        {
            return new TransactionEntrySettings
            {
                ScreenKey = screenKey,
                AutoFullSchemeEnabled = saved?.AutoFullSchemeEnabled ?? false,
                SaveF10Behaviour = saved?.SaveF10Behaviour ?? TransactionSaveF10Behaviour.SaveAndNew,
                PromptAdjustPendingCreditNotes = saved?.PromptAdjustPendingCreditNotes ?? true,
                PromptAdjustPendingDebitNotes = saved?.PromptAdjustPendingDebitNotes ?? true,
                PromptSettlePurchaseReturnChallanClaims = saved?.PromptSettlePurchaseReturnChallanClaims ?? true,
                HeaderFields = saved?.HeaderFields ?? [],
                LineColumns = saved?.LineColumns ?? [],
                FooterFields = saved?.FooterFields ?? [],
            };
        }

        // Registered screens get each list from MergeWithSaved against the full catalog with the
        // screen key, and slots are normalized even when saved is null. With saved null,
        // SaveF10Behaviour is SaveAndNew, the three prompt flags and the retail flags are true,
        // and AutoFullSchemeEnabled and RetailPaymentModesEnabled are false.
        return new TransactionEntrySettings
        {
            ScreenKey = screenKey,
            AutoFullSchemeEnabled = saved?.AutoFullSchemeEnabled ?? false,
            SaveF10Behaviour = saved?.SaveF10Behaviour ?? TransactionSaveF10Behaviour.SaveAndNew,
            PromptAdjustPendingCreditNotes = saved?.PromptAdjustPendingCreditNotes ?? true,
            PromptAdjustPendingDebitNotes = saved?.PromptAdjustPendingDebitNotes ?? true,
            PromptSettlePurchaseReturnChallanClaims = saved?.PromptSettlePurchaseReturnChallanClaims ?? true,
            RetailPatientCodeAuto = saved?.RetailPatientCodeAuto ?? true,
            RetailPatientAutoHelp = saved?.RetailPatientAutoHelp ?? true,
            RetailDoctorAutoHelp = saved?.RetailDoctorAutoHelp ?? true,
            DefaultRetailDoctorId = saved?.DefaultRetailDoctorId,
            RetailPaymentModesEnabled = saved?.RetailPaymentModesEnabled ?? false,
            RetailPaymentSlots = RetailPaymentAllocationHelper.NormalizeSlots(saved?.RetailPaymentSlots),
            HeaderFields = TransactionEntryFieldCatalog.MergeWithSaved(
                TransactionEntryFieldCatalog.AllHeaderFields, saved?.HeaderFields, screenKey),
            LineColumns = TransactionEntryFieldCatalog.MergeWithSaved(
                TransactionEntryFieldCatalog.AllLineColumns, saved?.LineColumns, screenKey),
            FooterFields = TransactionEntryFieldCatalog.MergeWithSaved(
                TransactionEntryFieldCatalog.AllFooterFields, saved?.FooterFields, screenKey),
        };
    }

    /// <summary>
    /// These patient and doctor header keys are never copied from the source screen during
    /// first-time retail seeding.
    /// </summary>
    private static readonly HashSet<string> RetailHeaderKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "PatientCode", "PatientName", "PatientMobile", "PatientPlace", "DoctorName",
    };

    /// <summary>
    /// Maps each legacy header property group onto the catalog field with the same key. InvoiceNo
    /// always gets a tab stop, and Remarks passes width 0 so its catalog width is kept. The four
    /// footer fields are forced visible with fixed tab orders 10, 20, 30 and 40 and width 80; only
    /// their tab stop comes from the legacy settings.
    /// </summary>
    private static void ApplyLegacyHeader(TransactionEntrySettings settings, SalesInvoiceHeaderSettings legacy)
    {
        SetField(settings.HeaderFields, "Series", legacy.SeriesVisible, legacy.SeriesTabStop, legacy.SeriesTabOrder, legacy.SeriesWidth);
        SetField(settings.HeaderFields, "InvoiceNo", legacy.InvoiceNoVisible, true, legacy.InvoiceNoTabOrder, legacy.InvoiceNoWidth);
        SetField(settings.HeaderFields, "Date", legacy.DateVisible, legacy.DateTabStop, legacy.DateTabOrder, legacy.DateWidth);
        SetField(settings.HeaderFields, "Party", legacy.PartyVisible, legacy.PartyTabStop, legacy.PartyTabOrder, legacy.PartyWidth);
        SetField(settings.HeaderFields, "Transport", legacy.TransportVisible, legacy.TransportTabStop, legacy.TransportTabOrder, legacy.TransportWidth);
        SetField(settings.HeaderFields, "Salesman", legacy.SalesmanVisible, legacy.SalesmanTabStop, legacy.SalesmanTabOrder, legacy.SalesmanWidth);
        SetField(settings.HeaderFields, "ChallanNo", legacy.ChallanNoVisible, legacy.ChallanNoTabStop, legacy.ChallanNoTabOrder, legacy.ChallanNoWidth);
        SetField(settings.HeaderFields, "ChallanDate", legacy.ChallanDateVisible, legacy.ChallanDateTabStop, legacy.ChallanDateTabOrder, legacy.ChallanDateWidth);
        SetField(settings.HeaderFields, "OrderNo", legacy.OrderNoVisible, legacy.OrderNoTabStop, legacy.OrderNoTabOrder, legacy.OrderNoWidth);
        SetField(settings.HeaderFields, "OrderDate", legacy.OrderDateVisible, legacy.OrderDateTabStop, legacy.OrderDateTabOrder, legacy.OrderDateWidth);
        SetField(settings.HeaderFields, "Remarks", legacy.RemarksVisible, legacy.RemarksTabStop, legacy.RemarksTabOrder, 0);

        SetField(settings.FooterFields, "BILL_DISC", true, legacy.DiscountTabStop, 10, 80);
        SetField(settings.FooterFields, "FREIGHT", true, legacy.OtherChargesTabStop, 20, 80);
        SetField(settings.FooterFields, "TCS", true, legacy.TcsTdsTabStop, 30, 80);
        SetField(settings.FooterFields, "ADJ", true, legacy.AdjustmentTabStop, 40, 80);
    }

    private static void SetField(
        List<EntryFieldSetting> fields, string key,
        bool visible, bool tabStop, int tabOrder, int width)
    {
        // Unlike the other lookups here, this key match is exact and case-sensitive, and an absent
        // key is silently ignored.
        var field = fields.FirstOrDefault(f => f.Key == key);
        if (field is null) return;
        field.IsVisible = visible;
        field.TabStop = tabStop;
        field.TabOrder = tabOrder;
        // Width is applied only when positive, so passing 0 keeps the field's current width.
        if (width > 0) field.Width = width;
    }

    /// <summary>
    /// Builds fresh defaults without reading the disk or the cache, and neither saves nor caches
    /// the result.
    /// </summary>
    public static TransactionEntrySettings CreateDefaults(string screenKey) => BuildMergedSettings(screenKey);

    private static string GetConfigDirectory() => AppPaths.GetApplicationConfigDirectory();

    /// <summary>
    /// The file name embeds the key exactly as passed, for example
    /// TransactionEntrySettings_SalesInvoice.json. Although the cache ignores case, the file name
    /// keeps the caller's casing.
    /// </summary>
    private static string GetSettingsPath(string screenKey) =>
        Path.Combine(GetConfigDirectory(), $"TransactionEntrySettings_{screenKey}.json");
}
