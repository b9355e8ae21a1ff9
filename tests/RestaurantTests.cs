/*
 * Tests the restaurant features end to end, from menu costing and ingredient purchasing through
 * waste, counts, daily close, labor, liabilities, delivery, catering and reports. Each test starts
 * a fresh restaurant company, creates its master data through the same mutation services the
 * editor windows call, and posts transactions. It then checks the results through the services'
 * read models and through direct SQL on the journal and item tables. Money is compared in minor
 * units, so 6.00 becomes 600. The helpers write into the active company, so StartRestaurant must
 * run first in every test.
 */
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Tests;

public class RestaurantTests
{
    /// <summary>
    /// Set once when the type initializes, so every date in a run is computed from this one value
    /// with AddDays rather than from repeated clock reads.
    /// </summary>
    private static readonly DateTime Today = DateTime.Today;

    /// <summary>A new machine whose active company has the Restaurant / Food Service profile.</summary>
    private static void StartRestaurant()
    {
        // The environment has to start before the company is created. The tests depend on the
        // empty data set this gives, because they use Assert.Single on lists and history.
        TestEnvironment.Start();
        CompanyManagerService.CreateCompany("Corner Bistro", BusinessProfileService.RestaurantBusiness);
    }

    /// <summary>Saves a tracked ingredient as ProductsServicesView does for a restaurant.</summary>
    private static string Ingredient(string code, string unit, double cost, double qty) =>
        MasterDataMutationService.SaveServiceItem(new ServiceItemSaveRequest("", code, code + " ingredient", unit, 0,
            "4010", "", "Inventory", true, cost, "1220", "5010", qty, 0, false));

    /// <summary>
    /// Returns the new menu item's id. The code is passed exactly as given; the first test passes
    /// "burger" and expects it stored as "BURGER".
    /// </summary>
    private static string MenuItem(string code, decimal price) =>
        RestaurantMenuService.SaveMenuItem(new RestaurantMenuItemEdit
        {
            Code = code, Name = code + " plate", Category = "Entrees", SellingPrice = price, RevenueGL = "4010", Taxable = true, Active = true
        });

    /// <summary>
    /// Tests that post a vendor bill or a catering document create the named contact first.
    /// </summary>
    private static void Contact(string name, string type) =>
        MasterDataMutationService.SaveContact(new ContactSaveRequest("", name, type, "", "", "", "Net 30", false, 0), "Contacts");

    /// <summary>Posts a vendor bill as VendorBillEditorWindow does; an item code makes the line an inventory receipt.</summary>
    private static void PostBill(string billNo, DateTime date, string gl, double amount, string itemCode = "", double qty = 0, double unitCost = 0) =>
        PurchasingMutationService.PostVendorBill(new VendorBillMutationRequest(null!, billNo, date, date.AddDays(30), "Fresh Farms", "", "Net 30", "",
            [new VendorBillLineRow { LineNo = 1, Description = billNo, GL = gl, Amount = amount, InventoryMode = itemCode.Length > 0 ? "Receive" : "",
                InventoryItemCode = itemCode, InventoryQty = qty, InventoryUnitCost = unitCost }]));

    /// <summary>
    /// Starts from the service's default edit for the date. Each test sets only the sales and
    /// tender fields it needs, and those must balance for Post to succeed.
    /// </summary>
    private static RestaurantDailyCloseEdit Close(DateTime date) => RestaurantDailyCloseService.DefaultEdit(date);

    /// <summary>Enters one restaurant shift and posts the payroll for that day as PayrollWindow does.</summary>
    private static void PostShiftPayroll(DateTime day, double hours, double cardTips)
    {
        // Server hires a new employee on every call, so calling this helper twice in one test
        // would create two employees rather than two shifts for one.
        var (employee, role) = Server();
        RestaurantLaborService.SaveShift(new RestaurantShiftEdit { EmployeeId = employee, WorkDate = day, RoleId = role, RegularHours = hours, CardTips = cardTips });
        // The pay period starts and ends on the shift's day, so the payroll rows cover only the
        // shift just saved.
        var rows = PayrollService.ActiveEmployees("Weekly", day, day);
        // The wage expense and tip liability accounts come from the saved defaults, which is what
        // lets the liability test see the tips paid through payroll. The other accounts are passed
        // as literals.
        var defaults = PayrollService.LoadPostingDefaults();
        PayrollService.Post(new PayrollPostRequest(day, day, day, "Weekly", "Direct Deposit", "1010", defaults.WageExpenseGL, "6000", "2310", "2500",
            defaults.TipLiabilityGL, rows, null));
    }

