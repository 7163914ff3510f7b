/*
 * Asks for a client database name and a business mode. OK validates the name with
 * ClientDatabaseNameRules and, on failure, shows the reason and keeps the dialog open. Otherwise
 * it stores the normalized name and chosen mode and closes with DialogResult true.
 */
using System;
using System.Windows;
using ObtaVex.Services;

namespace ObtaVex.Windows;

public partial class ClientDatabaseSetupWindow : Window
{
    public string DatabaseName { get; private set; } = string.Empty;
    public ClientBusinessMode BusinessMode { get; private set; }

    public ClientDatabaseSetupWindow()
    {
        InitializeComponent();
        // Puts the caret after the sixth character without selecting any text.
        DatabaseNameBox.Select(6, 0);
        DatabaseNameBox.Focus();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = string.Empty;
        string proposedName = DatabaseNameBox.Text;
        if (!ClientDatabaseNameRules.TryValidate(proposedName, out string reason))
        {
            ErrorText.Text = reason;
            return;
        }

        DatabaseName = ClientDatabaseNameRules.Normalize(proposedName);
        // Any state other than checked, including null, yields Wholesale.
        BusinessMode = RetailModeRadio.IsChecked == true
            ? ClientBusinessMode.Retail
            : ClientBusinessMode.Wholesale;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
