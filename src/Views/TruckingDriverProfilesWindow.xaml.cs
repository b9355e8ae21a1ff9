/*
 * Keeps trucking driver profiles, each tied to a person chosen from
 * TruckingDriverProfileService.People(). Load refreshes the person list and the profile grid.
 * Selecting a grid row copies it into the editor and locks the person choice. New clears the
 * editor. Save_Click builds a TruckingDriverProfileRow from the editor, saves it and reloads.
 */
using System.Windows;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class TruckingDriverProfilesWindow : Window
{
    public TruckingDriverProfilesWindow()
    {
        InitializeComponent();
        DriverTypeBox.ItemsSource = TruckingDriverProfileService.DriverTypes;
        QualificationBox.ItemsSource = TruckingDriverProfileService.QualificationStatuses;
        // Both boxes start on their first option, which is also what New resets them to.
        DriverTypeBox.SelectedIndex = 0;
        QualificationBox.SelectedIndex = 0;
        Load();
    }

    private void Load()
    {
        PersonBox.ItemsSource = TruckingDriverProfileService.People();
        ProfilesGrid.ItemsSource = TruckingDriverProfileService.Profiles();
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the grid selection raises SelectionChanged, which returns early because no row
        // is selected.
        ProfilesGrid.SelectedItem = null;
        PersonBox.IsEnabled = true;
        PersonBox.SelectedItem = null;
        DriverTypeBox.SelectedIndex = 0;
        QualificationBox.SelectedIndex = 0;
        LicenseNoBox.Text = LicenseStateBox.Text = LicenseClassBox.Text = NotesBox.Text = "";
        LicenseExpiresBox.SelectedDate = MedicalExpiresBox.SelectedDate = null;
        ActiveBox.IsChecked = true;
    }

    private void ProfilesGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (ProfilesGrid.SelectedItem is not TruckingDriverProfileRow row) return;
        // Setting SelectedValuePath to "Id" lets SelectedValue match row.PersonId. The box is then
        // disabled so the edited profile stays with that person.
        PersonBox.SelectedValuePath = "Id";
        PersonBox.SelectedValue = row.PersonId;
        PersonBox.IsEnabled = false;
        DriverTypeBox.SelectedItem = row.DriverType;
        QualificationBox.SelectedItem = row.QualificationStatus;
        LicenseNoBox.Text = row.LicenseNo;
        LicenseStateBox.Text = row.LicenseState;
        LicenseClassBox.Text = row.LicenseClass;
        // A stored date that is empty or cannot be parsed leaves the picker blank.
        LicenseExpiresBox.SelectedDate = DateTime.TryParse(row.LicenseExpires, out var license) ? license : null;
        MedicalExpiresBox.SelectedDate = DateTime.TryParse(row.MedicalExpires, out var medical) ? medical : null;
        ActiveBox.IsChecked = row.Active;
        NotesBox.Text = row.Notes;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Saving needs a TruckingChoice person; without one, the thrown error is shown by the
            // catch below.
            if (PersonBox.SelectedItem is not TruckingChoice person)
                throw new InvalidOperationException("Select an Employee Center person.");
            // A missing type or status falls back to "Employee Driver" or "Qualified". Dates are
            // stored as yyyy-MM-dd, or as an empty string when no date is picked.
            var row = new TruckingDriverProfileRow
            {
                PersonId = person.Id,
                DriverType = DriverTypeBox.SelectedItem?.ToString() ?? "Employee Driver",
                QualificationStatus = QualificationBox.SelectedItem?.ToString() ?? "Qualified",
                LicenseNo = LicenseNoBox.Text,
                LicenseState = LicenseStateBox.Text,
                LicenseClass = LicenseClassBox.Text,
                LicenseExpires = LicenseExpiresBox.SelectedDate?.ToString("yyyy-MM-dd") ?? "",
                MedicalExpires = MedicalExpiresBox.SelectedDate?.ToString("yyyy-MM-dd") ?? "",
                Active = ActiveBox.IsChecked == true,
                Notes = NotesBox.Text
            };
            TruckingDriverProfileService.Save(row);
            // Both lists are reloaded after the save so the grid shows the saved values.
            Load();
            MessageBox.Show("Driver profile saved.", "IxvoLor");
        }
        catch (Exception ex)
        {
            // Any failure leaves the editor's values in place so the user can correct them and
            // save again.
            MessageBox.Show(ex.Message, "Driver Profile", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
