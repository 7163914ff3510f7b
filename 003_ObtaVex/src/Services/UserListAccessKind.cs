/*
 * Groups user access lists into transaction, master, status and utility kinds.
 */
namespace ObtaVex.Services;

public enum UserListAccessKind
{
        Transaction,
        Master,
        Status,
        Utility
}
