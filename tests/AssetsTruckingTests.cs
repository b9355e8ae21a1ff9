using IxvoLor.App.Data;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Tests;

/// <summary>Jobs 19 and 25: assets and depreciation, loans, automatic loan posting, asset profitability, trucking.</summary>
public class AssetsTruckingTests
{
    static string SaveTruck(string assetNo)
    {
        MasterDataMutationService.SaveAsset(new AssetSaveRequest("", assetNo, "Tractor 2020", "Vehicle", new DateTime(2026, 1, 1), 12000m, "Purchase", "2020",
            new DateTime(2026, 1, 1), "Dealer", "VIN123", 0m, 0m, 12, "1300", "1310", "6140", "Active", ""));
        return (string)TestEnvironment.Scalar("SELECT Id FROM Assets WHERE AssetNo=$n", ("$n", assetNo))!;
    }

    [Fact]
    public void AssetMonthOfDepreciationPostsOnceAndIsRefusedTheSecondTime()
    {
        TestEnvironment.Start();
        var assetId = SaveTruck("T-1");
        var row = new DepreciationPreviewRow { AssetId = assetId, AssetNo = "T-1", Description = "Tractor 2020", PeriodEndValue = new DateTime(2026, 1, 31), Amount = 1000m, AccumDepGL = "1310", DepExpenseGL = "6140" };

        var result = LedgerMutationService.PostDepreciation(new DepreciationPostingRequest([row]));

        Assert.Equal(1, result.Count);
        Assert.Equal(100000L, TestEnvironment.Scalar("SELECT SUM(DebitMinor) FROM JournalLines WHERE GL='6140'"));
        Assert.Equal(100000L, TestEnvironment.Scalar("SELECT SUM(CreditMinor) FROM JournalLines WHERE GL='1310'"));
        Assert.Equal(1L, Convert.ToInt64(ViewReadQueryService.Scalar("DepreciationPostWindow.xaml.S02", ("$id", assetId), ("$p", "2026-01-31"))));
        Assert.ThrowsAny<Exception>(() => LedgerMutationService.PostDepreciation(new DepreciationPostingRequest([row])));
        Assert.Equal(100000L, TestEnvironment.Scalar("SELECT SUM(DebitMinor) FROM JournalLines WHERE GL='6140'"));
    }

    [Fact]
    public void LoanPaymentSplitsPrincipalAndInterestAndDuePaymentsPostAutomatically()
    {
        TestEnvironment.Start();
        var first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-2);
        MasterDataMutationService.SaveDebt(new DebtSaveRequest("", null, "First Bank", "L-1", 12000m, 6m, 24, 600m, first, 0m, "2200", "1010", "Active", "", false, 1));
        var debtId = (string)TestEnvironment.Scalar("SELECT Id FROM Debts WHERE Lender='First Bank'")!;

        // LoanPaymentWindow: one month of simple interest on the balance, the rest is principal.
        var result = LedgerMutationService.PostLoanPayment(new LoanPaymentPostRequest(debtId, first, "CHK-1", 600m, 60m, "1010"));
        Assert.Equal(540m, result.Principal);
        Assert.Equal(54000L, TestEnvironment.Scalar("SELECT DebitMinor FROM JournalLines WHERE GL='2200'"));
        Assert.Equal(6000L, TestEnvironment.Scalar("SELECT DebitMinor FROM JournalLines WHERE GL='7010'"));
        Assert.Equal(60000L, TestEnvironment.Scalar("SELECT CreditMinor FROM JournalLines WHERE GL='1010'"));

