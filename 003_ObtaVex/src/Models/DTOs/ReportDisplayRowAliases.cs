// The master-list and stock-statement column catalogs name their row type MasterListRow and
// StockStatementReportRow; both reports build ReportDisplayRow rows, so the names point at it.
global using MasterListRow = ObtaVex.Models.DTOs.ReportDisplayRow;
global using StockStatementReportRow = ObtaVex.Models.DTOs.ReportDisplayRow;
