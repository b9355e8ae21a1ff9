/*
 * Manages trucking loads in a SQLite database. This covers each load's estimated costs, customer
 * charges, linked Jobs row, optional invoice draft, and the fleet equipment assigned to it.
 * SaveLoad runs everything in one transaction. It checks the model, resolves driver and equipment
 * against their records, and writes the Jobs row and then the load. It then replaces the cost and
 * charge lines, mirrors costs into JobExpectedCosts, and finally stores the computed quote as the
 * job's contract amount. Load status comes in two kinds: operational values set by the user, and
 * invoice-driven values that CreateInvoiceDraft, the Release methods and
 * SynchronizeInvoiceLifecycle write. JobStatusForLoadStatus maps every load status onto the linked
 * job's status.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using IxvoLor.App.Data;
using IxvoLor.App.Models;
using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Services;

/// <summary>
/// Static service: every public read opens its own connection, while the lifecycle helpers that
/// take a connection and transaction join the caller's transaction.
/// </summary>
public static class TruckingCarrierService
{
    /// <summary>
    /// Cost category names for estimated-cost lines. "Other Direct Load Cost" is also the fallback
    /// category that ReplaceCosts and SyncJobExpectedCosts write for a blank category.
    /// </summary>
    public static readonly string[] DefaultCostCategories =
    [
        "Driver Pay", "Fuel", "Permits", "Pilot / Escort Services", "Tolls / Scale Fees", "Subhaul / Owner-Operator", "Other Direct Load Cost"
    ];

    /// <summary>
    /// Only "Rate Per Loaded Mile", "Cost + Markup" and "Target Margin" are matched by name in
    /// CalculateBasePrice. "Flat / All-In", "Manual Fixed Price" and any other text all price at
    /// FlatPrice.
    /// </summary>
    public static readonly string[] PricingMethods =
    [
        "Flat / All-In", "Rate Per Loaded Mile", "Cost + Markup", "Target Margin", "Manual Fixed Price"
    ];

    /// <summary>
    /// The statuses a user may pick. EnsureUserControlledStatus accepts any of them
    /// case-insensitively and rejects everything else, including the system-controlled values.
    /// </summary>
    public static readonly string[] OperationalStatuses =
    [
        "Quoted", "Accepted", "Dispatched", "In Transit", "Delivered", "Canceled"
    ];

    /// <summary>
    /// Statuses derived from the linked invoice. SaveLoad rejects them as manual input, and
    /// JobStatusForLoadStatus maps all three to a Completed job.
    /// </summary>
    public static readonly string[] SystemControlledStatuses =
    [
        "Invoice Draft", "Invoiced", "Closed"
    ];

    public static IReadOnlyList<TruckingLoadListRow> ListLoads()
    {
        // Needs the Jobs View permission before anything is read.
        PermissionService.Demand(PermissionService.Code("Jobs","View"), "view trucking loads");
        using var c = Database.Open();
        using var cmd = c.CreateCommand();
        // Sorted newest pickup date first. Ties are broken by LoadNo descending, which compares as
        // text.
        cmd.CommandText = "SELECT Id,LoadNo,JobNo,COALESCE(PickupAt,''),Customer,COALESCE(Pickup,''),COALESCE(Delivery,''),COALESCE(DriverName,''),COALESCE(TractorUnit,''),COALESCE(TrailerUnit,''),Status\nFROM TruckingLoads ORDER BY date(PickupAt) DESC,LoadNo DESC";
        // All list rows are buffered and the reader is closed before the per-load queries below
        // run on the same connection.
        var raw = new List<(string Id,string LoadNo,string JobNo,string Pickup,string Customer,string From,string To,string Driver,string Tractor,string Trailer,string Status)>();
        using (var r = cmd.ExecuteReader())
            while (r.Read()) raw.Add((r.GetString(0),r.GetString(1),r.GetString(2),r.GetString(3),r.GetString(4),r.GetString(5),r.GetString(6),r.GetString(7),r.GetString(8),r.GetString(9),r.GetString(10)));

        var rows = new List<TruckingLoadListRow>();
        foreach (var x in raw)
        {
            // Each row reloads the full load and computes its profit, so the list's cost and
            // revenue figures come from the same calculation as Profit.
            var load = ReadLoad(c, x.Id);
            var profit = Profit(c, load);
            rows.Add(new TruckingLoadListRow
            {
                Id = x.Id, LoadNo = x.LoadNo, JobNo = x.JobNo, PickupDate = ParseDate(x.Pickup),
                Customer = x.Customer, Lane = x.From + " → " + x.To, Driver = x.Driver,
                Equipment = string.Join(" / ", new[] { load.TractorUnit, load.TrailerUnit }.Where(v => !string.IsNullOrWhiteSpace(v))),
                Status = x.Status, EstimatedCost = profit.EstimatedCost, QuotedRevenue = profit.QuotedRevenue
            });
        }
        return rows;
    }

    /// <summary>
    /// Returns null when no load has this id.
    /// </summary>
    public static TruckingLoadModel? GetLoad(string id)
    {
        PermissionService.Demand(PermissionService.Code("Jobs","View"), "view a trucking load");
        using var c = Database.Open();
        // Runs without a transaction; ReadLoad accepts a null transaction.
        return ReadLoad(c, id);
    }

    /// <summary>
    /// Lists contacts offered as expected-cost vendors. NormalizeExpectedCostVendor applies the
    /// same active and type filter when a cost line is saved.
    /// </summary>
    public static IReadOnlyList<string> ExpectedCostVendors()
    {
        PermissionService.Demand(PermissionService.Code("Jobs","View"), "view expected-cost vendors for dispatch");
        using var c = Database.Open(); using var q = c.CreateCommand();
        // A null Active value counts as active, and only Vendor or Both contact types qualify.
        q.CommandText = "SELECT Name FROM Contacts WHERE COALESCE(Active,1)=1 AND Type IN ('Vendor','Both') ORDER BY Name";
        using var r = q.ExecuteReader(); var rows = new List<string>(); while (r.Read()) rows.Add(r.GetString(0)); return rows;
    }

    /// <summary>
    /// Reads the stored estimated-cost lines for one load, converting minor units to currency by
    /// dividing by 100.0, ordered by SortOrder and then Category.
    /// </summary>
    public static List<TruckingCostRow> Costs(string loadId)
    {
        PermissionService.Demand(PermissionService.Code("Jobs","View"), "view estimated load costs");
        using var c=Database.Open(); using var q=c.CreateCommand(); q.CommandText="SELECT Id,SortOrder,Category,COALESCE(Description,''),COALESCE(VendorContactId,''),COALESCE(VendorName,''),EstimatedAmountMinor/100.0 FROM TruckingLoadEstimatedCosts WHERE LoadId=$id ORDER BY SortOrder,Category"; q.Parameters.AddWithValue("$id",loadId); using var r=q.ExecuteReader();
        var rows=new List<TruckingCostRow>(); while(r.Read()) rows.Add(new TruckingCostRow{Id=r.GetString(0),SortOrder=r.GetInt32(1),Category=r.GetString(2),Description=r.GetString(3),VendorContactId=r.GetString(4),VendorName=r.GetString(5),EstimatedAmount=r.GetDouble(6)}); return rows;
    }

    /// <summary>
    /// Reads the customer charge lines for one load. A null Unit reads as "Each", and RateMinor is
    /// converted to currency by dividing by 100.0.
    /// </summary>
    public static List<TruckingChargeRow> Charges(string loadId)
    {
        PermissionService.Demand(PermissionService.Code("Jobs","View"), "view trucking customer charges");
        using var c=Database.Open(); using var q=c.CreateCommand(); q.CommandText="SELECT Id,SortOrder,ChargeType,COALESCE(Description,''),Quantity,COALESCE(Unit,'Each'),RateMinor/100.0,RevenueGL FROM TruckingLoadCharges WHERE LoadId=$id ORDER BY SortOrder,ChargeType"; q.Parameters.AddWithValue("$id",loadId); using var r=q.ExecuteReader();
        var rows=new List<TruckingChargeRow>(); while(r.Read()) rows.Add(new TruckingChargeRow{Id=r.GetString(0),SortOrder=r.GetInt32(1),ChargeType=r.GetString(2),Description=r.GetString(3),Quantity=r.GetDouble(4),Unit=r.GetString(5),Rate=r.GetDouble(6),RevenueGL=r.GetString(7)}); return rows;
    }

    /// <summary>
    /// Decides whether an edit would change anything a linked invoice already bills. Pricing
    /// inputs, the recomputed base price, customer-facing text, pickup and delivery dates, loaded
    /// miles and every non-zero charge line count. Deadhead miles, equipment, commodity and
    /// dimensions are not compared.
    /// </summary>
    private static bool BillingSnapshotChanged(TruckingLoadModel existing, IReadOnlyList<TruckingCostRow> existingCosts, IReadOnlyList<TruckingChargeRow> existingCharges, TruckingLoadModel proposed, IReadOnlyList<TruckingCostRow> proposedCosts, IReadOnlyList<TruckingChargeRow> proposedCharges)
    {
        // Tolerance of just under half a cent: 100.004 against 100.00 counts as equal, while
        // 100.005 against 100.00 counts as different.
        bool different(double left, double right) => Math.Abs(left - right) > 0.0049;
        // bds trims both strings and compares ordinally, so a trailing space is ignored but a
        // change of letter case counts as a difference.
        if (bds(existing.PricingMethod, proposed.PricingMethod) || different(existing.RatePerMile, proposed.RatePerMile) || different(existing.FlatPrice, proposed.FlatPrice) || different(existing.MarkupPercent, proposed.MarkupPercent) || different(existing.TargetMarginPercent, proposed.TargetMarginPercent))
            return true;

        // Negative estimates are clamped to zero, as in SaveLoad and CalculateBasePrice, so both
        // totals are built the same way.
        double oldCost = existingCosts.Sum(x => Math.Max(0, x.EstimatedAmount));
        double newCost = proposedCosts.Sum(x => Math.Max(0, x.EstimatedAmount));
        // Recomputes the base price on both sides, so a cost change alone can lock billing. Under
        // Cost + Markup at 20%, costs rising from 1000 to 1100 move the base price from 1200 to
        // 1320.
        double existingBase = CalculateBasePrice(existing.PricingMethod, oldCost, existing.LoadedMiles, existing.RatePerMile, existing.FlatPrice, existing.MarkupPercent, existing.TargetMarginPercent);
        double proposedBase = CalculateBasePrice(proposed.PricingMethod, newCost, proposed.LoadedMiles, proposed.RatePerMile, proposed.FlatPrice, proposed.MarkupPercent, proposed.TargetMarginPercent);
        if (different(existingBase, proposedBase)) return true;

        if (bds(existing.Customer, proposed.Customer) || bds(existing.CustomerPO, proposed.CustomerPO) || bds(existing.Pickup, proposed.Pickup) || bds(existing.Delivery, proposed.Delivery) || bds(existing.DriverName, proposed.DriverName) || bds(existing.Notes, proposed.Notes))
            return true;
        // Only the calendar date is compared, so moving a pickup from 08:00 to 14:00 on the same
        // day does not count as a change.
        if (existing.PickupAt.Date != proposed.PickupAt.Date || existing.DeliveryAt.Date != proposed.DeliveryAt.Date || different(existing.LoadedMiles, proposed.LoadedMiles))
            return true;

        // Near-zero charge lines are dropped, so adding or removing an empty line is not a change.
        // Both sides are sorted by SortOrder and then ordinal Id so they can be paired by
        // position.
        var oldRows = existingCharges.Where(x => Math.Abs(x.Amount) >= 0.005).OrderBy(x => x.SortOrder).ThenBy(x => x.Id, StringComparer.Ordinal).ToList();
        var newRows = proposedCharges.Where(x => Math.Abs(x.Amount) >= 0.005).OrderBy(x => x.SortOrder).ThenBy(x => x.Id, StringComparer.Ordinal).ToList();
        // A different number of non-zero lines is a change, whatever their contents.
        if (oldRows.Count != newRows.Count) return true;
        for (int i = 0; i < oldRows.Count; i++)
        {
            var left = oldRows[i]; var right = newRows[i];
            // Rows are compared pair by pair. Any difference in text or amount on a matched pair
            // counts.
            if (bds(left.ChargeType, right.ChargeType) || bds(left.Description, right.Description) || bds(left.Unit, right.Unit) || bds(left.RevenueGL, right.RevenueGL) || different(left.Quantity, right.Quantity) || different(left.Rate, right.Rate) || different(left.Amount, right.Amount))
                return true;
        }
        // Nothing that the invoice draft carries would change.
        return false;
    }

    /// <summary>
    /// Looks up the invoice a load points at. A blank id or a missing Invoices row both give Exists
    /// false. Posted is true when PostedEntryId is non-blank.
    /// </summary>
    private static (bool Exists, bool Posted, string Status) LinkedInvoiceState(SqliteConnection c, SqliteTransaction? tx, string? invoiceId)
    {
        if (string.IsNullOrWhiteSpace(invoiceId)) return (false, false, "");
        using var q = c.CreateCommand(); q.Transaction=tx; q.CommandText="SELECT COALESCE(Status,''),COALESCE(PostedEntryId,'') FROM Invoices WHERE Id=$id"; q.Parameters.AddWithValue("$id",invoiceId);
        // Null Status and PostedEntryId are read as empty strings by the query, so a row with no
        // posting reads as unposted.
        using var r=q.ExecuteReader(); if(!r.Read()) return (false,false,""); string status=r.GetString(0); bool posted=!string.IsNullOrWhiteSpace(r.GetString(1));
        return (true,posted,status);
    }

    public static string SaveLoad(TruckingLoadModel m, IEnumerable<TruckingCostRow> costs, IEnumerable<TruckingChargeRow> charges)
    {
        // A blank Id means create. This choice decides the permission code, the license message
        // and the insert or update path below.
        bool isNew = string.IsNullOrWhiteSpace(m.Id);
        PermissionService.Demand(PermissionService.Code("Jobs",isNew ? "Create" : "Edit"), isNew ? "create a trucking load" : "edit a trucking load");
        LicenseService.EnsureWriteAllowed(isNew ? "creating a trucking load" : "editing a trucking load");
        // Basic field rules are checked before any connection is opened.
        Validate(m);
        // The enumerables are materialised once because they are read by the lock check, the
        // totals and the replace steps.
        var costRows = costs.ToList();
        var chargeRows = charges.ToList();
        // Every write below shares this transaction. An exception before Commit disposes the
        // transaction uncommitted, so nothing is saved.
        using var c=Database.Open(); using var tx=c.BeginTransaction();
        string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        // The stored load, read inside the transaction, is the baseline for the driver and
        // equipment rules.
        TruckingLoadModel? existingLoad = isNew ? null : ReadLoad(c, m.Id, tx);
        // Equipment and driver normalisation can rewrite ids, unit numbers, asset ids and the
        // driver name on m. They run before the Jobs and load rows are written, so those rows get
        // the resolved values.
        NormalizeEquipmentAssignments(c, tx, m, existingLoad);
        NormalizeDriverAssignment(c, tx, m, existingLoad, isNew);

        // Planning workflow is user-controlled, but it is never the source of truth for
        // Invoice Draft/Invoiced/Closed. Those lifecycle states are rederived from linked records.
        if (isNew)
        {
            // A new load must start in an operational status.
            EnsureUserControlledStatus(m.Status);
            // Fresh GUID plus the lowest unused L- and J- numbers, all found inside the same
            // transaction.
            m.Id = Guid.NewGuid().ToString(); m.LoadNo=NextLoadNo(c,tx); m.JobNo=NextJobNo(c,tx);
            // The job is created with a contract amount of 0. The real quote is written at the end
            // of SaveLoad, once costs and charges are known.
            using var j=c.CreateCommand(); j.Transaction=tx; j.CommandText="INSERT INTO Jobs(Id,JobNo,Date,FinishDate,Customer,Miles,PO,Pickup,DropOff,PilotDriver,TruckDriver,StartTime,FinishTime,Status,ContractAmount)\nVALUES($id,$no,$dt,$finish,$cust,$miles,$po,$pu,$do,$driver,$unit,'','',$jobstatus,$contract)";
            // The Jobs row gets its own GUID; the load refers to the job only by JobNo.
            j.Parameters.AddWithValue("$id",Guid.NewGuid().ToString()); j.Parameters.AddWithValue("$no",m.JobNo); AddJobParams(j,m,0);
            j.Parameters.AddWithValue("$jobstatus", JobStatusForLoadStatus(m.Status)); j.ExecuteNonQuery();
        }
        else
        {
            // Reads the persisted numbers and invoice link; the caller's values for these are not
            // trusted.
            using var check=c.CreateCommand(); check.Transaction=tx; check.CommandText="SELECT JobNo,LoadNo,COALESCE(InvoiceId,'') FROM TruckingLoads WHERE Id=$id"; check.Parameters.AddWithValue("$id",m.Id);
            using var r=check.ExecuteReader(); if(!r.Read()) throw new InvalidOperationException("The trucking load could not be found.");
            string oldJob=r.GetString(0), oldLoad=r.GetString(1), oldInvoiceId=r.GetString(2); r.Close();
            // Load and Job numbers must match the stored ones, ignoring case, or the save stops.
            if(!string.Equals(m.JobNo,oldJob,StringComparison.OrdinalIgnoreCase)||!string.Equals(m.LoadNo,oldLoad,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Load # and linked Job # are permanent after the load is first saved.");
            // The invoice link always comes from the database, so a save can never attach or
            // detach an invoice itself.
            m.InvoiceId=oldInvoiceId;
            var existing=ReadLoad(c,m.Id,tx) ?? throw new InvalidOperationException("The trucking load could not be found.");
            var existingCosts=ReadCosts(c,m.Id,tx); var existingCharges=ReadCharges(c,m.Id,tx);
            var invoice=LinkedInvoiceState(c,tx,oldInvoiceId);
            // The load points at an invoice that no longer exists. The link is cleared, and an
            // invoice-driven status drops back to Delivered so that the operational rules below
            // apply.
            if(!string.IsNullOrWhiteSpace(oldInvoiceId) && !invoice.Exists)
            {
                // A missing invoice snapshot is a failed/legacy link, not a locked business document.
                m.InvoiceId=""; oldInvoiceId=""; if(IsSystemControlledStatus(existing.Status)) m.Status="Delivered";
            }
            else if(invoice.Exists && BillingSnapshotChanged(existing,existingCosts,existingCharges,m,costRows,chargeRows))
            {
                // The posted and draft cases get different messages; both abort the transaction.
                if(invoice.Posted) throw new InvalidOperationException("Customer billing for this Load is locked because its linked Invoice has already been posted. Correct the posted Invoice through the controlled Sales / A/R workflow; do not reprice the Load.");
                throw new InvalidOperationException("Customer billing for this Load is locked while its linked Invoice Draft exists. Delete the Draft in Sales / A/R first, then change Load pricing or billing details and create a new Draft.");
            }
            // A live linked invoice decides the status and overrides what the caller sent. A Void
            // or Reversed invoice returns null, so the caller's status then has to be operational.
            string? financialStatus=ResolveFinancialStatus(c,tx,oldInvoiceId);
            if(financialStatus!=null)
            {
                m.Status=financialStatus;
            }
            else if(IsSystemControlledStatus(m.Status))
            {
                // With no live invoice, any system-controlled status on the model is rejected
                // here, including one left over from an earlier link.
                throw new InvalidOperationException("Invoice Draft, Invoiced, and Closed are system-controlled trucking statuses and cannot be selected manually.");
            }
            else EnsureUserControlledStatus(m.Status);
            // The Jobs row is matched by JobNo and refreshed from the load, with the contract set
            // to 0 until the quote is written below.
            using var u=c.CreateCommand(); u.Transaction=tx; u.CommandText="UPDATE Jobs SET Date=$dt,FinishDate=$finish,Customer=$cust,Miles=$miles,PO=$po,Pickup=$pu,DropOff=$do,PilotDriver=$driver,TruckDriver=$unit,Status=$jobstatus,ContractAmount=$contract WHERE JobNo=$no";
            u.Parameters.AddWithValue("$no",m.JobNo); AddJobParams(u,m,0);
            u.Parameters.AddWithValue("$jobstatus", JobStatusForLoadStatus(m.Status)); u.ExecuteNonQuery();
        }

        // Revenue accounts on the charge lines must be postable before anything is stored; this is
        // skipped when there are no charges.
        if (chargeRows.Count > 0)
            SalesRevenueAccountService.EnsurePostable(c, tx, chargeRows.Select(x => x.RevenueGL), "Trucking load " + m.LoadNo + " customer charges");

        // Each clamped estimate goes through MoneyMath.ToMinor before summing, and the sum comes
        // back through FromMinor, so the total is built in minor units.
        double cost = Convert.ToDouble(MoneyMath.FromMinor(costRows.Sum(x => MoneyMath.ToMinor(Math.Max(0,x.EstimatedAmount)))));
        // The base price is rounded through minor units, the charge amounts are added, and the
        // result is rounded again. For example, cost 1000 under Cost + Markup at 15% gives a base
        // of 1150; charges of 75 and 25 then give a quote of 1250.
        double quote = Convert.ToDouble(MoneyMath.FromMinor(MoneyMath.ToMinor(Convert.ToDouble(MoneyMath.FromMinor(MoneyMath.ToMinor(CalculateBasePrice(m.PricingMethod,cost,m.LoadedMiles,m.RatePerMile,m.FlatPrice,m.MarkupPercent,m.TargetMarginPercent)))) + chargeRows.Sum(x => x.Amount))));
        // Upsert keyed on Id. The update branch never touches LoadNo, JobNo or CreatedAt, so those
        // keep their values from creation.
        using (var cmd=c.CreateCommand()) { cmd.Transaction=tx; cmd.CommandText="INSERT INTO TruckingLoads(Id,LoadNo,JobNo,Customer,BillToType,CustomerPO,RateConfirmation,Pickup,Delivery,PickupAt,DeliveryAt,Commodity,WeightLbs,WidthFt,HeightFt,LengthFt,DriverEmployeeId,DriverName,TractorEquipmentId,TrailerEquipmentId,TractorAssetId,TrailerAssetId,TractorUnit,TrailerUnit,LoadedMiles,DeadheadMiles,PricingMethod,RatePerMile,FlatPrice,MarkupPercent,TargetMarginPercent,Status,RateConfirmationReceived,BolReceived,PodReceived,InvoiceId,Notes,CreatedAt,UpdatedAt)\nVALUES($id,$load,$job,$cust,$bill,$po,$ratecon,$pu,$del,$pua,$dea,$commodity,$weight,$width,$height,$length,$driverid,$driver,$tractorid,$trailerid,$tractorasset,$trailerasset,$tractor,$trailer,$loaded,$dead,$method,$rpm,$flat,$markup,$margin,$status,$rc,$bol,$pod,$invoice,$notes,$created,$updated)\nON CONFLICT(Id) DO UPDATE SET Customer=excluded.Customer,BillToType=excluded.BillToType,CustomerPO=excluded.CustomerPO,RateConfirmation=excluded.RateConfirmation,Pickup=excluded.Pickup,Delivery=excluded.Delivery,PickupAt=excluded.PickupAt,DeliveryAt=excluded.DeliveryAt,Commodity=excluded.Commodity,WeightLbs=excluded.WeightLbs,WidthFt=excluded.WidthFt,HeightFt=excluded.HeightFt,LengthFt=excluded.LengthFt,DriverEmployeeId=excluded.DriverEmployeeId,DriverName=excluded.DriverName,TractorEquipmentId=excluded.TractorEquipmentId,TrailerEquipmentId=excluded.TrailerEquipmentId,TractorAssetId=excluded.TractorAssetId,TrailerAssetId=excluded.TrailerAssetId,TractorUnit=excluded.TractorUnit,TrailerUnit=excluded.TrailerUnit,LoadedMiles=excluded.LoadedMiles,DeadheadMiles=excluded.DeadheadMiles,PricingMethod=excluded.PricingMethod,RatePerMile=excluded.RatePerMile,FlatPrice=excluded.FlatPrice,MarkupPercent=excluded.MarkupPercent,TargetMarginPercent=excluded.TargetMarginPercent,Status=excluded.Status,RateConfirmationReceived=excluded.RateConfirmationReceived,BolReceived=excluded.BolReceived,PodReceived=excluded.PodReceived,InvoiceId=excluded.InvoiceId,Notes=excluded.Notes,UpdatedAt=excluded.UpdatedAt";
            // CreatedAt is set to now only for a new load; on update it is ignored by the conflict
            // clause.
            AddLoadParams(cmd,m, now, isNew ? now : null); cmd.ExecuteNonQuery(); }
        // Must run before SyncJobExpectedCosts. ReplaceCosts writes new GUIDs back onto rows
        // without an Id, and the sync uses those Ids as SourceLineId.
        ReplaceCosts(c,tx,m.Id,costRows);
        SyncJobExpectedCosts(c,tx,m,costRows,now);
        // Charge lines are deleted and reinserted in list order with fresh sort numbers.
        ReplaceCharges(c,tx,m.Id,chargeRows);
        // The rounded quote becomes the job's contract amount.
        using (var p=c.CreateCommand()) { p.Transaction=tx; p.CommandText="UPDATE Jobs SET ContractAmount=$amt WHERE JobNo=$job"; p.Parameters.AddWithValue("$amt",quote); p.Parameters.AddWithValue("$job",m.JobNo); p.ExecuteNonQuery(); }
        // The audit entry is written inside the transaction, so it only persists if the save
        // commits.
        AuditService.Log(c,tx,isNew?"CREATE":"UPDATE","Trucking Load",m.LoadNo,$"{m.Customer}; {m.Pickup} to {m.Delivery}; estimated cost {cost:C2}; quoted {quote:C2}; Job {m.JobNo}");
        tx.Commit(); return m.Id;
    }

    /// <summary>
    /// Convenience overload: opens a connection, loads the row (throwing if it is missing) and
    /// delegates.
    /// </summary>
    public static TruckingProfitSnapshot Profit(string loadId) { using var c=Database.Open(); var load=ReadLoad(c,loadId) ?? throw new InvalidOperationException("The trucking load could not be found."); return Profit(c,load); }

    /// <summary>
    /// Builds a profit snapshot. Estimates, charges and base price come from the load's stored
    /// lines and pricing. Actual revenue and actual direct cost come from posted accounting records
    /// for the load's JobNo.
    /// </summary>
    public static TruckingProfitSnapshot Profit(SqliteConnection c, TruckingLoadModel load)
    {
        // Sum runs without a transaction, so it sees only committed rows.
        double cost=Sum(c,"SELECT COALESCE(SUM(EstimatedAmountMinor),0)/100.0 FROM TruckingLoadEstimatedCosts WHERE LoadId=$id",load.Id);
        // Charges total Quantity times RateMinor per line, converted back to currency by dividing
        // by 100.0.
        double charges=Sum(c,"SELECT COALESCE(SUM(Quantity*RateMinor),0)/100.0 FROM TruckingLoadCharges WHERE LoadId=$id",load.Id);
        double basePrice=CalculateBasePrice(load.PricingMethod,cost,load.LoadedMiles,load.RatePerMile,load.FlatPrice,load.MarkupPercent,load.TargetMarginPercent);
        double revenue=0,direct=0;
        // Revenue counts posted invoices of type Invoice that are not Void or Reversed. Direct
        // cost is debit minus credit on COGS accounts for Posted or Reversed journal entries,
        // excluding year-end close and reopen entries.
        using (var q=c.CreateCommand()) { q.CommandText="SELECT\nCOALESCE((SELECT SUM(il.AmountMinor)/100.0 FROM Invoices i JOIN InvoiceLines il ON il.InvoiceId=i.Id WHERE i.Job=$job AND COALESCE(i.DocumentType,'Invoice')='Invoice' AND COALESCE(i.PostedEntryId,'')<>'' AND COALESCE(i.Status,'') NOT IN ('Void','Reversed')),0),\nCOALESCE((SELECT SUM(jl.DebitMinor-jl.CreditMinor)/100.0 FROM JournalEntries je JOIN JournalLines jl ON jl.EntryId=je.Id JOIN Accounts a ON a.Number=jl.GL WHERE je.Job=$job AND je.Status IN ('Posted','Reversed') AND COALESCE(je.Source,'') NOT IN ('Year-End Close','Year-End Reopen') AND a.Type='COGS'),0)";
            q.Parameters.AddWithValue("$job",load.JobNo); using var r=q.ExecuteReader(); if(r.Read()) { revenue=r.GetDouble(0); direct=r.GetDouble(1); } }
        // The customer total is the pricing-method base plus the additional charges.
        double customerTotal=basePrice+charges;
        // Per-mile figures are zero when miles are 0.004 or less. Example: a total of 1250 over
        // 500 loaded miles gives 2.50 per mile, and with cost 1000 over 600 total miles the profit
        // is about 0.42 per mile.
        return new TruckingProfitSnapshot{EstimatedCost=cost,BaseCustomerPrice=basePrice,AdditionalCharges=charges,ActualRevenue=revenue,ActualDirectCost=direct, RevenuePerLoadedMile=load.LoadedMiles>0.004?customerTotal/load.LoadedMiles:0, ProfitPerTotalMile=load.TotalMiles>0.004?(customerTotal-cost)/load.TotalMiles:0};
    }

    /// <summary>
    /// Turns a pricing method and its inputs into the base customer price, excluding charges. Cost,
    /// miles, rate and flat price are clamped at zero first.
    /// </summary>
    public static double CalculateBasePrice(string method,double estimatedCost,double loadedMiles,double ratePerMile,double flatPrice,double markupPercent,double targetMarginPercent)
    {
        estimatedCost=Math.Max(0,estimatedCost); loadedMiles=Math.Max(0,loadedMiles); ratePerMile=Math.Max(0,ratePerMile); flatPrice=Math.Max(0,flatPrice);
        // Examples: 500 loaded miles at 3.20 gives 1600; cost 1000 with a 20% markup gives 1200;
        // cost 900 at a 25% target margin gives 900 / 0.75 = 1200. A negative markup or margin
        // counts as 0, and a margin of 100 or more throws instead of dividing by zero.
        return method switch
        {
            "Rate Per Loaded Mile"=>loadedMiles*ratePerMile,
            "Cost + Markup"=>estimatedCost*(1+Math.Max(0,markupPercent)/100),
            "Target Margin"=>targetMarginPercent>=100?throw new InvalidOperationException("Target margin must be less than 100%."):estimatedCost/(1-Math.Max(0,targetMarginPercent)/100),
            _=>flatPrice
        };
    }

    /// <summary>
    /// Ready means BOL and POD are both present, plus either a rate confirmation or a non-blank
    /// customer PO. It reads the model's flags, which ReadLoad fills from retained evidence.
    /// </summary>
    public static bool BillingReady(TruckingLoadModel m)=> m.BolReceived && m.PodReceived && (m.RateConfirmationReceived || !string.IsNullOrWhiteSpace(m.CustomerPO));

    /// <summary>
    /// Gives the same readiness answer as BillingReady, built from the model's flags, as display
    /// text naming each missing item.
    /// </summary>
    public static string BillingReadinessText(TruckingLoadModel m)
    {
        var missing=new List<string>(); if(!m.BolReceived) missing.Add("retained BOL"); if(!m.PodReceived) missing.Add("retained signed POD"); if(!m.RateConfirmationReceived && string.IsNullOrWhiteSpace(m.CustomerPO)) missing.Add("retained rate confirmation / customer PO");
        return missing.Count==0?"READY TO INVOICE — retained evidence verified":"Invoice hold — missing "+string.Join(", ",missing);
    }

    /// <summary>
    /// Checks evidence directly in the database inside a transaction that is rolled back and never
    /// committed.
    /// </summary>
    public static string BillingReadinessText(string loadId)
    {
        using var c=Database.Open(); using var tx=c.BeginTransaction();
        var m=ReadLoad(c,loadId,tx) ?? throw new InvalidOperationException("The trucking load could not be found.");
        string result=BillingEvidenceReadinessText(c,tx,m); tx.Rollback(); return result;
    }

    /// <summary>
    /// Queries TruckingDocumentService for each document type instead of trusting the model's
    /// flags. CreateInvoiceDraft gates on this text's "READY TO INVOICE" prefix.
    /// </summary>
    private static string BillingEvidenceReadinessText(SqliteConnection c,SqliteTransaction tx,TruckingLoadModel m)
    {
        // Items are listed in a fixed order: BOL, POD, then rate confirmation or PO.
        var missing=new List<string>(); if(!TruckingDocumentService.HasValidEvidence(c,tx,m.Id,"BOL")) missing.Add("retained BOL"); if(!TruckingDocumentService.HasValidEvidence(c,tx,m.Id,"POD")) missing.Add("retained signed POD"); if(!TruckingDocumentService.HasValidEvidence(c,tx,m.Id,"Rate Confirmation") && string.IsNullOrWhiteSpace(m.CustomerPO)) missing.Add("retained rate confirmation / customer PO");
        return missing.Count==0?"READY TO INVOICE — retained evidence verified":"Invoice hold — missing "+string.Join(", ",missing);
    }

    public static string CreateInvoiceDraft(string loadId)
    {
        // Requires the AR Create permission, not a Jobs permission.
        PermissionService.Demand(PermissionService.Code("AR","Create"), "create a trucking invoice draft");
        LicenseService.EnsureWriteAllowed("creating a trucking invoice draft");
        using var c=Database.Open(); using var tx=c.BeginTransaction();
        var m=ReadLoad(c,loadId,tx) ?? throw new InvalidOperationException("The trucking load could not be found.");
        // The readiness text doubles as the gate. Rewording the ready message in
        // BillingEvidenceReadinessText would make every draft fail this check.
        string evidenceReady=BillingEvidenceReadinessText(c,tx,m);
        if(!evidenceReady.StartsWith("READY TO INVOICE",StringComparison.Ordinal)) throw new InvalidOperationException(evidenceReady);
        // Only one linked invoice per load; a second draft is refused.
        if(!string.IsNullOrWhiteSpace(m.InvoiceId)) throw new InvalidOperationException("This load already has a linked invoice draft. Open Sales / A/R to review it.");
        // A zero or negative billing total stops the draft.
        var totals=Profit(c,m); if(totals.QuotedRevenue<=0) throw new InvalidOperationException("Customer billing must be greater than zero before creating an invoice draft.");
        var charges=ReadCharges(c,loadId,tx);
        // The base freight line posts to the revenue account of the FREIGHT service item.
        string linehaulGl=SalesRevenueAccountService.RequireServiceItemRevenueGl(c,tx,"FREIGHT","Trucking load "+m.LoadNo+" base freight");
        // The freight account and every charge account must be postable before the invoice is
        // written.
        SalesRevenueAccountService.EnsurePostable(c,tx,new[] { linehaulGl }.Concat(charges.Select(x=>x.RevenueGL)),"Trucking load "+m.LoadNo+" invoice draft");
        // Terms come from the customer contact, and the due date is derived from their text; see
        // DueDate.
        string invoiceNo=NextInvoiceNo(c,tx); string invoiceId=Guid.NewGuid().ToString(); var invoiceDate=DateTime.Today; string terms=CustomerTerms(c,tx,m.Customer); var due=DueDate(invoiceDate,terms);
        string now=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff",CultureInfo.InvariantCulture);
        // The header is created as an unposted Draft whose Amount is the quoted revenue; nothing
        // is posted to accounting here.
        using (var cmd=c.CreateCommand()) { cmd.Transaction=tx; cmd.CommandText="INSERT INTO Invoices(Id,InvoiceNo,Date,DueDate,Customer,Job,PO,Amount,Terms,Status,DocumentType,Pickup,DropOff,PilotDriver,TruckDriver,ServiceStartDate,ServiceFinishDate,StartTime,FinishTime,Mileage,Notes,CreatedAt,UpdatedAt)\nVALUES($id,$no,$dt,$due,$cust,$job,$po,$amt,$terms,'Draft','Invoice',$pu,$do,'',$driver,$start,$finish,'','',$miles,$notes,$now,$now)"; cmd.Parameters.AddWithValue("$id",invoiceId); cmd.Parameters.AddWithValue("$no",invoiceNo); cmd.Parameters.AddWithValue("$dt",invoiceDate.ToString("yyyy-MM-dd")); cmd.Parameters.AddWithValue("$due",due.ToString("yyyy-MM-dd")); cmd.Parameters.AddWithValue("$cust",m.Customer); cmd.Parameters.AddWithValue("$job",m.JobNo); cmd.Parameters.AddWithValue("$po",m.CustomerPO); cmd.Parameters.AddWithValue("$amt",totals.QuotedRevenue); cmd.Parameters.AddWithValue("$terms",terms); cmd.Parameters.AddWithValue("$pu",m.Pickup); cmd.Parameters.AddWithValue("$do",m.Delivery); cmd.Parameters.AddWithValue("$driver",m.DriverName); cmd.Parameters.AddWithValue("$start",m.PickupAt.ToString("yyyy-MM-dd")); cmd.Parameters.AddWithValue("$finish",m.DeliveryAt.ToString("yyyy-MM-dd")); cmd.Parameters.AddWithValue("$miles",m.LoadedMiles); cmd.Parameters.AddWithValue("$notes",("Load "+m.LoadNo+". "+m.Notes).Trim()); cmd.Parameters.AddWithValue("$now",now); cmd.ExecuteNonQuery(); }
        // Line numbers start at 1 and increase once for each line actually inserted.
        int line=1; double linehaul=totals.BaseCustomerPrice;
        // The freight line is added only for a positive base price, so a load billed only through
        // charges has no freight line.
        if(linehaul>0) using (var cmd=c.CreateCommand()) { cmd.Transaction=tx; cmd.CommandText="INSERT INTO InvoiceLines(InvoiceId,LineNo,ItemCode,Description,Qty,Unit,Rate,RevenueGL,Amount) VALUES($id,$ln,'FREIGHT',$desc,1,'Load',$rate,$gl,$amt)"; cmd.Parameters.AddWithValue("$id",invoiceId); cmd.Parameters.AddWithValue("$ln",line++); cmd.Parameters.AddWithValue("$desc","Transportation — "+m.Pickup+" to "+m.Delivery); cmd.Parameters.AddWithValue("$rate",linehaul); cmd.Parameters.AddWithValue("$gl",linehaulGl); cmd.Parameters.AddWithValue("$amt",linehaul); cmd.ExecuteNonQuery(); }
        // Near-zero charges are skipped. Each line keeps its quantity, rate and account, and a
        // blank description falls back to the charge type.
        foreach(var item in charges.Where(x=>Math.Abs(x.Amount)>=0.005)) using (var cmd=c.CreateCommand()) { cmd.Transaction=tx; cmd.CommandText="INSERT INTO InvoiceLines(InvoiceId,LineNo,ItemCode,Description,Qty,Unit,Rate,RevenueGL,Amount) VALUES($id,$ln,$code,$desc,$qty,$unit,$rate,$gl,$amt)"; cmd.Parameters.AddWithValue("$id",invoiceId); cmd.Parameters.AddWithValue("$ln",line++); cmd.Parameters.AddWithValue("$code",ChargeCode(item.ChargeType)); cmd.Parameters.AddWithValue("$desc",string.IsNullOrWhiteSpace(item.Description)?item.ChargeType:item.Description); cmd.Parameters.AddWithValue("$qty",item.Quantity); cmd.Parameters.AddWithValue("$unit",item.Unit); cmd.Parameters.AddWithValue("$rate",item.Rate); cmd.Parameters.AddWithValue("$gl",item.RevenueGL); cmd.Parameters.AddWithValue("$amt",item.Amount); cmd.ExecuteNonQuery(); }
        // The load is linked to the new invoice and moved to Invoice Draft.
        using (var u=c.CreateCommand()) { u.Transaction=tx; u.CommandText="UPDATE TruckingLoads SET InvoiceId=$invoice,Status='Invoice Draft',UpdatedAt=$now WHERE Id=$id"; u.Parameters.AddWithValue("$invoice",invoiceId); u.Parameters.AddWithValue("$now",now); u.Parameters.AddWithValue("$id",loadId); u.ExecuteNonQuery(); }
        // Invoice Draft maps to a Completed job.
        SynchronizeLinkedJobStatus(c, tx, m.JobNo, "Invoice Draft");
        // The invoice counter is advanced only after the invoice row exists, and all changes
        // commit together.
        AdvanceInvoice(c,tx,invoiceNo); AuditService.Log(c,tx,"CREATE","Trucking Invoice Draft",invoiceNo,$"Load {m.LoadNo}; Job {m.JobNo}; {m.Customer}; {totals.QuotedRevenue:C2}; no accounting posted"); tx.Commit(); return invoiceId;
    }

    /// <summary>
    /// Releases the operational Load back to Delivered when a draft linked to it is deleted.
    /// </summary>
    public static void ReleaseInvoiceLifecycleOnDraftDeletion(SqliteConnection c, SqliteTransaction tx, string invoiceId)
    {
        // Deleting a draft releases the load exactly as a void does.
        ReleaseInvoiceLifecycleOnVoid(c, tx, invoiceId);
    }

    /// <summary>
    /// Clears a load's link to a voided invoice and returns the load to Delivered, with its job set
    /// to Completed. This runs inside the caller's transaction.
    /// </summary>
    public static void ReleaseInvoiceLifecycleOnVoid(SqliteConnection c, SqliteTransaction tx, string invoiceId)
    {
        // A blank invoice id is a no-op.
        if (string.IsNullOrWhiteSpace(invoiceId)) return;
        string? jobNo;
        using (var q = c.CreateCommand())
        {
            q.Transaction = tx;
            q.CommandText = "SELECT JobNo FROM TruckingLoads WHERE InvoiceId=$invoice LIMIT 1";
            q.Parameters.AddWithValue("$invoice", invoiceId);
            // The first load linked to this invoice provides the job number. When there is no row,
            // the result is blank and the method returns.
            jobNo = Convert.ToString(q.ExecuteScalar());
        }
        if (string.IsNullOrWhiteSpace(jobNo)) return;

        string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        using (var u = c.CreateCommand())
        {
            u.Transaction = tx;
            // Every load carrying this invoice id is unlinked and set to Delivered.
            u.CommandText = "UPDATE TruckingLoads SET InvoiceId='',Status='Delivered',UpdatedAt=$now WHERE InvoiceId=$invoice";
            u.Parameters.AddWithValue("$now", now);
            u.Parameters.AddWithValue("$invoice", invoiceId);
            u.ExecuteNonQuery();
        }
        // Delivered maps to a Completed job.
        SynchronizeLinkedJobStatus(c, tx, jobNo, "Delivered");
    }

    /// <summary>
    /// Refreshes an existing linked trucking load from the linked invoice state.
    /// An unposted invoice is Invoice Draft; a posted unpaid invoice is Invoiced;
    /// a posted fully paid invoice is Closed.
    /// </summary>
    public static void SynchronizeInvoiceLifecycle(SqliteConnection c, SqliteTransaction tx, string invoiceId)
    {
        // Runs in the caller's transaction; a blank id is a no-op.
        if (string.IsNullOrWhiteSpace(invoiceId)) return;
        string? jobNo;
        string invoiceStatus;
        string postedEntryId;
        using (var q = c.CreateCommand())
        {
            q.Transaction = tx;
            // The inner join means a load whose invoice row is missing is left untouched.
            q.CommandText = @"SELECT tl.JobNo,COALESCE(i.Status,''),COALESCE(i.PostedEntryId,'')
FROM TruckingLoads tl JOIN Invoices i ON i.Id=tl.InvoiceId WHERE tl.InvoiceId=$invoice LIMIT 1";
            q.Parameters.AddWithValue("$invoice", invoiceId);
            using var r = q.ExecuteReader();
            if (!r.Read()) return;
            jobNo = r.GetString(0); invoiceStatus = r.GetString(1); postedEntryId = r.GetString(2);
        }

        // No posting gives Invoice Draft; posted and Paid (any case) gives Closed; posted with any
        // other status gives Invoiced.
        string loadStatus = string.IsNullOrWhiteSpace(postedEntryId) ? "Invoice Draft"
            : string.Equals(invoiceStatus, "Paid", StringComparison.OrdinalIgnoreCase) ? "Closed" : "Invoiced";
        string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        using (var u = c.CreateCommand())
        {
            u.Transaction = tx;
            u.CommandText = "UPDATE TruckingLoads SET Status=$status,UpdatedAt=$now WHERE InvoiceId=$invoice";
            u.Parameters.AddWithValue("$status", loadStatus);
            u.Parameters.AddWithValue("$now", now);
            u.Parameters.AddWithValue("$invoice", invoiceId);
            u.ExecuteNonQuery();
        }
        // The job number was read from the joined row, so it is set once this point is reached.
        SynchronizeLinkedJobStatus(c, tx, jobNo!, loadStatus);
    }

    /// <summary>
    /// Derives an invoice-driven load status. Null means no live invoice: the id is blank, the row
    /// is missing, or the invoice is Void or Reversed. SaveLoad then falls back to the user's
    /// status.
    /// </summary>
    private static string? ResolveFinancialStatus(SqliteConnection c, SqliteTransaction tx, string? invoiceId)
    {
        if (string.IsNullOrWhiteSpace(invoiceId)) return null;
        using var q = c.CreateCommand();
        q.Transaction = tx;
        q.CommandText = "SELECT COALESCE(Status,''),COALESCE(PostedEntryId,'') FROM Invoices WHERE Id=$id";
        q.Parameters.AddWithValue("$id", invoiceId);
        using var r = q.ExecuteReader();
        if (!r.Read()) return null;
        string status = r.GetString(0), posted = r.GetString(1);
        if (string.Equals(status, "Void", StringComparison.OrdinalIgnoreCase) || string.Equals(status, "Reversed", StringComparison.OrdinalIgnoreCase))
            return null;
        // Unposted invoices keep the load in Invoice Draft.
        if (string.IsNullOrWhiteSpace(posted)) return "Invoice Draft";
        return string.Equals(status, "Paid", StringComparison.OrdinalIgnoreCase) ? "Closed" : "Invoiced";
    }

    /// <summary>
    /// Guard for changing a job's status directly: a job linked to a trucking load must keep the
    /// status its load implies. The action text is used only in the error message.
    /// </summary>
    public static void EnsureLinkedJobStatusCompatible(SqliteConnection c, SqliteTransaction tx, string jobNo, string proposedJobStatus, string action)
    {
        using (var check = c.CreateCommand())
        {
            check.Transaction = tx;
            check.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='TruckingLoads'";
            // Databases without a TruckingLoads table skip the check.
            if (Convert.ToInt32(check.ExecuteScalar() ?? 0) == 0) return; // Older databases have no trucking linkage yet.
        }

        using var q = c.CreateCommand();
        q.Transaction = tx;
        // Matches JobNo case-insensitively after trimming, and reads up to two rows so a duplicate
        // link can be detected. A null load status counts as Quoted.
        q.CommandText = "SELECT COALESCE(Status,'Quoted') FROM TruckingLoads WHERE JobNo=$job COLLATE NOCASE LIMIT 2";
        q.Parameters.AddWithValue("$job", jobNo.Trim());
        using var r = q.ExecuteReader();
        // A job with no linked load has no restriction.
        if (!r.Read()) return;

        string loadStatus = r.GetString(0);
        if (r.Read()) throw new InvalidOperationException("Job " + jobNo + " is linked to more than one trucking Load. Correct the duplicate linkage before changing lifecycle status.");
        string required = JobStatusForLoadStatus(loadStatus);
        // Example: a Delivered load requires a Completed job, so proposing Open for that job
        // throws.
        if (!string.Equals(required, proposedJobStatus, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Job {jobNo} is controlled by trucking Load status '{loadStatus}' and must remain {required}. Change the Load lifecycle instead of {action}.");
    }

    /// <summary>
    /// Case-insensitive membership test; null is never a member.
    /// </summary>
    private static bool IsSystemControlledStatus(string? status)
        => SystemControlledStatuses.Any(x => string.Equals(x, status, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Throws for null, blank, or any value outside the operational list.
    /// </summary>
    private static void EnsureUserControlledStatus(string? status)
    {
        if (!OperationalStatuses.Any(x => string.Equals(x, status, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Select a valid operational load status. Invoice Draft, Invoiced, and Closed are controlled by IxvoLor.");
    }

    /// <summary>
    /// Canceled maps to Canceled. Delivered, Invoice Draft, Invoiced and Closed map to Completed.
    /// Quoted, Accepted, Dispatched, In Transit and any unrecognised text map to Open.
    /// </summary>
    private static string JobStatusForLoadStatus(string? status)
    {
        if (string.Equals(status, "Canceled", StringComparison.OrdinalIgnoreCase)) return "Canceled";
        if (string.Equals(status, "Delivered", StringComparison.OrdinalIgnoreCase) || IsSystemControlledStatus(status)) return "Completed";
        return "Open";
    }

    /// <summary>
    /// Writes the job status implied by a load status; a JobNo with no match updates nothing.
    /// </summary>
    private static void SynchronizeLinkedJobStatus(SqliteConnection c, SqliteTransaction tx, string jobNo, string loadStatus)
    {
        using var q = c.CreateCommand();
        q.Transaction = tx;
        q.CommandText = "UPDATE Jobs SET Status=$status WHERE JobNo=$job";
        q.Parameters.AddWithValue("$status", JobStatusForLoadStatus(loadStatus));
        q.Parameters.AddWithValue("$job", jobNo);
        q.ExecuteNonQuery();
    }

    /// <summary>
    /// Eligibility is judged for the given service date, or today when none is given.
    /// </summary>
    public static IReadOnlyList<TruckingChoice> Drivers(DateTime? serviceDate = null)
        => TruckingDriverProfileService.EligibleDrivers(serviceDate ?? DateTime.Today);
    /// <summary>
    /// Lists Fleet equipment with any linked asset's number and description. With activeOnly,
    /// inactive units are left out.
    /// </summary>
    public static IReadOnlyList<TruckingEquipmentRow> Equipment(bool activeOnly=true)
    {
        PermissionService.Demand(PermissionService.Code("Jobs","View"), "view trucking fleet equipment");
        using var c=Database.Open(); using var q=c.CreateCommand();
        q.CommandText="SELECT e.Id,e.UnitNo,e.EquipmentType,COALESCE(e.Year,''),COALESCE(e.Make,''),COALESCE(e.Model,''),COALESCE(e.Vin,''),COALESCE(e.Plate,''),e.Active,COALESCE(e.Notes,''),COALESCE(e.AssetId,''),COALESCE(a.AssetNo,''),COALESCE(a.Description,'')\nFROM TruckingEquipment e LEFT JOIN Assets a ON a.Id=e.AssetId"+(activeOnly?" WHERE e.Active=1":"")+" ORDER BY e.EquipmentType,e.UnitNo";
        using var r=q.ExecuteReader();var list=new List<TruckingEquipmentRow>();while(r.Read()) list.Add(new TruckingEquipmentRow{Id=r.GetString(0),UnitNo=r.GetString(1),EquipmentType=r.GetString(2),Year=r.GetString(3),Make=r.GetString(4),Model=r.GetString(5),Vin=r.GetString(6),Plate=r.GetString(7),Active=r.GetInt32(8)!=0,Notes=r.GetString(9),AssetId=r.GetString(10),AssetNo=r.GetString(11),AssetDescription=r.GetString(12)});return list;
    }

    /// <summary>
    /// Lists active assets for linking. Make, model and plate come from the parsed LegacyJson
    /// metadata rather than from columns.
    /// </summary>
    public static IReadOnlyList<TruckingAssetChoice> ActiveAssetChoices()
    {
        PermissionService.Demand(PermissionService.Code("Assets","View"), "view assets available for fleet linking");
        using var c=Database.Open(); using var q=c.CreateCommand();
        q.CommandText="SELECT Id,COALESCE(AssetNo,''),COALESCE(Description,''),COALESCE(Category,''),COALESCE(ModelYear,''),COALESCE(SerialVin,''),COALESCE(Status,'Active'),COALESCE(Notes,''),COALESCE(LegacyJson,'') FROM Assets WHERE COALESCE(Status,'Active')='Active' ORDER BY AssetNo COLLATE NOCASE,Description COLLATE NOCASE";
        // A null Status is treated as Active by the query, so such assets are both listed and
        // flagged active.
        using var r=q.ExecuteReader();var list=new List<TruckingAssetChoice>();
        while(r.Read()){AssetEquipmentMetadata meta = AssetEquipmentMetadataService.Parse(r.GetString(8)); list.Add(new TruckingAssetChoice(r.GetString(0),r.GetString(1),r.GetString(2),r.GetString(3),r.GetString(4),meta.Make,meta.Model,r.GetString(5),meta.Plate,string.Equals(r.GetString(6),"Active",StringComparison.OrdinalIgnoreCase),r.GetString(7)));}return list;
    }

    /// <summary>
    /// Reads one asset by id whatever its status. Returns null for a blank id or a missing row.
    /// </summary>
    private static TruckingAssetChoice? ReadLinkedAsset(SqliteConnection c,SqliteTransaction? tx,string? assetId)
    {
        if(string.IsNullOrWhiteSpace(assetId)) return null;
        using var q=c.CreateCommand(); q.Transaction=tx;
        q.CommandText="SELECT Id,COALESCE(AssetNo,''),COALESCE(Description,''),COALESCE(Category,''),COALESCE(ModelYear,''),COALESCE(SerialVin,''),COALESCE(Status,'Active'),COALESCE(Notes,''),COALESCE(LegacyJson,'') FROM Assets WHERE Id=$id";
        q.Parameters.AddWithValue("$id",assetId);using var r=q.ExecuteReader();if(!r.Read()) return null;AssetEquipmentMetadata meta=AssetEquipmentMetadataService.Parse(r.GetString(8));return new TruckingAssetChoice(r.GetString(0),r.GetString(1),r.GetString(2),r.GetString(3),r.GetString(4),meta.Make,meta.Model,r.GetString(5),meta.Plate,string.Equals(r.GetString(6),"Active",StringComparison.OrdinalIgnoreCase),r.GetString(7));
    }
    /// <summary>
    /// Needs the Assets View permission; returns null when no asset matches.
    /// </summary>
    public static TruckingAssetChoice? AssetChoice(string? assetId)
    {
        PermissionService.Demand(PermissionService.Code("Assets","View"), "view linked Asset identity");
        using var c=Database.Open();
        return ReadLinkedAsset(c,null,assetId);
    }

    /// <summary>
    /// Pushes an asset's current identity onto every Fleet record linked to it. It then updates the
    /// loads and jobs that use those records. Runs in the caller's transaction.
    /// </summary>
    internal static void SynchronizeLinkedAsset(SqliteConnection c,SqliteTransaction tx,string assetId)
    {
        // Databases without a TruckingEquipment table skip the sync.
        using(var check=c.CreateCommand()){check.Transaction=tx;check.CommandText="SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='TruckingEquipment'";if(Convert.ToInt32(check.ExecuteScalar()??0)==0)return;}
        var asset=ReadLinkedAsset(c,tx,assetId); if(asset==null) return;
        using var rows=c.CreateCommand(); rows.Transaction=tx; rows.CommandText="SELECT Id,EquipmentType FROM TruckingEquipment WHERE AssetId=$asset"; rows.Parameters.AddWithValue("$asset",assetId);
        // Linked Fleet ids are buffered before the reader closes, because each one triggers
        // further commands.
        var ids=new List<(string Id,string Type)>(); using(var r=rows.ExecuteReader()) while(r.Read()) ids.Add((r.GetString(0),r.GetString(1)));
        foreach(var item in ids)
        {
            // A change of role between power unit and trailer is refused while any load still
            // references this Fleet record.
            if(!string.Equals(item.Type,asset.FleetType,StringComparison.OrdinalIgnoreCase))
            {
                using var use=c.CreateCommand(); use.Transaction=tx; use.CommandText="SELECT COUNT(*) FROM TruckingLoads WHERE TractorEquipmentId=$id OR TrailerEquipmentId=$id"; use.Parameters.AddWithValue("$id",item.Id);
                if(Convert.ToInt32(use.ExecuteScalar()??0)>0) throw new InvalidOperationException("This Asset is already assigned to Trucking Loads. Its category cannot switch between power-unit and trailer roles while those Load assignments exist.");
            }
            using var q=c.CreateCommand(); q.Transaction=tx;
            // The Fleet record takes unit number, type, details and active flag from the asset.
            q.CommandText="UPDATE TruckingEquipment SET UnitNo=$unit,EquipmentType=$type,Year=$year,Make=$make,Model=$model,Vin=$vin,Plate=$plate,Active=$active,Notes=$notes,UpdatedAt=$now WHERE Id=$id";
            q.Parameters.AddWithValue("$unit",asset.AssetNo); q.Parameters.AddWithValue("$type",asset.FleetType); q.Parameters.AddWithValue("$year",asset.ModelYear);
            q.Parameters.AddWithValue("$make",asset.Make); q.Parameters.AddWithValue("$model",asset.Model); q.Parameters.AddWithValue("$vin",asset.Vin);
            q.Parameters.AddWithValue("$plate",asset.Plate); q.Parameters.AddWithValue("$active",asset.Active==true?1:0); q.Parameters.AddWithValue("$notes",asset.Notes);
            q.Parameters.AddWithValue("$now",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")); q.Parameters.AddWithValue("$id",item.Id); q.ExecuteNonQuery();
            // Two statements in one command. Loads using the record as tractor get the tractor
            // fields; loads using it as trailer get the trailer fields. Both overwrite the stored
            // asset id.
            using var load=c.CreateCommand(); load.Transaction=tx; load.CommandText="UPDATE TruckingLoads SET TractorUnit=$unit,TractorAssetId=$asset,UpdatedAt=$now WHERE TractorEquipmentId=$id; UPDATE TruckingLoads SET TrailerUnit=$unit,TrailerAssetId=$asset,UpdatedAt=$now WHERE TrailerEquipmentId=$id;";
            load.Parameters.AddWithValue("$unit",asset.AssetNo);load.Parameters.AddWithValue("$asset",assetId);load.Parameters.AddWithValue("$now",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));load.Parameters.AddWithValue("$id",item.Id);load.ExecuteNonQuery();
            // The job's TruckDriver column holds the tractor unit number, as AddJobParams also
            // writes it.
            using var job=c.CreateCommand();job.Transaction=tx;job.CommandText="UPDATE Jobs SET TruckDriver=$unit WHERE JobNo IN (SELECT JobNo FROM TruckingLoads WHERE TractorEquipmentId=$id)";job.Parameters.AddWithValue("$unit",asset.AssetNo);job.Parameters.AddWithValue("$id",item.Id);job.ExecuteNonQuery();
        }
    }
    public static string SaveEquipment(TruckingEquipmentRow row)
    {
        // A null asset id is stored as an empty string, meaning not linked.
        row.AssetId=(row.AssetId??"").Trim();
        bool isNew=string.IsNullOrWhiteSpace(row.Id);
        PermissionService.Demand(PermissionService.Code("Jobs",isNew?"Create":"Edit"), isNew?"add trucking equipment":"edit trucking equipment");
        LicenseService.EnsureWriteAllowed(isNew?"adding trucking equipment":"editing trucking equipment");
        // A new record gets its GUID before the duplicate-link check uses it.
        row.Id=isNew?Guid.NewGuid().ToString():row.Id;
        string now=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        using var c=Database.Open();using var tx=c.BeginTransaction();
        if(!string.IsNullOrWhiteSpace(row.AssetId))
        {
            // A linked asset must exist and be active. Its identity then replaces whatever the
            // caller typed.
            var asset=ReadLinkedAsset(c,tx,row.AssetId); if(asset==null||!asset.Active) throw new InvalidOperationException("The linked Asset record is missing or inactive. Choose an active Asset from the Asset Register.");
            row.UnitNo=asset.AssetNo;row.EquipmentType=asset.FleetType;row.Year=asset.ModelYear;row.Make=asset.Make;row.Model=asset.Model;row.Vin=asset.Vin;row.Plate=asset.Plate;row.Active=asset.Active;row.Notes=asset.Notes;
            // A linked asset without an asset number cannot supply the required unit number.
            if(string.IsNullOrWhiteSpace(row.UnitNo)) throw new InvalidOperationException("The linked Asset needs an Asset / Unit # before it can be used by Trucking Fleet.");
            // Each asset may back at most one Fleet record; the record's own Id is excluded from
            // the count.
            using var dup=c.CreateCommand();dup.Transaction=tx;dup.CommandText="SELECT COUNT(*) FROM TruckingEquipment WHERE AssetId=$asset AND Id<>$id";dup.Parameters.AddWithValue("$asset",row.AssetId);dup.Parameters.AddWithValue("$id",row.Id);if(Convert.ToInt32(dup.ExecuteScalar()??0)>0) throw new InvalidOperationException("That Asset is already linked to another Fleet / Equipment record.");
        }
        if(string.IsNullOrWhiteSpace(row.UnitNo)) throw new InvalidOperationException("Unit # is required.");
        // Any other type is stored as Other; for example "Truck" becomes "Other".
        if(row.EquipmentType!="Tractor" && row.EquipmentType!="Trailer" && row.EquipmentType!="Other") row.EquipmentType="Other";
        if(!isNew)
        {
            using var existingCmd=c.CreateCommand();existingCmd.Transaction=tx;
            existingCmd.CommandText="SELECT EquipmentType FROM TruckingEquipment WHERE Id=$id";
            existingCmd.Parameters.AddWithValue("$id",row.Id);
            // A missing record reads as an empty type and is reported as not found.
            string existingType=existingCmd.ExecuteScalar()?.ToString() ?? "";
            if(string.IsNullOrWhiteSpace(existingType)) throw new InvalidOperationException("The Fleet / Equipment record could not be found.");
            // The type may change only while no load references this record, the same rule
            // SynchronizeLinkedAsset applies.
            if(!string.Equals(existingType,row.EquipmentType,StringComparison.OrdinalIgnoreCase))
            {
                using var use=c.CreateCommand();use.Transaction=tx;
                use.CommandText="SELECT COUNT(*) FROM TruckingLoads WHERE TractorEquipmentId=$id OR TrailerEquipmentId=$id";
                use.Parameters.AddWithValue("$id",row.Id);
                if(Convert.ToInt32(use.ExecuteScalar()??0)>0) throw new InvalidOperationException("Equipment type cannot be changed while this Fleet record is assigned to one or more Loads. Create a new Fleet record or remove the Load assignments first.");
            }
        }
        // Upsert keyed on Id; CreatedAt keeps its original value on update.
        using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="INSERT INTO TruckingEquipment(Id,UnitNo,EquipmentType,Year,Make,Model,Vin,Plate,Active,Notes,AssetId,CreatedAt,UpdatedAt) VALUES($id,$unit,$type,$year,$make,$model,$vin,$plate,$active,$notes,$asset,$now,$now) ON CONFLICT(Id) DO UPDATE SET UnitNo=excluded.UnitNo,EquipmentType=excluded.EquipmentType,Year=excluded.Year,Make=excluded.Make,Model=excluded.Model,Vin=excluded.Vin,Plate=excluded.Plate,Active=excluded.Active,Notes=excluded.Notes,AssetId=excluded.AssetId,UpdatedAt=excluded.UpdatedAt";q.Parameters.AddWithValue("$id",row.Id);q.Parameters.AddWithValue("$unit",row.UnitNo.Trim());q.Parameters.AddWithValue("$type",row.EquipmentType);q.Parameters.AddWithValue("$year",row.Year);q.Parameters.AddWithValue("$make",row.Make);q.Parameters.AddWithValue("$model",row.Model);q.Parameters.AddWithValue("$vin",row.Vin);q.Parameters.AddWithValue("$plate",row.Plate);q.Parameters.AddWithValue("$active",row.Active?1:0);q.Parameters.AddWithValue("$notes",row.Notes);q.Parameters.AddWithValue("$asset",row.AssetId);q.Parameters.AddWithValue("$now",now);q.ExecuteNonQuery();}
        // Loads get the new unit number, but an asset id is filled only where the load has none.
        // SynchronizeLinkedAsset, by contrast, overwrites it.
        using(var load=c.CreateCommand()){load.Transaction=tx;load.CommandText="UPDATE TruckingLoads SET TractorUnit=$unit,TractorAssetId=CASE WHEN COALESCE(TractorAssetId,'')='' THEN $asset ELSE TractorAssetId END,UpdatedAt=$now WHERE TractorEquipmentId=$id; UPDATE TruckingLoads SET TrailerUnit=$unit,TrailerAssetId=CASE WHEN COALESCE(TrailerAssetId,'')='' THEN $asset ELSE TrailerAssetId END,UpdatedAt=$now WHERE TrailerEquipmentId=$id;";load.Parameters.AddWithValue("$unit",row.UnitNo.Trim());load.Parameters.AddWithValue("$asset",row.AssetId);load.Parameters.AddWithValue("$now",now);load.Parameters.AddWithValue("$id",row.Id);load.ExecuteNonQuery();}
        using(var job=c.CreateCommand()){job.Transaction=tx;job.CommandText="UPDATE Jobs SET TruckDriver=$unit WHERE JobNo IN (SELECT JobNo FROM TruckingLoads WHERE TractorEquipmentId=$id)";job.Parameters.AddWithValue("$unit",row.UnitNo.Trim());job.Parameters.AddWithValue("$id",row.Id);job.ExecuteNonQuery();}
        // The audit entry commits with the rest of the save.
        AuditService.Log(c,tx,isNew?"CREATE":"UPDATE","Trucking Equipment",row.UnitNo,row.EquipmentType+"; "+row.Description);tx.Commit();return row.Id;
    }

    /// <summary>
    /// Reads one load or returns null. The unit number comes from the Fleet record when one is
    /// joined, otherwise from the stored text. The asset id comes from the stored value when
    /// non-empty, otherwise from the Fleet record. Blank or unparseable dates become today's date.
    /// </summary>
    private static TruckingLoadModel? ReadLoad(SqliteConnection c,string id,SqliteTransaction? tx=null)
    {
        using var q=c.CreateCommand();q.Transaction=tx;q.CommandText="SELECT l.Id,l.LoadNo,l.JobNo,l.Customer,l.BillToType,COALESCE(l.CustomerPO,''),COALESCE(l.RateConfirmation,''),COALESCE(l.Pickup,''),COALESCE(l.Delivery,''),COALESCE(l.PickupAt,''),COALESCE(l.DeliveryAt,''),COALESCE(l.Commodity,''),l.WeightLbs,l.WidthFt,l.HeightFt,l.LengthFt,COALESCE(l.DriverEmployeeId,''),COALESCE(l.DriverName,''),COALESCE(l.TractorEquipmentId,''),COALESCE(l.TrailerEquipmentId,''),COALESCE(NULLIF(l.TractorAssetId,''),te.AssetId,''),COALESCE(NULLIF(l.TrailerAssetId,''),re.AssetId,''),COALESCE(te.UnitNo,l.TractorUnit,''),COALESCE(re.UnitNo,l.TrailerUnit,''),l.LoadedMiles,l.DeadheadMiles,l.PricingMethod,l.RatePerMileMinor/100.0,l.FlatPriceMinor/100.0,l.MarkupPercent,l.TargetMarginPercent,l.Status,l.RateConfirmationReceived,l.BolReceived,l.PodReceived,COALESCE(l.InvoiceId,''),COALESCE(l.Notes,'') FROM TruckingLoads l LEFT JOIN TruckingEquipment te ON te.Id=l.TractorEquipmentId LEFT JOIN TruckingEquipment re ON re.Id=l.TrailerEquipmentId WHERE l.Id=$id";q.Parameters.AddWithValue("$id",id);using var r=q.ExecuteReader();if(!r.Read()) return null;
        var loadModel = new TruckingLoadModel{Id=r.GetString(0),LoadNo=r.GetString(1),JobNo=r.GetString(2),Customer=r.GetString(3),BillToType=r.GetString(4),CustomerPO=r.GetString(5),RateConfirmation=r.GetString(6),Pickup=r.GetString(7),Delivery=r.GetString(8),PickupAt=ParseDate(r.GetString(9)),DeliveryAt=ParseDate(r.GetString(10)),Commodity=r.GetString(11),WeightLbs=r.GetDouble(12),WidthFt=r.GetDouble(13),HeightFt=r.GetDouble(14),LengthFt=r.GetDouble(15),DriverEmployeeId=r.GetString(16),DriverName=r.GetString(17),TractorEquipmentId=r.GetString(18),TrailerEquipmentId=r.GetString(19),TractorAssetId=r.GetString(20),TrailerAssetId=r.GetString(21),TractorUnit=r.GetString(22),TrailerUnit=r.GetString(23),LoadedMiles=r.GetDouble(24),DeadheadMiles=r.GetDouble(25),PricingMethod=r.GetString(26),RatePerMile=r.GetDouble(27),FlatPrice=r.GetDouble(28),MarkupPercent=r.GetDouble(29),TargetMarginPercent=r.GetDouble(30),Status=r.GetString(31),InvoiceId=r.GetString(35),Notes=r.GetString(36)};
        // The reader is closed before the evidence queries run on the same connection.
        r.Close();
        // The three received flags come from retained evidence, not from the stored columns, so
        // every caller of ReadLoad sees the evidence-based answer.
        loadModel.RateConfirmationReceived = TruckingDocumentService.HasValidEvidence(c, tx, loadModel.Id, "Rate Confirmation");
        loadModel.BolReceived = TruckingDocumentService.HasValidEvidence(c, tx, loadModel.Id, "BOL");
        loadModel.PodReceived = TruckingDocumentService.HasValidEvidence(c, tx, loadModel.Id, "POD");
        return loadModel;
    }

    /// <summary>
    /// Rules for the driver on a save. Without an employee id, only an unchanged name-only driver
    /// on an existing load may stay; typed names are otherwise rejected. With an id, the name comes
    /// from the driver profile when the assignment changes or the status is active; otherwise the
    /// stored name is kept.
    /// </summary>
    private static void NormalizeDriverAssignment(SqliteConnection c, SqliteTransaction tx, TruckingLoadModel proposed, TruckingLoadModel? existing, bool isNew)
    {
        proposed.DriverEmployeeId=(proposed.DriverEmployeeId??"").Trim();
        proposed.DriverName=(proposed.DriverName??"").Trim();
        // True for a new load, a changed employee id, or a kept id paired with a different name.
        bool changedLegacyAssignment = isNew || existing == null
            || !string.Equals(proposed.DriverEmployeeId, existing.DriverEmployeeId ?? "", StringComparison.OrdinalIgnoreCase)
            || (!string.IsNullOrWhiteSpace(proposed.DriverEmployeeId) && !string.Equals(proposed.DriverName, existing.DriverName ?? "", StringComparison.OrdinalIgnoreCase));
        if (string.IsNullOrWhiteSpace(proposed.DriverEmployeeId))
        {
            // A new load cannot start with a typed name and no profile.
            if (isNew && !string.IsNullOrWhiteSpace(proposed.DriverName)) throw new InvalidOperationException("Select a qualified Trucking Driver Profile; typed driver names cannot create a new Load assignment.");
            // An existing load with no id whose name is unchanged (ignoring case) is left as is.
            if (!isNew && existing != null && string.IsNullOrWhiteSpace(existing.DriverEmployeeId) && string.Equals(proposed.DriverName, existing.DriverName, StringComparison.OrdinalIgnoreCase)) return;
            if (!string.IsNullOrWhiteSpace(proposed.DriverName)) throw new InvalidOperationException("Select a qualified Trucking Driver Profile instead of typing a driver name.");
            return;
        }
        // Exact, case-sensitive status match. Dispatched, In Transit and Delivered always re-check
        // eligibility for the pickup date.
        bool refreshNameFromProfile = changedLegacyAssignment || proposed.Status is "Dispatched" or "In Transit" or "Delivered";
        if (refreshNameFromProfile)
        {
            // Throws when the profile is not eligible on the pickup date; the profile's name
            // replaces the typed one.
            var profile = TruckingDriverProfileService.RequireEligible(c, tx, proposed.DriverEmployeeId, proposed.PickupAt.Date);
            proposed.DriverName = profile.name;
        }
        else if (existing != null) proposed.DriverName = existing.DriverName;
    }

    /// <summary>
    /// Resolves the tractor and the trailer separately, each against its required Fleet type and
    /// the stored assignment.
    /// </summary>
    private static void NormalizeEquipmentAssignments(SqliteConnection c, SqliteTransaction tx, TruckingLoadModel proposed, TruckingLoadModel? existing)
    {
        (proposed.TractorEquipmentId, proposed.TractorUnit, proposed.TractorAssetId) = ResolveEquipment(c, tx, proposed.TractorEquipmentId, proposed.TractorUnit, "Tractor", existing?.TractorEquipmentId ?? "", existing?.TractorUnit ?? "", existing?.TractorAssetId ?? "");
        (proposed.TrailerEquipmentId, proposed.TrailerUnit, proposed.TrailerAssetId) = ResolveEquipment(c, tx, proposed.TrailerEquipmentId, proposed.TrailerUnit, "Trailer", existing?.TrailerEquipmentId ?? "", existing?.TrailerUnit ?? "", existing?.TrailerAssetId ?? "");
    }

    /// <summary>
    /// Returns the Fleet id, unit number and asset id for one slot. An id must exist with the right
    /// type. Otherwise, unit text is matched to a Fleet record; unchanged text on an unlinked
    /// existing load is kept. Blank input clears the slot.
    /// </summary>
    private static (string EquipmentId, string UnitNumber, string AssetId) ResolveEquipment(SqliteConnection c, SqliteTransaction tx, string? equipmentId, string? unitText, string requiredType, string existingId, string existingUnit, string existingAssetId)
    {
        equipmentId=(equipmentId??"").Trim(); unitText=(unitText??"").Trim();
        if(!string.IsNullOrWhiteSpace(equipmentId))
        {
            using var q=c.CreateCommand();q.Transaction=tx;q.CommandText="SELECT UnitNo,EquipmentType,COALESCE(AssetId,'') FROM TruckingEquipment WHERE Id=$id";q.Parameters.AddWithValue("$id",equipmentId);
            using var r=q.ExecuteReader();if(!r.Read()) throw new InvalidOperationException("The selected "+requiredType.ToLowerInvariant()+" Fleet record no longer exists. Refresh the Load and choose an existing Fleet / Equipment record.");
            string actualType=r.GetString(1); if(!string.Equals(actualType,requiredType,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException($"The selected {requiredType.ToLowerInvariant()} must reference Fleet / Equipment type {requiredType}.");
            // The stored unit number and asset id replace whatever the caller sent.
            return (equipmentId,r.GetString(0),r.GetString(2));
        }
        // Blank id and blank text clear the slot.
        if(string.IsNullOrWhiteSpace(unitText)) return ("","","");
        // Backward compatibility for rows entered before equipment choosers. A unit must still match
        // an authoritative Fleet / Equipment record; it cannot be invented on save.
        using(var lookup=c.CreateCommand()){lookup.Transaction=tx;lookup.CommandText="SELECT Id,UnitNo,COALESCE(AssetId,'') FROM TruckingEquipment WHERE UnitNo=$unit COLLATE NOCASE AND EquipmentType=$type LIMIT 1";lookup.Parameters.AddWithValue("$unit",unitText);lookup.Parameters.AddWithValue("$type",requiredType);using var r=lookup.ExecuteReader();if(r.Read()) return (r.GetString(0),r.GetString(1),r.GetString(2));}
        // Example: an existing load with text "T-7" and no Fleet id, resubmitted as "t-7", keeps
        // its text and asset id unchanged.
        if(string.IsNullOrWhiteSpace(existingId) && string.Equals(unitText,existingUnit,StringComparison.OrdinalIgnoreCase)) return ("",unitText,existingAssetId);
        throw new InvalidOperationException($"{requiredType} '{unitText}' is not a matching Fleet / Equipment record. Choose the {requiredType.ToLowerInvariant()} from Fleet / Equipment before saving the Load.");
    }

    /// <summary>
    /// Expected costs are dispatch-time book allocations only. They deliberately do not create open
    /// AP bills, due dates, vendor statements, or open-invoice 1099-NEC reminders.
    /// </summary>
    private static void SyncJobExpectedCosts(SqliteConnection c,SqliteTransaction tx,TruckingLoadModel load,IReadOnlyList<TruckingCostRow> rows,string now)
    {
        // Only rows still in Expected status for this load are removed; rows that have moved to
        // another status stay.
        using (var delete=c.CreateCommand()){delete.Transaction=tx;delete.CommandText="DELETE FROM JobExpectedCosts WHERE SourceType='TruckingLoad' AND SourceId=$source AND Status='Expected'";delete.Parameters.AddWithValue("$source",load.Id);delete.ExecuteNonQuery();}
        // Same filter as ReplaceCosts, so every row reaching here already has an Id to use as
        // SourceLineId.
        foreach(var row in rows.Where(x=>Math.Abs(x.EstimatedAmount)>=0.005 || !string.IsNullOrWhiteSpace(x.Category)))
        {
            using var q=c.CreateCommand();q.Transaction=tx;
            // On conflict, the row is updated only when it is still Expected, so a line that has
            // moved on is left as it stands.
            q.CommandText="INSERT INTO JobExpectedCosts(Id,JobNo,SourceType,SourceId,SourceLineId,Category,Description,VendorContactId,VendorName,ExpectedAmountMinor,Status,CreatedAt,UpdatedAt)\nVALUES($id,$job,'TruckingLoad',$source,$line,$cat,$desc,$vendorId,$vendor,$amount,'Expected',$now,$now)\nON CONFLICT(SourceType,SourceId,SourceLineId) DO UPDATE SET JobNo=excluded.JobNo,Category=excluded.Category,Description=excluded.Description,VendorContactId=excluded.VendorContactId,VendorName=excluded.VendorName,ExpectedAmountMinor=excluded.ExpectedAmountMinor,UpdatedAt=excluded.UpdatedAt\nWHERE JobExpectedCosts.Status='Expected'";
            // A blank category falls back to "Other Direct Load Cost", and negative amounts are
            // stored as zero in minor units.
            q.Parameters.AddWithValue("$id",Guid.NewGuid().ToString());q.Parameters.AddWithValue("$job",load.JobNo);q.Parameters.AddWithValue("$source",load.Id);q.Parameters.AddWithValue("$line",row.Id);q.Parameters.AddWithValue("$cat",string.IsNullOrWhiteSpace(row.Category)?"Other Direct Load Cost":row.Category);q.Parameters.AddWithValue("$desc",row.Description??"");q.Parameters.AddWithValue("$vendorId",row.VendorContactId??"");q.Parameters.AddWithValue("$vendor",row.VendorName??"");q.Parameters.AddWithValue("$amount",MoneyMath.ToMinor(Math.Max(0,row.EstimatedAmount)));q.Parameters.AddWithValue("$now",now);q.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Same query as Costs, but inside the given transaction and without a permission check.
    /// </summary>
    private static List<TruckingCostRow> ReadCosts(SqliteConnection c,string loadId,SqliteTransaction? tx=null)
    {
        using var q=c.CreateCommand();q.Transaction=tx;q.CommandText="SELECT Id,SortOrder,Category,COALESCE(Description,''),COALESCE(VendorContactId,''),COALESCE(VendorName,''),EstimatedAmountMinor/100.0 FROM TruckingLoadEstimatedCosts WHERE LoadId=$id ORDER BY SortOrder,Category";q.Parameters.AddWithValue("$id",loadId);using var r=q.ExecuteReader();var rows=new List<TruckingCostRow>();while(r.Read())rows.Add(new TruckingCostRow{Id=r.GetString(0),SortOrder=r.GetInt32(1),Category=r.GetString(2),Description=r.GetString(3),VendorContactId=r.GetString(4),VendorName=r.GetString(5),EstimatedAmount=r.GetDouble(6)});return rows;
    }
    /// <summary>
    /// Sorted by SortOrder only, unlike Charges, which also sorts by ChargeType.
    /// </summary>
    private static List<TruckingChargeRow> ReadCharges(SqliteConnection c,string loadId,SqliteTransaction? tx=null)
    {
        using var q=c.CreateCommand();q.Transaction=tx;q.CommandText="SELECT Id,SortOrder,ChargeType,COALESCE(Description,''),Quantity,COALESCE(Unit,'Each'),RateMinor/100.0,RevenueGL FROM TruckingLoadCharges WHERE LoadId=$id ORDER BY SortOrder";q.Parameters.AddWithValue("$id",loadId);using var r=q.ExecuteReader();var rows=new List<TruckingChargeRow>();while(r.Read())rows.Add(new TruckingChargeRow{Id=r.GetString(0),SortOrder=r.GetInt32(1),ChargeType=r.GetString(2),Description=r.GetString(3),Quantity=r.GetDouble(4),Unit=r.GetString(5),Rate=r.GetDouble(6),RevenueGL=r.GetString(7)});return rows;
    }

    /// <summary>
    /// Deletes every cost line for the load, then inserts the kept rows with SortOrder 10, 20, 30
    /// in list order. New GUIDs are written back onto the caller's row objects.
    /// </summary>
    private static void ReplaceCosts(SqliteConnection c,SqliteTransaction tx,string loadId,List<TruckingCostRow> rows)
    {
        using (var d=c.CreateCommand()){d.Transaction=tx;d.CommandText="DELETE FROM TruckingLoadEstimatedCosts WHERE LoadId=$id";d.Parameters.AddWithValue("$id",loadId);d.ExecuteNonQuery();}
        // A row is kept when it has a category or an amount of at least half a cent. Vendors are
        // normalised first, so an unknown vendor aborts the whole save.
        int n=0;foreach(var row in rows.Where(x=>!string.IsNullOrWhiteSpace(x.Category)||Math.Abs(x.EstimatedAmount)>=0.005)){NormalizeExpectedCostVendor(c,tx,row);string number=string.IsNullOrWhiteSpace(row.Id)?Guid.NewGuid().ToString():row.Id;row.Id=number;using var q=c.CreateCommand();q.Transaction=tx;q.CommandText="INSERT INTO TruckingLoadEstimatedCosts(Id,LoadId,SortOrder,Category,Description,VendorContactId,VendorName,EstimatedAmount) VALUES($id,$load,$sort,$cat,$desc,$vendorId,$vendor,$amt)";q.Parameters.AddWithValue("$id",number);q.Parameters.AddWithValue("$load",loadId);q.Parameters.AddWithValue("$sort",++n*10);q.Parameters.AddWithValue("$cat",string.IsNullOrWhiteSpace(row.Category)?"Other Direct Load Cost":row.Category);q.Parameters.AddWithValue("$desc",row.Description);q.Parameters.AddWithValue("$vendorId",row.VendorContactId);q.Parameters.AddWithValue("$vendor",row.VendorName);q.Parameters.AddWithValue("$amt",Math.Max(0,row.EstimatedAmount));q.ExecuteNonQuery();}
    }

    /// <summary>
    /// Resolves a cost line's vendor to an active Vendor or Both contact and rewrites the id and
    /// name to the stored values. If both are blank, the vendor is cleared.
    /// </summary>
    private static void NormalizeExpectedCostVendor(SqliteConnection c,SqliteTransaction tx,TruckingCostRow row)
    {
        string name=(row.VendorName??"").Trim(); string id=(row.VendorContactId??"").Trim();
        if(string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(id)) { row.VendorContactId=""; row.VendorName=""; return; }
        using var q=c.CreateCommand();q.Transaction=tx;
        // Expected-cost allocations may only name active vendor contacts.
        // Do not accept retired or non-vendor contact records as an estimate workaround.
        q.CommandText=string.IsNullOrWhiteSpace(id)
            ? "SELECT Id,Name FROM Contacts WHERE Name=$name AND COALESCE(Active,1)=1 AND Type IN ('Vendor','Both')"
            : "SELECT Id,Name FROM Contacts WHERE Id=$id AND COALESCE(Active,1)=1 AND Type IN ('Vendor','Both')";
        if(string.IsNullOrWhiteSpace(id)) q.Parameters.AddWithValue("$name",name);else q.Parameters.AddWithValue("$id",id);
        using var r=q.ExecuteReader();
        // No active vendor match throws, which rolls back the caller's transaction.
        if(!r.Read()) throw new InvalidOperationException("Expected cost vendor '"+name+"' is not an active Vendor in Contacts.");
        row.VendorContactId=r.GetString(0);row.VendorName=r.GetString(1);
    }

    /// <summary>
    /// Deletes and reinserts the charge lines with SortOrder 10, 20, 30 in list order. Rows without
    /// an Id get a GUID that is not written back to the row.
    /// </summary>
    private static void ReplaceCharges(SqliteConnection c,SqliteTransaction tx,string loadId,List<TruckingChargeRow> rows)
    {
        using (var d=c.CreateCommand()){d.Transaction=tx;d.CommandText="DELETE FROM TruckingLoadCharges WHERE LoadId=$id";d.Parameters.AddWithValue("$id",loadId);d.ExecuteNonQuery();}
        // A blank charge type is stored as "Other Accessorial", and the revenue account is
        // trimmed, with null stored as empty.
        int n=0;foreach(var row in rows.Where(x=>!string.IsNullOrWhiteSpace(x.ChargeType)||Math.Abs(x.Amount)>=0.005)){using var q=c.CreateCommand();q.Transaction=tx;q.CommandText="INSERT INTO TruckingLoadCharges(Id,LoadId,SortOrder,ChargeType,Description,Quantity,Unit,Rate,RevenueGL) VALUES($id,$load,$sort,$type,$desc,$qty,$unit,$rate,$gl)";q.Parameters.AddWithValue("$id",string.IsNullOrWhiteSpace(row.Id)?Guid.NewGuid().ToString():row.Id);q.Parameters.AddWithValue("$load",loadId);q.Parameters.AddWithValue("$sort",++n*10);q.Parameters.AddWithValue("$type",string.IsNullOrWhiteSpace(row.ChargeType)?"Other Accessorial":row.ChargeType);q.Parameters.AddWithValue("$desc",row.Description);q.Parameters.AddWithValue("$qty",row.Quantity);q.Parameters.AddWithValue("$unit",row.Unit);q.Parameters.AddWithValue("$rate",row.Rate);q.Parameters.AddWithValue("$gl",row.RevenueGL?.Trim()??"");q.ExecuteNonQuery();}
    }

    /// <summary>
    /// Field rules checked before any database work. CalculateBasePrice repeats the target-margin
    /// limit for other callers.
    /// </summary>
    private static void Validate(TruckingLoadModel m)
    {
        if(string.IsNullOrWhiteSpace(m.Customer)) throw new InvalidOperationException("Customer is required.");
        if(string.IsNullOrWhiteSpace(m.Pickup)||string.IsNullOrWhiteSpace(m.Delivery)) throw new InvalidOperationException("Pickup and delivery are required.");
        if(m.DeliveryAt<m.PickupAt) throw new InvalidOperationException("Delivery date/time cannot be before pickup.");
        if(m.LoadedMiles<0||m.DeadheadMiles<0) throw new InvalidOperationException("Mileage cannot be negative.");
        if(m.TargetMarginPercent>=100) throw new InvalidOperationException("Target margin must be less than 100%.");
    }

    /// <summary>
    /// Miles take the load's TotalMiles. The driver name fills PilotDriver and the tractor unit
    /// fills TruckDriver, as the Jobs SQL maps them.
    /// </summary>
    private static void AddJobParams(SqliteCommand cmd,TruckingLoadModel m,double contract){cmd.Parameters.AddWithValue("$dt",m.PickupAt.ToString("yyyy-MM-dd"));cmd.Parameters.AddWithValue("$finish",m.DeliveryAt.ToString("yyyy-MM-dd"));cmd.Parameters.AddWithValue("$cust",m.Customer);cmd.Parameters.AddWithValue("$miles",m.TotalMiles);cmd.Parameters.AddWithValue("$po",m.CustomerPO);cmd.Parameters.AddWithValue("$pu",m.Pickup);cmd.Parameters.AddWithValue("$do",m.Delivery);cmd.Parameters.AddWithValue("$driver",m.DriverName);cmd.Parameters.AddWithValue("$unit",m.TractorUnit);cmd.Parameters.AddWithValue("$contract",contract);}
    /// <summary>
    /// Pickup and delivery are stored to the minute. CreatedAt falls back to now when none is
    /// given.
    /// </summary>
    private static void AddLoadParams(SqliteCommand cmd,TruckingLoadModel m,string now,string? created){cmd.Parameters.AddWithValue("$id",m.Id);cmd.Parameters.AddWithValue("$load",m.LoadNo);cmd.Parameters.AddWithValue("$job",m.JobNo);cmd.Parameters.AddWithValue("$cust",m.Customer);cmd.Parameters.AddWithValue("$bill",m.BillToType);cmd.Parameters.AddWithValue("$po",m.CustomerPO);cmd.Parameters.AddWithValue("$ratecon",m.RateConfirmation);cmd.Parameters.AddWithValue("$pu",m.Pickup);cmd.Parameters.AddWithValue("$del",m.Delivery);cmd.Parameters.AddWithValue("$pua",m.PickupAt.ToString("yyyy-MM-dd HH:mm"));cmd.Parameters.AddWithValue("$dea",m.DeliveryAt.ToString("yyyy-MM-dd HH:mm"));cmd.Parameters.AddWithValue("$commodity",m.Commodity);cmd.Parameters.AddWithValue("$weight",m.WeightLbs);cmd.Parameters.AddWithValue("$width",m.WidthFt);cmd.Parameters.AddWithValue("$height",m.HeightFt);cmd.Parameters.AddWithValue("$length",m.LengthFt);cmd.Parameters.AddWithValue("$driverid",m.DriverEmployeeId);cmd.Parameters.AddWithValue("$driver",m.DriverName);cmd.Parameters.AddWithValue("$tractorid",m.TractorEquipmentId);cmd.Parameters.AddWithValue("$trailerid",m.TrailerEquipmentId);cmd.Parameters.AddWithValue("$tractorasset",m.TractorAssetId);cmd.Parameters.AddWithValue("$trailerasset",m.TrailerAssetId);cmd.Parameters.AddWithValue("$tractor",m.TractorUnit);cmd.Parameters.AddWithValue("$trailer",m.TrailerUnit);cmd.Parameters.AddWithValue("$loaded",m.LoadedMiles);cmd.Parameters.AddWithValue("$dead",m.DeadheadMiles);cmd.Parameters.AddWithValue("$method",m.PricingMethod);cmd.Parameters.AddWithValue("$rpm",m.RatePerMile);cmd.Parameters.AddWithValue("$flat",m.FlatPrice);cmd.Parameters.AddWithValue("$markup",m.MarkupPercent);cmd.Parameters.AddWithValue("$margin",m.TargetMarginPercent);cmd.Parameters.AddWithValue("$status",m.Status);cmd.Parameters.AddWithValue("$rc",m.RateConfirmationReceived?1:0);cmd.Parameters.AddWithValue("$bol",m.BolReceived?1:0);cmd.Parameters.AddWithValue("$pod",m.PodReceived?1:0);cmd.Parameters.AddWithValue("$invoice",m.InvoiceId);cmd.Parameters.AddWithValue("$notes",m.Notes);cmd.Parameters.AddWithValue("$created",created??now);cmd.Parameters.AddWithValue("$updated",now);}
    /// <summary>
    /// Scans upward from L-1001 for the first unused number, so gaps are reused: with L-1001 and
    /// L-1003 taken, the next number is L-1002.
    /// </summary>
    private static string NextLoadNo(SqliteConnection c,SqliteTransaction tx){int n=1001;while(Exists(c,tx,"SELECT COUNT(*) FROM TruckingLoads WHERE LoadNo=$n",("$n","L-"+n)))n++;return "L-"+n;}
    /// <summary>
    /// Same scan over the Jobs table, so J- numbers used by jobs created elsewhere are skipped.
    /// </summary>
    private static string NextJobNo(SqliteConnection c,SqliteTransaction tx)
    {
        int n=1001;
        while(Exists(c,tx,"SELECT COUNT(*) FROM Jobs WHERE JobNo=$n",("$n","J-"+n)))n++;return "J-"+n;
    }
    /// <summary>
    /// Runs a COUNT query with named parameters; true when the count is above zero.
    /// </summary>
    private static bool Exists(SqliteConnection c,SqliteTransaction? tx,string sql,params(string,object)[] args){using var q=c.CreateCommand();q.Transaction=tx;q.CommandText=sql;foreach(var a in args)q.Parameters.AddWithValue(a.Item1,a.Item2);return Convert.ToInt32(q.ExecuteScalar()??0)>0;}
    /// <summary>
    /// Sum runs a scalar query without a transaction, parsing with invariant culture. ParseDate
    /// falls back to today's date for blank or unparseable text.
    /// </summary>
    private static double Sum(SqliteConnection c,string sql,string id){using var q=c.CreateCommand();q.CommandText=sql;q.Parameters.AddWithValue("$id",id);return Convert.ToDouble(q.ExecuteScalar()??0,CultureInfo.InvariantCulture);}    private static DateTime ParseDate(string s){return DateTime.TryParse(s,CultureInfo.InvariantCulture,DateTimeStyles.AllowWhiteSpaces,out var d)?d:DateTime.Today;}
    /// <summary>
    /// Starts from the NextInvoiceNumber setting, or 1001 when it is missing or not a number, and
    /// steps past numbers already used.
    /// </summary>
    private static string NextInvoiceNo(SqliteConnection c,SqliteTransaction tx)
    {
        using var q=c.CreateCommand();q.Transaction=tx;q.CommandText="SELECT Value FROM Settings WHERE Key='NextInvoiceNumber'";int n=int.TryParse(q.ExecuteScalar()?.ToString(),out var v)?v:1001;
        // Advance past any invoice number already in use.
        while(Exists(c,tx,"SELECT COUNT(*) FROM Invoices WHERE InvoiceNo=$n",("$n",n.ToString(CultureInfo.InvariantCulture)))) n++;
        return n.ToString(CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Moves the setting to the used number plus one, but never backwards. Using 1050 with the
    /// setting at 1040 stores 1051; a setting of 1100 stays. Non-numeric numbers change nothing.
    /// </summary>
    private static void AdvanceInvoice(SqliteConnection c,SqliteTransaction tx,string used){if(!int.TryParse(used,out int n))return;using var q=c.CreateCommand();q.Transaction=tx;q.CommandText="INSERT INTO Settings(Key,Value) VALUES('NextInvoiceNumber',$v) ON CONFLICT(Key) DO UPDATE SET Value=CASE WHEN CAST(Value AS INTEGER)<$vnum THEN $v ELSE Value END";q.Parameters.AddWithValue("$v",(n+1).ToString(CultureInfo.InvariantCulture));q.Parameters.AddWithValue("$vnum",n+1);q.ExecuteNonQuery();}
    /// <summary>
    /// Matches the customer by name ignoring case. A missing contact or null terms gives "Net 30".
    /// </summary>
    private static string CustomerTerms(SqliteConnection c,SqliteTransaction tx,string customer){using var q=c.CreateCommand();q.Transaction=tx;q.CommandText="SELECT COALESCE(Terms,'Net 30') FROM Contacts WHERE Name=$n COLLATE NOCASE LIMIT 1";q.Parameters.AddWithValue("$n",customer);return q.ExecuteScalar()?.ToString()??"Net 30";}
    /// <summary>
    /// Checks are made in order. "Due on Receipt" gives the same day, "Net 15" gives 15 days, "Net
    /// 45" gives 45, "Net 60" gives 60, and anything else gives 30.
    /// </summary>
    private static DateTime DueDate(DateTime date,string terms){if(terms.Contains("Receipt",StringComparison.OrdinalIgnoreCase))return date;if(terms.Contains("15"))return date.AddDays(15);if(terms.Contains("45"))return date.AddDays(45);if(terms.Contains("60"))return date.AddDays(60);return date.AddDays(30);}
    /// <summary>
    /// The first match wins: "Fuel Surcharge" gives FUEL-SUR, "Detention" gives TRUCK-DET, and an
    /// unmatched type gives TRUCK-OTHER.
    /// </summary>
    private static string ChargeCode(string type)=>type.Contains("Fuel",StringComparison.OrdinalIgnoreCase)?"FUEL-SUR":type.Contains("Detention",StringComparison.OrdinalIgnoreCase)?"TRUCK-DET":type.Contains("Linehaul",StringComparison.OrdinalIgnoreCase)?"LINEHAUL":"TRUCK-OTHER";
    /// <summary>
    /// True when the strings differ after trimming, comparing ordinally and case-sensitively. Null
    /// counts as empty.
    /// </summary>
    internal static bool bds(string? a,string? b)=>!string.Equals((a??"").Trim(),(b??"").Trim(),StringComparison.Ordinal);
}
