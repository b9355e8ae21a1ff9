/*
 * Modal picker that lists expected-cost choices in a grid. Use returns the highlighted one through
 * Selected with a true dialog result, and Cancel returns false with Selected left null.
 */
using System.Collections.Generic;
using System.Windows;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views
{
    public partial class ExpectedCostPickerWindow : Window
    {
        public ExpectedCostChoice? Selected { get; private set; }

        public ExpectedCostPickerWindow(IReadOnlyList<ExpectedCostChoice> items)
        {
            InitializeComponent();
            Grid.ItemsSource = items;
        }

        private void Use_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected the dialog stays open, so a true result always comes with
            // Selected set.
            if (Grid.SelectedItem is not ExpectedCostChoice choice)
            {
                MessageBox.Show("Select an expected cost first.");
                return;
            }

            Selected = choice;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
