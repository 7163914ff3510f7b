/*
 * Parses the proposal JSON into review rows, then shows the original photo or recording only when
 * its hash still matches. Staff search parties and products through the draft service and assign a
 * product to each row. Prepare hands the party and rows to PrepareReviewedDraftAsync and closes
 * the dialog once a draft comes back. The rows in _lines are the same objects the grid shows and
 * edits, so quantity edits and product choices land directly in the list that Prepare reads.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.DTOs.EntryDrafts;
using ObtaVex.Services;

namespace ObtaVex.Windows;

/// <summary>
/// Lets staff resolve an AI order proposal by hand: the party and each line's product are chosen
/// from the catalog and the quantities checked against the original text, photo or recording.
/// The reviewed lines become an unsaved Sales Order draft (AiOrderDraftService).
/// </summary>
public partial class AiOrderReviewWindow : Window
{
    /// <summary>
    /// Used for both catalog searches and for turning the confirmed rows into a draft.
    /// </summary>
    private readonly AiOrderDraftService _orderDrafts;
    /// <summary>
    /// Bound as the grid's ItemsSource, so rows the grid edits or deletes are the ones Prepare
    /// sends.
    /// </summary>
    private readonly List<ReviewLine> _lines = new();
    /// <summary>
    /// Created only when a recording is present and its hash matches; released in Window_Closed.
    /// </summary>
    private MediaPlayer? _player;

    public AiOrderReviewWindow(
        AiOrderDraftService orderDrafts,
        string orderText,
        string proposal,
        string? imagePath,
        string? voicePath,
        string? mediaHash)
    {
        InitializeComponent();
        _orderDrafts = orderDrafts;
        OrderText.Text = orderText;
        ProposalText.Text = proposal;

        // A proposal that is not valid JSON makes Parse throw out of the constructor. The document
        // is disposed at the end of this block, so each value is copied out as a string or decimal
        // inside it.
        using (var json = JsonDocument.Parse(proposal))
        {
            // A JSON null party gives empty search text instead of null.
            if (json.RootElement.TryGetProperty("party", out var party))
                PartySearchText.Text = party.GetString()?.Trim() ?? string.Empty;
            if (json.RootElement.TryGetProperty("lines", out var lines))
            {
                // EnumerateArray throws if "lines" is present but is not an array.
                foreach (var raw in lines.EnumerateArray())
                {
                    var product = raw.TryGetProperty("product", out var p) ? p.GetString()?.Trim() ?? "" : "";
                    var pack = raw.TryGetProperty("pack", out var k) ? k.GetString()?.Trim() ?? "" : "";
                    // A missing quantity, or a number that does not fit a decimal, becomes 0.
                    var quantity = raw.TryGetProperty("quantity", out var q) && q.TryGetDecimal(out var value) ? value : 0m;
                    // For example, product "Rice", pack "25kg" and quantity 2.5 show as "Rice /
                    // 25kg × 2.5", and quantity 3 shows as "× 3" because of the 0.## format. The
                    // product text also seeds the product search for the row.
                    _lines.Add(new ReviewLine
                    {
                        Proposed = string.IsNullOrEmpty(pack) ? $"{product} × {quantity:0.##}" : $"{product} / {pack} × {quantity:0.##}",
                        SearchText = product,
                        Quantity = quantity
                    });
                }
            }
        }

        // A plain List raises no change events, which is why UseProduct_Click has to refresh the
        // grid by hand.
        LinesGrid.ItemsSource = _lines;
        ShowMedia(imagePath, voicePath, mediaHash);
    }

    /// <summary>The unsaved draft the staff prepared; null until Prepare succeeds.</summary>
    public TransactionEntryDraftEnvelope? ReviewedDraft { get; private set; }

    /// <summary>
    /// The photo or recording is shown only when its content still matches the hash taken when it
    /// was sent for extraction, so the review is done against the same original.
    /// </summary>
    private void ShowMedia(string? imagePath, string? voicePath, string? mediaHash)
    {
        // When both paths are given, the image wins and the recording is ignored.
        var path = imagePath ?? voicePath;
        if (path == null)
            return;

        // HashFile returns uppercase hex while the stored hash may be lowercase, hence the
        // case-insensitive comparison. A null mediaHash never matches, so it is reported as
        // changed.
        if (!File.Exists(path) || !string.Equals(HashFile(path), mediaHash, StringComparison.OrdinalIgnoreCase))
        {
            MediaStatusText.Text = "The original file has changed or is missing since it was read; check against the sender.";
            return;
        }

        MediaStatusText.Text = Path.GetFileName(path);
        if (imagePath != null)
        {
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole file during EndInit, so the image file is not held open
            // afterwards.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(imagePath);
            image.EndInit();
            OrderImage.Source = image;
        }
        else
        {
            _player = new MediaPlayer();
            // voicePath is non-null here because path was non-null and imagePath was null.
            _player.Open(new Uri(voicePath!));
            PlayVoiceButton.Visibility = Visibility.Visible;
        }
    }

    private static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        // SHA-256 gives 32 bytes, which becomes 64 uppercase hex characters.
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private void PlayVoice_Click(object sender, RoutedEventArgs e)
    {
        // Stopping first makes every click replay the recording from the start.
        _player?.Stop();
        _player?.Play();
    }

    private async void FindParty_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var parties = await _orderDrafts.SearchPartiesAsync(PartySearchText.Text);
            PartyCombo.ItemsSource = parties;
            // A single match is selected automatically; otherwise the staff member has to pick
            // one.
            PartyCombo.SelectedIndex = parties.Count == 1 ? 0 : -1;
            StatusText.Text = parties.Count == 0 ? "No active party found." : $"{parties.Count} part(ies) found.";
        }
        catch (Exception ex) when (ex is ArgumentException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Only these three exception types become a status message.
            StatusText.Text = ex.Message;
        }
    }

    private void LinesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selecting a row seeds the product search with its proposed name and clears the previous
        // candidates, so a product found for another row isn't offered for this one.
        if (LinesGrid.SelectedItem is ReviewLine line)
        {
            ProductSearchText.Text = line.SearchText;
            ProductCombo.ItemsSource = null;
        }
    }

    private async void FindProduct_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var products = await _orderDrafts.SearchProductsAsync(ProductSearchText.Text);
            ProductCombo.ItemsSource = products;
            ProductCombo.SelectedIndex = products.Count == 1 ? 0 : -1;
            StatusText.Text = products.Count == 0 ? "No active product found." : $"{products.Count} product(s) found.";
        }
        catch (Exception ex) when (ex is ArgumentException or UnauthorizedAccessException or InvalidOperationException)
        {
            StatusText.Text = ex.Message;
        }
    }

    private void UseProduct_Click(object sender, RoutedEventArgs e)
    {
        // A row and a catalog product must both be selected before one is assigned to the other.
        if (LinesGrid.SelectedItem is not ReviewLine line || ProductCombo.SelectedItem is not AiProductCandidate product)
        {
            StatusText.Text = "Select a line and a product first.";
            return;
        }

        line.ProductId = product.Id;
        line.ProductDisplay = product.Display;
        // ReviewLine raises no property-change events, so the grid is redrawn to show the new
        // product.
        LinesGrid.Items.Refresh();
    }

    private async void Prepare_Click(object sender, RoutedEventArgs e)
    {
        // Commits an edit still open in a cell, so a quantity being typed reaches its ReviewLine
        // before it is read below.
        LinesGrid.CommitEdit(DataGridEditingUnit.Row, true);
        if (PartyCombo.SelectedItem is not AiPartyCandidate party)
        {
            StatusText.Text = "Choose the party.";
            return;
        }

        // ProductId stays 0 until a product is assigned, so any unresolved row blocks Prepare.
        if (_lines.Any(l => l.ProductId <= 0))
        {
            StatusText.Text = "Choose a catalog product for every line, or delete the line.";
            return;
        }

        try
        {
            var confirmed = _lines.Select(l => new AiConfirmedLine(l.ProductId, l.Quantity)).ToList();
            var match = await _orderDrafts.PrepareReviewedDraftAsync(party.Id, confirmed);
            // A null Draft means the service declined; its message is shown and the window stays
            // open for correction.
            if (match.Draft == null)
            {
                StatusText.Text = match.Message;
                return;
            }

            // ReviewedDraft is set before DialogResult, because setting DialogResult closes a
            // dialog shown with ShowDialog and the caller then reads the draft.
            ReviewedDraft = match.Draft;
            DialogResult = true;
        }
        catch (Exception ex) when (ex is ArgumentException or UnauthorizedAccessException or InvalidOperationException)
        {
            StatusText.Text = ex.Message;
        }
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        // Releases the opened recording when the window goes away.
        _player?.Close();
    }

    private sealed class ReviewLine
    {
        public string Proposed { get; init; } = string.Empty;
        public string SearchText { get; init; } = string.Empty;
        /// <summary>
        /// 0 marks a row with no catalog product chosen yet.
        /// </summary>
        public int ProductId { get; set; }
        public string ProductDisplay { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
    }
}
