/*
 * Pairs each GST status with its display label and converts both ways: GetLabel turns a status
 * into its label, and TryParseLabel turns typed text back into a status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObtaVex.Models;

namespace ObtaVex.Services;

/// <summary>UX labels for GST status values.</summary>
public sealed class GstStatusOption
{
    public GstStatus Value { get; init; }
    public string Label { get; init; } = string.Empty;
}

public static class GstStatusOptions
{
    public static IReadOnlyList<GstStatusOption> All { get; } =
    new[]
    {
        new GstStatusOption { Value = GstStatus.Regular, Label = "Regular" },
        new GstStatusOption { Value = GstStatus.Composite, Label = "Composite" },
        new GstStatusOption { Value = GstStatus.NoGst, Label = "No GST" }
    };

    /// <summary>
    /// A status with no entry in All falls back to its enum name rather than returning null or an
    /// empty label.
    /// </summary>
    public static string GetLabel(GstStatus status) =>
        All.FirstOrDefault(o => o.Value == status)?.Label ?? status.ToString();

    public static bool TryParseLabel(string? text, out GstStatus status)
    {
        // The out value must be set before any return, so failed parses still report Regular, and
        // callers must check the result.
        status = GstStatus.Regular;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Matching trims the input and ignores case, so " no gst " gives NoGst.
        var match = All.FirstOrDefault(o =>
            string.Equals(o.Label, text.Trim(), StringComparison.OrdinalIgnoreCase));
        if (match == null)
            return false;

        status = match.Value;
        return true;
    }
}
