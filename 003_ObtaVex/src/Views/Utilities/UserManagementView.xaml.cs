/*
 * Runs the user management screen: a grid of accounts, an edit form, and per-user territory and
 * permission lists. Accounts are read and written through IUserManagementService, while
 * territories are listed straight from the master context. Selecting a grid row fills the form,
 * then loads that user's territories and stored permissions; with no row selected, Save creates a
 * new user. Save, password reset, unlock and delete act on the selected user, then reload the grid
 * and reselect by id. Each permission checkbox is saved as soon as it is clicked, apart from Save.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Views.Utilities;

/// <summary>
/// Utilities → User Management: lists the login accounts and creates, edits, unlocks, resets and
/// deletes them through IUserManagementService, with each user's mobile flags and territories
/// (read by the mobile sync) and permission overrides.
/// </summary>
public partial class UserManagementView : UserControl
{
    /// <summary>The permission codes the program reads from UserPermissions.</summary>
    private static readonly string[] PermissionCodes =
    [
        .. typeof(PurchaseImportPermissions).GetFields().Select(f => (string)f.GetRawConstantValue()!),
        .. AiReportKeys.Options.Select(o => AiReportKeys.ReadPermissionFor(o.Key)).Distinct()
    ];

    /// <summary>
    /// Resolved once in the constructor from App.Services and used by every handler.
    /// </summary>
    private readonly IUserManagementService _users;
    /// <summary>
    /// The user shown in the form. Null puts Save into create mode, and the reset, unlock, delete
    /// and permission handlers do nothing while it is null.
    /// </summary>
    private AppUser? _selected;

    /// <summary>
    /// One selectable entry of the territory list. Its kind and local id are what get saved, and
    /// selection is restored by matching both.
    /// </summary>
    public sealed record TerritoryItem(MobileTerritoryKind Kind, int Id, string Name)
    {
        /// <summary>
        /// Gives the list text, for example "Area: North".
        /// </summary>
        public override string ToString() => $"{Kind}: {Name}";
    }

    /// <summary>Allowed is null while the user has no stored row and follows the role.</summary>
    public sealed class PermissionRow
    {
        public string Code { get; init; } = string.Empty;
        /// <summary>
        /// A stored row supplies true or false, while a code with no stored row stays null.
        /// </summary>
        public bool? Allowed { get; set; }
    }

    public UserManagementView()
    {
        InitializeComponent();
        _users = App.Services.GetRequiredService<IUserManagementService>();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Roles and territories load before the users, so the role and territory selections
            // made when a user becomes selected can find their items.
            RoleCombo.ItemsSource = await _users.GetAllRolesAsync();
            TerritoryList.ItemsSource = LoadTerritories();
            await LoadUsersAsync();
        }
        catch (Exception ex)
        {
            // Any failure in the three loads stops the rest and shows only in the status line.
            StatusText.Text = "Could not load users: " + ex.Message;
        }
    }

    private async Task LoadUsersAsync(int? selectId = null)
    {
        var users = await _users.GetAllUsersAsync();
        UsersGrid.ItemsSource = users;
        // The grid gets fresh objects on each load, so the selection is restored by id. A null id,
        // or an id no longer in the list, leaves nothing selected and clears the form.
        UsersGrid.SelectedItem = selectId is int id ? users.FirstOrDefault(u => u.Id == id) : null;
        if (UsersGrid.SelectedItem == null)
            ClearForm();
        StatusText.Text = $"{users.Count} user(s)";
    }

    private static List<TerritoryItem> LoadTerritories()
    {
        // One master context serves all four queries and is disposed once the list is built.
        using var ms = App.Services.GetRequiredService<IDatabaseManager>().GetMasterContext();
        // Areas, routes, cities and parties follow one another in that order, each sorted by name.
        // Only parties are limited to active rows.
        return
        [
            .. ms.Areas.AsNoTracking().OrderBy(x => x.Name).Select(x => new TerritoryItem(MobileTerritoryKind.Area, x.Id, x.Name)).ToList(),
            .. ms.Roots.AsNoTracking().OrderBy(x => x.Name).Select(x => new TerritoryItem(MobileTerritoryKind.Route, x.Id, x.Name)).ToList(),
            .. ms.Cities.AsNoTracking().OrderBy(x => x.Name).Select(x => new TerritoryItem(MobileTerritoryKind.City, x.Id, x.Name)).ToList(),
            .. ms.Parties.AsNoTracking().Where(x => x.IsActive).OrderBy(x => x.Name).Select(x => new TerritoryItem(MobileTerritoryKind.Party, x.Id, x.Name)).ToList()
        ];
    }

    private async void UsersGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selected = UsersGrid.SelectedItem as AppUser;
        // Clearing the grid selection, as ClearForm does, arrives here with no item and leaves the
        // form alone.
        if (_selected == null)
            return;

        UsernameText.Text = _selected.Username;
        // Existing users keep their username: the box stays read-only until ClearForm, and the
        // edit path of Save never writes it.
        UsernameText.IsReadOnly = true;
        FullNameText.Text = _selected.FullName;
        EmailText.Text = _selected.Email ?? string.Empty;
        RoleCombo.SelectedValue = _selected.RoleId;
        ActiveCheck.IsChecked = _selected.IsActive;
        MobileUserCheck.IsChecked = _selected.IsMobileUser;
        MobileShowRateCheck.IsChecked = _selected.MobileShowRate;
        MobileShowMrpCheck.IsChecked = _selected.MobileShowMrp;
        // The password box is emptied so a typed password is not carried over to another user.
        PasswordBox.Clear();
        try
        {
            // The id is read before the awaits, so both service calls ask about the same user even
            // if the selection changes meanwhile.
            var userId = _selected.Id;
            var granted = await _users.GetMobileTerritoriesAsync(userId);
            TerritoryList.SelectedItems.Clear();
            // A territory is reselected when a granted row has the same kind and local id. For
            // example, a grant of City 7 ticks the City entry with id 7.
            foreach (var item in TerritoryList.Items.Cast<TerritoryItem>()
                         .Where(i => granted.Any(g => g.TerritoryType == i.Kind && g.LocalTerritoryId == i.Id)))
                TerritoryList.SelectedItems.Add(item);
            var stored = await _users.GetUserPermissionsAsync(userId);
            // Rows are built from PermissionCodes, so stored rows for any other code are not
            // shown.
            PermissionsGrid.ItemsSource = PermissionCodes
                .Select(c => new PermissionRow { Code = c, Allowed = stored.FirstOrDefault(p => p.PermissionCode == c)?.Allowed })
                .ToList();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not load the user's territories and permissions: " + ex.Message;
        }
    }

    private void ClearForm()
    {
        _selected = null;
        UsersGrid.SelectedItem = null;
        UsernameText.Text = string.Empty;
        UsernameText.IsReadOnly = false;
        FullNameText.Text = string.Empty;
        EmailText.Text = string.Empty;
        // These are the defaults of a new user: no role, active, no mobile access, no territories
        // and no permission grid.
        RoleCombo.SelectedIndex = -1;
        ActiveCheck.IsChecked = true;
        MobileUserCheck.IsChecked = false;
        MobileShowRateCheck.IsChecked = false;
        MobileShowMrpCheck.IsChecked = false;
        TerritoryList.SelectedItems.Clear();
        PermissionsGrid.ItemsSource = null;
        PasswordBox.Clear();
    }

    private void ApplyMobileFlags(AppUser user)
    {
        // A box that is unchecked or indeterminate counts as false.
        user.IsMobileUser = MobileUserCheck.IsChecked == true;
        user.MobileShowRate = MobileShowRateCheck.IsChecked == true;
        user.MobileShowMrp = MobileShowMrpCheck.IsChecked == true;
    }

    /// <summary>
    /// Sends one MobileUserTerritory per selected list item, carrying only the kind and local id.
    /// The Select runs when the service enumerates it.
    /// </summary>
    private Task SaveTerritoriesAsync(int userId) => _users.SetMobileTerritoriesAsync(userId,
        TerritoryList.SelectedItems.Cast<TerritoryItem>()
            .Select(i => new MobileUserTerritory { TerritoryType = i.Kind, LocalTerritoryId = i.Id }));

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
        // Checks run in order: username and full name, then role, then, for a new user, the
        // password and a unique username. Each failure warns and saves nothing.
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

                // The uniqueness check covers only the create path, since an existing user's
                // username cannot be edited here.
                if (await _users.GetUserByUsernameAsync(username) != null)
                {
                    MessageBox.Show("A user with this username already exists.", "User Management", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // CreateUserAsync takes only the basic fields, so the active and mobile flags are
                // written by a second update, followed by the territories.
                var created = await _users.CreateUserAsync(username, PasswordBox.Password, email, fullName, roleId);
                created.IsActive = ActiveCheck.IsChecked == true;
                ApplyMobileFlags(created);
                await _users.UpdateUserAsync(created);
                await SaveTerritoriesAsync(created.Id);

                // Reloading with the new id selects the created user, which switches the form into
                // edit mode.
                await LoadUsersAsync(created.Id);
                StatusText.Text = $"User {username} created.";
            }
            else
            {
                _selected.FullName = fullName;
                // A blank email is stored as null here, while the create path passes the trimmed
                // text as entered.
                _selected.Email = string.IsNullOrWhiteSpace(email) ? null : email;
                _selected.RoleId = roleId;
                _selected.IsActive = ActiveCheck.IsChecked == true;
                _selected.ModifiedDate = DateTime.Now;
                ApplyMobileFlags(_selected);
                await _users.UpdateUserAsync(_selected);
                await SaveTerritoriesAsync(_selected.Id);
                await LoadUsersAsync(_selected.Id);
                StatusText.Text = $"User {username} saved.";
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not save the user: " + ex.Message, "User Management", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Saves one grid checkbox as the user's stored permission row.</summary>
    private async void PermissionCheck_Click(object sender, RoutedEventArgs e)
    {
        // The pattern takes the PermissionRow bound to the clicked checkbox, so a click from
        // anything else is ignored.
        if (_selected == null || sender is not CheckBox { DataContext: PermissionRow row })
            return;

        try
        {
            // Only true is sent as allowed; false and null are both sent as denied.
            await _users.SetUserPermissionAsync(_selected.Id, row.Code, row.Allowed == true);
            StatusText.Text = $"{row.Code} {(row.Allowed == true ? "allowed" : "denied")} for {_selected.Username}.";
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not save the permission: " + ex.Message, "User Management", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void ResetPassword_Click(object sender, RoutedEventArgs e)
    {
        if (_selected == null)
            return;

        // The new password comes from the same box used when creating a user.
        if (string.IsNullOrEmpty(PasswordBox.Password))
        {
            MessageBox.Show("Enter the new password first.", "User Management", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            await _users.ResetUserPasswordAsync(_selected.Id, PasswordBox.Password);
            // The box is cleared only after the reset succeeds, so a failed reset keeps the typed
            // password.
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
            // Unlocks first, then resets the failed login count, then reloads so the grid shows
            // the new state.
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

        // Nothing is deleted unless the answer is Yes.
        if (MessageBox.Show($"Delete user {_selected.Username}?", "User Management",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        try
        {
            await _users.DeleteUserAsync(_selected.Id);
            // Reloads with no id, so nothing stays selected and the form is cleared for a new
            // user.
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
            // Keeps the current user selected if it is still in the list after reloading.
            await LoadUsersAsync(_selected?.Id);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not load users: " + ex.Message;
        }
    }
}
