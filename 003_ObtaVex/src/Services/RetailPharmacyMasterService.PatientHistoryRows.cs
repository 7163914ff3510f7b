/*
 * Defines two data-only row classes for a retail patient's invoice history: one
 * RetailPatientHistoryRow per invoice, holding its line rows in Items.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

public sealed class RetailPatientHistoryRow
{
    public int InvoiceId { get; set; }
    public string InvoiceNo { get; set; } = string.Empty;
    public DateTime InvoiceDate { get; set; }
    public string DoctorName { get; set; } = string.Empty;
    public int ItemCount { get; set; }
    public decimal NetTotal { get; set; }
    /// <summary>
    /// Items starts as an empty list, so a row whose lines were never filled still has a list
    /// rather than null.
    /// </summary>
    public List<RetailPatientHistoryItemRow> Items { get; set; } = [];
}

public sealed class RetailPatientHistoryItemRow
{
    public string ProductName { get; set; } = string.Empty;
    public string? Pack { get; set; }
    public decimal Qty { get; set; }
    public string UnitName { get; set; } = string.Empty;
    public decimal Rate { get; set; }
    public decimal Mrp { get; set; }
}

