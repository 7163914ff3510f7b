/*
 * Builds a three-tab assistant panel whose tabs send a help question, a report question with
 * report key and date range, or a customer order as text, photo or WAV to AiDesktopClient, and
 * show the reply in a read-only box. Every request goes through RunAsync, which disables its
 * button, shows progress and checks that the user session is unchanged before writing the answer.
 * The order tab keeps the last proposal, its media path and hash, the matched draft and an
 * AiOrderContextGuard in fields. Editing the order text, changing the media type or choosing a new
 * file clears these fields, and each step that reads them checks the guard again first. A proposal
 * reaches a Sales Order window only after the user confirms, either from the matched draft or
 * through AiOrderReviewWindow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.MobileContracts;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Windows;

namespace ObtaVex.Views.Utilities;

public sealed class AiAssistantView : UserControl
{
    /// <summary>
    /// Both services are resolved from the application container when the view is constructed, so
    /// App.Services must already be set up before this control is created.
    /// </summary>
    private readonly AiDesktopClient _client = App.Services.GetRequiredService<AiDesktopClient>();
    private readonly AiOrderDraftService _orderDrafts = App.Services.GetRequiredService<AiOrderDraftService>();
    private readonly TextBox _helpQuestion = new() { Height = 72, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true };
    private readonly TextBox _helpAnswer = Output();
    private readonly TextBox _reportQuestion = new() { Height = 72, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true };
    private readonly TextBox _reportAnswer = Output();
    private readonly TextBox _orderText = new() { Height = 110, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true };
    private readonly TextBox _orderProposal = Output();
    private readonly ComboBox _report = new() { Width = 190 };
    private readonly TextBox _from = MakeDateBox();
    private readonly TextBox _to = MakeDateBox();
    /// <summary>
    /// Result of matching the last text proposal to a draft. Only the Extract Proposal path sets
    /// it, so media proposals leave it null and Review in Sales Order stays disabled.
    /// </summary>
    private AiOrderMatch _matchedOrder;
    /// <summary>
    /// Session, user and financial year captured when the current proposal was requested. Resolve
    /// and Review refuse to go on without it.
    /// </summary>
    private AiOrderContextGuard? _proposalContext;
    /// <summary>
    /// The review window receives the proposal together with the media path and hash below.
    /// </summary>
    private string _lastProposal;
    /// <summary>
    /// Non-null only after a successful file extraction. The consent handler relies on this to keep
    /// Extract Proposal disabled while a media proposal is current.
    /// </summary>
    private string _lastMediaPath;
    private string _lastMediaHash;
    /// <summary>
    /// Decides whether _lastMediaPath is passed to the review window as a photo path or as a voice
    /// path.
    /// </summary>
    private bool _lastMediaIsVoice;

    public AiAssistantView()
    {
        var tabs = new TabControl { Margin = new Thickness(18) };
        tabs.Items.Add(BuildHelp());
        tabs.Items.Add(BuildReport());
        tabs.Items.Add(BuildOrder());
        Content = tabs;
    }

    private TabItem BuildHelp()
    {
        var panel = Panel("Ask about supported CursorPharma features; do not enter patient or contact details. The reply should cite a help location; use Report a Query/Bug if it cannot answer.");
        var button = Action("Ask Help");
        button.Click += async (_, _) => await RunAsync(button, _helpAnswer, () => _client.AskHelpAsync(_helpQuestion.Text));
        panel.Children.Add(Label("Your question")); panel.Children.Add(_helpQuestion); panel.Children.Add(button);
        panel.Children.Add(Label("Answer")); panel.Children.Add(_helpAnswer);
        return new TabItem { Header = "Auto Help", Content = panel };
    }

    private TabItem BuildReport()
    {
        var panel = Panel("Read-only answers use approved report totals, not arbitrary SQL. The source report, firm and date range are selected here.");
        // The first entry sends the key "Auto". The other entries take their keys and labels from
        // AiReportKeys.Options.
        _report.Items.Add(new ComboBoxItem { Content = "Auto (supported topics)", Tag = "Auto" });
        foreach (var (key, label) in AiReportKeys.Options)
            _report.Items.Add(new ComboBoxItem { Content = label, Tag = key });
        _report.SelectedIndex = 0;
        var db = App.Services.GetRequiredService<ObtaVex.Services.Interfaces.IDatabaseManager>();
        // Financial years run from 1 April of StartYear to 31 March of EndYear. Without an active
        // year, the range falls back to the 30 days ending today.
        var activeFy = db.GetAvailableYears().FirstOrDefault(x => x.FinancialYearId == db.ActiveFinancialYearId);
        var fyFrom = activeFy == null ? DateTime.Today.AddDays(-30) : new DateTime(activeFy.StartYear, 4, 1);
        var fyTo = activeFy == null ? DateTime.Today : new DateTime(activeFy.EndYear, 3, 31);
        // Today is clamped into that year, and From is set 30 days before To but never before the
        // year start. For a year that has already ended, To becomes 31 March and From becomes 1
        // March. For a year that began 10 days ago, From is the year start.
        var defaultTo = DateTime.Today < fyFrom ? fyFrom : DateTime.Today > fyTo ? fyTo : DateTime.Today;
        _to.Text = FormatDate(defaultTo);
        _from.Text = FormatDate(defaultTo.AddDays(-30) < fyFrom ? fyFrom : defaultTo.AddDays(-30));
        NavigationService.AttachNavigationHandler(_report);
        var controls = new StackPanel { Orientation = Orientation.Horizontal };
        controls.Children.Add(_report);
        controls.Children.Add(InlineLabel("From")); controls.Children.Add(_from);
        controls.Children.Add(InlineLabel("To")); controls.Children.Add(_to);
        panel.Children.Add(controls);
        panel.Children.Add(Label("Question about this report")); panel.Children.Add(_reportQuestion);
        var button = Action("Ask Report");
        button.Click += async (_, _) =>
        {
            // Both boxes are parsed and normalised before the range check. TryReadDate shows its
            // own warning and focuses the bad box, so the handler just returns.
            if (!TryReadDate(_from, "From", out var from) || !TryReadDate(_to, "To", out var to)) return;
            if (to.Date < from.Date) { MessageBox.Show("To date cannot be before From date.", "Ask Reports", MessageBoxButton.OK, MessageBoxImage.Warning); _to.Focus(); return; }
            // With no selected item the report key is sent as an empty string. SelectedIndex is
            // set to 0 above, so this happens only if the selection is cleared later.
            await RunAsync(button, _reportAnswer, () => _client.AskReportAsync(
                (_report.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "", from, to, _reportQuestion.Text));
        };
        panel.Children.Add(button);
        panel.Children.Add(Label("Answer (check figures against the report before acting)")); panel.Children.Add(_reportAnswer);
        return new TabItem { Header = "Ask Reports", Content = panel };
    }

    private TabItem BuildOrder()
    {
        var panel = Panel("Paste text, or upload a short PCM WAV / JPEG / PNG order. AI proposes a draft; you must match, inspect and save it yourself.");
        panel.Children.Add(Label("Customer's order text")); panel.Children.Add(_orderText);
        // The consent flag goes with every order request, and the handlers clear it after each
        // one, so the user has to tick it again before each send.
        var consent = new CheckBox
        {
            Content = "I am authorized to send this text or media to the AI provider and have removed unnecessary patient/contact details.",
            Margin = new Thickness(0, 10, 0, 4)
        }; panel.Children.Add(consent);
        var button = Action("Extract Proposal");
        // Starts disabled. Only the consent Checked handler can enable it.
        button.IsEnabled = false;
        var mediaType = new ComboBox { Width = 210 };
        // Tag records whether the choice is voice. The handlers test it with "is true", so a
        // missing selection counts as a photo.
        mediaType.Items.Add(new ComboBoxItem { Content = "Order photo (JPEG/PNG)", Tag = false });
        mediaType.Items.Add(new ComboBoxItem { Content = "Short voice (PCM WAV)", Tag = true });
        mediaType.SelectedIndex = 0;
        var chooseMedia = Action("Choose photo / WAV…"); chooseMedia.Width = 180;
        var mediaLabel = new TextBlock { Text = "No media selected.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(7, 7, 0, 5) };
        var extractMedia = Action("Extract from file"); extractMedia.Width = 175; extractMedia.IsEnabled = false;
        // Local holding the file chosen in the dialog. It is captured by the handlers below and is
        // not stored in a field.
        string selectedPath = null;
        var mediaRow = new WrapPanel(); mediaRow.Children.Add(mediaType); mediaRow.Children.Add(chooseMedia); mediaRow.Children.Add(mediaLabel);
        panel.Children.Add(mediaRow); panel.Children.Add(extractMedia);
        // Text extraction is enabled only when no media proposal is current and there is text to
        // send. File extraction is enabled only when a file has been chosen. Both conditions are
        // evaluated once, at the moment the box is ticked.
        consent.Checked += (_, _) => button.IsEnabled = _lastMediaPath is null && !string.IsNullOrWhiteSpace(_orderText.Text);
        consent.Checked += (_, _) => extractMedia.IsEnabled = selectedPath is not null;
        // Unticking disables both send buttons. Every handler below that clears consent relies on
        // this.
        consent.Unchecked += (_, _) => { button.IsEnabled = false; extractMedia.IsEnabled = false; };
        var open = Action("Review in Sales Order"); open.Width = 190; open.IsEnabled = false;
        var resolve = Action("Resolve party / items…"); resolve.Width = 190; resolve.IsEnabled = false;
        // Any edit invalidates the proposal, the media and the match, and unticks consent. Media
        // extraction writes this text itself, so it also triggers this reset and has to restore
        // its own state afterwards.
        _orderText.TextChanged += (_, _) =>
        {
            _matchedOrder = null;
            _lastProposal = null;
            _proposalContext = null;
            _lastMediaPath = null;
            _lastMediaHash = null;
            selectedPath = null;
            mediaLabel.Text = "No media selected.";
            open.IsEnabled = false;
            resolve.IsEnabled = false;
            consent.IsChecked = false;
        };
        // Switching between photo and voice drops the chosen file, because the dialog filter and
        // the request kind both depend on this choice.
        mediaType.SelectionChanged += (_, _) =>
        {
            selectedPath = null;
            mediaLabel.Text = "No media selected.";
            extractMedia.IsEnabled = false;
            _lastProposal = null;
            _proposalContext = null;
            _matchedOrder = null;
            _lastMediaPath = null;
            _lastMediaHash = null;
            open.IsEnabled = false;
            resolve.IsEnabled = false;
        };
        chooseMedia.Click += (_, _) =>
        {
            var voice = ((mediaType.SelectedItem as ComboBoxItem)?.Tag) is true;
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = voice ? "Choose an order voice recording" : "Choose an order photo",
                Filter = voice ? "PCM WAV recording (*.wav)|*.wav" : "Order photo (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png"
            };
            // Cancelling the dialog keeps the previous selection and state.
            if (dialog.ShowDialog() != true) return;
            selectedPath = dialog.FileName;
            mediaLabel.Text = Path.GetFileName(selectedPath);
            _lastProposal = null;
            _proposalContext = null;
            _lastMediaPath = null;
            _lastMediaHash = null;
            open.IsEnabled = false;
            resolve.IsEnabled = false;
            // Unticking consent makes the user confirm again for the newly chosen file.
            consent.IsChecked = false;
        };
        extractMedia.Click += async (_, _) =>
        {
            // State is cleared before the selectedPath check, so a failed or abandoned extraction
            // never leaves an older proposal open to resolve.
            _matchedOrder = null;
            _lastProposal = null;
            _proposalContext = null;
            _lastMediaPath = null;
            _lastMediaHash = null;
            open.IsEnabled = false;
            resolve.IsEnabled = false;
            if (selectedPath is null) return;
            // The path and media kind are copied before the await, so the result is recorded
            // against what was actually sent.
            var path = selectedPath;
            var voice = ((mediaType.SelectedItem as ComboBoxItem)?.Tag) is true;
            // Choosing another file is blocked while the request runs. The finally block
            // re-enables it.
            extractMedia.IsEnabled = false;
            chooseMedia.IsEnabled = false;
            try
            {
                await RunAsync(extractMedia, _orderProposal, async () =>
                {
                    // The context is captured before the call. EnsureOrderContext then compares it
                    // with the current session, user, permission and financial year after the
                    // await, and the fields below are written only when that call returns
                    // normally.
                    var orderContext = CaptureOrderContext();
                    var result = await _client.ProposeOrderMediaAsync(path, voice, consent.IsChecked == true);
                    EnsureOrderContext(orderContext);
                    // Setting the text fires TextChanged, which clears selectedPath, the media
                    // fields and consent. That is why the assignments after this line restore
                    // them.
                    _orderText.Text = voice
                        ? "AI transcript (check against the recording): " + result.Transcript
                        : "Order photo: " + Path.GetFileName(path) + " (check the displayed photo).";
                    selectedPath = path;
                    mediaLabel.Text = Path.GetFileName(path);
                    _lastMediaPath = path;
                    _lastMediaHash = result.Sha256Hex;
                    _lastMediaIsVoice = voice;
                    _lastProposal = result.Proposal;
                    _proposalContext = orderContext;
                    // Only Resolve is enabled for media. No automatic match is made, so Review in
                    // Sales Order stays off.
                    resolve.IsEnabled = true;
                    return result.Proposal + "\n\nMedia proposal: resolve each item against the original.";
                });
            }
            finally
            {
                chooseMedia.IsEnabled = true;
                consent.IsChecked = false;
            }
        };
        button.Click += async (_, _) =>
        {
            _matchedOrder = null;
            _lastProposal = null;
            _proposalContext = null;
            _lastMediaPath = null;
            _lastMediaHash = null;
            open.IsEnabled = false;
            resolve.IsEnabled = false;
            // The sent text is captured and the box disabled so that the proposal matches exactly
            // what was submitted. An edit during the request would clear the state this handler
            // fills in.
            var submittedText = _orderText.Text;
            _orderText.IsEnabled = false;
            try
            {
                await RunAsync(button, _orderProposal, async () =>
                {
                    var orderContext = CaptureOrderContext();
                    var proposal = await _client.ProposeOrderAsync(submittedText, consent.IsChecked == true);
                    EnsureOrderContext(orderContext);
                    _lastProposal = proposal;
                    _proposalContext = orderContext;
                    resolve.IsEnabled = true;
                    // Matching is a second await, so the context is checked again before the match
                    // is stored. Review is enabled only when the match produced a draft.
                    var match = await _orderDrafts.MatchAsync(proposal);
                    EnsureOrderContext(orderContext);
                    _matchedOrder = match;
                    open.IsEnabled = match.Draft != null;
                    return proposal + "\n\n" + match.Message;
                });
            }
            finally
            {
                _orderText.IsEnabled = true;
                consent.IsChecked = false;
            }
        };
        resolve.Click += (_, _) =>
        {
            // Does nothing until an extraction has succeeded.
            if (_lastProposal is null) return;
            try
            {
                // A missing context means the proposal state was cleared, so the user is asked to
                // extract again. The exception is caught below and shown in the output box.
                if (_proposalContext is not { } resolveContext) throw new UnauthorizedAccessException("Extract the order again.");
                EnsureOrderContext(resolveContext);
                var review = new AiOrderReviewWindow(
                    _orderDrafts,
                    _orderText.Text, _lastProposal,
                    _lastMediaIsVoice ? null : _lastMediaPath,
                    _lastMediaIsVoice ? _lastMediaPath : null,
                    _lastMediaHash)
                { Owner = Window.GetWindow(this) };
                // State is cleared only when the review returned a draft and OpenOrderDraft
                // actually opened it. Declining the confirmation keeps the proposal so the user
                // can try again.
                if (review.ShowDialog() == true && review.ReviewedDraft is { } resolvedDraft && OpenOrderDraft(resolvedDraft))
                {
                    _matchedOrder = null;
                    _lastProposal = null;
                    _proposalContext = null;
                    open.IsEnabled = false;
                    resolve.IsEnabled = false;
                }
            }
            catch (Exception ex) when (ex is ArgumentException or JsonException or UnauthorizedAccessException or InvalidOperationException)
            {
                _orderProposal.Text = ex.Message;
            }
        };
        panel.Children.Add(button); panel.Children.Add(resolve);
        open.Click += (_, _) =>
        {
            // Only drafts produced by the text-match path can be opened here.
            var draft = _matchedOrder?.Draft;
            if (draft is null) return;
            try
            {
                if (OpenOrderDraft(draft))
                {
                    _matchedOrder = null; _lastProposal = null;
                    _proposalContext = null;
                    open.IsEnabled = false; resolve.IsEnabled = false;
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                _orderProposal.Text = ex.Message;
                open.IsEnabled = false;
                resolve.IsEnabled = false;
            }
        };
        panel.Children.Add(open); panel.Children.Add(Label("Unmatched proposal — not a Sales Order")); panel.Children.Add(_orderProposal);
        return new TabItem { Header = "Order Text", Content = panel };
    }

    /// <summary>
    /// Checks the context and the create-transactions permission, then asks for confirmation with
    /// the original customer text shown. The context is checked again after the dialog, because the
    /// session can change while it is open. Returns true only once the Sales Order window is open
    /// with the draft restored. Nothing is saved here.
    /// </summary>
    private bool OpenOrderDraft(TransactionEntryDraftEnvelope draft)
    {
        if (_proposalContext is not { } context) throw new UnauthorizedAccessException("Extract the order again.");
        EnsureOrderContext(context);
        UserAuthorization.EnsureCanCreateTransactions("sales orders");
        var confirmed = MessageBox.Show(
            "Original customer text:\n" + _orderText.Text
            + "\n\nOpen this proposal for manual review? No order has been saved. Check the party, every product, pack, quantity, rate, tax and stock before saving.",
            "Review AI Sales Order", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirmed != MessageBoxResult.Yes) return false;
        EnsureOrderContext(context);
        var db = App.Services.GetRequiredService<ObtaVex.Services.Interfaces.IDatabaseManager>();
        // A new control, not in edit mode, is filled from the draft and opened in its own window
        // for the user to check and save.
        var edit = new SalesOrderEditControl(null, db,
            App.Services.GetRequiredService<ObtaVex.Services.Interfaces.ITransactionEngine>(),
            isEditMode: false);
        edit.RestoreDraft(draft);
        MasterListWindowHelper.OpenEditWindow("Review AI Sales Order", edit);
        return true;
    }

    /// <summary>
    /// Records the current user id, session token and active financial year. It runs the same check
    /// once at capture time, before any request is sent.
    /// </summary>
    private static AiOrderContextGuard CaptureOrderContext()
    {
        var session = App.Services.GetRequiredService<UserSessionContext>();
        var sessionGuard = AiSessionGuard.Capture(session.CurrentUser?.Id, session.SessionToken);
        var db = App.Services.GetRequiredService<ObtaVex.Services.Interfaces.IDatabaseManager>();
        var guard = new AiOrderContextGuard(sessionGuard, db.ActiveFinancialYearId);
        EnsureOrderContext(guard);
        return guard;
    }

    /// <summary>
    /// Passes the current user, token, create-transactions permission and active financial year to
    /// the guard's EnsureCurrent, to be compared with the captured values.
    /// </summary>
    private static void EnsureOrderContext(AiOrderContextGuard context)
    {
        var session = App.Services.GetRequiredService<UserSessionContext>();
        var db = App.Services.GetRequiredService<ObtaVex.Services.Interfaces.IDatabaseManager>();
        context.EnsureCurrent(session.CurrentUser?.Id, session.SessionToken, UserAuthorization.CanCreateTransactions,
            db.ActiveFinancialYearId);
    }

    private static TextBox MakeDateBox()
    {
        var box = new TextBox { Width = 110, Height = 28, Margin = new Thickness(6, 0, 12, 0), ToolTip = "dd/mm/yyyy — also 0104, 010426" };
        TransactionFieldInputHelper.AttachDateField(box);
        NavigationService.AttachNavigationHandler(box);
        return box;
    }

    /// <summary>
    /// The invariant culture keeps the slash separators regardless of the user's regional settings,
    /// matching the dd/mm/yyyy hint.
    /// </summary>
    private static string FormatDate(DateTime date) => date.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);

    private static bool TryReadDate(TextBox box, string label, out DateTime date)
    {
        // On success the box is rewritten with the normalised text and the time part is dropped.
        // On failure a warning names the field and focus moves to it.
        if (ObtaVex.Services.DateEntryService.TryParse(box.Text, out date, out var normalized))
        {
            box.Text = normalized;
            date = date.Date;
            return true;
        }
        MessageBox.Show($"Enter {label} as dd/mm/yyyy.", "Ask Reports", MessageBoxButton.OK, MessageBoxImage.Warning);
        box.Focus();
        date = default;
        return false;
    }

    private static TextBox Output() => new() { IsReadOnly = true, Height = 220, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 4, 0, 10) };
    private static StackPanel Panel(string hint)
    {
        var panel = new StackPanel { Margin = new Thickness(12) };
        panel.Children.Add(new TextBlock { Text = hint, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12), Foreground = Brushes.DimGray });
        return panel;
    }
    private static TextBlock InlineLabel(string text) => new() { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
    private static TextBlock Label(string text) => new() { Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 4) };
    private static Button Action(string text) => new() { Content = text, Width = 145, Height = 34, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 8) };
    /// <summary>
    /// Shared runner for every AI request. It disables the button and shows a placeholder, runs the
    /// work, then compares the session captured beforehand with the current one before writing the
    /// answer. Exceptions accepted by IsAiNotice are shown as text in the output box, and others
    /// leave the handler. The button is re-enabled in every case.
    /// </summary>
    private static async Task RunAsync(Button button, TextBox output, Func<Task<string>> work)
    {
        button.IsEnabled = false; output.Text = "Working…";
        try
        {
            var session = App.Services.GetRequiredService<UserSessionContext>();
            var origin = AiSessionGuard.Capture(session.CurrentUser?.Id, session.SessionToken);
            var answer = await work();
            origin.EnsureCurrent(session.CurrentUser?.Id, session.SessionToken);
            output.Text = answer;
        }
        catch (Exception ex) when (IsAiNotice(ex))
        {
            output.Text = ex.Message;
        }
        finally { button.IsEnabled = true; }
    }
    /// <summary>
    /// Exception kinds shown to the user as messages rather than passed on: authorization,
    /// argument, state, JSON, HTTP, file, cancellation and missing-key failures.
    /// </summary>
    private static bool IsAiNotice(Exception error)
        => error is UnauthorizedAccessException or ArgumentException or InvalidOperationException or JsonException
           or HttpRequestException or IOException or TaskCanceledException or KeyNotFoundException;
}
