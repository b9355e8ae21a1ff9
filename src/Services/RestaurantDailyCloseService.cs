/*
 * Keeps the daily sales close for a restaurant in RestaurantDailyCloses, one business date per
 * close, with numbered revisions. Load returns the highest revision for a date, or settings-based
 * defaults if there is none. SaveDraft upserts that revision as a Draft. Post validates the close,
 * builds a balanced journal with BuildPostingLines, writes JournalEntries and JournalLines, and
 * marks the row Posted. Reverse writes a mirror journal, marks both the journal and the close
 * Reversed, and clones the close as a Draft at the next revision. Each write runs in one SQLite
 * transaction, and amounts are stored as integer minor units through MoneyMath.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;
using IxvoLor.App.Models;

namespace IxvoLor.App.Services;

/// <summary>Balanced daily restaurant sales closing journal. Tips, tax and gift cards are payables/liabilities, not revenue.</summary>
public static class RestaurantDailyCloseService
{
    /// <summary>
    /// Written as Source on every journal entry and used as the audit subject, so entries for this
    /// close can be found by this exact text.
    /// </summary>
    private const string SourceName = "Restaurant Daily Close";

    /// <summary>
    /// Reads by business date rather than Id, so the caller always gets the newest revision for
    /// that day, whatever its status.
    /// </summary>
    public static RestaurantDailyCloseEdit Load(DateTime businessDate)
    {
        // Needs only View permission, and unlike the write paths it does not check the business
        // edition.
        PermissionService.Demand(PermissionService.Code("CashSales", "View"), "view Restaurant Daily Close");
        using var c = Database.Open();
        using var cmd = c.CreateCommand();
        // Ordering by Revision DESC means that after a reversal, the Draft cloned at revision+1 is
        // the row returned. Notes is coalesced so that GetString reads an empty string rather than
        // a NULL.
        cmd.CommandText = "SELECT Id,BusinessDate,FoodSalesMinor,BeverageSalesMinor,CateringSalesMinor,DeliverySalesMinor,ServiceChargeRevenueMinor,PrivateEventSalesMinor,OtherSalesMinor,DiscountsCompsMinor,RefundsVoidsMinor,SalesTaxMinor,CardTipsMinor,GiftCardsSoldMinor,CashTenderMinor,CardTenderMinor,DeliveryAppTenderMinor,GiftCardsRedeemedMinor,BeginningCashMinor,ActualCashCountMinor,DepositAmountMinor,COALESCE(Notes,''),CashGL,CardClearingGL,DeliveryClearingGL,DepositCheckingGL,GiftCardLiabilityGL,TipLiabilityGL,SalesTaxLiabilityGL,CashOverShortGL\nFROM RestaurantDailyCloses WHERE BusinessDate=$d ORDER BY Revision DESC LIMIT 1";
        // The date is matched as yyyy-MM-dd text, so any time of day on businessDate finds the
        // same row.
        cmd.Parameters.AddWithValue("$d", businessDate.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        using var r = cmd.ExecuteReader();
        // With no row, the result has an empty Id, and the save paths then assign one.
        if (!r.Read()) return DefaultEdit(businessDate);
        // The ordinals must stay in step with the SELECT list: 2–20 are minor-unit integers turned
        // into decimals by M, and 21–29 are text.
        return new RestaurantDailyCloseEdit
        {
            Id = r.GetString(0), BusinessDate = DateTime.Parse(r.GetString(1), CultureInfo.InvariantCulture),
            FoodSales = M(r,2), BeverageSales = M(r,3), CateringSales = M(r,4), DeliverySales = M(r,5), ServiceChargeRevenue = M(r,6), PrivateEventSales = M(r,7), OtherSales = M(r,8),
            DiscountsComps = M(r,9), RefundsVoids = M(r,10), SalesTax = M(r,11), CardTips = M(r,12), GiftCardsSold = M(r,13), CashTender = M(r,14), CardTender = M(r,15), DeliveryAppTender = M(r,16), GiftCardsRedeemed = M(r,17),
            BeginningCash = M(r,18), ActualCashCount = M(r,19), DepositAmount = M(r,20), Notes = r.GetString(21), CashGL = r.GetString(22), CardClearingGL = r.GetString(23), DeliveryClearingGL = r.GetString(24), DepositCheckingGL = r.GetString(25),
            GiftCardLiabilityGL = r.GetString(26), TipLiabilityGL = r.GetString(27), SalesTaxLiabilityGL = r.GetString(28), CashOverShortGL = r.GetString(29)
        };
    }

    /// <summary>
    /// Only the date and G/L numbers are filled in; each amount keeps its default. The sales-tax
    /// key has no "Restaurant." prefix, so it reads a setting that is not specific to this screen.
    /// </summary>
    public static RestaurantDailyCloseEdit DefaultEdit(DateTime businessDate) => new()
    {
        BusinessDate = businessDate.Date,
        CashGL = SettingsService.Get("Restaurant.CashGL", "1030"),
        CardClearingGL = SettingsService.Get("Restaurant.CardClearingGL", "1050"),
        DeliveryClearingGL = SettingsService.Get("Restaurant.DeliveryClearingGL", "1040"),
        DepositCheckingGL = SettingsService.Get("Restaurant.DepositCheckingGL", "1010"),
        GiftCardLiabilityGL = SettingsService.Get("Restaurant.GiftCardLiabilityGL", "2510"),
        TipLiabilityGL = SettingsService.Get("Restaurant.TipLiabilityGL", "2520"),
        SalesTaxLiabilityGL = SettingsService.Get("SalesTaxPayableGL", "2410"),
        CashOverShortGL = SettingsService.Get("Restaurant.CashOverShortGL", "6180")
    };

    /// <summary>
    /// Checks edition, Edit permission, licence and non-negative amounts only, with no
    /// reconciliation, so an unbalanced or incomplete day can still be saved. Returns the close's
    /// row Id.
    /// </summary>
    public static string SaveDraft(RestaurantDailyCloseEdit edit)
    {
        DemandRestaurant();
        PermissionService.Demand(PermissionService.Code("CashSales", "Edit"), "save a Restaurant Daily Close draft");
        LicenseService.EnsureWriteAllowed("saving a Restaurant Daily Close draft");
        ValidateNonnegative(edit);
        using var c = Database.Open();
        using var tx = c.BeginTransaction();
        // Reading inside the transaction keeps the status check and the upsert against the same
        // state of the row.
        var id = ReadIdentity(c, tx, edit.BusinessDate);
        // Only the newest revision is checked, so once Reverse has added a Draft at a higher
        // revision, saving is allowed again.
        if (id.status is "Posted" or "Reversed") throw new InvalidOperationException($"{edit.BusinessDate:d} is already {id.status.ToLowerInvariant()}. Posted Restaurant closes cannot be edited.");
        // The stored Id of the newest revision wins over edit.Id, and a new GUID is used only when
        // both are blank. This way a save after reversal updates the cloned Draft, not the
        // reversed row.
        var pkId = string.IsNullOrWhiteSpace(id.id) ? (string.IsNullOrWhiteSpace(edit.Id) ? Guid.NewGuid().ToString() : edit.Id) : id.id;
        // A new date starts at revision 1; otherwise the draft overwrites the current revision in
        // place rather than adding one.
        var rev = id.revision <= 0 ? 1 : id.revision;
        // Carries forward the journal and reversal ids already on the row, so a draft save does
        // not clear them.
        Upsert(c, tx, pkId, rev, edit, "Draft", id.journalId, id.reversalId);
        AuditService.Log(c, tx, "SAVE", SourceName, edit.BusinessDate.ToString("yyyy-MM-dd"), $"Draft; net sales {edit.NetSales:C2}; tenders {edit.TenderTotal:C2}");
        tx.Commit();
        return pkId;
    }

    /// <summary>
    /// Steps in order: edition, Post permission, licence, input validation before any database
    /// work, then open period, status, accounts, balance, journal header, lines, close row and
    /// audit. A throw at any step before Commit leaves the transaction uncommitted, so no partial
    /// journal is kept.
    /// </summary>
    public static string Post(RestaurantDailyCloseEdit edit)
    {
        DemandRestaurant();
        PermissionService.Demand(PermissionService.Code("CashSales", "Post"), "close and post the restaurant business day");
        LicenseService.EnsureWriteAllowed("posting Restaurant Daily Close");
        ValidateForPost(edit);
        using var c = Database.Open();
        using var tx = c.BeginTransaction();
        // The accounting period is checked for the business date itself, which is also the journal
        // date.
        AccountingPeriodService.EnsureOpen(c, tx, edit.BusinessDate, "posting this Restaurant Daily Close");
        var id = ReadIdentity(c, tx, edit.BusinessDate);
        // Posting a second time for one date is refused, so each business date has at most one
        // live posted journal from this path.
        if (id.status == "Posted") throw new InvalidOperationException($"Restaurant business date {edit.BusinessDate:d} is already posted. Select the existing close instead of posting it twice.");
        // After Reverse, the newest revision should be the cloned Draft, so finding Reversed here
        // means the caller's view is out of date.
        if (id.status == "Reversed") throw new InvalidOperationException($"Restaurant business date {edit.BusinessDate:d} was reversed. A correction draft should exist as the next revision; refresh before posting.");
        // Runs after the status checks and inside the transaction, so the accounts are checked as
        // they are at posting time.
        ValidateAccounts(c, tx, edit);
        var recordId = string.IsNullOrWhiteSpace(id.id) ? (string.IsNullOrWhiteSpace(edit.Id) ? Guid.NewGuid().ToString() : edit.Id) : id.id;
        // Posting keeps the current revision number; only Reverse raises it.
        var revision = id.revision <= 0 ? 1 : id.revision;
        // BuildPostingLines runs ValidateForPost again, so it is safe to call on its own, for
        // example for a preview.
        var lines = BuildPostingLines(edit);
        var d = lines.Sum(x => x.DebitMinor); var cr = lines.Sum(x => x.CreditMinor);
        // Sums are in minor units. Example: food 100.00, discounts 10.00, tax 7.20, tips 5.00,
        // card tender 102.20 gives debits 10220+1000=11220 and credits 10000+720+500=11220. The
        // over/short and deposit lines come in equal pairs and do not change the balance. An empty
        // journal (d=0) is rejected as well.
        if (d <= 0 || d != cr) throw new InvalidOperationException($"Restaurant Daily Close is out of balance. Debits {MoneyMath.FromMinor(d):C2}; credits {MoneyMath.FromMinor(cr):C2}.");
        var journalId = Guid.NewGuid().ToString();
        // Local time with milliseconds, shared by CreatedAt, PostedAt and UpdatedAt so all three
        // match.
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        using (var ins = c.CreateCommand())
        {
            ins.Transaction = tx;
            // The header is inserted already Posted. Ref is "RDC-" plus the business date as
            // yyyyMMdd, and SourceId points back to the close row Id.
            ins.CommandText = "INSERT INTO JournalEntries(Id,Date,Ref,Payee,Memo,Customer,Job,Source,SourceId,CreatedAt,Status,PostedAt,UpdatedAt,ReversalOfEntryId,ReversalEntryId)\nVALUES($id,$dt,$ref,'Restaurant','Daily restaurant sales close','','',$source,$sid,$now,'Posted',$now,$now,'','')";
            ins.Parameters.AddWithValue("$id", journalId); ins.Parameters.AddWithValue("$dt", edit.BusinessDate.ToString("yyyy-MM-dd")); ins.Parameters.AddWithValue("$ref", "RDC-" + edit.BusinessDate.ToString("yyyyMMdd")); ins.Parameters.AddWithValue("$source", SourceName); ins.Parameters.AddWithValue("$sid", recordId); ins.Parameters.AddWithValue("$now", now);
            ins.ExecuteNonQuery();
        }
        // Line numbers start at 1 and follow the order from BuildPostingLines; Reverse copies
        // lines in this LineNo order.
        var line = 0; foreach (var l in lines) InsertLine(c, tx, journalId, ++line, l);
        // Saves the close as Posted with its journal id and an empty reversal id, in the same
        // transaction as the journal.
        Upsert(c, tx, recordId, revision, edit, "Posted", journalId, "");
        AuditService.Log(c, tx, "POST", SourceName, edit.BusinessDate.ToString("yyyy-MM-dd"), $"Net sales {edit.NetSales:C2}; tax {edit.SalesTax:C2}; card tips {edit.CardTips:C2}; tenders {edit.TenderTotal:C2}; cash variance {edit.CashOverShort:C2}; deposit {edit.DepositAmount:C2}; JE {journalId}");
        tx.Commit(); return recordId;
    }

    /// <summary>
    /// Works from the close Id, not the date. The reversal can be dated on a different day, and
    /// that day's period must be open. Returns the id of the reversal journal.
    /// </summary>
    public static string Reverse(string closeId, DateTime reversalDate)
    {
        DemandRestaurant();
        PermissionService.Demand(PermissionService.Code("CashSales", "VoidReverse"), "reverse a posted Restaurant Daily Close");
        LicenseService.EnsureWriteAllowed("reversing Restaurant Daily Close");
        using var c = Database.Open(); using var tx = c.BeginTransaction();
        AccountingPeriodService.EnsureOpen(c, tx, reversalDate, "reversing this Restaurant Daily Close");
        string businessDate, entryId, status; int revision;
        using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "SELECT BusinessDate,Revision,Status,COALESCE(JournalEntryId,'') FROM RestaurantDailyCloses WHERE Id=$id"; cmd.Parameters.AddWithValue("$id", closeId); using var r = cmd.ExecuteReader(); if (!r.Read()) throw new InvalidOperationException("The Restaurant Daily Close was not found."); businessDate = r.GetString(0); revision = r.GetInt32(1); status = r.GetString(2); entryId = r.GetString(3); }
        // A Posted status with no journal id is also refused, because there would be no lines to
        // mirror.
        if (status != "Posted" || string.IsNullOrWhiteSpace(entryId)) throw new InvalidOperationException("Only a posted Restaurant Daily Close can be reversed.");
        var reversalJournalId = Guid.NewGuid().ToString();
        var ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        // The reversal is dated reversalDate but its Ref uses the original business date, and
        // ReversalOfEntryId links it to the journal being undone.
        using (var e = c.CreateCommand()) { e.Transaction = tx; e.CommandText = "INSERT INTO JournalEntries(Id,Date,Ref,Payee,Memo,Customer,Job,Source,SourceId,CreatedAt,Status,PostedAt,UpdatedAt,ReversalOfEntryId,ReversalEntryId)\nVALUES($id,$dt,$ref,'Restaurant','Restaurant Daily Close reversal','','',$source,$sid,$now,'Posted',$now,$now,$orig,'')"; e.Parameters.AddWithValue("$id", reversalJournalId); e.Parameters.AddWithValue("$dt", reversalDate.Date.ToString("yyyy-MM-dd")); e.Parameters.AddWithValue("$ref", "RDC-REV-" + DateTime.Parse(businessDate, CultureInfo.InvariantCulture).ToString("yyyyMMdd")); e.Parameters.AddWithValue("$source", SourceName); e.Parameters.AddWithValue("$sid", closeId); e.Parameters.AddWithValue("$now", ts); e.Parameters.AddWithValue("$orig", entryId); e.ExecuteNonQuery(); }
        // Debits and credits are swapped line by line. For example, a 5000 minor debit to the cash
        // G/L becomes a 5000 credit with Credit 50.0, where the decimal columns come from
        // minor/100.0.
        using (var lines = c.CreateCommand()) { lines.Transaction = tx; lines.CommandText = "INSERT INTO JournalLines(EntryId,LineNo,GL,Debit,Credit,DebitMinor,CreditMinor)\nSELECT $new,LineNo,GL,CreditMinor/100.0,DebitMinor/100.0,CreditMinor,DebitMinor FROM JournalLines WHERE EntryId=$old ORDER BY LineNo"; lines.Parameters.AddWithValue("$new", reversalJournalId); lines.Parameters.AddWithValue("$old", entryId); lines.ExecuteNonQuery(); }
        // The WHERE clause is a concurrency guard. If the original journal is no longer Posted, or
        // another reversal already set ReversalEntryId, no row is updated and the exception rolls
        // everything back.
        using (var a = c.CreateCommand()) { a.Transaction = tx; a.CommandText = "UPDATE JournalEntries SET Status='Reversed',ReversalEntryId=$rev,UpdatedAt=$now WHERE Id=$id AND Status='Posted' AND COALESCE(ReversalEntryId,'')=''"; a.Parameters.AddWithValue("$rev", reversalJournalId); a.Parameters.AddWithValue("$now", ts); a.Parameters.AddWithValue("$id", entryId); if (a.ExecuteNonQuery() != 1) throw new InvalidOperationException("The posted close changed before reversal could commit."); }
        // The same guard applies to the close row, so two reversals of one close cannot both
        // commit.
        using (var u = c.CreateCommand()) { u.Transaction = tx; u.CommandText = "UPDATE RestaurantDailyCloses SET Status='Reversed',ReversalEntryId=$rev,UpdatedAt=$now,UpdatedBy=$by WHERE Id=$id AND Status='Posted'"; u.Parameters.AddWithValue("$rev", reversalJournalId); u.Parameters.AddWithValue("$now", ts); u.Parameters.AddWithValue("$by", SessionService.Current?.Username ?? "SYSTEM"); u.Parameters.AddWithValue("$id", closeId); if (u.ExecuteNonQuery() != 1) throw new InvalidOperationException("The Restaurant Daily Close changed before reversal could commit."); }
        // Copies the reversed row into a new Draft with a fresh GUID and revision+1. Amounts,
        // stored totals, G/Ls and notes carry over, and the journal links are cleared. Load and
        // SaveDraft then pick this row as the newest revision, while the reversed row stays as
        // history.
        using (var n = c.CreateCommand()) { n.Transaction = tx; n.CommandText = "INSERT INTO RestaurantDailyCloses(Id,BusinessDate,Revision,Status,FoodSalesMinor,BeverageSalesMinor,CateringSalesMinor,DeliverySalesMinor,ServiceChargeRevenueMinor,PrivateEventSalesMinor,OtherSalesMinor,DiscountsCompsMinor,RefundsVoidsMinor,SalesTaxMinor,CardTipsMinor,GiftCardsSoldMinor,CashTenderMinor,CardTenderMinor,DeliveryAppTenderMinor,GiftCardsRedeemedMinor,BeginningCashMinor,ActualCashCountMinor,DepositAmountMinor,GrossSalesMinor,NetSalesMinor,TenderTotalMinor,CashOverShortMinor,EndingCashMinor,CashGL,CardClearingGL,DeliveryClearingGL,DepositCheckingGL,GiftCardLiabilityGL,TipLiabilityGL,SalesTaxLiabilityGL,CashOverShortGL,JournalEntryId,ReversalEntryId,Notes,CreatedAt,CreatedBy,UpdatedAt,UpdatedBy)\nSELECT $new,BusinessDate,$revision,'Draft',FoodSalesMinor,BeverageSalesMinor,CateringSalesMinor,DeliverySalesMinor,ServiceChargeRevenueMinor,PrivateEventSalesMinor,OtherSalesMinor,DiscountsCompsMinor,RefundsVoidsMinor,SalesTaxMinor,CardTipsMinor,GiftCardsSoldMinor,CashTenderMinor,CardTenderMinor,DeliveryAppTenderMinor,GiftCardsRedeemedMinor,BeginningCashMinor,ActualCashCountMinor,DepositAmountMinor,GrossSalesMinor,NetSalesMinor,TenderTotalMinor,CashOverShortMinor,EndingCashMinor,CashGL,CardClearingGL,DeliveryClearingGL,DepositCheckingGL,GiftCardLiabilityGL,TipLiabilityGL,SalesTaxLiabilityGL,CashOverShortGL,'','',Notes,$now,$by,$now,$by FROM RestaurantDailyCloses WHERE Id=$old"; n.Parameters.AddWithValue("$new", Guid.NewGuid().ToString()); n.Parameters.AddWithValue("$revision", revision+1); n.Parameters.AddWithValue("$now", ts); n.Parameters.AddWithValue("$by", SessionService.Current?.Username ?? "SYSTEM"); n.Parameters.AddWithValue("$old", closeId); n.ExecuteNonQuery(); }
        // The audit key is the original business date, matching the SAVE and POST entries for that
        // day.
        AuditService.Log(c, tx, "REVERSE", SourceName, businessDate, "Reversal JE " + reversalJournalId + "; original JE " + entryId);
        tx.Commit(); return reversalJournalId;
    }

    /// <summary>
    /// Lists every revision, not only the newest per date, with at most 366 rows. Values below 1
    /// become 1.
    /// </summary>
    public static List<RestaurantDailyCloseRow> History(int limit = 60)
    {
        PermissionService.Demand(PermissionService.Code("CashSales", "View"), "view Restaurant Daily Close history");
        using var c = Database.Open(); using var cmd = c.CreateCommand();
        // date() sorts by calendar day; within a day, the most recently created revision comes
        // first.
        cmd.CommandText = "SELECT Id,BusinessDate,Revision,Status,GrossSalesMinor,NetSalesMinor,SalesTaxMinor,CardTipsMinor,GiftCardsSoldMinor,TenderTotalMinor,CashOverShortMinor,DepositAmountMinor,EndingCashMinor,COALESCE(JournalEntryId,''),COALESCE(ReversalEntryId,''),COALESCE(Notes,'')\nFROM RestaurantDailyCloses ORDER BY date(BusinessDate) DESC,CreatedAt DESC LIMIT $limit";
        cmd.Parameters.AddWithValue("$limit", Math.Clamp(limit,1,366)); using var r = cmd.ExecuteReader(); var rows = new List<RestaurantDailyCloseRow>();
        while (r.Read()) rows.Add(new RestaurantDailyCloseRow { Id=r.GetString(0), BusinessDate=DateTime.Parse(r.GetString(1), CultureInfo.InvariantCulture), Revision=r.GetInt32(2), Status=r.GetString(3), GrossSalesMinor=r.GetInt64(4), NetSalesMinor=r.GetInt64(5), SalesTaxMinor=r.GetInt64(6), CardTipsMinor=r.GetInt64(7), GiftCardsSoldMinor=r.GetInt64(8), TenderTotalMinor=r.GetInt64(9), CashOverShortMinor=r.GetInt64(10), DepositAmountMinor=r.GetInt64(11), EndingCashMinor=r.GetInt64(12), JournalEntryId=r.GetString(13), ReversalEntryId=r.GetString(14), Notes=r.GetString(15) });
        return rows;
    }

    /// <summary>
    /// Amounts are converted to minor units, and zero amounts produce no line. Tenders and redeemed
    /// gift cards are debits; discounts (4070) and refunds (4090) are debits against revenue. Sales
    /// by category, tax, tips and gift cards sold are credits. The revenue and contra G/L numbers
    /// are fixed here rather than read from settings.
    /// </summary>
    public static IReadOnlyList<RestaurantClosePostingLine> BuildPostingLines(RestaurantDailyCloseEdit e)
    {
        ValidateForPost(e); var lines = new List<RestaurantClosePostingLine>();
        // These local helpers append to lines and skip any amount that rounds to zero or less.
        void Dr(string gl, decimal amount,string label) { var m=MoneyMath.ToMinor(amount); if(m>0) lines.Add(new(gl,m,0,label)); }
        void Cr(string gl, decimal amount,string label) { var m=MoneyMath.ToMinor(amount); if(m>0) lines.Add(new(gl,0,m,label)); }
        Dr(e.CashGL,e.CashTender,"Cash tender"); Dr(e.CardClearingGL,e.CardTender,"Card tender"); Dr(e.DeliveryClearingGL,e.DeliveryAppTender,"Delivery-app tender"); Dr(e.GiftCardLiabilityGL,e.GiftCardsRedeemed,"Gift cards redeemed"); Dr("4070",e.DiscountsComps,"Discounts / comps"); Dr("4090",e.RefundsVoids,"Refunds / voids");
        Cr("4010",e.FoodSales,"Food sales"); Cr("4020",e.BeverageSales,"Beverage sales"); Cr("4030",e.CateringSales,"Catering sales"); Cr("4040",e.DeliverySales,"Delivery / online sales"); Cr("4050",e.ServiceChargeRevenue,"Service-charge revenue"); Cr("4060",e.PrivateEventSales,"Private event sales"); Cr("4080",e.OtherSales,"Other restaurant sales"); Cr(e.SalesTaxLiabilityGL,e.SalesTax,"Sales tax payable"); Cr(e.TipLiabilityGL,e.CardTips,"Card tips payable"); Cr(e.GiftCardLiabilityGL,e.GiftCardsSold,"Gift cards sold");
        // A positive variance means more cash than expected: the cash G/L is debited and the
        // over/short G/L credited. A short of 2.50 (over = -250) instead debits over/short 250 and
        // credits cash 250. The checked negation throws rather than overflowing.
        var over = MoneyMath.ToMinor(e.CashOverShort); if(over>0){ lines.Add(new(e.CashGL,over,0,"Cash over")); lines.Add(new(e.CashOverShortGL,0,over,"Cash over")); }
        else if(over<0){ var a=checked((-over)); lines.Add(new(e.CashOverShortGL,a,0,"Cash short")); lines.Add(new(e.CashGL,0,a,"Cash short")); }
        // A deposit moves cash from the drawer to checking as one balanced pair. Its limit, no
        // more than the actual count, is enforced in ValidateForPost.
        var depositMinor = MoneyMath.ToMinor(e.DepositAmount); if(depositMinor>0){ lines.Add(new(e.DepositCheckingGL,depositMinor,0,"Cash deposit")); lines.Add(new(e.CashGL,0,depositMinor,"Cash deposit")); }
        return lines;
    }

    /// <summary>
    /// Rules in order: no negative inputs, gross above zero, net not below zero, tenders
    /// reconciling exactly in minor units, deposit not above the actual cash count, and ending
    /// drawer cash not negative. Each comparison is made after MoneyMath.ToMinor conversion.
    /// </summary>
    private static void ValidateForPost(RestaurantDailyCloseEdit e)
    {
        ValidateNonnegative(e); if (MoneyMath.ToMinor(e.GrossSales)<=0) throw new InvalidOperationException("Enter restaurant sales before closing the day."); if (MoneyMath.ToMinor(e.NetSales)<0) throw new InvalidOperationException("Discounts, comps, refunds and voids cannot exceed gross sales."); if (MoneyMath.ToMinor(e.TenderDifference)!=0) throw new InvalidOperationException($"Payments do not reconcile. Tenders differ from net sales + tax + card tips + gift cards sold by {e.TenderDifference:C2}."); if (MoneyMath.ToMinor(e.DepositAmount)>MoneyMath.ToMinor(e.ActualCashCount)) throw new InvalidOperationException("Cash deposit cannot exceed the actual cash counted at close."); if (MoneyMath.ToMinor(e.EndingCash)<0) throw new InvalidOperationException("Ending drawer cash cannot be negative.");
    }
    /// <summary>
    /// Only entered amounts are checked; derived values such as CashOverShort may be negative and
    /// are handled by BuildPostingLines.
    /// </summary>
    private static void ValidateNonnegative(RestaurantDailyCloseEdit e)
    { if(new[]{e.FoodSales,e.BeverageSales,e.CateringSales,e.DeliverySales,e.ServiceChargeRevenue,e.PrivateEventSales,e.OtherSales,e.DiscountsComps,e.RefundsVoids,e.SalesTax,e.CardTips,e.GiftCardsSold,e.CashTender,e.CardTender,e.DeliveryAppTender,e.GiftCardsRedeemed,e.BeginningCash,e.ActualCashCount,e.DepositAmount}.Any(x=>x<0)) throw new InvalidOperationException("Restaurant Daily Close amounts cannot be negative. Use the Discounts/Comps or Refunds/Voids fields for reductions."); }
    /// <summary>
    /// Cash, card clearing and delivery clearing must be valid Asset accounts even when their
    /// amounts are zero. Deposit checking is required only when there is a deposit, and sales tax
    /// only when tax is entered. The fixed 4010–4090 list, contra accounts included, must be
    /// Revenue or Other Income.
    /// </summary>
    private static void ValidateAccounts(SqliteConnection c, SqliteTransaction tx, RestaurantDailyCloseEdit e)
    { Require(c,tx,e.CashGL,"Cash / Cash on Hand","Asset"); Require(c,tx,e.CardClearingGL,"Card Clearing","Asset"); Require(c,tx,e.DeliveryClearingGL,"Delivery Clearing","Asset"); if(MoneyMath.ToMinor(e.DepositAmount)>0) Require(c,tx,e.DepositCheckingGL,"Deposit Checking","Asset"); Require(c,tx,e.GiftCardLiabilityGL,"Gift Cards Outstanding","Liability"); Require(c,tx,e.TipLiabilityGL,"Tips Payable","Liability"); if(MoneyMath.ToMinor(e.SalesTax)>0) Require(c,tx,e.SalesTaxLiabilityGL,"Sales Tax Payable","Liability"); Require(c,tx,e.CashOverShortGL,"Cash Over / Short","Expense","Other Expense"); foreach(var gl in new[]{"4010","4020","4030","4040","4050","4060","4070","4080","4090"}) Require(c,tx,gl,"Restaurant Revenue / Contra Revenue","Revenue","Other Income"); }
    /// <summary>
    /// A blank G/L fails with a "Select …" message before any query. The lookup trims the number
    /// and treats a NULL Active as active.
    /// </summary>
    private static void Require(SqliteConnection c, SqliteTransaction tx, string gl, string label, params string[] allowedTypes)
    {
        if (string.IsNullOrWhiteSpace(gl)) throw new InvalidOperationException("Select " + label + " G/L.");
        using var cmd = c.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = "SELECT Type FROM Accounts WHERE Number=$g AND COALESCE(Active,1)=1"; cmd.Parameters.AddWithValue("$g", gl.Trim());
        var type = cmd.ExecuteScalar()?.ToString();
        // No matching active account makes ExecuteScalar return null, which fails the same way as
        // a wrong type. Types are compared case-insensitively.
        if (string.IsNullOrWhiteSpace(type) || !allowedTypes.Contains(type, StringComparer.OrdinalIgnoreCase)) throw new InvalidOperationException($"{label} G/L {gl} must be an active {string.Join(" or ", allowedTypes)} account.");
    }

    /// <summary>
    /// Inserts by Id, or updates every column on conflict except CreatedAt and CreatedBy, so the
    /// original creator is kept. Gross, net, tender total, variance and ending cash are stored as
    /// computed at save time, so History reads them without recomputing.
    /// </summary>
    private static void Upsert(SqliteConnection c, SqliteTransaction tx, string id, int revision, RestaurantDailyCloseEdit e, string status, string journalEntryId, string reversalEntryId)
    {
        // Falls back to SYSTEM when there is no current session.
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture); var by = SessionService.Current?.Username ?? "SYSTEM";
        using var cmd = c.CreateCommand(); cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO RestaurantDailyCloses(Id,BusinessDate,Revision,Status,FoodSalesMinor,BeverageSalesMinor,CateringSalesMinor,DeliverySalesMinor,ServiceChargeRevenueMinor,PrivateEventSalesMinor,OtherSalesMinor,DiscountsCompsMinor,RefundsVoidsMinor,SalesTaxMinor,CardTipsMinor,GiftCardsSoldMinor,CashTenderMinor,CardTenderMinor,DeliveryAppTenderMinor,GiftCardsRedeemedMinor,BeginningCashMinor,ActualCashCountMinor,DepositAmountMinor,GrossSalesMinor,NetSalesMinor,TenderTotalMinor,CashOverShortMinor,EndingCashMinor,CashGL,CardClearingGL,DeliveryClearingGL,DepositCheckingGL,GiftCardLiabilityGL,TipLiabilityGL,SalesTaxLiabilityGL,CashOverShortGL,JournalEntryId,ReversalEntryId,Notes,CreatedAt,CreatedBy,UpdatedAt,UpdatedBy)\nVALUES($id,$date,$revision,$status,$food,$bev,$cater,$delivery,$service,$event,$other,$disc,$refund,$tax,$tips,$giftSold,$cash,$card,$app,$giftRedeem,$begin,$actual,$deposit,$gross,$net,$tenders,$variance,$ending,$cashGl,$cardGl,$appGl,$checkGl,$giftGl,$tipGl,$taxGl,$varianceGl,$je,$rev,$notes,$now,$by,$now,$by)\nON CONFLICT(Id) DO UPDATE SET BusinessDate=excluded.BusinessDate,Revision=excluded.Revision,Status=excluded.Status,FoodSalesMinor=excluded.FoodSalesMinor,BeverageSalesMinor=excluded.BeverageSalesMinor,CateringSalesMinor=excluded.CateringSalesMinor,DeliverySalesMinor=excluded.DeliverySalesMinor,ServiceChargeRevenueMinor=excluded.ServiceChargeRevenueMinor,PrivateEventSalesMinor=excluded.PrivateEventSalesMinor,OtherSalesMinor=excluded.OtherSalesMinor,DiscountsCompsMinor=excluded.DiscountsCompsMinor,RefundsVoidsMinor=excluded.RefundsVoidsMinor,SalesTaxMinor=excluded.SalesTaxMinor,CardTipsMinor=excluded.CardTipsMinor,GiftCardsSoldMinor=excluded.GiftCardsSoldMinor,CashTenderMinor=excluded.CashTenderMinor,CardTenderMinor=excluded.CardTenderMinor,DeliveryAppTenderMinor=excluded.DeliveryAppTenderMinor,GiftCardsRedeemedMinor=excluded.GiftCardsRedeemedMinor,BeginningCashMinor=excluded.BeginningCashMinor,ActualCashCountMinor=excluded.ActualCashCountMinor,DepositAmountMinor=excluded.DepositAmountMinor,GrossSalesMinor=excluded.GrossSalesMinor,NetSalesMinor=excluded.NetSalesMinor,TenderTotalMinor=excluded.TenderTotalMinor,CashOverShortMinor=excluded.CashOverShortMinor,EndingCashMinor=excluded.EndingCashMinor,CashGL=excluded.CashGL,CardClearingGL=excluded.CardClearingGL,DeliveryClearingGL=excluded.DeliveryClearingGL,DepositCheckingGL=excluded.DepositCheckingGL,GiftCardLiabilityGL=excluded.GiftCardLiabilityGL,TipLiabilityGL=excluded.TipLiabilityGL,SalesTaxLiabilityGL=excluded.SalesTaxLiabilityGL,CashOverShortGL=excluded.CashOverShortGL,JournalEntryId=excluded.JournalEntryId,ReversalEntryId=excluded.ReversalEntryId,Notes=excluded.Notes,UpdatedAt=excluded.UpdatedAt,UpdatedBy=excluded.UpdatedBy";
        // Notes are trimmed, and null becomes an empty string.
        var p=new Dictionary<string,object?>{["$id"]=id,["$date"]=e.BusinessDate.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),["$revision"]=revision,["$status"]=status,["$food"]=MoneyMath.ToMinor(e.FoodSales),["$bev"]=MoneyMath.ToMinor(e.BeverageSales),["$cater"]=MoneyMath.ToMinor(e.CateringSales),["$delivery"]=MoneyMath.ToMinor(e.DeliverySales),["$service"]=MoneyMath.ToMinor(e.ServiceChargeRevenue),["$event"]=MoneyMath.ToMinor(e.PrivateEventSales),["$other"]=MoneyMath.ToMinor(e.OtherSales),["$disc"]=MoneyMath.ToMinor(e.DiscountsComps),["$refund"]=MoneyMath.ToMinor(e.RefundsVoids),["$tax"]=MoneyMath.ToMinor(e.SalesTax),["$tips"]=MoneyMath.ToMinor(e.CardTips),["$giftSold"]=MoneyMath.ToMinor(e.GiftCardsSold),["$cash"]=MoneyMath.ToMinor(e.CashTender),["$card"]=MoneyMath.ToMinor(e.CardTender),["$app"]=MoneyMath.ToMinor(e.DeliveryAppTender),["$giftRedeem"]=MoneyMath.ToMinor(e.GiftCardsRedeemed),["$begin"]=MoneyMath.ToMinor(e.BeginningCash),["$actual"]=MoneyMath.ToMinor(e.ActualCashCount),["$deposit"]=MoneyMath.ToMinor(e.DepositAmount),["$gross"]=MoneyMath.ToMinor(e.GrossSales),["$net"]=MoneyMath.ToMinor(e.NetSales),["$tenders"]=MoneyMath.ToMinor(e.TenderTotal),["$variance"]=MoneyMath.ToMinor(e.CashOverShort),["$ending"]=MoneyMath.ToMinor(e.EndingCash),["$cashGl"]=e.CashGL,["$cardGl"]=e.CardClearingGL,["$appGl"]=e.DeliveryClearingGL,["$checkGl"]=e.DepositCheckingGL,["$giftGl"]=e.GiftCardLiabilityGL,["$tipGl"]=e.TipLiabilityGL,["$taxGl"]=e.SalesTaxLiabilityGL,["$varianceGl"]=e.CashOverShortGL,["$je"]=journalEntryId,["$rev"]=reversalEntryId,["$notes"]=e.Notes?.Trim()??"",["$now"]=now,["$by"]=by};
        foreach(var kv in p) cmd.Parameters.AddWithValue(kv.Key,kv.Value); cmd.ExecuteNonQuery();
    }
    /// <summary>
    /// Returns the newest revision for the date, or ("",0,"","","") when there is none, which
    /// callers map to revision 1 and a new Id.
    /// </summary>
    private static (string id,int revision,string status,string journalId,string reversalId) ReadIdentity(SqliteConnection c, SqliteTransaction tx, DateTime date)
    { using var cmd=c.CreateCommand(); cmd.Transaction=tx; cmd.CommandText="SELECT Id,Revision,Status,COALESCE(JournalEntryId,''),COALESCE(ReversalEntryId,'') FROM RestaurantDailyCloses WHERE BusinessDate=$d ORDER BY Revision DESC LIMIT 1"; cmd.Parameters.AddWithValue("$d",date.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)); using var r=cmd.ExecuteReader(); return r.Read()? (r.GetString(0),r.GetInt32(1),r.GetString(2),r.GetString(3),r.GetString(4)) : ("",0,"","",""); }
    /// <summary>
    /// Writes each amount twice, as a decimal from MoneyMath.FromMinor and as the exact minor-unit
    /// integer.
    /// </summary>
    private static void InsertLine(SqliteConnection c, SqliteTransaction tx, string entryId, int lineNo, RestaurantClosePostingLine line)
    { using var cmd=c.CreateCommand(); cmd.Transaction=tx; cmd.CommandText="INSERT INTO JournalLines(EntryId,LineNo,GL,Debit,Credit,DebitMinor,CreditMinor) VALUES($e,$n,$g,$d,$c,$dm,$cm)"; cmd.Parameters.AddWithValue("$e",entryId); cmd.Parameters.AddWithValue("$n",lineNo); cmd.Parameters.AddWithValue("$g",line.GL); cmd.Parameters.AddWithValue("$d",MoneyMath.FromMinor(line.DebitMinor)); cmd.Parameters.AddWithValue("$c",MoneyMath.FromMinor(line.CreditMinor)); cmd.Parameters.AddWithValue("$dm",line.DebitMinor); cmd.Parameters.AddWithValue("$cm",line.CreditMinor); cmd.ExecuteNonQuery(); }
    private static decimal M(SqliteDataReader r, int index) => MoneyMath.FromMinor(r.GetInt64(index));
    /// <summary>
    /// The profile must match this exact text; only the write paths call it.
    /// </summary>
    private static void DemandRestaurant() { if (BusinessProfileService.Current != "Restaurant / Food Service") throw new InvalidOperationException("Restaurant Daily Close is available only in the Restaurant / Food Service edition."); }
}
