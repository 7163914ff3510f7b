/*
 * Holds the release fields carried in the signed payload. JSON properties the payload leaves out
 * keep these defaults.
 */
#nullable enable
using System;

namespace ObtaVex.Services.Updates;

public sealed record UpdateRelease
{
    public string Product { get; init; } = "ObtaVex";
    public string Channel { get; init; } = "stable";
    public string Version { get; init; } = "0.0.0";
    public string MinimumVersion { get; init; } = "0.0.0";
    public string DownloadUrl { get; init; } = "";
    public string Sha256 { get; init; } = "";
    public long Size { get; init; }
    public string Notes { get; init; } = "";
    /// <summary>
    /// Defaults to true, so a payload that omits it is blocked by EnsureCanInstall.
    /// </summary>
    public bool RequiresMaintenance { get; init; } = true;
    public DateTimeOffset PublishedUtc { get; init; }
    public DateTimeOffset ExpiresUtc { get; init; }
}
