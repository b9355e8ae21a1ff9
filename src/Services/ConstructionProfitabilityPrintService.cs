/*
 * Asks the user for a printer, builds a one-column flow document of a job's profitability
 * snapshot, prints it and then writes an audit entry. Print shows the dialog first and calls Build
 * only after the user confirms, then sizes the page from the chosen printer. Build stacks a title,
 * a four-column summary table and four detail tables. NewTable gives each table one row group with
 * a shaded header row, and the AddRow overloads append cells to that same group through Cell.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using IxvoLor.App.Models;
namespace IxvoLor.App.Services;
/// <summary>
/// Prints job profitability: revenue, actual cost, gross profit, cost mix,
/// SOV detail, vendor/cost detail and billing history.
/// No sensitive banking information is included.
/// </summary>
public static class ConstructionProfitabilityPrintService
{
    public static void Print(ConstructionProfitabilitySnapshot s,Window?owner=null)
    {
        // Cancelling or closing the dialog returns before anything is built, printed or audited.
        PrintDialog dialog=new();
        bool? ok=dialog.ShowDialog();
        if(ok!=true)return;
        FlowDocument doc=Build(s);
        doc.PageHeight=dialog.PrintableAreaHeight;
        doc.PageWidth=dialog.PrintableAreaWidth;
        doc.PagePadding=new Thickness(42);
        // Column width is the printable width minus both 42-unit paddings, with a floor of 400. A
        // printable width of 816 gives 732, and with a zero gap this keeps the text in a single
        // column.
        doc.ColumnGap=0;doc.ColumnWidth=Math.Max(400,dialog.PrintableAreaWidth-84);
        dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator,"Job "+s.JobNo+" Profitability");
        // Audit failures are swallowed, so a logging problem does not raise an error after the job
        // has already printed; amounts are formatted as currency in the current culture.
        try{AuditService.Log("PRINT","Construction Job Profitability",s.JobNo,$"{s.Customer}; revenue {s.RevenueBilled:C2}; cost {s.ActualCost:C2}; GP {s.JobGrossProfit:C2}");}catch{}
    }

    private static FlowDocument Build(ConstructionProfitabilitySnapshot s)
    {
        SolidColorBrush dark=new(Color.FromRgb(15,39,68));
        SolidColorBrush grey=new(Color.FromRgb(101,113,128));
        FlowDocument d=new(){FontFamily=new FontFamily("Segoe UI"),FontSize=9.5,Foreground=Brushes.Black};
        d.Blocks.Add(new Paragraph(new Run("CONSTRUCTION JOB COST & PROFITABILITY")){FontSize=18,FontWeight=FontWeights.Bold,Foreground=dark,Margin=new Thickness(0,0,0,2)});
        d.Blocks.Add(new Paragraph(new Run("Job "+s.JobNo+" • "+s.Customer)){Foreground=grey,Margin=new Thickness(0,0,0,12)});

        Table summary=new(){CellSpacing=0,Margin=new Thickness(0,0,0,14)};
        for(int i=0;i<4;i++)summary.Columns.Add(new TableColumn());
        TableRowGroup g=new();summary.RowGroups.Add(g);
        AddSummaryRow(g,"Revised Contract",s.RevisedContract,"Revenue Billed",s.RevenueBilled);
        AddSummaryRow(g,"Customer Paid",s.Paid,"A/R Outstanding",s.ArOutstanding);
        AddSummaryRow(g,"Estimated Cost",s.EstimatedCost,"Actual Cost",s.ActualCost);
        // Margins arrive as percent values and are divided by 100 because the P1 format multiplies
        // by 100, so a JobMargin of 23.4 prints as 23.4 percent.
        AddSummaryRow(g,"Job Gross Profit",s.JobGrossProfit,"Job Margin",s.JobMargin/100,true);
        AddSummaryRow(g,"Projected Gross Profit",s.ProjectedGrossProfit,"Projected Margin",s.ProjectedMargin/100,true);
        d.Blocks.Add(summary);

        d.Blocks.Add(Heading("ACTUAL DIRECT COST BREAKDOWN",dark));
        Table costs=NewTable("Cost Type","Actual Cost");
        foreach(var c in s.CostBuckets)AddRow(costs,c.CostType,c.Amount.ToString("C2"));
        AddRow(costs,"TOTAL DIRECT COST",s.ActualCost.ToString("C2"),true);
        d.Blocks.Add(costs);

        d.Blocks.Add(Heading("SCHEDULE OF VALUES / PROFITABILITY",dark));
        Table sov=NewTable("#","SOV / Category","Scheduled Revenue","Revenue Billed","Estimated Cost","Actual Cost","Profit to Date","Margin");
        // A line with a blank description shows only its category. MarginPercent is printed with a
        // literal percent sign, so it is used here unscaled, unlike the summary margins.
        foreach(var r in s.SovLines)AddRow(sov,r.LineNo.ToString(),string.IsNullOrWhiteSpace(r.Description)?r.Category:r.Category+" / "+r.Description,
            r.ScheduledRevenue.ToString("C2"),r.RevenueBilled.ToString("C2"),r.EstimatedCost.ToString("C2"),r.ActualCost.ToString("C2"),r.ProfitToDate.ToString("C2"),$"{r.MarginPercent:0.0}%");
        d.Blocks.Add(sov);

        d.Blocks.Add(Heading("VENDOR / COST DETAIL",dark));
        Table detail=NewTable("Date","Vendor / Payee","Source","Cost Type","SOV / Category","Description","Amount");
        foreach(var v in s.VendorDetails)AddRow(detail,v.Date.ToString("MM/dd/yyyy"),v.Vendor,v.Source,v.CostType,v.SovCategory,v.Description,v.Amount.ToString("C2"));
        // A placeholder row keeps the section from printing as a bare header when there is no cost
        // detail.
        if(s.VendorDetails.Count==0)AddRow(detail,"","No direct job cost detail posted.","","","","");
        d.Blocks.Add(detail);

        d.Blocks.Add(Heading("BILLING HISTORY",dark));
        Table inv=NewTable("Date","Invoice #","Billed","Paid","A/R Balance");
        foreach(var i in s.Invoices)AddRow(inv,i.Date.ToString("MM/dd/yyyy"),i.InvoiceNo,i.Amount.ToString("C2"),i.Paid.ToString("C2"),i.Balance.ToString("C2"));
        d.Blocks.Add(inv);
        // The footer stamps the local time of printing in the short general date format.
        d.Blocks.Add(new Paragraph(new Run($"Generated by IxvoLor {AppVersion.Current} • {DateTime.Now:g}")){FontSize=8,Foreground=grey,TextAlignment=TextAlignment.Right,Margin=new Thickness(0,14,0,0)});
        return d;
    }
    private static Paragraph Heading(string text,Brush brush)=>new(new Run(text)){FontWeight=FontWeights.Bold,FontSize=11.5,Foreground=brush,Margin=new Thickness(0,12,0,5)};
    private static Table NewTable(params string[] headers)
    {
        Table t=new(){CellSpacing=0,Margin=new Thickness(0,0,0,8)};
        foreach(var h in headers)t.Columns.Add(new TableColumn());
        TableRowGroup g=new();t.RowGroups.Add(g);
        TableRow header=new(){Background=new SolidColorBrush(Color.FromRgb(238,242,247))};
        foreach(var h in headers)header.Cells.Add(Cell(h,true));
        g.Rows.Add(header);
        return t;
    }
    private static void AddRow(Table t,params string[] values)=>AddRow(t,values,false);
    private static void AddRow(Table t,string[] values,bool bold)
    {
        TableRow row=new();
        foreach(var v in values)row.Cells.Add(Cell(v,bold));
        // Rows go into the first row group, the one NewTable created under the header, so this
        // works only on tables that already have a row group.
        t.RowGroups[0].Rows.Add(row);
    }
    /// <summary>
    /// Two-value rows can be bolded, which the cost table uses for its total line.
    /// </summary>
    private static void AddRow(Table t,string a,string b,bool bold=false)=>AddRow(t,new[]{a,b},bold);
    private static void AddRow(Table t,string a,string b,string c,string d,string e,string f,string g)=>AddRow(t,new[]{a,b,c,d,e,f,g},false);
    private static void AddRow(Table t,string a,string b,string c,string d,string e)=>AddRow(t,new[]{a,b,c,d,e},false);
    private static void AddRow(Table t,string a,string b,string c,string d,string e,string f,string g,string h)=>AddRow(t,new[]{a,b,c,d,e,f,g,h},false);
    /// <summary>
    /// Each cell draws only a half-unit bottom border, giving a light rule between rows rather than
    /// a full grid.
    /// </summary>
    private static TableCell Cell(string text,bool bold)=>new(new Paragraph(new Run(text)){Margin=new Thickness(3,2,3,2),FontWeight=bold?FontWeights.SemiBold:FontWeights.Normal})
    {BorderBrush=new SolidColorBrush(Color.FromRgb(216,222,231)),BorderThickness=new Thickness(0,0,0,.5),Padding=new Thickness(2)};
    /// <summary>
    /// The left value is always currency; percentRight switches only the right value to one-decimal
    /// percent.
    /// </summary>
    private static void AddSummaryRow(TableRowGroup g,string l1,double v1,string l2,double v2,bool percentRight=false)
    {
        TableRow r=new();
        r.Cells.Add(Cell(l1,true));
        r.Cells.Add(Cell(v1.ToString("C2"),false));
        r.Cells.Add(Cell(l2,true));
        r.Cells.Add(Cell(percentRight?v2.ToString("P1"):v2.ToString("C2"),false));
        g.Rows.Add(r);
    }
}
