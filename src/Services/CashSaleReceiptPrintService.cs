/*
 * Builds and prints a receipt for one posted cash sale. Print reads the sale header and then its
 * item lines from the database, then assembles a WPF FlowDocument from top to bottom: logo,
 * company details, an info table, an item table, totals and a closing line. The private helpers
 * give paragraphs, cells and rows a shared style. The document is sized to the printer only after
 * the print dialog is accepted, and the audit entry is written only when printing goes ahead.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;

namespace IxvoLor.App.Services;

public static class CashSaleReceiptPrintService
{
    public static void Print(string saleId)
    {
        using var c = Database.Open();
        using var cmd=c.CreateCommand();
        // Only rows with Status 'Posted' match, so any other status ends in the exception below.
        // Amounts are stored in minor units and divided by 100.0 to get a floating result, so
        // TotalMinor 12345 becomes 123.45. A null customer prints as 'Walk-In Customer', and a
        // null tax rate prints as 0.
        cmd.CommandText="SELECT ReceiptNo,Date,COALESCE(Customer,'Walk-In Customer'),Method,SubtotalMinor/100.0,SalesTaxMinor/100.0,TotalMinor/100.0,AmountReceivedMinor/100.0,ChangeDueMinor/100.0,COALESCE(PaymentGL,''),COALESCE(TaxRate,0)\nFROM CashSales WHERE Id=$id AND Status='Posted'";
        cmd.Parameters.AddWithValue("$id",saleId);
        using var r=cmd.ExecuteReader();
        if(!r.Read())throw new InvalidOperationException("The selected cash sale receipt could not be found.");
        string number=r.GetString(0),date=r.GetString(1),customer=r.GetString(2),method=r.GetString(3),payment=r.GetString(9); double subtotal=r.GetDouble(4),tax=r.GetDouble(5),total=r.GetDouble(6),received=r.GetDouble(7),change=r.GetDouble(8),taxRate=r.GetDouble(10);
        // The header reader is closed before the second command runs on the same connection. Lines
        // come back in LineNo order, and a line counts as taxable only when the stored value is
        // exactly 1.
        r.Close(); var lines=new List<Line>(); using(var l=c.CreateCommand()){l.CommandText="SELECT COALESCE(ItemCode,''),Description,Qty,COALESCE(Unit,''),RateMinor/100.0,AmountMinor/100.0,Taxable FROM CashSaleLines WHERE SaleId=$id ORDER BY LineNo";l.Parameters.AddWithValue("$id",saleId);using var lr=l.ExecuteReader();while(lr.Read())lines.Add(new(lr.GetString(0),lr.GetString(1),lr.GetDouble(2),lr.GetString(3),lr.GetDouble(4),lr.GetDouble(5),lr.GetInt32(6)==1));}
        var navy=(Brush)new BrushConverter().ConvertFromString("#0F2744")!; var gold=(Brush)new BrushConverter().ConvertFromString("#DDAA3A")!; var muted=(Brush)new BrushConverter().ConvertFromString("#667587")!; var rule=(Brush)new BrushConverter().ConvertFromString("#D8DEE7")!;
        // A ColumnWidth far wider than the page keeps the content in one column. It is reset to
        // the printable width at print time.
        var doc=new FlowDocument{FontFamily=new FontFamily("Segoe UI"),FontSize=10.5,PagePadding=new Thickness(44),ColumnGap=0,ColumnWidth=1000};
        // The stored company logo is used first, and the bundled image is the fallback. The empty
        // catch means any failure to load the image drops the logo, and the rest of the receipt
        // still prints.
        try{var logo=CompanyLogoService.LoadBitmap()??new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/IxvoLor_logo_document_square.png"));doc.Blocks.Add(new BlockUIContainer(new System.Windows.Controls.Image{Source=logo,Width=210,MaxHeight=100,Stretch=Stretch.Uniform,HorizontalAlignment=HorizontalAlignment.Left}){Margin=new Thickness(0,0,0,8)});}catch{}
        var company=SettingsService.Get("Company","IxvoLor Company");var address=SettingsService.Get("CompanyAddress","");var phone=SettingsService.Get("Phone","");var email=SettingsService.Get("Email","");
        // Blank phone or email values are filtered out before joining. Only an email gives the
        // email alone with no separator, and if both are blank the contact line is omitted.
        doc.Blocks.Add(P(company,13,FontWeights.Bold,navy)); if(!string.IsNullOrWhiteSpace(address))doc.Blocks.Add(P(address,9.5,FontWeights.Normal,muted)); var contact=string.Join("  •  ",new[]{phone,email}.Where(x=>!string.IsNullOrWhiteSpace(x))); if(contact.Length>0)doc.Blocks.Add(P(contact,9.5,FontWeights.Normal,muted));
        // This empty paragraph only exists to draw its two-unit gold bottom border as a divider
        // rule.
        doc.Blocks.Add(new Paragraph{Margin=new Thickness(0,8,0,0),BorderBrush=gold,BorderThickness=new Thickness(0,0,0,2)});
        doc.Blocks.Add(P("SALES RECEIPT",22,FontWeights.Bold,navy));doc.Blocks.Add(P("Receipt # "+number,13,FontWeights.SemiBold,gold));
        var info=new Table{CellSpacing=0,BorderBrush=rule,BorderThickness=new Thickness(1),Margin=new Thickness(0,8,0,12)};info.Columns.Add(new TableColumn{Width=new GridLength(1,GridUnitType.Star)});info.Columns.Add(new TableColumn{Width=new GridLength(1,GridUnitType.Star)});var ig=new TableRowGroup();AddInfoRow(ig,"Date",DisplayDate(date),"Customer",customer,navy,muted);AddInfoRow(ig,"Payment",method,"Account",payment,navy,muted);info.RowGroups.Add(ig);doc.Blocks.Add(info);
        // The item, qty, price and amount columns have fixed widths, and the description column
        // takes the remaining width. The header row and the item rows share one row group.
        var items=new Table{CellSpacing=0,BorderBrush=rule,BorderThickness=new Thickness(0,1,0,1)};items.Columns.Add(new TableColumn{Width=new GridLength(90)});items.Columns.Add(new TableColumn{Width=new GridLength(1,GridUnitType.Star)});items.Columns.Add(new TableColumn{Width=new GridLength(75)});items.Columns.Add(new TableColumn{Width=new GridLength(95)});items.Columns.Add(new TableColumn{Width=new GridLength(105)});var head=new TableRowGroup();var hr=new TableRow();foreach(var h in new[]{("ITEM",TextAlignment.Left),("DESCRIPTION",TextAlignment.Left),("QTY",TextAlignment.Right),("PRICE",TextAlignment.Right),("AMOUNT",TextAlignment.Right)}) hr.Cells.Add(Cell(h.Item1,FontWeights.Bold,navy,h.Item2));head.Rows.Add(hr);
        // A trailing " *" marks taxable lines and pairs with the footnote added below. Qty format
        // 0.## prints 3 as "3" and 2.5 as "2.5". C2 follows the current culture's currency format.
        foreach(var line in lines){var row=new TableRow();row.Cells.Add(Cell(line.Code,FontWeights.Normal,Brushes.Black,TextAlignment.Left));row.Cells.Add(Cell(line.Description+(line.Taxable?" *":""),FontWeights.Normal,Brushes.Black,TextAlignment.Left));row.Cells.Add(Cell(line.Qty.ToString("0.##"),FontWeights.Normal,Brushes.Black,TextAlignment.Right));row.Cells.Add(Cell(line.Rate.ToString("C2"),FontWeights.Normal,Brushes.Black,TextAlignment.Right));row.Cells.Add(Cell(line.Amount.ToString("C2"),FontWeights.Normal,Brushes.Black,TextAlignment.Right));head.Rows.Add(row);}items.RowGroups.Add(head);doc.Blocks.Add(items);
        // The tax row appears only above 0.004, so a tax that would display as 0.00 is hidden. The
        // Change row needs an exact, case-sensitive match on "Cash".
        var totals=new Table{CellSpacing=0,Margin=new Thickness(0,10,0,0)};totals.Columns.Add(new TableColumn{Width=new GridLength(1,GridUnitType.Star)});totals.Columns.Add(new TableColumn{Width=new GridLength(230)});var tg=new TableRowGroup();AddAmount(tg,"Subtotal",subtotal,navy);if(tax>0.004)AddAmount(tg,$"Sales Tax ({taxRate:0.###}%)",tax,navy);AddAmount(tg,"TOTAL",total,navy,true);AddAmount(tg,"Amount Received",received,navy);if(method=="Cash")AddAmount(tg,"Change",change,navy,true);totals.RowGroups.Add(tg);doc.Blocks.Add(totals);
        if(lines.Any(x=>x.Taxable))doc.Blocks.Add(P("* Taxable item",8.5,FontWeights.Normal,muted));
        doc.Blocks.Add(new Paragraph(new Run("Thank you for your business.")){FontSize=11,FontWeight=FontWeights.SemiBold,Foreground=navy,TextAlignment=TextAlignment.Center,Margin=new Thickness(0,18,0,0)});
        // If the dialog is cancelled, nothing is printed and no audit entry is written.
        var dialog=new System.Windows.Controls.PrintDialog();if(dialog.ShowDialog()==true){doc.PageWidth=dialog.PrintableAreaWidth;doc.PageHeight=dialog.PrintableAreaHeight;doc.ColumnWidth=dialog.PrintableAreaWidth;dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator,"Sales Receipt "+number);AuditService.Log("PRINT","Cash Sale Receipt",number,customer);}
    }
    private static Paragraph P(string text,double size,FontWeight weight,Brush brush)=>new(new Run(text)){FontSize=size,FontWeight=weight,Foreground=brush,Margin=new Thickness(0,1,0,1)};
    /// <summary>
    /// Each cell's light bottom border serves as the separator between rows.
    /// </summary>
    private static TableCell Cell(string text,FontWeight weight,Brush brush,TextAlignment align)=>new(new Paragraph(new Run(text)){Margin=new Thickness(0),FontWeight=weight,Foreground=brush,TextAlignment=align}){Padding=new Thickness(7,5,7,5),BorderBrush=new SolidColorBrush(Color.FromRgb(230,233,238)),BorderThickness=new Thickness(0,0,0,1)};
    /// <summary>
    /// Each of the two cells stacks a small uppercase label above its value.
    /// </summary>
    private static void AddInfoRow(TableRowGroup g,string l1,string v1,string l2,string v2,Brush navy,Brush muted){var row=new TableRow();var c1=new TableCell{Padding=new Thickness(8,6,8,6)};c1.Blocks.Add(P(l1.ToUpperInvariant(),8,FontWeights.Bold,muted));c1.Blocks.Add(P(v1,10,FontWeights.SemiBold,navy));var c2=new TableCell{Padding=new Thickness(8,6,8,6)};c2.Blocks.Add(P(l2.ToUpperInvariant(),8,FontWeights.Bold,muted));c2.Blocks.Add(P(v2,10,FontWeights.SemiBold,navy));row.Cells.Add(c1);row.Cells.Add(c2);g.Rows.Add(row);}
    /// <summary>
    /// The empty first cell fills the star column, which pushes the right-aligned label and amount
    /// into the fixed 230-wide column. Rows passed bold=true print at 12 instead of 10.5.
    /// </summary>
    private static void AddAmount(TableRowGroup g,string label,double value,Brush navy,bool bold=false){var r=new TableRow();r.Cells.Add(new TableCell());var c=new TableCell{Padding=new Thickness(4,3,0,3)};c.Blocks.Add(new Paragraph(new Run($"{label}: {value:C2}")){Margin=new Thickness(0),TextAlignment=TextAlignment.Right,Foreground=navy,FontWeight=bold?FontWeights.Bold:FontWeights.Normal,FontSize=bold?12:10.5});r.Cells.Add(c);g.Rows.Add(r);}
    /// <summary>
    /// The date is parsed with the current culture. A stored value that does not parse is printed
    /// unchanged instead of failing.
    /// </summary>
    private static string DisplayDate(string value)=>DateTime.TryParse(value,out var d)?d.ToString("MM/dd/yyyy h:mm tt"):value;
    private sealed record Line(string Code,string Description,double Qty,string Unit,double Rate,double Amount,bool Taxable);
}
