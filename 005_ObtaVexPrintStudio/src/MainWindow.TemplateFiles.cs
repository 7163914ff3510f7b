/*
 * Creates, opens and saves print template packages, and draws a faint sample sheet behind the page
 * canvas. Opening reads a package through the package service. If the package lies inside a folder
 * that holds ObtaVex.exe, it is loaded as a copy, with its path kept as a protected source that
 * Save refuses to overwrite. Each load goes through ReplaceTemplate, which swaps the shared model
 * fields, resets the selection and undo history, and refreshes the editor. Saving copies the
 * editor fields into the manifest, validates, picks a path, and then writes the manifest, layout,
 * assets and thumbnail together.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ObtaVex.Printing.Contracts;

namespace ObtaVex.PrintStudio;

public partial class MainWindow
{
    private readonly PrintTemplatePackageService _packages = new();
    /// <summary>
    /// Undo and redo snapshots of the whole model; ReplaceTemplate calls ClearHistory whenever a
    /// different template is loaded.
    /// </summary>
    private readonly Stack<EditorState> _undo = new();
    private readonly Stack<EditorState> _redo = new();
    private PrintTemplateManifest _manifest = new();
    private PrintTemplateLayout _layout = new();
    /// <summary>
    /// Asset bytes are keyed by name, ignoring case; ReplaceTemplate copies incoming entries into a
    /// new dictionary, so adding or removing assets here leaves the package's dictionary untouched,
    /// though the byte arrays are shared.
    /// </summary>
    private Dictionary<string, byte[]> _assets = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<SampleBillWord> _sampleWords = Array.Empty<SampleBillWord>();

    /// <summary>
    /// One undo or redo step: the model as JSON text, a copy of the assets and the selection ids.
    /// </summary>
    private sealed record EditorState(
        string ManifestJson,
        string LayoutJson,
        IReadOnlyDictionary<string, byte[]> Assets,
        Guid? SelectedBandId,
        Guid? SelectedElementId);

    /// <summary>
    /// Fills every combo and list from enums and fixed lists first; CreateNewTemplate runs last so
    /// the editor loads into populated controls.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        DocumentTypeCombo.ItemsSource = Enum.GetValues<PrintDocumentType>();
        TradeModeCombo.ItemsSource = Enum.GetValues<PrintTradeMode>();
        PaperSizeCombo.ItemsSource = Enum.GetValues<PrintPaperSize>();
        OrientationCombo.ItemsSource = Enum.GetValues<PrintOrientation>();
        PagePortionCombo.ItemsSource = Enum.GetValues<PrintPagePortion>();
        BandTypeCombo.ItemsSource = Enum.GetValues<PrintBandType>();
        string[] alignments = ["Left", "Center", "Right"];
        ElementAlignmentCombo.ItemsSource = alignments;
        ColumnAlignmentCombo.ItemsSource = alignments;
        string[] fonts = ["Arial", "Calibri", "Consolas", "Segoe UI", "Tahoma", "Times New Roman", "Verdana"];
        ElementFontFamilyCombo.ItemsSource = fonts;
        ColumnFontFamilyCombo.ItemsSource = fonts;
        FieldsList.ItemsSource = PrintFieldCatalog.BillFields;
        ElementBindingCombo.ItemsSource = PrintFieldCatalog.BillFields;
        StarterCombo.ItemsSource = PrintStudioStarterCatalog.All;
        // Preselects the first starter; if the catalog is empty, SelectedItem stays null and
        // NewFromStarter_Click reports that no starter was chosen.
        StarterCombo.SelectedIndex = 0;
        CreateNewTemplate();
    }

    /// <summary>
    /// Screen pixels per millimetre, taken from the zoom slider.
    /// </summary>
    private double Scale => ZoomSlider?.Value ?? 4d;

    /// <summary>
    /// Converts millimetres to screen pixels, e.g. 10 mm at zoom 4 gives 40 px.
    /// </summary>
    private double PreviewX(decimal mm) => (double)mm * Scale;

    private double PreviewY(decimal mm) => (double)mm * Scale;

    private void New_Click(object sender, RoutedEventArgs e)
    {
        if (ConfirmDiscardChanges()) CreateNewTemplate();
    }

    private void NewFromStarter_Click(object sender, RoutedEventArgs e)
    {
        if (StarterCombo.SelectedItem is not PrintStudioStarterDefinition starter)
        {
            StatusText.Text = "Choose a starter format first.";
            return;
        }
        if (!ConfirmDiscardChanges()) return;
        var (manifest, layout) = starter.Create();
        // A starter has no assets, thumbnail, opened path or protected source, so the first Save
        // asks for a file name.
        ReplaceTemplate(manifest, layout, new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase), null, null, null);
        SetDirty(false);
        StatusText.Text = $"New template from the starter {starter.DisplayName}.";
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmDiscardChanges()) return;
        var dialog = new OpenFileDialog
        {
            Title = "Open print template",
            Filter = "ObtaVex print template (*.ptprint)|*.ptprint",
            CheckFileExists = true
        };
        if (_lastTemplateFolder is not null) dialog.InitialDirectory = _lastTemplateFolder;
        // Cancelling the dialog returns false or null, and the current template stays loaded.
        if (dialog.ShowDialog(this) != true) return;

        PrintTemplatePackage package;
        try
        {
            package = _packages.Read(dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // A failed read leaves the current template in place and only shows the error.
            MessageBox.Show(this, ex.Message, "Open template", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // A template inside the main application's folder may be in use there, so it is edited
        // as a copy and never saved back over.
        bool inUse = ObtaVexWorkspaceLocator.FindMainAppRoots().Any(root =>
            package.PackagePath.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
        if (inUse)
        {
            var copy = PrintStudioTemplateCopy.Create(package);
            // The copy gets no opened path, so Save must prompt for a name, and it is marked
            // unsaved because it does not exist on disk yet.
            ReplaceTemplate(copy.Manifest, copy.Layout, copy.Assets, package.Thumbnail, null, package.PackagePath);
            SetDirty(true);
            StatusText.Text = $"{Path.GetFileName(package.PackagePath)} is used by ObtaVex, so a copy is open. Save it under a new name.";
        }
        else
        {
            ReplaceTemplate(package.Manifest, package.Layout, package.Assets, package.Thumbnail, package.PackagePath, null);
            SetDirty(false);
            StatusText.Text = $"Opened {Path.GetFileName(package.PackagePath)}.";
        }
        // Used as the starting folder of the next Open or Save dialog.
        _lastTemplateFolder = Path.GetDirectoryName(package.PackagePath);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Pushes pending editor values into _manifest so validation and the written file see the
        // current edits.
        SyncManifestFromEditor();
        var validation = _packages.Validate(_manifest, _layout, null);
        ValidationList.ItemsSource = validation.Issues;
        if (!validation.IsValid)
        {
            // Shows the issues; double-clicking one in ValidationList jumps to the item it names.
            InspectorTabs.SelectedItem = ValidationTab;
            MessageBox.Show(this, "Correct the highlighted item before saving.", "Save template", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        string? path = _openedPath;
        if (string.IsNullOrWhiteSpace(path))
        {
            var dialog = new SaveFileDialog
            {
                Title = "Save print template",
                Filter = "ObtaVex print template (*.ptprint)|*.ptprint",
                DefaultExt = ".ptprint",
                AddExtension = true,
                FileName = MakeSafeFileName(_manifest.Name)
            };
            if (_lastTemplateFolder is not null) dialog.InitialDirectory = _lastTemplateFolder;
            if (dialog.ShowDialog(this) != true) return;
            path = dialog.FileName;
        }
        // Full paths are compared so that relative or differently written forms of the same file
        // still match, even when the user picks the protected file in the dialog.
        if (_protectedSourcePath is not null && string.Equals(Path.GetFullPath(path), Path.GetFullPath(_protectedSourcePath), StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(this, "This template is in use by ObtaVex. Save the copy under a new name.", "Save template", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            _manifest.UpdatedAtUtc = DateTimeOffset.UtcNow;
            _packages.Write(path, _manifest, _layout, _assets, _thumbnail);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, ex.Message, "Save template", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Later saves write straight to this path without a dialog; the protected source stays
        // set, so that file remains blocked.
        _openedPath = path;
        _lastTemplateFolder = Path.GetDirectoryName(path);
        SetDirty(false);
        StatusText.Text = $"Saved {Path.GetFileName(path)}.";
    }

    private void ReplaceTemplate(
        PrintTemplateManifest manifest,
        PrintTemplateLayout layout,
        IReadOnlyDictionary<string, byte[]> assets,
        byte[]? thumbnail,
        string? openedPath,
        string? protectedSourcePath)
    {
        _manifest = manifest;
        _layout = layout;
        // Rebuilt with a case-insensitive comparer whatever comparer the source dictionary used.
        _assets = new Dictionary<string, byte[]>(assets, StringComparer.OrdinalIgnoreCase);
        _thumbnail = thumbnail;
        _openedPath = openedPath;
        _protectedSourcePath = protectedSourcePath;
        ClearSampleGuide();
        // Selects the first band, or nothing when the layout has no bands.
        _selectedBand = _layout.Bands.FirstOrDefault();
        _selectedElement = null;
        ClearHistory();
        // Runs after all fields are set and the history is cleared, so the editor shows only the
        // new model.
        LoadEditorFromModel();
    }

    private void ValidationList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ValidationList.SelectedItem is PrintTemplateValidationIssue issue) NavigateToValidationIssue(issue);
    }

    /// <summary>
    /// The main application keeps its business mode in appsettings.json in its folder; the first
    /// folder holding that file decides. Without one, the wholesale sample is offered.
    /// </summary>
    private static bool IsRetailInstallation()
    {
        foreach (var root in ObtaVexWorkspaceLocator.FindMainAppRoots())
        {
            var path = Path.Combine(root, "appsettings.json");
            try
            {
                // A root without the file moves on to the next root; an unreadable or malformed
                // file falls into the catch and does the same.
                if (!File.Exists(path)) continue;
                using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
                // The first file that parses decides: a missing ClientProfile or BusinessMode
                // yields false, and later roots are not checked.
                return document.RootElement.TryGetProperty("ClientProfile", out var profile)
                    && profile.TryGetProperty("BusinessMode", out var mode)
                    && string.Equals(mode.GetString(), "Retail", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException)
            {
            }
        }
        // No root with a readable appsettings.json means wholesale.
        return false;
    }

    private static ImageSource? TryLoadSampleImage(byte[] bytes)
    {
        try
        {
            using var stream = new MemoryStream(bytes, false);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes the whole image during EndInit, so the stream can be disposed when
            // the using block ends.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            // Freezing makes the bitmap immutable, so it can be used across threads.
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception ex) when (ex is NotSupportedException or IOException or ArgumentException or InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            // Data that is not a supported image gives null instead of an exception.
            return null;
        }
    }

    /// <summary>
    /// Puts the sample picture, or the words read from the sample PDF, faintly behind the page.
    /// The guide covers the whole sheet, so it starts at the page's top-left corner outside the
    /// margins.
    /// </summary>
    private void DrawSampleGuide()
    {
        if (!SampleGuideIsShowing)
        {
            PageCanvasHost.Background = Brushes.White;
            return;
        }
        var (width, height) = GetPaperDimensions(_manifest.Page);
        // Dimensions are swapped for landscape; if GetPaperDimensions returns 210 by 297, the
        // sheet becomes 297 by 210.
        if (_manifest.Page.Orientation == PrintOrientation.Landscape) (width, height) = (height, width);
        // The canvas origin sits at the page margins, so the sheet starts at negative offsets: a
        // 10 mm left margin at zoom 4 puts its left edge at x = -40.
        var viewport = new Rect(-PreviewX(_manifest.Page.MarginLeftMm), -PreviewY(_manifest.Page.MarginTopMm), PreviewX(width), PreviewY(height));
        if (_sampleGuide is not null)
        {
            // The image keeps its aspect ratio and is pinned to the sheet's top-left, drawn at 45%
            // opacity.
            PageCanvasHost.Background = new ImageBrush(_sampleGuide)
            {
                Stretch = Stretch.Uniform,
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top,
                ViewportUnits = BrushMappingMode.Absolute,
                Viewport = viewport,
                Opacity = 0.45
            };
            return;
        }
        // Without a picture, the sample PDF words are placed in gray at their millimetre positions
        // on a white sheet.
        var sheet = new Canvas { Width = viewport.Width, Height = viewport.Height, Background = Brushes.White };
        foreach (var word in _sampleWords)
        {
            var text = new TextBlock
            {
                Text = word.Text,
                FontSize = PreviewFontSize(word.FontSize),
                FontWeight = word.Bold ? FontWeights.Bold : FontWeights.Normal,
                Foreground = Brushes.Gray
            };
            Canvas.SetLeft(text, PreviewX(word.Xmm));
            Canvas.SetTop(text, PreviewY(word.Ymm));
            sheet.Children.Add(text);
        }
        // The sheet is never added to the visual tree, so it is measured and arranged by hand;
        // otherwise the VisualBrush would paint an unlaid-out canvas.
        sheet.Measure(viewport.Size);
        sheet.Arrange(new Rect(viewport.Size));
        PageCanvasHost.Background = new VisualBrush(sheet)
        {
            Stretch = Stretch.Fill,
            ViewportUnits = BrushMappingMode.Absolute,
            Viewport = viewport,
            Opacity = 0.6
        };
    }

    /// <summary>
    /// Whitespace-only text becomes null, and any other text is trimmed.
    /// </summary>
    private static string? EmptyToNull(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// "TaxSummary" becomes "Tax Summary".
    /// </summary>
    private static string SplitWords(string value) =>
        string.Concat(value.Select((character, index) => index > 0 && char.IsUpper(character) ? " " + character : character.ToString()));

    /// <summary>
    /// Characters not allowed in file names, and spaces, become '-'; an empty name becomes "image".
    /// </summary>
    private static string MakeSafeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each invalid character and each whitespace character is replaced on its own, e.g. "Tax
        // Invoice/Copy" becomes "Tax-Invoice-Copy".
        var safe = new string(value.Trim().Select(character => invalid.Contains(character) || char.IsWhiteSpace(character) ? '-' : character).ToArray());
        // A name that was empty or only whitespace becomes "image".
        return safe.Length == 0 ? "image" : safe;
    }
}

/// <summary>
/// Finds folders that may hold the main application. The result can be empty when no candidate
/// contains ObtaVex.exe.
/// </summary>
internal static class ObtaVexWorkspaceLocator
{
    private const string InstallKey = @"Software\Brarador Software\ObtaVex";

    /// <summary>
    /// Candidates are checked in this order: environment variable, user registry, machine registry,
    /// own folder, fixed folders. Distinct keeps the first of any duplicate paths.
    /// </summary>
    public static IReadOnlyList<string> FindMainAppRoots()
    {
        var candidates = new List<string>();
        AddCandidate(candidates, Environment.GetEnvironmentVariable("OBTAVEX_INSTALL_DIR"));
        AddCandidate(candidates, ReadInstallPath(Registry.CurrentUser));
        AddCandidate(candidates, ReadInstallPath(Registry.LocalMachine));
        AddCandidate(candidates, AppContext.BaseDirectory);
        AddCandidate(candidates, "D:\\ObtaVex");
        AddCandidate(candidates, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ObtaVex"));
        // Only folders that contain ObtaVex.exe are returned.
        return candidates.Distinct(StringComparer.OrdinalIgnoreCase).Where(root => File.Exists(Path.Combine(root, "ObtaVex.exe"))).ToList();
    }

    private static void AddCandidate(List<string> candidates, string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        // Surrounding quotes are removed, so "C:\Apps\ObtaVex" with quotes still resolves; a path
        // that cannot be normalised is skipped silently.
        try { candidates.Add(Path.GetFullPath(path.Trim().Trim('"'))); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { }
    }

    private static string? ReadInstallPath(RegistryKey registry)
    {
        try
        {
            using var key = registry.OpenSubKey(InstallKey);
            // A missing key or a value that is not a string gives null, which AddCandidate
            // ignores.
            return key?.GetValue("LastInstallDir") as string;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException) { return null; }
    }
}
