/*
 * Manages restaurant menu items, per-ingredient unit conversions and recipes in SQLite, and works
 * out plate cost from them. Every public method except the pure cost calculator first calls
 * DemandRestaurant and then demands a Products permission. Writes also pass LicenseService and run
 * in one transaction that writes an audit entry just before commit, so the change and its audit
 * record succeed or fail together. Ingredient data comes from ServiceItems left-joined to optional
 * unit settings, with SQL defaults filling any gaps. Recipe cost is the sum of line costs from
 * CalculateIngredientLineCostMinor and is recomputed on every read.
 */
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;
using IxvoLor.App.Models;
using System.Data;
using System.Linq;

namespace IxvoLor.App.Services;

public static class RestaurantMenuService
{
    /// <summary>
    /// Returns active items only, unless includeInactive is true, active first, then by category
    /// and name. Each row's RecipeCostMinor is filled by a separate recipe query per item on the
    /// same connection.
    /// </summary>
    public static IReadOnlyList<RestaurantMenuItemRow> ListMenuItems(bool includeInactive = false)
    {
        DemandRestaurant();
        PermissionService.Demand(PermissionService.Code("Products", "View"), "view Restaurant menu and recipes");
        using var c = Database.Open();
        using var cmd = c.CreateCommand();
        // Binding $all to 1 makes the WHERE true for every row. COALESCE turns a null Description
        // into an empty string, so GetString(8) always has text to read.
        cmd.CommandText="SELECT Id,Code,Name,Category,SellingPriceMinor,RevenueGL,Taxable,Active,COALESCE(Description,'')\nFROM RestaurantMenuItems WHERE Active=1 OR $all=1 ORDER BY Active DESC,Category,Name";
        cmd.Parameters.AddWithValue("$all", includeInactive?1:0);
        // The reader is closed at the end of this using block, before the per-row cost queries
        // below run on the same connection.
        var rows=new List<RestaurantMenuItemRow>(); using(var r=cmd.ExecuteReader())
        while(r.Read()) rows.Add(new(){Id=r.GetString(0),Code=r.GetString(1),Name=r.GetString(2),Category=r.GetString(3),SellingPriceMinor=r.GetInt64(4),RevenueGL=r.GetString(5),Taxable=r.GetInt32(6)!=0,Active=r.GetInt32(7)!=0,Description=r.GetString(8)});
        foreach(var row in rows) row.RecipeCostMinor=CalculateRecipeCostMinor(c,row.Id);
        return rows;
    }

    /// <summary>
    /// Returns null when no row has this id. Inactive items load too. Price is turned from stored
    /// minor units into a decimal for editing, and no recipe cost is filled.
    /// </summary>
    public static RestaurantMenuItemEdit? LoadMenuItem(string id)
    {
        DemandRestaurant();
        PermissionService.Demand(PermissionService.Code("Products", "View"), "view a Restaurant menu item");
        using var c = Database.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText="SELECT Id,Code,Name,Category,SellingPriceMinor,RevenueGL,Taxable,Active,COALESCE(Description,'') FROM RestaurantMenuItems WHERE Id=$id";
        cmd.Parameters.AddWithValue("$id",id);
        using var r=cmd.ExecuteReader(); if(!r.Read()) return null;
        return new RestaurantMenuItemEdit{Id=r.GetString(0),Code=r.GetString(1),Name=r.GetString(2),Category=r.GetString(3),SellingPrice=MoneyMath.FromMinor(r.GetInt64(4)),RevenueGL=r.GetString(5),Taxable=r.GetInt32(6)!=0,Active=r.GetInt32(7)!=0,Description=r.GetString(8)};
    }