    /// <summary>Hires a server with one tipped restaurant role, as EmployeeEditorWindow does.</summary>
    private static (string Employee, string Role) Server()
    {
        // Save returns the new employee's id. The 15 rate is used again as 1500 minor units in the
        // role below.
        var employee = EmployeeCenterService.Save(new EmployeeDetail
        {
            FirstName = "Ana", LastName = "Lopez", Status = "Active", PayType = "Hourly", CurrentRate = 15, WorkState = "IL"
        });
        // A single tipped role at 1500 minor units. Eight hours therefore cost 12000, which is the
        // labor figure the prime cost test expects.
        RestaurantLaborService.SaveRoles(employee, [new RestaurantEmployeeRoleRow { RoleName = "Server / Waiter", HourlyRateMinor = 1500, IsTipped = true, Active = true }]);
        // Assert.Single both requires exactly one shift role for the employee and yields its id.
        return (employee, Assert.Single(RestaurantLaborService.ShiftRoles(employee)).Id);
    }

    /// <summary>
    /// Sums one column over every journal line for the account. COALESCE returns 0 when the account
    /// has no lines. The column name is interpolated, and callers pass only DebitMinor or
    /// CreditMinor.
    /// </summary>
    private static long GlMinor(string gl, string column) =>
        Convert.ToInt64(TestEnvironment.Scalar($"SELECT COALESCE(SUM({column}),0) FROM JournalLines WHERE GL=$g", ("$g", gl)));

    /// <summary>
    /// Reads the stored quantity directly, so the check does not depend on any service's view of
    /// stock.
    /// </summary>
    private static double OnHand(string id) => Convert.ToDouble(TestEnvironment.Scalar("SELECT QtyOnHand FROM ServiceItems WHERE Id=$id", ("$id", id)));

    [Fact]
    public void MenuItemWithTwoRecipeLinesGivesItsPlateCost()
    {
        // Plate cost is the sum of the recipe lines: 0.5 lb of beef at 6.00 gives 300, and one bun
        // at 0.45 gives 45, for 345.
        StartRestaurant();
        var beef = Ingredient("BEEF", "Lb", 6.00, 20);
        var bun = Ingredient("BUN", "Each", 0.45, 100);
        var burger = MenuItem("burger", 14.00m);

        RestaurantMenuService.SaveRecipe(burger, [
            new RestaurantRecipeLineEdit { IngredientItemId = beef, Quantity = 0.5m },
            new RestaurantRecipeLineEdit { IngredientItemId = bun, Quantity = 1m }]);

        var row = Assert.Single(RestaurantMenuService.ListMenuItems());
        // The code was entered as "burger", so saving upper-cases it.
        Assert.Equal("BURGER", row.Code);
        Assert.Equal(345L, row.RecipeCostMinor);
        Assert.Equal([300L, 45L], RestaurantMenuService.RecipeLines(burger).Select(x => x.LineCostMinor));
    }

    [Fact]
    public void IngredientUnitsAndYieldCostThePlateAndAnItemGoesOffTheMenuAndBack()
    {
        StartRestaurant();
        // A case costs 120.00. Until unit conversions exist, the recipe quantity is read in
        // purchase units, so 6 cases cost 6 × 12000 = 72000.
        var beef = Ingredient("BEEF", "Case", 120.00, 2);
        var burger = MenuItem("BURGER", 14.00m);
        RestaurantMenuService.SaveRecipe(burger, [new RestaurantRecipeLineEdit { IngredientItemId = beef, Quantity = 6m }]);
        Assert.Equal(72000L, Assert.Single(RestaurantMenuService.ListMenuItems()).RecipeCostMinor);

        // With conversions saved, one case is 40 lb × 16 oz = 640 oz, which is 12000 / 640 = 18.75
        // per oz. The 90% yield raises this to 20.83, so the same quantity 6 now costs 6 oz ≈ 125.
        RestaurantMenuService.SaveIngredientUnits(new RestaurantIngredientUnitEdit
        {
            IngredientItemId = beef, CountUnit = "lb", CountUnitsPerPurchase = 40m, RecipeUnit = "oz", RecipeUnitsPerCount = 16m, YieldPercent = 90m
        });

        var choice = Assert.Single(RestaurantMenuService.IngredientChoices());
        Assert.Equal(("Case", "lb", 40m, "oz", 16m, 90m), (choice.PurchaseUnit, choice.CountUnit, choice.CountUnitsPerPurchase, choice.RecipeUnit, choice.RecipeUnitsPerCount, choice.YieldPercent));
        Assert.Equal(125L, Assert.Single(RestaurantMenuService.ListMenuItems()).RecipeCostMinor);

        // Deactivating hides the item from the default list but not from ListMenuItems(true).
        // Reactivating brings it back without recreating it.
        RestaurantMenuService.SetMenuActive(burger, false);
        Assert.Empty(RestaurantMenuService.ListMenuItems());
        Assert.False(Assert.Single(RestaurantMenuService.ListMenuItems(true)).Active);
        RestaurantMenuService.SetMenuActive(burger, true);
        Assert.True(Assert.Single(RestaurantMenuService.ListMenuItems()).Active);
    }

