using System.Security.Cryptography;
using System.Text;
using IxvoLor.App.Models;
using IxvoLor.App.Services;

namespace IxvoLor.App.Tests;

/// <summary>
/// Jobs 17-18: the Employee Center (hire, documents, training, onboarding invite and self-onboarding,
/// hours, offboarding) and Payroll (tax profiles, tax calculation from the installed 2026 tables,
/// posting, correction), driven through the service calls their windows make.
/// </summary>
public class EmployeesPayrollTests
{
    // A fixed 2026 biweekly period: the tax engine only calculates 2026, whatever day the tests run.
    static readonly DateTime PeriodStart = new(2026, 6, 1), PeriodEnd = new(2026, 6, 14), PayDate = new(2026, 6, 19);

    /// <summary>Saves a new employee as EmployeeEditorWindow.Capture/SaveEmployee does.</summary>
    static string Hire(string first, string last, string status = "Pending", string payType = "Hourly", double rate = 24, double hours = 40, string workState = "CA")
        => EmployeeCenterService.Save(new EmployeeDetail
        {
            FirstName = first, LastName = last, Status = status, EmploymentType = "Full-Time", PayType = payType,
            CurrentRate = rate, StandardHoursPerWeek = hours, WorkState = workState, JobTitle = "Crew Lead",
            IntendedStartDate = "2026-06-01", OnboardingTemplate = "Auto", Phone = "5555550100", PersonalEmail = first.ToLowerInvariant() + "@example.test"
        }, "");

    /// <summary>Saves a tax profile as PayrollTaxProfileWindow.Save_Click does.</summary>
    static void SaveProfile(string employeeId, double dependentsCredit = 0) => EmployeeTaxProfileService.Save(new EmployeeTaxProfile
    {
        EmployeeId = employeeId, FederalFilingStatus = "Single or Married filing separately", FederalDependentsCredit = dependentsCredit,
        WorkState = "CA", StateFilingStatus = "Single"
    });

    [Fact]
    public void HireAnEmployeeWithATaxProfileAndRefuseOneWithNoName()
    {
        TestEnvironment.Start();

        var id = Hire("Ana", "Rivera");
        var saved = EmployeeCenterService.Get(id)!;
        Assert.Equal("EMP-1001", saved.EmployeeNo);
        Assert.Equal("Pending", saved.Status);
        Assert.Equal("CA", saved.WorkState);
        Assert.Equal(24, saved.CurrentRate);
        // The hire writes history and a first compensation row, and the Status filter's "Current" finds it.
        Assert.Contains(EmployeeCenterService.History(id), h => h.Type == "Hire Created");
        Assert.Contains(EmployeeCenterService.History(id), h => h.Type == "Compensation");
        Assert.Single(EmployeeCenterService.List("Current", "Rivera"));
        Assert.Empty(EmployeeCenterService.List("Terminated", ""));

        SaveProfile(id, dependentsCredit: 500);
        var profile = EmployeeTaxProfileService.Get(id);
        Assert.Equal("Single or Married filing separately", profile.FederalFilingStatus);
        Assert.Equal(500, profile.FederalDependentsCredit);
        Assert.Equal("CA", profile.WorkState);

        var nameless = Assert.Throws<InvalidOperationException>(() => Hire(" ", "Nobody"));
        Assert.Equal("First name is required.", nameless.Message);
        var noLast = Assert.Throws<InvalidOperationException>(() => Hire("Nobody", ""));
        Assert.Equal("Last name is required.", noLast.Message);
        Assert.Equal(1L, TestEnvironment.Scalar("SELECT COUNT(*) FROM Employees"));
        Assert.Throws<InvalidOperationException>(() => EmployeeTaxProfileService.Save(new EmployeeTaxProfile { EmployeeId = id, FederalExtraWithholding = -1 }));
    }

    [Fact]
    public void EmployeeCenterListCountsOnlyTheOnboardingTasksAnEmployeeHas()
    {
        TestEnvironment.Start();
        var id = Hire("Eva", "Lind");
        // EmployeeCenterView lists a hire with no checklist yet as 0/0, then counts the built tasks.
        var listed = Assert.Single(EmployeeCenterService.List("Current", "Lind"));
        Assert.Equal((0, 0), (listed.OnboardingCompleted, listed.OnboardingTotal));
        var added = EmployeeCenterService.SeedOnboarding(id, true);
        Assert.Equal(added, Assert.Single(EmployeeCenterService.List("Current", "Lind")).OnboardingTotal);
    }

