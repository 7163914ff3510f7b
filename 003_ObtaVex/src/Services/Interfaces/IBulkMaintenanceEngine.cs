/*
 * Runs bulk maintenance on masters and transactions: multi-edit, delete and merge. Each call
 * returns a BulkOpResult and accepts an optional cancellation token. Delete and merge each have a
 * preview method with the same arguments, so a caller can preview with identical inputs before
 * running the real call.
 */
namespace ObtaVex.Services.Interfaces;

public interface IBulkMaintenanceEngine
{
    /// <summary>
    /// Remaps account groups in one call; it takes only a cancellation token.
    /// </summary>
    Task<BulkOpResult> RemapReckonAccountGroupsAsync(CancellationToken cancellationToken = default);

    Task<BulkOpResult> MultiEditMastersAsync(BulkMasterEditRequest request, CancellationToken cancellationToken = default);

    Task<BulkOpResult> MultiEditTransactionsAsync(BulkTransactionEditRequest request, CancellationToken cancellationToken = default);

    Task<BulkOpResult> PreviewDeleteMastersAsync(BulkMasterKind kind, IReadOnlyList<int> ids, CancellationToken cancellationToken = default);

    Task<BulkOpResult> MultiDeleteMastersAsync(BulkMasterKind kind, IReadOnlyList<int> ids, CancellationToken cancellationToken = default);

    Task<BulkOpResult> PreviewDeleteTransactionsAsync(BulkTransactionKind kind, IReadOnlyList<int> ids, CancellationToken cancellationToken = default);

    Task<BulkOpResult> MultiDeleteTransactionsAsync(BulkTransactionKind kind, IReadOnlyList<int> ids, CancellationToken cancellationToken = default);

    /// <summary>
    /// A merge takes a source id and a target id, both of one master kind.
    /// </summary>
    Task<BulkOpResult> PreviewMergeAsync(BulkMasterKind kind, int fromId, int toId, CancellationToken cancellationToken = default);

    Task<BulkOpResult> MergeMastersAsync(BulkMasterKind kind, int fromId, int toId, CancellationToken cancellationToken = default);
}