    [Fact]
    public void MenuRefusesDuplicateCodeChangedCodeAndRepeatedIngredient()
    {
        StartRestaurant();
        var beef = Ingredient("BEEF", "Lb", 6.00, 20);
        var burger = MenuItem("BURGER", 14.00m);
        RestaurantMenuService.SaveRecipe(burger, [new RestaurantRecipeLineEdit { IngredientItemId = beef, Quantity = 0.5m }]);

        // The duplicate check ignores case: "burger" collides with the stored "BURGER".
        Assert.Throws<InvalidOperationException>(() => MenuItem("burger", 9m));
        var edit = RestaurantMenuService.LoadMenuItem(burger)!;
        // Changing the code of an existing item is refused, even when the new code is unused.
        edit.Code = "BURGER2";
        Assert.Throws<InvalidOperationException>(() => RestaurantMenuService.SaveMenuItem(edit));
        // The same ingredient twice in one recipe is refused.
        Assert.Throws<InvalidOperationException>(() => RestaurantMenuService.SaveRecipe(burger, [
            new RestaurantRecipeLineEdit { IngredientItemId = beef, Quantity = 1m },
            new RestaurantRecipeLineEdit { IngredientItemId = beef, Quantity = 2m }]));

        // After the three failures there is still one menu item, and the recipe keeps its 0.5
        // line. So a refused save leaves the stored recipe in place.
        Assert.Equal(1L, TestEnvironment.Scalar("SELECT COUNT(*) FROM RestaurantMenuItems"));
        Assert.Equal(0.5m, Assert.Single(RestaurantMenuService.RecipeLines(burger)).Quantity);
    }

    [Fact]
    public void IngredientReceiptAtANewPriceShowsInPriceHistoryWithPercentChange()
    {
        StartRestaurant();
        Contact("Fresh Farms", "Vendor");
        // The ingredient starts with zero on hand, so the first receipt alone sets its average
        // cost.
        var beef = Ingredient("BEEF", "Lb", 6.00, 0);
        PostBill("B-2001", Today.AddDays(-1), "1220", 60.00, "BEEF", 10, 6.00);
        // After the first bill, the receipt context reports 600 as this vendor's last unit cost
        // for the item. The next receipt is compared against that value.
        Assert.Equal(600L, RestaurantPurchasingService.ReceiptContext("BEEF", "Fresh Farms")!.PreviousVendorUnitCostMinor);

        // The second receipt is 10 lb at 6.60 instead of 6.00.
        PostBill("B-2002", Today, "1220", 66.00, "BEEF", 10, 6.60);

        // History comes back newest first. The change is (660 − 600) / 600 = 10%. The new average
        // is (10 × 600 + 10 × 660) / 20 = 630, which is also written to the item's cost. The
        // oldest receipt has no earlier price, so its percent is null.
        var history = RestaurantPurchasingService.PriceHistory("Fresh Farms", "BEEF", 200);
        Assert.Equal(["B-2002", "B-2001"], history.Select(x => x.BillNo));
        Assert.Equal(660L, history[0].UnitCostMinor);
        Assert.Equal(600L, history[0].PreviousVendorUnitCostMinor);
        Assert.Equal(10m, history[0].PriceChangePercent);
        Assert.Equal(630L, history[0].NewAverageCostMinor);
        Assert.Null(history[1].PriceChangePercent);
        Assert.Equal(630L, TestEnvironment.Scalar("SELECT CostMinor FROM ServiceItems WHERE Id=$id", ("$id", beef)));
        Assert.Equal(20d, OnHand(beef));
    }

