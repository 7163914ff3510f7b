/*
 * Shows transaction entry history as collapsible or as always on.
 */
namespace ObtaVex.Services;

public enum TransactionEntryHistoryDisplayMode
{
        Collapsible,
        AlwaysOn
}
