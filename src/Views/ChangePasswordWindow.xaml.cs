/*
 * Lets the signed-in user change their own password, with focus starting in the current-password
 * box. Change passes all three entries to the security service and closes on success; any failure
 * shows its message and leaves the dialog open.
 */
using System;

using System.Windows;

namespace IxvoLor.App.Views;

public partial class ChangePasswordWindow:Window{
public ChangePasswordWindow(){InitializeComponent();Loaded+=(_,_)=>CurrentBox.Focus();}
void Change_Click(object sender,RoutedEventArgs e)
 {try{IxvoLor.App.Services.UserSecurityService.ChangeOwnPassword(CurrentBox.Password,NewBox.Password,ConfirmBox.Password);MessageBox.Show("Your password has been changed.","IxvoLor Security",MessageBoxButton.OK,MessageBoxImage.Information);DialogResult=true;}catch(Exception ex){MessageBox.Show(ex.Message,"IxvoLor Security",MessageBoxButton.OK,MessageBoxImage.Warning);}}
void Cancel_Click(object sender,RoutedEventArgs e)
 => DialogResult=false;
}
