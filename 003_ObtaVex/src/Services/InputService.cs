/*
 * Forces text typed or pasted into WPF TextBoxes to uppercase by wiring PreviewTextInput and
 * TextChanged handlers, either on one box or on every TextBox found under a visual-tree root. An
 * inheritable PreserveCase flag on a box or on any ancestor opts it out. A private attached flag
 * marks boxes already wired so handlers are never added twice, and the static _isConverting flag
 * stops the handlers from reacting to the Text writes they make themselves.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObtaVex.Services;

public static class InputService
{
    /// <summary>
    /// Shared by every wired TextBox, not kept per box. It is only true during a handler's own Text
    /// assignment, so the TextChanged raised by that assignment returns early.
    /// </summary>
    private static bool _isConverting = false;

    private static readonly DependencyProperty UppercaseAttachedProperty =
        DependencyProperty.RegisterAttached("UppercaseAttached", typeof(bool), typeof(InputService),
            new PropertyMetadata(false));

    /// <summary>
    /// Inherits lets a value set on a container reach every descendant TextBox, so one call on a
    /// panel exempts all the boxes inside it.
    /// </summary>
    private static readonly DependencyProperty PreserveCaseProperty =
        DependencyProperty.RegisterAttached("PreserveCase", typeof(bool), typeof(InputService),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    public static void SetPreserveCase(DependencyObject element, bool preserveCase = true)
    {
        if (element == null)
            return;
        element.SetValue(PreserveCaseProperty, preserveCase);
    }

    public static bool GetPreserveCase(DependencyObject element)
    {
        return element != null && (bool)element.GetValue(PreserveCaseProperty);
    }

    private static bool ShouldPreserveCase(TextBox textBox)
    {
        return GetPreserveCase(textBox);
    }

    public static void AttachUppercaseConverter(TextBox textBox)
    {
        if (textBox == null)
            return;

        if (ShouldPreserveCase(textBox))
            return;

        if (textBox.ReadLocalValue(UppercaseAttachedProperty) is bool b && b)
            return;

        textBox.SetValue(UppercaseAttachedProperty, true);

        ConvertExistingText(textBox);

        // Replaces the selection with the uppercased input and marks the event handled so the
        // lowercase text is never inserted. E.g. Text "AB", caret 1, typing "c" yields "ACB" with
        // the caret at 2.
        textBox.PreviewTextInput += (s, e) =>
        {
            if (string.IsNullOrEmpty(e.Text) || _isConverting)
                return;

            _isConverting = true;
            var upper = e.Text.ToUpper();
            int currentCaret = textBox.SelectionStart;
            textBox.Text = textBox.Text.Remove(currentCaret, textBox.SelectionLength).Insert(currentCaret, upper);
            textBox.CaretIndex = currentCaret + upper.Length;
            e.Handled = true;
            _isConverting = false;
        };

        // Catches changes that bypass text input, such as paste or programmatic assignment. It
        // rewrites the whole text and restores the caret and selection start, clamped to the new
        // length.
        textBox.TextChanged += (s, e) =>
        {
            if (_isConverting || string.IsNullOrEmpty(textBox.Text))
                return;

            var upper = textBox.Text.ToUpper();
            if (textBox.Text != upper)
            {
                _isConverting = true;
                int caret = textBox.CaretIndex;
                int selStart = textBox.SelectionStart;
                int selLen = textBox.SelectionLength;

                textBox.Text = upper;

                textBox.CaretIndex = Math.Min(caret, upper.Length);
                textBox.SelectionStart = Math.Min(selStart, upper.Length);
                textBox.SelectionLength = selLen;
                _isConverting = false;
            }
        };
    }

    public static string ToUppercase(string? text)
    {
        return text?.ToUpper() ?? string.Empty;
    }

    public static void ApplyUppercaseToDescendants(DependencyObject root)
    {
        if (root == null)
            return;

        if (root is TextBox textBox && !ShouldPreserveCase(textBox))
            AttachUppercaseConverter(textBox);

        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
            ApplyUppercaseToDescendants(VisualTreeHelper.GetChild(root, i));
    }

    private static void ConvertExistingText(TextBox textBox)
    {
        if (string.IsNullOrEmpty(textBox.Text))
            return;

        var upper = textBox.Text.ToUpper();
        if (textBox.Text != upper)
        {
            _isConverting = true;
            int caret = textBox.CaretIndex;
            textBox.Text = upper;
            textBox.CaretIndex = Math.Min(caret, upper.Length);
            _isConverting = false;
        }
    }
}