    [Fact]
    public void AttachedDocumentIsStoredProtectedAndReadsBackAndTrainingIsRecorded()
    {
        TestEnvironment.Start();
        var id = Hire("Ben", "Okafor");
        var source = Path.Combine(TestEnvironment.Root, "w4-signed.txt");
        var text = "Signed W-4 for Ben Okafor, 2026";
        File.WriteAllText(source, text);

        // EmployeeDocumentEditorWindow sends a newly picked file as SourceAttachmentPath.
        var docId = EmployeeCenterService.SaveDocument(id, new EmployeeDocumentRow
        {
            DocumentType = "Tax", Title = "Federal Form W-4", Status = "Complete", EvidenceRequirement = "OfficialForm",
            SourceAttachmentPath = source, RuleKey = "core.w4"
        });

        var doc = Assert.Single(EmployeeCenterService.Documents(id));
        Assert.Equal(docId, doc.Id);
        Assert.Equal("Digital Attachment", doc.EvidenceType);
        Assert.EndsWith(".txt.pbenc", doc.FilePath);
        Assert.StartsWith(Path.Combine(AppPaths.FilesDirectory, "EmployeeDocuments"), doc.FilePath);
        // The stored copy is sealed: the plaintext is not in it, yet it opens and matches the plaintext hash.
        Assert.DoesNotContain(text, Encoding.UTF8.GetString(File.ReadAllBytes(doc.FilePath)));
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))), doc.FileHash);
        Assert.True(EmployeeDocumentStorageService.Verify(doc.FilePath, doc.FileHash));
        // Its key is kept DPAPI-sealed in the security settings, and a changed byte no longer opens.
        Assert.False(string.IsNullOrWhiteSpace(UserSecurityService.GetSecuritySetting("EmployeeDocumentMasterKeyDpapiV1", "")));
        var bytes = File.ReadAllBytes(doc.FilePath); bytes[^1] ^= 0x5A; File.WriteAllBytes(doc.FilePath, bytes);
        Assert.False(EmployeeDocumentStorageService.Verify(doc.FilePath, doc.FileHash));

        // A completed official form with no evidence at all is refused.
        var noEvidence = Assert.Throws<InvalidOperationException>(() => EmployeeCenterService.SaveDocument(id, new EmployeeDocumentRow { DocumentType = "Tax", Title = "DE 4", Status = "Complete", EvidenceRequirement = "OfficialForm" }));
        Assert.Contains("evidence type", noEvidence.Message);

        EmployeeCenterService.SaveTraining(id, new EmployeeTrainingRow { RecordType = "Certification", Name = "Forklift", ReferenceNo = "FL-9", IssuedDate = "2026-01-10", ExpiresDate = "2029-01-10", Status = "Current" });
        var training = Assert.Single(EmployeeCenterService.Training(id));
        Assert.Equal(("Certification", "Forklift", "FL-9", "2029-01-10"), (training.RecordType, training.Name, training.ReferenceNo, training.ExpiresDate));
        Assert.Throws<InvalidOperationException>(() => EmployeeCenterService.SaveTraining(id, new EmployeeTrainingRow { Name = " " }));
    }

    [Fact]
    public void OnboardingInviteOpensASelfOnboardingSessionThatCompletesItsTasks()
    {
        TestEnvironment.Start();
        var id = Hire("Cara", "Nguyen");

        // EmployeeEditorWindow.BuildOnboarding_Click: the checklist, then the compliance register.
        Assert.True(EmployeeCenterService.SeedOnboarding(id, true) > 0);
        Assert.True(EmployeeCenterService.SeedComplianceDocuments(id) > 0);
        Assert.Equal("Onboarding", EmployeeCenterService.Get(id)!.Status);
        var w4 = EmployeeCenterService.OnboardingTasks(id).Single(t => t.RuleKey == "core.w4");
        Assert.Throws<InvalidOperationException>(() => EmployeeCenterService.SetTaskComplete(id, w4.Id, true));

        // EmployeeInviteWindow (7 days), the code typed as shown on screen, grouped with dashes.
        var invite = EmployeeCenterService.CreateOnboardingInvite(id, 7);
        Assert.Equal(16, invite.AccessCode.Length);
        var typed = $"{invite.AccessCode[..4]}-{invite.AccessCode[4..8]}-{invite.AccessCode[8..12]}-{invite.AccessCode[12..]}".ToLowerInvariant();

        var session = EmployeeCenterService.BeginSelfOnboarding(typed);
        Assert.Equal(("Cara", "Nguyen"), (session.FirstName, session.LastName));
        Assert.Throws<InvalidOperationException>(() => EmployeeCenterService.FinishSelfOnboarding(typed));
        EmployeeCenterService.SaveSelfOnboardingProfile(typed, new EmployeeSelfServiceUpdate { PreferredName = "CJ", PersonalEmail = "cj@example.test", Phone = "5555550199", Address1 = "1 Main St", City = "Fresno", State = "CA", Zip = "93701" });
        foreach (var task in EmployeeCenterService.EmployeeOwnedTasks(typed).Where(t => t.Status != "Complete"))
            EmployeeCenterService.CompleteEmployeeOwnedTask(typed, task.Id, true);
        Assert.All(EmployeeCenterService.EmployeeOwnedTasks(typed), t => Assert.Equal("Complete", t.Status));
        // An employer task cannot be reached with the employee's code.
        Assert.Throws<InvalidOperationException>(() => EmployeeCenterService.CompleteEmployeeOwnedTask(typed, w4.Id, true));
        EmployeeCenterService.FinishSelfOnboarding(typed);

        Assert.Equal("CJ", EmployeeCenterService.Get(id)!.PreferredName);
        Assert.Equal("Completed", TestEnvironment.Scalar("SELECT Status FROM EmployeeOnboardingInvitations WHERE Id=$id", ("$id", invite.InviteId)));
        // The finished code no longer opens a session.
        Assert.Contains("no longer active", Assert.Throws<InvalidOperationException>(() => EmployeeCenterService.BeginSelfOnboarding(typed)).Message);

        // Once the employer finishes the remaining start-required tasks the employee is ready to start.
        foreach (var task in EmployeeCenterService.OnboardingTasks(id).Where(t => t.RequiredForStart && t.Status != "Complete"))
            EmployeeCenterService.SetTaskComplete(id, task.Id, true);
        Assert.Equal("Ready to Start", EmployeeCenterService.Get(id)!.Status);
    }

    [Fact]
    public void WrongOrExpiredOrReplacedOnboardingCodesAreRefused()
    {
        TestEnvironment.Start();
        var id = Hire("Dev", "Patel");
        var first = EmployeeCenterService.CreateOnboardingInvite(id, 3);
        var second = EmployeeCenterService.CreateOnboardingInvite(id, 14);

        Assert.Contains("invalid", Assert.Throws<InvalidOperationException>(() => EmployeeCenterService.BeginSelfOnboarding("0000-0000-0000-0000")).Message);
        Assert.Contains("invalid", Assert.Throws<InvalidOperationException>(() => EmployeeCenterService.BeginSelfOnboarding("ABC")).Message);
        // A new code revokes the earlier one.
        Assert.Contains("no longer active", Assert.Throws<InvalidOperationException>(() => EmployeeCenterService.BeginSelfOnboarding(first.AccessCode)).Message);
        EmployeeCenterService.BeginSelfOnboarding(second.AccessCode);

        TestEnvironment.Scalar("UPDATE EmployeeOnboardingInvitations SET ExpiresAt=$t WHERE Id=$id", ("$t", DateTime.Now.AddMinutes(-1).ToString("yyyy-MM-dd HH:mm:ss")), ("$id", second.InviteId));
        Assert.Contains("expired", Assert.Throws<InvalidOperationException>(() => EmployeeCenterService.EmployeeOwnedTasks(second.AccessCode)).Message);
        Assert.Throws<InvalidOperationException>(() => EmployeeCenterService.CreateOnboardingInvite(id, 31));
    }

    [Fact]
    public void HoursAreRecordedOncePerEmployeeAndDay()
    {
        TestEnvironment.Start();
        var activeId = Hire("Eli", "Stone", status: "Active");
        Hire("Fay", "Pending");

        // EmployeeHoursWindow offers only active or ready-to-start employees.
        var employee = Assert.Single(EmployeeTimeEntryService.ActiveEmployees());
        Assert.Equal(activeId, employee.Id);

        var day = new DateTime(2026, 6, 2);
        EmployeeTimeEntryService.Save(employee, day, 8, 1, "Site A");
        EmployeeTimeEntryService.Save(employee, day, 7.5, 0, "Site B");
        var entry = Assert.Single(EmployeeTimeEntryService.List(day.AddDays(-13), day));
        Assert.Equal((7.5, 0.0, "Site B"), (entry.RegularHours, entry.OvertimeHours, entry.Notes));

        Assert.Throws<InvalidOperationException>(() => EmployeeTimeEntryService.Save(employee, day, 20, 4.5, ""));
        Assert.Throws<InvalidOperationException>(() => EmployeeTimeEntryService.Save(employee, day, -1, 0, ""));
        Assert.Equal(7.5, TestEnvironment.Scalar("SELECT RegularHours FROM EmployeeTimeEntries"));
    }

    /// <summary>
    /// Two active CA employees as PayrollWindow finds them: Eli hourly at 24 with 80 + 2 OT hours
    /// entered for the period, Gia salaried at 52,000 with a 2,000 dependents credit.
    /// </summary>
    static (string Eli, string Gia) TwoEmployeesReadyForPayroll()
    {
        var eli = Hire("Eli", "Stone", status: "Active", rate: 24);
        var gia = Hire("Gia", "Marsh", status: "Active", payType: "Salary", rate: 52000);
        SaveProfile(eli);
        SaveProfile(gia, dependentsCredit: 2000);
        PayrollEmployerTaxSettingsService.SaveCaliforniaUiRate(3.4);
        var choice = EmployeeTimeEntryService.ActiveEmployees().Single(x => x.Id == eli);
        for (var d = PeriodStart; d <= PeriodEnd; d = d.AddDays(1))
            if (d.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday)) EmployeeTimeEntryService.Save(choice, d, 8, d == PeriodEnd.AddDays(-2) ? 2 : 0, "");
        return (eli, gia);
    }

    static string Gl(List<PayrollAccountChoice> choices, string gl) => choices.Single(x => x.GL == gl).GL;

    /// <summary>The request PayrollWindow.Post_Click builds from the default accounts it selects.</summary>
    static PayrollPostRequest Request(List<PayrollEntryEditRow> rows, string method = "Check", string note = "")
    {
        var defaults = PayrollService.LoadPostingDefaults();
        Assert.Equal("5010", defaults.WageExpenseGL);
        return new PayrollPostRequest(PeriodStart, PeriodEnd, PayDate, "Biweekly", method,
            Gl(PayrollService.CheckingAccounts(), "1010"), Gl(PayrollService.AccountChoices("Expense", "COGS"), "5010"),
            Gl(PayrollService.AccountChoices("Expense", "COGS"), "6000"), Gl(PayrollService.AccountChoices("Liability"), "2310"),
            Gl(PayrollService.AccountChoices("Liability"), "2500"), "2520", rows.Where(x => x.Included).ToList(), note);
    }

    /// <summary>PayrollWindow: load employees, Calculate Taxes, enter check numbers, Post.</summary>
    static PayrollPostResult RunPayroll(params string[] checkNumbers)
    {
        Assert.Null(PayrollService.LatestDraft());
        var rows = PayrollService.ActiveEmployees("Biweekly", PeriodStart, PeriodEnd);
        foreach (var row in rows.Where(x => x.Included))
        {
            PayrollService.Recalculate(row, "Biweekly");
            PayrollTaxCalculationService.Apply(row, "Biweekly", PayDate);
        }
        for (var i = 0; i < rows.Count; i++) rows[i].CheckNumber = checkNumbers[i];
        foreach (var row in rows) PayrollService.Recalculate(row, "Biweekly");
        return PayrollService.Post(Request(rows));
    }

    static double Sum(string sql, string entryId) => Convert.ToDouble(TestEnvironment.Scalar(sql, ("$je", entryId)));

    [Fact]
    public void PayrollForTwoEmployeesWithholdsFromTheInstalledTablesAndPostsABalancedJournal()
    {
        TestEnvironment.Start();
        var (eli, gia) = TwoEmployeesReadyForPayroll();
        // The 2026 federal and California tables come from the migrations.
        Assert.Equal("2026.1", PayrollTaxUpdateService.ActiveVersion(2026, "FEDERAL"));
        Assert.Equal("2026.1", PayrollTaxUpdateService.ActiveVersion(2026, "CA"));

        var rows = PayrollService.ActiveEmployees("Biweekly", PeriodStart, PeriodEnd);
        Assert.Equal(["Marsh", "Stone"], rows.Select(x => x.EmployeeName.Split(' ')[1]));
        var e = rows.Single(x => x.EmployeeId == eli); var g = rows.Single(x => x.EmployeeId == gia);
        Assert.Equal((80.0, 2.0, 1992.0), (e.RegularHours, e.OvertimeHours, e.GrossPay));
        Assert.Equal(2000.0, g.GrossPay);

        foreach (var row in rows) PayrollTaxCalculationService.Apply(row, "Biweekly", PayDate);
        // Eli: federal (1992*26-8600) on the single table /26; CA (1992*26-5706) on the CA single table /26.
        Assert.Equal((155.19, 55.00, 123.50, 28.88, 25.90), (e.FederalWithholding, e.StateWithholding, e.SocialSecurity, e.Medicare, e.StateDisability));
        // Employer: SS and Medicare matched, plus CA UI at 3.4% + 0.1% on the first 7,000.
        Assert.Equal((69.72, 222.10, 1603.53), (e.EmployerStateTaxes, e.EmployerTaxes, e.NetPay));
        // Gia: the 2,000 dependents credit comes off the federal amount.
        Assert.Equal((79.23, 55.53, 124.00, 29.00, 26.00, 223.00, 1686.24), (g.FederalWithholding, g.StateWithholding, g.SocialSecurity, g.Medicare, g.StateDisability, g.EmployerTaxes, g.NetPay));
        Assert.All(rows, r => Assert.Equal("Official tables", r.TaxCalculationMode));

        // Paying by check needs a check number on every row.
        Assert.Contains("enter a check number", Assert.Throws<InvalidOperationException>(() => PayrollService.Post(Request(rows))).Message);
        Assert.Equal(0L, TestEnvironment.Scalar("SELECT COUNT(*) FROM PayrollRuns"));
        g.CheckNumber = "5001"; e.CheckNumber = "5002";

        // Closing the window saves a draft; reopening restores it with its taxes and check numbers.
        var draftId = PayrollService.SaveDraft(Request(rows));
        var draft = PayrollService.LatestDraft()!;
        Assert.Equal(draftId, draft.RunId);
        var restored = draft.Entries.Single(x => x.EmployeeId == eli);
        Assert.Equal((155.19, 222.10, 1603.53, "5002"), (restored.FederalWithholding, restored.EmployerTaxes, restored.NetPay, restored.CheckNumber));

        var result = PayrollService.Post(Request(draft.Entries.ToList()));
        PayrollService.DeleteDraft(draftId);
        Assert.Null(PayrollService.LatestDraft());
        Assert.Equal((3992.00, 3289.77, 445.10), (result.GrossPay, result.NetPay, result.EmployerTaxes));
        Assert.Equal(2, result.EntryIds.Count);
        Assert.Equal("Posted", TestEnvironment.Scalar("SELECT Status FROM PayrollRuns WHERE Id=$id", ("$id", result.RunId)));
        Assert.Equal("CA:2026.1", TestEnvironment.Scalar("SELECT StateTaxVersion FROM PayrollRuns WHERE Id=$id", ("$id", result.RunId)));
        Assert.Equal("5002", TestEnvironment.Scalar("SELECT CheckNumber FROM PayrollEntries WHERE EmployeeId=$e", ("$e", eli)));

        // Journal: wages and employer tax debited; withholding + employer tax owed, and net pay out of checking.
        const string line = "SELECT COALESCE(SUM(Debit-Credit),0) FROM JournalLines WHERE EntryId=$je AND GL=";
        Assert.Equal(3992.00, Sum(line + "'5010'", result.JournalEntryId), 2);
        Assert.Equal(445.10, Sum(line + "'6000'", result.JournalEntryId), 2);
        Assert.Equal(-1147.33, Sum(line + "'2310'", result.JournalEntryId), 2);
        Assert.Equal(-3289.77, Sum(line + "'1010'", result.JournalEntryId), 2);
        Assert.Equal(0, Sum("SELECT SUM(Debit)-SUM(Credit) FROM JournalLines WHERE EntryId=$je", result.JournalEntryId), 2);

        var history = Assert.Single(PayrollService.History());
        Assert.Equal((3992.00, 2), (history.GrossPay, history.EmployeeCount));
        // A later run cannot reuse a check number already paid from the same account.
        Assert.Contains("already been used", Assert.Throws<InvalidOperationException>(() => RunPayroll("5001", "5003")).Message);
    }

    [Fact]
    public void TaxCalculationIsRefusedWithoutTheEmployerUiRateOrOutsideTheInstalledYear()
    {
        TestEnvironment.Start();
        var id = Hire("Hal", "Quinn", status: "Active");
        SaveProfile(id);
        var row = Assert.Single(PayrollService.ActiveEmployees("Biweekly", PeriodStart, PeriodEnd));

        Assert.Contains("UI rate is not configured", Assert.Throws<InvalidOperationException>(() => PayrollTaxCalculationService.Apply(row, "Biweekly", PayDate)).Message);
        PayrollEmployerTaxSettingsService.SaveCaliforniaUiRate(3.4);
        Assert.Throws<InvalidOperationException>(() => PayrollEmployerTaxSettingsService.SaveCaliforniaUiRate(25));
        Assert.Contains("No active 2027 FEDERAL", Assert.Throws<InvalidOperationException>(() => PayrollTaxCalculationService.Apply(row, "Biweekly", new DateTime(2027, 1, 8))).Message);
        // A work state with no installed package is refused rather than taxed as zero.
        EmployeeTaxProfileService.Save(new EmployeeTaxProfile { EmployeeId = id, WorkState = "TX" });
        PayrollTaxUpdateService.Install(new PayrollTaxTablePackage { TaxYear = 2026, Jurisdiction = "TX", Version = "t1", EffectiveFrom = new DateTime(2026, 1, 1), SourceName = "Test" });
        Assert.Contains("TX is not installed", Assert.Throws<InvalidOperationException>(() => PayrollTaxCalculationService.Apply(row, "Biweekly", PayDate)).Message);
        Assert.Equal("Manual", row.TaxCalculationMode);
    }

    [Fact]
    public void CorrectingAPostedPayrollReversesItAndPostsTheReplacement()
    {
        TestEnvironment.Start();
        var (eli, _) = TwoEmployeesReadyForPayroll();
        var original = RunPayroll("7001", "7002");

        // PayrollHistoryWindow.Correct_Click: seed, reverse, then the replacement in PayrollWindow.
        Assert.Throws<InvalidOperationException>(() => PayrollService.CorrectionSeed(original.RunId, "x"));
        var seed = PayrollService.CorrectionSeed(original.RunId, "Eli worked 4 more OT hours");
        Assert.All(seed.Entries, x => Assert.Equal("", x.CheckNumber));
        var reversal = PayrollService.Reverse(original.RunId, DateTime.Today, "Eli worked 4 more OT hours");
        Assert.Equal("Reversed", TestEnvironment.Scalar("SELECT Status FROM PayrollRuns WHERE Id=$id", ("$id", original.RunId)));
        Assert.Equal(reversal.ReversalJournalEntryId, TestEnvironment.Scalar("SELECT ReversalEntryId FROM JournalEntries WHERE Id=$id", ("$id", original.JournalEntryId)));
        Assert.Equal(-3992.00, Sum("SELECT SUM(Debit-Credit) FROM JournalLines WHERE EntryId=$je AND GL='5010'", reversal.ReversalJournalEntryId), 2);
        Assert.Throws<InvalidOperationException>(() => PayrollService.Reverse(original.RunId, DateTime.Today, "again"));

        var note = "Correction replacement for payroll " + seed.SourceRunId + ". Reason: " + seed.Reason;
        var rows = seed.Entries.ToList();
        var e = rows.Single(x => x.EmployeeId == eli);
        e.OvertimeHours = 6;
        foreach (var row in rows) PayrollTaxCalculationService.Apply(row, seed.Frequency, seed.PayDate);
        rows[0].CheckNumber = "7003"; rows[1].CheckNumber = "7004";
        foreach (var row in rows) PayrollService.Recalculate(row, seed.Frequency);
        var replacement = PayrollService.Post(new PayrollPostRequest(seed.PayPeriodStart, seed.PayPeriodEnd, seed.PayDate, seed.Frequency, seed.PaymentMethod,
            seed.PaidFromGL, seed.WageExpenseGL, seed.EmployerTaxExpenseGL, seed.TaxLiabilityGL, seed.DeductionLiabilityGL, seed.TipLiabilityGL, rows, note));

        Assert.Equal(1920 + 6 * 36 + 2000, replacement.GrossPay, 2);
        Assert.Equal(note, TestEnvironment.Scalar("SELECT Notes FROM PayrollRuns WHERE Id=$id", ("$id", replacement.RunId)));
        // Wages on the books are now the replacement's alone: original, reversal and replacement net out.
        Assert.Equal(replacement.GrossPay, Convert.ToDouble(TestEnvironment.Scalar("SELECT SUM(Debit-Credit) FROM JournalLines WHERE GL='5010'")), 2);
        Assert.Equal(0, Convert.ToDouble(TestEnvironment.Scalar("SELECT SUM(Debit)-SUM(Credit) FROM JournalLines")), 2);
        Assert.Equal(["Posted", "Reversed"], PayrollService.History().Select(x => x.Status).Order());
    }

    [Fact]
    public void OffboardingSchedulesThenFinalizesTheSeparation()
    {
        TestEnvironment.Start();
        var id = Hire("Ivy", "Cole", status: "Active");
        var lastDay = DateTime.Today.AddDays(-1).AddHours(17);

        // A future separation cannot be finalized early.
        var later = Hire("Jon", "Park", status: "Active");
        var scheduled = EmployeeCenterService.SeedOffboarding(later, "Quit — 72+ Hours Notice", DateTime.Today.AddDays(10).AddHours(17));
        Assert.Equal("Scheduled", scheduled.Status);
        Assert.Contains("will not inactivate the employee early", Assert.Throws<InvalidOperationException>(() => EmployeeCenterService.FinalizeSeparation(scheduled.Id)).Message);
        Assert.Equal("Active", EmployeeCenterService.Get(later)!.Status);

        // EmployeeOffboardingWindow.Build_Click, then Finalize_Click.
        Assert.Throws<InvalidOperationException>(() => EmployeeCenterService.SeedOffboarding(id, "Laid off", lastDay));
        var row = EmployeeCenterService.SeedOffboarding(id, "Discharged / Terminated", lastDay, "Final check delivered");
        Assert.Equal("Ready to Finalize", row.Status);
        Assert.Equal(lastDay.ToString("yyyy-MM-dd HH:mm"), row.FinalPayDueAt);   // CA: final wages due at discharge
        Assert.Equal(row.Id, EmployeeCenterService.ActiveSeparation(id)!.Id);
        Assert.Contains("already has an active separation", Assert.Throws<InvalidOperationException>(() => EmployeeCenterService.SeedOffboarding(id, "Other Separation", lastDay)).Message);

        var finalized = EmployeeCenterService.FinalizeSeparation(row.Id);
        Assert.Equal("Open", finalized.Status);
        Assert.Equal("Terminated", EmployeeCenterService.Get(id)!.Status);
        Assert.DoesNotContain(EmployeeTimeEntryService.ActiveEmployees(), x => x.Id == id);
        Assert.Contains(EmployeeCenterService.History(id), h => h.Type == "Separation Finalized");

        // Completing the required offboarding tasks closes the workflow.
        foreach (var task in EmployeeCenterService.OnboardingTasks(id).Where(t => t.Phase == "Offboarding" && t.Required))
            EmployeeCenterService.SetTaskComplete(id, task.Id, true);
        Assert.Equal("Complete", EmployeeCenterService.Separations(id).Single().Status);
        Assert.Null(EmployeeCenterService.ActiveSeparation(id));
    }
}
