/*
 * Builds the Restaurant edition's tabular reports. Build checks the edition and the Reports/View
 * permission, validates the date range, then sends the request by report name to one query method
 * per report. Each report method opens its own connection and binds the from and to dates as
 * yyyy-MM-dd text. It compares them with SQLite date(), so both ends are inclusive and time of day
 * is ignored. Money is read as integer minor units and turned into currency text only at the end
 * through Money and Percent, so every cell in the returned DataTable is a display string.
 */
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;

namespace IxvoLor.App.Services;

public static class RestaurantReportsService
{
    /// <summary>
    /// Display names offered to callers. Each must match a case in Build exactly, because the
    /// switch compares whole strings.
    /// </summary>
    public static readonly string[] ReportNames =
    [
        "Daily Flash / Sales", "Food Cost / Inventory Counts", "Labor / Prime Cost", "Waste & Spoilage",
        "Menu Profitability", "Vendor Price Changes", "Delivery Settlements", "Catering Profitability"
    ];

    /// <summary>
    /// The edition and permission checks run first and throw before any date validation or database
    /// access. An unrecognized report name does not fail; it falls back to the Daily Flash report.
    /// </summary>
    public static System.Data.DataTable Build(string reportName, DateTime from, DateTime to)
    {
        DemandRestaurant();
        PermissionService.Demand(PermissionService.Code("Reports", "View"), "view Restaurant reports");
        // Only the date parts are compared, so a same-day range whose start time is later than its
        // end time is still accepted.
        if (to.Date < from.Date) throw new InvalidOperationException("To date cannot be earlier than From date.");
        return reportName switch
        {
            "Daily Flash / Sales" => DailyFlash(from, to),
            "Food Cost / Inventory Counts" => FoodCostInventory(from, to),
            "Labor / Prime Cost" => LaborPrimeCost(from, to),
            "Waste & Spoilage" => Waste(from, to),
            "Menu Profitability" => MenuProfitability(from, to),
            "Vendor Price Changes" => VendorPriceChanges(from, to),
            "Delivery Settlements" => DeliverySettlements(from, to),
            "Catering Profitability" => CateringProfitability(from, to),
            _ => DailyFlash(from, to)
        };
    }

    static System.Data.DataTable DailyFlash(DateTime from, DateTime to)
    {
        var t = Table("Date","Gross Sales","Net Sales","Discounts / Comps","Refunds / Voids","Delivery Sales","Cash Over / Short","Deposit");
        using var c = Database.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT BusinessDate,GrossSalesMinor,NetSalesMinor,DiscountsCompsMinor,RefundsVoidsMinor,DeliverySalesMinor,CashOverShortMinor,DepositAmountMinor\nFROM RestaurantDailyCloses WHERE Status='Posted' AND date(BusinessDate) BETWEEN date($f) AND date($t) ORDER BY BusinessDate";
        // Both bounds are bound as invariant yyyy-MM-dd text so that SQLite's date() can compare
        // them with the stored BusinessDate.
        cmd.Parameters.AddWithValue("$f", from.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)); cmd.Parameters.AddWithValue("$t", to.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        using var r = cmd.ExecuteReader();
        while (r.Read()) Add(t, DateOnly(r.GetString(0)), Money(r.GetInt64(1)), Money(r.GetInt64(2)), Money(r.GetInt64(3)), Money(r.GetInt64(4)), Money(r.GetInt64(5)), Money(r.GetInt64(6)), Money(r.GetInt64(7)));
        return t;
    }

