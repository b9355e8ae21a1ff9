/*
 * Prints a payment receipt for one customer payment. It reads the payment row and its invoice
 * applications from SQLite, then builds a WPF FlowDocument from top to bottom: the logo or company
 * name, the contact lines, a reversed banner when the status calls for one, a meta table, an
 * invoice table and a totals block. The helpers P, Cell, AddRow and AddAmountRow create the styled
 * paragraphs and table rows that Print appends in order. The document goes to the printer only
 * after the user confirms the print dialog, and only then is an audit entry written.
 */
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using IxvoLor.App.Data;
using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Services;

public static class ReceiptPrintService
{
    public static void Print(string paymentId)
    {
        using var conn=Database.Open();
        using var cmd=conn.CreateCommand();
        // Amounts are stored as integer minor units and divided by 100.0 in SQL, so 12345 is read
        // as 123.45. A null Status reads as 'Posted', so it never shows the reversed banner.
        cmd.CommandText="""
SELECT ReceiptNo,Date,Customer,Method,COALESCE(Reference,''),CashReceivedMinor/100.0,QuickPayFeeMinor/100.0,EfsFeeMinor/100.0,DiscountMinor/100.0,CreditUsedMinor/100.0,CustomerCreditMinor/100.0,AppliedMinor/100.0,BankGL,COALESCE(Status,'Posted')
FROM CustomerPayments WHERE Id=$id
""";
        cmd.Parameters.AddWithValue("$id",paymentId);
        using var r=cmd.ExecuteReader();
        // A missing payment id throws here, before any document is built or any dialog is shown.
        if(!r.Read()) throw new InvalidOperationException("The selected receipt could not be found.");

        string no=r.GetString(0),date=r.GetString(1),customer=r.GetString(2),method=r.GetString(3),reference=r.GetString(4);
        double cash=r.GetDouble(5),qpFee=r.GetDouble(6),efsFee=r.GetDouble(7),discount=r.GetDouble(8),credit=r.GetDouble(9),newCredit=r.GetDouble(10),applied=r.GetDouble(11);
        string bankGl=r.GetString(12),status=r.GetString(13);
        // The payment row has been copied into locals, so the reader is closed before the second
        // command runs on the same connection.
        r.Close();

        // This list stays empty when nothing has been applied. The invoice table then has only its
        // header row.
        var rows=new List<(string Invoice,double Amount)>();
        using(var inner=conn.CreateCommand())
        {
            inner.CommandText="""
SELECT i.InvoiceNo,pa.AmountMinor/100.0
FROM PaymentApplications pa JOIN Invoices i ON i.Id=pa.InvoiceId
WHERE pa.PaymentId=$id ORDER BY i.InvoiceNo
""";
            inner.Parameters.AddWithValue("$id",paymentId);
            using var rr=inner.ExecuteReader();
            while(rr.Read()) rows.Add((rr.GetString(0),rr.GetDouble(1)));
        }

        var navy=(Brush)new BrushConverter().ConvertFromString("#0F2744")!;
        var gold=(Brush)new BrushConverter().ConvertFromString("#DDAA3A")!;
        var muted=(Brush)new BrushConverter().ConvertFromString("#667587")!;
        var cardBorder=(Brush)new BrushConverter().ConvertFromString("#D8DEE7")!;

        // A column width this large keeps the document in a single column on screen. It is
        // replaced with the printable width just before printing.
        var doc=new FlowDocument
        {
            FontFamily=new FontFamily("Segoe UI"),
            FontSize=10.5,
            PagePadding=new Thickness(44),
            ColumnGap=0,
            ColumnWidth=1000
        };

        try
        {
            // Uses the configured logo when there is one and otherwise the bundled image.
            var logo=CompanyLogoService.LoadBitmap() ?? new BitmapImage(new Uri("pack://application:,,,/Assets/IxvoLor_logo_document_square.png"));
            var img=new System.Windows.Controls.Image{Source=logo,Width=210,MaxHeight=100,Stretch=Stretch.Uniform,HorizontalAlignment=System.Windows.HorizontalAlignment.Left};
            doc.Blocks.Add(new BlockUIContainer(img){Margin=new Thickness(0,0,0,8)});
        }
        catch
        {
            // If loading or placing the logo throws, a large bold company name takes the logo's
            // place. The smaller company line below is still added.
            doc.Blocks.Add(P(SettingsService.Get("Company","IxvoLor Company"),22,FontWeights.Bold,navy));
        }

        string company=SettingsService.Get("Company","IxvoLor Company");
        string address=SettingsService.Get("CompanyAddress","");
        string phone=SettingsService.Get("Phone","");
        string email=SettingsService.Get("Email","");
        doc.Blocks.Add(P(company,13,FontWeights.Bold,navy));
        if(!string.IsNullOrWhiteSpace(address)) doc.Blocks.Add(P(address,9.5,FontWeights.Normal,muted));
        // Only the non-blank values are joined. A phone with no email gives just the phone, and
        // when both are blank the line is skipped.
        string contact=string.Join("  •  ",new[]{phone,email}.Where(x=>!string.IsNullOrWhiteSpace(x)));
        if(contact.Length>0) doc.Blocks.Add(P(contact,9.5,FontWeights.Normal,muted));

        // An empty paragraph whose bottom border draws the gold rule.
        doc.Blocks.Add(new Paragraph{Margin=new Thickness(0,8,0,0),BorderBrush=gold,BorderThickness=new Thickness(0,0,0,2)});
        doc.Blocks.Add(P("PAYMENT RECEIPT",22,FontWeights.Bold,navy));
        // Case-insensitive, so "reversed" also shows the audit banner. Every other status prints a
        // normal receipt.
        if(string.Equals(status,"Reversed",StringComparison.OrdinalIgnoreCase))
            doc.Blocks.Add(new Paragraph(new Run("REVERSED RECEIPT — RETAINED FOR AUDIT HISTORY")){FontSize=13,FontWeight=FontWeights.Bold,Foreground=Brushes.White,Background=new SolidColorBrush(Color.FromRgb(165,59,43)),Padding=new Thickness(7),TextAlignment=TextAlignment.Center,Margin=new Thickness(0,5,0,5)});
        doc.Blocks.Add(P("Receipt # "+no,13,FontWeights.SemiBold,gold));

        var meta=new Table{CellSpacing=0,BorderBrush=cardBorder,BorderThickness=new Thickness(1),Margin=new Thickness(0,8,0,10)};
        meta.Columns.Add(new TableColumn(){Width=new GridLength(1,GridUnitType.Star)});
        meta.Columns.Add(new TableColumn(){Width=new GridLength(1,GridUnitType.Star)});
        var metaGroup=new TableRowGroup();
        AddRow(metaGroup,"Customer",customer,"Date",DisplayDate(date),navy,muted);
        AddRow(metaGroup,"Method",method,"Reference",reference,navy,muted);
        AddRow(metaGroup,"Deposit To",bankGl,"Applied to A/R",applied.ToString("C2"),navy,muted);
        meta.RowGroups.Add(metaGroup);
        doc.Blocks.Add(meta);

        doc.Blocks.Add(P("INVOICE APPLICATIONS",11,FontWeights.Bold,navy));
        var inv=new Table{CellSpacing=0,BorderBrush=cardBorder,BorderThickness=new Thickness(0,1,0,1)};
        inv.Columns.Add(new TableColumn(){Width=new GridLength(1,GridUnitType.Star)});
        inv.Columns.Add(new TableColumn(){Width=new GridLength(180)});
        var invGroup=new TableRowGroup();
        var hr=new TableRow();
        hr.Cells.Add(Cell("INVOICE #",FontWeights.Bold,navy,TextAlignment.Left));
        hr.Cells.Add(Cell("AMOUNT APPLIED",FontWeights.Bold,navy,TextAlignment.Right));
        invGroup.Rows.Add(hr);
        foreach(var item in rows)
        {
            var tr=new TableRow();
            tr.Cells.Add(Cell(item.Invoice,FontWeights.Normal,Brushes.Black,TextAlignment.Left));
            // C2 formats with the current culture's currency symbol and two decimals.
            tr.Cells.Add(Cell(item.Amount.ToString("C2"),FontWeights.Normal,Brushes.Black,TextAlignment.Right));
            invGroup.Rows.Add(tr);
        }
        inv.RowGroups.Add(invGroup);
        doc.Blocks.Add(inv);

        var totalsTable=new Table{CellSpacing=0,Margin=new Thickness(0,10,0,0)};
        totalsTable.Columns.Add(new TableColumn(){Width=new GridLength(1,GridUnitType.Star)});
        totalsTable.Columns.Add(new TableColumn(){Width=new GridLength(220)});
        var totalsGroup=new TableRowGroup();
        AddAmountRow(totalsGroup,"Cash Received",cash,navy);
        // Optional rows appear only above 0.004, so zero amounts and float noise are hidden while
        // 0.01 still shows. Cash Received and Applied to Invoices are always printed.
        if(qpFee>.004) AddAmountRow(totalsGroup,"Quick Pay Fee",qpFee,navy);
        if(efsFee>.004) AddAmountRow(totalsGroup,"EFS Fee",efsFee,navy);
        if(discount>.004) AddAmountRow(totalsGroup,"Discount",discount,navy);
        if(credit>.004) AddAmountRow(totalsGroup,"Customer Credit Used",credit,navy);
        if(newCredit>.004) AddAmountRow(totalsGroup,"New Customer Credit",newCredit,navy);
        AddAmountRow(totalsGroup,"Applied to Invoices",applied,navy,bold:true);
        totalsTable.RowGroups.Add(totalsGroup);
        doc.Blocks.Add(totalsTable);

        doc.Blocks.Add(new Paragraph(new Run("Thank you for your payment."))
        {
            FontSize=11,
            FontWeight=FontWeights.SemiBold,
            Foreground=navy,
            TextAlignment=TextAlignment.Center,
            Margin=new Thickness(0,18,0,0)
        });

        var dlg=new PrintDialog();
        // ShowDialog returns null or false when the user cancels, in which case nothing is printed
        // or logged.
        if(dlg.ShowDialog() == true)
        {
            // The page size comes from the chosen printer. Setting ColumnWidth to the full
            // printable width keeps each page in one column.
            doc.PageWidth=dlg.PrintableAreaWidth;
            doc.PageHeight=dlg.PrintableAreaHeight;
            doc.ColumnWidth=dlg.PrintableAreaWidth;
            dlg.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator,"Receipt "+no);
            // Logged after PrintDocument returns, so a throwing print call leaves no PRINT audit
            // entry.
            AuditService.Log("PRINT","Customer Payment",no,customer);
        }
    }

    private static Paragraph P(string text,double size,FontWeight weight,Brush brush)
        => new(new Run(text)){FontSize=size,FontWeight=weight,Foreground=brush,Margin=new Thickness(0,1,0,1)};

    /// <summary>
    /// Each cell draws a light grey bottom border, which forms the row separators of the invoice
    /// table.
    /// </summary>
    private static TableCell Cell(string text,FontWeight weight,Brush brush,TextAlignment align)
        => new(new Paragraph(new Run(text)){Margin=new Thickness(0),FontWeight=weight,Foreground=brush,TextAlignment=align})
        {
            Padding=new Thickness(7,5,7,5),
            BorderBrush=new SolidColorBrush(Color.FromRgb(230,233,238)),
            BorderThickness=new Thickness(0,0,0,1)
        };

    /// <summary>
    /// Builds one two-column meta row. Each cell holds a small uppercased label above its value,
    /// and a blank value prints as an em dash.
    /// </summary>
    private static void AddRow(TableRowGroup g,string l1,string v1,string l2,string v2,Brush navy,Brush muted)
    {
        var row=new TableRow();
        var left=new TableCell{Padding=new Thickness(8,6,8,6)};
        left.Blocks.Add(P(l1.ToUpperInvariant(),8,FontWeights.Bold,muted));
        left.Blocks.Add(P(string.IsNullOrWhiteSpace(v1)?"—":v1,10,FontWeights.SemiBold,navy));
        var right=new TableCell{Padding=new Thickness(8,6,8,6)};
        right.Blocks.Add(P(l2.ToUpperInvariant(),8,FontWeights.Bold,muted));
        right.Blocks.Add(P(string.IsNullOrWhiteSpace(v2)?"—":v2,10,FontWeights.SemiBold,navy));
        row.Cells.Add(left);
        row.Cells.Add(right);
        g.Rows.Add(row);
    }

    private static void AddAmountRow(TableRowGroup g,string label,double value,Brush navy,bool bold=false)
    {
        var row=new TableRow();
        // The empty first cell fills the star-width column and pushes the totals into the
        // right-hand 220-unit column.
        row.Cells.Add(new TableCell());
        var cell=new TableCell{Padding=new Thickness(4,3,0,3)};
        cell.Blocks.Add(new Paragraph(new Run($"{label}: {value:C2}")){Margin=new Thickness(0),TextAlignment=TextAlignment.Right,Foreground=navy,FontWeight=bold?FontWeights.Bold:FontWeights.Normal,FontSize=bold?12:10.5});
        row.Cells.Add(cell);
        g.Rows.Add(row);
    }

    /// <summary>
    /// Values that parse as dates are reformatted to month/day/year. Anything unparseable is shown
    /// exactly as stored.
    /// </summary>
    private static string DisplayDate(string value)
        => DateTime.TryParse(value,out var d)?d.ToString("MM/dd/yyyy"):value;
}
