/*
 * Shows a help window whose window title and heading share one string, with an optional subtitle
 * and a list of titled sections, each holding text points.
 */
using System.Collections.Generic;
using System.Windows;

namespace ObtaVex.Windows
{
    public class MasterHelpSection
    {
        public string Title { get; set; } = string.Empty;
        public List<string> Points { get; set; } = new();
    }

    public class MasterHelpContent
    {
        public string Subtitle { get; set; } = string.Empty;
        public List<MasterHelpSection> Sections { get; set; } = new();
    }

    public partial class MasterHelpWindow : Window
    {
        public MasterHelpWindow(string title, MasterHelpContent content)
        {
            InitializeComponent();
            Title = title;
            TitleText.Text = title;

            // A blank or whitespace-only subtitle is collapsed so it takes no layout space;
            // content must not be null.
            if (string.IsNullOrWhiteSpace(content.Subtitle))
                SubtitleText.Visibility = Visibility.Collapsed;
            else
                SubtitleText.Text = content.Subtitle;

            SectionsControl.ItemsSource = content.Sections;
        }
    }
}
