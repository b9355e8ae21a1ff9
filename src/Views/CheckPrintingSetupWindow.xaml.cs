/*
 * Edits where checks print and the offsets applied. Saved settings are loaded into the form, and
 * the offsets are written and parsed with invariant culture, so the decimal separator is always a
 * period. Read validates the form; Save stores the values and closes, and Print Test stores them
 * and prints a test page without closing.
 */
using System;

using System.Globalization;

using System.Linq;

using System.Windows;

using System.Windows.Controls;

using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class CheckPrintingSetupWindow:Window{
public CheckPrintingSetupWindow(){
 InitializeComponent();
 var current=CheckPrintingSettingsService.Load();
 Select(current.Position);
 // The format shows at most two decimals, for example 1.5 as "1.5" and 2 as "2".
 HorizontalBox.Text=current.HorizontalOffset.ToString("0.##",CultureInfo.InvariantCulture);
 VerticalBox.Text=current.VerticalOffset.ToString("0.##",CultureInfo.InvariantCulture);
}
void Select(string value){
 foreach(var item in PositionBox.Items.OfType<ComboBoxItem>())
  if(string.Equals(item.Content?.ToString(),value,StringComparison.OrdinalIgnoreCase)){PositionBox.SelectedItem=item;return;}
 PositionBox.SelectedIndex=0;
}
(string Position,double Horizontal,double Vertical) Read(){
 // Falls back to "Top" when nothing is selected.
 var position=(PositionBox.SelectedItem as ComboBoxItem)?.Content?.ToString()??"Top";
 if(!double.TryParse(HorizontalBox.Text,NumberStyles.Float,CultureInfo.InvariantCulture,out var horizontal))throw new InvalidOperationException("Enter a valid horizontal offset.");
 if(!double.TryParse(VerticalBox.Text,NumberStyles.Float,CultureInfo.InvariantCulture,out var vertical))throw new InvalidOperationException("Enter a valid vertical offset.");
 return(position,horizontal,vertical);
}
void Save_Click(object s,RoutedEventArgs e){
 try{var v=Read();CheckPrintingSettingsService.Save(v.Position,v.Horizontal,v.Vertical);DialogResult=true;}
 catch(Exception ex){MessageBox.Show(ex.Message,"Check Printing Setup",MessageBoxButton.OK,MessageBoxImage.Warning);}
}
void PrintTest_Click(object s,RoutedEventArgs e){
 // Saves before printing, so a test print commits the entered values even if the dialog is then
 // cancelled.
 try{var v=Read();CheckPrintingSettingsService.Save(v.Position,v.Horizontal,v.Vertical);BusinessCheckPrintService.PrintTestPage();}
 catch(Exception ex){MessageBox.Show(ex.Message,"Check Printing Test",MessageBoxButton.OK,MessageBoxImage.Warning);}
}
}
