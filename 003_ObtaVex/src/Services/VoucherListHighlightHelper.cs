using System.Windows.Media;
using ObtaVex.Models;
using ObtaVex.Models.Enums;

namespace ObtaVex.Services
{
    /// <summary>
    /// Highlight unadjusted credit remarks, cash/bank mode, retail pending bills.
    /// </summary>
    public static class VoucherListHighlightHelper
    {
        public static readonly Brush UnadjustedRemarkBrush = Brush("#FFF3CD");
        public static readonly Brush CashModeBrush = Brush("#E8F5E9");
        public static readonly Brush BankModeBrush = Brush("#E3F2FD");
        public static readonly Brush RetailPendingRowBrush = Brush("#FCE4EC");

        /// <summary>
        /// Needs all three: a bill-to-bill party, more than 0.009 left (so 0.009 or any rounding residue
        /// stays unmarked) and a narration carrying a positive unadjusted amount.
        /// </summary>
        public static bool HasUnadjustedRemark(BalanceType balanceType, string? narration,
            decimal unadjustedAmount) =>
            balanceType == BalanceType.BillToBill && unadjustedAmount > 0.009m &&
            BillAdjustmentNarrationHelper.HasPositiveUnadjustedAmount(narration);

        public static bool IsCashMode(PaymentMode mode) => mode == PaymentMode.Cash;

        /// <summary>
        /// Every mode other than cash (cheque, NEFT, UPI) counts as bank mode for row colouring.
        /// </summary>
        public static bool IsBankMode(PaymentMode mode) =>
            mode is PaymentMode.Cheque or PaymentMode.NEFT or PaymentMode.UPI;

        private static SolidColorBrush Brush(string hex)
        {
            var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
            // Frozen brushes can be shared as static fields across threads and skip change
            // tracking.
            b.Freeze();
            return b;
        }
    }
}
