/*
 * Shows and edits a vendor contact's 1099 settings in a dialog, after the user passes a contact
 * edit permission check. The constructor fills the category list and then calls LoadContact, which
 * reads one contact row into the controls while _loading keeps the change handler from reacting.
 * UpdateSuggestion works out the suggested form, the threshold text and a reportable flag from the
 * chosen category and classification. Save_Click builds a Tax1099SaveRequest from the controls,
 * closes with DialogResult true if the save succeeds, and otherwise shows the error and stays
 * open.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class Tax1099SetupWindow : Window
{
    private readonly string _contactId;
    /// <summary>
    /// True while LoadContact fills the controls, so Question_Changed does not replace the stored
    /// reportable flag with a suggestion.
    /// </summary>
    private bool _loading;
    private string _contactName = "";

    public Tax1099SetupWindow(string contactId)
    {
        // The permission check runs before any UI is built or any contact data is read.
        PermissionService.Demand(PermissionService.Code("Contacts", "Edit"),
            "edit vendor 1099 settings");
        InitializeComponent();
        _contactId = contactId;
        // Categories must be in the list before LoadContact so that the stored category can be
        // selected.
        foreach (string category in Tax1099Service.Categories)
            CategoryBox.Items.Add(category);

        LoadContact();
    }

    private static string ComboText(ComboBox box)
    {
        // Items declared as ComboBoxItem give their content. Plain items give their own text, and
        // with no selection the typed text is used.
        if (box.SelectedItem is ComboBoxItem item) return item.Content?.ToString() ?? "";
        return box.SelectedItem?.ToString() ?? box.Text;
    }

    private void LoadContact()
    {
        _loading = true;
        using var command = ViewReadQueryService.Create("Tax1099SetupWindow.xaml.Q01");
        command.Parameters.AddWithValue("$id", _contactId);
        using var reader = command.ExecuteReader();
        // A missing row throws out of the constructor, so the window is never shown.
        if (!reader.Read())
            throw new InvalidOperationException("The selected vendor could not be found.");

        _contactName = reader.GetString(0);
        string contactType = reader.GetString(1);
        // Only contacts of type "Customer" are rejected; any other type is loaded.
        if (contactType == "Customer")
            throw new InvalidOperationException("1099 setup applies to Vendors or contacts marked Both.");

        ContactHeading.Text = _contactName;
        AddressBox.Text = reader.GetString(2);
        CityBox.Text = reader.GetString(3);
        StateBox.Text = reader.GetString(4);
        ZipBox.Text = reader.GetString(5);
        ReportableBox.IsChecked = reader.GetInt32(6) == 1;
        string category = reader.GetString(7);
        // A stored category that is not in Tax1099Service.Categories falls back to "Nonemployee
        // Services".
        CategoryBox.SelectedItem =
            Tax1099Service.Categories.FirstOrDefault(x => x == category) ??
            "Nonemployee Services";
        SelectCombo(ClassificationBox, reader.GetString(8));
        // A blank stored legal name defaults to the contact's display name.
        LegalNameBox.Text = string.IsNullOrWhiteSpace(reader.GetString(9))
            ? _contactName
            : reader.GetString(9);
        TaxIdBox.Text = reader.GetString(10);
        W9Box.IsChecked = reader.GetInt32(11) == 1;
        SelectCombo(PaymentMethodBox, reader.GetString(12));
        // SelectCombo leaves the selection unchanged when nothing matches, so unknown stored
        // values fall back to the first item.
        if (PaymentMethodBox.SelectedIndex < 0) PaymentMethodBox.SelectedIndex = 0;
        if (ClassificationBox.SelectedIndex < 0) ClassificationBox.SelectedIndex = 0;
        _loading = false;
        // _loading is cleared first. Passing updateCheckBox false refreshes the texts but keeps
        // the saved reportable value.
        UpdateSuggestion(updateCheckBox: false);
    }

    private static void SelectCombo(ComboBox box, string value)
    {
        // Matching ignores case, and the first match wins.
        foreach (ComboBoxItem item in box.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Content?.ToString(), value,
                StringComparison.OrdinalIgnoreCase))
            {
                box.SelectedItem = item;
                return;
            }
        }
    }

    private void Question_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_loading) UpdateSuggestion(updateCheckBox: true);
    }

    private void UpdateSuggestion(bool updateCheckBox)
    {
        string category = CategoryBox.SelectedItem?.ToString()
            ?? "Nonemployee Services";
        string classification = ComboText(ClassificationBox);
        string form = Tax1099Service.SuggestForm(category);
        // Corporate classifications count as exempt unless the category is a legal or medical one.
        // For example, "S Corporation" with "Nonemployee Services" gives reportable false, but
        // with "Attorney Legal Services" it gives true. "Not 1099 Reportable" is always false.
        bool exempt = classification is "C Corporation" or "S Corporation" or
            "LLC - Corporation";
        bool legalException = category is "Attorney Legal Services" or
            "Attorney Gross Proceeds" or "Medical / Health Care";
        bool reportable = category != "Not 1099 Reportable" &&
            (!exempt || legalException);
        var rule = Tax1099Service.GetRule(DateTime.Today.Year, category);
        SuggestionText.Text = form == "None" ? "No 1099 suggested"
            : form == "Review Required" ? "Review Required"
            : $"Suggested form: {form}";
        string exemptNote = exempt && !legalException
            ? " Corporate classification may qualify for an exemption; review the W-9 and current IRS rules."
            : "";
        // A threshold of decimal.MaxValue means there is no dollar threshold, so only the rule's
        // note is shown and the exemption note is left off.
        ThresholdText.Text = rule.Threshold == decimal.MaxValue
            ? rule.Note
            : $"{DateTime.Today.Year} working threshold: {rule.Threshold:C0}. {rule.Note}{exemptNote}";
        if (updateCheckBox) ReportableBox.IsChecked = reportable;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string category = CategoryBox.SelectedItem?.ToString()
                ?? "Nonemployee Services";
            string classification = ComboText(ClassificationBox);
            // The form is worked out again from the category instead of read from SuggestionText.
            // Reportable comes from the checkbox, so a manual override is what gets saved.
            string form = Tax1099Service.SuggestForm(category);
            bool reportable = ReportableBox.IsChecked == true;
            MasterDataMutationService.SaveTax1099(new Tax1099SaveRequest(
                ContactId: _contactId,
                Address1: AddressBox.Text.Trim(),
                City: CityBox.Text.Trim(),
                State: StateBox.Text.Trim(),
                Zip: ZipBox.Text.Trim(),
                Reportable: reportable,
                Category: category,
                Classification: classification,
                LegalName: LegalNameBox.Text.Trim(),
                TaxId: TaxIdBox.Text.Trim(),
                W9OnFile: W9Box.IsChecked == true,
                DefaultPaymentMethod: ComboText(PaymentMethodBox),
                FormSuggestion: form,
                ReviewRequired: form == "Review Required",
                ContactName: _contactName));

            // DialogResult is set to true only after SaveTax1099 returns without throwing.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "1099 Setup", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
