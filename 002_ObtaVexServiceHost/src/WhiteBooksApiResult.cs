/*
 * Immutable outcome of an API call: success and transient flags, HTTP status, body, error code,
 * message.
 */
using System.Net;

namespace ObtaVex.ServiceHost
{
    internal sealed record WhiteBooksApiResult(
        bool IsSuccess,
        bool IsTransient,
        HttpStatusCode StatusCode,
        string? Body,
        string? ErrorCode,
        string? Message);
}