    static System.Data.DataTable FoodCostInventory(DateTime from, DateTime to)
    {
        var t = Table("Count Date","System Inventory","Counted Inventory","Variance","Variance %","Notes");
        using var c = Database.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT BusinessDate,SystemValueMinor,CountedValueMinor,VarianceValueMinor,Notes\nFROM RestaurantInventoryCounts WHERE Status='Posted' AND date(BusinessDate) BETWEEN date($f) AND date($t) ORDER BY BusinessDate";
        Dates(cmd, from, to);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var system = r.GetInt64(1); var variance = r.GetInt64(3);
            // Variance % is taken against the system value. For example, a variance of -2500 on a
            // system value of 50000 gives -5.00%. A zero system value yields 0.00% instead of
            // dividing by zero, and null notes become empty text.
            Add(t, DateOnly(r.GetString(0)), Money(system), Money(r.GetInt64(2)), Money(variance), Percent(variance, system), r.IsDBNull(4) ? "" : r.GetString(4));
        }
        return t;
    }

    static System.Data.DataTable LaborPrimeCost(DateTime from, DateTime to)
    {
        var t = Table("Metric","Amount / Value","% of Net Sales");
        // Net sales, posted COGS, posted payroll and waste come from the daily flash service for
        // the same period. Only shift labor and hours are queried here.
        var sales = RestaurantDailyFlashService.LoadPeriod(from.Date, to.Date);
        using var c = Database.Open();
        var net = sales.NetSalesMinor; var cogs = sales.FoodBeverageCostMinor; var payroll = sales.DirectLaborMinor;
        using var cmd = c.CreateCommand();
        // SUM with COALESCE returns one row of zeros when no shifts fall in the range, so the
        // single Read below always finds a row.
        cmd.CommandText = "SELECT COALESCE(SUM(RegularPayMinor+OvertimePayMinor+ServiceChargePayMinor),0),COALESCE(SUM(RegularHours+OvertimeHours),0),COALESCE(SUM(OvertimeHours),0)\nFROM RestaurantShiftEntries WHERE date(WorkDate) BETWEEN date($f) AND date($t)";
        Dates(cmd, from, to);
        using var r = cmd.ExecuteReader(); r.Read(); var shiftLabor=r.GetInt64(0); var hours=Convert.ToDouble(r.GetValue(1), System.Globalization.CultureInfo.InvariantCulture); var ot=Convert.ToDouble(r.GetValue(2), System.Globalization.CultureInfo.InvariantCulture);
        // Prime cost adds shift labor, not posted payroll, to posted COGS. checked makes an
        // overflow throw instead of wrapping.
        var prime=checked(cogs+shiftLabor);
        Add(t,"Net Sales",Money(net),"100.00%");
        Add(t,"Recorded Waste / Food Loss",Money(sales.WasteMinor),Percent(sales.WasteMinor,net));
        Add(t,"Posted Food / Beverage COGS",Money(cogs),Percent(cogs,net));
        Add(t,"Posted Payroll Labor",Money(payroll),Percent(payroll,net));
        Add(t,"Shift Labor",Money(shiftLabor),Percent(shiftLabor,net));
        Add(t,"Operating Prime Cost",Money(prime),Percent(prime,net));
        Add(t,"Labor Hours",hours.ToString("N2",System.Globalization.CultureInfo.CurrentCulture),"");
        Add(t,"Overtime Hours",ot.ToString("N2",System.Globalization.CultureInfo.CurrentCulture),"");
        // Zero or negative hours show a zero amount instead of dividing. For example, net sales of
        // 1,500.00 over 60 hours show 25.00 per hour.
        Add(t,"Sales per Labor Hour",hours<=0?Money(0):(MoneyMath.FromMinor(net)/(decimal)hours).ToString("C2"),"");
        return t;
    }

    static System.Data.DataTable Waste(DateTime from, DateTime to)
    {
        var t = Table("Ingredient","Reason","Quantity (Purchase Units)","Cost");
        using var c = Database.Open(); using var cmd=c.CreateCommand();
        // Grouping by ingredient id as well as name keeps two ingredients that share a name apart.
        // Rows are sorted by total cost, highest first.
        cmd.CommandText = "SELECT IngredientName,Reason,SUM(QuantityPurchaseUnits),SUM(AmountMinor)\nFROM RestaurantWasteLog WHERE date(BusinessDate) BETWEEN date($f) AND date($t) GROUP BY IngredientItemId,IngredientName,Reason ORDER BY SUM(AmountMinor) DESC,IngredientName";
        Dates(cmd,from,to);
        using var r=cmd.ExecuteReader();
        while(r.Read()) Add(t,r.GetString(0),r.GetString(1),Convert.ToDecimal(r.GetValue(2), System.Globalization.CultureInfo.InvariantCulture).ToString("N4"),Money(r.GetInt64(3)));
        return t;
    }

    static System.Data.DataTable MenuProfitability(DateTime from, DateTime to)
    {
        var t = Table("Menu Item","Category","Qty Sold","Sales","Est. Recipe Cost","Est. Gross Profit","Food Cost %");
        using var c = Database.Open(); using var items=c.CreateCommand();
        // The date filter sits in the LEFT JOIN's ON clause, so it limits the sales rows, not the
        // menu items. HAVING then drops items whose summed quantity in the period is zero.
        items.CommandText = "SELECT m.Id,m.Name,m.Category,m.SellingPriceMinor,COALESCE(SUM(s.QuantitySold),0)\nFROM RestaurantMenuItems m LEFT JOIN RestaurantMenuSalesMix s ON s.MenuItemId=m.Id AND date(s.BusinessDate) BETWEEN date($f) AND date($t)\nGROUP BY m.Id,m.Name,m.Category,m.SellingPriceMinor HAVING COALESCE(SUM(s.QuantitySold),0)<>0 ORDER BY m.Category,m.Name";
        Dates(items,from,to);
        var rows = new List<(string,string,string,long,decimal)>();
        // All menu rows are read and the reader is disposed before the per-item recipe queries run
        // on the same connection.
        using(var r=items.ExecuteReader()) while(r.Read()) rows.Add((r.GetString(0),r.GetString(1),r.GetString(2),r.GetInt64(3),Convert.ToDecimal(r.GetValue(4), System.Globalization.CultureInfo.InvariantCulture)));
        foreach(var row in rows)
        {
            // Cost of one serving, summed over every recipe line of the menu item.
            long recipeMinor=0;
            using(var rc=c.CreateCommand())
            {
                rc.CommandText="SELECT rl.Quantity,COALESCE(u.RecipeUnitsPerCount,1),COALESCE(u.CountUnitsPerPurchase,1),COALESCE(u.YieldPercent,100),COALESCE(si.Cost,0)\nFROM RestaurantRecipeLines rl JOIN ServiceItems si ON si.Id=rl.IngredientItemId LEFT JOIN RestaurantIngredientUnits u ON u.IngredientItemId=rl.IngredientItemId WHERE rl.MenuItemId=$id";
                rc.Parameters.AddWithValue("$id",row.Item1);
                using var rr=rc.ExecuteReader();
                while(rr.Read())
                {
                    var iq=Convert.ToDecimal(rr.GetValue(0), System.Globalization.CultureInfo.InvariantCulture);
                    // Missing conversion factors default to 1, and missing yield to 100, in SQL.
                    // SafePositive then turns any zero or negative factor into 1, so the divisions
                    // below never divide by zero.
                    var recToCount=SafePositive(rr.GetValue(1)); var countToPurchase=SafePositive(rr.GetValue(2));
                    var yield=SafePositive(rr.GetValue(3))/100m; var cost=Convert.ToDecimal(rr.GetValue(4), System.Globalization.CultureInfo.InvariantCulture);
                    // Converts the recipe quantity to purchase units and grosses it up for yield.
                    // For example, 8 recipe units at 16 per count, 1 count per purchase and 50%
                    // yield give 8/16/1/0.5 = 1 purchase unit, which is then priced at the item's
                    // cost.
                    var purchaseQty=iq/recToCount/countToPurchase/yield;
                    recipeMinor=checked(recipeMinor+MoneyMath.ToMinor(purchaseQty*cost));
                }
            }
            // Sales and COGS are the unit price and the per-serving recipe cost multiplied by
            // quantity sold, each rounded back to minor units. Food Cost % is COGS over sales, and
            // it shows 0.00% when sales are zero.
            long sales=MoneyMath.ToMinor(MoneyMath.FromMinor(row.Item4)*row.Item5);
            long cogs=MoneyMath.ToMinor(MoneyMath.FromMinor(recipeMinor)*row.Item5);
            long gp=sales-cogs;
            Add(t,row.Item2,row.Item3,row.Item5.ToString("N2"),Money(sales),Money(cogs),Money(gp),Percent(cogs,sales));
        }
        return t;
    }

    static System.Data.DataTable VendorPriceChanges(DateTime from, DateTime to)
    {
        var t = Table("Date","Vendor","Ingredient","Prior Vendor Cost","Received Unit Cost","Change","Change %");
        using var c=Database.Open(); using var cmd=c.CreateCommand();
        cmd.CommandText="SELECT BusinessDate,Vendor,IngredientName,PreviousVendorUnitCostMinor,UnitCostMinor FROM RestaurantIngredientPriceHistory WHERE Status='Posted' AND date(BusinessDate) BETWEEN date($f) AND date($t) ORDER BY BusinessDate DESC,IngredientName";
        Dates(cmd,from,to); using var r=cmd.ExecuteReader();
        // A zero prior cost shows New instead of a percentage. For example, a prior cost of 400
        // and a received cost of 450 give a change of 50 and 12.50%.
        while(r.Read()){var prior=r.GetInt64(3);var curr=r.GetInt64(4);var delta=curr-prior;Add(t,DateOnly(r.GetString(0)),r.GetString(1),r.GetString(2),Money(prior),Money(curr),Money(delta),prior==0?"New":Percent(delta,prior));}
        return t;
    }

    static System.Data.DataTable DeliverySettlements(DateTime from, DateTime to)
    {
        var t=Table("Settlement Date","Platform","Gross","Fees","Promotions","Refunds / Adjustments","Expected Deposit","Actual Deposit","Variance");
        using var c=Database.Open(); using var cmd=c.CreateCommand();
        // Commission and other fees are added together in SQL to fill the single Fees column.
        cmd.CommandText="SELECT SettlementDate,Platform,GrossSettlementMinor,CommissionFeesMinor+OtherFeesMinor,PromotionsMinor,RefundsAdjustmentsMinor,ExpectedDepositMinor,ActualDepositMinor,DepositVarianceMinor FROM RestaurantDeliverySettlements WHERE Status='Posted' AND date(SettlementDate) BETWEEN date($f) AND date($t) ORDER BY SettlementDate DESC,Platform";
        Dates(cmd,from,to);using var r=cmd.ExecuteReader();
        while(r.Read())Add(t,DateOnly(r.GetString(0)),r.GetString(1),Money(r.GetInt64(2)),Money(r.GetInt64(3)),Money(r.GetInt64(4)),Money(r.GetInt64(5)),Money(r.GetInt64(6)),Money(r.GetInt64(7)),Money(r.GetInt64(8)));
        return t;
    }

    static System.Data.DataTable CateringProfitability(DateTime from, DateTime to)
    {
        var t=Table("Event Date","Event","Customer","Status","Guests","Invoice Sales","Direct Costs","Profit","Deposit","A/R Balance");
        using var c=Database.Open(); using var cmd=c.CreateCommand();
        // Invoice sales come from the event's final invoice, or 0 when none is linked. Direct
        // costs are the sum of the three estimated cost fields. A/R balance is the invoice amount
        // less all payment applications on that invoice, so the deposit is shown but not
        // subtracted from it.
        cmd.CommandText="SELECT e.EventDate,e.EventName,e.Customer,e.Status,e.GuestCount,COALESCE(i.AmountMinor,0),e.EstimatedFoodCostMinor+e.EstimatedLaborCostMinor+e.OtherDirectCostMinor,e.DepositReceivedMinor,COALESCE(i.AmountMinor,0)-COALESCE((SELECT SUM(pa.AmountMinor) FROM PaymentApplications pa WHERE pa.InvoiceId=e.FinalInvoiceId),0) FROM RestaurantCateringEvents e LEFT JOIN Invoices i ON i.Id=e.FinalInvoiceId WHERE date(e.EventDate) BETWEEN date($f) AND date($t) ORDER BY e.EventDate DESC,e.EventName";
        Dates(cmd,from,to);using var r=cmd.ExecuteReader();
        // Profit is invoice sales minus the estimated direct costs.
        while(r.Read()){long sales=r.GetInt64(5),costs=r.GetInt64(6);Add(t,DateOnly(r.GetString(0)),r.GetString(1),r.GetString(2),r.GetString(3),r.GetInt32(4),Money(sales),Money(costs),Money(sales-costs),Money(r.GetInt64(7)),Money(r.GetInt64(8)));}
        return t;
    }

    static System.Data.DataTable Table(params string[] columns){var t=new System.Data.DataTable();foreach(var c in columns)t.Columns.Add(c);return t;}
    /// <summary>
    /// Each value is stored as its string form, with null as empty text, to match the string-typed
    /// columns that Table creates.
    /// </summary>
    static void Add(System.Data.DataTable t,params object[] values)=>t.Rows.Add(values.Select(x=>x?.ToString()??"").ToArray());
    static void Dates(SqliteCommand cmd,DateTime from,DateTime to){cmd.Parameters.AddWithValue("$f",from.Date.ToString("yyyy-MM-dd"));cmd.Parameters.AddWithValue("$t",to.Date.ToString("yyyy-MM-dd"));}
    static long ScalarLong(SqliteConnection c,string sql,DateTime from,DateTime to){using var cmd=c.CreateCommand();cmd.CommandText=sql;Dates(cmd,from,to);return Convert.ToInt64(cmd.ExecuteScalar()??0, System.Globalization.CultureInfo.InvariantCulture);}
    static string Money(long minor)=>MoneyMath.FromMinor(minor).ToString("C2");
    /// <summary>
    /// Returns 0.00% for a zero denominator. Otherwise it gives n/d*100 to two decimals; for
    /// example, 25 over 200 gives 12.50%.
    /// </summary>
    static string Percent(long n,long d)=>d==0?"0.00%":(((decimal)n/(decimal)d)*100m).ToString("N2")+"%";
    /// <summary>
    /// Text that does not parse as a date is returned unchanged.
    /// </summary>
    static string DateOnly(string value)=>DateTime.TryParse(value,out var d)?d.ToString("MM/dd/yyyy"):value;
    /// <summary>
    /// Any value at or below zero becomes 1.
    /// </summary>
    static decimal SafePositive(object? value){var v=Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture);return v<=0m?1m:v;}
    /// <summary>
    /// Compares the current profile name exactly and throws for any other edition.
    /// </summary>
    static void DemandRestaurant(){if(BusinessProfileService.Current!="Restaurant / Food Service")throw new InvalidOperationException("Restaurant Reports are available only for the Restaurant / Food Service edition.");}
}
