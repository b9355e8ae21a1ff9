/*
 * Turns a customer name typed on an estimate into a usable customer name, or returns null when the
 * user cancels or the name cannot be used. A name that already belongs to a customer comes back
 * unchanged. Otherwise the user chooses between a quick-add window and the full contact editor.
 * The editor path rejects archived contacts and checks after saving that the contact now counts as
 * a customer.
 */
using System;
using System.Windows;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public static class CustomerOnboardingDialog
{
    public static string Resolve(Window owner, string customerName)
    {
        var name=(customerName??"").Trim();
        if(name.Length==0)return null;
        // The trimmed name is returned as typed once CustomerExists accepts it.
        if(EstimateWorkflowService.CustomerExists(name))return name;

        var choice=new NewCustomerChoiceWindow(name){Owner=owner};
        if(choice.ShowDialog()!=true)return null;

        // Any choice other than "Quick" goes to the full contact editor.
        if(choice.Choice=="Quick")
        {
            var quickAdd=new CustomerQuickAddWindow(name){Owner=owner};
            if(quickAdd.ShowDialog()!=true)return null;
            return quickAdd.SavedCustomerName;
        }

        var existing=EstimateWorkflowService.ContactByName(name);
        // A contact with this name exists but is archived. It must be restored elsewhere before it
        // can be used.
        if(existing!=null && !existing.Value.Active)
        {
            MessageBox.Show(
                "That name belongs to an archived contact. Restore the contact from Customers & Vendors, then return to the estimate.",
                "Archived Customer",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return null;
        }

        string id=existing?.Id;
        // Passes the existing contact's id when there is one, so that contact is edited rather
        // than duplicated. The "AR" area applies the customer-side type rules.
        var editor=new ContactEditorWindow("Customer",id,"AR",name){Owner=owner};
        if(editor.ShowDialog()!=true)return null;
        var saved=EstimateWorkflowService.CustomerNameById(editor.SavedContactId);
        // The editor may save the contact as Vendor. The name is looked up again to confirm it now
        // counts as a customer.
        if(string.IsNullOrWhiteSpace(saved) || !EstimateWorkflowService.CustomerExists(saved))
        {
            MessageBox.Show(
                "The contact was saved, but it is not set as Customer or Both. Update the contact type before using it on an estimate.",
                "Customer Required",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return null;
        }
        return saved;
    }
}
