/*
 * Shortens a string to at most the given length, keeping its start.
 */
namespace ObtaVex.ServiceHost;

internal static class ServiceHostTextExtensions
{
    public static string Truncate(this string value, int length) =>
        value.Length <= length ? value : value[..length];
}
