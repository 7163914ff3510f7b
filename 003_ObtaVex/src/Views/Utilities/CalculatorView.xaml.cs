/*
 * Runs a keypad calculator whose state is three strings (the entry being typed, the left operand
 * and the pending operator), a new-entry flag and a numeric memory. Every button handler and key
 * path changes that state and then calls UpdateDisplay. Keys arrive through PreviewKeyDown to
 * HandleKey for special keys and through PreviewTextInput to HandleTextInput for characters, and a
 * host can forward both through the TryHandle methods. Operators are evaluated strictly left to
 * right, each time the next operator or equals arrives, with no precedence. All numbers are
 * written and parsed with the invariant culture.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObtaVex.Views.Utilities
{
    public partial class CalculatorView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Kept as text because it can hold partial input such as "0." or "-", so each arithmetic
        /// use parses it first.
        /// </summary>
        private string _currentValue = "0";
        private string _previousValue = "";
        private string _operator = "";
        /// <summary>
        /// When true, the next digit replaces the entry instead of appending to it. It is set after
        /// an operator, a result, a clear or a memory recall.
        /// </summary>
        private bool _newEntry = true;
        private double _memory = 0;
        /// <summary>
        /// Numeric-keypad operator and decimal keys raise both a key event and a text event. This
        /// flag makes HandleTextInput swallow the text event that follows, so the operator or point
        /// is not applied twice.
        /// </summary>
        private bool _suppressNextTextInput;

        public CalculatorView()
        {
            InitializeComponent();
            Focusable = true;
            // The control takes keyboard focus once loaded so that its preview key and text events
            // fire without a click first.
            Loaded += (_, _) => Keyboard.Focus(this);
            PreviewKeyDown += CalculatorView_PreviewKeyDown;
            PreviewTextInput += CalculatorView_PreviewTextInput;
            UpdateDisplay();
        }

        public bool TryHandleKey(KeyEventArgs e) => HandleKey(e);

        public bool TryHandleTextInput(TextCompositionEventArgs e) => HandleTextInput(e);

        private void UpdateDisplay()
        {
            DisplayText.Text = _currentValue;
            ExpressionText.Text = string.IsNullOrEmpty(_operator) ? "" : $"{_previousValue} {_operator}";
        }

        private void CalculatorView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (HandleKey(e))
                e.Handled = true;
        }

        private void CalculatorView_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (HandleTextInput(e))
                e.Handled = true;
        }

        private bool HandleKey(KeyEventArgs e)
        {
            // The flag is cleared on every key press so that a stale flag cannot swallow text from
            // an unrelated later key.
            _suppressNextTextInput = false;
            switch (e.Key)
            {
                case Key.Enter:
                    Equals_Click(this, new RoutedEventArgs());
                    return true;
                case Key.Back:
                    Backspace_Click(this, new RoutedEventArgs());
                    return true;
                case Key.Delete:
                    // Delete clears only the current entry; the left operand and the pending
                    // operator survive.
                    ClearEntry_Click(this, new RoutedEventArgs());
                    return true;
                case Key.Add:
                    ApplyOperator("+");
                    _suppressNextTextInput = true;
                    return true;
                case Key.Subtract:
                    ApplyOperator("-");
                    _suppressNextTextInput = true;
                    return true;
                case Key.Multiply:
                    ApplyOperator("*");
                    _suppressNextTextInput = true;
                    return true;
                case Key.Divide:
                    ApplyOperator("/");
                    _suppressNextTextInput = true;
                    return true;
                case Key.Decimal:
                    Decimal_Click(this, new RoutedEventArgs());
                    _suppressNextTextInput = true;
                    return true;
                default:
                    // Unhandled keys, including ordinary digit keys, are left to arrive as text
                    // input instead.
                    return false;
            }
        }

        private bool HandleTextInput(TextCompositionEventArgs e)
        {
            if (_suppressNextTextInput)
            {
                _suppressNextTextInput = false;
                return true;
            }

            if (string.IsNullOrEmpty(e.Text))
                return false;

            // Only the first character of the composed text is considered.
            var ch = e.Text[0];
            if (ch >= '0' && ch <= '9')
            {
                AppendDigit(ch.ToString());
                return true;
            }

            switch (ch)
            {
                case '.':
                // Comma is accepted as a decimal key, but the value is always built with '.', so
                // parsing uses the invariant culture.
                case ',':
                    Decimal_Click(this, new RoutedEventArgs());
                    return true;
                case '+':
                case '-':
                case '*':
                case '/':
                case '×':
                case '÷':
                    // The × and ÷ symbols are normalised to the "*" and "/" strings that
                    // CalculateResult switches on.
                    var op = ch switch
                    {
                        '×' => "*",
                        '÷' => "/",
                        _ => ch.ToString(),
                    };
                    ApplyOperator(op);
                    return true;
                case '=':
                    Equals_Click(this, new RoutedEventArgs());
                    return true;
                case '%':
                    Percent_Click(this, new RoutedEventArgs());
                    return true;
                default:
                    return false;
            }
        }

        private void AppendDigit(string digit)
        {
            if (_newEntry)
            {
                // On a fresh entry the digit starts a new number, so typing "5" after "+" shows
                // "5", not "05".
                _currentValue = digit == "0" ? "0" : digit;
                _newEntry = false;
            }
            else if (_currentValue == "0" && digit != "0")
            {
                _currentValue = digit;
            }
            else if (_currentValue != "0" || digit != "0" || _currentValue.Contains('.'))
            {
                // A leading zero is never padded: "0" followed by "0" stays "0", while "0."
                // followed by "0" becomes "0.0".
                _currentValue += digit;
            }
            UpdateDisplay();
        }

        private void ApplyOperator(string op)
        {
            // A pending operator is evaluated first, so 2 + 3 * shows 5 before "*" is stored.
            // Pressing two operators in a row only replaces the operator, because the entry is
            // still new: 2 + * becomes "2 *".
            if (!string.IsNullOrEmpty(_operator) && !_newEntry)
            {
                CalculateResult();
            }
            _previousValue = _currentValue;
            _operator = op;
            _newEntry = true;
            UpdateDisplay();
        }

        private void Digit_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Content is string digit)
                AppendDigit(digit);
        }

        private void Decimal_Click(object sender, RoutedEventArgs e)
        {
            if (_newEntry)
            {
                // A point typed on a fresh entry starts at "0.", so ".5" is entered as "0.5"; a
                // second point in the same entry is ignored.
                _currentValue = "0.";
                _newEntry = false;
            }
            else if (!_currentValue.Contains('.'))
            {
                _currentValue += ".";
            }
            UpdateDisplay();
        }

        private void Operator_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Content is string op)
            {
                ApplyOperator(op);
            }
        }

        private void Equals_Click(object sender, RoutedEventArgs e)
        {
            // With no pending operator nothing is computed, and because the operator is cleared, a
            // repeated equals leaves the value unchanged.
            CalculateResult();
            _operator = "";
            _previousValue = "";
            UpdateDisplay();
        }

        private void CalculateResult()
        {
            // Both the operator and the left operand must be present; otherwise the entry is left
            // untouched.
            if (string.IsNullOrEmpty(_operator) || string.IsNullOrEmpty(_previousValue))
                return;

            // Parsing uses the invariant culture, matching the invariant-formatted output of
            // FormatResult.
            if (!double.TryParse(_previousValue, NumberStyles.Float, CultureInfo.InvariantCulture, out double prev) || !double.TryParse(_currentValue, NumberStyles.Float, CultureInfo.InvariantCulture, out double current))
                return;

            double result = 0;
            switch (_operator)
            {
                case "+": result = prev + current; break;
                case "-": result = prev - current; break;
                case "*": result = prev * current; break;
                case "/":
                    if (current != 0)
                        result = prev / current;
                    else
                    {
                        // On division by zero the warning is shown and the return skips the
                        // assignments below, so the entry and the pending operator are unchanged.
                        MessageBox.Show("Cannot divide by zero", "Calculator", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    break;
            }

            _currentValue = FormatResult(result);
            // The result becomes the entry, and the next digit starts a fresh number rather than
            // extending it.
            _newEntry = true;
        }

        private string FormatResult(double value)
        {
            // Whole values print without a fractional part, e.g. 6.0 gives "6". Other values use
            // 12 significant digits, e.g. 1 / 3 gives "0.333333333333".
            if (value == (long)value)
                return ((long)value).ToString(CultureInfo.InvariantCulture);
            return value.ToString("G12", CultureInfo.InvariantCulture);
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            _currentValue = "0";
            _previousValue = "";
            _operator = "";
            _newEntry = true;
            UpdateDisplay();
        }

        private void ClearEntry_Click(object sender, RoutedEventArgs e)
        {
            _currentValue = "0";
            _newEntry = true;
            UpdateDisplay();
        }

        private void Backspace_Click(object sender, RoutedEventArgs e)
        {
            // Trimming one character can leave "-" when the entry is "-5"; a single character
            // falls back to "0".
            if (_currentValue.Length > 1)
                _currentValue = _currentValue[..^1];
            else
                _currentValue = "0";
            UpdateDisplay();
        }

        private void Negate_Click(object sender, RoutedEventArgs e)
        {
            if (double.TryParse(_currentValue, NumberStyles.Float, CultureInfo.InvariantCulture, out double val))
            {
                // The entry's new-entry state is kept, so digits typed after negating "5" append
                // to "-5". Negating "0." yields "0".
                _currentValue = FormatResult(-val);
                UpdateDisplay();
            }
        }

        private void Percent_Click(object sender, RoutedEventArgs e)
        {
            if (double.TryParse(_currentValue, NumberStyles.Float, CultureInfo.InvariantCulture, out double val))
            {
                if (!string.IsNullOrEmpty(_previousValue) && double.TryParse(_previousValue, NumberStyles.Float, CultureInfo.InvariantCulture, out double prev))
                    _currentValue = FormatResult(prev * val / 100);
                else
                    _currentValue = FormatResult(val / 100);
                UpdateDisplay();
            }
        }

        private void SquareRoot_Click(object sender, RoutedEventArgs e)
        {
            if (double.TryParse(_currentValue, NumberStyles.Float, CultureInfo.InvariantCulture, out double val))
            {
                if (val >= 0)
                {
                    // For example, 16 becomes "4", and the result is treated as finished so the
                    // next digit starts a new entry. Negative values only trigger the warning.
                    _currentValue = FormatResult(Math.Sqrt(val));
                    _newEntry = true;
                    UpdateDisplay();
                }
                else
                {
                    MessageBox.Show("Cannot calculate square root of negative number", "Calculator", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// No display update is needed here because the memory value itself is never shown.
        /// </summary>
        private void MemoryClear_Click(object sender, RoutedEventArgs e) => _memory = 0;

        private void MemoryRecall_Click(object sender, RoutedEventArgs e)
        {
            // The recalled value replaces the entry as a finished number, so typing a digit next
            // starts a new number rather than appending.
            _currentValue = FormatResult(_memory);
            _newEntry = true;
            UpdateDisplay();
        }

        private void MemoryAdd_Click(object sender, RoutedEventArgs e)
        {
            // Values that fail to parse, such as a lone "-", are
            // ignored rather than added.
            if (double.TryParse(_currentValue, NumberStyles.Float, CultureInfo.InvariantCulture, out double val))
                _memory += val;
        }
    }
}
