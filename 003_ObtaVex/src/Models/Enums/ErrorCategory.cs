/*
 * Classifies failures, from validation and database errors to stock, duplicate, closed-year, date,
 * concurrency, disk, file and connection problems.
 */
namespace ObtaVex.Models.Enums;

public enum ErrorCategory
{
    Validation = 0,
    Database = 1,
    StockInsufficient = 2,
    DuplicateDocument = 3,
    YearClosed = 4,
    DateOutOfRange = 5,
    ConcurrencyConflict = 6,
    DiskFull = 7,
    FileNotFound = 8,
    ConnectionFailed = 9
}