    [Fact]
    public void WasteAndPhysicalCountAdjustIngredientInventory()
    {
        StartRestaurant();
        var chicken = Ingredient("CHICKEN", "Lb", 4.00, 10);
        var rice = Ingredient("RICE", "Lb", 2.00, 5);

        // Wasting 2 lb at 4.00 lowers stock to 8 and debits 800 to 5060.
        RestaurantInventoryControlService.PostWaste(new RestaurantWasteEntry { BusinessDate = Today, IngredientItemId = chicken, QuantityCountUnits = 2, Reason = "Spoiled" });
        Assert.Equal(8d, OnHand(chicken));
        Assert.Equal(800L, GlMinor("5060", "DebitMinor"));
        Assert.Equal(800L, Assert.Single(RestaurantInventoryControlService.WasteHistory(100)).AmountMinor);
        // Wasting 9 lb when only 8 are on hand is refused, and the stock stays at 8.
        Assert.Throws<InvalidOperationException>(() => RestaurantInventoryControlService.PostWaste(
            new RestaurantWasteEntry { BusinessDate = Today, IngredientItemId = chicken, QuantityCountUnits = 9, Reason = "Spoiled" }));
        Assert.Equal(8d, OnHand(chicken));

        // Chicken counts 0.5 lb short and rice 1 lb over. The two 200 amounts on 6300 and 8040
        // match 0.5 × 400 and 1 × 200.
        RestaurantInventoryControlService.PostPhysicalCount(Today, [
            new RestaurantPhysicalCountInput { IngredientItemId = chicken, CountedCountUnits = 7.5m },
            new RestaurantPhysicalCountInput { IngredientItemId = rice, CountedCountUnits = 6m }], "Month end");

        Assert.Equal(7.5d, OnHand(chicken));
        Assert.Equal(6d, OnHand(rice));
        Assert.Equal(200L, GlMinor("6300", "DebitMinor"));
        Assert.Equal(200L, GlMinor("8040", "CreditMinor"));
        // The net variance is 0 because the shortfall and the overage cancel. The system value is
        // 8 × 400 + 5 × 200 = 4200, taken before the count.
        var count = Assert.Single(RestaurantInventoryControlService.CountHistory(60));
        Assert.Equal(0L, count.VarianceValueMinor);
        Assert.Equal(4200L, count.SystemValueMinor);
    }

    [Fact]
    public void ActualVersusTheoreticalFoodCostCoversThePeriodBetweenTwoCounts()
    {
        StartRestaurant();
        Contact("Fresh Farms", "Vendor");
        var beef = Ingredient("BEEF", "Lb", 6.00, 20);
        var burger = MenuItem("BURGER", 14.00m);
        RestaurantMenuService.SaveRecipe(burger, [new RestaurantRecipeLineEdit { IngredientItemId = beef, Quantity = 0.5m }]);
        // This first count becomes the beginning point. With only one count the report is refused,
        // because it needs an earlier count to start from.
        RestaurantInventoryControlService.PostPhysicalCount(Today.AddDays(-2), [new RestaurantPhysicalCountInput { IngredientItemId = beef, CountedCountUnits = 20 }]);
        var first = Assert.Single(RestaurantFoodCostService.PostedCounts());
        Assert.Throws<InvalidOperationException>(() => RestaurantFoodCostService.BuildActualVsTheoretical(first.CountId));

        // Receiving 10 lb at 6.00 keeps the unit cost at 600, so every quantity below is costed at
        // 600.
        PostBill("B-3001", Today.AddDays(-1), "1220", 60.00, "BEEF", 10, 6.00);
        // The sales mix lists the one menu item. Selling 20 burgers at 0.5 lb each gives the
        // theoretical usage of 10 lb.
        var mix = RestaurantFoodCostService.SalesMix(Today.AddDays(-1)).ToList();
        Assert.Single(mix).QuantitySold = 20;
        RestaurantFoodCostService.SaveSalesMix(Today.AddDays(-1), mix);
        RestaurantInventoryControlService.PostWaste(new RestaurantWasteEntry { BusinessDate = Today.AddDays(-1), IngredientItemId = beef, QuantityCountUnits = 1, Reason = "Dropped / Damaged" });
        RestaurantInventoryControlService.PostPhysicalCount(Today, [new RestaurantPhysicalCountInput { IngredientItemId = beef, CountedCountUnits = 17 }]);

        // Index 0 is the newest count, the ending one. The report finds the earlier count as its
        // beginning, which is why the beginning date is two days back.
        var ending = RestaurantFoodCostService.PostedCounts()[0];
        var report = RestaurantFoodCostService.BuildActualVsTheoretical(ending.CountId);

        Assert.Equal(Today.AddDays(-2), report.BeginningDate);
        var row = Assert.Single(report.Rows);
        // Actual usage is beginning plus purchases less ending: 20 + 10 − 17 = 13.
        Assert.Equal((20m, 10m, 17m, 13m), (row.BeginningPurchaseQty, row.PurchasesPurchaseQty, row.EndingPurchaseQty, row.ActualUsagePurchaseQty));
        Assert.Equal((10m, 1m), (row.TheoreticalUsagePurchaseQty, row.RecordedWastePurchaseQty));
        // Actual cost is 13 × 600 = 7800. The variance is 7800 − 6000 = 1800. Recorded waste
        // explains 600 of it, which leaves 1200 unexplained.
        Assert.Equal((7800L, 6000L, 600L), (report.ActualUsageCostMinor, report.TheoreticalUsageCostMinor, report.RecordedWasteCostMinor));
        Assert.Equal((1800L, 1200L), (report.VarianceCostMinor, report.UnexplainedVarianceCostMinor));
    }

