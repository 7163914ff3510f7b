/*
 * Bundles a rendered bill's fixed document with its paginator and page size, all required and set
 * only at construction.
 */
using System.Windows.Documents;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using Size = System.Windows.Size;

namespace ObtaVex.Services.Printing;

public sealed class DeclarativeBillRenderResult
{
    public required FixedDocument Document { get; init; }
    public required DocumentPaginator Paginator { get; init; }
    public required Size PageSize { get; init; }
}
