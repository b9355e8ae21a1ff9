/*
 * Read-only dialog that copies a financial explanation's title, headline, narrative, owner-view
 * heading and footer into text blocks, and binds its owner lines and accounting lines to two
 * grids.
 */
using System.Windows;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views
{
    public partial class ExplainNumberWindow : Window
    {
        public ExplainNumberWindow(FinancialExplanation explanation)
        {
            InitializeComponent();

            // The same title feeds both the window caption and the heading text.
            Title = explanation.Title;
            TitleText.Text = explanation.Title;
            HeadlineText.Text = explanation.Headline;
            NarrativeText.Text = explanation.Narrative;
            OwnerViewTitleText.Text = explanation.OwnerViewTitle;
            OwnerGrid.ItemsSource = explanation.OwnerLines;
            AccountingGrid.ItemsSource = explanation.AccountingLines;
            FooterText.Text = explanation.Footer;
        }

        /// <summary>
        /// Closes without setting a dialog result, since nothing here is returned.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
