using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Views.Utilities;

/// <summary>
/// Utilities → User Management: lists the login accounts and creates, edits, unlocks, resets and
/// deletes them through IUserManagementService.
/// </summary>
public partial class UserManagementView : UserControl
{
    private readonly IUserManagementService _users;
    private AppUser? _selected;

    public UserManagementView()
    {
        InitializeComponent();
        _users = App.Services.GetRequiredService<IUserManagementService>();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            RoleCombo.ItemsSource = await _users.GetAllRolesAsync();
            await LoadUsersAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not load users: " + ex.Message;
        }
    }

    private async Task LoadUsersAsync(int? selectId = null)
    {
        var users = await _users.GetAllUsersAsync();
        UsersGrid.ItemsSource = users;
        UsersGrid.SelectedItem = selectId is int id ? users.FirstOrDefault(u => u.Id == id) : null;
        if (UsersGrid.SelectedItem == null)
            ClearForm();
        StatusText.Text = $"{users.Count} user(s)";
    }

    private void UsersGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selected = UsersGrid.SelectedItem as AppUser;
        if (_selected == null)
            return;

        UsernameText.Text = _selected.Username;
        UsernameText.IsReadOnly = true;
        FullNameText.Text = _selected.FullName;
        EmailText.Text = _selected.Email ?? string.Empty;
        RoleCombo.SelectedValue = _selected.RoleId;
        ActiveCheck.IsChecked = _selected.IsActive;
        PasswordBox.Clear();
    }

    private void ClearForm()
    {
        _selected = null;
        UsersGrid.SelectedItem = null;
        UsernameText.Text = string.Empty;
        UsernameText.IsReadOnly = false;
        FullNameText.Text = string.Empty;
        EmailText.Text = string.Empty;
        RoleCombo.SelectedIndex = -1;
        ActiveCheck.IsChecked = true;
        PasswordBox.Clear();
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        ClearForm();
        UsernameText.Focus();
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        var username = UsernameText.Text.Trim();
        var fullName = FullNameText.Text.Trim();
        var email = EmailText.Text.Trim();
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(fullName))
        {
            MessageBox.Show("Enter the username and full name.", "User Management", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (RoleCombo.SelectedValue is not int roleId)
        {
            MessageBox.Show("Choose a role.", "User Management", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            if (_selected == null)
            {
                if (string.IsNullOrEmpty(PasswordBox.Password))
                {
                    MessageBox.Show("Enter a password for the new user.", "User Management", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (await _users.GetUserByUsernameAsync(username) != null)
                {
                    MessageBox.Show("A user with this username already exists.", "User Management", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var created = await _users.CreateUserAsync(username, PasswordBox.Password, email, fullName, roleId);
                if (ActiveCheck.IsChecked != true)
                {
                    created.IsActive = false;
                    await _users.UpdateUserAsync(created);
                }

                await LoadUsersAsync(created.Id);
                StatusText.Text = $"User {username} created.";
            }
            else
            {
                _selected.FullName = fullName;
                _selected.Email = string.IsNullOrWhiteSpace(email) ? null : email;
                _selected.RoleId = roleId;
                _selected.IsActive = ActiveCheck.IsChecked == true;
                _selected.ModifiedDate = DateTime.Now;
                await _users.UpdateUserAsync(_selected);
                await LoadUsersAsync(_selected.Id);
                StatusText.Text = $"User {username} saved.";
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not save the user: " + ex.Message, "User Management", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void ResetPassword_Click(object sender, RoutedEventArgs e)
    {
        if (_selected == null)
            return;

        if (string.IsNullOrEmpty(PasswordBox.Password))
        {
            MessageBox.Show("Enter the new password first.", "User Management", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            await _users.ResetUserPasswordAsync(_selected.Id, PasswordBox.Password);
            PasswordBox.Clear();
            StatusText.Text = $"Password reset for {_selected.Username}.";
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not reset the password: " + ex.Message, "User Management", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void Unlock_Click(object sender, RoutedEventArgs e)
    {
        if (_selected == null)
            return;

        try
        {
            await _users.UnlockUserAccountAsync(_selected.Id);
            await _users.ResetFailedLoginAttemptsAsync(_selected.Id);
            await LoadUsersAsync(_selected.Id);
            StatusText.Text = "Account unlocked.";
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not unlock the account: " + ex.Message, "User Management", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (_selected == null)
            return;

        if (MessageBox.Show($"Delete user {_selected.Username}?", "User Management",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        try
        {
            await _users.DeleteUserAsync(_selected.Id);
            await LoadUsersAsync();
            StatusText.Text = "User deleted.";
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not delete the user: " + ex.Message, "User Management", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await LoadUsersAsync(_selected?.Id);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not load users: " + ex.Message;
        }
    }
}
