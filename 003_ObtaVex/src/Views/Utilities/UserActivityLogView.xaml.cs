/*
 * Shows the user activity log from the master database, filtered by date range, user, action and
 * free-text search. On load it sets both date pickers to today and fills the action and user
 * filters before the first query. Refresh and Enter in the search box run the same query again.
 * Super admins, admins and managers may pick any user. Everyone else sees only their own rows, and
 * this rule is applied twice: once when the user list is built and again inside the query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Views.Utilities;

public partial class UserActivityLogView : UserControl
{
    public UserActivityLogView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// LoadUsers must run before LoadLogs, because LoadLogs reads the selected item of UserCombo.
    /// </summary>
    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        FromDatePicker.SelectedDate = DateTime.Today;
        ToDatePicker.SelectedDate = DateTime.Today;
        // LoadLogs treats "All" as no action filter. Every other entry must equal a stored Action
        // value exactly.
        ActionCombo.ItemsSource = new[] { "All", "Login", "Logout", "LoginFailed", "Create", "Update", "Delete", "Print" };
        ActionCombo.SelectedIndex = 0;
        LoadUsers();
        DataGridListVirtualization.Ensure(LogGrid);
        LoadLogs();
    }

    private void LoadUsers()
    {
        var session = App.Services.GetService<UserSessionContext>();
        var list = new List<UserFilterOption>();
        // Only privileged roles get the "(All users)" entry with a null Id, so index 0 selects it
        // for them and selects the first real user for everyone else.
        var canViewAllUsers = session?.IsSuperAdmin == true || session?.IsAdmin == true || session?.IsManager == true;
        if (canViewAllUsers)
            list.Add(new UserFilterOption { Id = null, Username = "(All users)" });
        try
        {
            using var master = MasterDbContextFactory.Create();
            var users = master.AppUsers
                .AsNoTracking()
                .OrderBy(u => u.Username)
                .Select(u => new UserFilterOption { Id = u.Id, Username = u.Username })
                .ToList();
            // The full user list is loaded first and then cut down to the current user in memory.
            if (!canViewAllUsers && session?.CurrentUser != null)
                users = users.Where(u => u.Id == session.CurrentUser.Id).ToList();
            list.AddRange(users);
        }
        catch
        {
            // DB not available; leave list as is.
        }
        UserCombo.ItemsSource = list;
        UserCombo.SelectedIndex = 0;
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => LoadLogs();

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter)
            return;
        LoadLogs();
        e.Handled = true;
    }

    private void LoadLogs()
    {
        try
        {
            var session = App.Services.GetService<UserSessionContext>();
            var canViewAllHistory = session?.IsSuperAdmin == true || session?.IsAdmin == true || session?.IsManager == true;
            var from = FromDatePicker.SelectedDate ?? DateTime.Today;
            // The upper bound is exclusive and set one day past the To date, so the whole of that
            // day is included. A To date of day D gives a bound of midnight at the start of D+1.
            var to = (ToDatePicker.SelectedDate ?? DateTime.Today).Date.AddDays(1);
            var selectedUser = UserCombo.SelectedItem as UserFilterOption;
            var action = ActionCombo.SelectedItem as string;
            var search = SearchBox.Text?.Trim();

            using var master = App.Services.GetRequiredService<IDatabaseManager>().GetMasterContext();
            MasterDatabaseSchemaUpgrader.EnsureUpToDate(master);
            var query = master.UserActivityLogs.AsNoTracking()
                .Where(x => x.OccurredAt >= from && x.OccurredAt < to);

            // The role check comes first, so a non-privileged user is limited to their own rows
            // whatever UserCombo holds.
            if (!canViewAllHistory && session?.CurrentUser != null)
                query = query.Where(x => x.UserId == session.CurrentUser.Id);
            else if (selectedUser?.Id != null)
                query = query.Where(x => x.UserId == selectedUser.Id.Value);

            if (!string.IsNullOrWhiteSpace(action) && !string.Equals(action, "All", StringComparison.OrdinalIgnoreCase))
                query = query.Where(x => x.Action == action);

            // A row matches if any of these four text fields contains the trimmed search text.
            // Null fields are skipped rather than failing.
            if (!string.IsNullOrWhiteSpace(search))
                query = query.Where(x =>
                    (x.Username != null && x.Username.Contains(search)) ||
                    (x.DocumentNo != null && x.DocumentNo.Contains(search)) ||
                    (x.Description != null && x.Description.Contains(search)) ||
                    (x.EntityType != null && x.EntityType.Contains(search)));

            // Sorting by Id after OccurredAt keeps rows with equal timestamps in a fixed order
            // before the 2,000-row cap is applied.
            var rows = query
                .OrderByDescending(x => x.OccurredAt)
                .ThenByDescending(x => x.Id)
                .Take(2000)
                .ToList();

            LogGrid.ItemsSource = rows;
            // A count equal to the cap means rows may have been cut off. A result of exactly 2,000
            // rows also shows this message.
            StatusText.Text = rows.Count >= 2000
                ? "Showing latest 2,000 rows. Narrow the date range to see older activity."
                : $"{rows.Count} log row(s).";
        }
        catch (Exception ex)
        {
            // Any failure, including the schema upgrade, ends here, and the grid keeps whatever
            // rows it showed before.
            MessageBox.Show(ex.Message, "User Activity Log", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// An Id of null means the query applies no user filter.
    /// </summary>
    private sealed class UserFilterOption
    {
        public int? Id { get; init; }
        public string Username { get; init; } = string.Empty;
    }
}
