/*
 * Prints vendor, banking and payroll checks, payroll pay stubs and a sample check as one-page WPF
 * fixed documents. Each print path first demands the needed permission (payroll also calls
 * PayrollService.DemandUnlocked) and then loads one record with a loader that builds a
 * BusinessCheckModel and throws for records that can't be printed. Check paths then count earlier
 * PRINT/REPRINT audit rows to decide whether to ask about a reprint and whether to mark the page.
 * The page is sized from the printer dialog and printed, and an audit event is written afterwards.
 * A check page splits into three equal rows: the check sits in one row chosen by saved settings,
 * and two stubs fill the other rows.
 */
using System.Linq;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;
using IxvoLor.App.Models;
using IxvoLor.App.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Markup;

namespace IxvoLor.App.Services;

public static class BusinessCheckPrintService
{
    public static void PrintVendorPayment(string paymentId)
    {
        PermissionService.Demand(PermissionService.Code("AP","Post"),"print or reprint a vendor check");
        var m=LoadVendorPayment(paymentId);
        // The area compared here is the same literal logged below as "Vendor Check", so the
        // prior-print count and the audit entry refer to the same area.
        if(!string.Equals(m.SourceArea,"Vendor Check",StringComparison.Ordinal))throw new InvalidOperationException("The selected payment is not a printable vendor check.");
        // Counts audit rows for this area and record whose action is PRINT or REPRINT, the same
        // action names passed to AuditService.Log at the end of this method.
        int previousPrints=GetPriorPrintCount(m.SourceArea,m.SourceId);
        if(previousPrints>0){
            // The suffix makes the wording plural: 1 gives "1 time" and 3 gives "3 times". Any
            // answer other than Yes ends the method without printing or logging.
            var ans=MessageBox.Show($"Check {m.CheckNumber} has already been printed {previousPrints:N0} time{(previousPrints==1?"":"s")}.\n\nReprint the same posted check without creating another payment?","Reprint Vendor Check",MessageBoxButton.YesNo,MessageBoxImage.Warning);
            if(ans!=MessageBoxResult.Yes)return;
        }
        var dialog=new PrintDialog();
        // ShowDialog returns a nullable bool, so only an explicit true goes on. Cancel or closing
        // the dialog returns before anything is built or logged.
        if(dialog.ShowDialog()!=true)return;
        // The printable area comes from the chosen printer. BuildDocument falls back to a fixed
        // page size when either dimension is 100 or less.
        var doc=BuildDocument(m,dialog.PrintableAreaWidth,dialog.PrintableAreaHeight,previousPrints>0);
        dialog.PrintDocument(doc.DocumentPaginator,"Vendor Check "+m.CheckNumber);
        // Logging runs only after PrintDocument returns, so an exception while printing leaves no
        // audit entry. The action is REPRINT whenever an earlier print was counted.
        AuditService.Log(previousPrints>0?"REPRINT":"PRINT","Vendor Check",m.SourceId,$"Check {m.CheckNumber}; {m.Payee}; {m.Amount:C2}; {m.PaidFromDisplay}");
    }
    public static void PrintBankingEntry(string entryId)
    {
        // There is no area check like the vendor one. LoadBankingEntry itself limits the lookup to
        // Banking-source entries with payment type Check.
        PermissionService.Demand(PermissionService.Code("Banking","Post"),"print or reprint a manual banking check");
        var m=LoadBankingEntry(entryId);
        int previousPrints=GetPriorPrintCount(m.SourceArea,m.SourceId);
        if(previousPrints>0){
            var ans=MessageBox.Show($"Check {m.CheckNumber} has already been printed {previousPrints:N0} time{(previousPrints==1?"":"s")}.\n\nReprint the same posted manual check without creating another banking transaction?","Reprint Banking Check",MessageBoxButton.YesNo,MessageBoxImage.Warning);
            if(ans!=MessageBoxResult.Yes)return;
        }
        var dialog=new PrintDialog();
        if(dialog.ShowDialog()!=true)return;
        var doc=BuildDocument(m,dialog.PrintableAreaWidth,dialog.PrintableAreaHeight,previousPrints>0);
        dialog.PrintDocument(doc.DocumentPaginator,"Banking Check "+m.CheckNumber);
        AuditService.Log(previousPrints>0?"REPRINT":"PRINT","Banking Check",m.SourceId,$"Check {m.CheckNumber}; {m.Payee}; {m.Amount:C2}; {m.PaidFromDisplay}");
    }
    public static void PrintPayrollEntry(string payrollEntryId)
    {
        // The unlocked check runs before the permission demand, so a locked payroll blocks
        // printing even for users who have Post rights.
        PayrollService.DemandUnlocked();
        PermissionService.Demand(PermissionService.Code("Payroll","Post"),"print or reprint a payroll check");
        // Passing true makes the loader require a Posted run and a check number.
        var m=LoadPayrollEntry(payrollEntryId,true);
        int previousPrints=GetPriorPrintCount(m.SourceArea,m.SourceId);
        if(previousPrints>0){
            var ans=MessageBox.Show($"Payroll check {m.CheckNumber} has already been printed {previousPrints:N0} time{(previousPrints==1?"":"s")}.\n\nReprint the same posted payroll check without creating another payroll posting?","Reprint Payroll Check",MessageBoxButton.YesNo,MessageBoxImage.Warning);
            if(ans!=MessageBoxResult.Yes)return;
        }
        var dialog=new PrintDialog();
        if(dialog.ShowDialog()!=true)return;
        var doc=BuildDocument(m,dialog.PrintableAreaWidth,dialog.PrintableAreaHeight,previousPrints>0);
        dialog.PrintDocument(doc.DocumentPaginator,"Payroll Check "+m.CheckNumber);
        AuditService.Log(previousPrints>0?"REPRINT":"PRINT","Payroll Check",m.SourceId,$"Check {m.CheckNumber}; {m.Payee}; {m.Amount:C2}; {m.PaidFromDisplay}");
    }
    public static void PrintPayrollPayStub(string payrollEntryId)
    {
        PayrollService.DemandUnlocked();
        // A pay stub needs only View rights and uses the non-negotiable load, so entries with no
        // check number can still be printed. There is no reprint prompt, and the action is always
        // logged as PRINT.
        PermissionService.Demand(PermissionService.Code("Payroll","View"),"print a payroll pay stub");
        var m=LoadPayrollEntry(payrollEntryId,false);
        var dialog=new PrintDialog();
        if(dialog.ShowDialog()!=true)return;
        var doc=BuildPayrollStubDocument(m,dialog.PrintableAreaWidth,dialog.PrintableAreaHeight);
        dialog.PrintDocument(doc.DocumentPaginator,"Payroll Pay Stub - "+m.Payee);
        AuditService.Log("PRINT","Payroll Pay Stub",m.SourceId,$"{m.Payee}; {m.CheckDate:MM/dd/yyyy}; {m.Amount:C2}; {m.PaidFromDisplay}");
    }