    [Fact]
    public void LaborAndPrimeCostComeFromPostedPayroll()
    {
        StartRestaurant();
        Contact("Fresh Farms", "Vendor");
        var close = Close(Today);
        close.FoodSales = 1000; close.CardTender = 1000;
        RestaurantDailyCloseService.Post(close);
        // A 300.00 bill to 5010 becomes the food and beverage cost.
        PostBill("B-4001", Today, "5010", 300.00);
        PostShiftPayroll(Today, 8, 0);

        // The period runs from the first of the month to today, so it includes the close, the bill
        // and the payroll.
        var snapshot = RestaurantLaborPrimeCostService.Load(new DateTime(Today.Year, Today.Month, 1), Today);

        Assert.Equal(100000L, snapshot.NetSalesMinor);
        Assert.Equal(30000L, snapshot.FoodBeverageCostMinor);
        Assert.Equal(12000L, snapshot.PostedLaborMinor);
        Assert.Equal(12000L, snapshot.ShiftLaborMinor);
        // Prime cost is (30000 + 12000) / 100000 = 42%. Sales per labor hour is 1000 / 8 = 125.
        Assert.Equal(42m, snapshot.PostedPrimeCostPercent);
        Assert.Equal(125m, snapshot.SalesPerLaborHour);
        Assert.Equal(12000L, Assert.Single(snapshot.Roles).LaborMinor);
    }

    [Fact]
    public void AShiftMovedToAnotherDayTakesItsHoursOutOfTheOldDaysTimeEntry()
    {
        StartRestaurant();
        var (employee, role) = Server();
        var shift = RestaurantLaborService.SaveShift(new RestaurantShiftEdit { EmployeeId = employee, WorkDate = Today.AddDays(-1), RoleId = role, RegularHours = 8 });
        // Saving with the same Id moves the shift to today. The total of 8, not 16, shows the old
        // day's time entry lost its hours.
        RestaurantLaborService.SaveShift(new RestaurantShiftEdit { Id = shift, EmployeeId = employee, WorkDate = Today, RoleId = role, RegularHours = 8 });

        Assert.Equal(8.0, Convert.ToDouble(TestEnvironment.Scalar("SELECT SUM(RegularHours) FROM EmployeeTimeEntries WHERE EmployeeId=$e", ("$e", employee))));
    }

