using ObtaVex.Printing.Contracts;

namespace ObtaVex.Services.Printing
{
    /// <summary>
    /// Resolves which template package to use for a given (DocumentType, TradeMode).
    /// Resolution order: active custom (template in repository files) → built-in → no template.
    /// </summary>
    public interface IPrintTemplateResolver
    {
        /// <summary>
        /// Always returns a resolution object, which can report that no template exists at all.
        /// </summary>
        PrintTemplateResolution Resolve(PrintDocumentType documentType, PrintTradeMode tradeMode);
    }
}
