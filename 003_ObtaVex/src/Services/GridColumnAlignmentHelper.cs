/*
 * Decides whether a DataGrid column holds a number or text, and builds matching styles from that:
 * a TextBlock style for reading and a TextBox style for editing. Numbers are right-aligned with a
 * wider right inset, and text is left-aligned with a wider left inset. The decision combines three
 * things: the bound CLR type, the property name (for ledger balances that arrive as strings) and
 * the column's string format. ApplyToTextColumn works out the numeric flag for the editing style,
 * and CreateElementStyle runs the same test itself, so both styles agree only while they get the
 * same arguments.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ObtaVex.Services
{
    /// <summary>
    /// Central rule for DataGrid column alignment:
    /// - Text columns (names, codes, remarks) → left aligned
    /// - Numeric columns (amounts, quantities, balances, loaded numbers) → right aligned
    /// </summary>
    public static class GridColumnAlignmentHelper
    {
        /// <summary>
        /// The four insets are used as Thickness(left, 0, right, 0): as the margin on the reading
        /// TextBlock and as the padding on the editing TextBox.
        /// </summary>
        public const double TextLeftInset = 8;
        public const double TextRightInset = 4;
        /// <summary>Extra right gap for numeric values (space before column separator).</summary>
        public const double NumericRightInset = 10;
        public const double NumericLeftInset = 4;

        /// <summary>True when CLR type and/or format indicate a numeric / amount column.</summary>
        public static bool IsNumericColumn(Type propertyType, string propertyName = null)
        {
            // With no type, the result is false without checking the property name, so a typeless
            // column is right-aligned only when its string format counts as numeric.
            if (propertyType == null) return false;

            // These exclusions must run before the IsPrimitive check, because bool is a primitive
            // type and would otherwise be right-aligned.
            if (propertyType == typeof(bool) || propertyType == typeof(bool?))
                return false;

            if (propertyType == typeof(string))
                return false;

            if (propertyType == typeof(DateTime) || propertyType == typeof(DateTime?))
                return false;

            if (propertyType.IsEnum)
                return false;

            // Nullable forms are listed explicitly because a type such as int? is Nullable<int>,
            // which is not primitive.
            if (propertyType == typeof(decimal) || propertyType == typeof(decimal?) ||
                propertyType == typeof(int) || propertyType == typeof(int?) ||
                propertyType == typeof(long) || propertyType == typeof(long?) ||
                propertyType == typeof(double) || propertyType == typeof(double?) ||
                propertyType == typeof(float) || propertyType == typeof(float?))
                return true;

            // This catches the remaining primitives, such as byte, short and char; their nullable
            // forms are not primitive and fall through to the ledger-balance name check.
            if (propertyType.IsPrimitive)
                return true;

            // Ledger balance — arrives as string "900.00 Dr" / "1,196.00 Cr"
            return MasterDisplayFormatService.IsLedgerBalanceProperty(propertyName ?? string.Empty);
        }

        /// <summary>True when column uses a numeric display format (N2, N0, F2, etc.).</summary>
        public static bool IsNumericFormat(string stringFormat)
        {
            // A null or blank format never makes a column numeric.
            if (string.IsNullOrWhiteSpace(stringFormat)) return false;
            // This is a case-insensitive letter match anywhere in the format: "N2" or "c" gives
            // true, while "0.00" gives false because it has no letters.
            return stringFormat.Contains('N', StringComparison.OrdinalIgnoreCase)
                || stringFormat.Contains('F', StringComparison.OrdinalIgnoreCase)
                || stringFormat.Contains('P', StringComparison.OrdinalIgnoreCase)
                || stringFormat.Contains('C', StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds read-mode TextBlock style: text=Left, numeric=Right.
        /// </summary>
        public static Style CreateElementStyle(
            Type propertyType,
            string propertyName = null,
            bool bold = false,
            double? fontSize = null,
            string stringFormat = null)
        {
            // Either test is enough, so a string property bound with format "N2" is still
            // right-aligned.
            var numeric = IsNumericColumn(propertyType, propertyName) || IsNumericFormat(stringFormat);

            var style = new Style(typeof(TextBlock));
            // NoWrap with ellipsis trimming keeps each cell to a single line.
            style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.NoWrap));
            style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
            style.Setters.Add(new Setter(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center));
            // Stretch makes the TextBlock fill the cell, so TextAlignment decides where the text
            // sits within the full cell width.
            style.Setters.Add(new Setter(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));

            if (numeric)
            {
                style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
                // Numeric cells get a margin of 4 on the left and 10 on the right.
                style.Setters.Add(new Setter(TextBlock.MarginProperty, new Thickness(NumericLeftInset, 0, NumericRightInset, 0)));
            }
            else
            {
                style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Left));
                style.Setters.Add(new Setter(TextBlock.MarginProperty, new Thickness(TextLeftInset, 0, TextRightInset, 0)));
            }

            // Bold and font size are added only when requested, so otherwise the grid's inherited
            // values apply.
            if (bold)
                style.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.Bold));
            if (fontSize.HasValue)
                style.Setters.Add(new Setter(TextBlock.FontSizeProperty, fontSize.Value));

            // Each call returns a new Style instance.
            return style;
        }

        /// <summary>Edit-mode TextBox style (alignment matches column).</summary>
        public static Style CreateEditingStyle(bool isNumeric)
        {
            var style = new Style(typeof(TextBox));
            // The foreground is fixed to black whatever the surrounding brush is.
            style.Setters.Add(new Setter(TextBox.ForegroundProperty, System.Windows.Media.Brushes.Black));
            style.Setters.Add(new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            style.Setters.Add(new Setter(TextBox.HorizontalContentAlignmentProperty,
                isNumeric ? HorizontalAlignment.Right : HorizontalAlignment.Left));
            // Padding is used here, rather than margin, so the inset falls inside the TextBox and
            // matches the text position in read mode.
            style.Setters.Add(new Setter(TextBox.PaddingProperty,
                isNumeric ? new Thickness(NumericLeftInset, 0, NumericRightInset, 0) : new Thickness(TextLeftInset, 0, TextRightInset, 0)));
            return style;
        }

        /// <summary>
        /// Applies rule to a DataGridTextColumn using bound property type.
        /// </summary>
        public static void ApplyToTextColumn(
            DataGridTextColumn column,
            Type propertyType,
            string propertyName = null,
            bool bold = false,
            double? fontSize = null,
            string stringFormat = null)
        {
            // The flag is computed here because CreateEditingStyle takes only a bool, not the
            // type, name and format.
            var numeric = IsNumericColumn(propertyType, propertyName) || IsNumericFormat(stringFormat);
            // The column is dereferenced directly, so a null column throws.
            column.ElementStyle = CreateElementStyle(propertyType, propertyName, bold, fontSize, stringFormat);
            column.EditingElementStyle = CreateEditingStyle(numeric);
        }
    }
}
