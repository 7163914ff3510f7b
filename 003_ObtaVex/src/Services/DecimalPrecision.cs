namespace ObtaVex.Services
{
    /// <summary>
    /// Display/edit precision policy: quantities retain four decimal places;
    /// rates retain three decimal places. Calculations should use the raw decimal value.
    /// </summary>
    public static class DecimalPrecision
    {
        public const int QtyDecimals = 4;
        public const int RateDecimals = 3;

        /// <summary>Conversion precision — six decimal places; must meet or exceed quantity entry precision.</summary>
        public const int ConversionFactorDecimals = 6;

        /// <summary>
        /// Away-from-zero rounding, so 1.23445 becomes 1.2345 rather than banker's 1.2344.
        /// </summary>
        public static decimal Qty(decimal value)
            => decimal.Round(value, QtyDecimals, System.MidpointRounding.AwayFromZero);

        /// <summary>PTR / PTS / MRP / TAB unit rates.</summary>
        public static decimal Rate(decimal value) => RateDecimalPolicy.Round(value);

        /// <summary>
        /// Pack conversion factors — 6dp.
        /// Non-positive inputs fall back to 1.0 so downstream arithmetic is always safe.
        /// </summary>
        public static decimal ConversionFactor(decimal value)
            => value <= 0m ? 1.0m : decimal.Round(value, ConversionFactorDecimals, System.MidpointRounding.AwayFromZero);
    }
}
