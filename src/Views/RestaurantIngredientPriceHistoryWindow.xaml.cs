/*
 * Lists vendor ingredient prices, optionally pre-filtered by a trimmed vendor and ingredient code
 * passed in. Each load, refresh or clearing of filters queries up to 200 rows with the filter
 * boxes' current text. A failure shows in a message box and leaves the window open.
 */
using System.Windows;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class RestaurantIngredientPriceHistoryWindow : Window
{
    public RestaurantIngredientPriceHistoryWindow(string? vendor = null, string? ingredientCode = null)
    {
        InitializeComponent();
        VendorFilterBox.Text = vendor?.Trim() ?? "";
        IngredientFilterBox.Text = ingredientCode?.Trim() ?? "";
        LoadRows();
    }

    private void LoadRows()
    {
        try
        {
            HistoryGrid.ItemsSource = RestaurantPurchasingService.PriceHistory(
                VendorFilterBox.Text, IngredientFilterBox.Text, 200);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Restaurant Vendor Price History", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => LoadRows();

    private void ClearFilters_Click(object sender, RoutedEventArgs e)
    {
        VendorFilterBox.Text = "";
        IngredientFilterBox.Text = "";
        LoadRows();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
