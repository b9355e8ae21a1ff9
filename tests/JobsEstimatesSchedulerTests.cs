/*
 * Drives jobs, job expenses, change orders, progress billing, estimates, schedule-of-values
 * import, janitorial pricing and scheduling through the same service calls and requests the
 * screens build, each test on a fresh company from StartCompany. The tests check results in three
 * ways: raw SQL through the L, D and S helpers, named view queries through ViewReadQueryService,
 * and journal sums through Lines. Money is asserted in minor units, where 250.00 is stored as
 * 25000. Within each test the order matters: later steps read what earlier postings wrote, and
 * locks are checked only after the action that sets them.
 */
using IxvoLor.App.Data;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Tests;

/// <summary>
/// Jobs, estimates and the scheduler: each test drives the service calls the screens make
/// (JobsView, JobExpenseWindow, ProjectCostWindow, ChangeOrderEditorWindow, ProgressBillingWindow,
/// ConstructionEstimatorWindow and its cost builders, SovImportReviewWindow, EstimatorView,
/// JanitorialEstimatorWindow, SchedulerView, ScheduleEntryWindow) on a new company.
/// </summary>
public class JobsEstimatesSchedulerTests
{
    // ---- helpers: the requests the screens build ----

    private static void StartCompany(string businessType)
    {
        // The environment has to start before a company exists, because every later call works
        // against the company created here.
        TestEnvironment.Start();
        CompanyManagerService.CreateCompany("Test Books", businessType);
    }

    /// <summary>
    /// Every test adds its customer before saving a job or invoice that names it.
    /// </summary>
    private static void AddCustomer(string name) =>
        MasterDataMutationService.SaveContact(new ContactSaveRequest(null!, name, "Customer", "Pat", "", "", "Net 30", false, 0), "AR");

    /// <summary>The request JobsView.Save_Click builds.</summary>
    private static JobSaveResult SaveJob(string? id, string jobNo, string customer, string status = "Open") =>
        OperationsMutationService.SaveJob(new JobSaveRequest(id, jobNo, DateTime.Today, DateTime.Today, customer, 0, "PO-1",
            "12 Main St", "", "", "", "", "", status, BusinessProfileService.UsesProjectCosting, BusinessProfileService.IsLandscapingTrade));

    /// <summary>
    /// Only an active line counts, and S turns a missing row into an empty string rather than null.
    /// </summary>
    private static string CostLine(string jobNo, string category) =>
        S("SELECT Id FROM JobCostLines WHERE JobNo=$j AND Category=$c AND Active=1", ("$j", jobNo), ("$c", category));

    /// <summary>
    /// By default this builds a Labor expense that debits GL 5010 and is paid from 1010. Tests
    /// change individual fields with a `with` expression.
    /// </summary>
    private static JobExpensePostingData Expense(string jobNo, string customer, double amount, string costLineId, string type = "Labor", string gl = "5010") =>
        new(jobNo, customer, DateTime.Today, type, amount, "Crew Co", "1010", gl, type + " for " + jobNo, costLineId, "");

    /// <summary>What InvoiceEditorWindow.BuildMutationRequest sends for a new invoice on a job.</summary>
    private static SalesDocumentMutationRequest Invoice(string customer, string jobNo, IReadOnlyList<InvoiceLineRow> lines, string notes) =>
        new(null!, "Invoice", SettingsService.Get("NextInvoiceNumber", "1001"), DateTime.Today, DateTime.Today.AddDays(30), customer, jobNo,
            "", "Net 30", "", "", "", "", null, null, "", "", 0, notes, 0, lines, "", "");

    /// <summary>ProgressBillingWindow: bill every line through one percentage, then CreateInvoice_Click's lines.</summary>
    private static List<InvoiceLineRow> ProgressLines(string jobNo, double percent)
    {
        // The snapshot is read first and passed in, so the billing lines reflect what has already
        // been posted for the job.
        var rows = ConstructionBillingService.GetBillingLines(jobNo, ConstructionBillingService.GetSnapshot(jobNo));
        // One percentage goes on every row, so each row's CurrentInvoice becomes that share of its
        // scheduled value less what was billed before.
        foreach (var row in rows) row.BillThroughPercent = percent;
        // Invoice line numbers start at 1 and count only the rows that are kept.
        var no = 1;
        // Rows whose current amount is 0.004 or less would round to zero at two decimals, so they
        // are dropped. Each remaining row keeps its CostLineId, which ties the invoice back to the
        // SOV line.
        return rows.Where(x => x.CurrentInvoice > 0.004).Select(row => new InvoiceLineRow
        {
            LineNo = no++, ItemCode = "PROGRESS", Description = $"{row.Category} — progress billing through {row.BillThroughPercent:0.##}%",
            Qty = 1, Unit = "Each", Rate = row.CurrentInvoice, RevenueGL = ConstructionBillingService.RevenueGlFor(row.Category), CostLineId = row.CostLineId
        }).ToList();
    }

