/*
 * Describes a template package's authored metadata. Its constants give the expected package type
 * and the current format versions, and they also serve as property defaults, so a newly
 * constructed manifest already carries the current type and versions. The validation options reuse
 * the two version constants as their default supported maximums.
 */
namespace ObtaVex.Printing.Contracts;

/// <summary>
/// The authored metadata stored as <c>manifest.json</c> in every print template package.
/// </summary>
public sealed class PrintTemplateManifest
{
    public const string ExpectedPackageType = "ObtaVex.PrintTemplate";
    public const int CurrentPackageVersion = 1;
    public const int CurrentDataContractVersion = 1;

    public string PackageType { get; set; } = ExpectedPackageType;

    public int PackageVersion { get; set; } = CurrentPackageVersion;

    public int TemplateVersion { get; set; } = 1;

    public Guid TemplateId { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public PrintTradeMode TradeMode { get; set; }

    public List<PrintDocumentType> DocumentTypes { get; set; } = [];

    public int DataContractVersion { get; set; } = CurrentDataContractVersion;

    public PrintTemplateEngine Engine { get; set; }

    public string? MinimumAppVersion { get; set; }

    /// <summary>
    /// Each timestamp initializer reads DateTimeOffset.UtcNow on its own, so the two values set at
    /// construction can differ by a few ticks.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    public string? Author { get; set; }

    public PrintPageDefinition Page { get; set; } = new();

    public List<string> RequiredCapabilities { get; set; } = [];

    public List<string> Tags { get; set; } = [];
}