    [Fact]
    public void GiftCardsSoldAndRedeemedAndTipsPaidOutThroughPayrollShowInTheLiabilityControls()
    {
        StartRestaurant();
        var close = Close(Today);
        // The close balances: food 500 + tips 40 + gift cards sold 100 = 640 = card 610 + redeemed
        // 30.
        close.FoodSales = 500; close.CardTips = 40; close.GiftCardsSold = 100; close.GiftCardsRedeemed = 30; close.CardTender = 610;
        RestaurantDailyCloseService.Post(close);
        // Paying the 40 of card tips through payroll clears the tips collected at the close.
        PostShiftPayroll(Today, 6, 40);

        var snapshot = RestaurantLiabilityControlService.Load(Today, Today);

        // The gift card balance is sold less redeemed, 10000 − 3000 = 7000. The tips balance is
        // collected less paid, 4000 − 4000 = 0.
        Assert.Equal((10000L, 3000L, 7000L), (snapshot.GiftCardSoldMinor, snapshot.GiftCardRedeemedMinor, snapshot.GiftCardGlBalanceMinor));
        Assert.Equal((4000L, 4000L, 0L), (snapshot.CardTipsCollectedMinor, snapshot.EmployerTipsPaidMinor, snapshot.TipsGlBalanceMinor));
        Assert.StartsWith("CLEARED", snapshot.TipStatus);
        Assert.Equal(6, RestaurantLiabilityControlService.Activity(snapshot).Count);
    }

    [Fact]
    public void AReversedDailyCloseLeavesTheGiftCardLiabilityAndDeliveryClearingAtTheirBalance()
    {
        StartRestaurant();
        var yesterday = Close(Today.AddDays(-1));
        // This close has gift card sales and delivery tender only, and is reversed before today's
        // close is posted.
        yesterday.GiftCardsSold = 80; yesterday.DeliverySales = 20; yesterday.CardTender = 80; yesterday.DeliveryAppTender = 20;
        RestaurantDailyCloseService.Post(yesterday);
        // The reversal is dated today, inside the window that the balances below are read for.
        RestaurantDailyCloseService.Reverse(Assert.Single(RestaurantDailyCloseService.History(60)).Id, Today);
        var close = Close(Today);
        close.FoodSales = 50; close.GiftCardsSold = 100; close.GiftCardsRedeemed = 50; close.CardTender = 100;
        RestaurantDailyCloseService.Post(close);

        // 5000 is today's 100 sold less 50 redeemed. Neither the reversed day's 80 nor its
        // reversal shows, and delivery clearing stays 0 because today had no delivery tender.
        Assert.Equal(5000L, RestaurantLiabilityControlService.Load(Today, Today).GiftCardGlBalanceMinor);
        Assert.Equal(0L, RestaurantDeliverySettlementService.LoadReconciliation(Today, Today).ClearingBalanceMinor);
    }

    [Fact]
    public void DeliveryAppSettlementIsReconciledWithItsFee()
    {
        StartRestaurant();
        var close = Close(Today);
        close.FoodSales = 300; close.DeliverySales = 200; close.CardTender = 300; close.DeliveryAppTender = 200;
        RestaurantDailyCloseService.Post(close);

        var edit = RestaurantDeliverySettlementService.DefaultEdit();
        // The gross settlement is taken from the delivery tender posted by the close, converted
        // back from 20000 minor units to 200.
        edit.GrossSettlement = MoneyMath.FromMinor(RestaurantDeliverySettlementService.PostedDeliveryTenderForPeriod(Today, Today));
        // The fee and deposit add to the gross, 30 + 170 = 200, so the clearing account reaches 0
        // and the status is RECONCILED.
        edit.CommissionFees = 30; edit.ActualDeposit = 170;
        var id = RestaurantDeliverySettlementService.Post(edit);

        var recon = RestaurantDeliverySettlementService.LoadReconciliation(Today, Today);
        Assert.Equal((20000L, 20000L, 17000L, 3000L, 0L), (recon.PostedDeliveryTenderMinor, recon.PostedSettlementGrossMinor,
            recon.PostedActualDepositsMinor, recon.PostedFeesMinor, recon.ClearingBalanceMinor));
        Assert.Equal("RECONCILED", recon.Status);
        Assert.Equal(3000L, GlMinor("5050", "DebitMinor"));
        Assert.Equal("Posted", Assert.Single(RestaurantDeliverySettlementService.History(100)).Status);
        // Posting again under the id of a settlement already posted is refused. Only one
        // settlement journal entry exists afterwards.
        edit.Id = id;
        Assert.Throws<InvalidOperationException>(() => RestaurantDeliverySettlementService.Post(edit));
        Assert.Equal(1L, TestEnvironment.Scalar("SELECT COUNT(*) FROM JournalEntries WHERE Source='Restaurant Delivery Settlement'"));
    }

