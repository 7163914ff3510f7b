/*
 * Sizing constants for the multi voucher entry screens: equal star weights of 5 give the line grid
 * and the footer half each of the height they share, with separate minimum-height constants.
 */
using System.Windows;

namespace ObtaVex.Services;

/// <summary>
/// Layout sizes for Multi Payment Entry / Multi Receipt Entry.
/// </summary>
public static class MultiVoucherEntryLayoutMetrics
{
    public const int LineGridRowWeight = 5;
    public const int FooterRowWeight = 5;

    public const double LineRowHeight = 24;

    public const double LineColumnHeaderHeight = 26;

    public const double LineGridMinHeight = 142;

    public const double FooterPanelMinHeight = 112;

    public static readonly GridLength LineGridRowHeight =
        new(LineGridRowWeight, GridUnitType.Star);

    public static readonly GridLength FooterRowHeight =
        new(FooterRowWeight, GridUnitType.Star);
}
