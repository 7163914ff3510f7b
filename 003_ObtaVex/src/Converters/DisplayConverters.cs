using System.Globalization;
using System.Windows.Data;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;

namespace ObtaVex.Converters;

/// <summary>Expiry dates show as month and year, the way ExpiryDateService writes them.</summary>
public sealed class ExpiryDateDisplayConverter : IValueConverter
{
    public static readonly ExpiryDateDisplayConverter Instance = new();

    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture) =>
        value is DateTime date ? ExpiryDateService.ToDisplayString(date) : string.Empty;

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
        ExpiryDateService.TryParse(value?.ToString(), out var date, out _) ? date : Binding.DoNothing;
}

/// <summary>Ledger balances show with Dr or Cr in place of the sign.</summary>
public sealed class LedgerBalanceDrCrConverter : IValueConverter
{
    public static readonly LedgerBalanceDrCrConverter Instance = new();

    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        decimal amount => MasterDisplayFormatService.FormatLedgerBalance(amount),
        double amount => MasterDisplayFormatService.FormatLedgerBalance((decimal)amount),
        _ => string.Empty
    };

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>
/// Ledger report cells, bound to the whole row with the column's property as parameter: a zero debit
/// or credit is left blank, the running balance carries Dr or Cr, heading rows show no amount.
/// </summary>
public sealed class LedgerAmountDisplayConverter : IValueConverter
{
    public static readonly LedgerAmountDisplayConverter Instance = new();

    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not ReportDisplayRow row || row.RowKind is ReportRowKind.GroupHeading or ReportRowKind.DivisionHeading or ReportRowKind.BlankSpacer)
            return string.Empty;
        return parameter as string switch
        {
            "DebitAmount" => row.DebitAmount == 0 ? string.Empty : row.DebitAmount.ToString("N2", culture),
            "CreditAmount" => row.CreditAmount == 0 ? string.Empty : row.CreditAmount.ToString("N2", culture),
            "RunningBalance" => MasterDisplayFormatService.FormatLedgerBalance(row.RunningBalance),
            _ => string.Empty
        };
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>
/// Outstanding statement cells, bound to the whole row with the column's property as parameter:
/// heading rows show no amount and the age in days shows on bill rows only.
/// </summary>
public sealed class OutstandingStatementCellConverter : IValueConverter
{
    public static readonly OutstandingStatementCellConverter Instance = new();

    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not ReportDisplayRow row || row.RowKind is ReportRowKind.GroupHeading or ReportRowKind.DivisionHeading or ReportRowKind.BlankSpacer)
            return string.Empty;
        return parameter as string switch
        {
            "BillAmount" => row.BillAmount.ToString("N2", culture),
            "PaidAmount" => row.PaidAmount.ToString("N2", culture),
            "AgeDays" => row.RowKind == ReportRowKind.Data ? row.AgeDays.ToString(culture) : string.Empty,
            _ => string.Empty
        };
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}
