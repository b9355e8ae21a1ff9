/*
 * Records daily menu sales by item and compares each ingredient's actual usage between two posted
 * physical counts with the usage implied by those sales and their recipes. SalesMix and
 * SaveSalesMix read and replace one business day's quantities, and PostedCounts lists the counts a
 * caller can pick as the ending count. BuildActualVsTheoretical takes the chosen count, finds the
 * previous posted count, and adds up purchases, waste and theoretical usage for the dates between
 * them. It then prices each ingredient's variance in minor currency units. Every public method
 * first checks the Restaurant edition and a permission, and saving also needs a write-enabled
 * license.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;
using IxvoLor.App.Models;
namespace IxvoLor.App.Services;

public static class RestaurantFoodCostService
{
    /// <summary>
    /// Midpoints round away from zero in both directions: 1.5 units at 25 gives 37.5, which becomes
    /// 38, and -1.5 gives -38. decimal.ToInt64 throws OverflowException if the rounded product is
    /// outside the long range.
    /// </summary>
    public static long QuantityCostMinor(decimal purchaseQuantity, long unitCostMinor)
        => decimal.ToInt64(decimal.Round(purchaseQuantity * unitCostMinor, 0, MidpointRounding.AwayFromZero));

    /// <summary>
    /// Any time of day on businessDate is discarded, so every call for the same calendar day reads
    /// the same stored rows.
    /// </summary>
    public static IReadOnlyList<RestaurantMenuSalesMixRow> SalesMix(DateTime businessDate)
    {
        DemandRestaurant();
        PermissionService.Demand(PermissionService.Code("Products","View"), "view Restaurant daily menu sales mix");
        using var c=Database.Open(); using var cmd=c.CreateCommand();
        // The LEFT JOIN lists every active menu item, with quantity 0 when nothing is saved for
        // the date. Inactive items appear only when they have a nonzero saved quantity, so history
        // is still shown after an item is deactivated.
        cmd.CommandText="""
SELECT m.Id,m.Code,m.Name,m.Category,COALESCE(s.QuantitySold,0),m.SellingPriceMinor
FROM RestaurantMenuItems m LEFT JOIN RestaurantMenuSalesMix s ON s.MenuItemId=m.Id AND s.BusinessDate=$date
WHERE m.Active=1 OR COALESCE(s.QuantitySold,0)<>0 ORDER BY m.Category,m.Name,m.Code
""";
        // Business dates are stored as yyyy-MM-dd text, so equality and the range comparisons
        // elsewhere rely on that format sorting the same way as the dates.
        cmd.Parameters.AddWithValue("$date",businessDate.Date.ToString("yyyy-MM-dd"));
        using var read=cmd.ExecuteReader(); var rows=new List<RestaurantMenuSalesMixRow>();
        while(read.Read()) rows.Add(new RestaurantMenuSalesMixRow{MenuItemId=read.GetString(0),Code=read.GetString(1),Name=read.GetString(2),Category=read.GetString(3),QuantitySold=SafeDecimal(read.GetValue(4)),SellingPriceMinor=read.GetInt64(5)});
        return rows;
    }
    /// <summary>
    /// Saving replaces the whole day: existing rows for the date are deleted and only positive
    /// quantities are written back, so a row set to zero simply disappears.
    /// </summary>
    public static void SaveSalesMix(DateTime businessDate,IEnumerable<RestaurantMenuSalesMixRow> rows)
    {
        DemandRestaurant(); PermissionService.Demand(PermissionService.Code("Products","Edit"), "save Restaurant daily menu sales mix"); LicenseService.EnsureWriteAllowed("saving Restaurant daily menu sales mix");
        // Rows with a blank MenuItemId are dropped before validation, and a null rows argument
        // becomes an empty list, which clears the day. Duplicate IDs are detected with ordinal
        // comparison, so IDs that differ only in case count as distinct.
        var clean=(rows??[]).Where(x=>!string.IsNullOrWhiteSpace(x.MenuItemId)).ToList(); if(clean.Any(x=>x.QuantitySold<0)) throw new InvalidOperationException("Menu quantities sold cannot be negative."); if(clean.Select(x=>x.MenuItemId).Distinct(StringComparer.Ordinal).Count()!=clean.Count) throw new InvalidOperationException("A menu item can appear only once in a daily sales mix.");
        // One timestamp and one user name are shared by every inserted row, so a single save is
        // stamped uniformly. SYSTEM is recorded when there is no current session.
        using var c=Database.Open(); using var tx=c.BeginTransaction(); var key=businessDate.Date.ToString("yyyy-MM-dd"); var stamp=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff",CultureInfo.InvariantCulture); var by=SessionService.Current?.Username??"SYSTEM";
        using(var del=c.CreateCommand()){del.Transaction=tx;del.CommandText="DELETE FROM RestaurantMenuSalesMix WHERE BusinessDate=$date";del.Parameters.AddWithValue("$date",key);del.ExecuteNonQuery();}
        foreach(var row in clean.Where(x=>x.QuantitySold>0))
        {
            // Throwing here leaves the transaction uncommitted, so disposing it rolls back the
            // delete above and the day's earlier sales mix survives intact.
            using(var check=c.CreateCommand()){check.Transaction=tx;check.CommandText="SELECT COUNT(*) FROM RestaurantMenuItems WHERE Id=$id";check.Parameters.AddWithValue("$id",row.MenuItemId);if(Convert.ToInt32(check.ExecuteScalar()??0)!=1) throw new InvalidOperationException("A menu item in the sales mix no longer exists.");}
            using var ins=c.CreateCommand(); ins.Transaction=tx; ins.CommandText="""
INSERT INTO RestaurantMenuSalesMix(Id,BusinessDate,MenuItemId,QuantitySold,Source,CreatedAt,UpdatedAt,UpdatedBy)
VALUES($id,$date,$menu,$qty,'Manual / POS Summary',$now,$now,$by)
"""; ins.Parameters.AddWithValue("$id",Guid.NewGuid().ToString()); ins.Parameters.AddWithValue("$date",key); ins.Parameters.AddWithValue("$menu",row.MenuItemId); ins.Parameters.AddWithValue("$qty",(double)row.QuantitySold); ins.Parameters.AddWithValue("$now",stamp); ins.Parameters.AddWithValue("$by",by); ins.ExecuteNonQuery();
        }
        // The audit entry is written inside the same transaction, so it is committed or rolled
        // back together with the sales rows.
        AuditService.Log(c,tx,"SAVE","Restaurant Menu Sales Mix",key,$"{clean.Count(x=>x.QuantitySold>0)} menu item(s); {clean.Sum(x=>x.QuantitySold):0.####} item quantity");
        tx.Commit();
    }
    /// <summary>
    /// Only posted counts are listed, newest business date first. Counts on the same date are
    /// ordered by creation time, newest first.
    /// </summary>
    public static IReadOnlyList<RestaurantInventoryCountPeriodRow> PostedCounts()
    {
        DemandRestaurant(); PermissionService.Demand(PermissionService.Code("Inventory","View"), "view Restaurant food-cost count periods");
        using var c=Database.Open(); using var cmd=c.CreateCommand(); cmd.CommandText="SELECT Id,BusinessDate,Status,CountedValueMinor,Notes FROM RestaurantInventoryCounts WHERE Status='Posted' ORDER BY BusinessDate DESC,CreatedAt DESC";
        using var read=cmd.ExecuteReader(); var rows=new List<RestaurantInventoryCountPeriodRow>();
        while(read.Read()) rows.Add(new RestaurantInventoryCountPeriodRow{CountId=read.GetString(0),BusinessDate=DateTime.ParseExact(read.GetString(1),"yyyy-MM-dd",CultureInfo.InvariantCulture),Status=read.GetString(2),CountedValueMinor=read.GetInt64(3),Notes=read.IsDBNull(4)?"":read.GetString(4)});
        return rows;
    }
    /// <summary>
    /// Actual usage is beginning count plus purchases minus ending count, all in purchase units.
    /// For example, beginning 10 plus purchases 5 minus ending 8 gives actual 7. With theoretical 5
    /// the variance is 2, and with recorded waste 0.5 the unexplained part is 1.5. At a unit cost
    /// of 400 these cost 800 and 600.
    /// </summary>
    public static RestaurantFoodCostReport BuildActualVsTheoretical(string endingCountId)
    {
        DemandRestaurant(); PermissionService.Demand(PermissionService.Code("Inventory","View"), "run Restaurant actual versus theoretical food cost");
        if(string.IsNullOrWhiteSpace(endingCountId)) throw new InvalidOperationException("Select an ending physical count.");
        using var c=Database.Open();
        var ending=ReadCount(c,endingCountId)?? throw new InvalidOperationException("The selected ending physical count was not found.");
        // The beginning count must have a strictly earlier business date, so another count posted
        // on the same date as the ending count is never used as its start.
        var beginning=PreviousCount(c,ending.BusinessDate,ending.CountId)?? throw new InvalidOperationException("Actual vs. theoretical requires a prior posted physical count. Post at least two physical counts before running this report.");
        var start=beginning.BusinessDate.ToString("yyyy-MM-dd"); var finish=ending.BusinessDate.ToString("yyyy-MM-dd");
        // Count variance excludes the beginning-count cutoff once and includes the ending-count cutoff. Theoretical sales deliberately use beginning < date <= ending so the boundary date has no double-count or omitted period.
        var beginQty=ReadCountQty(c,beginning.CountId); var endingLines=ReadEndingLines(c,ending.CountId);
        var purchases=Aggregate(c,"SELECT IngredientItemId,SUM(QuantityPurchaseUnits) FROM RestaurantIngredientPriceHistory WHERE Status='Posted' AND BusinessDate>$begin AND BusinessDate<=$end GROUP BY IngredientItemId",start,finish);
        var recordedWaste=Aggregate(c,"SELECT IngredientItemId,SUM(QuantityPurchaseUnits) FROM RestaurantWasteLog WHERE BusinessDate>$begin AND BusinessDate<=$end GROUP BY IngredientItemId",start,finish);
        var theoretical=Theoretical(c,start,finish);
        var rows=new List<RestaurantFoodCostVarianceRow>();
        // Rows come only from the ending count's lines. An ingredient missing from the beginning
        // count, purchases, waste or theoretical usage gets 0 for that term.
        foreach(var e in endingLines)
        {
            var begin=beginQty.GetValueOrDefault(e.IngredientItemId); var buy=purchases.GetValueOrDefault(e.IngredientItemId); var actual=begin+buy-e.EndingPurchaseQty; var theo=theoretical.GetValueOrDefault(e.IngredientItemId); var waste=recordedWaste.GetValueOrDefault(e.IngredientItemId); var variance=actual-theo; var unexplained=variance-waste;
            rows.Add(new RestaurantFoodCostVarianceRow{IngredientItemId=e.IngredientItemId,Code=e.Code,Name=e.Name,CountUnit=e.CountUnit,CountUnitsPerPurchase=e.CountUnitsPerPurchase,BeginningPurchaseQty=begin,PurchasesPurchaseQty=buy,EndingPurchaseQty=e.EndingPurchaseQty,ActualUsagePurchaseQty=actual,TheoreticalUsagePurchaseQty=theo,RecordedWastePurchaseQty=waste,VariancePurchaseQty=variance,UnexplainedVariancePurchaseQty=unexplained,UnitCostMinor=e.UnitCostMinor,VarianceCostMinor=QuantityCostMinor(variance,e.UnitCostMinor),UnexplainedVarianceCostMinor=QuantityCostMinor(unexplained,e.UnitCostMinor)});
        }
        // The largest unexplained cost comes first whichever its sign, with name as the
        // tie-breaker.
        return new RestaurantFoodCostReport{BeginningDate=beginning.BusinessDate,EndingDate=ending.BusinessDate,BeginningCountId=beginning.CountId,EndingCountId=ending.CountId,Rows=rows.OrderByDescending(x=>Math.Abs(x.UnexplainedVarianceCostMinor)).ThenBy(x=>x.Name).ToList()};
    }
    /// <summary>
    /// Each sold menu item contributes its recipe lines converted to purchase units and grossed up
    /// for yield. For example, 20 sold, 4 recipe units per portion, 16 recipe units per count unit,
    /// 10 count units per purchase and 80% yield gives 20*4/10/16*100/80 = 0.625. A zero or missing
    /// factor is treated as 1, or as 100 for yield. Items with no recipe lines add nothing because
    /// of the inner join.
    /// </summary>
    static Dictionary<string,decimal> Theoretical(SqliteConnection c,string begin,string end)
    {
        using var cmd=c.CreateCommand(); cmd.CommandText=
            """
SELECT rl.IngredientItemId,
SUM(s.QuantitySold*rl.Quantity/COALESCE(NULLIF(u.CountUnitsPerPurchase,0),1)/COALESCE(NULLIF(u.RecipeUnitsPerCount,0),1)*(100.0/COALESCE(NULLIF(u.YieldPercent,0),100)))
FROM RestaurantMenuSalesMix s JOIN RestaurantRecipeLines rl ON rl.MenuItemId=s.MenuItemId
LEFT JOIN RestaurantIngredientUnits u ON u.IngredientItemId=rl.IngredientItemId
WHERE s.BusinessDate>$begin AND s.BusinessDate<=$end GROUP BY rl.IngredientItemId
""";
        cmd.Parameters.AddWithValue("$begin",begin);cmd.Parameters.AddWithValue("$end",end);using var r=cmd.ExecuteReader();var dict=new Dictionary<string,decimal>(StringComparer.Ordinal);while(r.Read()) dict[r.GetString(0)]=SafeDecimal(r.GetValue(1));return dict;
    }
    /// <summary>
    /// The SQL must bind $begin and $end and return an ingredient ID followed by a numeric total. A
    /// NULL total becomes 0 through SafeDecimal.
    /// </summary>
    static Dictionary<string,decimal> Aggregate(SqliteConnection c,string sql,string begin,string end){using var cmd=c.CreateCommand();cmd.CommandText=sql;cmd.Parameters.AddWithValue("$begin",begin);cmd.Parameters.AddWithValue("$end",end);using var r=cmd.ExecuteReader();var dict=new Dictionary<string,decimal>(StringComparer.Ordinal);while(r.Read())dict[r.GetString(0)]=SafeDecimal(r.GetValue(1));return dict;}
    /// <summary>
    /// If a count holds two lines for the same ingredient, the one read last overwrites the other.
    /// </summary>
    static Dictionary<string,decimal> ReadCountQty(SqliteConnection c,string countId){using var cmd=c.CreateCommand();cmd.CommandText="SELECT IngredientItemId,CountedPurchaseQty FROM RestaurantInventoryCountLines WHERE CountId=$id";cmd.Parameters.AddWithValue("$id",countId);using var r=cmd.ExecuteReader();var dict=new Dictionary<string,decimal>(StringComparer.Ordinal);while(r.Read())dict[r.GetString(0)]=SafeDecimal(r.GetValue(1));return dict;}
    /// <summary>
    /// An unconvertible or NULL CountUnitsPerPurchase falls back to 1 rather than 0. The other
    /// quantities fall back to 0.
    /// </summary>
    static List<EndingLine> ReadEndingLines(SqliteConnection c,string countId){using var cmd=c.CreateCommand();cmd.CommandText="SELECT IngredientItemId,IngredientCode,IngredientName,CountUnit,CountUnitsPerPurchase,CountedPurchaseQty,UnitCostMinor FROM RestaurantInventoryCountLines WHERE CountId=$id ORDER BY LineNo";cmd.Parameters.AddWithValue("$id",countId);using var r=cmd.ExecuteReader();var list=new List<EndingLine>();while(r.Read())list.Add(new(r.GetString(0),r.GetString(1),r.GetString(2),r.GetString(3),SafeDecimal(r.GetValue(4),1),SafeDecimal(r.GetValue(5)),r.GetInt64(6)));return list;}
    /// <summary>
    /// A count that exists but is not posted is returned as null, the same as a missing ID.
    /// </summary>
    static RestaurantInventoryCountPeriodRow? ReadCount(SqliteConnection c,string id){using var cmd=c.CreateCommand();cmd.CommandText="SELECT Id,BusinessDate,Status,CountedValueMinor,Notes FROM RestaurantInventoryCounts WHERE Id=$id AND Status='Posted'";cmd.Parameters.AddWithValue("$id",id);using var r=cmd.ExecuteReader();return r.Read()? new(){CountId=r.GetString(0),BusinessDate=DateTime.ParseExact(r.GetString(1),"yyyy-MM-dd",CultureInfo.InvariantCulture),Status=r.GetString(2),CountedValueMinor=r.GetInt64(3),Notes=r.IsDBNull(4)?"":r.GetString(4)}:null;}
    static RestaurantInventoryCountPeriodRow? PreviousCount(SqliteConnection c,DateTime date,string id){using var cmd=c.CreateCommand();cmd.CommandText="SELECT Id,BusinessDate,Status,CountedValueMinor,Notes FROM RestaurantInventoryCounts WHERE Status='Posted' AND BusinessDate<$date ORDER BY BusinessDate DESC,CreatedAt DESC LIMIT 1";cmd.Parameters.AddWithValue("$date",date.ToString("yyyy-MM-dd"));cmd.Parameters.AddWithValue("$id",id);using var r=cmd.ExecuteReader();return r.Read()? new(){CountId=r.GetString(0),BusinessDate=DateTime.ParseExact(r.GetString(1),"yyyy-MM-dd",CultureInfo.InvariantCulture),Status=r.GetString(2),CountedValueMinor=r.GetInt64(3),Notes=r.IsDBNull(4)?"":r.GetString(4)}:null;}
    /// <summary>
    /// Any conversion failure, including DBNull and out-of-range values, returns the fallback
    /// instead of throwing.
    /// </summary>
    static decimal SafeDecimal(object? value,decimal fallback=0m){try{return Convert.ToDecimal(value,CultureInfo.InvariantCulture);}catch{return fallback;}}
    /// <summary>
    /// The edition name must match this text exactly, including case and spacing.
    /// </summary>
    static void DemandRestaurant(){if(BusinessProfileService.Current!="Restaurant / Food Service")throw new InvalidOperationException("Restaurant Food Cost / Actual vs. Theoretical is available only for the Restaurant / Food Service edition.");}
    /// <summary>
    /// EndingPurchaseQty is the counted quantity already expressed in purchase units, which is the
    /// unit UnitCostMinor prices.
    /// </summary>
    sealed record EndingLine(string IngredientItemId,string Code,string Name,string CountUnit,decimal CountUnitsPerPurchase,decimal EndingPurchaseQty,long UnitCostMinor);
}
