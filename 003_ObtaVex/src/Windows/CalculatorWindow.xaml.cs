/*
 * Hosts a calculator view in its own window. Keys and typed text are intercepted at the preview
 * stage and passed to the view, so they reach it whichever child has focus. Escape closes the
 * window.
 */
using System.Windows.Input;
using ObtaVex.Views.Utilities;

namespace ObtaVex.Windows;

public partial class CalculatorWindow : System.Windows.Window
{
    public CalculatorWindow()
    {
        InitializeComponent();
        Focusable = true;
        Loaded += (_, _) => FocusCalculator();
        Activated += (_, _) => FocusCalculator();
        PreviewKeyDown += CalculatorWindow_PreviewKeyDown;
        PreviewTextInput += CalculatorWindow_PreviewTextInput;
    }

    private CalculatorView? Calc => Content as CalculatorView;

    /// <summary>
    /// Runs on load and on every activation. It falls back to focusing the window when its content
    /// is not a CalculatorView.
    /// </summary>
    private void FocusCalculator()
    {
        Activate();
        if (Calc != null)
            Keyboard.Focus(Calc);
        else
            Focus();
    }

    private void CalculatorWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
            return;
        }

        // Marked handled only when the view reports that it consumed the key.
        if (Calc?.TryHandleKey(e) == true)
            e.Handled = true;
    }

    private void CalculatorWindow_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (Calc?.TryHandleTextInput(e) == true)
            e.Handled = true;
    }
}