    /// <summary>
    /// L, D and V turn a null scalar into zero, so a query that finds no row reads as 0 instead of
    /// throwing.
    /// </summary>
    private static long L(string sql, params (string, object?)[] args) => Convert.ToInt64(TestEnvironment.Scalar(sql, args) ?? 0L);
    private static double D(string sql, params (string, object?)[] args) => Convert.ToDouble(TestEnvironment.Scalar(sql, args) ?? 0d);
    private static double V(string key, params (string, object?)[] args) => Convert.ToDouble(ViewReadQueryService.Scalar(key, args) ?? 0d);
    /// <summary>
    /// S turns null into an empty string, which lets tests assert "" for a missing value.
    /// </summary>
    private static string S(string sql, params (string, object?)[] args) => TestEnvironment.Scalar(sql, args)?.ToString() ?? "";

    /// <summary>
    /// Sums debits and credits separately for one entry and GL. COALESCE makes an absent GL read as
    /// (0, 0).
    /// </summary>
    private static (long Debit, long Credit) Lines(string entryId, string gl) =>
        (L("SELECT COALESCE(SUM(DebitMinor),0) FROM JournalLines WHERE EntryId=$e AND GL=$g", ("$e", entryId), ("$g", gl)),
         L("SELECT COALESCE(SUM(CreditMinor),0) FROM JournalLines WHERE EntryId=$e AND GL=$g", ("$e", entryId), ("$g", gl)));

    // ---- jobs ----

