/*
 * Declares numbering per DocumentType: reading the next number, advancing its counter, and
 * formatting a prefix, padded number and suffix into one string.
 */
using System.Threading.Tasks;
using ObtaVex.Models;

namespace ObtaVex.Services.Interfaces;

public interface IDocumentSeriesService
{
    Task<string> GetNextNumber(DocumentType docType);
    Task IncrementCounter(DocumentType docType);
    string FormatNumber(string prefix, int number, int padLength, string suffix);
}
