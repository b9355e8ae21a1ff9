/*
 * Dialog for choosing which GL accounts show as bank or card accounts in Banking / Registers. On
 * open it fills the GL combo box from one read query and the configured-account grid from another.
 * Save and Remove each check the Banking/Adjust permission, call the master-data mutation service,
 * then reload the grid so it reflects stored state. Picking a grid row copies its GL, kind and
 * display name back into the editors, so Save resubmits those values. Validation and service
 * errors are shown in a message box and leave the window open.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views
{
    public partial class FinancialAccountSetupWindow : Window
    {
        /// <summary>
        /// Bound once to the grid and then cleared and refilled in place, so the binding never
        /// needs resetting.
        /// </summary>
        private readonly ObservableCollection<FinancialAccountRow> _rows = new();
        /// <summary>
        /// Also serves as the lookup table when a grid row's GL number is matched back to a combo
        /// box entry.
        /// </summary>
        private readonly List<AccountChoice> _eligibleAccounts = new();

        public FinancialAccountSetupWindow()
        {
            InitializeComponent();
            Grid.ItemsSource = _rows;
            // Starts on Checking so ComboText always has a kind when nothing else has been chosen.
            KindBox.SelectedIndex = 0;
            LoadEligibleAccounts();
            LoadRows();
        }

        private void LoadEligibleAccounts()
        {
            _eligibleAccounts.Clear();

            using var query = ViewReadQueryService.Create("FinancialAccountSetupWindow.xaml.Q01");

            using var reader = query.ExecuteReader();

            while (reader.Read())
            {
                // Columns are read by position: 0 number, 1 name, 2 type.
                _eligibleAccounts.Add(new AccountChoice
                {
                    Number = reader.GetString(0),
                    Name = reader.GetString(1),
                    Type = reader.GetString(2)
                });
            }

            GlBox.ItemsSource = _eligibleAccounts;
        }

        private void LoadRows()
        {
            _rows.Clear();

            using var query = ViewReadQueryService.Create("FinancialAccountSetupWindow.xaml.Q02");

            using var reader = query.ExecuteReader();

            while (reader.Read())
            {
                // Column 4 is an integer flag; any nonzero value counts as active.
                _rows.Add(new FinancialAccountRow
                {
                    GL = reader.GetString(0),
                    AccountName = reader.GetString(1),
                    DisplayName = reader.GetString(2),
                    Kind = reader.GetString(3),
                    Active = reader.GetInt32(4) != 0
                });
            }
        }

        /// <summary>
        /// Uses the selected ComboBoxItem's content, falling back to the box's own Text when no
        /// ComboBoxItem is selected.
        /// </summary>
        private static string ComboText(ComboBox box)
        {
            return ((box.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? box.Text);
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (!PermissionUiGuard.Allow(
                PermissionService.Code("Banking", "Adjust"),
                "manage financial accounts"))
            {
                return;
            }

            try
            {
                // Throwing sends this message through the same error box as service failures.
                if (GlBox.SelectedItem is not AccountChoice account)
                    throw new Exception("Select a GL account.");

                var kind = ComboText(KindBox);
                // A blank or whitespace-only display name falls back to the GL account's name;
                // text that is entered is trimmed.
                var display = string.IsNullOrWhiteSpace(DisplayNameBox.Text)
                    ? account.Name
                    : DisplayNameBox.Text.Trim();

                MasterDataMutationService.SaveFinancialAccount(
                    new FinancialAccountSaveRequest(
                        account.Number,
                        kind,
                        display,
                        account.Type));

                // Reloads only after a successful save, so on error the grid keeps its previous
                // contents.
                LoadRows();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.Message,
                    "Bank / Card Account Setup",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            if (!PermissionUiGuard.Allow(
                PermissionService.Code("Banking", "Adjust"),
                "deactivate a financial account"))
            {
                return;
            }

            if (Grid.SelectedItem is not FinancialAccountRow row)
            {
                MessageBox.Show(
                    "Select a configured account first.",
                    "Bank / Card Account Setup");

                return;
            }

            // Only the register entry is removed; the confirmation text states that the GL account
            // and journal history stay as they are.
            var result = MessageBox.Show(
                $"Remove {row.DisplayName} from Banking / Registers?\n\nThe GL account and all journal history will remain untouched.",
                "IxvoLor",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                // Deactivation is keyed by GL number alone.
                MasterDataMutationService.DeactivateFinancialAccount(row.GL);
                LoadRows();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.Message,
                    "Bank / Card Account Setup",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void Grid_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            if (Grid.SelectedItem is not FinancialAccountRow row)
            {
                return;
            }

            // If the row's GL is not among the eligible accounts, this sets the combo box to null,
            // and a later Save then asks for a GL account.
            GlBox.SelectedItem = _eligibleAccounts.FirstOrDefault(
                x => x.Number == row.GL);

            // Kind text is matched case-insensitively; when no item matches, KindBox keeps
            // whatever it had selected before.
            foreach (ComboBoxItem item in KindBox.Items)
            {
                if (string.Equals(item.Content?.ToString(), row.Kind, StringComparison.OrdinalIgnoreCase))
                {
                    KindBox.SelectedItem = item;
                    break;
                }
            }

            DisplayNameBox.Text = row.DisplayName;
        }

        private void Done_Click(object sender, RoutedEventArgs e)
        {
            // Reports true to the caller whether or not anything was saved or removed.
            DialogResult = true;
            Close();
        }
    }
}
