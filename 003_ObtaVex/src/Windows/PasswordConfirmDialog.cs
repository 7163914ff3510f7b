/*
 * Builds modal WPF password dialogs in code: one that checks an entered password through a
 * caller-supplied verifier, one that collects a new password twice, and an edit/delete wrapper
 * that skips prompting when no password is enabled for that kind. Both dialogs get their window
 * from CreateSizedDialog and their OK/Cancel layout from AddDialogChrome, then wire their own
 * handlers and are shown modally. The owner is resolved to a window that is actually shown,
 * falling back to the main window, then any shown window, then none.
 */
using ObtaVex.Services;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ObtaVex.Windows;

/// <summary>
/// Modal password prompts for record edit/delete authorization.
/// </summary>
public static class PasswordConfirmDialog
{
	/// <summary>Returns true when the action should proceed (no password configured, or password matched).</summary>
	public static bool TryAuthorize(RecordActionPasswordKind kind, string actionLabel, Window? owner = null)
	{
		if (!EditDeletePasswordService.IsEnabled(kind))
			return true;

		// Any kind other than Edit is labelled Delete.
		var kindName = kind == RecordActionPasswordKind.Edit ? "Edit" : "Delete";
		return TryConfirm(owner, $"{kindName} password required",
			$"Enter the {kindName} password to {actionLabel}:",
			password => EditDeletePasswordService.Verify(kind, password));
	}

	/// <summary>Shows a modal password prompt; <paramref name="verify"/> returns true when accepted.</summary>
	public static bool TryConfirm(Window? owner, string title, string prompt, Func<string, bool> verify)
	{
		var dialog = CreateSizedDialog(owner, title, minHeight: 210);

		var body = new StackPanel();
		body.Children.Add(new TextBlock
		{
			Text = prompt,
			TextWrapping = TextWrapping.Wrap,
			Margin = new Thickness(0, 0, 0, 10)
		});

		var passwordBox = new PasswordBox
		{
			MinHeight = 32,
			VerticalContentAlignment = VerticalAlignment.Center,
			FontSize = 14,
			Padding = new Thickness(6, 4, 6, 4)
		};
		body.Children.Add(passwordBox);

		var errorText = new TextBlock
		{
			Foreground = System.Windows.Media.Brushes.Firebrick,
			Margin = new Thickness(0, 8, 0, 0),
			Visibility = Visibility.Collapsed,
			TextWrapping = TextWrapping.Wrap
		};
		body.Children.Add(errorText);

		var (okButton, cancelButton) = AddDialogChrome(dialog, body);

		// Only a successful verify sets this; closing through Cancel, Escape or the title bar
		// leaves it false.
		var accepted = false;

		void TrySubmit()
		{
			// A wrong password keeps the dialog open, shows the error, clears the box and
			// refocuses it, so the user can retry any number of times.
			if (verify(passwordBox.Password))
			{
				accepted = true;
				// Setting DialogResult closes the modal window and lets ShowDialog return.
				dialog.DialogResult = true;
				return;
			}
			errorText.Text = "Incorrect password.";
			errorText.Visibility = Visibility.Visible;
			passwordBox.Clear();
			passwordBox.Focus();
		}

		okButton.Click += (_, _) => TrySubmit();
		cancelButton.Click += (_, _) => dialog.DialogResult = false;
		// Enter in the box goes through the same submit path as OK, and is marked handled so that
		// key press is not processed further.
		passwordBox.KeyDown += (_, e) =>
		{
			if (e.Key == System.Windows.Input.Key.Enter)
			{
				TrySubmit();
				e.Handled = true;
			}
		};
		dialog.Loaded += (_, _) => passwordBox.Focus();

		dialog.ShowDialog();
		// The flag is returned instead of ShowDialog's result, so true means the verifier accepted
		// a password.
		return accepted;
	}

