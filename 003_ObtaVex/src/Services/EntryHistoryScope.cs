/*
 * Limits entry history to sales documents or purchase documents.
 */
namespace ObtaVex.Services;

public enum EntryHistoryScope
{
    Sales,
    Purchase
}