    /// <summary>
    /// A blank Id means create, which needs the Create permission and gets a new Guid. Any other Id
    /// means edit. Returns the id that was written.
    /// </summary>
    public static string SaveMenuItem(RestaurantMenuItemEdit edit)
    {
        DemandRestaurant();
        bool create=string.IsNullOrWhiteSpace(edit.Id);
        PermissionService.Demand(PermissionService.Code("Products", create?"Create":"Edit"), "save a Restaurant menu item");
        LicenseService.EnsureWriteAllowed("saving a Restaurant menu item");
        // Code is trimmed and upper-cased, so " burger1 " is saved as "BURGER1". Null fields
        // become empty strings and then fail the required checks below.
        string code=(edit.Code??"").Trim().ToUpperInvariant(), name=(edit.Name??"").Trim(), category=(edit.Category??"").Trim();
        if(code.Length==0 || name.Length==0) throw new InvalidOperationException("Menu Item ID and Menu Item Name are required.");
        if(category.Length==0) throw new InvalidOperationException("Choose a menu category.");
        if(edit.SellingPrice<0) throw new InvalidOperationException("Selling Price cannot be negative.");
        string revenue=(edit.RevenueGL??"").Trim(); if(revenue.Length==0) throw new InvalidOperationException("Choose a Revenue Account.");
        using var c=Database.Open(); using var tx=c.BeginTransaction();
        // The revenue text is compared as-is with Accounts.Number. It must match exactly one
        // active Revenue or Other Income account, or the save is refused.
        using(var chk=c.CreateCommand()){chk.Transaction=tx;chk.CommandText="SELECT COUNT(*) FROM Accounts WHERE Number=$g AND Active=1 AND Type IN ('Revenue','Other Income')";chk.Parameters.AddWithValue("$g",revenue);if(Convert.ToInt32(chk.ExecuteScalar()??0)!=1)throw new InvalidOperationException("Revenue Account must be an active Revenue or Other Income account.");}
        string id=create?Guid.NewGuid().ToString():edit.Id!.Trim();
        // On edit the row must still exist, and the incoming code must equal the stored one
        // ignoring case. This means a code can be re-cased but never changed.
        if(!create){using var exists=c.CreateCommand();exists.Transaction=tx;exists.CommandText="SELECT Code FROM RestaurantMenuItems WHERE Id=$id";exists.Parameters.AddWithValue("$id",id);var oldCode=Convert.ToString(exists.ExecuteScalar());if(string.IsNullOrWhiteSpace(oldCode))throw new InvalidOperationException("The Restaurant menu item no longer exists.");if(!string.Equals(oldCode,code,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Menu Item ID is locked after creation so recipes and future sales history remain linked.");}
        // The duplicate check ignores case and skips the row being saved. On create the id is the
        // fresh Guid, so no existing row is skipped.
        using(var dup=c.CreateCommand()){dup.Transaction=tx;dup.CommandText="SELECT COUNT(*) FROM RestaurantMenuItems WHERE upper(Code)=upper($code) AND Id<>$id";dup.Parameters.AddWithValue("$code",code);dup.Parameters.AddWithValue("$id",id);if(Convert.ToInt32(dup.ExecuteScalar()??0)>0)throw new InvalidOperationException("Menu Item ID "+code+" already exists.");}
        // Timestamps use local time in a sortable text form. With no session the change is
        // attributed to SYSTEM.
        string now=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), by=SessionService.Current?.Username ?? "SYSTEM";
        using(var cmd=c.CreateCommand())
        {
            // Upsert keyed on Id. The update branch leaves Code and CreatedAt as first inserted
            // and refreshes only the editable fields and the update stamp.
            cmd.Transaction=tx;cmd.CommandText="INSERT INTO RestaurantMenuItems(Id,Code,Name,Category,SellingPriceMinor,RevenueGL,Taxable,Active,Description,CreatedAt,UpdatedAt,UpdatedBy)\nVALUES($id,$code,$name,$cat,$price,$rev,$tax,$active,$desc,$now,$now,$by)\nON CONFLICT(Id) DO UPDATE SET Name=excluded.Name,Category=excluded.Category,SellingPriceMinor=excluded.SellingPriceMinor,RevenueGL=excluded.RevenueGL,Taxable=excluded.Taxable,Active=excluded.Active,Description=excluded.Description,UpdatedAt=excluded.UpdatedAt,UpdatedBy=excluded.UpdatedBy";
            cmd.Parameters.AddWithValue("$id",id);cmd.Parameters.AddWithValue("$code",code);cmd.Parameters.AddWithValue("$name",name);cmd.Parameters.AddWithValue("$cat",category);cmd.Parameters.AddWithValue("$price",MoneyMath.ToMinor(edit.SellingPrice));cmd.Parameters.AddWithValue("$rev",revenue);cmd.Parameters.AddWithValue("$tax",edit.Taxable?1:0);cmd.Parameters.AddWithValue("$active",edit.Active?1:0);cmd.Parameters.AddWithValue("$desc",(edit.Description??"").Trim());cmd.Parameters.AddWithValue("$now",now);cmd.Parameters.AddWithValue("$by",by);
            // Insert or conflict-update each affect one row, so any other count aborts before the
            // audit and commit.
            if(cmd.ExecuteNonQuery()!=1)throw new InvalidOperationException("The Restaurant menu item was not saved exactly once.");
        }
        // The price in the audit text is formatted as currency in the current culture.
        AuditService.Log(c,tx,create?"ADD":"EDIT","Restaurant Menu Item",code,$"{name}; {category}; selling price {edit.SellingPrice:C2}; taxable={edit.Taxable}");
        // An exception anywhere above leaves the transaction uncommitted, and disposing it
        // discards every step.
        tx.Commit();
        return id;
    }

    /// <summary>
    /// Archives or restores by flipping Active; no row is deleted. Both directions need the Edit
    /// permission.
    /// </summary>
    public static void SetMenuActive(string menuItemId, bool active)
    {
        DemandRestaurant();
        PermissionService.Demand(PermissionService.Code("Products", "Edit"), active?"restore a Restaurant menu item":"archive a Restaurant menu item");
        LicenseService.EnsureWriteAllowed("changing a Restaurant menu item");
        using var c=Database.Open(); using var tx=c.BeginTransaction();
        string code;
        // The code is loaded first both to confirm the item exists and to key the audit entry. A
        // missing row yields an empty code and stops here.
        using(var load=c.CreateCommand()){load.Transaction=tx;load.CommandText="SELECT Code FROM RestaurantMenuItems WHERE Id=$id";load.Parameters.AddWithValue("$id",menuItemId);code=Convert.ToString(load.ExecuteScalar())??"";if(code.Length==0)throw new InvalidOperationException("The Restaurant menu item was not found.");}
        using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE RestaurantMenuItems SET Active=$a,UpdatedAt=$now,UpdatedBy=$by WHERE Id=$id";cmd.Parameters.AddWithValue("$a",active?1:0);cmd.Parameters.AddWithValue("$now",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));cmd.Parameters.AddWithValue("$by",SessionService.Current?.Username??"SYSTEM");cmd.Parameters.AddWithValue("$id",menuItemId);if(cmd.ExecuteNonQuery()!=1)throw new InvalidOperationException("The menu item status was not changed exactly once.");}
        AuditService.Log(c,tx,active?"RESTORE":"ARCHIVE","Restaurant Menu Item",code,active?"Restored":"Archived");
        tx.Commit();
    }

    /// <summary>
    /// Lists only active ServiceItems with TrackInventory set, ordered by name ignoring case, each
    /// with its effective unit conversions.
    /// </summary>
    public static IReadOnlyList<RestaurantIngredientChoice> IngredientChoices()
    {
        DemandRestaurant();
        PermissionService.Demand(PermissionService.Code("Products", "View"), "view Restaurant ingredients");
        using var c=Database.Open(); using var cmd=c.CreateCommand();
        // The defaults chain like this: a blank Unit becomes "Each", and blank count and recipe
        // units fall back to that purchase unit. A missing or zero ratio becomes 1 and yield
        // becomes 100. So an ingredient with no unit row costs one recipe unit as one purchase
        // unit at full yield.
        cmd.CommandText="SELECT si.Id,si.Code,si.Name,COALESCE(NULLIF(si.Unit,''),'Each'),COALESCE(si.CostMinor,0),\nCOALESCE(NULLIF(u.CountUnit,''),COALESCE(NULLIF(si.Unit,''),'Each')),COALESCE(NULLIF(u.RecipeUnit,''),COALESCE(NULLIF(si.Unit,''),'Each')),\nCOALESCE(NULLIF(u.CountUnitsPerPurchase,0),1),COALESCE(NULLIF(u.RecipeUnitsPerCount,0),1),COALESCE(NULLIF(u.YieldPercent,0),100)\nFROM ServiceItems si LEFT JOIN RestaurantIngredientUnits u ON u.IngredientItemId=si.Id\nWHERE si.Active=1 AND COALESCE(si.TrackInventory,0)=1 ORDER BY si.Name COLLATE NOCASE";
        using var r=cmd.ExecuteReader(); var rows=new List<RestaurantIngredientChoice>();
        while(r.Read()) rows.Add(ReadIngredient(r));
        return rows;
    }

    /// <summary>
    /// Same query narrowed to one id. Returns null if the item is missing, inactive or not tracked.
    /// </summary>
    public static RestaurantIngredientChoice? Ingredient(string ingredientItemId)
    {
        DemandRestaurant();
        PermissionService.Demand(PermissionService.Code("Products", "View"), "view Restaurant ingredient units");
        using var c=Database.Open(); using var cmd=c.CreateCommand();
        cmd.CommandText="SELECT si.Id,si.Code,si.Name,COALESCE(NULLIF(si.Unit,''),'Each'),COALESCE(si.CostMinor,0),\nCOALESCE(NULLIF(u.CountUnit,''),COALESCE(NULLIF(si.Unit,''),'Each')),COALESCE(NULLIF(u.RecipeUnit,''),COALESCE(NULLIF(si.Unit,''),'Each')),\nCOALESCE(NULLIF(u.CountUnitsPerPurchase,0),1),COALESCE(NULLIF(u.RecipeUnitsPerCount,0),1),COALESCE(NULLIF(u.YieldPercent,0),100)\nFROM ServiceItems si LEFT JOIN RestaurantIngredientUnits u ON u.IngredientItemId=si.Id\nWHERE si.Id=$id AND si.Active=1 AND COALESCE(si.TrackInventory,0)=1";
        cmd.Parameters.AddWithValue("$id",ingredientItemId);
        using var r=cmd.ExecuteReader(); return r.Read()?ReadIngredient(r):null;
    }

    /// <summary>
    /// Validates before opening the database: both unit names are required, both ratios must be
    /// above zero, and yield must be in (0, 100].
    /// </summary>
    public static void SaveIngredientUnits(RestaurantIngredientUnitEdit edit)
    {
        DemandRestaurant();
        PermissionService.Demand(PermissionService.Code("Products", "Edit"), "save Restaurant ingredient unit conversions");
        LicenseService.EnsureWriteAllowed("saving Restaurant ingredient unit conversions");
        string ingredientId=(edit.IngredientItemId??"").Trim();
        if(ingredientId.Length==0)throw new InvalidOperationException("Select an ingredient first.");
        string countUnit=(edit.CountUnit??"").Trim(), recipeUnit=(edit.RecipeUnit??"").Trim();
        if(countUnit.Length==0||recipeUnit.Length==0)throw new InvalidOperationException("Count Unit and Recipe Unit are required.");
        if(edit.CountUnitsPerPurchase<=0||edit.RecipeUnitsPerCount<=0)throw new InvalidOperationException("Unit conversion quantities must be greater than zero.");
        if(edit.YieldPercent<=0||edit.YieldPercent>100)throw new InvalidOperationException("Usable Yield % must be greater than 0 and no more than 100.");
        using var c=Database.Open(); using var tx=c.BeginTransaction();
        string code,name,purchaseUnit;
        using(var cmd=c.CreateCommand())
        {
            cmd.Transaction=tx;cmd.CommandText="SELECT Code,Name,COALESCE(NULLIF(Unit,''),'Each') FROM ServiceItems WHERE Id=$id AND Active=1 AND COALESCE(TrackInventory,0)=1";cmd.Parameters.AddWithValue("$id",ingredientId);
            // Reads code, name and purchase unit only for the audit text. It also rejects an
            // ingredient that is no longer active and tracked.
            using var r=cmd.ExecuteReader();if(!r.Read())throw new InvalidOperationException("The selected ingredient must be an active tracked inventory item.");code=r.GetString(0);name=r.GetString(1);purchaseUnit=r.GetString(2);
        }
        string now=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),by=SessionService.Current?.Username??"SYSTEM";
        using(var up=c.CreateCommand())
        {
            // One settings row per ingredient: the insert becomes an update when the ingredient
            // already has one.
            up.Transaction=tx;up.CommandText="INSERT INTO RestaurantIngredientUnits(IngredientItemId,CountUnit,RecipeUnit,CountUnitsPerPurchase,RecipeUnitsPerCount,YieldPercent,UpdatedAt,UpdatedBy)\nVALUES($id,$count,$recipe,$cpp,$rpc,$yield,$now,$by)\nON CONFLICT(IngredientItemId) DO UPDATE SET CountUnit=excluded.CountUnit,RecipeUnit=excluded.RecipeUnit,CountUnitsPerPurchase=excluded.CountUnitsPerPurchase,RecipeUnitsPerCount=excluded.RecipeUnitsPerCount,YieldPercent=excluded.YieldPercent,UpdatedAt=excluded.UpdatedAt,UpdatedBy=excluded.UpdatedBy";
            up.Parameters.AddWithValue("$id",ingredientId);up.Parameters.AddWithValue("$count",countUnit);up.Parameters.AddWithValue("$recipe",recipeUnit);up.Parameters.AddWithValue("$cpp",edit.CountUnitsPerPurchase);up.Parameters.AddWithValue("$rpc",edit.RecipeUnitsPerCount);up.Parameters.AddWithValue("$yield",edit.YieldPercent);up.Parameters.AddWithValue("$now",now);up.Parameters.AddWithValue("$by",by);up.ExecuteNonQuery();
        }
        // For example, 12 counts per case and 8 recipe units per count are logged as "12
        // Each/Case" style pairs, with up to four decimals.
        AuditService.Log(c,tx,"SAVE","Restaurant Ingredient Units",code,$"{name}; purchase {purchaseUnit}; {edit.CountUnitsPerPurchase:0.####} {countUnit}/{purchaseUnit}; {edit.RecipeUnitsPerCount:0.####} {recipeUnit}/{countUnit}; yield {edit.YieldPercent:0.##}%");
        tx.Commit();
    }

    /// <summary>
    /// Public entry that adds the profile and permission checks, then uses the private
    /// connection-level reader.
    /// </summary>
    public static IReadOnlyList<RestaurantRecipeLineRow> RecipeLines(string menuItemId)
    {
        DemandRestaurant();
        PermissionService.Demand(PermissionService.Code("Products", "View"), "view a Restaurant recipe");
        using var c=Database.Open(); return RecipeLines(c,menuItemId);
    }

    /// <summary>
    /// Replaces the whole recipe of a menu item with the given lines, in the given order.
    /// </summary>
    public static void SaveRecipe(string menuItemId, IReadOnlyList<RestaurantRecipeLineEdit> lines)
    {
        DemandRestaurant();
        PermissionService.Demand(PermissionService.Code("Products", "Edit"), "save a Restaurant recipe");
        LicenseService.EnsureWriteAllowed("saving a Restaurant recipe");
        if(string.IsNullOrWhiteSpace(menuItemId)) throw new InvalidOperationException("Save the menu item before building its recipe.");
        // A null list is treated as empty, which clears the recipe. Lines with quantity zero or
        // below are dropped without error, so zeroing a quantity removes that ingredient.
        var rows=(lines??Array.Empty<RestaurantRecipeLineEdit>()).Where(x=>x.Quantity>0).ToList();
        // The duplicate test runs after filtering and compares ingredient ids ignoring case. Two
        // lines with the same id in different case are rejected.
        if(rows.GroupBy(x=>x.IngredientItemId,StringComparer.OrdinalIgnoreCase).Any(g=>g.Count()>1)) throw new InvalidOperationException("Each ingredient can appear only once in a recipe. Update the existing quantity instead of adding it twice.");
        using var c=Database.Open(); using var tx=c.BeginTransaction();
        string code;using(var m=c.CreateCommand()){m.Transaction=tx;m.CommandText="SELECT Code FROM RestaurantMenuItems WHERE Id=$id";m.Parameters.AddWithValue("$id",menuItemId);code=Convert.ToString(m.ExecuteScalar())??"";if(code.Length==0)throw new InvalidOperationException("The Restaurant menu item was not found.");}
        // Each kept line needs a non-blank ingredient id that is still an active tracked inventory
        // item. The first failing line aborts the whole save.
        foreach(var l in rows){if(string.IsNullOrWhiteSpace(l.IngredientItemId)||l.Quantity<=0)throw new InvalidOperationException("Every recipe line requires an ingredient and a quantity greater than zero.");using var chk=c.CreateCommand();chk.Transaction=tx;chk.CommandText="SELECT COUNT(*) FROM ServiceItems WHERE Id=$id AND Active=1 AND COALESCE(TrackInventory,0)=1";chk.Parameters.AddWithValue("$id",l.IngredientItemId);if(Convert.ToInt32(chk.ExecuteScalar()??0)!=1)throw new InvalidOperationException("A recipe ingredient is no longer an active tracked inventory item.");}
        // Old lines are deleted and the kept ones re-inserted. LineNo is renumbered 1, 2, 3… from
        // list order, which is the order RecipeLines reads back.
        using(var del=c.CreateCommand()){del.Transaction=tx;del.CommandText="DELETE FROM RestaurantRecipeLines WHERE MenuItemId=$id";del.Parameters.AddWithValue("$id",menuItemId);del.ExecuteNonQuery();}
        int line=0;foreach(var l in rows)
        {
            using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="INSERT INTO RestaurantRecipeLines(Id,MenuItemId,LineNo,IngredientItemId,Quantity) VALUES($id,$menu,$line,$ingredient,$qty)";
            cmd.Parameters.AddWithValue("$id",Guid.NewGuid().ToString());cmd.Parameters.AddWithValue("$menu",menuItemId);cmd.Parameters.AddWithValue("$line",++line);cmd.Parameters.AddWithValue("$ingredient",l.IngredientItemId);cmd.Parameters.AddWithValue("$qty",l.Quantity);cmd.ExecuteNonQuery();
        }
        // Passing tx lets the cost query see the lines just inserted but not yet committed.
        long cost=CalculateRecipeCostMinor(c,menuItemId,tx);
        AuditService.Log(c,tx,"SAVE","Restaurant Recipe",code,$"{rows.Count} ingredient(s); current plate cost {MoneyMath.FromMinor(cost):C2}");
        tx.Commit();
    }

    /// <summary>
    /// Returns "Number - Name" labels for active Revenue and Other Income accounts, ordered by
    /// account number.
    /// </summary>
    public static IReadOnlyList<string> RevenueAccounts()
    {
        DemandRestaurant(); PermissionService.Demand(PermissionService.Code("Products", "View"), "view Restaurant menu revenue accounts");
        using var c=Database.Open(); using var cmd=c.CreateCommand(); cmd.CommandText="SELECT Number||' - '||Name FROM Accounts WHERE Active=1 AND Type IN ('Revenue','Other Income') ORDER BY Number";
        using var r=cmd.ExecuteReader(); var rows=new List<string>(); while(r.Read())rows.Add(r.GetString(0)); return rows;
    }

    /// <summary>
    /// Cost is purchase cost × quantity ÷ count units per purchase ÷ recipe units per count × (100
    /// ÷ yield). Example: 2400 per case, 12 per case, 8 per count, quantity 3, yield 80 gives
    /// 2400×3/12/8 = 75, and 75×1.25 = 93.75, which rounds to 94.
    /// </summary>
    public static long CalculateIngredientLineCostMinor(long purchaseCostMinor,decimal quantity,decimal countUnitsPerPurchase,decimal recipeUnitsPerCount,decimal yieldPercent=100m)
    {
        // A zero or negative quantity or cost returns 0 before the conversion and yield checks
        // run, so bad ratios on a free item pass unnoticed.
        if(quantity<=0||purchaseCostMinor<=0)return 0;
        if(countUnitsPerPurchase<=0||recipeUnitsPerCount<=0)throw new InvalidOperationException("Ingredient unit conversions must be greater than zero.");
        if(yieldPercent<=0||yieldPercent>100)throw new InvalidOperationException("Ingredient yield must be greater than 0 and no more than 100 percent.");
        // Midpoints round away from zero, so 12.5 becomes 13. decimal.ToInt64 throws if the result
        // does not fit in a long.
        return decimal.ToInt64(decimal.Round((decimal)purchaseCostMinor*quantity/countUnitsPerPurchase/recipeUnitsPerCount*(100/yieldPercent),0,MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Sums line costs, so an empty recipe costs 0. Pass tx when called inside an open transaction.
    /// </summary>
    private static long CalculateRecipeCostMinor(SqliteConnection c,string menuItemId,SqliteTransaction? tx=null)=>RecipeLines(c,menuItemId,tx).Sum(x=>x.LineCostMinor);

    /// <summary>
    /// The inner join to ServiceItems drops lines whose ingredient row is gone. There is no Active
    /// filter here, so lines for archived ingredients are still read and costed.
    /// </summary>
    private static List<RestaurantRecipeLineRow> RecipeLines(SqliteConnection c,string menuItemId,SqliteTransaction? tx=null)
    {
        using var cmd=c.CreateCommand();cmd.Transaction=tx;
        cmd.CommandText="SELECT rl.IngredientItemId,si.Code,si.Name,rl.Quantity,COALESCE(NULLIF(si.Unit,''),'Each'),COALESCE(si.CostMinor,0),\nCOALESCE(NULLIF(u.CountUnit,''),COALESCE(NULLIF(si.Unit,''),'Each')),COALESCE(NULLIF(u.RecipeUnit,''),COALESCE(NULLIF(si.Unit,''),'Each')),\nCOALESCE(NULLIF(u.CountUnitsPerPurchase,0),1),COALESCE(NULLIF(u.RecipeUnitsPerCount,0),1),COALESCE(NULLIF(u.YieldPercent,0),100)\nFROM RestaurantRecipeLines rl JOIN ServiceItems si ON si.Id=rl.IngredientItemId LEFT JOIN RestaurantIngredientUnits u ON u.IngredientItemId=si.Id\nWHERE rl.MenuItemId=$id ORDER BY rl.LineNo";
        cmd.Parameters.AddWithValue("$id",menuItemId);using var r=cmd.ExecuteReader();var rows=new List<RestaurantRecipeLineRow>();
        // Quantity and ratios are read as doubles and turned into decimals before costing. Each
        // line's cost uses the same defaults the ingredient queries apply.
        while(r.Read()){long p=r.GetInt64(5);decimal q=Convert.ToDecimal(r.GetDouble(3)),cpp=Convert.ToDecimal(r.GetDouble(8)),rpc=Convert.ToDecimal(r.GetDouble(9)),y=Convert.ToDecimal(r.GetDouble(10));rows.Add(new(){IngredientItemId=r.GetString(0),IngredientCode=r.GetString(1),IngredientName=r.GetString(2),Quantity=q,PurchaseUnit=r.GetString(4),PurchaseCostMinor=p,CountUnit=r.GetString(6),RecipeUnit=r.GetString(7),CountUnitsPerPurchase=cpp,RecipeUnitsPerCount=rpc,YieldPercent=y,LineCostMinor=CalculateIngredientLineCostMinor(p,q,cpp,rpc,y)});}
        return rows;
    }

    /// <summary>
    /// Column positions must match the select lists of IngredientChoices and Ingredient exactly.
    /// </summary>
    private static RestaurantIngredientChoice ReadIngredient(SqliteDataReader r)=>new(){IngredientItemId=r.GetString(0),Code=r.GetString(1),Name=r.GetString(2),PurchaseUnit=r.GetString(3),PurchaseCostMinor=r.GetInt64(4),CountUnit=r.GetString(5),RecipeUnit=r.GetString(6),CountUnitsPerPurchase=Convert.ToDecimal(r.GetDouble(7)),RecipeUnitsPerCount=Convert.ToDecimal(r.GetDouble(8)),YieldPercent=Convert.ToDecimal(r.GetDouble(9))};
    /// <summary>
    /// Compares the current business profile with the exact edition text. Any other value,
    /// including null, blocks every public method except the cost calculator.
    /// </summary>
    private static void DemandRestaurant(){if(BusinessProfileService.Current!="Restaurant / Food Service")throw new InvalidOperationException("Restaurant Menu & Recipes is available only for the Restaurant / Food Service edition.");}
}
