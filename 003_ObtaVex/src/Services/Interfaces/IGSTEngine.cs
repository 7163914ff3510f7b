/*
 * Declares GST computation for one taxable amount and rate, an inter-state test from an optional
 * party GSTIN and the firm GSTIN, and GSTR-1, GSTR-3B, GSTR-2 and HSN summaries for a date range.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Interfaces;

public interface IGSTEngine
{
    GSTResult ComputeGST(decimal taxableAmount, decimal gstRate, bool isInterState);
    bool IsInterStateTransaction(string? partyGstin, string firmGstin);
    
    Task<GSTR1Data> GenerateGSTR1(DateTime fromDate, DateTime toDate);
    Task<GSTR3BData> GenerateGSTR3B(DateTime fromDate, DateTime toDate);
    Task<GSTR2Data> GenerateGSTR2(DateTime fromDate, DateTime toDate);
    Task<List<HSNSummaryRow>> GenerateHSNSummary(DateTime fromDate, DateTime toDate);
}
