/*
 * Shows a report group's label inline with its rows or as a separate heading.
 */
namespace ObtaVex.Models.DTOs;

public enum ReportGroupDisplay
{
    Inline = 0,
    Heading = 1
}
