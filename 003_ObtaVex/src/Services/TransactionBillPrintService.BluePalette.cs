/*
 * Static drawing resources for the transaction bill printer: four solid brushes built once from
 * hex color strings, and a table of thirteen character limits.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services;

public sealed partial class TransactionBillPrintService
{
    /// <summary>
    /// The brushes are static, so one instance serves every print; a malformed color string would
    /// make the type fail to initialize.
    /// </summary>
    private static readonly Brush FirmNameBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#168FD8")!);
    private static readonly Brush DarkTextBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#303030")!);
    private static readonly Brush PanelBackgroundBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F7FFF8")!);
    private static readonly Brush BorderBrushColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#168FD8")!);
    /// <summary>
    /// The limits are read by position, so adding or removing an entry shifts every later one.
    /// </summary>
    private static readonly int[] CompactColumnMaxChars = [2, 28, 7, 8, 11, 6, 5, 6, 6, 4, 7, 6, 8];
}
