using Microsoft.Data.Sqlite;
using System.Globalization;
using System.IO;
using System.Text;
using IxvoLor.App.Data;
using Db=IxvoLor.App.Data.Database;

namespace IxvoLor.App.Services;

public static class YearEndCloseService
{
    private const decimal Tolerance = 0.005m;

    public static (DateTime Start, DateTime End) FiscalYearBounds(DateTime date)
    {
        int startMonth = FiscalYearStartMonth();
        // Months before the start month belong to the fiscal year that began in the prior calendar
        // year. With a start month of 7, 2024-03-15 falls in the year 2023-07-01 through
        // 2024-06-30.
        int year = date.Month >= startMonth ? date.Year : date.Year - 1;
        // The end is the day before the next start, so a twelve-month year ends on the last day of
        // the month before the start month. A start of 2023-07-01 gives an end of 2024-06-30.
        DateTime start=new(year,startMonth,1);return(start,start.AddYears(1).AddDays(-1));
    }
    public static DateTime FiscalYearEnd(DateTime date) => FiscalYearBounds(date).End;
    public static DateTime LatestCompletedFiscalYearEnd(DateTime today)
    {
        DateTime end=FiscalYearBounds(today.Date).End;
        // If today's fiscal year has not finished, the latest completed year is the one before it.
        // With a June 30 year end, 2024-03-15 gives 2023-06-30 and 2024-06-30 gives 2024-06-30.
        return end<=today.Date?end:end.AddYears(-1);
    }

    public static FiscalYearReadiness Evaluate(DateTime date)
    {
        var (start,end)=FiscalYearBounds(date);
        // The start is clipped to the Business Start Date so that months before the business
        // existed are not required or totaled.
        DateTime effectiveStart=EffectiveFiscalStart(start,end);
        // When the business starts after this fiscal year ends, the whole year predates the
        // business and cannot be closed.
        if(effectiveStart>end)return new FiscalYearReadiness(start,end,false,0,0,0,
            "This fiscal year is before the configured Business Start Date.");
        decimal netIncome=OperatingProfitLoss(effectiveStart,end);
        var requiredMonths=RequiredMonthEnds(effectiveStart,end).ToList();int closedMonths=requiredMonths.Count(IsMonthClosed);
        // Year-end closes an entire completed fiscal year only. A partial
        // business start is included, but future fiscal years stay open.
        if(end>DateTime.Today)return new FiscalYearReadiness(start,end,false,netIncome,requiredMonths.Count,
            closedMonths,$"Fiscal year {start:MM/dd/yyyy} through {end:MM/dd/yyyy} has not ended yet.");
        if(IsClosed(end))return new FiscalYearReadiness(start,end,false,netIncome,requiredMonths.Count,
            closedMonths,$"Fiscal year ending {end:MM/dd/yyyy} is already closed.");
        // History holds closed and reopened rows, so the newest row decides the sequence whether
        // or not it is still closed.
        var latestHistory=History().OrderByDescending(x=>x.FiscalYearEnd).FirstOrDefault();
        if(latestHistory!=null)
        {
            // A reopened year must be closed again before any later year, so its own end is the
            // only end that qualifies next. Otherwise the next year must end one fiscal year
            // after the latest recorded close, on the day before the following start.
            DateTime expected=latestHistory.Status=="Reopened"?latestHistory.FiscalYearEnd:latestHistory.FiscalYearEnd.AddDays(1).AddYears(1).AddDays(-1);
            if(end!=expected)return new FiscalYearReadiness(start,end,false,netIncome,requiredMonths.Count,
                closedMonths,$"Fiscal years must be closed sequentially. The next fiscal year to {(latestHistory.Status=="Reopened"?"re-close":"close")} ends {expected:MM/dd/yyyy}.");
        }
        if(closedMonths!=requiredMonths.Count)
        {
            // The message names the earliest open month, because required months are produced in
            // date order.
            var missing=requiredMonths.FirstOrDefault(x=>!IsMonthClosed(x));
            return new FiscalYearReadiness(start,end,false,netIncome,requiredMonths.Count,closedMonths,
                $"{closedMonths:N0} of {requiredMonths.Count:N0} required months are closed. Close {missing:MMMM yyyy} and the remaining months before year-end close.");
        }
        if(!AccountingControlService.CriticalControlsPass(end,out string controlMessage))
            return new FiscalYearReadiness(start,end,false,netIncome,requiredMonths.Count,closedMonths,
                "Year-end accounting controls are not ready:\n"+controlMessage);
        if(!ManagementPinService.IsConfigured)return new FiscalYearReadiness(start,end,false,netIncome,
            requiredMonths.Count,closedMonths,"Set a Management PIN in Settings before closing a fiscal year.");
        return new FiscalYearReadiness(start,end,true,netIncome,requiredMonths.Count,closedMonths,
            $"Ready to close. All {requiredMonths.Count:N0} required months are closed, critical controls pass, and fiscal-year net income is {netIncome:C2}.");
    }

