/*
 * Builds accounting reports for a WPF view. The user picks a report and a date preset, and
 * RunReport sends the choice to a static builder. Each builder runs named queries through
 * ViewReadQueryService or calls a domain service, then flattens the results into a DataTable of
 * preformatted strings. That table is bound to the grid and kept in _current for preview, print
 * and CSV export. The selection handlers do nothing until _ready is set at the end of the
 * constructor, so events raised while the controls are being built never run a report against
 * unset dates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using IxvoLor.App.Services;

namespace IxvoLor.App.Views;

public partial class ReportsView : UserControl
{
    /// <summary>
    /// Starts with no columns. Preview_Click and Export_Click treat a column count of zero as "no
    /// report has run yet".
    /// </summary>
    private DataTable _current = new();
    private string _currentTitle = "Income Statement";
    private string _currentPeriod = "";
    /// <summary>
    /// The range used by the last RunReport. Preview and Print rebuild the profitability snapshot
    /// from these values, not from the date boxes, which the user may have changed since.
    /// </summary>
    DateTime _currentFrom, _currentTo;
    bool _ready;

    public ReportsView()
    {
        InitializeComponent();
        // Removing the items means these reports cannot be chosen. JobProfitability still checks
        // the profile itself.
        if (!BusinessProfileService.UsesJobs) ReportBox.Items.Remove(JobProfitabilityReportItem);
        if (!BusinessProfileService.UsesCarrierSettlementFees) ReportBox.Items.Remove(QuickPayReportItem);
        var today=DateTime.Today;
        // Default range is the first of the current month through today, for example the 1st
        // through the 17th when today is the 17th.
        FromDateBox.SelectedDate=new DateTime(today.Year,today.Month,1); ToDateBox.SelectedDate=today;
        // Order matters: ApplyPreset overwrites the defaults above with the selected preset
        // (Custom keeps them), and only then does the first report run.
        _ready=true; ApplyPreset(); LoadSummary(); UpdateHint(); RunReport();
    }

    private void LoadSummary()
    {
        var today=DateTime.Today; var monthStart=new DateTime(today.Year,today.Month,1);
        // The summary tiles always show month-to-date and today's figures, whatever range is
        // selected for the report.
        NetIncomeText.Text=OperatingProfitLoss(monthStart,today).ToString("C2");
        ArText.Text=ArOutstanding(today).ToString("C2"); ApText.Text=ApOutstanding(today).ToString("C2");
        using var q=ViewReadQueryService.Create("ReportsView.xaml.Q01");
        // Q01 takes no parameters. A null scalar is shown as $0.00.
        NbvText.Text=Convert.ToDecimal(q.ExecuteScalar()??0).ToString("C2");
    }

    /// <summary>
    /// Uses the selected ComboBoxItem's content, and falls back to the box text otherwise. Reports
    /// and presets are matched by exact caption, so item text must match the switch cases below.
    /// </summary>
    private static string SelectedText(ComboBox box)=>box.SelectedItem is ComboBoxItem item ? item.Content?.ToString() ?? "" : box.Text;
    private void ReportBox_SelectionChanged(object sender, SelectionChangedEventArgs e){if(_ready){UpdateHint();RunReport();}}
    /// <summary>
    /// Opens the button's context menu anchored to the button itself.
    /// </summary>
    private void ReportActions_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.ContextMenu is null) return;
        button.ContextMenu.PlacementTarget = button;
        button.ContextMenu.IsOpen = true;
    }
    private void PresetBox_SelectionChanged(object sender, SelectionChangedEventArgs e){if(_ready){ApplyPreset();RunReport();}}

    /// <summary>
    /// Sets the date boxes from the preset name. "Last N Days" ranges include today, so Last 30
    /// Days starts at today minus 29. For Current Quarter with month 8, ((8-1)/3)*3+1 = 7, so the
    /// range starts on July 1. For Previous Quarter in month 2, the quarter start of January 1
    /// moves back three months to October 1 of the prior year and ends on December 31. An unknown
    /// preset gives today through today. Custom returns without touching the dates. Fiscal YTD uses
    /// the local settings-based FiscalYearStart, while the two fiscal-year presets use
    /// YearEndCloseService bounds.
    /// </summary>
    private void ApplyPreset()
    {
        var today=DateTime.Today;var preset=SelectedText(PresetBox);
        DateTime from=today,to=today;
        switch(preset){case "Current Month MTD":from=new DateTime(today.Year,today.Month,1);break;case "Previous Month":var p=today.AddMonths(-1);from=new DateTime(p.Year,p.Month,1);to=new DateTime(p.Year,p.Month,DateTime.DaysInMonth(p.Year,p.Month));break;case "Last 30 Days":from=today.AddDays(-29);break;case "Last 60 Days":from=today.AddDays(-59);break;case "Last 90 Days":from=today.AddDays(-89);break;case "Current Quarter":var qs=((today.Month-1)/3)*3+1;from=new DateTime(today.Year,qs,1);break;case "Previous Quarter":var qstart=new DateTime(today.Year,((today.Month-1)/3)*3+1,1).AddMonths(-3);from=qstart;to=qstart.AddMonths(3).AddDays(-1);break;case "YTD":from=new DateTime(today.Year,1,1);break;case "Fiscal YTD":from=FiscalYearStart(today);break;case "Current Fiscal Year":{var fy=YearEndCloseService.FiscalYearBounds(today);from=fy.Start;to=fy.End;}break;case "Previous Fiscal Year":{var currentStart=YearEndCloseService.FiscalYearBounds(today).Start;from=currentStart.AddYears(-1);to=currentStart.AddDays(-1);}break;case "Previous Year":from=new DateTime(today.Year-1,1,1);to=new DateTime(today.Year-1,12,31);break;case "Today":from=today;break;case "Custom":return;}
        FromDateBox.SelectedDate=from;ToDateBox.SelectedDate=to;
    }

    private void UpdateHint()
    {
        // This list of point-in-time reports is repeated in RunReport. A new report needs the same
        // entry in both places so the hint and the period label agree.
        var selected=SelectedText(ReportBox);bool asOf=selected is "Balance Sheet" or "Trial Balance" or "Debt Schedule" or "1099 Year-End" or "A/R Aging" or "A/P Aging" or "Fixed Asset Schedule" or "Year-End History";
        DateHintText.Text = selected=="1099 Year-End" ? "The tax year is taken from the To / As Of date. This is a 1099 preparation worksheet; verify current tax rules before filing." : asOf ? "This report uses the To / As Of date." : "This report uses the selected From and To dates. Fiscal-year closing entries are excluded from operating results so historical Income Statements remain intact after year-end close.";
    }
    private void Run_Click(object sender, RoutedEventArgs e) => RunReport();
    private void RunReport()
    {
        try
        {
            // A missing From falls back to the first of the current month and a missing To falls
            // back to today. Both lose their time part.
            DateTime from=FromDateBox.SelectedDate?.Date ?? new DateTime(DateTime.Today.Year,DateTime.Today.Month,1),to=(ToDateBox.SelectedDate ?? DateTime.Today).Date;
            // The check applies to every report, including as-of reports that ignore From.
            if(to<from)throw new InvalidOperationException("To date cannot be earlier than From date.");
            _currentFrom=from;_currentTo=to;
            _currentTitle=SelectedText(ReportBox);
            // As-of builders take only To, and the 1099 builder takes only To's year. An
            // unrecognised title falls back to the Income Statement.
            _current=_currentTitle switch{
                "Income Statement"=>IncomeStatement(from,to),
                "Balance Sheet"=>BalanceSheet(to),
                "Trial Balance"=>TrialBalance(to),
                "General Ledger Detail"=>GlDetail(from,to),
                "A/R Aging"=>ArAging(to),
                "A/P Aging"=>ApAging(to),
                "Job Profitability"=>JobProfitability(from,to),
                "Quick Pay Fees"=>QuickPay(from,to),
                "Fixed Asset Schedule"=>AssetSchedule(to),
                "Debt Schedule"=>DebtSchedule(to),
                "Actual vs Budget"=>ActualVsBudget(from,to),
                "1099 Year-End"=>Tax1099YearEnd(to.Year),
                "Year-End History"=>YearEndHistory(to),
                _=>IncomeStatement(from,to)};
            var asOf=_currentTitle is "Balance Sheet" or "Trial Balance" or "Debt Schedule" or "1099 Year-End" or "A/R Aging" or "A/P Aging" or "Fixed Asset Schedule" or "Year-End History";
            // For example: "Tax Year" plus the year for the 1099 worksheet, "Through" or "As of"
            // plus To for point-in-time reports, and "From through To" for range reports.
            _currentPeriod= _currentTitle=="1099 Year-End" ? $"Tax Year {to.Year}" : _currentTitle=="Year-End History" ? $"Through {to:MM/dd/yyyy}" : asOf ? $"As of {to:MM/dd/yyyy}" : $"{from:MM/dd/yyyy} through {to:MM/dd/yyyy}";
            ReportTitleText.Text=_currentTitle;
            ReportPeriodText.Text=_currentPeriod;
            ReportGrid.ItemsSource=_current.DefaultView;
            // Pluralises the row count, so one row reads "1 report row".
            StatusText.Text=$"{_current.Rows.Count:N0} report row{(_current.Rows.Count==1?"":"s")} • {_currentPeriod}";
            // Every successful run is logged, including the one from the constructor and each one
            // triggered by a selection change.
            AuditService.Log("VIEW","Report",_currentTitle,_currentPeriod);
        }
        catch(Exception ex){MessageBox.Show(ex.Message,"Reports",MessageBoxButton.OK,MessageBoxImage.Warning);}
    }

    /// <summary>
    /// Columns added by name only are string columns, so every figure is stored as formatted text
    /// and the grid sorts it as text.
    /// </summary>
    private static DataTable Table(params string[] cols){DataTable t=new();foreach(var c in cols)t.Columns.Add(c);return t;}
    /// <summary>
    /// Converts every value to its string form, with null stored as an empty string.
    /// </summary>
    private static void Add(DataTable t,params object[] vals)=>t.Rows.Add(vals.Select(v=>v?.ToString()??"").ToArray());
    /// <summary>
    /// Null and DBNull count as zero. Invariant culture makes string values with a "." decimal
    /// parse the same under any user locale.
    /// </summary>
    private static decimal D(object? v){if(v==null||v==DBNull.Value)return 0;return Convert.ToDecimal(v,System.Globalization.CultureInfo.InvariantCulture);}
    /// <summary>
    /// Amount and Balance hold the value after AccountClassificationService has signed it for the
    /// account type.
    /// </summary>
    private sealed record PnlAccount(string GL,string Name,string Type,decimal Amount);
    private sealed record BsAccount(string GL,string Name,string Type,decimal Balance);

    private static decimal OperatingProfitLoss(DateTime from,DateTime to)
    {
        using var q=ViewReadQueryService.Create("ReportsView.xaml.Q02");
        // Dates are passed to the queries as yyyy-MM-dd text.
        q.Parameters.AddWithValue("$f",from.ToString("yyyy-MM-dd"));
        q.Parameters.AddWithValue("$t",to.ToString("yyyy-MM-dd"));
        return D(q.ExecuteScalar());
    }
    /// <summary>
    /// Used by BalanceSheet for current fiscal-year earnings. The "Through" variant below covers
    /// everything up to a single date.
    /// </summary>
    private static decimal AccountingProfitLoss(DateTime from,DateTime to)
    {
        using var q=ViewReadQueryService.Create("ReportsView.xaml.Q03");
        q.Parameters.AddWithValue("$f",from.ToString("yyyy-MM-dd"));
        q.Parameters.AddWithValue("$t",to.ToString("yyyy-MM-dd"));
        return D(q.ExecuteScalar());
    }
    private static decimal AccountingProfitLossThrough(DateTime to)
    {
        using var q=ViewReadQueryService.Create("ReportsView.xaml.Q04");
        q.Parameters.AddWithValue("$t",to.ToString("yyyy-MM-dd"));
        return D(q.ExecuteScalar());
    }
    private static decimal ArOutstanding(DateTime asOf)
    {
        using var q=ViewReadQueryService.Create("ReportsView.xaml.Q05");
        q.Parameters.AddWithValue("$d",asOf.ToString("yyyy-MM-dd"));
        // A net credit balance is shown as $0.00, not as a negative outstanding amount.
        return Math.Max(0,D(q.ExecuteScalar()));
    }
    private static decimal ApOutstanding(DateTime asOf)
    {
        using var q=ViewReadQueryService.Create("ReportsView.xaml.Q06");
        q.Parameters.AddWithValue("$d",asOf.ToString("yyyy-MM-dd"));
        return Math.Max(0,D(q.ExecuteScalar()));
    }

    /// <summary>
    /// Reads per-account debit and credit totals, signs them by account type, and groups them into
    /// sections by exact Type text. Accounts whose type matches no section are read but never
    /// shown. Example: revenue 1000, COGS 400, expenses 300, other expense 50 and other income 20
    /// give gross 600, operating 300, net other -30 and net income 270.
    /// </summary>
    private static DataTable IncomeStatement(DateTime from,DateTime to)
    {
        var t=Table("GL","Account","Type","Amount");
        var rows=new List<PnlAccount>();
        using(var q=ViewReadQueryService.Create("ReportsView.xaml.Q17")){q.Parameters.AddWithValue("$f",from.ToString("yyyy-MM-dd"));q.Parameters.AddWithValue("$t",to.ToString("yyyy-MM-dd"));
        using var r=q.ExecuteReader();
        // Amounts smaller than half a tenth of a cent are treated as zero and left out.
        while(r.Read()){var type=r.GetString(2);var signed=AccountClassificationService.SignedAmount(type,D(r.GetValue(3)),D(r.GetValue(4)));if(Math.Abs(signed)>=.0005m)rows.Add(new PnlAccount(r.GetString(0),r.GetString(1),type,signed));}}
        // Writes a header row, the detail rows and a total row, and returns the unrounded sum so
        // the subtotals below use exact values.
        decimal AddSection(string title,string type)
        {
            Add(t,"",title,"","");decimal s=0;
            // GL codes sort as text, ignoring case, so "1000" comes before "200".
            foreach(var x in rows.Where(x=>x.Type==type).OrderBy(x=>x.GL,StringComparer.OrdinalIgnoreCase)){Add(t,x.GL,x.Name,x.Type,x.Amount.ToString("C2"));s+=x.Amount;}
            Add(t,"","TOTAL "+title,"",s.ToString("C2"));return s;
        }
        var revenue=AddSection("REVENUE","Revenue");
        var cogs=AddSection("DIRECT JOB COSTS","COGS");
        var gross=revenue-cogs;
        Add(t,"","GROSS PROFIT","",gross.ToString("C2"));
        var expense=AddSection("OPERATING EXPENSES","Expense");
        var operating=gross-expense;
        Add(t,"","OPERATING INCOME","",operating.ToString("C2"));
        var otherExpense=AddSection("OTHER EXPENSES","Other Expense");
        var otherIncome=AddSection("OTHER INCOME","Other Income");
        var otherNet=otherIncome-otherExpense;
        Add(t,"","NET OTHER INCOME / (EXPENSE)","",otherNet.ToString("C2"));
        Add(t,"","NET INCOME","",(operating+otherNet).ToString("C2"));
        return t;
    }
    /// <summary>
    /// Equity combines the equity accounts with computed earnings, because profit and loss that has
    /// not yet been closed into equity still has to balance assets. Example: assets 5000,
    /// liabilities 2000, equity accounts 1000, prior earnings 500 and current earnings 1500 give
    /// total equity 3000 and a balance check of 0.
    /// </summary>
    private static DataTable BalanceSheet(DateTime asOf)
    {
        var t=Table("GL","Account","Type","Balance");
        var rows=new List<BsAccount>();
        using(var q=ViewReadQueryService.Create("ReportsView.xaml.Q18")){q.Parameters.AddWithValue("$d",asOf.ToString("yyyy-MM-dd"));
        using var r=q.ExecuteReader();
        while(r.Read()){var type=r.GetString(2);var signed=AccountClassificationService.SignedAmount(type,D(r.GetValue(3)),D(r.GetValue(4)));if(Math.Abs(signed)>=.0005m)rows.Add(new BsAccount(r.GetString(0),r.GetString(1),type,signed));}}
        decimal AddBsSection(string title,string type)
        {
            Add(t,"",title,"","");decimal sum=0;
            foreach(var a in rows.Where(x=>x.Type==type).OrderBy(x=>x.GL,StringComparer.OrdinalIgnoreCase)){Add(t,a.GL,a.Name,a.Type,a.Balance.ToString("C2"));sum+=a.Balance;}
            Add(t,"","TOTAL "+title,"",sum.ToString("C2"));return sum;
        }
        var assets=AddBsSection("ASSETS","Asset");
        var liabilities=AddBsSection("LIABILITIES","Liability");
        Add(t,"","EQUITY","","");
        decimal equity=0;
        foreach(var a in rows.Where(x=>x.Type=="Equity").OrderBy(x=>x.GL,StringComparer.OrdinalIgnoreCase)){Add(t,a.GL,a.Name,a.Type,a.Balance.ToString("C2"));equity+=a.Balance;}
        // With a start month of 7 and an as-of date in March, the fiscal start is July 1 of the
        // prior year. Prior earnings then cover all profit and loss through June 30.
        var fiscalStart=FiscalYearStart(asOf);var priorEarnings=AccountingProfitLossThrough(fiscalStart.AddDays(-1));var currentEarnings=AccountingProfitLoss(fiscalStart,asOf);
        // Shown only when earlier years still carry profit and loss. The current-year line always
        // appears, even at zero.
        if(Math.Abs(priorEarnings)>=.0005m)Add(t,"","Prior Period Earnings (unclosed)","Equity",priorEarnings.ToString("C2"));
        Add(t,"","Current Fiscal Year Earnings (calculated)","Equity",currentEarnings.ToString("C2"));
        equity+=priorEarnings+currentEarnings;Add(t,"","TOTAL EQUITY","",equity.ToString("C2"));
        Add(t,"","TOTAL LIABILITIES + EQUITY","",(liabilities+equity).ToString("C2"));
        // Zero when the books balance. Any other value is the gap.
        Add(t,"","BALANCE CHECK","",(assets-liabilities-equity).ToString("C2"));return t;
    }

    /// <summary>
    /// Nets each account's debits minus credits. A positive result goes in the Debit column and a
    /// negative one in the Credit column, and near-zero accounts are skipped. DIFFERENCE is zero
    /// when the two totals agree.
    /// </summary>
    private static DataTable TrialBalance(DateTime asOf)
    {
        var t=Table("GL","Account","Debit Balance","Credit Balance");
        using var q=ViewReadQueryService.Create("ReportsView.xaml.Q07");q.Parameters.AddWithValue("$d",asOf.ToString("yyyy-MM-dd"));
        using var r=q.ExecuteReader();decimal debits=0;decimal credits=0;
        while(r.Read()){var balance=D(r.GetValue(2))-D(r.GetValue(3));if(Math.Abs(balance)<.0005m)continue;var debit=Math.Max(0,balance);var credit=Math.Max(0,-balance);
            Add(t,r.GetString(0),r.GetString(1),debit==0?"":debit.ToString("C2"),credit==0?"":credit.ToString("C2"));debits+=debit;credits+=credit;}
        Add(t,"","TOTAL",debits.ToString("C2"),credits.ToString("C2"));
        Add(t,"","DIFFERENCE","",(debits-credits).ToString("C2"));return t;
    }

    private static DataTable GlDetail(DateTime from,DateTime to)
    {
        var t=Table("Date","Ref","Source","GL","Account","Debit","Credit","Payee","Job","Memo");
        using var q=ViewReadQueryService.Create("ReportsView.xaml.Q08");q.Parameters.AddWithValue("$f",from.ToString("yyyy-MM-dd"));q.Parameters.AddWithValue("$t",to.ToString("yyyy-MM-dd"));
        // F blanks zero amounts, so each line shows only its debit or its credit side.
        using var r=q.ExecuteReader();while(r.Read())Add(t,DisplayDate(r.GetString(0)),r.GetString(1),r.GetString(2),r.GetString(3),r.GetString(4),F(D(r.GetValue(5))),F(D(r.GetValue(6))),r.GetString(7),r.GetString(8),r.GetString(9));return t;
    }
    /// <summary>
    /// Skips balances of 0.004 or less, which drops both sub-cent amounts and credit balances. Days
    /// past due is asOf minus the due date, never below zero. A due date that cannot be parsed
    /// counts as asOf, so the invoice lands in Current. Example: a due date 45 days before asOf
    /// goes in 31–60.
    /// </summary>
    private static DataTable ArAging(DateTime asOf)
    {
        var t=Table("Customer","Invoice #","Invoice Date","Due Date","Current","1–30","31–60","61–90","90+","Balance");
        using var q=ViewReadQueryService.Create("ReportsView.xaml.Q09");q.Parameters.AddWithValue("$d",asOf.ToString("yyyy-MM-dd"));
        using var r=q.ExecuteReader();decimal total=0;while(r.Read()){var bal=D(r.GetValue(4));if(bal<=.004m)continue;
            DateTime.TryParse(r.GetString(3),out var due);int days=Math.Max(0,(asOf-(due==default?asOf:due)).Days);decimal c=0,b30=0,b60=0,b90=0,b90p=0;if(days<=0)c=bal;else if(days<=30)b30=bal;else if(days<=60)b60=bal;else if(days<=90)b90=bal;else b90p=bal;
            Add(t,r.GetString(0),r.GetString(1),DisplayDate(r.GetString(2)),DisplayDate(r.GetString(3)),F(c),F(b30),F(b60),F(b90),F(b90p),bal.ToString("C2"));total+=bal;}
        Add(t,"TOTAL","","","","","","","","",total.ToString("C2"));return t;
    }
    /// <summary>
    /// Same bucketing as ArAging, applied to vendor bills. A change to one should be mirrored in
    /// the other.
    /// </summary>
    private static DataTable ApAging(DateTime asOf)
    {
        var t=Table("Vendor","Bill #","Bill Date","Due Date","Current","1–30","31–60","61–90","90+","Balance");
        using var q=ViewReadQueryService.Create("ReportsView.xaml.Q10");q.Parameters.AddWithValue("$d",asOf.ToString("yyyy-MM-dd"));
        using var r=q.ExecuteReader();decimal total=0;while(r.Read()){var bal=D(r.GetValue(4));if(bal<=.004m)continue;
            DateTime.TryParse(r.GetString(3),out var due);int days=Math.Max(0,(asOf-(due==default?asOf:due)).Days);decimal c=0,b30=0,b60=0,b90=0,b90p=0;if(days<=0)c=bal;else if(days<=30)b30=bal;else if(days<=60)b60=bal;else if(days<=90)b90=bal;else b90p=bal;
            Add(t,r.GetString(0),r.GetString(1),DisplayDate(r.GetString(2)),DisplayDate(r.GetString(3)),F(c),F(b30),F(b60),F(b90),F(b90p),bal.ToString("C2"));total+=bal;}
        Add(t,"TOTAL","","","","","","","","",total.ToString("C2"));return t;
    }

    private static DataTable JobProfitability(DateTime from,DateTime to)
    {
        if(!BusinessProfileService.UsesJobs)throw new InvalidOperationException("Job Profitability is not used for this business profile.");
        var t=Table("Job #","Date","Customer","Revenue","Actual Cost","Expected Open","Matched Actual","Variance","Current Profit","Projected Profit","Projected Margin %");
        var rows=JobProfitabilityService.Load(from,to);
        // The totals add up in double because the service rows expose double values.
        double revenue=0,cost=0,expected=0,matched=0,variance=0;
        foreach(var r in rows)
        {
            Add(t,r.JobNo,r.JobDate?.ToString("MM/dd/yyyy")??"",r.Customer,r.Revenue.ToString("C2"),r.DirectCost.ToString("C2"),r.OutstandingExpected.ToString("C2"),r.MatchedActual.ToString("C2"),r.Variance.ToString("C2"),r.Profit.ToString("C2"),r.ProjectedProfit.ToString("C2"),r.ProjectedMarginDisplay);
            revenue+=r.Revenue;cost+=r.DirectCost;expected+=r.OutstandingExpected;matched+=r.MatchedActual;variance+=r.Variance;
        }
        // Total profit and projected profit are recomputed from the summed columns, not added up
        // from each row's profit. Example: revenue 10000 and projected 2500 give 25.0%. Revenue
        // near zero shows 0.0% instead of dividing.
        double profit=revenue-cost;double projected=revenue-cost-expected;
        Add(t,"TOTAL","","",revenue.ToString("C2"),cost.ToString("C2"),expected.ToString("C2"),matched.ToString("C2"),variance.ToString("C2"),profit.ToString("C2"),projected.ToString("C2"),Math.Abs(revenue)<.005?"0.0%":(projected/revenue*100).ToString("0.0")+"%");
        return t;
    }
    private static DataTable QuickPay(DateTime from,DateTime to)
    {
        var t=Table("Date","Receipt #","Customer","Cash Received","Quick Pay Fee","Applied");
        using var q=ViewReadQueryService.Create("ReportsView.xaml.Q11");q.Parameters.AddWithValue("$f",from.ToString("yyyy-MM-dd"));q.Parameters.AddWithValue("$t",to.ToString("yyyy-MM-dd"));
        using var r=q.ExecuteReader();decimal total=0;while(r.Read()){var fee=D(r.GetValue(4));Add(t,DisplayDate(r.GetString(0)),r.GetString(1),r.GetString(2),D(r.GetValue(3)).ToString("C2"),fee.ToString("C2"),D(r.GetValue(5)).ToString("C2"));total+=fee;}
        // Only the fee column is totalled. Cash received and applied amounts have no total.
        Add(t,"","","TOTAL QUICK PAY FEES","",total.ToString("C2"),"");return t;
    }
    /// <summary>
    /// Builds an AssetRow per record so depreciation comes from its
    /// ScheduledAccumulatedDepreciation at the as-of date. A missing in-service date is treated as
    /// asOf. NBV is basis minus scheduled accumulated depreciation, never below zero.
    /// </summary>
    private static DataTable AssetSchedule(DateTime asOf)
    {
        var t=Table("Asset #","Description","Category","In Service","Basis","Accum Dep","NBV","Status");
        using var q=ViewReadQueryService.Create("ReportsView.xaml.Q12");q.Parameters.AddWithValue("$d",asOf.ToString("yyyy-MM-dd"));
        using var r=q.ExecuteReader();while(r.Read()){
            DateTime.TryParse(r.GetString(3),out var inService);
            var asset=new Models.AssetRow{AssetNo=r.GetString(0),Description=r.GetString(1),Category=r.GetString(2),InServiceDateValue=inService==default?asOf:inService,Basis=D(r.GetValue(4)),SalvageValue=D(r.GetValue(5)),UsefulLifeMonths=Convert.ToInt32(r.GetValue(6)),OpeningAccumulatedDepreciation=D(r.GetValue(7)),PostedAccumulatedDepreciation=D(r.GetValue(8)),Status=r.GetString(9)};
            var accum=asset.ScheduledAccumulatedDepreciation(asOf);
            var nbv=Math.Max(0,asset.Basis-accum);
            // An Active asset shows "Fully Depreciated" once its scheduled accumulation is within
            // 0.004 of a depreciable basis above 0.004. Otherwise the stored status is shown.
            var status=string.Equals(asset.Status,"Active",StringComparison.OrdinalIgnoreCase)&&asset.DepreciableBasis>.004m&&accum>=asset.DepreciableBasis-.004m?"Fully Depreciated":asset.Status;
            Add(t,asset.AssetNo,asset.Description,asset.Category,DisplayDate(r.GetString(3)),asset.Basis.ToString("C2"),accum.ToString("C2"),nbv.ToString("C2"),status);
        }
        return t;
    }
    private static DataTable DebtSchedule(DateTime asOf)
    {
        var t=Table("Lender","Asset","Original Principal","Principal Paid","Balance","Rate","Payment","Next Due","Status");
        using var q=ViewReadQueryService.Create("ReportsView.xaml.Q13");q.Parameters.AddWithValue("$d",asOf.ToString("yyyy-MM-dd"));
        using var r=q.ExecuteReader();while(r.Read()){
            // The next due date is the first due date (column 6) moved forward by the count in
            // column 8. For example, a count of 3 moves the 15th of January to the 15th of April.
            // A missing first due date is treated as asOf.
            var original=D(r.GetValue(2));var paid=D(r.GetValue(3));DateTime.TryParse(r.GetString(6),out var fd);int next=Convert.ToInt32(r.GetValue(8));var due=(fd==default?asOf:fd).AddMonths(next);
            // The balance is original minus paid, never below zero. The rate shows up to three
            // decimals, so 6.25 becomes "6.25%".
            Add(t,r.GetString(0),r.GetString(1),original.ToString("C2"),paid.ToString("C2"),Math.Max(0,original-paid).ToString("C2"),D(r.GetValue(4)).ToString("0.###")+"%",D(r.GetValue(5)).ToString("C2"),due.ToString("MM/dd/yyyy"),r.GetString(7));
        }
        return t;
    }
    private static DataTable ActualVsBudget(DateTime from,DateTime to)
    {
        var t=Table("GL","Account","Actual","Budget","Variance $","Variance %");
        using var glQ=ViewReadQueryService.Create("ReportsView.xaml.Q14");using var r=glQ.ExecuteReader();
        // The account list is read fully and its reader closed before any per-account query runs.
        var glRows=new List<(string gl,string name,string type)>();while(r.Read())glRows.Add((r.GetString(0),r.GetString(1),r.GetString(2)));r.Close();
        foreach(var gl in glRows)
        {
            using var actualQ=ViewReadQueryService.Create("ReportsView.xaml.Q15");actualQ.Parameters.AddWithValue("$g",gl.gl);actualQ.Parameters.AddWithValue("$f",from.ToString("yyyy-MM-dd"));actualQ.Parameters.AddWithValue("$t",to.ToString("yyyy-MM-dd"));
            using var ar=actualQ.ExecuteReader();ar.Read();decimal debit=D(ar.GetValue(0));decimal credit=D(ar.GetValue(1));decimal actual=AccountClassificationService.SignedAmount(gl.type,debit,credit);
            // Sums whole-month budgets for every calendar month from From's month through To's
            // month, even when the range starts or ends mid-month. A range from mid-January to
            // mid-March includes January, February and March.
            decimal budget=0;for(var m=new DateTime(from.Year,from.Month,1);m<=to;m=m.AddMonths(1)){using var bq=ViewReadQueryService.Create("ReportsView.xaml.Q16");bq.Parameters.AddWithValue("$y",m.Year);bq.Parameters.AddWithValue("$g",gl.gl);bq.Parameters.AddWithValue("$m",m.Month);budget+=D(bq.ExecuteScalar());}
            // Accounts with neither activity nor budget are left out.
            if(Math.Abs(actual)<.0005m&&Math.Abs(budget)<.0005m)continue;
            // Variance % is measured against the absolute budget. Actual 1200 against budget 1000
            // gives 200 and 20.0%. A zero budget shows 0.0%.
            decimal variance=actual-budget;decimal pct=budget==0?0:variance/Math.Abs(budget)*100;
            Add(t,gl.gl,gl.name,actual.ToString("C2"),budget.ToString("C2"),variance.ToString("C2"),pct.ToString("0.0")+"%");
        }
        return t;
    }

    /// <summary>
    /// Tax1099Service does every calculation. This method only formats each row.
    /// </summary>
    private static DataTable Tax1099YearEnd(int taxYear)
    {
        var t=Table("Payee","Legal / Tax Name","Form","Category","Tax Classification","W-9","TIN","Total Payments","Processor-Excluded","Reportable Payments","Threshold","1099 Required","Status");
        foreach(var row in Tax1099Service.BuildYearEnd(taxYear))
            Add(t,row.Payee,row.LegalTaxName,row.Form,row.Category,row.TaxClassification,row.W9Status,row.TinStatus,row.TotalPayments.ToString("C2"),row.ProcessorExcludedPayments.ToString("C2"),row.ReportablePayments.ToString("C2"),row.Threshold.ToString("C2"),row.Required,row.Status);
        return t;
    }

    private static DataTable YearEndHistory(DateTime asOf)
    {
        var t=Table("Fiscal Year","Status","Net Income / (Loss)","Closed At","Closed By","Reopened At","Year-End Report");
        // Only fiscal years ending on or before asOf are listed, newest first.
        foreach(var row in YearEndCloseService.History().Where(x=>x.FiscalYearEnd<=asOf).OrderByDescending(x=>x.FiscalYearEnd))
            Add(t,$"{row.FiscalYearStart:MM/dd/yyyy} – {row.FiscalYearEnd:MM/dd/yyyy}",row.Status,row.NetIncome.ToString("C2"),row.ClosedAt,row.ClosedBy,row.ReopenedAt,row.ReportPath);
        return t;
    }

    private static DateTime FiscalYearStart(DateTime asOf)
    {
        // A missing, non-numeric or out-of-range setting falls back to January. The year is the
        // previous one when asOf comes before the start month.
        int startMonth=int.TryParse(SettingsService.Get("FiscalYearStartMonth","1"),out var configuredMonth)&&configuredMonth is >=1 and <=12?configuredMonth:1;
        int startYear=asOf.Month>=startMonth?asOf.Year:asOf.Year-1;
        return new DateTime(startYear,startMonth,1);
    }

    /// <summary>
    /// Values under half a tenth of a cent display as blank.
    /// </summary>
    private static string F(decimal v)=>Math.Abs(v)<.0005m?"":v.ToString("C2");
    /// <summary>
    /// Text that cannot be parsed is returned as it is, and null becomes an empty string.
    /// </summary>
    private static string DisplayDate(string? s){if(!DateTime.TryParse(s,out var d))return s??"";return d.ToString("MM/dd/yyyy");}
    /// <summary>
    /// Runs a report first if none has run. Job Profitability is previewed as "Profitability
    /// Report" together with a dashboard snapshot for the last run's range. Setting Owner keeps the
    /// modal dialog tied to the hosting window.
    /// </summary>
    private void Preview_Click(object sender,RoutedEventArgs e){try{if(_current.Columns.Count==0)RunReport();ReportPreviewWindow preview;if(_currentTitle=="Job Profitability"){var snapshot=ProfitabilityDashboardService.Build(_currentFrom,_currentTo,Models.ProfitabilityPeriodPreset.Custom);preview=new ReportPreviewWindow("Profitability Report",_currentPeriod,_current,snapshot);}else preview=new ReportPreviewWindow(_currentTitle,_currentPeriod,_current);preview.Owner=Window.GetWindow(this);preview.ShowDialog();}catch(Exception ex){MessageBox.Show(ex.Message,"Preview Report",MessageBoxButton.OK,MessageBoxImage.Warning);}}
    /// <summary>
    /// Uses the same split as Preview: Job Profitability prints with a snapshot, and every other
    /// report prints the table as it is.
    /// </summary>
    private void Print_Click(object sender,RoutedEventArgs e){try{if(_currentTitle=="Job Profitability"){var snapshot=ProfitabilityDashboardService.Build(_currentFrom,_currentTo,Models.ProfitabilityPeriodPreset.Custom);ReportPrintService.PrintProfitability(_currentPeriod,_current,snapshot);}else ReportPrintService.Print(_currentTitle,_currentPeriod,_current);}catch(Exception ex){MessageBox.Show(ex.Message,"Print Report",MessageBoxButton.OK,MessageBoxImage.Warning);}}
    private void Export_Click(object sender,RoutedEventArgs e)
    {
        // Export needs the Reports edit permission. If it is denied, the method returns without
        // writing anything.
        if(!PermissionUiGuard.Allow(PermissionService.Code("Reports","Edit"),"export a report"))return;
        try{
            if(_current.Columns.Count==0)throw new InvalidOperationException("Run a report first.");
            // Characters that are not valid in file names become underscores, so "A/R Aging"
            // becomes "A_R Aging". The date in the name is the export day, not the report period.
            var safeName=new string(_currentTitle.Select(c=>Path.GetInvalidFileNameChars().Contains(c)?'_':c).ToArray());
            var dialog=new Microsoft.Win32.SaveFileDialog{Title="Export IxvoLor Report",Filter="CSV file|*.csv",FileName=$"{safeName}_{DateTime.Now:yyyyMMdd}.csv",InitialDirectory=AppPaths.ReportsDirectory};
            if(dialog.ShowDialog()!=true)return;

            var sb=new StringBuilder();
            // Writes the header row and then every row. Values are the formatted strings from the
            // grid, so currency symbols and separators are kept.
            sb.AppendLine(string.Join(",",_current.Columns.Cast<DataColumn>().Select(c=>Csv(c.ColumnName))));
            foreach(DataRow row in _current.Rows)sb.AppendLine(string.Join(",",row.ItemArray.Select(v=>Csv(v?.ToString()??""))));
            // WriteAllText replaces any existing file at the chosen path.
            File.WriteAllText(dialog.FileName,sb.ToString());
            AuditService.Log("EXPORT","Report",_currentTitle,dialog.FileName);
            MessageBox.Show("Report exported:\n"+dialog.FileName,"IxvoLor",MessageBoxButton.OK,MessageBoxImage.Information);
        }
        catch(Exception ex){MessageBox.Show(ex.Message,"Export Report",MessageBoxButton.OK,MessageBoxImage.Warning);}
    }
    /// <summary>
    /// Every field is quoted and embedded quotes are doubled, so commas, quotes and line breaks
    /// inside a value stay within one CSV field.
    /// </summary>
    private static string Csv(string s)=>"\""+s.Replace("\"","\"\"")+"\"";
}
