using IxvoLor.App.Services;

namespace IxvoLor.App.Models;

/// <summary>
/// One menu item in the Restaurant menu list; money is held in cents, and RecipeCostMinor is the
/// current plate cost of its recipe.
/// </summary>
public sealed class RestaurantMenuItemRow
{
    public string Id { get; set; } = "";
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public long SellingPriceMinor { get; set; }
    public string RevenueGL { get; set; } = "";
    public bool Taxable { get; set; }
    public bool Active { get; set; }
    public string Description { get; set; } = "";
    public long RecipeCostMinor { get; set; }

    public decimal SellingPrice => MoneyMath.FromMinor(SellingPriceMinor);
    public decimal RecipeCost => MoneyMath.FromMinor(RecipeCostMinor);
}

/// <summary>
/// Menu item as edited in the menu form; a blank Id means a new item.
/// </summary>
public sealed class RestaurantMenuItemEdit
{
    public string Id { get; set; } = "";
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public decimal SellingPrice { get; set; }
    public string RevenueGL { get; set; } = "4010";
    public bool Taxable { get; set; } = true;
    public bool Active { get; set; } = true;
    public string Description { get; set; } = "";
}

/// <summary>
/// One ingredient line of a recipe, with the ingredient's unit conversions and the line's cost in
/// cents. Quantity is in the ingredient's recipe unit.
/// </summary>
public sealed class RestaurantRecipeLineRow
{
    public string IngredientItemId { get; set; } = "";
    public string IngredientCode { get; set; } = "";
    public string IngredientName { get; set; } = "";
    public decimal Quantity { get; set; }
    public string PurchaseUnit { get; set; } = "Each";
    public long PurchaseCostMinor { get; set; }
    public string CountUnit { get; set; } = "Each";
    public string RecipeUnit { get; set; } = "Each";
    public decimal CountUnitsPerPurchase { get; set; } = 1m;
    public decimal RecipeUnitsPerCount { get; set; } = 1m;
    public decimal YieldPercent { get; set; } = 100m;
    public long LineCostMinor { get; set; }

    public decimal LineCost => MoneyMath.FromMinor(LineCostMinor);
}

/// <summary>
/// A recipe line as saved: the ingredient and its quantity in recipe units.
/// </summary>
public sealed class RestaurantRecipeLineEdit
{
    public string IngredientItemId { get; set; } = "";
    public decimal Quantity { get; set; }
}

/// <summary>
/// An active tracked inventory item offered as a recipe ingredient, with its purchase cost in cents
/// and its unit conversions.
/// </summary>
public sealed class RestaurantIngredientChoice
{
    public string IngredientItemId { get; set; } = "";
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string PurchaseUnit { get; set; } = "Each";
    public long PurchaseCostMinor { get; set; }
    public string CountUnit { get; set; } = "Each";
    public string RecipeUnit { get; set; } = "Each";
    public decimal CountUnitsPerPurchase { get; set; } = 1m;
    public decimal RecipeUnitsPerCount { get; set; } = 1m;
    public decimal YieldPercent { get; set; } = 100m;
}

/// <summary>
/// Unit conversions saved for one ingredient: count units per purchase unit, recipe units per
/// count unit and usable yield percent.
/// </summary>
public sealed class RestaurantIngredientUnitEdit
{
    public string IngredientItemId { get; set; } = "";
    public string CountUnit { get; set; } = "Each";
    public string RecipeUnit { get; set; } = "Each";
    public decimal CountUnitsPerPurchase { get; set; } = 1m;
    public decimal RecipeUnitsPerCount { get; set; } = 1m;
    public decimal YieldPercent { get; set; } = 100m;
}

/// <summary>
/// One posted vendor receipt of an ingredient from the price history; costs are per purchase unit
/// in cents.
/// </summary>
public sealed class RestaurantIngredientPriceHistoryRow
{
    public DateTime BusinessDate { get; set; }
    public string Vendor { get; set; } = "";
    public string BillNo { get; set; } = "";
    public int BillLineNo { get; set; }
    public string IngredientCode { get; set; } = "";
    public string IngredientName { get; set; } = "";
    public double QuantityPurchaseUnits { get; set; }
    public string PurchaseUnit { get; set; } = "Each";
    public long UnitCostMinor { get; set; }
    public long PreviousVendorUnitCostMinor { get; set; }
    public long PreviousAverageCostMinor { get; set; }
    public long NewAverageCostMinor { get; set; }
    public string Status { get; set; } = "Posted";

    public decimal UnitCost => MoneyMath.FromMinor(UnitCostMinor);
    public decimal PreviousVendorUnitCost => MoneyMath.FromMinor(PreviousVendorUnitCostMinor);
    public decimal PreviousAverageCost => MoneyMath.FromMinor(PreviousAverageCostMinor);
    public decimal NewAverageCost => MoneyMath.FromMinor(NewAverageCostMinor);
    /// <summary>
    /// Empty when this vendor had no earlier posted price for the ingredient.
    /// </summary>
    public decimal? PriceChangePercent => RestaurantPurchasingMath.PriceChangePercent(PreviousVendorUnitCostMinor, UnitCostMinor);
}

/// <summary>
/// What the bill editor shows while receiving an ingredient: its units, current average cost and
/// this vendor's last posted price. The previous-vendor fields stay unset when there is no history.
/// </summary>
public sealed class RestaurantIngredientReceiptContext
{
    public string IngredientItemId { get; set; } = "";
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string PurchaseUnit { get; set; } = "Each";
    public long CurrentAverageCostMinor { get; set; }
    public string CountUnit { get; set; } = "Each";
    public decimal CountUnitsPerPurchase { get; set; } = 1m;
    public string RecipeUnit { get; set; } = "Each";
    public decimal RecipeUnitsPerCount { get; set; } = 1m;
    public decimal YieldPercent { get; set; } = 100m;
    public long PreviousVendorUnitCostMinor { get; set; }
    public string PreviousVendorBillNo { get; set; } = "";
    public DateTime? PreviousVendorDate { get; set; }

    public decimal CurrentAverageCost => MoneyMath.FromMinor(CurrentAverageCostMinor);
    public decimal PreviousVendorUnitCost => MoneyMath.FromMinor(PreviousVendorUnitCostMinor);
    /// <summary>
    /// For example "1 Case = 12 Each".
    /// </summary>
    public string PackDescription => $"1 {PurchaseUnit} = {CountUnitsPerPurchase:0.####} {CountUnit}";
}
