/*
 * Builds a delivery plan from a report's key, run options and rows.
 */
using System.Collections;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

public interface IReportRecipientSplitter
{
    ReportDeliveryPlan BuildPlan(string reportKey, ReportRunOptions runOptions, IList rows);
}