	/// <summary>Shows a modal dialog where the user enters and confirms a new password. Returns null if cancelled.</summary>
	public static string? PromptNewPassword(Window? owner, string title, int minLength = 3)
	{
		var dialog = CreateSizedDialog(owner, title, minHeight: 260);

		var body = new StackPanel();
		body.Children.Add(new TextBlock
		{
			Text = $"New password (min {minLength} characters):",
			Margin = new Thickness(0, 0, 0, 6)
		});

		var pw1 = new PasswordBox
		{
			MinHeight = 32,
			VerticalContentAlignment = VerticalAlignment.Center,
			Padding = new Thickness(6, 4, 6, 4)
		};
		body.Children.Add(pw1);

		body.Children.Add(new TextBlock
		{
			Text = "Confirm password:",
			Margin = new Thickness(0, 12, 0, 6)
		});

		var pw2 = new PasswordBox
		{
			MinHeight = 32,
			VerticalContentAlignment = VerticalAlignment.Center,
			Padding = new Thickness(6, 4, 6, 4)
		};
		body.Children.Add(pw2);

		var errorText = new TextBlock
		{
			Foreground = System.Windows.Media.Brushes.Firebrick,
			Margin = new Thickness(0, 8, 0, 0),
			Visibility = Visibility.Collapsed,
			TextWrapping = TextWrapping.Wrap
		};
		body.Children.Add(errorText);

		var (okButton, cancelButton) = AddDialogChrome(dialog, body);

		string? result = null;

		okButton.Click += (_, _) =>
		{
			// Whitespace-only or too-short input is rejected: with minLength 3, "ab" fails, and "
			// " fails even though its length is 3.
			if (string.IsNullOrWhiteSpace(pw1.Password) || pw1.Password.Length < minLength)
			{
				errorText.Text = $"Password must be at least {minLength} characters.";
				errorText.Visibility = Visibility.Visible;
				return;
			}
			// Ordinal comparison requires every character, case included, to match; only the
			// confirm box is cleared so the first entry is kept.
			if (!string.Equals(pw1.Password, pw2.Password, StringComparison.Ordinal))
			{
				errorText.Text = "Passwords do not match.";
				errorText.Visibility = Visibility.Visible;
				pw2.Clear();
				pw2.Focus();
				return;
			}
			result = pw1.Password;
			dialog.DialogResult = true;
		};
		cancelButton.Click += (_, _) => dialog.DialogResult = false;

		dialog.Loaded += (_, _) => pw1.Focus();
		// result is set only on the accepted path; any other way of closing returns null.
		return dialog.ShowDialog() == true ? result : null;
	}

	private static Window CreateSizedDialog(Window? owner, string title, double minHeight)
	{
		var safeOwner = ResolveSafeOwner(owner);
		var dialog = new Window
		{
			Title = title,
			Width = 420,
			MinWidth = 380,
			MinHeight = minHeight,
			SizeToContent = SizeToContent.Height,
			WindowStartupLocation = safeOwner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
			ResizeMode = ResizeMode.NoResize,
			ShowInTaskbar = false,
			WindowStyle = WindowStyle.SingleBorderWindow,
			UseLayoutRounding = true,
			SnapsToDevicePixels = true
		};
		// Owner is assigned only when a shown window was found, since WPF throws when Owner is set
		// to a window that has never been shown.
		if (safeOwner != null)
			dialog.Owner = safeOwner;
		return dialog;
	}

	private static (Button OkButton, Button CancelButton) AddDialogChrome(
		Window dialog,
		UIElement body)
	{
		var root = new DockPanel { Margin = new Thickness(16) };

		var buttonPanel = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			HorizontalAlignment = HorizontalAlignment.Right,
			Margin = new Thickness(0, 16, 0, 0)
		};
		var okButton = new Button
		{
			Content = "OK",
			Width = 88,
			MinHeight = 30,
			Margin = new Thickness(0, 0, 8, 0),
			IsDefault = true,
			Padding = new Thickness(8, 4, 8, 4)
		};
		var cancelButton = new Button
		{
			Content = "Cancel",
			Width = 88,
			MinHeight = 30,
			IsCancel = true,
			Padding = new Thickness(8, 4, 8, 4)
		};
		buttonPanel.Children.Add(okButton);
		buttonPanel.Children.Add(cancelButton);
		DockPanel.SetDock(buttonPanel, Dock.Bottom);

		// The button row is added first and docked to the bottom, so the body, added last, fills
		// the remaining space through DockPanel's last-child fill.
		root.Children.Add(buttonPanel);
		root.Children.Add(body);
		dialog.Content = root;
		return (okButton, cancelButton);
	}

	private static Window? ResolveSafeOwner(Window? preferred)
	{
		if (IsShownWindow(preferred))
			return preferred;

		var main = Application.Current?.MainWindow;
		if (IsShownWindow(main))
			return main;

		if (Application.Current != null)
		{
			// Falls back to the first window in the application's collection that has been shown.
			foreach (Window w in Application.Current.Windows)
			{
				if (IsShownWindow(w))
					return w;
			}
		}

		return null;
	}

	/// <summary>
	/// A window counts as shown once it has a presentation source, meaning its native window has
	/// been created.
	/// </summary>
	private static bool IsShownWindow(Window? window) =>
		window != null && PresentationSource.FromVisual(window) != null;
}