    [Fact]
    public void CateringOrderIsQuotedDepositedInvoicedAndTheDepositApplied()
    {
        StartRestaurant();
        Contact("Rivera Wedding", "Customer");
        var eventId = RestaurantCateringService.SaveEvent(new RestaurantCateringEventEdit
        {
            EventName = "Rivera reception", Customer = "Rivera Wedding", EventDate = Today.AddDays(20), GuestCount = 80,
            ExpectedSales = 2000, EstimatedFoodCost = 600, EstimatedLaborCost = 400
        });
        // Builds a quote or invoice with one 2000 line to 4030. For the invoice, the last-but-one
        // argument carries the quote id, which links the invoice to its quote.
        SalesDocumentMutationRequest Document(string type, string number, string sourceQuote) => new(null!, type, number, Today, Today.AddDays(30),
            "Rivera Wedding", "", "", "Net 30", "", "", "", "", Today, Today, "", "", 0, "Catering event: Rivera reception", 0,
            [new InvoiceLineRow { LineNo = 1, ItemCode = "CATER", Description = "Catering - Rivera reception", Qty = 1, Rate = 2000, RevenueGL = "4030" }], sourceQuote, "");
        var quote = SalesMutationService.SaveSalesDocumentDraft(Document("Quote", "Q-1001", ""));
        RestaurantCateringService.LinkQuote(eventId, quote.Id);
        RestaurantCateringService.RecordDeposit(eventId, Today, 500m, "1010");
        // A second deposit for the same event is refused.
        Assert.Throws<InvalidOperationException>(() => RestaurantCateringService.RecordDeposit(eventId, Today, 500m, "1010"));

        var invoice = SalesMutationService.PostInvoice(Document("Invoice", "INV-1001", quote.Id));
        RestaurantCateringService.LinkFinalInvoice(eventId, invoice.Id);
        // Applying the deposit needs the final invoice already linked by the line above.
        RestaurantCateringService.ApplyDepositToFinalInvoice(eventId, Today);

        var row = RestaurantCateringService.Get(eventId)!;
        Assert.Equal("Invoiced", row.Status);
        // The deposit of 500 is applied in full, so 500 of the 2000 invoice counts as paid and
        // 1500 remains.
        Assert.Equal((50000L, 50000L, 200000L, 50000L), (row.DepositReceivedMinor, row.DepositAppliedMinor, row.InvoiceAmountMinor, row.PaidAmountMinor));
        Assert.Equal(1500m, row.InvoiceBalance);
        // Applying the deposit fully offsets the deposit liability in 2540. Receivables in 1100
        // are left at 2000 − 500 = 1500.
        Assert.Equal(0L, GlMinor("2540", "CreditMinor") - GlMinor("2540", "DebitMinor"));
        Assert.Equal(150000L, GlMinor("1100", "DebitMinor") - GlMinor("1100", "CreditMinor"));
    }

    [Fact]
    public void DailyClosePostsTheDaysSalesAndRefusesASecondCloseOfTheSameDay()
    {
        StartRestaurant();
        var close = Close(Today);
        // Net sales are food 1000 + beverage 200 − discounts 50 = 1150. The cash count is 5 short
        // of beginning 200 + cash 400, so over/short is −500 minor. Ending cash is 595 − 400
        // deposited = 195.
        close.FoodSales = 1000; close.BeverageSales = 200; close.DiscountsComps = 50; close.SalesTax = 92; close.CardTips = 120;
        close.GiftCardsSold = 100; close.CashTender = 400; close.CardTender = 912; close.GiftCardsRedeemed = 150;
        close.BeginningCash = 200; close.ActualCashCount = 595; close.DepositAmount = 400;
        var lines = RestaurantDailyCloseService.BuildPostingLines(close);
        // The sales side balances at 1512: food, beverage, tax, tips and gift cards sold against
        // cash, card, redeemed and discounts. The extra 405 on each side matches the 400 deposit
        // plus the 5 shortage.
        Assert.Equal((191700L, 191700L), (lines.Sum(x => x.DebitMinor), lines.Sum(x => x.CreditMinor)));

        RestaurantDailyCloseService.Post(close);

        var row = Assert.Single(RestaurantDailyCloseService.History(60));
        Assert.Equal(("Posted", 115000L, -500L, 19500L), (row.Status, row.NetSalesMinor, row.CashOverShortMinor, row.EndingCashMinor));
        Assert.Equal(115000L, RestaurantDailyFlashService.LoadPeriod(Today, Today).NetSalesMinor);
        // Only food sales reach 4010. The 200 of beverage sales is not in this total.
        Assert.Equal(100000L, GlMinor("4010", "CreditMinor"));
        Assert.Equal(TestEnvironment.Scalar("SELECT SUM(DebitMinor) FROM JournalLines"), TestEnvironment.Scalar("SELECT SUM(CreditMinor) FROM JournalLines"));
        var again = Close(Today);
        again.FoodSales = 10; again.CashTender = 10;
        // A second close for the same day is refused. So is saving the posted close back to draft,
        // and only one close journal entry exists.
        Assert.Throws<InvalidOperationException>(() => RestaurantDailyCloseService.Post(again));
        Assert.Throws<InvalidOperationException>(() => RestaurantDailyCloseService.SaveDraft(close));
        Assert.Equal(1L, TestEnvironment.Scalar("SELECT COUNT(*) FROM JournalEntries WHERE Source='Restaurant Daily Close'"));

        var unbalanced = Close(Today.AddDays(-1));
        unbalanced.FoodSales = 100; unbalanced.CashTender = 90;
        // Food 100 against cash 90 does not balance and is refused, so nothing is added to the
        // history.
        Assert.Throws<InvalidOperationException>(() => RestaurantDailyCloseService.Post(unbalanced));
        Assert.Single(RestaurantDailyCloseService.History(60));
    }

