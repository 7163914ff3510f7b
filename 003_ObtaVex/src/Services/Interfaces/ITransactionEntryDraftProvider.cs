/*
 * Contract for an entry screen, identified by key and title, to check, capture and restore its
 * draft as an envelope.
 */
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Interfaces
{
    public interface ITransactionEntryDraftProvider
    {
        string ScreenKey { get; }
        string ScreenTitle { get; }

        bool HasMeaningfulDraftContent();

        TransactionEntryDraftEnvelope CaptureDraft();

        void RestoreDraft(TransactionEntryDraftEnvelope draft);
    }
}
