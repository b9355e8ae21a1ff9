namespace IxvoLor.App.Models;

/// <summary>
/// One line of the Employee Center list: who the person is, their status and job, pay (0 when the
/// viewer may not see compensation) and how many onboarding tasks are complete out of the total.
/// </summary>
public sealed class EmployeeRow
{
    public string Id { get; set; } = "";
    public string EmployeeNo { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string Status { get; set; } = "";
    public string JobTitle { get; set; } = "";
    public string Department { get; set; } = "";
    public string PayType { get; set; } = "";
    public double CurrentRate { get; set; }
    /// <summary>
    /// The hire date, or the intended start date when there is no hire date yet (yyyy-MM-dd text).
    /// </summary>
    public string HireDate { get; set; } = "";
    public int OnboardingCompleted { get; set; }
    public int OnboardingTotal { get; set; }
    public string DisplayName => $"{FirstName} {LastName}".Trim();
}

/// <summary>
/// The full editable employee record as stored in the Employees table; dates are yyyy-MM-dd text
/// and "" means no date.
/// </summary>
public sealed class EmployeeDetail
{
    public string Id { get; set; } = "";
    public string EmployeeNo { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string MiddleName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string PreferredName { get; set; } = "";
    public string PersonalEmail { get; set; } = "";
    public string WorkEmail { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Address1 { get; set; } = "";
    public string Address2 { get; set; } = "";
    public string City { get; set; } = "";
    public string State { get; set; } = "";
    public string Zip { get; set; } = "";
    public string IntendedStartDate { get; set; } = "";
    public string HireDate { get; set; } = "";
    public string Status { get; set; } = "Pending";
    public string JobTitle { get; set; } = "";
    public string Department { get; set; } = "";
    public string Supervisor { get; set; } = "";
    public string EmploymentType { get; set; } = "Full-Time";
    public string PayType { get; set; } = "Hourly";
    /// <summary>
    /// Hourly rate for Hourly pay, annual salary for Salary pay.
    /// </summary>
    public double CurrentRate { get; set; }
    public double StandardHoursPerWeek { get; set; } = 40;
    public string WorkLocation { get; set; } = "";
    /// <summary>
    /// Primary work state; it decides which state onboarding and offboarding rules apply.
    /// </summary>
    public string WorkState { get; set; } = "";
    public string OnboardingTemplate { get; set; } = "Auto";
    public string Notes { get; set; } = "";
}

/// <summary>
/// One employee document / compliance evidence record. SourceAttachmentPath is not stored: it names
/// a newly chosen file that the save encrypts into FilePath and hashes into FileHash.
/// </summary>
public sealed class EmployeeDocumentRow
{
    public string Id { get; set; } = "";
    public string DocumentType { get; set; } = "";
    public string Title { get; set; } = "";
    public string Version { get; set; } = "";
    public string Status { get; set; } = "Pending";
    public string DeliveredAt { get; set; } = "";
    public string AcknowledgedAt { get; set; } = "";
    public string ExpiresAt { get; set; } = "";
    public string EffectiveDate { get; set; } = "";
    public string DeliveryMethod { get; set; } = "";
    public string ViewedAt { get; set; } = "";
    public string AcknowledgmentMethod { get; set; } = "";
    public string EvidenceType { get; set; } = "";
    public string FilePath { get; set; } = "";
    public string FileHash { get; set; } = "";
    public string OfficialSource { get; set; } = "";
    public string RuleKey { get; set; } = "";
    public string EvidenceRequirement { get; set; } = "None";
    public string Notes { get; set; } = "";
    public string SourceAttachmentPath { get; set; } = "";
}

/// <summary>
/// One line of an employee's history timeline: an employment event or, for users who may view
/// pay, a compensation change.
/// </summary>
public sealed class EmployeeHistoryRow
{
    public string Date { get; set; } = "";
    public string Type { get; set; } = "";
    public string Description { get; set; } = "";
}

/// <summary>
/// One training, certification, license, permit or card held by an employee; dates are yyyy-MM-dd
/// text and "" means none.
/// </summary>
public sealed class EmployeeTrainingRow
{
    public string Id { get; set; } = "";
    public string RecordType { get; set; } = "Training";
    public string Name { get; set; } = "";
    public string ReferenceNo { get; set; } = "";
    public string IssuedDate { get; set; } = "";
    public string ExpiresDate { get; set; } = "";
    public string Status { get; set; } = "Current";
    public string Notes { get; set; } = "";
}

/// <summary>
/// One separation / offboarding workflow for an employee or contractor, with its deadlines as
/// text (or a note when a deadline does not apply).
/// </summary>
public sealed class EmployeeSeparationRow
{
    public string Id { get; set; } = "";
    public string SeparationType { get; set; } = "";
    public string LastDay { get; set; } = "";
    public string SeparationAt { get; set; } = "";
    public string FinalPayDueAt { get; set; } = "";
    public string I9RetainUntil { get; set; } = "";
    public string Status { get; set; } = "";
    public string FinalizedAt { get; set; } = "";
    public string Notes { get; set; } = "";
}

/// <summary>
/// One onboarding or offboarding checklist task; offboarding tasks carry their separation's Id as
/// WorkflowId.
/// </summary>
public sealed class EmployeeOnboardingTaskRow
{
    public string Id { get; set; } = "";
    public int SortOrder { get; set; }
    public string Category { get; set; } = "";
    public string Title { get; set; } = "";
    public string Owner { get; set; } = "";
    public string DueDate { get; set; } = "";
    public string Status { get; set; } = "";
    public bool Required { get; set; }
    public string Notes { get; set; } = "";
    public string Phase { get; set; } = "";
    public string LifecycleStage { get; set; } = "";
    public bool RequiredForStart { get; set; }
    public bool RequiredForOnboardingCompletion { get; set; }
    public string EvidenceRequirement { get; set; } = "";
    public string RuleKey { get; set; } = "";
    public string WorkflowId { get; set; } = "";
}

/// <summary>
/// One self-onboarding access code as kept in history: only its last four characters are stored.
/// </summary>
public sealed class EmployeeOnboardingInviteRow
{
    public string Id { get; set; } = "";
    public string CodeLast4 { get; set; } = "";
    public string Status { get; set; } = "";
    public string ExpiresAt { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public string UsedAt { get; set; } = "";
    public string CompletedAt { get; set; } = "";
}

/// <summary>
/// A newly created self-onboarding access code; the raw code exists only here and is never stored.
/// </summary>
public sealed class EmployeeOnboardingInviteResult
{
    public string InviteId { get; set; } = "";
    public string AccessCode { get; set; } = "";
    public string ExpiresAt { get; set; } = "";
}

/// <summary>
/// What an employee sees of their own record after opening self-onboarding with an access code.
/// </summary>
public sealed class EmployeeSelfServiceSession
{
    public string EmployeeId { get; set; } = "";
    public string EmployeeNo { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string MiddleName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string PreferredName { get; set; } = "";
    public string PersonalEmail { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Address1 { get; set; } = "";
    public string Address2 { get; set; } = "";
    public string City { get; set; } = "";
    public string State { get; set; } = "";
    public string Zip { get; set; } = "";
    public string IntendedStartDate { get; set; } = "";
}

/// <summary>
/// The personal and contact fields an employee may change through self-onboarding.
/// </summary>
public sealed class EmployeeSelfServiceUpdate
{
    public string PreferredName { get; set; } = "";
    public string PersonalEmail { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Address1 { get; set; } = "";
    public string Address2 { get; set; } = "";
    public string City { get; set; } = "";
    public string State { get; set; } = "";
    public string Zip { get; set; } = "";
}

/// <summary>
/// Company-wide Smart Onboarding counters; each is 0 when the viewer lacks the matching view
/// permission.
/// </summary>
public sealed class SmartOnboardingOverview
{
    public int OverdueTasks { get; set; }
    public int DueNext7Days { get; set; }
    public int PendingDocuments { get; set; }
    public int TrainingExpiring30Days { get; set; }
    public int ActiveInvites { get; set; }
    public int OpenOffboarding { get; set; }
}

/// <summary>
/// An employee offered for hours entry. ToString gives number and name so combo boxes show it
/// without a display path.
/// </summary>
public sealed record EmployeeTimeChoice(string Id, string EmployeeNo, string EmployeeName)
{
    public override string ToString() => EmployeeNo + " — " + EmployeeName;
}

/// <summary>
/// One saved day of regular and overtime hours for an employee.
/// </summary>
public sealed class EmployeeTimeEntryRow
{
    public string Id { get; set; } = "";
    public string EmployeeId { get; set; } = "";
    public string EmployeeNo { get; set; } = "";
    public string EmployeeName { get; set; } = "";
    public DateTime WorkDate { get; set; }
    public double RegularHours { get; set; }
    public double OvertimeHours { get; set; }
    public string Notes { get; set; } = "";
}
