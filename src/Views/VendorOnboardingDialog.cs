/*
 * Resolves a typed vendor name to a contact that can act as a vendor, or returns null when there
 * is none. An active Vendor or Both contact is accepted at once. Otherwise the contact editor
 * opens, carrying the existing contact's id if the name matched one. The name of the saved contact
 * is returned only if that contact is now Vendor or Both. A blank name, an archived match, a
 * cancelled editor or a saved non-vendor all give null.
 */
namespace IxvoLor.App.Views;

public static class VendorOnboardingDialog
{
    public static string? Resolve(System.Windows.Window owner, string vendorName)
    {
        var name = (vendorName ?? "").Trim();
        if (name.Length == 0) return null;

        var existing = IxvoLor.App.Services.EstimateWorkflowService.ContactByName(name);
        if (existing is not null)
        {
            // An archived match stops here, before the editor opens, so the user must restore the
            // contact first.
            if (!existing.Value.Active)
            {
                System.Windows.MessageBox.Show("That name belongs to an archived contact. Restore it from Customers & Vendors before using it.", "Archived Vendor", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return null;
            }
            if (existing.Value.Type.Equals("Vendor", System.StringComparison.OrdinalIgnoreCase)
                || existing.Value.Type.Equals("Both", System.StringComparison.OrdinalIgnoreCase)) return name;
        }

        // The id stays null when no contact has this name. For an active non-vendor match it
        // carries that contact's id.
        var id = existing?.Id;
        var editor = new ContactEditorWindow("Vendor", id, "AP", name) { Owner = owner };
        if (editor.ShowDialog() != true) return null;

        // The saved contact is looked up again by id because its name or type may have changed in
        // the editor.
        var savedName = IxvoLor.App.Services.EstimateWorkflowService.CustomerNameById(editor.SavedContactId);
        var saved = IxvoLor.App.Services.EstimateWorkflowService.ContactByName(savedName);
        if (saved is null
            || (!saved.Value.Type.Equals("Vendor", System.StringComparison.OrdinalIgnoreCase)
                && !saved.Value.Type.Equals("Both", System.StringComparison.OrdinalIgnoreCase)))
        {
            System.Windows.MessageBox.Show("The contact was saved, but it is not set as Vendor or Both.", "Vendor Required", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return null;
        }
        return savedName;
    }
}
