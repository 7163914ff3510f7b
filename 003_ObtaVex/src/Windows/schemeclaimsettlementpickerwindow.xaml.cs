/*
 * Shows a dialog that splits a bill's allocation pool across a supplier's pending scheme claims,
 * one grid row per claim. Rows copy the caller's ClaimSource data, and ApplyExisting can preset
 * earlier amounts by claim Id. Amounts come from user edits or the auto allocate button, and the
 * total text is refreshed after each change. OK checks the sum against the pool, then exposes the
 * non-zero rows as SelectedSettlements and returns true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Windows;

public partial class SchemeClaimSettlementPickerWindow : Window
{
    private readonly ObservableCollection<ClaimRow> _rows = new();
    /// <summary>
    /// Clamped at construction, so a negative pool becomes zero and nothing can be allocated.
    /// </summary>
    private readonly decimal _maxAllocate;

    public IReadOnlyList<SchemeClaimSettlementDto> SelectedSettlements { get; private set; } =
        Array.Empty<SchemeClaimSettlementDto>();

    public sealed class ClaimSource
    {
        public int ClaimId { get; set; }
        public string ClaimNo { get; set; } = string.Empty;
        public DateTime ClaimDate { get; set; }
        public string DivisionName { get; set; } = string.Empty;
        public decimal ClaimAmount { get; set; }
        /// <summary>
        /// PendingAmount is taken from the caller as given; it is not computed from ClaimAmount and
        /// AlreadySettled here.
        /// </summary>
        public decimal AlreadySettled { get; set; }
        public decimal PendingAmount { get; set; }
    }

    public SchemeClaimSettlementPickerWindow(string supplierName, decimal maxAllocate, IEnumerable<ClaimSource> claims)
    {
        InitializeComponent();
        _maxAllocate = Math.Max(0m, maxAllocate);
        HeaderText.Text = $"Allocate Replacement free × PTS to pending extra-scheme claims for {supplierName}. " +
                          $"Max from this bill: ₹ {_maxAllocate:N2}";

        foreach (var c in claims)
        {
            _rows.Add(new ClaimRow
            {
                ClaimId = c.ClaimId,
                ClaimNo = c.ClaimNo,
                ClaimDate = c.ClaimDate,
                DivisionName = c.DivisionName,
                ClaimAmount = c.ClaimAmount,
                AlreadySettled = c.AlreadySettled,
                PendingAmount = c.PendingAmount
            });
        }

        ClaimsGrid.ItemsSource = _rows;
        UpdateTotal();
    }

    /// <summary>
    /// Ids that match no row are ignored, and rows without a match keep their current amounts.
    /// Amounts pass through the row setter, so they are rounded and negatives become zero.
    /// </summary>
    public void ApplyExisting(IEnumerable<SchemeClaimSettlementDto> existing)
    {
        foreach (var adj in existing)
        {
            var row = _rows.FirstOrDefault(r => r.ClaimId == adj.SchemeClaimId);
            if (row != null)
                row.AllocateAmount = adj.SettledAmount;
        }

        UpdateTotal();
    }

    /// <summary>
    /// Fills rows in grid order, each up to its pending amount, until the pool runs out. With a
    /// pool of 1,500 and pending amounts 1,000 and 800, this gives 1,000 then 500. Rows after the
    /// break are left at zero.
    /// </summary>
    private void AutoAllocate_Click(object sender, RoutedEventArgs e)
    {
        var remaining = _maxAllocate;
        foreach (var r in _rows) r.AllocateAmount = 0m;
        foreach (var row in _rows)
        {
            // If pending is larger than what is left, only the remainder is taken; the loop stops
            // once nothing remains.
            var take = Math.Min(row.PendingAmount, remaining);
            row.AllocateAmount = take;
            remaining -= take;
            if (remaining <= 0)
                break;
        }

        UpdateTotal();
    }

    private void ClaimsGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        // Deferred through the dispatcher because the edited value is not yet committed to the row
        // when CellEditEnding fires. Summing now would show the old total.
        Dispatcher.BeginInvoke(new Action(UpdateTotal));
    }

    private void UpdateTotal()
    {
        var sum = _rows.Sum(r => r.AllocateAmount);
        TotalText.Text = $"Allocated: ₹ {sum:N2} / ₹ {_maxAllocate:N2}";
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // One paisa of tolerance is allowed: with a pool of 1,000.00, a sum of 1,000.01 passes and
        // 1,000.02 is rejected. Amounts above a row's pending amount are not checked; only the
        // total is.
        var sum = Math.Round(_rows.Sum(r => r.AllocateAmount), 2);
        if (sum > _maxAllocate + 0.01m)
        {
            MessageBox.Show($"Allocated ₹ {sum:N2} exceeds Replacement PTS pool ₹ {_maxAllocate:N2}.",
                "Settle Scheme Claim", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Only rows with a positive amount and a positive claim Id are returned, each rounded to
        // two places.
        SelectedSettlements = _rows
            .Where(r => r.AllocateAmount > 0m && r.ClaimId > 0)
            .Select(r => new SchemeClaimSettlementDto
            {
                SchemeClaimId = r.ClaimId,
                SettledAmount = Math.Round(r.AllocateAmount, 2)
            })
            .ToList();

        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // PreviewKeyDown tunnels from the window down, so Escape cancels the dialog even while a
        // grid cell is being edited.
        if (e.Key == Key.Escape)
        {
            DialogResult = false;
            Close();
        }
    }

    /// <summary>
    /// Grid row view model; change notification lets the grid show amounts set in code, such as by
    /// auto allocate or ApplyExisting.
    /// </summary>
    private sealed class ClaimRow : INotifyPropertyChanged
    {
        private decimal _allocateAmount;
        public int ClaimId { get; set; }
        public string ClaimNo { get; set; } = string.Empty;
        public DateTime ClaimDate { get; set; }
        public string DivisionName { get; set; } = string.Empty;
        public decimal ClaimAmount { get; set; }
        public decimal AlreadySettled { get; set; }
        public decimal PendingAmount { get; set; }

        public decimal AllocateAmount
        {
            get => _allocateAmount;
            set
            {
                // Every assignment is rounded to two places and floored at zero, so 12.346 is
                // stored as 12.35 and -5 as 0.
                _allocateAmount = Math.Max(0m, Math.Round(value, 2));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AllocateAmount)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