    /// <summary>
    /// Prints a check page from fixed sample data so the position and offset settings can be
    /// checked on paper. It has no permission demand, no database access and no audit entry.
    /// </summary>
    public static void PrintTestPage()
    {
        var dialog=new PrintDialog();
        if(dialog.ShowDialog()!=true)return;
        var remittance=new[]{new BusinessCheckRemittanceLine("TEST",DateTime.Today,1234.56)};
        // The single remittance line carries the same amount as the check, so the stubs total
        // matches the face amount.
        var doc=BuildDocument(new BusinessCheckModel("TEST","Check Test","1001",DateTime.Today,"TEST PAYEE","123 Main Street","Stockton, CA 95202",1234.56,"CHECK ALIGNMENT TEST","1000 - Checking",remittance,"DOCUMENT","REMITTANCE"),dialog.PrintableAreaWidth,dialog.PrintableAreaHeight,false);
        dialog.PrintDocument(doc.DocumentPaginator,"IxvoLor Check Alignment Test");
    }

    /// <summary>Testable wrapper around the production check amount formatter.</summary>
    public static string AmountInWordsForTests(double amount) => AmountInWords(amount);

    /// <summary>
    /// Reads one manual Banking journal entry and the single journal line picked by account kind:
    /// Checking first, then Savings, then anything else (LIMIT 1). The amount is that line's credit
    /// in minor units divided by 100, so 12345 gives 123.45. The payee address comes from a contact
    /// whose name equals the entry's payee.
    /// </summary>
    private static BusinessCheckModel LoadBankingEntry(string entryId)
    {
        using var c=Database.Open();using var cmd=c.CreateCommand();
        cmd.CommandText="""
SELECT e.Date,COALESCE(e.Ref,''),COALESCE(e.Payee,''),COALESCE(e.Memo,''),COALESCE(e.Status,'Posted'),COALESCE(e.PaymentMethod,''),
 f.GL,COALESCE(NULLIF(f.DisplayName,''),a.Name,f.GL),COALESCE(l.CreditMinor,0)/100.0,COALESCE(ct.Address1,''),COALESCE(ct.City,''),COALESCE(ct.State,''),COALESCE(ct.Zip,'')
FROM JournalEntries e JOIN JournalLines l ON l.EntryId=e.Id JOIN FinancialAccounts f ON f.GL=l.GL LEFT JOIN Accounts a ON a.Number=f.GL LEFT JOIN Contacts ct ON ct.Name=e.Payee
WHERE e.Id=$id AND e.Source='Banking' ORDER BY CASE f.Kind WHEN 'Checking' THEN 1 WHEN 'Savings' THEN 2 ELSE 3 END LIMIT 1
""";
        cmd.Parameters.AddWithValue("$id",entryId);
        // A missing row also covers entries whose Source is not Banking and entries with no line
        // in a financial account.
        using var r=cmd.ExecuteReader();if(!r.Read())throw new InvalidOperationException("The selected manual banking transaction could not be found.");
        // An unparseable date leaves the default value, which the model then replaces with today's
        // date.
        DateTime.TryParse(r.GetString(0),out var d);
        string r0=r.GetString(1),r1=r.GetString(2),r2=r.GetString(3),reversed=r.GetString(4),payment=r.GetString(5);
        // A blank payment type is inferred: a reference means Check, no reference means ACH. A
        // blank type with no reference is therefore rejected by the payment-type check below.
        if(string.IsNullOrWhiteSpace(payment))payment=string.IsNullOrWhiteSpace(r0)?"ACH":"Check";
        string r3=r.GetString(6),r4=r.GetString(7);double amount=r.GetDouble(8);string r5=r.GetString(9),r6=r.GetString(10),r7=r.GetString(11),r8=r.GetString(12);
        // The SQL defaults a null status to Posted, so only an explicit non-Posted status is
        // rejected here.
        if(!string.Equals(reversed,"Posted",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Reversed manual banking transactions cannot be printed as negotiable checks.");
        if(!string.Equals(payment,"Check",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Only manual Banking transactions with Payment Type Check can be printed as checks.");
        if(string.IsNullOrWhiteSpace(r0))throw new InvalidOperationException("This manual Check does not have a check number.");
        // Zero or negative means the selected bank line had no credit, which this code treats as
        // no payment amount.
        if(amount<=0)throw new InvalidOperationException("The selected manual Check does not contain a bank-account payment amount.");
        // Joins city and state with a comma and appends the zip after a space, skipping blanks:
        // Springfield, IL, 62701 gives "Springfield, IL 62701", and a zip alone gives "62701".
        string address=string.Join(", ",new[]{r6,r7}.Where(x=>!string.IsNullOrWhiteSpace(x)));if(!string.IsNullOrWhiteSpace(r8))address=(address+" "+r8).Trim();
        // The paid-from text is the GL number alone when the account name is blank, otherwise "GL
        // - name". The one remittance line uses the memo, or "Manual Banking" when the memo is
        // blank.
        return new BusinessCheckModel(entryId,"Banking Check",r0,d==default?DateTime.Today:d,r1,r5,address,amount,r2,string.IsNullOrWhiteSpace(r4)?r3:r3+" - "+r4,new[]{new BusinessCheckRemittanceLine(string.IsNullOrWhiteSpace(r2)?"Manual Banking":r2,d==default?DateTime.Today:d,amount)},"MEMO","BANKING REMITTANCE");
    }

    /// <summary>
    /// Loads a vendor payment, its paying account name, the vendor's contact address and the bills
    /// it was applied to. It throws unless the method is Check, the status is Posted and a check
    /// reference exists.
    /// </summary>
    private static BusinessCheckModel LoadVendorPayment(string paymentId)
    {
        using var connection=Database.Open();using var command=connection.CreateCommand();
        command.CommandText="""
SELECT p.PaymentNo,p.Date,p.Vendor,p.Method,COALESCE(p.Reference,''),p.Amount,p.PaidFromGL,
COALESCE(NULLIF(f.DisplayName,''),a.Name,p.PaidFromGL),COALESCE(p.Status,'Posted'),
COALESCE(v.Address1,''),COALESCE(v.City,''),COALESCE(v.State,''),COALESCE(v.Zip,'')
FROM VendorPayments p
LEFT JOIN FinancialAccounts f ON f.GL=p.PaidFromGL
LEFT JOIN Accounts a ON a.Number=p.PaidFromGL
LEFT JOIN Contacts v ON v.Name=p.Vendor
WHERE p.Id=$id
""";
        command.Parameters.AddWithValue("$id",paymentId);
        using var reader=command.ExecuteReader();if(!reader.Read())throw new InvalidOperationException("The selected vendor payment could not be found.");
        // An unparseable payment date stays default. It is then used as the fallback for bill
        // dates and replaced by today's date in the model.
        string paymentNumber=reader.GetString(0);DateTime.TryParse(reader.GetString(1),out var paymentDate);string vendor=reader.GetString(2);string method=reader.GetString(3);
        string check=reader.GetString(4);double amount=reader.GetDouble(5);string paidFrom=reader.GetString(6);string paidFromName=reader.GetString(7);
        string status=reader.GetString(8);string address=reader.GetString(9),city=reader.GetString(10),state=reader.GetString(11),zip=reader.GetString(12);
        // Closes the payment reader before the bill query runs on the same connection.
        reader.Close();
        // The checks run in order (method, then status, then check number), so a reversed ACH
        // payment reports the method error first.
        if(!string.Equals(method,"Check",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Only posted Check payments can be printed as checks.");
        if(!string.Equals(status,"Posted",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Reversed vendor payments cannot be printed as negotiable checks.");
        if(string.IsNullOrWhiteSpace(check))throw new InvalidOperationException("This vendor payment does not have a check number.");
        var lines=new List<BusinessCheckRemittanceLine>();
        using(var lineCommand=connection.CreateCommand())
        {
            // Each line shows the amount applied to the bill, not the bill total. Lines are sorted
            // by SQLite's date() of the bill date, then by bill number, and a payment with no
            // applications gives an empty stub table.
            lineCommand.CommandText="""
SELECT COALESCE(b.BillNo,''),b.Date,pa.Amount
FROM VendorPaymentApplications pa JOIN VendorBills b ON b.Id=pa.BillId
WHERE pa.PaymentId=$id ORDER BY date(b.Date),b.BillNo
""";
            lineCommand.Parameters.AddWithValue("$id",paymentId);
            using var lineReader=lineCommand.ExecuteReader();
            while(lineReader.Read())
            {
                // A bill date that can't be parsed falls back to the payment date.
                DateTime.TryParse(lineReader.GetString(1),out var rowDate);
                lines.Add(new BusinessCheckRemittanceLine(
                    lineReader.GetString(0),
                    rowDate==default?paymentDate:rowDate,
                    lineReader.GetDouble(2)));
            }
        }
        string checkAddress=string.Join(", ",new[]{city,state}.Where(x=>!string.IsNullOrWhiteSpace(x)));if(!string.IsNullOrWhiteSpace(zip))checkAddress=(checkAddress+" "+zip).Trim();
        // The memo is "Vendor payment " plus the payment number, and the address line is the
        // contact's city, state and zip built above.
        return new BusinessCheckModel(paymentId,"Vendor Check",check,paymentDate==default?DateTime.Today:paymentDate,vendor,address,checkAddress,amount,"Vendor payment "+paymentNumber,string.IsNullOrWhiteSpace(paidFromName)?paidFrom:paidFrom+" - "+paidFromName,lines,"DOCUMENT","REMITTANCE");
    }

    /// <summary>
    /// Builds a payroll model for either a negotiable check (requireNegotiableCheck true) or a stub
    /// (false). Money columns come from expressions that depend on the schema, so one query serves
    /// databases with and without exact minor-unit columns and restaurant shift columns. Earnings
    /// and deductions become remittance lines, and net pay is the amount.
    /// </summary>
    private static BusinessCheckModel LoadPayrollEntry(string payrollEntryId,bool requireNegotiableCheck=true)
    {
        using var c=Database.Open();using var cmd=c.CreateCommand();
        bool exact=PayrollMoneyCompatibility.UsesExactMinorUnits(c,"PayrollEntries","GrossPayMinor");
        bool restaurant=HasColumn(c,"PayrollEntries","RestaurantShiftBased");
        // Gets the SQL expression for a dollar column under alias pe from
        // PayrollMoneyCompatibility, choosing by whether GrossPayMinor is stored in exact minor
        // units.
        string M(string column)=>PayrollMoneyCompatibility.Dollars(exact,column,"pe");
        // With restaurant columns present, "CashTipsReported" becomes
        // COALESCE(pe.CashTipsReportedMinor,0)/100.0. Without them it becomes the literal 0.0,
        // which keeps result positions 25–28 fixed.
        string RM(string column)=>restaurant?"COALESCE(pe."+column+"Minor,0)/100.0":"0.0";
        string shiftFlag=restaurant?"COALESCE(pe.RestaurantShiftBased,0)":"0";
        // Only expressions built from fixed column names are interpolated. The entry id stays a
        // bound parameter.
        cmd.CommandText=$"""
SELECT pe.EmployeeName,COALESCE(pe.CheckNumber,''),{M("NetPay")},{M("GrossPay")},{M("RegularPay")},{M("OvertimePay")},{M("FederalWithholding")},{M("StateWithholding")},{M("SocialSecurity")},{M("Medicare")},{M("AdditionalMedicare")},{M("StateDisability")},{M("OtherDeductions")},{M("EmployerTaxes")},
pr.PayDate,pr.PayPeriodStart,pr.PayPeriodEnd,pr.PaidFromGL,COALESCE(NULLIF(f.DisplayName,''),a.Name,pr.PaidFromGL),pr.Status,
COALESCE(e.Address1,''),COALESCE(e.City,''),COALESCE(e.State,''),COALESCE(e.Zip,''),{shiftFlag},{RM("CashTipsReported")},{RM("EmployerTipsPayable")},{RM("ServiceChargePay")},{RM("PaycheckEarnings")}
FROM PayrollEntries pe JOIN PayrollRuns pr ON pr.Id=pe.PayrollRunId JOIN Employees e ON e.Id=pe.EmployeeId
LEFT JOIN FinancialAccounts f ON f.GL=pr.PaidFromGL LEFT JOIN Accounts a ON a.Number=pr.PaidFromGL WHERE pe.Id=$id
""";
        cmd.Parameters.AddWithValue("$id",payrollEntryId);
        using var r=cmd.ExecuteReader();if(!r.Read())throw new InvalidOperationException("The selected payroll entry could not be found.");
        string name=r.GetString(0),check=r.GetString(1);double net=r.GetDouble(2),gross=r.GetDouble(3),regular=r.GetDouble(4),overtime=r.GetDouble(5),fit=r.GetDouble(6),state=r.GetDouble(7),ss=r.GetDouble(8),medicare=r.GetDouble(9),addlMedicare=r.GetDouble(10),stateDisability=r.GetDouble(11),otherDeductions=r.GetDouble(12),employerTaxes=r.GetDouble(13);
        DateTime.TryParse(r.GetString(14),out var payDate);DateTime.TryParse(r.GetString(15),out var periodStart);DateTime.TryParse(r.GetString(16),out var periodEnd);
        string paidFrom=r.GetString(17),paidFromName=r.GetString(18),runStatus=r.GetString(19);
        // The shift flag is read as an integer, and any nonzero value turns on the restaurant
        // lines.
        string address=r.GetString(20),city=r.GetString(21),stateName=r.GetString(22),zip=r.GetString(23);bool restaurantShiftBased=r.GetInt32(24)!=0;
        double cashTips=r.GetDouble(25),employerTips=r.GetDouble(26),serviceCharge=r.GetDouble(27),paycheckEarnings=r.GetDouble(28);
        r.Close();
        // The run status must equal "Posted" exactly, with case counted.
        if(requireNegotiableCheck&&runStatus!="Posted")throw new InvalidOperationException("Only posted payroll can print negotiable checks.");
        if(requireNegotiableCheck&&string.IsNullOrWhiteSpace(check))throw new InvalidOperationException("This payroll entry does not have a check number.");
        // In stub mode a blank check number is replaced by a label, and that label shows wherever
        // the check number prints.
        if(!requireNegotiableCheck&&string.IsNullOrWhiteSpace(check))check="DIRECT DEPOSIT / NON-CHECK";
        // Builds the employee's city, state and zip line the same way as the other loaders, under
        // the variable name paidFromDisplay.
        string paidFromDisplay=string.Join(", ",new[]{city,stateName}.Where(x=>!string.IsNullOrWhiteSpace(x)));if(!string.IsNullOrWhiteSpace(zip))paidFromDisplay=(paidFromDisplay+" "+zip).Trim();
        var lines=new List<BusinessCheckRemittanceLine>
        {
            new BusinessCheckRemittanceLine("Regular Pay",payDate,regular),
            new BusinessCheckRemittanceLine("Overtime Pay",payDate,overtime)
        };
        // The restaurant lines go between overtime and taxable gross, and they appear only for
        // entries with the shift flag set.
        if(restaurantShiftBased)
        {
            lines.Add(new BusinessCheckRemittanceLine("Cash Tips Reported (Already Received)",payDate,cashTips));
            lines.Add(new BusinessCheckRemittanceLine("Card / Pool Tips Paid",payDate,employerTips));
            lines.Add(new BusinessCheckRemittanceLine("Service Charge Pay",payDate,serviceCharge));
            lines.Add(new BusinessCheckRemittanceLine("Paycheck Earnings Before Deductions",payDate,paycheckEarnings));
        }
        // Withholdings and deductions are negated so they print as negative amounts. Taxable
        // gross, employer taxes and net pay print as positive, and no total is computed from these
        // lines.
        lines.AddRange(new[]
        {
            new BusinessCheckRemittanceLine("Taxable Gross",payDate,gross),
            new BusinessCheckRemittanceLine("Federal Withholding",payDate,-fit),
            new BusinessCheckRemittanceLine("State Withholding",payDate,-state),
            new BusinessCheckRemittanceLine("Social Security",payDate,-ss),
            new BusinessCheckRemittanceLine("Medicare",payDate,-medicare),
            new BusinessCheckRemittanceLine("Additional Medicare",payDate,-addlMedicare),
            new BusinessCheckRemittanceLine("State Disability",payDate,-stateDisability),
            new BusinessCheckRemittanceLine("Other Deductions",payDate,-otherDeductions),
            new BusinessCheckRemittanceLine("Employer Taxes",payDate,employerTaxes),
            new BusinessCheckRemittanceLine("Net Pay",payDate,net)
        });
        // Net pay is the check amount. An unparseable period start or end leaves that side of the
        // dash empty, so a missing start gives "Pay period -" followed by the end date.
        return new BusinessCheckModel(payrollEntryId,"Payroll Check",check,payDate==default?DateTime.Today:payDate,name,address,paidFromDisplay,net,"Pay period "+(periodStart==default?"":periodStart.ToString("MM/dd/yyyy"))+"-"+(periodEnd==default?"":periodEnd.ToString("MM/dd/yyyy")),string.IsNullOrWhiteSpace(paidFromName)?paidFrom:paidFrom+" - "+paidFromName,lines,"PAY ITEM","PAYROLL STUB");
    }

    private static bool HasColumn(Microsoft.Data.Sqlite.SqliteConnection c,string table,string column)
    {using var q=c.CreateCommand();q.CommandText="PRAGMA table_info("+table+")";using var r=q.ExecuteReader();while(r.Read())if(string.Equals(r.GetString(1),column,StringComparison.OrdinalIgnoreCase))return true;return false;}

    private static int GetPriorPrintCount(string sourceArea,string sourceId)
    {
        using var connection=Database.Open();using var command=connection.CreateCommand();
        command.CommandText="SELECT COUNT(*) FROM AuditEvents WHERE Area=$area AND RecordKey=$id AND Action IN ('PRINT','REPRINT')";
        command.Parameters.AddWithValue("$area",sourceArea);command.Parameters.AddWithValue("$id",sourceId);
        // COUNT(*) comes back as a 64-bit integer and is converted. The null fallback gives 0.
        return Convert.ToInt32(command.ExecuteScalar()??0);
    }

    /// <summary>
    /// The stub page falls back to 720×960 device-independent units (7.5×10 inches at 96 per inch)
    /// when the printable area is 100 or less. The page stacks the company name, a title, summary
    /// lines and the detail table on one page.
    /// </summary>
    private static FixedDocument BuildPayrollStubDocument(BusinessCheckModel m,double printableWidth,double printableHeight)
    {
        double pageWidth=printableWidth>100?printableWidth:720,pageHeight=printableHeight>100?printableHeight:960;
        var doc=new FixedDocument{DocumentPaginator={PageSize=new Size(pageWidth,pageHeight)}};
        var page=new FixedPage{Width=pageWidth,Height=pageHeight,Background=Brushes.White};
        var panel=new StackPanel{Width=pageWidth,Margin=new Thickness(24,24,24,24)};
        // The company name comes from settings, with a default when none is saved.
        panel.Children.Add(T(SettingsService.Get("Company","IxvoLor Company"),16,FontWeights.Bold,TextAlignment.Left));
        panel.Children.Add(T("PAYROLL PAY STUB",13,FontWeights.Bold,TextAlignment.Left));
        panel.Children.Add(T($"Employee: {m.Payee}    Pay Date: {m.CheckDate:MM/dd/yyyy}    Net Pay: {m.Amount:C2}",10,FontWeights.SemiBold,TextAlignment.Left));
        panel.Children.Add(T("Payment: "+m.CheckNumber+"    Paid From: "+m.PaidFromDisplay,9,FontWeights.Normal,TextAlignment.Left));
        var stub=BuildStub(m,"PAYROLL DETAIL");stub.Margin=new Thickness(0,16,0,0);panel.Children.Add(stub);
        page.Children.Add(panel);
        var content=new PageContent();((IAddChild)content).AddChild(page);doc.Pages.Add(content);
        return doc;
    }

    private static FixedDocument BuildDocument(BusinessCheckModel m,double printableWidth,double printableHeight,bool reprint)
    {
        // The fallback of 816×1056 units is 8.5×11 inches at WPF's 96 units per inch.
        double pageWidth=printableWidth>100?printableWidth:816,pageHeight=printableHeight>100?printableHeight:1056;
        var settings=CheckPrintingSettingsService.Load();
        var doc=new FixedDocument();doc.DocumentPaginator.PageSize=new Size(pageWidth,pageHeight);
        var page=new FixedPage{Width=pageWidth,Height=pageHeight,Background=Brushes.White};
        var grid=new Grid{Width=pageWidth,Height=pageHeight};
        // Three fixed rows, each a third of the page height, hold the check and the two stubs.
        for(int i=0;i<3;i++)grid.RowDefinitions.Add(new RowDefinition{Height=new GridLength(pageHeight/3)});
        // Any saved position other than Middle or Bottom places the check in the top row.
        int checkRow=settings.NormalizedPosition switch{"Middle"=>1,"Bottom"=>2,_=>0};
        var checkPanel=BuildCheckPanel(m,reprint);
        // The offsets are applied as a render transform, so the check moves on paper without
        // changing the grid layout or moving the stubs.
        checkPanel.RenderTransform=new TranslateTransform(settings.HorizontalOffset,settings.VerticalOffset);
        Grid.SetRow(checkPanel,checkRow);grid.Children.Add(checkPanel);
        var stub1=BuildStub(m,m.StubTitle);var stub2=BuildStub(m,"COMPANY RECORD");
        // The stubs take the two rows the check leaves free, in ascending order. With the check in
        // the middle, the titled stub goes in row 0 and the company record in row 2.
        int[] stubRows=Enumerable.Range(0,3).Where(x=>x!=checkRow).ToArray();
        Grid.SetRow(stub1,stubRows[0]);Grid.SetRow(stub2,stubRows[1]);
        grid.Children.Add(stub1);grid.Children.Add(stub2);
        page.Children.Add(grid);
        var content=new PageContent();((IAddChild)content).AddChild(page);doc.Pages.Add(content);
        return doc;
    }

    /// <summary>
    /// Lays out the check face in five rows: check number and date, an optional REPRINT marker, the
    /// payee and amount line, the amount in words, and then the address in the remaining star-sized
    /// row. The marker row is Auto-sized, so it takes no space when there is no reprint.
    /// </summary>
    private static FrameworkElement BuildCheckPanel(BusinessCheckModel m,bool reprint)
    {
        var g=new Grid{Margin=new Thickness(24,18,24,10)};
        g.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        g.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        g.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        g.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        g.RowDefinitions.Add(new RowDefinition());
        var top=new Grid();top.ColumnDefinitions.Add(new ColumnDefinition());top.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(190)});
        // The left header cell holds an empty text block and prints nothing.
        top.Children.Add(T("",14,FontWeights.Bold,TextAlignment.Left));
        var right=T($"Check # {m.CheckNumber}\n{m.CheckDate:MM/dd/yyyy}",11,FontWeights.SemiBold,TextAlignment.Right);Grid.SetColumn(right,1);top.Children.Add(right);g.Children.Add(top);
        if(reprint){
            var marker=T("REPRINT",10,FontWeights.Bold,TextAlignment.Center);marker.Foreground=Brushes.Gray;Grid.SetRow(marker,1);g.Children.Add(marker);
        }
        var body=new Grid{Margin=new Thickness(0,18,0,0)};
        body.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(95)});body.ColumnDefinitions.Add(new ColumnDefinition());body.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(120)});
        body.Children.Add(T("PAY TO THE\nORDER OF",8,FontWeights.Bold,TextAlignment.Left));
        var pay=T(m.Payee,12,FontWeights.SemiBold,TextAlignment.Left);Grid.SetColumn(pay,1);body.Children.Add(pay);
        var amount=T(m.Amount.ToString("C2"),13,FontWeights.Bold,TextAlignment.Right);Grid.SetColumn(amount,2);body.Children.Add(amount);
        Grid.SetRow(body,2);g.Children.Add(body);
        var words=T(AmountInWords(m.Amount),10.5,FontWeights.Normal,TextAlignment.Left);
        // The bottom border draws a rule under the spelled-out amount. The 95-unit left margin
        // lines the words up with the payee column, which sits after the 95-unit label column.
        var waveLine=new Border{Margin=new Thickness(95,9,0,0),BorderBrush=Brushes.Gray,BorderThickness=new Thickness(0,0,0,1),Child=words};
        Grid.SetRow(waveLine,3);g.Children.Add(waveLine);
        // Blank address parts are dropped so no empty line prints above or below the remaining
        // part.
        var addr=T(string.Join(Environment.NewLine,new[]{m.Address1,m.CityStateZip}.Where(x=>!string.IsNullOrWhiteSpace(x))),9.5,FontWeights.Normal,TextAlignment.Left);addr.Margin=new Thickness(95,9,0,0);Grid.SetRow(addr,4);g.Children.Add(addr);
        return g;
    }
    /// <summary>
    /// Builds one stub: a title line, a summary line, a header row, and one row per remittance
    /// line. The header grid and each row use the same star, 100 and 120 column widths, so the
    /// values line up under their headings without sharing a grid.
    /// </summary>
    private static FrameworkElement BuildStub(BusinessCheckModel m,string title)
    {
        var border=new Border{BorderBrush=Brushes.Gray,BorderThickness=new Thickness(0,1,0,0),Padding=new Thickness(24,10,24,8)};
        var panel=new StackPanel();
        panel.Children.Add(T($"{title} — Check {m.CheckNumber} — {m.CheckDate:MM/dd/yyyy}",10,FontWeights.Bold,TextAlignment.Left));
        panel.Children.Add(T($"Payee: {m.Payee}    Paid From: {m.PaidFromDisplay}    Total: {m.Amount:C2}",9,FontWeights.Normal,TextAlignment.Left));
        var grid=new Grid{Margin=new Thickness(0,8,0,0)};
        grid.ColumnDefinitions.Add(new ColumnDefinition());grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(100)});grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(120)});
        AddStubHeader(grid,m.StubHeading,0);AddStubHeader(grid,"DATE",1);AddStubHeader(grid,"AMOUNT",2);
        panel.Children.Add(grid);
        foreach(var line in m.RemittanceLines)
        {
            var row=new Grid();row.ColumnDefinitions.Add(new ColumnDefinition());row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(100)});row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(120)});
            AddStubValue(row,line.DocumentNo,0,TextAlignment.Left);AddStubValue(row,line.DocumentDate.ToString("MM/dd/yyyy"),1,TextAlignment.Left);AddStubValue(row,line.Amount.ToString("C2"),2,TextAlignment.Right);
            panel.Children.Add(row);
        }
        border.Child=panel;return border;
    }
    /// <summary>
    /// Only the third (amount) header is right-aligned, to match the right-aligned amount values.
    /// </summary>
    private static void AddStubHeader(Grid g,string text,int col){var t=T(text,8,FontWeights.Bold,col==2?TextAlignment.Right:TextAlignment.Left);Grid.SetColumn(t,col);g.Children.Add(t);}
    private static void AddStubValue(Grid g,string text,int col,TextAlignment align){var t=T(text,8.5,FontWeights.Normal,align);Grid.SetColumn(t,col);g.Children.Add(t);}
    /// <summary>
    /// Every text block uses Segoe UI and wraps, so long payees or memos break onto new lines
    /// instead of being cut off.
    /// </summary>
    private static TextBlock T(string text,double size,FontWeight weight,TextAlignment align)=>new TextBlock{Text=text,FontFamily=new FontFamily("Segoe UI"),FontSize=size,FontWeight=weight,TextAlignment=align,TextWrapping=TextWrapping.Wrap};
    /// <summary>
    /// Uses the absolute value, so a negative amount reads like its positive. It rounds to cents
    /// first, then splits into whole dollars and cents. For 1234.56, whole is 1234 and cents is 56,
    /// giving "One Thousand Two Hundred Thirty-Four and 56/100 Dollars".
    /// </summary>
    private static string AmountInWords(double value)
    {
        var rounded=Math.Round(Math.Abs(value),2,MidpointRounding.AwayFromZero);var whole=(long)Math.Floor(rounded);var cents=(int)Math.Round((rounded-whole)*100,0,MidpointRounding.AwayFromZero);
        // When rounding the fractional part gives 100, it carries into the dollars, so the text
        // never shows "100/100".
        if(cents==100){whole++;cents=0;}
        return ToWords(whole)+" and "+cents.ToString("00")+"/100 Dollars";
    }
    /// <summary>
    /// Peels off trillions, billions, millions and thousands from the top, spelling each group
    /// count with a recursive call. For 1234 it adds "One Thousand" and leaves 234 for
    /// UnderThousand. The loop's remainder is below 1000, so the int cast can't overflow, and
    /// called from AmountInWords the value is never negative.
    /// </summary>
    private static string ToWords(long n)
    {
        if(n==0)return "Zero";if(n<0)return "Minus "+ToWords(-n);
        var parts=new List<string>();
        (long Value,string Name)[] scales={(1000000000000,"Trillion"),(1000000000,"Billion"),(1000000,"Million"),(1000,"Thousand")};
        foreach(var scale in scales)if(n>=scale.Value){parts.Add(ToWords(n/scale.Value)+" "+scale.Name);n%=scale.Value;}
        if(n>0)parts.Add(UnderThousand((int)n));return string.Join(" ",parts);
    }
    /// <summary>
    /// Spells 1 to 999. For 405 it gives "Four Hundred Five", for 17 "Seventeen", and for 42
    /// "Forty-Two". An input of 0 returns an empty string, but ToWords calls it only with a
    /// positive value.
    /// </summary>
    private static string UnderThousand(int n)
    {
        string[] ones={"Zero","One","Two","Three","Four","Five","Six","Seven","Eight","Nine","Ten","Eleven","Twelve","Thirteen","Fourteen","Fifteen","Sixteen","Seventeen","Eighteen","Nineteen"};
        string[] tens={"","","Twenty","Thirty","Forty","Fifty","Sixty","Seventy","Eighty","Ninety"};
        var parts=new List<string>();
        if(n>=100){parts.Add(ones[n/100]+" Hundred");n%=100;}
        if(n>=20){var s=tens[n/10];if(n%10>0)s+="-"+ones[n%10];parts.Add(s);}
        else if(n>0)parts.Add(ones[n]);
        return string.Join(" ",parts);
    }
}