    [Fact]
    public void JobIsCreatedAndItsExpenseIsPostedToTheLedgerThenCorrected()
    {
        StartCompany(BusinessProfileService.ConstructionBusiness);
        AddCustomer("Oak Homes");

        // JobsView normalises the typed number and seeds the three-line cost schedule.
        var job = SaveJob(null, "1005", "Oak Homes");
        // The typed "1005" is stored as "J-1005". Later lookups must use the stored form.
        Assert.Equal("J-1005", job.JobNo);
        Assert.Equal("Oak Homes", S("SELECT Customer FROM Jobs WHERE Id=$id", ("$id", job.Id)));
        // A new construction job gets three active cost lines, which are read back later as Labor,
        // Materials and Equipment.
        Assert.Equal(3L, L("SELECT COUNT(*) FROM JobCostLines WHERE JobNo='J-1005' AND Active=1"));
        // A saved job number is locked.
        Assert.Throws<InvalidOperationException>(() => SaveJob(job.Id, "J-2000", "Oak Homes"));

        var labor = CostLine("J-1005", "Labor");
        // Post returns the expense id, and the journal entry is found through
        // JobExpenses.JournalEntryId.
        var expenseId = JobExpensePostingService.Post(Expense("J-1005", "Oak Homes", 250, labor));
        var entryId = S("SELECT JournalEntryId FROM JobExpenses WHERE Id=$id", ("$id", expenseId));
        Assert.Equal("Posted", S("SELECT Status FROM JournalEntries WHERE Id=$e AND Job='J-1005'", ("$e", entryId)));
        // The 250.00 expense is debited to the expense GL as 25000 minor and credited to the
        // paid-with GL 1010.
        Assert.Equal((25000L, 0L), Lines(entryId, "5010"));
        Assert.Equal((0L, 25000L), Lines(entryId, "1010"));
        // An expense paid from its own expense account would cancel itself out.
        Assert.Throws<InvalidOperationException>(() => JobExpensePostingService.Post(Expense("J-1005", "Oak Homes", 10, labor) with { PaidWithGl = "5010" }));

        // The correction keeps the original, reverses its entry and posts the replacement.
        var corrected = JobExpensePostingService.Correct(expenseId, Expense("J-1005", "Oak Homes", 275, labor), "Wrong hours");
        // The original row stays in place, marked Corrected, and points to its replacement.
        Assert.Equal("Corrected", S("SELECT Status FROM JobExpenses WHERE Id=$id", ("$id", expenseId)));
        Assert.Equal(corrected.ReplacementExpenseId, S("SELECT ReplacementExpenseId FROM JobExpenses WHERE Id=$id", ("$id", expenseId)));
        // The reversal credits 5010 with exactly the original 25000.
        Assert.Equal((0L, 25000L), Lines(corrected.ReversalEntryId, "5010"));
        Assert.Equal((27500L, 0L), Lines(corrected.ReplacementEntryId!, "5010"));
        // Across every entry on the job, 5010 nets to 25000 − 25000 + 27500 = 27500, which leaves
        // only the replacement amount.
        Assert.Equal(27500L, L(@"SELECT SUM(jl.DebitMinor-jl.CreditMinor) FROM JournalLines jl JOIN JournalEntries je ON je.Id=jl.EntryId
WHERE je.Job='J-1005' AND jl.GL='5010'"));
        // The job's expense list shows the replacement only.
        using (var q = ViewReadQueryService.Create("JobsView.xaml.Q04"))
        {
            // Column 0 is the expense id and column 6 the amount. The second Read must fail, which
            // proves the corrected original is left out.
            q.Parameters.AddWithValue("$j", "J-1005");
            using var r = q.ExecuteReader();
            Assert.True(r.Read());
            Assert.Equal(corrected.ReplacementExpenseId, r.GetString(0));
            Assert.Equal(275, r.GetDouble(6), 2);
            Assert.False(r.Read());
        }
        // History is corrected once; a second correction or a void of the original is refused.
        Assert.Throws<InvalidOperationException>(() => JobExpensePostingService.Correct(expenseId, Expense("J-1005", "Oak Homes", 300, labor), "Again"));
        // Void is refused as well, because the original has already been corrected.
        Assert.Throws<InvalidOperationException>(() => JobExpensePostingService.Void(expenseId, "Mistake"));
        // A correction cannot move posted history to another job.
        SaveJob(null, "J-1006", "Oak Homes");
        // The replacement is itself open to correction, but moving it to J-1006 is refused.
        Assert.Throws<InvalidOperationException>(() => JobExpensePostingService.Correct(corrected.ReplacementExpenseId!, Expense("J-1006", "Oak Homes", 275, ""), "Wrong job"));
    }

    [Fact]
    public void ChangeOrderRaisesTheContractAndProgressBillingInvoicesAPercentOfTheSchedule()
    {
        StartCompany(BusinessProfileService.ConstructionBusiness);
        AddCustomer("Oak Homes");
        var job = SaveJob(null, "J-1100", "Oak Homes").JobNo;

        // ProjectCostWindow.SaveProject_Click: contract and the SOV built on the default lines.
        var lines = new List<JobCostLineRow>();
        // The rows come back in line order, which is why lines[0] is Labor and lines[1] is
        // Materials below.
        using (var q = ViewReadQueryService.Create("ProjectCostWindow.xaml.Q02"))
        {
            q.Parameters.AddWithValue("$job", job);
            using var r = q.ExecuteReader();
            while (r.Read()) lines.Add(new JobCostLineRow { Id = r.GetString(0), LineNo = r.GetInt32(1), Category = r.GetString(2) });
        }
        Assert.Equal(["Labor", "Materials", "Equipment"], lines.Select(x => x.Category));
        (lines[0].OriginalBudget, lines[0].ScheduledValue) = (4000, 6000);
        (lines[1].OriginalBudget, lines[1].ScheduledValue) = (2500, 4000);
        // The contract is 10000, and the SOV totals 6000 + 4000 + 0 = 10000.
        ProjectCostingService.SaveProject(job, 10000, 0, lines, []);
        // A negative contract is refused.
        Assert.Throws<InvalidOperationException>(() => ProjectCostingService.SaveProject(job, -1, 0, lines, []));

        // ChangeOrderEditorWindow: CO-001 approved for +2,000 contract and +1,200 labor cost.
        var coLines = new List<ChangeOrderLineEditRow> { new() { CostLineId = lines[0].Id, Category = "Labor", CostAdjustment = 1200 } };
        var coId = OperationsMutationService.SaveChangeOrder(new ChangeOrderSaveRequest(null, job, "CO-001", DateTime.Today, "Add deck",
            2000, "Approved", DateTime.Today, "", coLines));
        // The revised contract is 10000 + 2000 from the approved change order = 12000.
        Assert.Equal(12000, V("JobsView.xaml.S02", ("$job", job)), 2);
        // The estimated cost is 4000 + 2500 + 0 budget plus the 1200 labor adjustment = 7700.
        Assert.Equal(7700, V("JobsView.xaml.S03", ("$job", job)), 2);
        // An approved change order is locked.
        Assert.Throws<InvalidOperationException>(() => OperationsMutationService.SaveChangeOrder(new ChangeOrderSaveRequest(coId, job, "CO-001",
            DateTime.Today, "Add deck", 5000, "Approved", DateTime.Today, "", coLines)));

        // ProgressBillingWindow offers the SOV lines plus the unscheduled change-order value.
        var snapshot = ConstructionBillingService.GetSnapshot(job);
        // The snapshot agrees with the revised contract of 12000.
        Assert.Equal(12000, snapshot.RevisedContract, 2);
        var rows = ConstructionBillingService.GetBillingLines(job, snapshot);
        // The third row's 2000 is the change-order value that sits on no SOV line: 12000 − 10000.
        Assert.Equal([6000d, 4000d, 2000d], rows.Select(x => x.ScheduledValue));

        // Billing 50% invoices half of each line and posts through A/R.
        var invoice = SalesMutationService.PostInvoice(Invoice("Oak Homes", job, ProgressLines(job, 50), $"Progress billing for Job {job}."));
        // At 50%, 3000 + 2000 + 1000 = 6000 is invoiced, stored as 600000 minor.
        Assert.Equal(600000L, L("SELECT AmountMinor FROM Invoices WHERE Id=$id", ("$id", invoice.Id)));
        var after = ConstructionBillingService.GetSnapshot(job);
        Assert.Equal(6000, after.PostedBilled, 2);
        Assert.Equal(50, after.BilledPercent, 2);
        // Each row now shows half of its scheduled value as previously billed.
        Assert.Equal([3000d, 2000d, 1000d], ConstructionBillingService.GetBillingLines(job, after).Select(x => x.PreviouslyBilled));
        // The contract cap refuses an invoice that would bill past the revised contract.
        Assert.Throws<InvalidOperationException>(() => SalesMutationService.PostInvoice(Invoice("Oak Homes", job,
            [new InvoiceLineRow { LineNo = 1, ItemCode = "PROGRESS", Description = "Overbill", Qty = 1, Unit = "Each", Rate = 6000.01,
                RevenueGL = ConstructionBillingService.RevenueGlFor("Labor"), CostLineId = lines[0].Id }], $"Progress billing for Job {job}.")));

        // Project cost and profitability from the postings: a labor expense and the invoice.
        JobExpensePostingService.Post(Expense(job, "Oak Homes", 1500, lines[0].Id));
        // Reading the query again after the expense posting shows the labor line's updated actual
        // cost.
        using (var q = ViewReadQueryService.Create("ProjectCostWindow.xaml.Q02"))
        {
            q.Parameters.AddWithValue("$job", job);
            using var r = q.ExecuteReader();
            Assert.True(r.Read());
            // Columns 4–8 of the labor row: budget 4000, change-order adjustment 1200, scheduled
            // 6000, actual 1500 from the expense, and billed 3000 from the 50% invoice.
            Assert.Equal((4000d, 1200d, 6000d, 1500d, 3000d), (r.GetDouble(4), r.GetDouble(5), r.GetDouble(6), r.GetDouble(7), r.GetDouble(8)));
        }
        // The job total cost is the single 1500 labor expense.
        Assert.Equal(1500, V("JobsView.xaml.S04", ("$job", job)), 2);
        // Profitability takes its contract from the change order, its revenue from the invoice,
        // its estimate from budget plus adjustment, and its actual cost from postings.
        var profit = ConstructionProfitabilityService.Build(job);
        Assert.Equal((12000d, 6000d, 7700d, 1500d), (profit.RevisedContract, profit.RevenueBilled, profit.EstimatedCost, profit.ActualCost));
        Assert.Equal(1500, profit.CostBuckets.Single(x => x.CostType == "Labor").Amount, 2);
        // The report covers yesterday through today, so it picks up today's invoice and expense.
        var report = JobProfitabilityService.Load(DateTime.Today.AddDays(-1), DateTime.Today).Single(x => x.JobNo == job);
        Assert.Equal((6000d, 1500d), (report.Revenue, report.DirectCost));
    }


    // ---- estimates ----

    private static ConstructionEstimateLineRow TemplateLine(string itemName) =>
        ConstructionEstimatorTemplateService.ToEstimateLine(ConstructionEstimatorTemplateService
            .GetItems("Concrete", "Flatwork", "Concrete Driveway / Patio / Slab").Single(x => x.ItemName == itemName));

    /// <summary>
    /// The estimate number comes from SuggestNextEstimateNumber, so the first save in a company
    /// gets E-1001.
    /// </summary>
    private static string SaveConstructionEstimate(string customer, params ConstructionEstimateLineRow[] lines) =>
        ConstructionEstimateService.Save(new ConstructionEstimateDocument
        {
            EstimateNo = EstimateWorkflowService.SuggestNextEstimateNumber(), Date = DateTime.Today, Customer = customer,
            Project = "Parking pad", Status = "Draft", Lines = lines.ToList()
        }).Id;

    [Fact]
    public void ConstructionEstimateBuiltFromATemplateIsPricedAndBecomesAJobAndAnInvoice()
    {
        // Template items are looked up under Concrete / Flatwork / the slab assembly, so the
        // selectors must return those names.
        StartCompany(BusinessProfileService.ConstructionBusiness);
        AddCustomer("Maple Dental");

        // The estimator's selectors lead to the slab assembly.
        Assert.Contains("Flatwork", ConstructionEstimatorTemplateService.GetWorkTypes("Concrete"));
        Assert.Contains("Concrete Driveway / Patio / Slab", ConstructionEstimatorTemplateService.GetAssemblies("Concrete", "Flatwork"));

        // Material, labor and equipment costs come from the three cost builders.
        var material = TemplateLine("Concrete Material");
        // Quantity is set before the material details are applied.
        material.Quantity = 10;
        // Material cost is 10 × 100 + 1 × 70 = 1070.
        material.ApplyMaterialDetails([new MaterialCostDetailRow { Description = "Ready-mix", PackageUnit = "CY", Quantity = 10, CostEach = 100 },
            new MaterialCostDetailRow { Description = "Short load", Quantity = 1, CostEach = 70 }]);
        var labor = TemplateLine("Placement / Finish Labor");
        labor.Quantity = 400;
        // The wages are 25 × 16 + 30 × 16 = 880. The asserted labor cost of 1100 equals 880 ×
        // 1.25, which matches the 25 passed here.
        labor.ApplyLaborDetails([new LaborCostDetailRow { EmployeeOrRole = "Finisher", HourlyRate = 25, RegularHours = 16, OvertimeMultiplier = 1.5 },
            new LaborCostDetailRow { EmployeeOrRole = "Foreman", HourlyRate = 30, RegularHours = 16, OvertimeMultiplier = 1.5 }], 25);
        var equipment = TemplateLine("Pump / Equipment");
        equipment.Quantity = 1;
        equipment.ApplyEquipmentDetails([new EquipmentCostDetailRow { Description = "Line pump", Quantity = 1, CostEach = 600 }]);
        // Total cost is 1070 + 1100 + 600 = 2770.
        Assert.Equal((1070d, 1100d, 600d), (Math.Round(material.TotalCost, 2), Math.Round(labor.TotalCost, 2), equipment.TotalCost));
        // Template markup is 30%.
        Assert.Equal(3601, ConstructionEstimateQuotePricingService.Total([material, labor, equipment]), 2);

        // Quantities and detail rows are saved with the lines.
        var id = SaveConstructionEstimate("Maple Dental", material, labor, equipment);
        var saved = ConstructionEstimateService.Load(id);
        Assert.Equal("E-1001", saved.EstimateNo);
        Assert.Equal(2, saved.Lines.Single(x => x.ItemName == "Placement / Finish Labor").LaborDetails.Count);
        // The labor unit cost works back from the total: 1100 / 400 = 2.75.
        Assert.Equal(2.75, saved.Lines.Single(x => x.ItemName == "Placement / Finish Labor").LaborUnitCost, 6);
        // Cost is 2770 → 277000 minor. Sell is 2770 × 1.30 = 3601 → 360100.
        Assert.Equal((277000L, 360100L), (L("SELECT TotalCostMinor FROM Estimates WHERE Id=$id", ("$id", id)), L("SELECT TotalSellMinor FROM Estimates WHERE Id=$id", ("$id", id))));
        Assert.Contains(ConstructionEstimateService.List(), x => x.Id == id && x.Status == "Draft");

        // Review & Finish → Create Job: the job carries the contract and an SOV seeded per category.
        var jobNo = EstimateConversionService.ConvertToJob(id, "Maple Dental", "Parking pad", ConstructionEstimateQuotePricingService.Total(saved.Lines));
        // This is the company's first job, so it is numbered J-1001.
        Assert.Equal("J-1001", jobNo);
        Assert.Equal(360100L, L("SELECT ContractAmountMinor FROM Jobs WHERE JobNo=$j", ("$j", jobNo)));
        Assert.Equal(("Converted to Job", jobNo), (S("SELECT Status FROM Estimates WHERE Id=$id", ("$id", id)), S("SELECT JobNo FROM Estimates WHERE Id=$id", ("$id", id))));
        // Each category's budget is its cost and its scheduled value is cost × 1.30. For example,
        // Concrete Material is 1070 → 1391, Equipment 600 → 780 and Labor 1100 → 1430. The rows
        // come back in the order shown.
        Assert.Equal([("Concrete Material", 107000L, 139100L), ("Equipment", 60000L, 78000L), ("Labor", 110000L, 143000L)],
            ConstructionBillingService.GetBillingLines(jobNo, ConstructionBillingService.GetSnapshot(jobNo))
                .Select(x => (x.Category, MoneyMath.ToMinor(D("SELECT OriginalBudget FROM JobCostLines WHERE Id=$id", ("$id", x.CostLineId))), MoneyMath.ToMinor(x.ScheduledValue))));
        // The converted estimate is locked and cannot make a second job.
        Assert.Throws<InvalidOperationException>(() => EstimateConversionService.ConvertToJob(id, "Maple Dental", "Parking pad", 3601));
        // Editing a line of the converted estimate and saving it is refused.
        saved.Lines[0].Quantity = 20;
        Assert.Throws<InvalidOperationException>(() => ConstructionEstimateService.Save(saved));

        // Invoice Customer: with an SOV the estimator bills through progress billing.
        Assert.True(EstimateWorkflowService.HasActiveScheduleOfValues(jobNo));
        // At 25% the invoice is 1391 × 0.25 + 780 × 0.25 + 1430 × 0.25 = 347.75 + 195 + 357.50 =
        // 900.25.
        var invoice = SalesMutationService.PostInvoice(Invoice("Maple Dental", jobNo, ProgressLines(jobNo, 25), $"Progress billing for Job {jobNo}."));
        var entryId = S("SELECT PostedEntryId FROM Invoices WHERE Id=$id", ("$id", invoice.Id));
        // A/R (1100) is debited the full 900.25 as 90025.
        Assert.Equal((90025L, 0L), Lines(entryId, "1100"));
        // Each category credits its own revenue GL: Concrete Material 34775 to 4030, Equipment
        // 19500 to 4040, Labor 35750 to 4020.
        Assert.Equal([34775L, 19500L, 35750L], new[] { "4030", "4040", "4020" }.Select(gl => Lines(entryId, gl).Credit));
    }

    [Fact]
    public void SovImportAddsEstimateCostToTheJobAndAMalformedLineIsRefused()
    {
        StartCompany(BusinessProfileService.ConstructionBusiness);
        AddCustomer("Birch LLC");
        // The job gets the three default lines with zero budgets, which the import then fills or
        // extends.
        var job = SaveJob(null, "J-1200", "Birch LLC").JobNo;
        var labor = TemplateLine("Placement / Finish Labor");
        labor.Quantity = 100;
        // Labor costs 100 × 5 = 500 and sells for 650 at the template's 30%.
        labor.LaborUnitCost = 5;
        var concrete = TemplateLine("Concrete Material");
        concrete.Quantity = 5;
        concrete.MaterialUnitCost = 100;
        // The estimate must be saved first, because the import is keyed to its id.
        var estimateId = SaveConstructionEstimate("Birch LLC", labor, concrete);

        // SovImportReviewWindow points the Labor proposal at the job's empty Labor line.
        var existingLabor = CostLine(job, "Labor");
        // Each proposal carries the category, item name, cost rounded to cents, sell price from
        // the pricing service, a create-new flag and the existing line id to add to.
        SovImportMutationLine Proposal(ConstructionEstimateLineRow x, bool createNew, string existing) =>
            new(x.SovCategory, x.ItemName, Math.Round(x.TotalCost, 2), ConstructionEstimateQuotePricingService.Total([x]), createNew, existing);

        // A line marked "add to existing" with no line chosen, or a line of another job, refuses the whole import.
        var otherJobLine = CostLine(SaveJob(null, "J-1201", "Birch LLC").JobNo, "Labor");
        // The good concrete proposal is sent alongside each bad one, to show that nothing from the
        // batch is written.
        foreach (var bad in new[] { Proposal(labor, false, ""), Proposal(labor, false, otherJobLine) })
        {
            Assert.Throws<InvalidOperationException>(() => OperationsMutationService.ImportScheduleOfValues(job, [Proposal(concrete, true, ""), bad], estimateId));
            // After a refusal the job still has 3 lines, with zero budget and zero contract.
            Assert.Equal((3L, 0L, 0L), (L("SELECT COUNT(*) FROM JobCostLines WHERE JobNo=$j", ("$j", job)),
                L("SELECT SUM(OriginalBudgetMinor) FROM JobCostLines WHERE JobNo=$j", ("$j", job)), L("SELECT ContractAmountMinor FROM Jobs WHERE JobNo=$j", ("$j", job))));
            // The per-estimate, per-job import marker stays unset, so a corrected import can still
            // run.
            Assert.Equal("", SettingsService.Get($"ConstructionSovImported:{estimateId}:{job}", ""));
        }

        // Labor goes onto the existing line and concrete becomes a new line.
        var result = OperationsMutationService.ImportScheduleOfValues(job, [Proposal(labor, false, existingLabor), Proposal(concrete, true, "")], estimateId);
        Assert.Equal(2, result.Count);
        // The existing labor line takes the 500 cost as 50000 and the 650 sell as 65000.
        Assert.Equal((50000L, 65000L), (L("SELECT OriginalBudgetMinor FROM JobCostLines WHERE Id=$id", ("$id", existingLabor)), L("SELECT ScheduledValueMinor FROM JobCostLines WHERE Id=$id", ("$id", existingLabor))));
        // The new line is appended as LineNo 4, with budget 535 and scheduled value 535 × 1.30 =
        // 695.50.
        Assert.Equal((53500L, 69550L), (L("SELECT OriginalBudgetMinor FROM JobCostLines WHERE JobNo=$j AND LineNo=4 AND Category='Concrete Material'", ("$j", job)),
            L("SELECT ScheduledValueMinor FROM JobCostLines WHERE JobNo=$j AND LineNo=4", ("$j", job))));
        // A job with no contract takes the scheduled value of its SOV.
        Assert.Equal(134550L, L("SELECT ContractAmountMinor FROM Jobs WHERE JobNo=$j", ("$j", job)));
        // Importing the same estimate again would double the budget.
        Assert.Throws<InvalidOperationException>(() => OperationsMutationService.ImportScheduleOfValues(job, [Proposal(concrete, true, "")], estimateId));
        // The refused re-import adds no fifth line.
        Assert.Equal(4L, L("SELECT COUNT(*) FROM JobCostLines WHERE JobNo=$j", ("$j", job)));
    }

    [Fact]
    public void JanitorialEstimatePricedFromAWalkthroughIsSavedListedAndBecomesAJob()
    {
        // The cleaning profile is chosen here; the last check of this test shows that none of its
        // jobs has cost lines.
        StartCompany(BusinessProfileService.CleaningBusiness);
        AddCustomer("Harbor Offices");

        // EstimatorView: the blank walkthrough is saved with its areas and found again in the picker.
        var walkthrough = OperationsMutationService.SaveCleaningWalkthrough(new CleaningWalkthroughSaveRequest("", "", "Harbor Offices", "5 Dock Rd",
            DateTime.Today, 4000, "Regular Cleaning", "2x / Week", "", 2, 1, 0, 0, 0, 0, 0, 22, 30, 0, 0, 35, 0, 0, 0, false, "Draft",
            [new(true, "Lobby", "Estimate Default", "Standard", 1, 0, 0, ""), new(true, "Restrooms", "Estimate Default", "Standard", 2, 0, 0, "")]));
        // The first walkthrough in a company is numbered CW-1001.
        Assert.Equal("CW-1001", walkthrough.WalkthroughNo);
        // The picker query takes no parameters, and the first row is the walkthrough just saved.
        using (var q = ViewReadQueryService.Create("CleaningWalkthroughPickerWindow.xaml.Q01"))
        {
            using var r = q.ExecuteReader();
            Assert.True(r.Read());
            Assert.Equal((walkthrough.Id, "Harbor Offices", "5 Dock Rd"), (r.GetString(0), r.GetString(3), r.GetString(4)));
        }
        double crew, rate, supplies, markup, hours;
        using (var q = ViewReadQueryService.Create("EstimatorView.xaml.Q03"))
        {
            // Columns 9, 10, 16, 17 and 20 give the crew, base hours, hourly rate, supplies and
            // markup stored with the walkthrough.
            q.Parameters.AddWithValue("$id", walkthrough.Id);
            using var r = q.ExecuteReader();
            Assert.True(r.Read());
            (crew, hours, rate, supplies, markup) = (r.GetInt32(9), r.GetDouble(10), r.GetDouble(16), r.GetDouble(17), r.GetDouble(20));
        }
        // Area base hours are added to the walkthrough hours, and the total is then split per
        // cleaner below.
        hours += D("SELECT SUM(BaseHours) FROM CleaningWalkthroughAreas WHERE WalkthroughId=$id", ("$id", walkthrough.Id));

        // JanitorialServiceEditorWindow prices the visit: 2 cleaners × 2 h × 22 + 30 supplies, twice a week, 35% markup.
        var price = JanitorialPricingService.Calculate("2x / Week", 0, crew, hours / crew, rate, supplies, 0, 0, "Markup", markup);
        // The cost per visit is 2 × 2 × 22 + 30 = 118. Visits per month come to 8.667 (1380.6 /
        // 159.3), and 118 × 1.35 × 8.667 = 1380.6.
        Assert.Equal((118d, 1380.6), (price.CostPerVisit, price.CustomerPrice));
        // Monthly costs are 30 × 8.667 = 260 for supplies and 88 × 8.667 ≈ 762.67 for labor. Their
        // sum marked up by 35% gives the same 1380.6.
        var line = new ConstructionEstimateLineRow
        {
            Category = "Janitorial Service", WorkType = "Recurring Cleaning", ItemName = "Office Cleaning", Description = "Routine office cleaning",
            Quantity = 1, Unit = "Month", MaterialUnitCost = supplies * price.VisitsPerMonth, LaborUnitCost = price.LaborPerVisit * price.VisitsPerMonth,
            MarkupPercent = price.EffectiveMarkupPercent, SovCategory = "Cleaning / Janitorial"
        };
        // Pricing rules: a fixed price below cost, a 99% margin and an empty crew are refused.
        Assert.Throws<InvalidOperationException>(() => JanitorialPricingService.Calculate("2x / Week", 0, 2, 2, 22, 30, 0, 0, "Fixed Price", 0, 900));
        // At a 99% target margin the price would be 100 times cost, and that is refused.
        Assert.Throws<InvalidOperationException>(() => JanitorialPricingService.Calculate("2x / Week", 0, 2, 2, 22, 30, 0, 0, "Target Margin", 99));
        // A crew of zero is refused, which also keeps the per-cleaner hours from dividing by zero.
        Assert.Throws<InvalidOperationException>(() => JanitorialPricingService.Calculate("2x / Week", 0, 0, 2, 22, 30, 0, 0, "Markup", 35));

        // JanitorialEstimatorWindow saves the estimate and lists it.
        var (id, estimateNo) = JanitorialEstimateService.Save(new ConstructionEstimateDocument
        {
            Date = DateTime.Today, Customer = "Harbor Offices", Project = "5 Dock Rd", Status = "Draft", Lines = [line]
        });
        // Janitorial estimates share the E- numbering, so this first one is E-1001.
        Assert.Equal("E-1001", estimateNo);
        // Exactly one estimate is listed, and its sell total matches the calculated price.
        var listed = Assert.Single(JanitorialEstimateService.List());
        Assert.Equal((id, 1380.6), (listed.Id, listed.TotalSell));
        Assert.Equal("Office Cleaning", Assert.Single(JanitorialEstimateService.Load(id).Lines).ItemName);

        // Review & Finish → Create Job.
        var jobNo = EstimateConversionService.ConvertToJob(id, "Harbor Offices", "5 Dock Rd", 1380.6);
        Assert.Equal("J-1001", jobNo);
        // 1380.6 becomes 138060 minor.
        Assert.Equal(138060L, L("SELECT ContractAmountMinor FROM Jobs WHERE JobNo=$j", ("$j", jobNo)));
        Assert.Equal("Converted to Job", S("SELECT Status FROM Estimates WHERE Id=$id", ("$id", id)));
        // After conversion the listing shows the job number on the estimate.
        Assert.Equal(jobNo, Assert.Single(JanitorialEstimateService.List()).JobNo);

        // The standard cleaning estimator's Create Job converts its simple estimate the same way.
        var cleaningId = EstimateWorkflowService.SaveSimpleEstimate("", EstimateWorkflowService.SuggestNextEstimateNumber(), DateTime.Today,
            "Harbor Offices", "Move-out", "Cleaning", "Deep Cleaning; 1,200 sq. ft.", 300, 450);
        // The simple estimate converts to the next number, J-1002.
        Assert.Equal("J-1002", EstimateConversionService.ConvertToJob(cleaningId, "Harbor Offices", "Move-out", 450));
        // The count covers all jobs, so neither conversion in this cleaning company created cost
        // lines.
        Assert.Equal(0L, L("SELECT COUNT(*) FROM JobCostLines"));
    }

    // ---- scheduler ----

    [Fact]
    public void JobIsScheduledMovedAndCompletedAndAForbiddenStatusChangeIsRefused()
    {
        StartCompany(BusinessProfileService.ConstructionBusiness);
        AddCustomer("Elm Church");
        var saved = SaveJob(null, "J-1300", "Elm Church");
        // A job with no schedule entry shows up as unscheduled, and this is the only one.
        var job = Assert.Single(ScheduleEntryService.LoadUnscheduledJobs());
        Assert.Equal("J-1300", job.JobNo);

        // SchedulerView → Schedule Job → ScheduleEntryWindow.Save_Click.
        var day = DateTime.Today.AddDays(1);
        var entry = new ScheduleEntryRow
        {
            EntryType = "Job", JobNo = job.JobNo, Title = "J-1300 - Elm Church", Customer = job.Customer, ServiceAddress = job.ServiceAddress,
            StartAt = day.AddHours(8), EndAt = day.AddHours(12), AssignedTo = "Crew A", Status = "Scheduled", Recurrence = "None"
        };
        // An empty result means Crew A has no overlapping entry in the 8:00–12:00 window.
        Assert.Equal("", ScheduleEntryService.FindConflict("", entry.AssignedTo, entry.StartAt, entry.EndAt));
        ScheduleEntryService.Save(entry);
        // Once saved, the job drops off the unscheduled list.
        Assert.Empty(ScheduleEntryService.LoadUnscheduledJobs());
        Assert.Equal(entry.Id, Assert.Single(ScheduleEntryService.LoadPeriod(day, "Day")).Id);
        // 11:00–13:00 overlaps the saved 8:00–12:00 for the same crew, so a conflict message comes
        // back.
        Assert.Contains("Crew A is already assigned", ScheduleEntryService.FindConflict("", "Crew A", day.AddHours(11), day.AddHours(13)));

        // Moved two days on.
        var moved = ScheduleEntryService.Load(entry.Id);
        (moved.StartAt, moved.EndAt) = (day.AddDays(2).AddHours(9), day.AddDays(2).AddHours(15));
        // Saving the loaded entry with new times moves it rather than adding a second one.
        ScheduleEntryService.Save(moved);
        // The original day is now empty.
        Assert.Empty(ScheduleEntryService.LoadPeriod(day, "Day"));
        Assert.Equal(day.AddDays(2).AddHours(9), Assert.Single(ScheduleEntryService.LoadPeriod(day.AddDays(2), "Day")).StartAt);
        // The job cannot be completed around its active scheduled work.
        Assert.Throws<InvalidOperationException>(() => SaveJob(saved.Id, "J-1300", "Elm Church", "Completed"));

        // Complete: the work is Ready to Bill and the job completes with it.
        ScheduleEntryService.SetStatus(entry.Id, "Completed");
        // Completing the entry also sets ReadyToBill to 1.
        Assert.Equal(("Completed", 1L), (S("SELECT Status FROM ScheduleEntries WHERE Id=$id", ("$id", entry.Id)), L("SELECT ReadyToBill FROM ScheduleEntries WHERE Id=$id", ("$id", entry.Id))));
        // The job is completed together with its scheduled work.
        Assert.Equal("Completed", S("SELECT Status FROM Jobs WHERE JobNo='J-1300'"));

        // Completed work is locked: no other status, and the job cannot be reopened behind it.
        var locked = Assert.Throws<InvalidOperationException>(() => ScheduleEntryService.SetStatus(entry.Id, "In Progress"));
        // The refusal message names REOPEN as the way back.
        Assert.Contains("REOPEN", locked.Message);
        // Reopening the job directly while its work is completed is refused too.
        Assert.Throws<InvalidOperationException>(() => SaveJob(saved.Id, "J-1300", "Elm Church", "Open"));
        // The refused status change leaves the entry Completed.
        Assert.Equal("Completed", S("SELECT Status FROM ScheduleEntries WHERE Id=$id", ("$id", entry.Id)));

        // Reopen from Scheduler reopens both together.
        ScheduleEntryService.Reopen(entry.Id);
        // Reopen restores the entry to Scheduled, clears ReadyToBill and sets the job back to
        // Open.
        Assert.Equal(("Scheduled", 0L, "Open"), (S("SELECT Status FROM ScheduleEntries WHERE Id=$id", ("$id", entry.Id)),
            L("SELECT ReadyToBill FROM ScheduleEntries WHERE Id=$id", ("$id", entry.Id)), S("SELECT Status FROM Jobs WHERE JobNo='J-1300'")));
    }
}
