/*
 * Lets a user type into a ComboBox to filter its items: setting the attached IsEnabled property
 * makes the box editable and hooks the text box in its template. Each text change finds its
 * ComboBox, gets or builds a filterable collection view, and applies a case-insensitive match
 * against each item's display text. Selecting an item, closing the drop-down or moving focus out
 * of the box removes the filter again. A single static flag guards against reentry while a filter
 * is being set or cleared.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace IxvoLor.App.Services;

/// <summary>Editable-ComboBox search. Wires TextChanged to the Template PART_EditableTextBox and filters the items view.</summary>
public static class ComboBoxSearchBehavior
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(ComboBoxSearchBehavior), new PropertyMetadata(false, OnIsEnabledChanged));
    /// <summary>
    /// Holds the template text box that is currently hooked, so repeated Loaded events or
    /// re-templating never subscribe the TextChanged handler twice.
    /// </summary>
    private static readonly DependencyProperty TextBoxProperty =
        DependencyProperty.RegisterAttached("SearchTextBox", typeof(TextBox), typeof(ComboBoxSearchBehavior));
    /// <summary>
    /// Caches the view being filtered. It is reused only while ItemsSource still refers to that
    /// same view.
    /// </summary>
    private static readonly DependencyProperty ViewProperty =
        DependencyProperty.RegisterAttached("SearchView", typeof(ICollectionView), typeof(ComboBoxSearchBehavior));
    /// <summary>
    /// Shared by every ComboBox. Changing a filter or opening the drop-down can raise TextChanged
    /// or selection events again, and this flag makes those nested calls return at once.
    /// </summary>
    private static bool _filtering;

    public static void SetIsEnabled(DependencyObject element, bool value) => element.SetValue(IsEnabledProperty, value);
    public static bool GetIsEnabled(DependencyObject element) => (bool)element.GetValue(IsEnabledProperty);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if(d is not ComboBox combo) return;
        if((bool)e.NewValue)
        {
            combo.IsEditable=true;
            combo.IsTextSearchEnabled=false;
            combo.StaysOpenOnEdit=true;
            combo.Loaded+=Combo_Loaded;
            combo.DropDownClosed+=Combo_DropDownClosed;
            combo.SelectionChanged+=Combo_SelectionChanged;
            combo.LostKeyboardFocus+=Combo_LostKeyboardFocus;
            // A box that has not loaded yet gets hooked in Combo_Loaded instead, because its
            // template text box does not exist before then.
            if(combo.IsLoaded) Attach(combo);
        }
        else
        {
            Detach(combo);
            combo.Loaded-=Combo_Loaded;
            combo.DropDownClosed-=Combo_DropDownClosed;
            combo.SelectionChanged-=Combo_SelectionChanged;
            combo.LostKeyboardFocus-=Combo_LostKeyboardFocus;
        }
    }

    private static void Combo_Loaded(object sender, RoutedEventArgs e) => Attach((ComboBox)sender);

    private static void Attach(ComboBox combo)
    {
        combo.ApplyTemplate();
        if(combo.Template.FindName("PART_EditableTextBox",combo) is not TextBox text) return;
        // The same text box is already hooked. A different one means the template changed, so the
        // old hook and filter are removed first.
        if(ReferenceEquals(combo.GetValue(TextBoxProperty),text)) return;
        Detach(combo);
        combo.SetValue(TextBoxProperty,text);
        text.TextChanged+=EditableTextBox_TextChanged;
    }

    private static void Detach(ComboBox combo)
    {
        if(combo.GetValue(TextBoxProperty) is TextBox text) text.TextChanged-=EditableTextBox_TextChanged;
        combo.ClearValue(TextBoxProperty);
        ClearFilter(combo);
    }

    private static void EditableTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if(_filtering || sender is not TextBox text) return;
        // Text set by code, such as the text shown after a selection, does not filter, because the
        // box must hold keyboard focus.
        var combo=FindCombo(text); if(combo is null||!combo.IsKeyboardFocusWithin) return;
        try
        {
            _filtering=true;
            var view=GetView(combo); if(view is null||!view.CanFilter) return;
            var needle=text.Text.Trim();
            // Blank or whitespace-only text removes the filter rather than matching every item.
            view.Filter=string.IsNullOrWhiteSpace(needle) ? null : item=>MatchesSearch(combo,item,needle);
            if(!string.IsNullOrWhiteSpace(needle)) combo.IsDropDownOpen=true;
        }
        finally { _filtering=false; }
    }

    private static ComboBox? FindCombo(DependencyObject child)
    {
        // Walks up the visual tree from the text box to the nearest ComboBox that has this
        // behavior enabled.
        for(var current=child; current is not null; current=System.Windows.Media.VisualTreeHelper.GetParent(current))
            if(current is ComboBox combo && GetIsEnabled(combo)) return combo;
        return null;
    }

    private static ICollectionView? GetView(ComboBox combo)
    {
        if(combo.GetValue(ViewProperty) is ICollectionView stored && ReferenceEquals(combo.ItemsSource,stored)) return stored;
        var source=combo.ItemsSource;
        // A plain source is wrapped in a private ListCollectionView so filtering does not touch
        // the bound source's shared default view. Replacing ItemsSource resets selection and text,
        // so both are restored after the swap.
        if(source is not null && combo.ItemsSource is not ICollectionView)
        {
            var selected=combo.SelectedItem;
            var typed=combo.Text;
            var snapshot=new System.Windows.Data.ListCollectionView(source as System.Collections.IList ?? System.Linq.Enumerable.ToList(System.Linq.Enumerable.Cast<object>(source)));
            combo.SetCurrentValue(ItemsControl.ItemsSourceProperty,snapshot);
            combo.SetValue(ViewProperty,snapshot);
            if(selected is not null) combo.SelectedItem=selected;
            if(!string.IsNullOrWhiteSpace(typed)) combo.Text=typed;
            return snapshot;
        }
        // A view supplied by the binding is filtered directly, so the filter also affects other
        // users of that view.
        if(combo.ItemsSource is ICollectionView provided)
        {
            combo.SetValue(ViewProperty,provided);
            return provided;
        }
        // Reached when ItemsSource is null, so items added directly to Items are filtered through
        // their default view.
        var created=System.Windows.Data.CollectionViewSource.GetDefaultView(combo.Items);
        combo.SetValue(ViewProperty,created);
        return created;
    }

    private static bool MatchesSearch(ComboBox combo, object? item, string needle)
    {
        // Account choices match when the number starts with the text or the name contains it. For
        // example, "12" matches number 1200 but not 3120, unless the name contains "12".
        if(item is IxvoLor.App.Models.AccountChoice account)
            return account.Number.StartsWith(needle,StringComparison.OrdinalIgnoreCase) || account.Name.Contains(needle,StringComparison.OrdinalIgnoreCase);
        var text=GetDisplayText(combo,item);
        return text.Contains(needle,StringComparison.OrdinalIgnoreCase);
    }

    private static string GetDisplayText(ComboBox combo, object? item)
    {
        if(item is null) return "";
        if(!string.IsNullOrWhiteSpace(combo.DisplayMemberPath))
        {
            // DisplayMemberPath is read as a single public property name, ignoring case. A dotted
            // path or a null value falls through to the later cases.
            var value=item.GetType().GetProperty(combo.DisplayMemberPath,System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.IgnoreCase)?.GetValue(item);
            if(value is not null) return value.ToString()??"";
        }
        if(item is ComboBoxItem option) return option.Content?.ToString()??"";
        return item.ToString()??"";
    }

    /// <summary>
    /// A selection that becomes null does not clear the filter, because filtering can clear the
    /// selected item while the user is still typing.
    /// </summary>
    private static void Combo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    { if(sender is ComboBox combo && combo.SelectedItem is not null) ClearFilter(combo); }

    private static void Combo_DropDownClosed(object? sender, EventArgs e)
    { if(sender is ComboBox combo) ClearFilter(combo); }

    /// <summary>
    /// Focus that moves to another part of the same ComboBox keeps the filter.
    /// </summary>
    private static void Combo_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    { if(sender is ComboBox combo && !combo.IsKeyboardFocusWithin) ClearFilter(combo); }

    private static void ClearFilter(ComboBox combo)
    {
        // Doing nothing when there is no cached view or no active filter avoids making the view
        // refresh.
        if(_filtering) return;
        if(combo.GetValue(ViewProperty) is not ICollectionView view || !view.CanFilter || view.Filter is null) return;
        try { _filtering=true; view.Filter=null; }
        finally { _filtering=false; }
    }
}
