/*
 * Asks the repository for the active imported template for a document type and trade mode, and
 * wraps the answer in a record that tells callers whether to use the built-in format.
 */
using ObtaVex.Printing.Contracts;

namespace ObtaVex.Services.Printing;

public sealed record PrintTemplateResolution(
    PrintDocumentType DocumentType,
    PrintTradeMode TradeMode,
    PrintTemplatePackage? ImportedTemplate)
{
    /// <summary>
    /// True whenever no imported package was resolved.
    /// </summary>
    public bool UseBuiltInFormat => ImportedTemplate is null;
}

public sealed class PrintTemplateResolver : IPrintTemplateResolver
{
    private readonly IPrintTemplateRepository _repository;

    public PrintTemplateResolver(IPrintTemplateRepository repository)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    public PrintTemplateResolution Resolve(PrintDocumentType documentType, PrintTradeMode tradeMode)
    {
        return new PrintTemplateResolution(
            documentType,
            tradeMode,
            _repository.ResolveActive(documentType, tradeMode));
    }
}