    public static YearEndCloseResult CloseFiscalYear(DateTime date,string notes="")
    {
        PermissionService.Demand(PermissionService.Code("Periods","Post"),"close a fiscal year");
        LicenseService.EnsureWriteAllowed("closing a fiscal year");
        var readiness=Evaluate(date);if(!readiness.Ready)throw new InvalidOperationException(readiness.Message);
        string actor=PeriodCloseIdentityService.ActorUsername("closing a fiscal year");
        DateTime start=readiness.FiscalYearStart,end=readiness.FiscalYearEnd;
        var lines=BuildClosingLines(EffectiveFiscalStart(start,end),end);
        // An empty entry id marks a close with nothing to post, and ReopenLatest reads that empty
        // id as "no reversal needed".
        string entry=lines.Count==0?"":Guid.NewGuid().ToString();
        // The backup is taken and verified before the report file and the transaction, so a failed
        // verification stops the close before anything is written.
        string backup=BackupService.CreateBackup("PreYearEnd_"+end.ToString("yyyyMMdd"));
        var verification=BackupService.VerifyBackup(backup);
        if(!verification.IsValid)throw new InvalidOperationException("The pre-year-end safety backup failed verification. Fiscal-year close was stopped. "+verification.Message);
        string report=WriteYearEndReport(start,end,readiness.NetIncome,lines,backup,notes,actor);
        string now=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        // The journal, its lines, the closure row and the audit entry all share one transaction.
        // They either commit together or not at all.
        using var con=Db.Open();using var tx=con.BeginTransaction();
        if(lines.Count>0){
            using var journal=con.CreateCommand();journal.Transaction=tx;
            journal.CommandText="INSERT INTO JournalEntries(Id,Date,Ref,Payee,Memo,Customer,Job,Source,SourceId,CreatedAt,Status,PostedAt,UpdatedAt)\nVALUES($id,$d,$r,'','Fiscal year-end closing entry','','','Year-End Close',$sid,$at,'Posted',$at,$at)";
            journal.Parameters.AddWithValue("$id",entry);journal.Parameters.AddWithValue("$d",end.ToString("yyyy-MM-dd"));
            journal.Parameters.AddWithValue("$r","YE-"+end.ToString("yyyy"));journal.Parameters.AddWithValue("$sid",end.ToString("yyyy-MM-dd"));journal.Parameters.AddWithValue("$at",now);journal.ExecuteNonQuery();
            int no=1;foreach(var line in lines){using var cmd=con.CreateCommand();cmd.Transaction=tx;
                cmd.CommandText="INSERT INTO JournalLines(EntryId,LineNo,GL,Debit,Credit) VALUES($e,$n,$g,$d,$c)";
                cmd.Parameters.AddWithValue("$e",entry);cmd.Parameters.AddWithValue("$n",no++);cmd.Parameters.AddWithValue("$g",line.GL);cmd.Parameters.AddWithValue("$d",line.Debit);cmd.Parameters.AddWithValue("$c",line.Credit);cmd.ExecuteNonQuery();}
        }
        using(var cmd=con.CreateCommand()){
            // ON CONFLICT reuses the row of a previously reopened year. It clears the reopen
            // fields so that IsClosed and LatestActiveClosure treat the year as closed again.
            cmd.Transaction=tx;cmd.CommandText=@"INSERT INTO YearEndClosures(FiscalYearEnd,FiscalYearStart,NetIncome,CloseEntryId,ClosedAt,ClosedBy,ReopenedAt,ReopenedBy,ReversalEntryId,Notes,BackupPath,ReportPath)
VALUES($e,$s,$n,$je,$at,$by,NULL,NULL,NULL,$notes,$b,$r)
ON CONFLICT(FiscalYearEnd) DO UPDATE SET
 FiscalYearStart=excluded.FiscalYearStart,NetIncome=excluded.NetIncome,CloseEntryId=excluded.CloseEntryId,
 ClosedAt=excluded.ClosedAt,ClosedBy=excluded.ClosedBy,ReopenedAt=NULL,ReopenedBy=NULL,ReversalEntryId=NULL,
 Notes=excluded.Notes,BackupPath=excluded.BackupPath,ReportPath=excluded.ReportPath";
            cmd.Parameters.AddWithValue("$e",end.ToString("yyyy-MM-dd"));cmd.Parameters.AddWithValue("$s",start.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("$n",readiness.NetIncome);cmd.Parameters.AddWithValue("$je",entry);cmd.Parameters.AddWithValue("$at",now);
            cmd.Parameters.AddWithValue("$by",actor);cmd.Parameters.AddWithValue("$notes",notes??"");cmd.Parameters.AddWithValue("$b",backup);cmd.Parameters.AddWithValue("$r",report);cmd.ExecuteNonQuery();
        }
        AuditService.Log(con,tx,"CLOSE","Fiscal Year",end.ToString("yyyy-MM-dd"),$"Fiscal year {start:MM/dd/yyyy}-{end:MM/dd/yyyy}; net income {readiness.NetIncome:C2}; closing entry {entry}; backup {backup}; report {report}");
        tx.Commit();return new YearEndCloseResult(start,end,readiness.NetIncome,backup,report,entry);
    }

    /// <summary>Reopen the most recently closed fiscal year by posting a dated, linked reversal.</summary>
    public static DateTime ReopenLatest(string notes="")
    {
        PermissionService.Demand(PermissionService.Code("Periods","VoidReverse"),"reopen a fiscal year");
        LicenseService.EnsureWriteAllowed("reopening a fiscal year");
        string actor=PeriodCloseIdentityService.ActorUsername("reopening a fiscal year");
        var latest=LatestActiveClosure() ?? throw new InvalidOperationException("There is no closed fiscal year to reopen.");
        // Only the latest closed year can be reopened, and only while no month after its end stays
        // closed. This keeps period locks from sitting on top of an open year.
        if(Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM ClosedPeriods WHERE ReopenedAt IS NULL AND date(MonthEnd)>date($e)",("$e",latest.FiscalYearEnd.ToString("yyyy-MM-dd")))??0)>0)
            throw new InvalidOperationException("Reopen later closed months first. IxvoLor will not reopen a fiscal year while a later month remains closed.");
        string reversal="";DateTime reopenDate=DateTime.Now;string now=reopenDate.ToString("yyyy-MM-dd HH:mm:ss");
        using var con=Db.Open();using var tx=con.BeginTransaction();
        // A year with no revenue/expense activity can close without a journal.
        // Reopening it must record the management action, so no reversal journal
        // is required in that case.
        if(!string.IsNullOrWhiteSpace(latest.Entry)){
            var originalLines=new List<(int No,string GL,decimal Debit,decimal Credit)>();
            // Lines are read inside the transaction, and DebitMinor/CreditMinor are converted from
            // minor units.
            using(var lines=con.CreateCommand()){lines.Transaction=tx;lines.CommandText="SELECT LineNo,GL,DebitMinor,CreditMinor FROM JournalLines WHERE EntryId=$e ORDER BY LineNo";lines.Parameters.AddWithValue("$e",latest.Entry);
                using var r=lines.ExecuteReader();while(r.Read())originalLines.Add((r.GetInt32(0),r.GetString(1),MoneyMath.FromMinor(r.GetInt64(2)),MoneyMath.FromMinor(r.GetInt64(3))));}
            if(originalLines.Count>0){reversal=Guid.NewGuid().ToString();
                using(var je=con.CreateCommand()){je.Transaction=tx;je.CommandText="INSERT INTO JournalEntries(Id,Date,Ref,Payee,Memo,Customer,Job,Source,SourceId,CreatedAt,Status,PostedAt,UpdatedAt,ReversalOfEntryId)\nVALUES($id,$d,$r,'','Controlled reversal of fiscal year-end closing entry','','','Year-End Reopen',$sid,$at,'Posted',$at,$at,$orig)";
                    // The reversal is dated at the fiscal year end, not the reopen date, so it
                    // offsets the closing entry within the same year.
                    je.Parameters.AddWithValue("$id",reversal);je.Parameters.AddWithValue("$d",latest.FiscalYearEnd.ToString("yyyy-MM-dd"));je.Parameters.AddWithValue("$r","REOPEN-YE-"+latest.FiscalYearEnd.ToString("yyyy"));
                    je.Parameters.AddWithValue("$sid",latest.FiscalYearEnd.ToString("yyyy-MM-dd"));je.Parameters.AddWithValue("$at",now);je.Parameters.AddWithValue("$orig",latest.Entry);je.ExecuteNonQuery();
                    // The reversal swaps each line's debit and credit and keeps the original line
                    // numbers, so the two entries net to zero line by line.
                    foreach(var line in originalLines){using var jl=con.CreateCommand();jl.Transaction=tx;jl.CommandText="INSERT INTO JournalLines(EntryId,LineNo,GL,Debit,Credit) VALUES($e,$n,$g,$d,$c)";jl.Parameters.AddWithValue("$e",reversal);jl.Parameters.AddWithValue("$n",line.No);jl.Parameters.AddWithValue("$g",line.GL);jl.Parameters.AddWithValue("$d",line.Credit);jl.Parameters.AddWithValue("$c",line.Debit);jl.ExecuteNonQuery();}
                    // The original entry is linked back to its reversal, in addition to the
                    // reversal's ReversalOfEntryId.
                    using var link=con.CreateCommand();link.Transaction=tx;link.CommandText="UPDATE JournalEntries SET ReversalEntryId=$r,UpdatedAt=$at WHERE Id=$id";link.Parameters.AddWithValue("$r",reversal);link.Parameters.AddWithValue("$at",now);link.Parameters.AddWithValue("$id",latest.Entry);link.ExecuteNonQuery();
                }
            }
        }
        using(var update=con.CreateCommand()){update.Transaction=tx;update.CommandText=@"UPDATE YearEndClosures SET ReopenedAt=$at,ReopenedBy=$by,ReversalEntryId=$rev,
Notes=CASE WHEN trim(COALESCE(Notes,''))='' THEN $n ELSE Notes || ' | REOPEN: ' || $n END
WHERE FiscalYearEnd=$e AND ReopenedAt IS NULL";
            update.Parameters.AddWithValue("$at",now);update.Parameters.AddWithValue("$by",actor);update.Parameters.AddWithValue("$rev",reversal);update.Parameters.AddWithValue("$n",string.IsNullOrWhiteSpace(notes)?"Reopened by management":notes);update.Parameters.AddWithValue("$e",latest.FiscalYearEnd.ToString("yyyy-MM-dd"));
            if(update.ExecuteNonQuery()==0)throw new InvalidOperationException("The latest fiscal year could not be reopened.");
        }
        AuditService.Log(con,tx,"REOPEN","Fiscal Year",latest.FiscalYearEnd.ToString("yyyy-MM-dd"),"Fiscal year reopened; reversal entry "+reversal+"; "+notes);
        tx.Commit();return latest.FiscalYearEnd;
    }

    public static bool IsClosed(DateTime fiscalYearEnd)
        => Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM YearEndClosures WHERE FiscalYearEnd=$e AND ReopenedAt IS NULL",("$e",fiscalYearEnd.ToString("yyyy-MM-dd")))??0)>0;
    public static IReadOnlyList<YearEndHistoryRow> History()
    {
        var rows=new List<YearEndHistoryRow>();
        using var con=Db.Open();using var cmd=con.CreateCommand();
        cmd.CommandText=@"SELECT FiscalYearStart,FiscalYearEnd,NetIncome,COALESCE(ClosedAt,''),COALESCE(ClosedBy,''),
COALESCE(ReopenedAt,''),COALESCE(ReopenedBy,''),COALESCE(ReportPath,'') FROM YearEndClosures ORDER BY date(FiscalYearEnd) DESC";
        using var r=cmd.ExecuteReader();
        while(r.Read()){DateTime.TryParse(r.GetString(0),out var start);DateTime.TryParse(r.GetString(1),out var end);string reopened=r.GetString(5);
            // Status comes only from whether ReopenedAt is blank, and Evaluate compares that text
            // with "Reopened".
            rows.Add(new YearEndHistoryRow(start,end,string.IsNullOrWhiteSpace(reopened)?"Closed":"Reopened",D(r.GetValue(2)),r.GetString(3),r.GetString(4),reopened,r.GetString(6),r.GetString(7)));}
        return rows;
    }

    private static (DateTime FiscalYearEnd,string Entry)? LatestActiveClosure()
    {
        using var con=Db.Open();using var cmd=con.CreateCommand();
        cmd.CommandText="SELECT FiscalYearEnd,COALESCE(CloseEntryId,'') FROM YearEndClosures WHERE ReopenedAt IS NULL ORDER BY date(FiscalYearEnd) DESC LIMIT 1";
        // A row whose FiscalYearEnd fails to parse is treated as having no active closure.
        using var r=cmd.ExecuteReader();if(!r.Read()||!DateTime.TryParse(r.GetString(0),out var end))return null;return(end.Date,r.GetString(1));
    }

    private static List<(string GL,string Account,decimal Debit,decimal Credit)> BuildClosingLines(DateTime from,DateTime to)
    {
        var lines=new List<(string,string,decimal,decimal)>();
        using(var con=Db.Open()){using var cmd=con.CreateCommand();
            // The LEFT JOINs keep every revenue and expense account, and the CASE counts only
            // lines whose entry passed the status, date and source filters. Earlier closing and
            // reopen entries are excluded so that a re-close sees only operating activity.
            cmd.CommandText=@"SELECT a.Number,a.Name,
COALESCE(SUM(CASE WHEN je.Id IS NOT NULL THEN jl.DebitMinor ELSE 0 END),0)/100.0,
COALESCE(SUM(CASE WHEN je.Id IS NOT NULL THEN jl.CreditMinor ELSE 0 END),0)/100.0
FROM Accounts a
LEFT JOIN JournalLines jl ON jl.GL=a.Number
LEFT JOIN JournalEntries je ON je.Id=jl.EntryId AND je.Status IN ('Posted','Reversed')
 AND date(je.Date) BETWEEN date($f) AND date($t)
 AND COALESCE(je.Source,'') NOT IN ('Year-End Close','Year-End Reopen')
WHERE a.Type IN ('Revenue','Other Income','COGS','Expense','Other Expense')
GROUP BY a.Number,a.Name ORDER BY CAST(a.Number AS INTEGER),a.Number";
            cmd.Parameters.AddWithValue("$f",from.ToString("yyyy-MM-dd"));cmd.Parameters.AddWithValue("$t",to.ToString("yyyy-MM-dd"));
            using var r=cmd.ExecuteReader();var raw=new List<(string No,string Name,decimal Debit,decimal Credit)>();
            // Balances under half a cent are treated as zero and skipped. A debit-heavy account of
            // 250.00 debit and 40.00 credit gives net 210.00 and a closing credit of 210.00.
            while(r.Read()){decimal net=D(r.GetValue(2))-D(r.GetValue(3));if(Math.Abs(net)<Tolerance)continue;decimal d=net<0?-net:0,c=net>0?net:0;raw.Add((r.GetString(0),r.GetString(1),d,c));}
            // Closing R&E accounts reverses each net balance.
            foreach(var item in raw)lines.Add((item.No,item.Name,item.Debit,item.Credit));
            // "needed" is the imbalance left by the reversing lines. A credit surplus, such as
            // revenue of 1,000 against expenses of 600, gives needed = -400, which becomes a 400
            // credit to 3100.
            decimal debitTotal=raw.Sum(x=>x.Debit),creditTotal=raw.Sum(x=>x.Credit),needed=debitTotal-creditTotal;
            if(Math.Abs(needed)>=Tolerance){
                using var retained=con.CreateCommand();retained.CommandText="SELECT COUNT(*) FROM Accounts WHERE Number='3100'";
                // The retained-earnings account is required only when there is a net amount to
                // post to it.
                if(Convert.ToInt32(retained.ExecuteScalar()??0)==0)throw new InvalidOperationException("3100 Retained Earnings is missing from the Chart of Accounts.");
                // Net income is credit-positive. A net loss is debit-positive.
                lines.Add(("3100","Retained Earnings",needed<0?-needed:0,needed>0?needed:0));
            }
            decimal lineDebit=lines.Sum(x=>x.Item3),lineCredit=lines.Sum(x=>x.Item4);
            // This is a final guard, so that an unbalanced entry is never returned for posting.
            if(Math.Abs(lineDebit-lineCredit)>=Tolerance)throw new InvalidOperationException($"Year-end closing entry is not balanced. Debits {lineDebit:C2}; credits {lineCredit:C2}.");
            return lines;
        }
    }
    private static decimal OperatingProfitLoss(DateTime from,DateTime to)
    {
        using var con=Db.Open();using var cmd=con.CreateCommand();
        // Profit is credits minus debits, so income is positive and a loss is negative. The
        // filters match BuildClosingLines, so this figure equals the amount posted to 3100.
        cmd.CommandText=@"SELECT COALESCE(SUM(jl.CreditMinor-jl.DebitMinor),0)/100.0
FROM JournalLines jl JOIN JournalEntries je ON je.Id=jl.EntryId JOIN Accounts a ON a.Number=jl.GL
WHERE je.Status IN ('Posted','Reversed') AND date(je.Date) BETWEEN date($f) AND date($t)
AND a.Type IN ('Revenue','Other Income','COGS','Expense','Other Expense')
AND COALESCE(je.Source,'') NOT IN ('Year-End Close','Year-End Reopen')";
        cmd.Parameters.AddWithValue("$f",from.ToString("yyyy-MM-dd"));cmd.Parameters.AddWithValue("$t",to.ToString("yyyy-MM-dd"));return D(cmd.ExecuteScalar());
    }
    private static DateTime EffectiveFiscalStart(DateTime fiscalStart,DateTime fiscalEnd)
    {
        if(!DateTime.TryParse(SettingsService.Get("BusinessStartDate",""),out var businessStart))return fiscalStart;
        businessStart=businessStart.Date;
        // A business start after the fiscal end is returned as is, which lets Evaluate detect the
        // year as before the business.
        if(businessStart>fiscalEnd)return businessStart;
        return businessStart>fiscalStart?businessStart:fiscalStart;
    }
    // Year-end follows monthly close. Every month in the fiscal year
    // must be closed before the year can be closed and locked.
    private static IEnumerable<DateTime> RequiredMonthEnds(DateTime start,DateTime end)
    {
        // The cursor moves month by month on the last day of each month. Rebuilding it from the
        // 1st avoids AddMonths clamping, for example Jan 31 going to Feb 29 and then Mar 29.
        var cursor=new DateTime(start.Year,start.Month,DateTime.DaysInMonth(start.Year,start.Month));
        // A start partway through a month still requires that month's end. A start of 2024-03-15
        // first yields 2024-03-31.
        while(cursor<=end){yield return cursor;cursor=new DateTime(cursor.Year,cursor.Month,1).AddMonths(1);cursor=new DateTime(cursor.Year,cursor.Month,DateTime.DaysInMonth(cursor.Year,cursor.Month));}
    }
    private static bool IsMonthClosed(DateTime monthEnd)
        => Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM ClosedPeriods WHERE MonthEnd=$m AND ReopenedAt IS NULL",("$m",monthEnd.ToString("yyyy-MM-dd")))??0)>0;
    /// <summary>
    /// A missing, non-numeric or out-of-range setting falls back to a January start.
    /// </summary>
    private static int FiscalYearStartMonth()=>int.TryParse(SettingsService.Get("FiscalYearStartMonth","1"),out int m)&&m>=1&&m<=12?m:1;
    private static string WriteYearEndReport(DateTime start,DateTime end,decimal netIncome,IReadOnlyList<(string,string,decimal,decimal)> closeLines,string backup,string notes,string actor)
    {
        // The file name depends only on the year end, so re-closing a reopened year overwrites the
        // earlier report.
        AppPaths.EnsureDirectories();string path=Path.Combine(AppPaths.ReportsDirectory,$"Year_End_Close_{end:yyyy-MM-dd}.txt");
        var s=new StringBuilder();
        s.AppendLine("IXVOLOR YEAR-END CLOSE REPORT");s.AppendLine(new string('=',46));
        s.AppendLine("Company: "+SettingsService.Get("Company",""));s.AppendLine($"Fiscal Year: {start:MM/dd/yyyy} through {end:MM/dd/yyyy}");s.AppendLine("Closed: "+DateTime.Now.ToString("MM/dd/yyyy h:mm tt"));
        s.AppendLine("Closed By: "+actor);s.AppendLine("Net Income / (Loss): "+netIncome.ToString("C2"));s.AppendLine("Safety Backup: "+backup);
        if(!string.IsNullOrWhiteSpace(notes))s.AppendLine("Notes: "+notes);s.AppendLine();
        s.AppendLine("CLOSING ENTRY");s.AppendLine("GL      Account                                      Debit            Credit");s.AppendLine(new string('-',82));
        if(closeLines.Count==0)s.AppendLine("No revenue or expense balances required a closing entry.");
        foreach(var l in closeLines)s.AppendLine($"{l.Item1,-7} {Trim(l.Item2,42),-42} {Money(l.Item3),14} {Money(l.Item4),14}");
        s.AppendLine(new string('-',82));s.AppendLine("TOTAL".PadRight(50)+$" {Money(closeLines.Sum(x=>x.Item3)),14} {Money(closeLines.Sum(x=>x.Item4)),14}");
        s.AppendLine();s.AppendLine("IxvoLor closes fiscal-year revenue and expense balances to 3100 Retained Earnings while preserving the original transaction history.");
        File.WriteAllText(path,s.ToString());return path;
    }
    /// <summary>
    /// Amounts under half a cent print blank, so the zero side of each debit or credit line stays
    /// empty.
    /// </summary>
    private static string Money(decimal amount)=>Math.Abs(amount)<Tolerance?"":amount.ToString("C2");
    /// <summary>
    /// Names longer than max are cut to max-1 characters plus an ellipsis, so the column width
    /// stays at max.
    /// </summary>
    private static string Trim(string value,int max)=>value.Length<=max?value:value[..Math.Max(0,max-1)]+"…";
    /// <summary>
    /// Null or DBNull reads as zero. Invariant culture keeps decimal parsing independent of the
    /// machine locale.
    /// </summary>
    private static decimal D(object? value)=>value==null||value==DBNull.Value?0:Convert.ToDecimal(value,CultureInfo.InvariantCulture);
}
