/*
 * Previews and posts monthly straight-line depreciation for assets through a chosen month end. The
 * constructor demands the Assets Post permission, binds the grid to the shared row collection and
 * builds a first preview; any later date change rebuilds it. Each asset's schedule starts at the
 * month end of its placed-in-service date, and periods the S02 query reports as existing are
 * skipped. Posting refuses if any row falls in a closed period, asks for confirmation of the
 * total, then passes a copy of the rows to the ledger service.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class DepreciationPostWindow : Window
{
    private readonly ObservableCollection<DepreciationPreviewRow> _rows = [];
    /// <summary>
    /// Stays false while the constructor sets SelectedDate, so the change event raised then does
    /// not build a preview ahead of the explicit BuildPreview call.
    /// </summary>
    private bool _loaded;
    public DepreciationPostWindow(DateTime? throughDate = null)
    {
        PermissionService.Demand(PermissionService.Code("Assets", "Post"), "post depreciation");
        InitializeComponent();
        PreviewGrid.ItemsSource = _rows;
        ThroughDateBox.SelectedDate = throughDate ?? DateTime.Today;
        _loaded = true;
        BuildPreview();
    }
    private void ThroughDateBox_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
    { if (_loaded) BuildPreview(); }

    private void BuildPreview()
    {
        _rows.Clear();
        if (ThroughDateBox.SelectedDate is not DateTime asOf) return;
        DateTime target = MonthEnd(asOf);
        DateTime currentMonth = MonthEnd(DateTime.Today);
        // A future selection is clamped to the current month end, so nothing beyond this month is
        // previewed.
        if (target > currentMonth) target = currentMonth;

        using ViewReadQuery q = ViewReadQueryService.Create("DepreciationPostWindow.xaml.Q01");
        using ViewReadReader r = q.ExecuteReader();
        while (r.Read())
        {
            if (!DateTime.TryParse(r.GetString(3), out DateTime placedInService))
                continue;
            string id=r.GetString(0);
            decimal cost=Convert.ToDecimal(r.GetDouble(4));
            decimal salvage=Convert.ToDecimal(r.GetDouble(5));
            decimal accumulated=Convert.ToDecimal(r.GetDouble(6));
            int useful=r.GetInt32(7);
            // Assets with no useful life, or whose cost does not exceed salvage, get no rows.
            if (useful<=0||cost<=salvage) continue;
            decimal depreciable=Math.Max(0,cost-salvage);
            // For example, cost 1000 and salvage 100 over 36 months gives 900 / 36 = 25.00 a
            // month.
            decimal monthlyAmount=Math.Round(depreciable/useful,2,MidpointRounding.AwayFromZero);
            decimal recordedSoFar=Convert.ToDecimal(ViewReadQueryService.Scalar("DepreciationPostWindow.xaml.S01",("$id",id)) ?? 0m);
            // Capped at the depreciable base, so remaining can never go negative.
            decimal effectiveAccumulated=Math.Min(depreciable,accumulated+recordedSoFar);
            decimal remaining=Math.Max(0,depreciable-effectiveAccumulated);
            if (remaining<=0.0001m) continue;
            DateTime schedule=MonthEnd(placedInService);
            // Stops after the useful life or once nothing remains. For example, 50 remaining at
            // 25.00 a month yields two rows, then stops.
            for (int i=0;i<useful && remaining>0.0001m;i++)
            {
                DateTime periodEnd=MonthEnd(schedule.AddMonths(i));
                if (periodEnd>target) break;
                string key=periodEnd.ToString("yyyy-MM-dd");
                int exists=Convert.ToInt32(ViewReadQueryService.Scalar("DepreciationPostWindow.xaml.S02",("$id",id),("$p",key))??0);
                // A period the S02 query reports as existing produces no row and leaves remaining
                // unchanged.
                if (exists>0) continue;
                // The final month takes exactly what remains, so rounding neither overshoots nor
                // leaves a residue.
                decimal amount=i==useful-1?remaining:Math.Min(monthlyAmount,remaining);
                amount=Math.Round(amount,2,MidpointRounding.AwayFromZero);
                _rows.Add(new DepreciationPreviewRow{
                    AssetId=id,
                    AssetNo=r.GetString(1),
                    Description=r.GetString(2),
                    PeriodEndValue=periodEnd,
                    Amount=amount,
                    AccumDepGL=r.GetString(8),
                    DepExpenseGL=r.GetString(9)
                });
                // Reducing remaining here makes a later month take only the leftover, through
                // Math.Min.
                remaining-=amount;
            }
        }
        decimal total=_rows.Sum(x=>x.Amount);
        PreviewSummaryText.Text=$"{_rows.Count:N0} depreciation entr{(_rows.Count==1?"y":"ies")} through {target:MM/dd/yyyy}";
        TotalText.Text=total.ToString("C2");
        PostButton.IsEnabled=_rows.Count>0;
        StatusText.Text=_rows.Count==0
            ? "No depreciation is due through the selected month."
            : "Review the entries, then choose OK TO POST.";
    }
    private void Post_Click(object sender,RoutedEventArgs e)
    {
        if (_rows.Count==0) return;
        // The first row whose period end is closed blocks the whole post, so a partial batch is
        // never sent.
        var closedRow=_rows.FirstOrDefault(x=>AccountingPeriodService.IsClosed(x.PeriodEndValue));
        if (closedRow!=null)
        {
            MessageBox.Show(closedRow.Period+" is a closed accounting period. Reopen the period before posting missed depreciation.",
                "Depreciation",MessageBoxButton.OK,MessageBoxImage.Warning);
            return;
        }
        decimal total=_rows.Sum(x=>x.Amount);
        if (MessageBox.Show($"Depreciation totaling {total:C2} is ready to post.\n\nOK TO POST?",
            "IxvoLor Depreciation",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)
            return;
        try
        {
            // ToList hands the service a snapshot rather than the live collection bound to the
            // grid.
            DepreciationPostingResult r=LedgerMutationService.PostDepreciation(new DepreciationPostingRequest(_rows.ToList()));
            // The success message and DialogResult run only after PostDepreciation returns. An
            // exception from posting goes to the catch block instead.
            PostCommitSafetyService.Run("Depreciation posting",()=>{
            MessageBox.Show($"Posted {r.Count:N0} depreciation entr{(r.Count==1?"y":"ies")} totaling {r.Total:C2}.",
                "Depreciation",MessageBoxButton.OK,MessageBoxImage.Information);
            DialogResult=true;
            });
        }
        catch(Exception ex){PostCommitSafetyService.Show(ex,"Depreciation",MessageBoxImage.Error);}
    }
    /// <summary>
    /// Maps any day to the last day of its month, for example any February date in a leap year to
    /// the 29th.
    /// </summary>
    private static DateTime MonthEnd(DateTime d)=>new(d.Year,d.Month,DateTime.DaysInMonth(d.Year,d.Month));
    private void Cancel_Click(object sender,RoutedEventArgs e)=>DialogResult=false;
}
