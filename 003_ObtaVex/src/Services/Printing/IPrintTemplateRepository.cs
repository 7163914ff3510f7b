/*
 * Declares storage of installed print template packages. It can list installed packages and import
 * one from a path. It can mark a template id and version active for a document type or deactivate
 * it. It resolves the active package for a document type and trade mode, and that result may be
 * null.
 */
using System;
using System.Collections.Generic;
using ObtaVex.Printing.Contracts;

namespace ObtaVex.Services.Printing
{
    /// <summary>
    /// Filesystem repository for installed fr80 packages. Layout:
    ///   %ProgramData%\ObtaVex\PrintTemplates\installed\&lt;id&gt;\v&lt;version&gt;\document.fr80
    ///   %ProgramData%\ObtaVex\PrintTemplates\active\&lt;documentType&gt;.json
    /// </summary>
    public interface IPrintTemplateRepository
    {
        string StorageDirectory { get; }

        IReadOnlyList<InstalledPrintTemplate> GetInstalledTemplates();
        PrintTemplateImportResult Import(string packagePath);
        void SetActive(Guid templateId, int templateVersion, PrintDocumentType documentType);
        void Deactivate(PrintDocumentType documentType);
        PrintTemplatePackage? ResolveActive(PrintDocumentType documentType, PrintTradeMode tradeMode);
    }
}
