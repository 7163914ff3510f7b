/*
 * Exposes a document's print and modify counts, its last modified date, and the id and name of the
 * user who created it and the user who last changed it.
 */
namespace ObtaVex.Models.Shared;

public interface IDocumentUserAudit
{
    int PrintCount { get; set; }
    int ModifyCount { get; set; }
    DateTime? ModifiedDate { get; set; }
    int? CreatedByUserId { get; set; }
    string? CreatedByUsername { get; set; }
    int? LastModifiedByUserId { get; set; }
    string? LastModifiedByUsername { get; set; }
}