        // With AutoPost on, the payments due since then post at sign-in, once.
        MasterDataMutationService.SaveDebt(new DebtSaveRequest(debtId, null, "First Bank", "L-1", 12000m, 6m, 24, 600m, first, 0m, "2200", "1010", "Active", "", true, 1));
        Assert.Equal(2, LoanAutoPostService.PostDuePayments(null));
        Assert.Equal(0, LoanAutoPostService.PostDuePayments(null));
        Assert.Equal(3L, TestEnvironment.Scalar("SELECT COUNT(*) FROM DebtPayments WHERE DebtId=$id", ("$id", debtId)));
    }

    [Fact]
    public void LoadIsDispatchedDeliveredAndInvoicedWithItsDocumentsAndTruckProfitability()
    {
        TestEnvironment.Start();
        CompanyManagerService.CreateCompany("Haul Co", BusinessProfileService.TruckingBusiness);
        var truckAsset = SaveTruck("T-7");
        var tractor = TruckingCarrierService.SaveEquipment(new TruckingEquipmentRow { AssetId = truckAsset });
        var trailer = TruckingCarrierService.SaveEquipment(new TruckingEquipmentRow { UnitNo = "TR-2", EquipmentType = "Trailer" });
        var driverId = EmployeeCenterService.Save(new EmployeeDetail { FirstName = "Dana", LastName = "Road", Status = "Active", EmploymentType = "Full-Time", WorkState = "IL" });
        TruckingDriverProfileService.Save(new TruckingDriverProfileRow { PersonId = driverId, DriverType = "Employee Driver", QualificationStatus = "Qualified",
            LicenseExpires = DateTime.Today.AddYears(1).ToString("yyyy-MM-dd"), MedicalExpires = DateTime.Today.AddYears(1).ToString("yyyy-MM-dd") });
        Database.Scalar("INSERT INTO Contacts(Id,Name,Type) VALUES('k1','Grain Co-op','Customer')");

        var load = new TruckingLoadModel { Customer = "Grain Co-op", CustomerPO = "PO-55", Pickup = "Elevator A", Delivery = "Mill B", LoadedMiles = 300,
            PickupAt = DateTime.Today, DeliveryAt = DateTime.Today.AddHours(6), FlatPrice = 1500, Status = "Dispatched",
            DriverEmployeeId = driverId, TractorEquipmentId = tractor, TrailerEquipmentId = trailer };
        var id = TruckingCarrierService.SaveLoad(load, [new TruckingCostRow { Category = "Fuel", Description = "Diesel", EstimatedAmount = 400 }], []);
        Assert.Equal("Dana Road", TruckingCarrierService.GetLoad(id)!.DriverName);

        // A trailer record can never stand in as the power unit.
        var wrong = TruckingCarrierService.GetLoad(id)!;
        wrong.TractorEquipmentId = trailer;
        Assert.Throws<InvalidOperationException>(() => TruckingCarrierService.SaveLoad(wrong, TruckingCarrierService.Costs(id), []));

        var delivered = TruckingCarrierService.GetLoad(id)!;
        delivered.Status = "Delivered";
        TruckingCarrierService.SaveLoad(delivered, TruckingCarrierService.Costs(id), TruckingCarrierService.Charges(id));
        Assert.Throws<InvalidOperationException>(() => TruckingCarrierService.CreateInvoiceDraft(id));
        foreach (var type in new[] { "BOL", "POD" })
        {
            var file = Path.Combine(TestEnvironment.Root, type + ".pdf");
            File.WriteAllText(file, "%PDF-1.4 " + type);
            TruckingDocumentService.Attach(id, type, file);
        }
        Assert.Equal(2, TruckingDocumentService.List(id).Count);

        var invoiceId = TruckingCarrierService.CreateInvoiceDraft(id);
        Assert.Equal(150000L, TestEnvironment.Scalar("SELECT AmountMinor FROM Invoices WHERE Id=$id", ("$id", invoiceId)));
        Assert.Equal("Invoice Draft", TruckingCarrierService.GetLoad(id)!.Status);
        Assert.True(File.Exists(TruckingDocumentService.OpenPath(id, "POD")));

        // Sales / A/R opens the draft and posts it as the invoice editor does.
        var number = (string)TestEnvironment.Scalar("SELECT InvoiceNo FROM Invoices WHERE Id=$id", ("$id", invoiceId))!;
        var job = TruckingCarrierService.GetLoad(id)!.JobNo;
        var line = new InvoiceLineRow { LineNo = 1, ItemCode = "FREIGHT", Description = "Freight", Qty = 1, Unit = "Load", Rate = 1500, RevenueGL = (string)TestEnvironment.Scalar("SELECT RevenueGL FROM InvoiceLines WHERE InvoiceId=$id", ("$id", invoiceId))! };
        SalesMutationService.PostInvoice(new SalesDocumentMutationRequest(invoiceId, "Invoice", number, DateTime.Today, DateTime.Today.AddDays(30), "Grain Co-op", job, "PO-55", "Net 30",
            "Elevator A", "Mill B", "Dana Road", "T-7", DateTime.Today, DateTime.Today, "", "", 300, "", 0, [line], "", ""));
        Assert.Equal("Invoiced", TruckingCarrierService.GetLoad(id)!.Status);

        var truck = AssetProfitabilityService.Build(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1), [truckAsset]).Single();
        Assert.Equal(150000L, truck.RevenueMinor);
        Assert.Equal(1, truck.JobCount);
        Assert.Equal(300, truck.TotalMiles);
    }
}
