/*
 * Reads and records per-vendor ingredient purchase prices for the restaurant edition.
 * ReceiptContext and PriceHistory first check the edition and an AP View permission, then open
 * their own connection and read the ingredient unit setup and the RestaurantIngredientPriceHistory
 * table. RecordPostedReceipt and MarkBillReceiptHistory run on the caller's connection and
 * transaction instead. They write one 'Posted' history row per bill line, and later restamp every
 * still-posted row of a bill with a new status. The writers do nothing, silently, when the history
 * table is missing; RecordPostedReceipt also does nothing when the stored business type is not
 * restaurant or the ingredient is not found.
 */
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;
using IxvoLor.App.Models;

namespace IxvoLor.App.Services;

/// <summary>Restaurant purchasing intelligence and ingredient price evidence.</summary>
public static class RestaurantPurchasingService
{
    /// <summary>
    /// Returns null for a blank code, or when no active, inventory-tracked item matches. Missing
    /// units fall back to the item unit and then to 'Each'. A zero conversion becomes 1 and a zero
    /// yield becomes 100. For example, an item with Unit 'Case' and no unit row gives count unit
    /// 'Case', 1 count per purchase, recipe unit 'Case', 1 recipe unit per count and yield 100.
    /// </summary>
    public static RestaurantIngredientReceiptContext? ReceiptContext(string ingredientCode, string vendor)
    {
        // Both checks throw before any database work is done.
        DemandRestaurant();
        PermissionService.Demand(PermissionService.Code("AP", "View"), "view Restaurant ingredient receiving context");
        ingredientCode = (ingredientCode ?? "").Trim();
        if (ingredientCode.Length == 0) return null;
        using var c = Database.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
SELECT si.Id,si.Code,si.Name,COALESCE(NULLIF(si.Unit,''),'Each'),COALESCE(si.CostMinor,0),
COALESCE(NULLIF(u.CountUnit,''),COALESCE(NULLIF(si.Unit,''),'Each')),COALESCE(NULLIF(u.CountUnitsPerPurchase,0),1),
COALESCE(NULLIF(u.RecipeUnit,''),COALESCE(NULLIF(si.Unit,''),'Each')),COALESCE(NULLIF(u.RecipeUnitsPerCount,0),1),COALESCE(NULLIF(u.YieldPercent,0),100)
FROM ServiceItems si LEFT JOIN RestaurantIngredientUnits u ON u.IngredientItemId=si.Id
WHERE si.Code=$code COLLATE NOCASE AND si.Active=1 AND COALESCE(si.TrackInventory,0)=1
""";
        cmd.Parameters.AddWithValue("$code", ingredientCode);
        // The code is compared case-insensitively, and only the first matching row is read.
        using var r = cmd.ExecuteReader(); if (!r.Read()) return null;
        var x = new RestaurantIngredientReceiptContext { IngredientItemId = r.GetString(0), Code = r.GetString(1), Name = r.GetString(2), PurchaseUnit = r.GetString(3), CurrentAverageCostMinor = r.GetInt64(4), CountUnit=r.GetString(5), CountUnitsPerPurchase=Convert.ToDecimal(r.GetDouble(6)), RecipeUnit=r.GetString(7), RecipeUnitsPerCount=Convert.ToDecimal(r.GetDouble(8)), YieldPercent=Convert.ToDecimal(r.GetDouble(9)) };
        // The reader is closed before the price-history command runs on the same connection.
        r.Close();
        var vendorName = (vendor ?? "").Trim();
        // With a blank vendor, or no posted row for that vendor, the previous-vendor fields keep
        // their defaults.
        if (vendorName.Length > 0)
        {
            using var h = c.CreateCommand(); h.CommandText = """
SELECT UnitCostMinor,BillNo,BusinessDate FROM RestaurantIngredientPriceHistory
WHERE IngredientItemId=$item AND Vendor=$vendor COLLATE NOCASE AND Status='Posted'
ORDER BY date(BusinessDate) DESC,CreatedAt DESC LIMIT 1
""";
            h.Parameters.AddWithValue("$item", x.IngredientItemId); h.Parameters.AddWithValue("$vendor", vendorName);
            // An unparseable date leaves PreviousVendorDate unset, while the cost and bill number
            // are still filled in.
            using var hr=h.ExecuteReader(); if (hr.Read()) { x.PreviousVendorUnitCostMinor=hr.GetInt64(0); x.PreviousVendorBillNo=hr.GetString(1); if(DateTime.TryParse(hr.GetString(2),out var pd)) x.PreviousVendorDate=pd.Date; }
        }
        return x;
    }

    /// <summary>
    /// A blank vendor or code trims to '' and so switches that filter off in the SQL. The limit is
    /// clamped to 1..1000, so 0 becomes 1 and 5000 becomes 1000. Rows of every status are returned,
    /// not only Posted ones.
    /// </summary>
    public static IReadOnlyList<RestaurantIngredientPriceHistoryRow> PriceHistory(string? vendor = null, string? ingredientCode = null, int limit = 200)
    {
        DemandRestaurant();
        PermissionService.Demand(PermissionService.Code("AP", "View"), "view Restaurant vendor ingredient price history");
        using var c = Database.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
SELECT BusinessDate,Vendor,BillNo,BillLineNo,IngredientCode,IngredientName,QuantityPurchaseUnits,PurchaseUnit,UnitCostMinor,
PreviousVendorUnitCostMinor,PreviousAverageCostMinor,NewAverageCostMinor,Status
FROM RestaurantIngredientPriceHistory
WHERE ($vendor='' OR Vendor=$vendor COLLATE NOCASE) AND ($code='' OR IngredientCode=$code COLLATE NOCASE)
ORDER BY date(BusinessDate) DESC,CreatedAt DESC LIMIT $limit
""";
        cmd.Parameters.AddWithValue("$vendor", (vendor ?? "").Trim());
        cmd.Parameters.AddWithValue("$code", (ingredientCode ?? "").Trim());
        cmd.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 1000));
        using var r = cmd.ExecuteReader();
        var rows = new List<RestaurantIngredientPriceHistoryRow>();
        while (r.Read())
        {
            // An unparseable stored date falls back to today instead of failing the row.
            var d = DateTime.TryParse(r.GetString(0), out var parsed) ? parsed.Date : DateTime.Today;
            rows.Add(new RestaurantIngredientPriceHistoryRow { BusinessDate=d, Vendor=r.GetString(1), BillNo=r.GetString(2), BillLineNo=r.GetInt32(3), IngredientCode=r.GetString(4), IngredientName=r.GetString(5), QuantityPurchaseUnits=r.GetDouble(6), PurchaseUnit=r.GetString(7), UnitCostMinor=r.GetInt64(8), PreviousVendorUnitCostMinor=r.GetInt64(9), PreviousAverageCostMinor=r.GetInt64(10), NewAverageCostMinor=r.GetInt64(11), Status=r.GetString(12) });
        }
        return rows;
    }

    /// <summary>
    /// No edition or permission check runs here, and all work joins the caller's transaction.
    /// Unlike ReceiptContext, the item lookup does not require Active, so receipts for inactive
    /// items are still recorded. Item code, name and units are taken from the database row, not
    /// from the arguments.
    /// </summary>
    internal static void RecordPostedReceipt(SqliteConnection c, SqliteTransaction tx, string vendor, string billId, string billNo, int billLineNo, DateTime businessDate, string ingredientCode, double quantityPurchaseUnits, long unitCostMinor, long receiptAmountMinor, long previousAverageCostMinor, long newAverageCostMinor)
    {
        // Returns without error so that posting a bill still works in databases or companies
        // without restaurant purchasing.
        if (!TableExists(c,tx,"RestaurantIngredientPriceHistory") || !IsRestaurantCompany(c,tx)) return;
        using var item=c.CreateCommand(); item.Transaction=tx; item.CommandText="""
SELECT si.Id,si.Code,si.Name,COALESCE(NULLIF(si.Unit,''),'Each'),
COALESCE(NULLIF(u.CountUnit,''),COALESCE(NULLIF(si.Unit,''),'Each')),COALESCE(NULLIF(u.CountUnitsPerPurchase,0),1)
FROM ServiceItems si LEFT JOIN RestaurantIngredientUnits u ON u.IngredientItemId=si.Id
WHERE si.Code=$code COLLATE NOCASE AND COALESCE(si.TrackInventory,0)=1
"""; item.Parameters.AddWithValue("$code",ingredientCode.Trim()); using var ir=item.ExecuteReader(); if(!ir.Read()) return;
        // Only the purchase unit, count unit and count-per-purchase are captured; recipe unit and
        // yield are not stored in history.
        var id=ir.GetString(0); var itemCode=ir.GetString(1); var itemName=ir.GetString(2); var purchase=ir.GetString(3); var count=ir.GetString(4); var cpp=ir.GetDouble(5); ir.Close();
        long previousVendor=0;
        // The prior vendor cost is read before the insert, so the new row never counts as its own
        // predecessor; it stays 0 when no posted row exists.
        using(var h=c.CreateCommand()){h.Transaction=tx;h.CommandText="SELECT UnitCostMinor FROM RestaurantIngredientPriceHistory WHERE IngredientItemId=$item AND Vendor=$vendor COLLATE NOCASE AND Status='Posted' ORDER BY date(BusinessDate) DESC,CreatedAt DESC LIMIT 1";h.Parameters.AddWithValue("$item",id);h.Parameters.AddWithValue("$vendor",vendor.Trim());var o=h.ExecuteScalar(); if(o!=null&&o!=DBNull.Value)previousVendor=Convert.ToInt64(o);}
        using var ins=c.CreateCommand(); ins.Transaction=tx; ins.CommandText="""
INSERT INTO RestaurantIngredientPriceHistory(Id,Vendor,BillId,BillNo,BillLineNo,BusinessDate,IngredientItemId,IngredientCode,IngredientName,QuantityPurchaseUnits,PurchaseUnit,CountUnit,CountUnitsPerPurchase,ReceiptAmountMinor,UnitCostMinor,PreviousVendorUnitCostMinor,PreviousAverageCostMinor,NewAverageCostMinor,Status,ReversalEntryId,CreatedAt,CreatedBy)
VALUES($id,$vendor,$bill,$billno,$line,$date,$item,$code,$name,$qty,$purchase,$count,$cpp,$amount,$unit,$priorVendor,$priorAvg,$newAvg,'Posted','',$created,$by)
"""
        ;
        // BusinessDate is stored as yyyy-MM-dd so the date() ordering can parse it. CreatedAt
        // carries milliseconds to order several receipts on the same date.
        ins.Parameters.AddWithValue("$id",Guid.NewGuid().ToString());ins.Parameters.AddWithValue("$vendor",vendor.Trim());ins.Parameters.AddWithValue("$bill",billId);ins.Parameters.AddWithValue("$billno",billNo);ins.Parameters.AddWithValue("$line",billLineNo);ins.Parameters.AddWithValue("$date",businessDate.ToString("yyyy-MM-dd"));
        // CreatedBy falls back to the operating-system user name when there is no session.
        ins.Parameters.AddWithValue("$item",id);ins.Parameters.AddWithValue("$code",itemCode);ins.Parameters.AddWithValue("$name",itemName);ins.Parameters.AddWithValue("$qty",quantityPurchaseUnits);ins.Parameters.AddWithValue("$purchase",purchase);ins.Parameters.AddWithValue("$count",count);ins.Parameters.AddWithValue("$cpp",cpp);ins.Parameters.AddWithValue("$amount",receiptAmountMinor);ins.Parameters.AddWithValue("$unit",unitCostMinor);ins.Parameters.AddWithValue("$priorVendor",previousVendor);ins.Parameters.AddWithValue("$priorAvg",previousAverageCostMinor);ins.Parameters.AddWithValue("$newAvg",newAverageCostMinor);ins.Parameters.AddWithValue("$created",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));ins.Parameters.AddWithValue("$by",SessionService.Current?.Username??Environment.UserName);
        ins.ExecuteNonQuery();
    }

    /// <summary>
    /// Only rows still 'Posted' are updated, so a second call for the same bill leaves the first
    /// status and reversal id in place. Once restamped, the rows no longer appear in the
    /// previous-vendor lookups, which only read 'Posted' rows.
    /// </summary>
    internal static void MarkBillReceiptHistory(SqliteConnection c,SqliteTransaction tx,string billId,string status,string reversalEntryId)
    {
        if(!TableExists(c,tx,"RestaurantIngredientPriceHistory"))return;using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="UPDATE RestaurantIngredientPriceHistory SET Status=$status,ReversalEntryId=$rev WHERE BillId=$bill AND Status='Posted'";cmd.Parameters.AddWithValue("$status",status);cmd.Parameters.AddWithValue("$rev",reversalEntryId);cmd.Parameters.AddWithValue("$bill",billId);cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads the BusinessType setting inside the transaction. A missing Settings table gives false,
    /// and a missing key becomes an empty string before normalizing.
    /// </summary>
    private static bool IsRestaurantCompany(SqliteConnection c,SqliteTransaction tx)
    {
        if(!TableExists(c,tx,"Settings"))return false;using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="SELECT COALESCE(Value,'') FROM Settings WHERE Key='BusinessType'";
        return BusinessProfileService.Normalize(Convert.ToString(cmd.ExecuteScalar())??"")=="Restaurant / Food Service";
    }
    /// <summary>
    /// Looks the table up by exact name in sqlite_master, within the given transaction.
    /// </summary>
    private static bool TableExists(SqliteConnection c,SqliteTransaction tx,string table){using var x=c.CreateCommand();x.Transaction=tx;x.CommandText="SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=$name";x.Parameters.AddWithValue("$name",table);return Convert.ToInt32(x.ExecuteScalar()??0)>0;}
    /// <summary>
    /// Checks the in-memory current profile, whereas IsRestaurantCompany reads the stored setting.
    /// </summary>
    private static void DemandRestaurant(){if(BusinessProfileService.Current!="Restaurant / Food Service")throw new InvalidOperationException("Restaurant Purchasing & Receiving is available only for the Restaurant / Food Service edition.");}
}
