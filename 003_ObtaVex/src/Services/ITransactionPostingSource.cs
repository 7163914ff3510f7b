/*
 * Implemented by a source that can open its own account postings.
 */
namespace ObtaVex.Services;

public interface ITransactionPostingSource
{
    void OpenAccountPostings();
}
