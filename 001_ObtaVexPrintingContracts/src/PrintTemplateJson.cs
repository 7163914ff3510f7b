/*
 * Builds the shared JSON settings for template files: web defaults, case-insensitive property
 * names, enums written as names, and strict parsing without comments or trailing commas.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObtaVex.Printing.Contracts;

public static class PrintTemplateJson
{
    public static JsonSerializerOptions CreateOptions(bool writeIndented = false)
    {
        return new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = writeIndented,
            AllowTrailingCommas = false,
            ReadCommentHandling = JsonCommentHandling.Disallow,
            Converters = { new JsonStringEnumConverter() }
        };
    }
}
