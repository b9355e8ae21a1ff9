/*
 * Dialog that lets a user void or refund one cash sale described by a CashSaleCorrectionInfo. The
 * radio choice drives the inventory checkbox and its policy text. Apply checks the reason, builds
 * a confirmation summary from the type, posting date and inventory choice, then calls
 * CashSaleCorrectionService.Correct and closes with DialogResult true. Any exception in those
 * steps is shown as an error and leaves the dialog open for another try.
 */
using IxvoLor.App.Services;
using System;
using System.Windows;

namespace IxvoLor.App.Views;

public partial class CashSaleCorrectionWindow : Window
{
    private readonly CashSaleCorrectionInfo _info;

    public CashSaleCorrectionWindow(CashSaleCorrectionInfo info)
    {
        _info = info;
        // InitializeComponent must run before SaleText, the radios and the checkbox are used,
        // since it creates those named controls.
        InitializeComponent();

        SaleText.Text = $"{info.ReceiptNo}  •  {info.SaleDate:g}  •  {info.Customer}  •  {info.Method}  •  {info.Total:C2}";
        // Run once here so the checkbox and policy text match the starting radio state before any
        // click.
        UpdateInventoryChoiceUi();
        Loaded += (_, _) => ReasonBox.Focus();
    }

    private void CorrectionType_Click(object sender, RoutedEventArgs e)
    {
        UpdateInventoryChoiceUi();
    }

    private void UpdateInventoryChoiceUi()
    {
        // Void path: the checkbox is locked and only mirrors whether the sale has tracked items,
        // because Apply_Click always returns stock for a void.
        if (RefundRadio.IsChecked != true)
        {
            ReturnInventoryCheckBox.IsEnabled = false;
            ReturnInventoryCheckBox.IsChecked = _info.HasTrackedInventory;
            InventoryPolicyText.Text = _info.HasTrackedInventory
                ? "Void always returns tracked items to stock and reverses the original COGS / Inventory movement."
                : "This sale has no tracked inventory items.";
            return;
        }

        // Refund path: returning stock is optional and starts unchecked, so switching to Refund
        // clears any earlier tick; with no tracked inventory the box stays disabled.
        ReturnInventoryCheckBox.IsEnabled = _info.HasTrackedInventory;
        ReturnInventoryCheckBox.IsChecked = false;
        InventoryPolicyText.Text = _info.HasTrackedInventory
            ? "Leave unchecked for a financial-only refund when the customer keeps the goods. In that case quantity on hand and the original COGS / Inventory accounting remain unchanged."
            : "This sale has no tracked inventory items, so there is no stock quantity to return.";
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var reason = ReasonBox.Text.Trim();
            // The trimmed reason needs at least three characters; "ok " trims to "ok" (2) and is
            // rejected with the dialog left open.
            if (reason.Length < 3)
            {
                MessageBox.Show("Enter a short reason for the correction.",
                    "Void / Refund Cash Sale",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var type = RefundRadio.IsChecked == true
                ? CashSaleCorrectionType.Refund
                : CashSaleCorrectionType.Void;
            // Both names are non-empty, so actionName[0] and [1..] are valid; "void" becomes
            // "Void" in the prompt.
            var actionName = type == CashSaleCorrectionType.Void ? "void" : "refund";
            // The service derives the posting date from the sale, the type and today's date; here
            // it is only shown in the rule text.
            var correctionDate = CashSaleCorrectionService.CorrectionDate(_info, type, DateTime.Today);
            // A void forces returnInventory to true whatever the checkbox says; a refund returns
            // stock only when ticked.
            var returnInventory = type == CashSaleCorrectionType.Void
                || ReturnInventoryCheckBox.IsChecked == true;
            var postingRule = type == CashSaleCorrectionType.Void
                ? $"The reversal will post on the original sale date ({correctionDate:d}); that accounting period must still be open."
                : $"The refund will post in the current period on {correctionDate:d}; the original sale remains posted history.";
            var inventoryRule = _info.HasTrackedInventory
                ? returnInventory
                    ? "Tracked inventory WILL be returned to stock and the related COGS / Inventory accounting will reverse."
                    : "Tracked inventory will NOT be returned to stock; quantity on hand and the original COGS / Inventory accounting will remain unchanged."
                : "This sale has no tracked inventory to restore.";

            var confirm = MessageBox.Show(
                $"{char.ToUpperInvariant(actionName[0])}{actionName[1..]} {_info.ReceiptNo} for {_info.Total:C2}?\n\n"
                + postingRule + "\n\n"
                + inventoryRule + "\n\n"
                + "The original receipt will remain in the audit trail.",
                "Confirm Cash Sale Correction",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (confirm != MessageBoxResult.Yes)
                return;

            // Reached only after an explicit Yes; if this throws, the catch runs, so no success
            // message appears and DialogResult stays unset.
            CashSaleCorrectionService.Correct(_info.SaleId, type, reason, returnInventory);

            MessageBox.Show($"Cash sale {_info.ReceiptNo} was {(type == CashSaleCorrectionType.Void ? "voided" : "refunded")} successfully.",
                "Cash Sale Corrected",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // Setting DialogResult to true closes the window and tells the caller the sale was
            // corrected.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message,
                "Void / Refund Cash Sale",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // False tells the caller that nothing was changed.
        DialogResult = false;
    }
}
