/*
 * Shows a title and body given by the caller and has no other behavior.
 */
using System.Windows.Controls;

namespace IxvoLor.App.Views;

public partial class ModulePlaceholderView : UserControl
{
    public ModulePlaceholderView(string title, string body)
    {
        InitializeComponent();
        TitleText.Text = title;
        BodyText.Text = body;
    }
}
