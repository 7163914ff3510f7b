/*
 * Limits a levy to sales documents, purchase documents, or both.
 */
namespace ObtaVex.Models.Enums;

public enum LevyDocumentScope
{
    Sales = 0,
    Purchase = 1,
    Both = 2
}