    [Fact]
    public void ACloseSavedUnderABuddhistCalendarCultureIsLoadedAndReportedForItsDay()
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // The Thai culture's default calendar is Buddhist, so its year differs from the Gregorian
        // year. This checks that saved close dates still load and report under the right day.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("th-TH");
        try
        {
            StartRestaurant();
            var close = Close(Today);
            close.FoodSales = 100; close.DeliveryAppTender = 100; close.Notes = "Patio closed";
            RestaurantDailyCloseService.SaveDraft(close);
            Assert.Equal("Patio closed", RestaurantDailyCloseService.Load(Today).Notes);

            RestaurantDailyCloseService.Post(RestaurantDailyCloseService.Load(Today));
            Assert.Equal(Today, Assert.Single(RestaurantDailyCloseService.History(60)).BusinessDate);
            Assert.Equal(10000L, RestaurantDeliverySettlementService.PostedDeliveryTenderForPeriod(Today, Today));
            // Finding the 10000 of delivery tender and one flash row for today shows the saved
            // date is matched under this culture too.
            Assert.Equal(1, RestaurantReportsService.Build("Daily Flash / Sales", Today, Today).Rows.Count);
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void RestaurantReportsShowPostedSalesAndWaste()
    {
        StartRestaurant();
        var close = Close(Today);
        close.FoodSales = 250; close.CardTender = 250;
        RestaurantDailyCloseService.Post(close);
        var chicken = Ingredient("CHICKEN", "Lb", 4.00, 10);
        // Wasting 2 lb at 4.00 gives the 8.00 of recorded waste that the report rows show.
        RestaurantInventoryControlService.PostWaste(new RestaurantWasteEntry { BusinessDate = Today, IngredientItemId = chicken, QuantityCountUnits = 2, Reason = "Expired" });

        Assert.Equal(1, RestaurantReportsService.Build("Daily Flash / Sales", Today, Today).Rows.Count);
        // The labor report's rows pair a label in column 0 with a value already formatted as text
        // in column 1.
        var labor = RestaurantReportsService.Build("Labor / Prime Cost", Today, Today).Rows.Cast<System.Data.DataRow>()
            .ToDictionary(x => (string)x[0], x => (string)x[1]);
        // The expected text is formatted with the current culture's currency pattern, so the check
        // does not depend on the machine's culture. COGS is 0 because no vendor bill was posted.
        Assert.Equal(8m.ToString("C2"), labor["Recorded Waste / Food Loss"]);
        Assert.Equal(0m.ToString("C2"), labor["Posted Food / Beverage COGS"]);
        var waste = Assert.Single(RestaurantReportsService.Build("Waste & Spoilage", Today, Today).Rows.Cast<System.Data.DataRow>());
        Assert.Equal(8m.ToString("C2"), waste[3]);
        // Builds every named report over a 32-day range and requires each to return a result.
        foreach (var name in RestaurantReportsService.ReportNames)
            Assert.NotNull(RestaurantReportsService.Build(name, Today.AddDays(-31), Today));
    }
}
