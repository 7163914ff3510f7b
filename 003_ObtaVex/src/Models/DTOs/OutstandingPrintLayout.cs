/*
 * Selects the print layout of the outstanding statement; explicit values fix each member's
 * integer.
 */
namespace ObtaVex.Models.DTOs;

public enum OutstandingPrintLayout
{
    CurrentStatement = 0,
    A4TwoColumn = 1
}
