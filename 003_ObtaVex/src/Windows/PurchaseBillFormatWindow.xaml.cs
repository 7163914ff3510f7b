/*
 * Lets the user review a supplier's purchase-bill column layout, preview the rows it extracts,
 * edit those rows and accept either a layout or an AI reading for import. The constructor stores
 * the format service, the optional proposal and the preview and AI delegates, then LoadFormats
 * fills the list and ShowSelected fills the column grid and preview rows for the selection.
 * Refresh rebuilds a definition from the grid and re-runs the preview delegate, while the AI
 * button replaces the rows with an AI reading. Accept commits pending grid edits, captures the
 * rows with derived amounts, sets the output properties and closes with DialogResult true. A
 * shared _loading flag keeps selection events from re-entering ShowSelected while code rebuilds
 * the list.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models;
using ObtaVex.Services;

namespace ObtaVex.Windows;

/// <summary>
/// Review or edit a supplier's purchase-bill layout: which PDF column each
/// extracted field comes from.
/// </summary>
public partial class PurchaseBillFormatWindow : Window
{
    /// <summary>
    /// Lists, saves and deletes registered formats; the window reads and writes the register only
    /// through it.
    /// </summary>
    private readonly PurchaseBillFormatService _formats;
    /// <summary>
    /// Null puts the window in browse mode; when set, its ProposedFormat becomes the "(New) This
    /// bill" entry and its Items seed the preview grid.
    /// </summary>
    private readonly PurchaseBillExtractionResult? _proposal;
    /// <summary>
    /// Runs an extraction with a definition built from the column grid; Refresh does nothing while
    /// it is null.
    /// </summary>
    private readonly Func<PurchaseBillFormatDefinition, PurchaseBillExtractionResult>? _preview;
    /// <summary>
    /// Produces an AI reading of the bill; when null the AI button is hidden.
    /// </summary>
    private readonly Func<Task<PurchaseBillExtractionResult>>? _extractWithAi;
    /// <summary>
    /// Both grids bind to these collections once, so later code clears and refills them instead of
    /// replacing them.
    /// </summary>
    private readonly ObservableCollection<FormatColumnRow> _columns = [];
    private readonly ObservableCollection<PurchaseBillImportItem> _previewItems = [];

    /// <summary>
    /// The format last shown; BuildDefinition takes Id, Signature and the fallback sample supplier
    /// from it.
    /// </summary>
    private PurchaseBillFormatDefinition? _draft;
    /// <summary>
    /// Set only after a successful AI read and cleared by ShowSelected and Refresh, so Accept's AI
    /// branch runs only while the grid holds AI rows.
    /// </summary>
    private PurchaseBillExtractionResult? _aiResult;
    /// <summary>
    /// True while code repopulates the list or grids; FormatList_SelectionChanged returns early
    /// during that time.
    /// </summary>
    private bool _loading;

    /// <summary>The format the user registered for this bill (save it as their own).</summary>
    public PurchaseBillFormatDefinition? FormatToSave { get; private set; }

    /// <summary>The registered format to extract this bill with.</summary>
    public PurchaseBillFormatDefinition? FormatToApply { get; private set; }

    /// <summary>
    /// AI reading of the printed bill. When set, <see cref="PreviewItems"/> are the reviewed
    /// rows and the caller should import those rows — not re-extract the file.
    /// </summary>
    public PurchaseBillExtractionResult? AiExtraction { get; private set; }

    /// <summary>
    /// Rows the user kept in the preview grid after editing / adding / deleting lines.
    /// Null when the window was only used to browse the register (no proposal).
    /// </summary>
    public IReadOnlyList<PurchaseBillImportItem>? PreviewItems { get; private set; }

    public PurchaseBillFormatWindow(
        PurchaseBillFormatService formats,
        PurchaseBillExtractionResult? proposal,
        Func<PurchaseBillFormatDefinition, PurchaseBillExtractionResult>? preview,
        Func<Task<PurchaseBillExtractionResult>>? extractWithAi = null)
    {
        InitializeComponent();
        _formats = formats;
        _proposal = proposal;
        _preview = preview;
        _extractWithAi = extractWithAi;
        // The AI button is shown only when a delegate was supplied.
        AiButton.Visibility = extractWithAi is null ? Visibility.Collapsed : Visibility.Visible;

        FieldColumn.ItemsSource = PurchaseBillFormatFields.Choices;
        ColumnGrid.ItemsSource = _columns;
        PreviewGrid.ItemsSource = _previewItems;
        // Keeps the row count in the caption current after every add, remove or clear.
        _previewItems.CollectionChanged += (_, _) => UpdatePreviewCaption();

        if (proposal is null)
        {
            // Browsing the register: nothing to accept, nothing to refresh.
            Title = "Registered purchase bill formats";
            AcceptButton.Visibility = Visibility.Collapsed;
            RefreshButton.Visibility = Visibility.Collapsed;
            AddRowButton.Visibility = Visibility.Collapsed;
            DeleteRowButton.Visibility = Visibility.Collapsed;
            FormatNameBox.IsReadOnly = true;
        }

        // Starts on the proposal entry when there is a proposed format, otherwise on the first
        // registered format.
        LoadFormats(proposal?.ProposedFormat is not null);
    }

    /// <summary>
    /// Rebuilds the format list with the proposal entry first, then every registered format, and
    /// selects one entry.
    /// </summary>
    private void LoadFormats(bool selectProposal)
    {
        _loading = true;
        try
        {
            var items = new List<FormatListItem>();
            if (_proposal?.ProposedFormat is not null)
            {
                items.Add(new FormatListItem
                {
                    Title = "(New) This bill",
                    IsProposal = true,
                    Format = _proposal.ProposedFormat,
                });
            }

            // Example titles: a built-in "Std" shows "Std  ·  built in"; a saved "Acme" with
            // UseCount 3 shows "Acme  ·  used 3", and with UseCount 0 shows "Acme  ·  saved".
            items.AddRange(_formats.List().Select(format => new FormatListItem
            {
                Title = format.IsBuiltIn
                    ? $"{format.Name}  ·  built in"
                    : format.Name + (format.UseCount > 0 ? $"  ·  used {format.UseCount}" : "  ·  saved"),
                Format = format,
            }));

            FormatList.ItemsSource = items;
            // Each branch falls back to the first item, so a list holding only the proposal still
            // selects it; an empty list leaves no selection and ShowSelected shows the no-formats
            // text.
            FormatList.SelectedItem = selectProposal
                ? items.FirstOrDefault(item => item.IsProposal) ?? items.FirstOrDefault()
                : items.FirstOrDefault(item => !item.IsProposal) ?? items.FirstOrDefault();
        }
        finally
        {
            _loading = false;
        }

        // Called directly because the selection change above was suppressed by _loading.
        ShowSelected();
    }

    private void FormatList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading)
        {
            return;
        }

        ShowSelected();
    }

    /// <summary>
    /// Loads the selected format into the name box, column grid and preview, and sets which buttons
    /// and grids may be used.
    /// </summary>
    private void ShowSelected()
    {
        _loading = true;
        try
        {
            _columns.Clear();
            _previewItems.Clear();
            // Any AI reading is discarded when the selection changes, so it cannot be imported
            // under another format.
            _aiResult = null;

            // Needs a selected item whose Format is not null; otherwise the detail text reports an
            // empty register and accept, delete and row editing are disabled.
            if (FormatList.SelectedItem is not FormatListItem { Format: { } format } item)
            {
                DetailText.Text = "No formats are registered yet.";
                AcceptButton.IsEnabled = false;
                DeleteButton.IsEnabled = false;
                SetRowEditEnabled(false);
                return;
            }

            _draft = format;
            var builtIn = format.IsBuiltIn;

            FormatNameBox.Text = format.Name;
            // The name can be edited only for a non-built-in format while a proposal exists.
            FormatNameBox.IsReadOnly = builtIn || _proposal is null;
            DetailText.Text = item.IsProposal
                ? _proposal?.Message ?? "This layout is not registered yet."
                : format.Description;

            foreach (var column in format.Columns)
            {
                _columns.Add(new FormatColumnRow
                {
                    Header = column.Header,
                    Field = string.IsNullOrWhiteSpace(column.Field) ? "Ignore" : column.Field,
                    Left = column.Left,
                    Right = column.Right,
                });
            }

            // Only the proposal entry gets preview rows straight away; a registered format shows
            // none until Refresh runs it.
            if (item.IsProposal && _proposal is not null)
            {
                // Rows without a printed product name are dropped, and clones are added so edits
                // in the grid leave the proposal's own items unchanged.
                foreach (var row in _proposal.Items.Where(row => !string.IsNullOrWhiteSpace(row.PrintedProductName)))
                {
                    _previewItems.Add(CloneItem(row));
                }
            }

            UpdatePreviewCaption();

            // Deletion is offered only for saved formats: positive Id, not built in, not the
            // proposal.
            DeleteButton.IsEnabled = !builtIn && !item.IsProposal && format.Id > 0;
            ColumnGrid.IsReadOnly = builtIn || _proposal is null;
            // Accept, Refresh and row editing all need a proposal and a non-built-in format;
            // Refresh also needs the preview delegate.
            AcceptButton.IsEnabled = _proposal is not null && !builtIn;
            AcceptButton.Content = item.IsProposal ? "Save format and import" : "Use selected format";
            RefreshButton.IsEnabled = _proposal is not null && !builtIn && _preview is not null;
            SetRowEditEnabled(_proposal is not null && !builtIn);
        }
        finally
        {
            _loading = false;
        }
    }

    private void SetRowEditEnabled(bool enabled)
    {
        AddRowButton.IsEnabled = enabled;
        DeleteRowButton.IsEnabled = enabled;
        PreviewGrid.IsReadOnly = !enabled;
    }

    /// <summary>
    /// The caption wording differs between an empty grid and one showing a row count.
    /// </summary>
    private void UpdatePreviewCaption()
    {
        var count = _previewItems.Count;
        PreviewCaption.Text = count == 0
            ? "Extracted rows — edit, add or delete before import. Map CGST % + SGST % to those fields (GST % = CGST + SGST)."
            : $"Extracted rows ({count}) — edit, add or delete before import. GST % = CGST % + SGST % when those columns are mapped.";
    }

    /// <summary>
    /// Re-extracts the bill with the columns as currently edited and replaces the preview rows with
    /// the result.
    /// </summary>
    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        if (_preview is null)
        {
            return;
        }

        try
        {
            _loading = true;
            // The definition comes from the unsaved grid and name box, so mapping changes can be
            // tried before anything is saved.
            var definition = BuildDefinition();
            var result = _preview(definition);

            _previewItems.Clear();
            foreach (var row in result.Items.Where(row => !string.IsNullOrWhiteSpace(row.PrintedProductName)))
            {
                _previewItems.Add(CloneItem(row));
            }

            // Any AI reading is dropped, so Accept goes back to the format path and its label is
            // reset to match.
            _aiResult = null;
            AcceptButton.Content = FormatList.SelectedItem as FormatListItem is { IsProposal: true }
                ? "Save format and import"
                : "Use selected format";
            DetailText.Text = result.Message;
            UpdatePreviewCaption();
        }
        catch (Exception ex)
        {
            // A failing preview leaves the earlier rows unless the failure came after they were
            // cleared.
            System.Windows.MessageBox.Show(ex.Message, "Purchase bill format", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _loading = false;
        }
    }

    private void AddRow_Click(object sender, RoutedEventArgs e)
    {
        // Read-only means row editing is not allowed for the current selection.
        if (PreviewGrid.IsReadOnly)
        {
            return;
        }

        var row = new PurchaseBillImportItem
        {
            PrintedProductName = string.Empty,
            Qty = 0m,
        };
        _previewItems.Add(row);
        PreviewGrid.SelectedItem = row;
        PreviewGrid.ScrollIntoView(row);
        // Puts the first column in edit mode so the name can be typed at once; a row left with a
        // blank name is skipped by CapturePreviewItems.
        PreviewGrid.CurrentCell = new DataGridCellInfo(row, PreviewGrid.Columns[0]);
        PreviewGrid.BeginEdit();
    }

    private void DeleteRow_Click(object sender, RoutedEventArgs e)
    {
        if (PreviewGrid.IsReadOnly)
        {
            return;
        }

        // Copied to a list first, because SelectedItems changes as rows are removed.
        var selected = PreviewGrid.SelectedItems.OfType<PurchaseBillImportItem>().ToList();
        if (selected.Count == 0)
        {
            System.Windows.MessageBox.Show(
                "Select one or more preview rows to delete.",
                "Purchase bill format",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        foreach (var row in selected)
        {
            _previewItems.Remove(row);
        }
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        // Only formats with a positive Id can be deleted; the proposal entry and a missing
        // selection return without a prompt.
        if (FormatList.SelectedItem is not FormatListItem { Format.Id: > 0 } item)
        {
            return;
        }

        if (System.Windows.MessageBox.Show(
                $"Delete the saved format \"{item.Format!.Name}\"? Later bills of that layout will ask for a format name again.",
                "Delete format",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            _formats.Delete(item.Format.Id);
            // Reloading re-reads the register, and the selection goes back to the proposal when
            // there is one.
            LoadFormats(selectProposal: _proposal?.ProposedFormat is not null);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Delete format", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Asks for confirmation, awaits the AI reading and puts its named rows into the preview for
    /// review.
    /// </summary>
    private async void Ai_Click(object sender, RoutedEventArgs e)
    {
        if (_extractWithAi is null)
        {
            return;
        }

        // Resolved from the application's service container on each click; IsConfigured only
        // decides which confirmation text is shown.
        var freeAi = App.Services.GetRequiredService<PurchaseBillFreeModelClient>();
        var message = freeAi.IsConfigured
            ? "Send this bill's extracted text to the free OpenRouter model and fill the import from that reading?\n\nYou still review every line. Nothing is posted until the purchase bill is saved."
            : "Send this bill's text or image to the licensed AI service and fill the import from that reading?\n\nYou still review every line. Nothing is posted until the purchase bill is saved.";
        if (System.Windows.MessageBox.Show(
                message,
                "Extract with AI",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // The button stays disabled during the await so a second request cannot start until
            // the first ends.
            AiButton.IsEnabled = false;
            AiButton.Content = "Reading...";
            _aiResult = await _extractWithAi();
            _loading = true;
            _previewItems.Clear();
            foreach (var row in _aiResult.Items.Where(row => !string.IsNullOrWhiteSpace(row.PrintedProductName)))
            {
                _previewItems.Add(CloneItem(row));
            }

            UpdatePreviewCaption();
            DetailText.Text = _aiResult.Message;
            AcceptButton.Content = "Import AI reading";
            // Accept stays disabled when the reading returned no rows with a product name.
            AcceptButton.IsEnabled = _previewItems.Count > 0;
            // Row editing is enabled even for a built-in selection, since the AI rows do not
            // depend on the format.
            SetRowEditEnabled(true);
        }
        catch (Exception ex)
        {
            // A failed read clears the result so Accept does not take the AI path.
            _aiResult = null;
            System.Windows.MessageBox.Show(ex.Message, "Extract with AI", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _loading = false;
            AiButton.Content = "Extract with AI";
            AiButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Turns the preview into the dialog's outputs: an AI reading, a format to save or a format to
    /// apply.
    /// </summary>
    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        // The cell edit is committed before the row edit so a value still being typed reaches the
        // item before the rows are captured.
        PreviewGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
        PreviewGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);

        var rows = CapturePreviewItems();
        if (rows.Count == 0)
        {
            System.Windows.MessageBox.Show(
                "There are no item rows to import. Refresh the preview, extract with AI, or add a row.",
                "Purchase bill format",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        PreviewItems = rows;

        // An AI reading takes priority over the selected format; the caller imports these rows
        // instead of re-extracting.
        if (_aiResult is not null)
        {
            // The reviewed rows, cloned again, replace the AI items, and Success follows whether
            // any remain.
            _aiResult.Items = rows.Select(CloneItem).ToList();
            _aiResult.Success = _aiResult.Items.Count > 0;
            AiExtraction = _aiResult;

            // When the proposal is selected, has at least one column and a name of two or more
            // characters, its layout is also saved; if saving fails the window stays open.
            if (FormatList.SelectedItem is FormatListItem aiItem
                && aiItem.IsProposal
                && FormatNameBox.Text.Trim().Length >= 2
                && _columns.Count > 0)
            {
                try
                {
                    // Remember the layout even though this bill used the AI reading.
                    FormatToSave = _formats.Save(BuildDefinition());
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(ex.Message, "Purchase bill format", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            DialogResult = true;
            return;
        }

        var item = FormatList.SelectedItem as FormatListItem;
        // Built-in formats cannot be applied from here; the button is disabled for them and this
        // returns with no message.
        if (item?.Format is null || item.Format.IsBuiltIn)
        {
            return;
        }

        try
        {
            if (item.IsProposal)
            {
                // Saving the proposal needs a trimmed name of at least two characters; the saved
                // result is both stored and applied.
                var definition = BuildDefinition();
                if (definition.Name.Trim().Length < 2)
                {
                    System.Windows.MessageBox.Show(
                        "Enter a format name.",
                        "Purchase bill format",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    FormatNameBox.Focus();
                    return;
                }

                FormatToSave = _formats.Save(definition);
                FormatToApply = FormatToSave;
            }
            else
            {
                // A registered format may be applied only when its signature matches the
                // proposal's, compared without case; the check is skipped when the proposal has no
                // signature.
                var proposalSignature = _proposal?.ProposedFormat?.Signature;
                if (!string.IsNullOrWhiteSpace(proposalSignature)
                    && !string.Equals(item.Format.Signature, proposalSignature, StringComparison.OrdinalIgnoreCase))
                {
                    System.Windows.MessageBox.Show(
                        $"\"{item.Format.Name}\" was saved from different columns. Select \"(New) This bill\" and save this layout under its own name.",
                        "Purchase bill format",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                FormatToApply = item.Format;
            }

            DialogResult = true;
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Purchase bill format", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Collects named preview rows as clones numbered 1, 2, 3 and so on, filling only amounts that
    /// are still zero. Example: Qty 10, Rate 50 and Discount1 10 give gross 500 and TaxableAmount
    /// 450; GSTRate 12 then gives GstAmount 54 and Amount 504. Nonzero values typed by the user are
    /// kept.
    /// </summary>
    private List<PurchaseBillImportItem> CapturePreviewItems()
    {
        var captured = new List<PurchaseBillImportItem>();
        var lineNumber = 1;
        foreach (var row in _previewItems)
        {
            if (string.IsNullOrWhiteSpace(row.PrintedProductName))
            {
                continue;
            }

            var line = CloneItem(row);
            line.LineNumber = lineNumber++;
            if (line.TaxableAmount == 0m && line.Qty > 0m && line.Rate > 0m)
            {
                var gross = line.Qty * line.Rate;
                line.TaxableAmount = Math.Round(gross * (1m - (line.Discount1 / 100m)), 2);
            }

            if (line.GstAmount == 0m && line.TaxableAmount > 0m && line.GSTRate > 0m)
            {
                line.GstAmount = Math.Round(line.TaxableAmount * line.GSTRate / 100m, 2);
            }

            if (line.Amount == 0m)
            {
                line.Amount = line.TaxableAmount + line.GstAmount;
            }

            captured.Add(line);
        }

        return captured;
    }

    /// <summary>
    /// Copies each property into a new item so grid edits never reach the source rows, whether
    /// those come from the proposal, a preview or the AI reading.
    /// </summary>
    private static PurchaseBillImportItem CloneItem(PurchaseBillImportItem source) => new()
    {
        LineNumber = source.LineNumber,
        SupplierProductCode = source.SupplierProductCode,
        PrintedProductName = source.PrintedProductName,
        PrintedPack = source.PrintedPack,
        ProductId = source.ProductId,
        SupplierProductMappingId = source.SupplierProductMappingId,
        MatchMethod = source.MatchMethod,
        MatchConfidence = source.MatchConfidence,
        BatchNo = source.BatchNo,
        ExpiryDate = source.ExpiryDate,
        Qty = source.Qty,
        FreeQty = source.FreeQty,
        Rate = source.Rate,
        Discount1 = source.Discount1,
        Discount2 = source.Discount2,
        Discount3 = source.Discount3,
        Discount4 = source.Discount4,
        GSTRate = source.GSTRate,
        Mrp = source.Mrp,
        SaleRate1 = source.SaleRate1,
        TaxableAmount = source.TaxableAmount,
        GstAmount = source.GstAmount,
        Amount = source.Amount,
        ValidationMessage = source.ValidationMessage,
    };

    /// <summary>
    /// Builds a definition from the name box and column grid, keeping the signature of the format
    /// shown. A built-in source gets Id 0, so saving it stores a new format, and the proposal's
    /// supplier name takes precedence over the stored sample supplier.
    /// </summary>
    private PurchaseBillFormatDefinition BuildDefinition()
    {
        var source = _draft ?? new PurchaseBillFormatDefinition();
        return new PurchaseBillFormatDefinition
        {
            Id = source.IsBuiltIn ? 0 : source.Id,
            Name = FormatNameBox.Text.Trim(),
            Signature = source.Signature,
            SampleSupplier = _proposal?.SupplierName ?? source.SampleSupplier,
            Columns = _columns.Select(column => new PurchaseBillFormatColumn
            {
                Header = column.Header,
                Field = column.Field,
                Left = column.Left,
                Right = column.Right,
            }).ToList(),
        };
    }

    /// <summary>
    /// One entry in the format list; IsProposal marks the unsaved layout read from this bill.
    /// </summary>
    private sealed class FormatListItem
    {
        public bool IsProposal { get; set; }

        public PurchaseBillFormatDefinition? Format { get; set; }

        public string Title { get; set; } = string.Empty;
    }

    /// <summary>
    /// An editable copy of one definition column for the grid; Left and Right are copied to and
    /// from the definition unchanged.
    /// </summary>
    private sealed class FormatColumnRow
    {
        public string Header { get; set; } = string.Empty;

        public string Field { get; set; } = "Ignore";

        public double Left { get; set; }

        public double Right { get; set; }
    }
}
