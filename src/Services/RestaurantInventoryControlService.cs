/*
 * Controls restaurant ingredient stock: it lists tracked ingredients, converts quantities from
 * count units to purchase units, values them, and posts waste entries and physical counts. Every
 * public method first calls DemandRestaurant and a permission check, and the two posting methods
 * also require license write access before opening the database. Each posting runs in one SQLite
 * transaction: it re-reads the ingredient through ReadIngredient, checks the G/L accounts with
 * RequireAccount, writes journal rows, updates QtyOnHand only if it still holds the value just
 * read, and adds log and audit rows. On-hand quantities are stored in purchase units, counts are
 * entered in count units, and money is held as long minor units.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;
using IxvoLor.App.Models;

namespace IxvoLor.App.Services;

public static class RestaurantInventoryControlService
{
    /// <summary>
    /// Returns active ingredients that have TrackInventory set, ordered by name and then code. A
    /// blank Unit becomes "Each", a missing or blank count unit falls back to the purchase unit,
    /// and a missing or zero conversion factor becomes 1, so CountToPurchase never receives zero
    /// from these rows.
    /// </summary>
    public static IReadOnlyList<RestaurantIngredientCountChoice> Ingredients()
    {
        DemandRestaurant();
        PermissionService.Demand(PermissionService.Code("Inventory", "View"), "view Restaurant ingredient inventory controls");
        using var c = Database.Open(); using var cmd = c.CreateCommand();
        // The LEFT JOIN keeps ingredients that have no RestaurantIngredientUnits row, and for
        // those the COALESCE fallbacks supply every unit value.
        cmd.CommandText = """
SELECT si.Id,si.Code,si.Name,COALESCE(NULLIF(si.Unit,''),'Each'),
COALESCE(NULLIF(u.CountUnit,''),COALESCE(NULLIF(si.Unit,''),'Each')),COALESCE(NULLIF(u.CountUnitsPerPurchase,0),1),
COALESCE(si.QtyOnHand,0),COALESCE(si.CostMinor,0)
FROM ServiceItems si LEFT JOIN RestaurantIngredientUnits u ON u.IngredientItemId=si.Id
WHERE si.Active=1 AND COALESCE(si.TrackInventory,0)=1 ORDER BY si.Name,si.Code
""";
        using var r = cmd.ExecuteReader(); var rows = new List<RestaurantIngredientCountChoice>();
        while (r.Read()) rows.Add(new(){IngredientItemId=r.GetString(0),Code=r.GetString(1),Name=r.GetString(2),PurchaseUnit=r.GetString(3),CountUnit=r.GetString(4),CountUnitsPerPurchase=SafeDecimal(r.GetValue(5),1),QtyOnHandPurchaseUnits=Convert.ToDouble(r.GetValue(6),CultureInfo.InvariantCulture),UnitCostMinor=Convert.ToInt64(r.GetValue(7),CultureInfo.InvariantCulture)});
        return rows;
    }

    /// <summary>
    /// Divides count units by the count units in one purchase unit; for example, 18 each at 12 per
    /// case gives 1.5 cases. It throws on a negative quantity or a factor that is zero or below.
    /// </summary>
    public static decimal CountToPurchase(decimal countQuantity, decimal countUnitsPerPurchase)
    {
        if (countQuantity < 0m) throw new InvalidOperationException("Count quantity cannot be negative.");
        if (countUnitsPerPurchase <= 0m) throw new InvalidOperationException("Count units per purchase unit must be greater than zero.");
        return countQuantity / countUnitsPerPurchase;
    }

    /// <summary>
    /// Multiplies and rounds half away from zero to whole minor units, so 1.5 × 333 = 499.5 becomes
    /// 500. decimal.ToInt64 throws OverflowException if the product falls outside the long range.
    /// </summary>
    public static long QuantityValueMinor(decimal purchaseQuantity, long unitCostMinor)
        => decimal.ToInt64(decimal.Round(purchaseQuantity * unitCostMinor, 0, MidpointRounding.AwayFromZero));

    public static string PostWaste(RestaurantWasteEntry entry)
    {
        // The edition, permission and license checks all run before any connection is opened, so a
        // refusal touches no data.
        DemandRestaurant(); PermissionService.Demand(PermissionService.Code("Inventory","Adjust"),"record Restaurant waste or spoilage"); LicenseService.EnsureWriteAllowed("recording Restaurant waste or spoilage");
        if (string.IsNullOrWhiteSpace(entry.IngredientItemId)) throw new InvalidOperationException("Select an ingredient.");
        if (entry.QuantityCountUnits <= 0m) throw new InvalidOperationException("Enter a waste quantity greater than zero.");
        if (string.IsNullOrWhiteSpace(entry.Reason)) throw new InvalidOperationException("Select a waste reason.");
        // If any later step throws, the transaction is disposed without Commit, so the journal,
        // quantity, log and audit writes are all discarded together.
        using var c = Database.Open(); using var tx = c.BeginTransaction();
        AccountingPeriodService.EnsureOpen(c,tx,entry.BusinessDate,"recording Restaurant waste or spoilage");
        var item = ReadIngredient(c,tx,entry.IngredientItemId);
        // Each account must exist, be active and have one of the listed types, compared
        // case-insensitively.
        RequireAccount(c,tx,item.InventoryGL,"Ingredient Inventory","Asset");
        RequireAccount(c,tx,"5060","Waste / Spoilage","COGS","Expense");
        decimal purchaseQty = CountToPurchase(entry.QuantityCountUnits, item.CountUnitsPerPurchase);
        // The 0.000001 tolerance absorbs rounding between the stored double and the decimal
        // quantity, and the message reports what is available in count units.
        if (purchaseQty > (decimal)item.QtyOnHandPurchaseUnits + 0.000001m) throw new InvalidOperationException($"Waste exceeds quantity on hand. {item.Code} currently has {item.SystemCountQty:0.####} {item.CountUnit} available.");
        long amount = QuantityValueMinor(purchaseQty,item.UnitCostMinor);
        // A zero value gets an empty journal id, and the log row then stores that empty
        // JournalEntryId.
        string journalId = amount == 0 ? "" : Guid.NewGuid().ToString();
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff",CultureInfo.InvariantCulture);
        string by = SessionService.Current?.Username ?? "SYSTEM";
        // Journal rows are written only for a positive amount: waste expense 5060 is debited and
        // the ingredient's inventory account is credited for the same amount, so the entry
        // balances.
        if (amount > 0)
        {
            InsertJournalHeader(c,tx,journalId,entry.BusinessDate,"WASTE-"+item.Code,"Restaurant Waste / Spoilage",item.IngredientItemId,entry.Reason.Trim()+" — "+item.Code,now);
            InsertJournalLine(c,tx,journalId,1,"5060",amount,0);
            InsertJournalLine(c,tx,journalId,2,item.InventoryGL,0,amount);
        }
        // Math.Max below clamps the result at zero, because the tolerance can let the waste
        // slightly exceed the quantity on hand.
        double newQty = item.QtyOnHandPurchaseUnits - (double)purchaseQty;
        // This is an optimistic check: the update matches only while QtyOnHand still equals the
        // value read earlier. If another posting changed it, no row is affected and the throw
        // rolls back everything.
        using (var u=c.CreateCommand()) { u.Transaction=tx; u.CommandText="UPDATE ServiceItems SET QtyOnHand=$q WHERE Id=$id AND COALESCE(QtyOnHand,0)=$old"; u.Parameters.AddWithValue("$q",Math.Max(0d,newQty)); u.Parameters.AddWithValue("$id",item.IngredientItemId); u.Parameters.AddWithValue("$old",item.QtyOnHandPurchaseUnits); if (u.ExecuteNonQuery()!=1) throw new InvalidOperationException("Ingredient quantity changed before the waste entry could be posted. Refresh and try again."); }
        string wasteId = Guid.NewGuid().ToString();
        // The log row copies the code, name, units, factor and cost as they stood when posted, so
        // later edits to the ingredient do not alter the history.
        using (var ins=c.CreateCommand()) { ins.Transaction=tx; ins.CommandText="INSERT INTO RestaurantWasteLog(Id,BusinessDate,IngredientItemId,IngredientCode,IngredientName,QuantityCountUnits,CountUnit,CountUnitsPerPurchase,QuantityPurchaseUnits,UnitCostMinor,AmountMinor,Reason,EmployeeName,Notes,JournalEntryId,CreatedAt,CreatedBy)\n" +
"VALUES($id,$date,$item,$code,$name,$countQty,$countUnit,$cpp,$purchaseQty,$cost,$amount,$reason,$employee,$notes,$je,$now,$by)";
          // A null employee name or null notes is stored as an empty string, and the other text
          // values are trimmed.
          ins.Parameters.AddWithValue("$id",wasteId);ins.Parameters.AddWithValue("$date",entry.BusinessDate.Date.ToString("yyyy-MM-dd"));ins.Parameters.AddWithValue("$item",item.IngredientItemId);ins.Parameters.AddWithValue("$code",item.Code);ins.Parameters.AddWithValue("$name",item.Name);ins.Parameters.AddWithValue("$countQty",(double)entry.QuantityCountUnits);ins.Parameters.AddWithValue("$countUnit",item.CountUnit);ins.Parameters.AddWithValue("$cpp",(double)item.CountUnitsPerPurchase);ins.Parameters.AddWithValue("$purchaseQty",(double)purchaseQty);ins.Parameters.AddWithValue("$cost",item.UnitCostMinor);ins.Parameters.AddWithValue("$amount",amount);ins.Parameters.AddWithValue("$reason",entry.Reason.Trim());ins.Parameters.AddWithValue("$employee",(entry.EmployeeName??"").Trim());ins.Parameters.AddWithValue("$notes",(entry.Notes??"").Trim());ins.Parameters.AddWithValue("$je",journalId);ins.Parameters.AddWithValue("$now",now);ins.Parameters.AddWithValue("$by",by); ins.ExecuteNonQuery(); }
        // The audit entry is written inside the same transaction, so it commits or rolls back
        // together with the posting.
        AuditService.Log(c,tx,"POST","Restaurant Waste",item.Code,$"{entry.QuantityCountUnits:0.####} {item.CountUnit}; {entry.Reason.Trim()}; {MoneyMath.FromMinor(amount):C2}");
        tx.Commit();
        return wasteId;
    }

    /// <summary>
    /// Posts a whole count in one transaction. For each ingredient it compares the counted value
    /// with the system value, journals the difference, and sets QtyOnHand to the counted quantity.
    /// It returns the id of the count header.
    /// </summary>
    public static string PostPhysicalCount(DateTime businessDate, IEnumerable<RestaurantPhysicalCountInput> inputs, string notes="")
    {
        DemandRestaurant(); PermissionService.Demand(PermissionService.Code("Inventory","Adjust"),"post a Restaurant physical inventory count"); LicenseService.EnsureWriteAllowed("posting a Restaurant physical inventory count");
        // Rows with a blank ingredient id are dropped without error, and the method throws only if
        // nothing remains.
        var rows = inputs.Where(x=>!string.IsNullOrWhiteSpace(x.IngredientItemId)).ToList(); if(rows.Count==0) throw new InvalidOperationException("Enter at least one ingredient count.");
        if (rows.Any(x=>x.CountedCountUnits<0m)) throw new InvalidOperationException("Physical count quantities cannot be negative.");
        // Ingredient ids are compared ordinally, so ids differing only by case count as different
        // ingredients.
        if (rows.Select(x=>x.IngredientItemId).Distinct(StringComparer.Ordinal).Count()!=rows.Count) throw new InvalidOperationException("An ingredient can appear only once in a physical count.");
        using var c = Database.Open(); using var tx = c.BeginTransaction();
        AccountingPeriodService.EnsureOpen(c,tx,businessDate,"posting a Restaurant physical inventory count");
        string countId=Guid.NewGuid().ToString(); string journalId=Guid.NewGuid().ToString(); string now=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff",CultureInfo.InvariantCulture); string by=SessionService.Current?.Username??"SYSTEM";
        long systemTotal=0,countTotal=0,varianceTotal=0; int lineNo=0; int journalLine=0; bool hasAdjustment=false;
        // The journal header is written before any variance is known, and it is deleted further
        // down if no line needs an adjustment. Its reference has the form COUNT-yyyyMMdd.
        InsertJournalHeader(c,tx,journalId,businessDate,"COUNT-"+businessDate.ToString("yyyyMMdd"),"Restaurant Physical Count",countId,"Restaurant physical inventory variance",now);
        // The count header starts with zero totals, and the totals are filled in after the loop.
        using (var cnt=c.CreateCommand()) { cnt.Transaction=tx; cnt.CommandText="INSERT INTO RestaurantInventoryCounts(Id,BusinessDate,Status,SystemValueMinor,CountedValueMinor,VarianceValueMinor,JournalEntryId,Notes,CreatedAt,CreatedBy)\n" +
"VALUES($id,$date,'Posted',0,0,0,$je,$notes,$now,$by)"; cnt.Parameters.AddWithValue("$id",countId);cnt.Parameters.AddWithValue("$date",businessDate.Date.ToString("yyyy-MM-dd"));cnt.Parameters.AddWithValue("$je",journalId);cnt.Parameters.AddWithValue("$notes",(notes??"").Trim());cnt.Parameters.AddWithValue("$now",now);cnt.Parameters.AddWithValue("$by",by);cnt.ExecuteNonQuery(); }
        foreach(var input in rows)
        {
          // Accounts 6300 and 8040 are checked for every ingredient, along with that ingredient's
          // own inventory account.
          var item=ReadIngredient(c,tx,input.IngredientItemId); RequireAccount(c,tx,item.InventoryGL,"Ingredient Inventory","Asset"); RequireAccount(c,tx,"6300","Inventory Shrinkage / Adjustments","Expense","Other Expense"); RequireAccount(c,tx,"8040","Inventory Adjustment Gain","Other Income","Revenue");
          // Both values use the same unit cost. For example, 2 cases on hand at 2400 gives a
          // system value of 4800; a count of 18 each at 12 per case gives 1.5 cases and a counted
          // value of 3600; the variance is -1200.
          decimal countedPurchase=CountToPurchase(input.CountedCountUnits,item.CountUnitsPerPurchase); decimal varQty=countedPurchase-(decimal)item.QtyOnHandPurchaseUnits; long systemValue=QuantityValueMinor((decimal)item.QtyOnHandPurchaseUnits,item.UnitCostMinor); long countedValue=QuantityValueMinor(countedPurchase,item.UnitCostMinor); long variance=countedValue-systemValue;
          systemTotal+=systemValue; countTotal+=countedValue; varianceTotal+=variance;
          // A loss debits shrinkage 6300 and credits inventory, while a gain debits inventory and
          // credits 8040. Each ingredient with a variance adds two lines, and checked negation
          // throws instead of overflowing.
          if(variance<0) { long loss=checked(0-variance); InsertJournalLine(c,tx,journalId,++journalLine,"6300",loss,0); InsertJournalLine(c,tx,journalId,++journalLine,item.InventoryGL,0,loss); hasAdjustment=true; }
          else if(variance>0) { InsertJournalLine(c,tx,journalId,++journalLine,item.InventoryGL,variance,0); InsertJournalLine(c,tx,journalId,++journalLine,"8040",0,variance); hasAdjustment=true; }
          // No clamp is needed here because counts were already checked to be non-negative. The
          // same concurrency check as for waste applies.
          using (var u=c.CreateCommand()) { u.Transaction=tx; u.CommandText="UPDATE ServiceItems SET QtyOnHand=$q WHERE Id=$id AND COALESCE(QtyOnHand,0)=$old"; u.Parameters.AddWithValue("$q",(double)countedPurchase); u.Parameters.AddWithValue("$id",item.IngredientItemId); u.Parameters.AddWithValue("$old",item.QtyOnHandPurchaseUnits); if (u.ExecuteNonQuery()!=1) throw new InvalidOperationException(item.Code+" changed before the physical count could be posted. Refresh and try again."); }
          // The line stores both the system and the counted quantity in both units, plus the
          // values, so the variance can be traced later.
          using (var line=c.CreateCommand()) { line.Transaction=tx; line.CommandText="INSERT INTO RestaurantInventoryCountLines(Id,CountId,LineNo,IngredientItemId,IngredientCode,IngredientName,PurchaseUnit,CountUnit,CountUnitsPerPurchase,SystemPurchaseQty,SystemCountQty,CountedCountQty,CountedPurchaseQty,VariancePurchaseQty,UnitCostMinor,SystemValueMinor,CountedValueMinor,VarianceValueMinor)\n" +
"VALUES($id,$count,$line,$item,$code,$name,$purchase,$countUnit,$cpp,$systemPurchase,$systemCount,$countedCount,$countedPurchase,$varianceQty,$cost,$systemValue,$countedValue,$varianceValue)";
            line.Parameters.AddWithValue("$id",Guid.NewGuid().ToString());line.Parameters.AddWithValue("$count",countId);line.Parameters.AddWithValue("$line",++lineNo);line.Parameters.AddWithValue("$item",item.IngredientItemId);line.Parameters.AddWithValue("$code",item.Code);line.Parameters.AddWithValue("$name",item.Name);line.Parameters.AddWithValue("$purchase",item.PurchaseUnit);line.Parameters.AddWithValue("$countUnit",item.CountUnit);line.Parameters.AddWithValue("$cpp",(double)item.CountUnitsPerPurchase);line.Parameters.AddWithValue("$systemPurchase",item.QtyOnHandPurchaseUnits);line.Parameters.AddWithValue("$systemCount",item.SystemCountQty);line.Parameters.AddWithValue("$countedCount",(double)input.CountedCountUnits);line.Parameters.AddWithValue("$countedPurchase",(double)countedPurchase);line.Parameters.AddWithValue("$varianceQty",(double)varQty);line.Parameters.AddWithValue("$cost",item.UnitCostMinor);line.Parameters.AddWithValue("$systemValue",systemValue);line.Parameters.AddWithValue("$countedValue",countedValue);line.Parameters.AddWithValue("$varianceValue",variance);line.ExecuteNonQuery(); }
        }
        // Only the header row needs deleting, because journal lines are written only when
        // hasAdjustment becomes true. The count then keeps an empty JournalEntryId.
        if(!hasAdjustment) { using var del=c.CreateCommand(); del.Transaction=tx; del.CommandText="DELETE FROM JournalEntries WHERE Id=$id"; del.Parameters.AddWithValue("$id",journalId);del.ExecuteNonQuery(); journalId=""; }
        // Writes the summed totals and the final journal id, and throws if the header row inserted
        // earlier cannot be found.
        using (var gl=c.CreateCommand()) { gl.Transaction=tx; gl.CommandText="UPDATE RestaurantInventoryCounts\n" +
"SET SystemValueMinor=$system,CountedValueMinor=$counted,VarianceValueMinor=$variance,JournalEntryId=$je\n" +
"WHERE Id=$id"; gl.Parameters.AddWithValue("$system",systemTotal);gl.Parameters.AddWithValue("$counted",countTotal);gl.Parameters.AddWithValue("$variance",varianceTotal);gl.Parameters.AddWithValue("$je",journalId);gl.Parameters.AddWithValue("$id",countId); if(gl.ExecuteNonQuery()!=1) throw new InvalidOperationException("Restaurant physical inventory header could not be finalized."); }
        AuditService.Log(c,tx,"POST","Restaurant Physical Count",businessDate.ToString("yyyy-MM-dd"),$"{rows.Count} ingredient(s); counted {MoneyMath.FromMinor(countTotal):C2}; variance {MoneyMath.FromMinor(varianceTotal):C2}");
        tx.Commit(); return countId;
    }

    /// <summary>
    /// Returns waste entries newest first, ordered by business date and then creation time. The
    /// limit is clamped to the range 1 to 1000.
    /// </summary>
    public static IReadOnlyList<RestaurantWasteHistoryRow> WasteHistory(int limit=100)
    {
        DemandRestaurant(); PermissionService.Demand(PermissionService.Code("Inventory","View"),"view Restaurant waste history");
        using var c=Database.Open(); using var cmd=c.CreateCommand(); cmd.CommandText="SELECT BusinessDate,IngredientCode,IngredientName,QuantityCountUnits,CountUnit,AmountMinor,Reason,EmployeeName,Notes FROM RestaurantWasteLog ORDER BY date(BusinessDate) DESC,CreatedAt DESC LIMIT $limit"; cmd.Parameters.AddWithValue("$limit",Math.Clamp(limit,1,1000));
        using var r=cmd.ExecuteReader(); var rows=new List<RestaurantWasteHistoryRow>(); while(r.Read()) rows.Add(new(){BusinessDate=DateTime.Parse(r.GetString(0),CultureInfo.InvariantCulture),IngredientCode=r.GetString(1),IngredientName=r.GetString(2),QuantityCountUnits=SafeDecimal(r.GetValue(3),0),CountUnit=r.GetString(4),AmountMinor=r.GetInt64(5),Reason=r.GetString(6),EmployeeName=r.GetString(7),Notes=r.GetString(8)}); return rows;
    }
    /// <summary>
    /// Returns count headers newest first, with the limit clamped to the range 1 to 366.
    /// </summary>
    public static IReadOnlyList<RestaurantPhysicalCountRow> CountHistory(int limit=60)
    {
        DemandRestaurant(); PermissionService.Demand(PermissionService.Code("Inventory","View"),"view Restaurant physical inventory history");
        using var c=Database.Open(); using var cmd=c.CreateCommand(); cmd.CommandText="SELECT Id,BusinessDate,Status,SystemValueMinor,CountedValueMinor,VarianceValueMinor,Notes FROM RestaurantInventoryCounts ORDER BY date(BusinessDate) DESC,CreatedAt DESC LIMIT $limit"; cmd.Parameters.AddWithValue("$limit",Math.Clamp(limit,1,366));
        using var r=cmd.ExecuteReader(); var rows=new List<RestaurantPhysicalCountRow>(); while(r.Read()) rows.Add(new(){Id=r.GetString(0),BusinessDate=DateTime.Parse(r.GetString(1),CultureInfo.InvariantCulture),Status=r.GetString(2),SystemValueMinor=r.GetInt64(3),CountedValueMinor=r.GetInt64(4),VarianceValueMinor=r.GetInt64(5),Notes=r.GetString(6)}); return rows;
    }

    /// <summary>
    /// Holds a snapshot of one ingredient read inside a posting transaction. SystemCountQty
    /// converts on-hand purchase units to count units, so 1.5 cases × 12 gives 18.
    /// </summary>
    private sealed class IngredientState { public string IngredientItemId=""; public string Code=""; public string Name=""; public string PurchaseUnit="Each"; public string CountUnit="Each"; public decimal CountUnitsPerPurchase=1; public double QtyOnHandPurchaseUnits; public long UnitCostMinor; public string InventoryGL="1220"; public double SystemCountQty => QtyOnHandPurchaseUnits*(double)CountUnitsPerPurchase; }
    /// <summary>
    /// Uses the same fallbacks as Ingredients, and a missing or blank InventoryGL becomes 1220.
    /// Because it reads inside the transaction, it sees quantities already changed by that
    /// transaction, and it throws for an ingredient that is missing, inactive or untracked.
    /// </summary>
    private static IngredientState ReadIngredient(SqliteConnection c,SqliteTransaction tx,string id)
    {
        using var cmd=c.CreateCommand(); cmd.Transaction=tx; cmd.CommandText="SELECT si.Id,si.Code,si.Name,COALESCE(NULLIF(si.Unit,''),'Each'),COALESCE(NULLIF(u.CountUnit,''),COALESCE(NULLIF(si.Unit,''),'Each')),COALESCE(NULLIF(u.CountUnitsPerPurchase,0),1),COALESCE(si.QtyOnHand,0),COALESCE(si.CostMinor,0),COALESCE(NULLIF(si.InventoryGL,''),'1220') FROM ServiceItems si LEFT JOIN RestaurantIngredientUnits u ON u.IngredientItemId=si.Id WHERE si.Id=$id AND si.Active=1 AND COALESCE(si.TrackInventory,0)=1"; cmd.Parameters.AddWithValue("$id",id);
        using var r=cmd.ExecuteReader(); if(!r.Read()) throw new InvalidOperationException("The selected ingredient no longer exists or is not tracked inventory.");
        return new IngredientState{IngredientItemId=r.GetString(0),Code=r.GetString(1),Name=r.GetString(2),PurchaseUnit=r.GetString(3),CountUnit=r.GetString(4),CountUnitsPerPurchase=SafeDecimal(r.GetValue(5),1),QtyOnHandPurchaseUnits=Convert.ToDouble(r.GetValue(6),CultureInfo.InvariantCulture),UnitCostMinor=Convert.ToInt64(r.GetValue(7),CultureInfo.InvariantCulture),InventoryGL=r.GetString(8)};
    }
    /// <summary>
    /// Writes the entry directly as Posted, with PostedAt and UpdatedAt set to the same timestamp,
    /// and leaves Payee, Customer and Job empty.
    /// </summary>
    private static void InsertJournalHeader(SqliteConnection c,SqliteTransaction tx,string id,DateTime date,string reference,string source,string sourceId,string memo,string now)
    { using var cmd=c.CreateCommand(); cmd.Transaction=tx; cmd.CommandText="INSERT INTO JournalEntries(Id,Date,Ref,Payee,Memo,Customer,Job,Source,SourceId,CreatedAt,Status,PostedAt,UpdatedAt) VALUES($id,$date,$ref,'',$memo,'','',$source,$sourceId,$now,'Posted',$now,$now)"; cmd.Parameters.AddWithValue("$id",id);cmd.Parameters.AddWithValue("$date",date.Date.ToString("yyyy-MM-dd"));cmd.Parameters.AddWithValue("$ref",reference);cmd.Parameters.AddWithValue("$memo",memo);cmd.Parameters.AddWithValue("$source",source);cmd.Parameters.AddWithValue("$sourceId",sourceId);cmd.Parameters.AddWithValue("$now",now);cmd.ExecuteNonQuery(); }
    /// <summary>
    /// Stores each amount twice: as the decimal value from MoneyMath.FromMinor and as the raw minor
    /// units.
    /// </summary>
    private static void InsertJournalLine(SqliteConnection c,SqliteTransaction tx,string entryId,int lineNo,string gl,long debitMinor,long creditMinor)
    { using var cmd=c.CreateCommand(); cmd.Transaction=tx; cmd.CommandText="INSERT INTO JournalLines(EntryId,LineNo,GL,Debit,Credit,DebitMinor,CreditMinor) VALUES($e,$n,$g,$d,$c,$dm,$cm)"; cmd.Parameters.AddWithValue("$e",entryId);cmd.Parameters.AddWithValue("$n",lineNo);cmd.Parameters.AddWithValue("$g",gl);cmd.Parameters.AddWithValue("$d",MoneyMath.FromMinor(debitMinor));cmd.Parameters.AddWithValue("$c",MoneyMath.FromMinor(creditMinor));cmd.Parameters.AddWithValue("$dm",debitMinor);cmd.Parameters.AddWithValue("$cm",creditMinor);cmd.ExecuteNonQuery(); }
    /// <summary>
    /// A missing or inactive account makes ExecuteScalar return null, which becomes an empty type
    /// and leads to the throw. A null Active value is treated as active.
    /// </summary>
    private static void RequireAccount(SqliteConnection c,SqliteTransaction tx,string gl,string label,params string[] allowedTypes)
    { using var cmd=c.CreateCommand(); cmd.Transaction=tx; cmd.CommandText="SELECT Type FROM Accounts WHERE Number=$gl AND COALESCE(Active,1)=1"; cmd.Parameters.AddWithValue("$gl",gl); string type=Convert.ToString(cmd.ExecuteScalar())??""; if(type.Length==0 || !allowedTypes.Contains(type,StringComparer.OrdinalIgnoreCase)) throw new InvalidOperationException($"{label} G/L {gl} must be an active {string.Join(" or ",allowedTypes)} account."); }
    /// <summary>
    /// Any conversion failure returns the fallback, including a DBNull value, because
    /// Convert.ToDecimal throws on DBNull.
    /// </summary>
    private static decimal SafeDecimal(object value,decimal fallback){try{return Convert.ToDecimal(value,CultureInfo.InvariantCulture);}catch{return fallback;}}
    /// <summary>
    /// The current business profile must match the edition name exactly, using ordinal string
    /// equality.
    /// </summary>
    private static void DemandRestaurant(){ if(BusinessProfileService.Current!="Restaurant / Food Service") throw new InvalidOperationException("Restaurant Inventory Control is available only in the Restaurant / Food Service edition."); }
}
