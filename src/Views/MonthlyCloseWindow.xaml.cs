/*
 * Shows which month-end items are waiting for one period and opens the posting or template windows
 * to handle them. The period defaults to MonthlyCloseService.PriorMonthEnd of today's date. The
 * summary is reread after each child dialog closes, so counts, buttons and status reflect whatever
 * was posted there. When a refresh finds no tasks left, the period is marked completed. Remind
 * snoozes for today, and Skip stops the reminder for this period after confirmation.
 */
using System.Windows;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class MonthlyCloseWindow : Window
{
    private readonly DateTime _periodEnd;

    public MonthlyCloseWindow(DateTime? periodEnd = null)
    {
        InitializeComponent();
        _periodEnd = periodEnd ?? MonthlyCloseService.PriorMonthEnd(DateTime.Today);
        RefreshSummary();
    }

    private void RefreshSummary()
    {
        var summary = MonthlyCloseService.GetSummary(_periodEnd);
        HeadingText.Text = $"Month-End Tasks — {_periodEnd:MMMM yyyy}";
        IntroText.Text = $"IxvoLor found month-end accounting items for {_periodEnd:MMMM yyyy}. Review before posting; nothing posts automatically from this reminder.";
        // Singular and plural come from one stem: a count of 1 gives 1 depreciation entry, and 3
        // gives 3 depreciation entries. Each button is enabled only when its count is above zero.
        DepreciationText.Text = summary.DepreciationCount == 0
            ? "No depreciation is waiting to post."
            : $"{summary.DepreciationCount:N0} depreciation entr{(summary.DepreciationCount == 1 ? "y" : "ies")} ready • {summary.DepreciationTotal:C2}";
        RecurringText.Text = summary.RecurringJournalCount == 0
            ? "No recurring journal entries are waiting to post."
            : $"{summary.RecurringJournalCount:N0} recurring entr{(summary.RecurringJournalCount == 1 ? "y" : "ies")} ready • {summary.RecurringJournalTotal:C2}";
        DepreciationButton.IsEnabled = summary.DepreciationCount > 0;
        RecurringButton.IsEnabled = summary.RecurringJournalCount > 0;
        // The same rule applies here: 1 gives 1 task, and 2 gives 2 tasks.
        StatusText.Text = summary.TotalTasks == 0
            ? "All month-end tasks for this period are complete."
            : $"{summary.TotalTasks:N0} task{(summary.TotalTasks == 1 ? "" : "s")} still need review.";
        // This runs on every refresh, including the first one in the constructor, so opening the
        // window for a period with nothing waiting marks that period completed at once.
        if (summary.TotalTasks == 0) MonthlyCloseService.MarkCompleted(_periodEnd);
    }

    private void Depreciation_Click(object sender, RoutedEventArgs e)
    {
        // ShowDialog blocks until the child window closes, so RefreshSummary sees whatever it
        // posted.
        var window = new DepreciationPostWindow(_periodEnd) { Owner = this };
        window.ShowDialog();
        RefreshSummary();
    }

    private void Recurring_Click(object sender, RoutedEventArgs e)
    {
        var window = new RecurringJournalReviewWindow(_periodEnd) { Owner = this };
        window.ShowDialog();
        RefreshSummary();
    }

    private void ManageTemplates_Click(object sender, RoutedEventArgs e)
    {
        var window = new RecurringJournalTemplatesWindow { Owner = this };
        window.ShowDialog();
        RefreshSummary();
    }

    private void Remind_Click(object sender, RoutedEventArgs e)
    {
        // This only snoozes for today; the period itself is neither skipped nor marked completed.
        MonthlyCloseService.SnoozeToday();
        Close();
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(
                $"Stop the automatic reminder for {_periodEnd:MMMM yyyy}?\n\nThis does not post or delete anything. You can reopen Month-End Tasks from the Company menu.",
                "Month-End Tasks",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        MonthlyCloseService.SkipPeriod(_periodEnd);
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
