/*
 * Keeps the employee records of a SQLite-backed app and runs their hiring and separation
 * workflows. Every public entry point checks permissions and, for writes, the license, then opens
 * its own connection. Writes run in one transaction that ends with an audit entry. Onboarding
 * starts when a template of tasks is resolved and seeded into EmployeeOnboardingTasks, with a
 * parallel register of compliance documents in EmployeeDocuments. Completing a task may require a
 * linked document record, matched by RuleKey, and then recalculates the employee's lifecycle
 * status. A hashed access code lets a new hire fill in their own fields on this computer.
 * Offboarding seeds a separation row plus linked tasks, which are finalized once the separation
 * time has passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;
using IxvoLor.App.Models;

namespace IxvoLor.App.Services;

/// <summary>
/// Static service with no instance state; the only shared data are the constant
/// catalog-verification marker and the option arrays below, so every call reloads what it needs
/// from the database.
/// </summary>
public static class EmployeeCenterService
{
    /// <summary>
    /// Appended to the notes and version text of seeded compliance documents, so the register shows
    /// how current the rule catalog was when each record was built.
    /// </summary>
    private const string ComplianceCatalogVerifiedThrough = "2026-10-22";

    /// <summary>
    /// Validate accepts only these exact values, compared with case. List's ORDER BY ranks the
    /// first five in this same sequence and puts Inactive and Terminated last.
    /// </summary>
    public static readonly string[] Statuses = ["Pending","Onboarding","Ready to Start","Active","Leave","Inactive","Terminated"];
    /// <summary>
    /// The "Contractor / Non-Employee" entry is compared by literal text throughout this class. It
    /// switches off the work-state requirement and selects the contractor branches of
    /// BuildTemplate, SeedComplianceDocuments and SeedOffboarding.
    /// </summary>
    public static readonly string[] EmploymentTypes = ["Full-Time","Part-Time","Temporary","Seasonal","Intern","Contractor / Non-Employee"];
    /// <summary>
    /// Validate rejects any pay type not listed here. History uses "Salary" to choose a per-year
    /// suffix and treats every other type as per-hour.
    /// </summary>
    public static readonly string[] PayTypes = ["Hourly","Salary"];
    /// <summary>
    /// "Auto" is stored when no template is chosen and makes ResolveTemplate infer one. The other
    /// names are matched exactly by BuildTemplate to add template-specific safety tasks.
    /// </summary>
    public static readonly string[] TemplateNames = ["Auto","General Small Business","Construction Field Employee","Landscaping Crew Member","Janitorial Employee","Truck Driver","Office Employee","Pilot / Escort Driver"];

    /// <summary>
    /// Returns the grid rows with onboarding progress counts. Filters default to current Active
    /// employees and no search text.
    /// </summary>
    public static List<EmployeeRow> List(string statusFilter = "Active", string search = "")
    {
        PermissionService.Demand(PermissionService.Code("Employees", "View"), "view Employee Center");
        using var c = Database.Open();
        using var cmd = c.CreateCommand();
        var where = new List<string>();
        // A blank filter or "All", in any case, adds no status condition. "Current" expands to
        // every status except Inactive and Terminated. Any other text must equal a stored status
        // exactly.
        if (!string.IsNullOrWhiteSpace(statusFilter) && !statusFilter.Equals("All", StringComparison.OrdinalIgnoreCase))
        {
            if (statusFilter.Equals("Current", StringComparison.OrdinalIgnoreCase)) where.Add("e.Status IN ('Pending','Onboarding','Ready to Start','Active','Leave')");
            else { where.Add("e.Status=$status"); cmd.Parameters.AddWithValue("$status", statusFilter); }
        }
        // Each search term is tested against five columns with OR. That group is then ANDed with
        // the status filter, so both must match.
        if (!string.IsNullOrWhiteSpace(search))
        {
            where.Add("(e.EmployeeNo LIKE $q OR e.FirstName LIKE $q OR e.LastName LIKE $q OR e.JobTitle LIKE $q OR e.Department LIKE $q)");
            // The term is trimmed and wrapped in % wildcards for a contains-match. For example, "
            // smith " becomes "%smith%". SQLite's LIKE ignores case for ASCII letters by default.
            cmd.Parameters.AddWithValue("$q", "%" + search.Trim() + "%");
        }
        // The WHERE clause is built from fixed fragments, and user values travel only as
        // parameters. Tasks with a NULL phase count as Onboarding. COUNT over t.Id ignores the
        // NULLs from the LEFT JOIN, so an employee with no tasks reports 0 of 0 rather than 1.
        cmd.CommandText = $@"
SELECT e.Id,e.EmployeeNo,e.FirstName,e.LastName,e.Status,COALESCE(e.JobTitle,''),COALESCE(e.Department,''),e.PayType,e.CurrentRate,
       COALESCE(e.HireDate,e.IntendedStartDate,''),
       COALESCE(SUM(CASE WHEN COALESCE(t.Phase,'Onboarding')='Onboarding' AND t.Status='Complete' THEN 1 ELSE 0 END),0),COUNT(CASE WHEN COALESCE(t.Phase,'Onboarding')='Onboarding' THEN t.Id END)
FROM Employees e LEFT JOIN EmployeeOnboardingTasks t ON t.EmployeeId=e.Id" + (where.Count == 0 ? "" : " WHERE " + string.Join(" AND ", where)) + " GROUP BY e.Id ORDER BY CASE e.Status WHEN 'Pending' THEN 0 WHEN 'Onboarding' THEN 1 WHEN 'Ready to Start' THEN 2 WHEN 'Active' THEN 3 WHEN 'Leave' THEN 4 ELSE 5 END,e.LastName,e.FirstName";
        using var r = cmd.ExecuteReader();
        var list = new List<EmployeeRow>();
        while (r.Read()) list.Add(new EmployeeRow { Id=r.GetString(0), EmployeeNo=r.GetString(1), FirstName=r.GetString(2), LastName=r.GetString(3), Status=r.GetString(4), JobTitle=r.GetString(5), Department=r.GetString(6), PayType=r.GetString(7), CurrentRate=PermissionService.HasPermission(PermissionService.Code("EmployeeCompensation", "View")) ? r.GetDouble(8) : 0, HireDate=r.GetString(9), OnboardingCompleted=r.GetInt32(10), OnboardingTotal=r.GetInt32(11) });
        return list;
    }

    /// <summary>
    /// Returns null when no employee has the id. Callers get a copy in which fields the current
    /// user may not see are blanked.
    /// </summary>
    public static EmployeeDetail? Get(string id)
    {
        PermissionService.Demand(PermissionService.Code("Employees", "View"), "view an employee");
        using var c = Database.Open();
        using var cmd = c.CreateCommand();
        // COALESCE turns NULL optional columns into empty strings, so the GetString calls below do
        // not fail on NULL. A missing template reads back as "Auto".
        cmd.CommandText = @"SELECT Id,EmployeeNo,FirstName,COALESCE(MiddleName,''),LastName,COALESCE(PreferredName,''),COALESCE(PersonalEmail,''),COALESCE(WorkEmail,''),COALESCE(Phone,''),
COALESCE(Address1,''),COALESCE(Address2,''),COALESCE(City,''),COALESCE(State,''),COALESCE(Zip,''),COALESCE(IntendedStartDate,''),COALESCE(HireDate,''),Status,
COALESCE(JobTitle,''),COALESCE(Department,''),COALESCE(Supervisor,''),EmploymentType,PayType,CurrentRate,StandardHoursPerWeek,COALESCE(WorkLocation,''),COALESCE(WorkState,''),COALESCE(OnboardingTemplate,'Auto'),COALESCE(Notes,'')
FROM Employees WHERE Id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        // The column order must match the SELECT above, position by position, and GetWithin
        // repeats the same mapping.
        var employee = new EmployeeDetail { Id=r.GetString(0), EmployeeNo=r.GetString(1), FirstName=r.GetString(2), MiddleName=r.GetString(3), LastName=r.GetString(4), PreferredName=r.GetString(5), PersonalEmail=r.GetString(6), WorkEmail=r.GetString(7), Phone=r.GetString(8), Address1=r.GetString(9), Address2=r.GetString(10), City=r.GetString(11), State=r.GetString(12), Zip=r.GetString(13), IntendedStartDate=r.GetString(14), HireDate=r.GetString(15), Status=r.GetString(16), JobTitle=r.GetString(17), Department=r.GetString(18), Supervisor=r.GetString(19), EmploymentType=r.GetString(20), PayType=r.GetString(21), CurrentRate=r.GetDouble(22), StandardHoursPerWeek=r.GetDouble(23), WorkLocation=r.GetString(24), WorkState=r.GetString(25), OnboardingTemplate=r.GetString(26), Notes=r.GetString(27) };
        // Masking happens after the read, so the object holds blanks and zeros rather than NULLs.
        // Save treats such blanks as ordinary input, which is why it restores sensitive fields
        // from the stored row when the saver lacks rights.
        if (!PermissionService.HasPermission(PermissionService.Code("EmployeeSensitiveData", "View"))) { employee.PersonalEmail=""; employee.Phone=""; employee.Address1=""; employee.Address2=""; employee.City=""; employee.State=""; employee.Zip=""; }
        if (!PermissionService.HasPermission(PermissionService.Code("EmployeeCompensation", "View"))) { employee.CurrentRate=0; employee.StandardHoursPerWeek=0; }
        return employee;
    }

    /// <summary>
    /// Upserts an employee and returns its id. A blank Id means create. The reason text is attached
    /// to any history entries this save writes.
    /// </summary>
    public static string Save(EmployeeDetail employee, string reason = "")
    {
        bool isNew = string.IsNullOrWhiteSpace(employee.Id);
        // The basic right depends on the operation, Create for new records and Edit for existing
        // ones. It governs the name, job, status and similar fields.
        bool canBasic = isNew ? PermissionService.HasPermission(PermissionService.Code("Employees", "Create")) : PermissionService.HasPermission(PermissionService.Code("Employees", "Edit"));
        // Sensitive contact fields and compensation each need both View and Edit. Edit alone is
        // not enough, because without View the form would have shown masked values that would then
        // be written back.
        bool canSensitive = PermissionService.HasPermission(PermissionService.Code("EmployeeSensitiveData", "View")) && PermissionService.HasPermission(PermissionService.Code("EmployeeSensitiveData", "Edit"));
        bool canCompensation = PermissionService.HasPermission(PermissionService.Code("EmployeeCompensation", "View")) && PermissionService.HasPermission(PermissionService.Code("EmployeeCompensation", "Edit"));
        if (isNew && !canBasic) PermissionService.Demand(PermissionService.Code("Employees", "Create"), "create an employee");
        // An existing record may be saved by someone holding any one of the three rights. The
        // fields outside their rights are copied back from the stored row further down.
        if (!isNew && !(canBasic || canSensitive || canCompensation)) PermissionService.Demand(PermissionService.Code("Employees", "Edit"), "edit an employee");
        LicenseService.EnsureWriteAllowed(isNew ? "creating an employee" : "editing an employee");
        // Everything from here to the commit shares one transaction. A thrown validation or
        // permission error therefore leaves nothing written.
        using var c = Database.Open(); using var tx = c.BeginTransaction();
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        string user = SessionService.Current?.Username ?? "SYSTEM";
        // Read inside the transaction so the preserve-and-compare steps work from the same row
        // that the upsert will replace. It is null for new records or when the id does not exist.
        var before = isNew ? null : GetWithin(c, tx, employee.Id);
        // Users without the basic right cannot change identity or job fields. Their submitted
        // values are replaced with the stored ones, so they can only affect sensitive or
        // compensation data.
        if (before is not null && !canBasic)
        {
            employee.FirstName = before.FirstName; employee.MiddleName = before.MiddleName; employee.LastName = before.LastName; employee.PreferredName = before.PreferredName; employee.WorkEmail = before.WorkEmail;
            employee.IntendedStartDate = before.IntendedStartDate; employee.HireDate = before.HireDate; employee.Status = before.Status; employee.JobTitle = before.JobTitle; employee.Department = before.Department; employee.Supervisor = before.Supervisor;
            employee.EmploymentType = before.EmploymentType; employee.WorkLocation = before.WorkLocation; employee.WorkState = before.WorkState; employee.OnboardingTemplate = before.OnboardingTemplate; employee.Notes = before.Notes;
        }
        // Employees need a work state for the jurisdiction rules. When it is blank, the company's
        // configured state is preferred over the employee's home state. For example, a company
        // setting of "ca" yields "CA", and with no setting a home State of " nv " yields "NV".
        if (!employee.EmploymentType.Equals("Contractor / Non-Employee", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(employee.WorkState))
        {
            var companyState = CompanyStateWithin(c, tx);
            if (!string.IsNullOrWhiteSpace(companyState)) employee.WorkState = companyState;
            else if (!string.IsNullOrWhiteSpace(employee.State)) employee.WorkState = employee.State.Trim().ToUpperInvariant();
        }
        // Validation runs after the work-state default has been filled in, but before the
        // permission resets below replace sensitive and pay fields.
        Validate(employee);
        // A new record created without sensitive rights stores blank contact fields. An edit
        // without them keeps whatever the database already holds.
        if (isNew && !canSensitive) { employee.PersonalEmail=""; employee.Phone=""; employee.Address1=""; employee.Address2=""; employee.City=""; employee.State=""; employee.Zip=""; }
        else if (before is not null && !canSensitive) { employee.PersonalEmail=before.PersonalEmail; employee.Phone=before.Phone; employee.Address1=before.Address1; employee.Address2=before.Address2; employee.City=before.City; employee.State=before.State; employee.Zip=before.Zip; }
        // The compensation reset follows the same pattern. New records default to Hourly at 0 rate
        // and 0 hours, and edits keep the stored values.
        if (isNew && !canCompensation) { employee.PayType="Hourly"; employee.CurrentRate=0; employee.StandardHoursPerWeek=0; }
        else if (before is not null && !canCompensation) { employee.PayType=before.PayType; employee.CurrentRate=before.CurrentRate; employee.StandardHoursPerWeek=before.StandardHoursPerWeek; }
        // Moving a record into Inactive or Terminated from any other status also needs the
        // termination Adjust right. Saving a record that is already in that status does not
        // trigger the check.
        if (before is not null && IsSeparation(before.Status, employee.Status) && before.Status != employee.Status)
            PermissionService.Demand(PermissionService.Code("EmployeeTermination", "Adjust"), "inactivate or terminate an employee");
        // New ids are GUID strings. The employee number is assigned inside this transaction, and
        // edits always keep the stored number, whatever the caller sent.
        if (isNew) { employee.Id = Guid.NewGuid().ToString(); employee.EmployeeNo = NextEmployeeNumber(c, tx); }
        else if (before is not null) employee.EmployeeNo = before.EmployeeNo;
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            // The upsert leaves CreatedAt, CreatedBy and EmployeeNo untouched on update, so those
            // are fixed at creation.
            cmd.CommandText = @"INSERT INTO Employees(Id,EmployeeNo,FirstName,MiddleName,LastName,PreferredName,PersonalEmail,WorkEmail,Phone,Address1,Address2,City,State,Zip,IntendedStartDate,HireDate,Status,JobTitle,Department,Supervisor,EmploymentType,PayType,CurrentRate,StandardHoursPerWeek,WorkLocation,WorkState,OnboardingTemplate,Notes,CreatedAt,CreatedBy,UpdatedAt,UpdatedBy)
VALUES($id,$no,$first,$middle,$last,$pref,$pemail,$wemail,$phone,$a1,$a2,$city,$state,$zip,$intent,$hire,$status,$title,$dept,$sup,$etype,$ptype,$rate,$hours,$location,$workState,$template,$notes,$created,$createdBy,$updated,$updatedBy)
ON CONFLICT(Id) DO UPDATE SET FirstName=excluded.FirstName,MiddleName=excluded.MiddleName,LastName=excluded.LastName,PreferredName=excluded.PreferredName,PersonalEmail=excluded.PersonalEmail,WorkEmail=excluded.WorkEmail,Phone=excluded.Phone,Address1=excluded.Address1,Address2=excluded.Address2,City=excluded.City,State=excluded.State,Zip=excluded.Zip,IntendedStartDate=excluded.IntendedStartDate,HireDate=excluded.HireDate,Status=excluded.Status,JobTitle=excluded.JobTitle,Department=excluded.Department,Supervisor=excluded.Supervisor,EmploymentType=excluded.EmploymentType,PayType=excluded.PayType,CurrentRate=excluded.CurrentRate,StandardHoursPerWeek=excluded.StandardHoursPerWeek,WorkLocation=excluded.WorkLocation,WorkState=excluded.WorkState,OnboardingTemplate=excluded.OnboardingTemplate,Notes=excluded.Notes,UpdatedAt=excluded.UpdatedAt,UpdatedBy=excluded.UpdatedBy";
            AddEmployeeParameters(cmd, employee, now, user, isNew);
            // Both the insert and the update path affect exactly one row. Any other count aborts
            // the transaction before history or audit rows are written.
            if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("The employee was not saved exactly once.");
        }
        if (isNew)
        {
            // For example, a Pending hire with no job title produces "Employee record created as
            // Pending —", and TrimEnd strips the trailing dash and spaces. The effective date
            // falls back from intended start to hire date to today.
            AddEmploymentHistory(c, tx, employee.Id, employee.IntendedStartDateOrToday(), "Hire Created", $"Employee record created as {employee.Status} — {employee.JobTitle}".TrimEnd(' ','—'), now, user);
            // Initial compensation is recorded only when the saver may manage pay and a rate or
            // hours value is positive, so a zero-pay record gets no history row.
            if (canCompensation && (employee.CurrentRate > 0 || employee.StandardHoursPerWeek > 0))
                AddCompensationHistory(c, tx, employee.Id, employee.IntendedStartDateOrToday(), employee.PayType, employee.CurrentRate, employee.StandardHoursPerWeek, string.IsNullOrWhiteSpace(reason) ? "Initial compensation" : reason, now, user);
        }
        else if (before is not null)
        {
            // A change counts when the pay type differs, ignoring case, or when rate or hours move
            // by more than 0.0001. This keeps floating-point round trips from logging false
            // changes. The entry's effective date is today, not the start date.
            if (canCompensation && (!string.Equals(before.PayType, employee.PayType, StringComparison.OrdinalIgnoreCase) || Math.Abs(before.CurrentRate-employee.CurrentRate)>.0001 || Math.Abs(before.StandardHoursPerWeek-employee.StandardHoursPerWeek)>.0001))
                AddCompensationHistory(c, tx, employee.Id, DateTime.Today.ToString("yyyy-MM-dd"), employee.PayType, employee.CurrentRate, employee.StandardHoursPerWeek, string.IsNullOrWhiteSpace(reason) ? "Compensation changed" : reason, now, user);
            // Writes one history row per tracked field that changed. Fields restored from the
            // stored row compare equal and so produce nothing.
            RecordEmploymentChanges(c, tx, before, employee, now, user, reason);
        }
        // The audit entry goes into the same transaction, so it commits only when the save does.
        AuditService.Log(c, tx, isNew ? "ADD" : "EDIT", "Employee", employee.EmployeeNo, $"{employee.FirstName} {employee.LastName}; status {employee.Status}; title {employee.JobTitle}");
        tx.Commit(); return employee.Id;
    }

    /// <summary>
    /// Reads the company's configured state from Settings. A missing row gives an empty string, and
    /// the value is trimmed and upper-cased to match how WorkState is stored.
    /// </summary>
    private static string CompanyStateWithin(SqliteConnection c, SqliteTransaction tx)
    {
        using var cmd = c.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = "SELECT Value FROM Settings WHERE Key='CompanyState' LIMIT 1";
        return (cmd.ExecuteScalar()?.ToString() ?? "").Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Builds the onboarding checklist from the resolved template and returns how many tasks were
    /// inserted. With refreshMissingOnly it adds only the tasks the employee does not already have,
    /// so it can be run again safely.
    /// </summary>
    public static int SeedOnboarding(string employeeId, bool refreshMissingOnly = true)
    {
        PermissionService.Demand(PermissionService.Code("EmployeeOnboarding", "View"), "view employee onboarding before changing it");
        PermissionService.Demand(PermissionService.Code("EmployeeOnboarding", "Edit"), "build an employee onboarding checklist");
        LicenseService.EnsureWriteAllowed("building an employee onboarding checklist");
        using var c = Database.Open(); using var tx = c.BeginTransaction();
        // A missing employee or a blank work state throws before any insert, so nothing partial is
        // saved.
        var employee = GetWithin(c, tx, employeeId) ?? throw new InvalidOperationException("Employee was not found.");
        if (string.IsNullOrWhiteSpace(employee.WorkState)) throw new InvalidOperationException("Primary work state is required before Smart Onboarding can build jurisdiction-specific requirements.");
        string template = ResolveTemplate(employee);
        var tasks = BuildTemplate(employee, template);
        // Due dates are offsets from this base date: the intended start, then the hire date, then
        // today when neither parses.
        DateTime baseDate = ParseDate(employee.IntendedStartDate) ?? ParseDate(employee.HireDate) ?? DateTime.Today;
        string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"); string user = SessionService.Current?.Username ?? "SYSTEM";
        int added=0;
        // Sort positions step by 10 from 10. The skip path below also advances the counter, so
        // each template task keeps the same slot on every rebuild. For example, the third template
        // task is always 30.
        int sort=10;
        foreach (var task in tasks)
        {
            using (var check = c.CreateCommand())
            {
                // A task counts as present if either its rule key or its title matches an existing
                // row, so renamed titles with the same key are not added twice.
                check.Transaction=tx; check.CommandText="SELECT COUNT(*) FROM EmployeeOnboardingTasks WHERE EmployeeId=$e AND (RuleKey=$r OR Title=$t)";
                check.Parameters.AddWithValue("$e", employeeId); check.Parameters.AddWithValue("$r", task.RuleKey); check.Parameters.AddWithValue("$t", task.Title);
                // With refreshMissingOnly false this check is ignored and every template task is
                // inserted again.
                if (refreshMissingOnly && Convert.ToInt32(check.ExecuteScalar()??0)>0) { sort+=10; continue; }
            }
            using var cmd=c.CreateCommand(); cmd.Transaction=tx;
            cmd.CommandText="INSERT INTO EmployeeOnboardingTasks(Id,EmployeeId,SortOrder,Category,Title,Owner,DueOffsetDays,DueDate,Status,Required,RuleKey,Notes,CreatedAt,Phase,LifecycleStage,RequiredForStart,RequiredForOnboardingCompletion,EvidenceRequirement)\nVALUES($id,$e,$sort,$cat,$title,$owner,$offset,$due,'Not Started',$req,$rule,$notes,$created,'Onboarding',$stage,$start,$completion,$evidence)";
            // New tasks start as Not Started in the Onboarding phase. The start and completion
            // flags are stored as 1 or 0, which is what RecalculateOnboardingLifecycle counts on.
            cmd.Parameters.AddWithValue("$id", Guid.NewGuid().ToString()); cmd.Parameters.AddWithValue("$e", employeeId); cmd.Parameters.AddWithValue("$sort", sort); cmd.Parameters.AddWithValue("$cat", task.Category); cmd.Parameters.AddWithValue("$title", task.Title); cmd.Parameters.AddWithValue("$owner", task.Owner); cmd.Parameters.AddWithValue("$offset", task.DueOffsetDays); cmd.Parameters.AddWithValue("$due", CalculateDueDate(baseDate, task).ToString("yyyy-MM-dd")); cmd.Parameters.AddWithValue("$req", task.Required?1:0); cmd.Parameters.AddWithValue("$rule", task.RuleKey); cmd.Parameters.AddWithValue("$notes", task.Notes); cmd.Parameters.AddWithValue("$created", now); cmd.Parameters.AddWithValue("$stage", task.LifecycleStage); cmd.Parameters.AddWithValue("$start", task.RequiredForStart?1:0); cmd.Parameters.AddWithValue("$completion", task.RequiredForOnboardingCompletion?1:0); cmd.Parameters.AddWithValue("$evidence", task.EvidenceRequirement);
            cmd.ExecuteNonQuery(); added++; sort+=10;
        }
        // The first seeding stamps OnboardingStartedAt, and COALESCE keeps the original stamp on
        // later runs. Only a Pending employee moves to Onboarding. Other statuses, including
        // Active, stay as they are.
        using (var update=c.CreateCommand()){ update.Transaction=tx; update.CommandText="UPDATE Employees SET OnboardingStartedAt=COALESCE(OnboardingStartedAt,$now),Status=CASE WHEN Status='Pending' THEN 'Onboarding' ELSE Status END,UpdatedAt=$now,UpdatedBy=$by WHERE Id=$id"; update.Parameters.AddWithValue("$now",now); update.Parameters.AddWithValue("$by",user); update.Parameters.AddWithValue("$id",employeeId); update.ExecuteNonQuery(); }
        AuditService.Log(c,tx,"ONBOARD","Employee",employee.EmployeeNo,$"Smart Onboarding template {template}; {added} task(s) added"); tx.Commit(); return added;
    }

    /// <summary>
    /// Lists all lifecycle tasks for one employee. Onboarding-phase rows come first, then
    /// offboarding, each ordered by sort slot, due date and title.
    /// </summary>
    public static List<EmployeeOnboardingTaskRow> OnboardingTasks(string employeeId)
    {
        PermissionService.Demand(PermissionService.Code("EmployeeOnboarding", "View"), "view employee onboarding");
        using var c=Database.Open(); using var cmd=c.CreateCommand();
        // Rows stored before the phase and lifecycle columns existed are read with defaults:
        // Onboarding phase, PreStart stage and an evidence requirement of None.
        cmd.CommandText="SELECT Id,SortOrder,Category,Title,Owner,COALESCE(DueDate,''),Status,Required,COALESCE(Notes,''),COALESCE(Phase,'Onboarding'),COALESCE(LifecycleStage,'PreStart'),RequiredForStart,RequiredForOnboardingCompletion,COALESCE(EvidenceRequirement,'None'),COALESCE(RuleKey,''),COALESCE(WorkflowId,'') FROM EmployeeOnboardingTasks WHERE EmployeeId=$e ORDER BY CASE WHEN COALESCE(Phase,'Onboarding')='Onboarding' THEN 0 ELSE 1 END,SortOrder,DueDate,Title"; cmd.Parameters.AddWithValue("$e",employeeId);
        using var r=cmd.ExecuteReader(); var list=new List<EmployeeOnboardingTaskRow>(); while(r.Read()) list.Add(new EmployeeOnboardingTaskRow{ Id=r.GetString(0), SortOrder=r.GetInt32(1), Category=r.GetString(2), Title=r.GetString(3), Owner=r.GetString(4), DueDate=r.GetString(5), Status=r.GetString(6), Required=r.GetInt32(7)==1, Notes=r.GetString(8), Phase=r.GetString(9), LifecycleStage=r.GetString(10), RequiredForStart=r.GetInt32(11)==1, RequiredForOnboardingCompletion=r.GetInt32(12)==1, EvidenceRequirement=r.GetString(13), RuleKey=r.GetString(14), WorkflowId=r.GetString(15) });
        return list;
    }

    /// <summary>
    /// Marks one onboarding or offboarding task complete or reopens it, then updates the parent
    /// state: the employee's lifecycle for onboarding, the separation workflow for offboarding.
    /// </summary>
    public static void SetTaskComplete(string employeeId, string taskId, bool complete)
    {
        LicenseService.EnsureWriteAllowed("updating employee lifecycle tasks");
        using var c=Database.Open(); using var tx=c.BeginTransaction(); string now=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"); string user=SessionService.Current?.Username ?? "SYSTEM";
        string phase="Onboarding"; string evidenceRequirement="None"; string workflowId="";
        using(var lookup=c.CreateCommand()){
            // Matching on both task id and employee id stops a task id of another employee from
            // being changed through this call.
            lookup.Transaction=tx; lookup.CommandText="SELECT COALESCE(Phase,'Onboarding'),COALESCE(EvidenceRequirement,'None'),COALESCE(WorkflowId,'') FROM EmployeeOnboardingTasks WHERE Id=$id AND EmployeeId=$e"; lookup.Parameters.AddWithValue("$id",taskId); lookup.Parameters.AddWithValue("$e",employeeId);
            using var found=lookup.ExecuteReader(); if(!found.Read()) throw new InvalidOperationException("The employee lifecycle task was not found."); phase=found.GetString(0); evidenceRequirement=found.GetString(1); workflowId=found.GetString(2);
        }
        // The phase chooses the right: offboarding tasks need the termination Edit right, and
        // everything else needs the onboarding Edit right.
        PermissionService.Demand(PermissionService.Code(phase.Equals("Offboarding",StringComparison.OrdinalIgnoreCase)?"EmployeeTermination":"EmployeeOnboarding","Edit"), complete ? "complete an employee lifecycle task" : "reopen an employee lifecycle task");
        // Evidence is checked only when completing. Reopening never needs a document.
        if(complete) EnsureTaskEvidence(c,tx,employeeId,evidenceRequirement);
        using(var cmd=c.CreateCommand()){
            // Reopening clears CompletedAt and CompletedBy to NULL, so a task completed again
            // later gets fresh stamps.
            cmd.Transaction=tx; cmd.CommandText="UPDATE EmployeeOnboardingTasks SET Status=$s,CompletedAt=$at,CompletedBy=$by WHERE Id=$id AND EmployeeId=$e"; cmd.Parameters.AddWithValue("$s",complete?"Complete":"Not Started"); cmd.Parameters.AddWithValue("$at",complete?now:DBNull.Value); cmd.Parameters.AddWithValue("$by",complete?user:DBNull.Value); cmd.Parameters.AddWithValue("$id",taskId); cmd.Parameters.AddWithValue("$e",employeeId);
            if(cmd.ExecuteNonQuery()!=1) throw new InvalidOperationException("The employee lifecycle task was not updated.");
        }
        if(phase.Equals("Offboarding",StringComparison.OrdinalIgnoreCase)) {
            // An offboarding task without a workflow id cannot update a separation. Throwing here
            // rolls back the status change made just above.
            if(string.IsNullOrWhiteSpace(workflowId)) throw new InvalidOperationException("This offboarding task is not linked to a separation workflow. Refresh/rebuild the offboarding workflow before changing it.");
            // Counts the required, incomplete tasks of this same workflow. The row just updated is
            // already counted in its new state.
            using(var count=c.CreateCommand()){ count.Transaction=tx; count.CommandText="SELECT COUNT(*) FROM EmployeeOnboardingTasks WHERE EmployeeId=$e AND COALESCE(Phase,'Onboarding')='Offboarding' AND WorkflowId=$w AND Required=1 AND Status<>'Complete'"; count.Parameters.AddWithValue("$e",employeeId); count.Parameters.AddWithValue("$w",workflowId); int remaining=Convert.ToInt32(count.ExecuteScalar()??0);
                // Before finalization the separation status is left unchanged. After it, zero
                // remaining tasks gives Complete with a timestamp, and one or more gives Open with
                // CompletedAt cleared. Reopening a task therefore reverts a Complete workflow to
                // Open.
                using var update=c.CreateCommand(); update.Transaction=tx; update.CommandText="UPDATE EmployeeSeparations SET Status=CASE WHEN COALESCE(FinalizedAt,'')='' THEN Status WHEN $remaining=0 THEN 'Complete' ELSE 'Open' END,CompletedAt=CASE WHEN COALESCE(FinalizedAt,'')<>'' AND $remaining=0 THEN $at ELSE NULL END WHERE Id=$w AND EmployeeId=$e"; update.Parameters.AddWithValue("$remaining",remaining); update.Parameters.AddWithValue("$at",remaining==0?now:DBNull.Value); update.Parameters.AddWithValue("$e",employeeId); update.Parameters.AddWithValue("$w",workflowId); update.ExecuteNonQuery();
            }
        } else RecalculateOnboardingLifecycle(c,tx,employeeId,now,user);
        AuditService.Log(c,tx,complete?"COMPLETE":"REOPEN",phase.Equals("Offboarding",StringComparison.OrdinalIgnoreCase)?"Employee Offboarding":"Employee Onboarding",taskId,"Employee "+employeeId); tx.Commit();
    }

    /// <summary>
    /// Lists the employee's document records. Form I-9 records are dropped from the result unless
    /// the user has the I-9 View right.
    /// </summary>
    public static List<EmployeeDocumentRow> Documents(string employeeId)
    {
        PermissionService.Demand(PermissionService.Code("EmployeeDocuments", "View"), "view employee documents");
        bool canI9=PermissionService.HasPermission(PermissionService.Code("EmployeeI9", "View"));
        using var c=Database.Open(); using var cmd=c.CreateCommand(); cmd.CommandText="SELECT Id,DocumentType,Title,COALESCE(Version,''),Status,COALESCE(DeliveredAt,''),COALESCE(AcknowledgedAt,''),COALESCE(ExpiresAt,''),COALESCE(EffectiveDate,''),COALESCE(DeliveryMethod,''),COALESCE(ViewedAt,''),COALESCE(AcknowledgmentMethod,''),COALESCE(EvidenceType,''),COALESCE(FilePath,''),COALESCE(FileHash,''),COALESCE(OfficialSource,''),COALESCE(RuleKey,''),COALESCE(EvidenceRequirement,'None'),COALESCE(Notes,'') FROM EmployeeDocuments WHERE EmployeeId=$e ORDER BY DocumentType,Title"; cmd.Parameters.AddWithValue("$e",employeeId);
        // IsI9Document runs on each mapped row, so the filter also catches eligibility documents
        // titled with I-9 that have no I-9 rule key.
        using var r=cmd.ExecuteReader(); var list=new List<EmployeeDocumentRow>(); while(r.Read()){ var row=new EmployeeDocumentRow{ Id=r.GetString(0), DocumentType=r.GetString(1), Title=r.GetString(2), Version=r.GetString(3), Status=r.GetString(4), DeliveredAt=r.GetString(5), AcknowledgedAt=r.GetString(6), ExpiresAt=r.GetString(7), EffectiveDate=r.GetString(8), DeliveryMethod=r.GetString(9), ViewedAt=r.GetString(10), AcknowledgmentMethod=r.GetString(11), EvidenceType=r.GetString(12), FilePath=r.GetString(13), FileHash=r.GetString(14), OfficialSource=r.GetString(15), RuleKey=r.GetString(16), EvidenceRequirement=r.GetString(17), Notes=r.GetString(18) }; if(!IsI9Document(row) || canI9) list.Add(row); }
        return list;
    }
    /// <summary>
    /// Upserts a document record and returns its id. A blank Id creates a new record.
    /// </summary>
    public static string SaveDocument(string employeeId, EmployeeDocumentRow row)
    {
        PermissionService.Demand(PermissionService.Code("EmployeeDocuments", "View"), "view employee documents before changing them");
        PermissionService.Demand(PermissionService.Code("EmployeeDocuments", "Edit"), "save an employee document record");
        // Documents classified as I-9 need the I-9 View and Edit rights on top of the general
        // document rights.
        if(IsI9Document(row))
        {
            PermissionService.Demand(PermissionService.Code("EmployeeI9", "View"), "view Form I-9 / eligibility evidence before changing it");
            PermissionService.Demand(PermissionService.Code("EmployeeI9", "Edit"), "save Form I-9 / eligibility evidence");
        }
        LicenseService.EnsureWriteAllowed("saving an employee document record");
        if(string.IsNullOrWhiteSpace(row.Title)) throw new InvalidOperationException("Document title is required.");
        // A chosen source file is stored through the storage service before validation. Its stored
        // path and SHA-256 hash then overwrite the row's values, and the evidence type becomes
        // Digital Attachment.
        if(!string.IsNullOrWhiteSpace(row.SourceAttachmentPath))
        {
            var stored=EmployeeDocumentStorageService.Store(employeeId,row.SourceAttachmentPath);
            row.FilePath=stored.StoredPath; row.FileHash=stored.Sha256; row.EvidenceType="Digital Attachment";
        }
        // Runs after any attachment is stored, so a digital-evidence record that has just been
        // attached passes the file and hash checks.
        ValidateDocumentEvidence(row);
        // Timestamps are local-time text in the same fixed format used across this class.
        string id = string.IsNullOrWhiteSpace(row.Id) ? Guid.NewGuid().ToString() : row.Id; string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"); string user=SessionService.Current?.Username ?? "SYSTEM";
        using var c=Database.Open(); using var tx=c.BeginTransaction(); using var cmd=c.CreateCommand(); cmd.Transaction=tx;
        // CreatedAt and CreatedBy are left out of the update clause, so an edit keeps the original
        // creator.
        cmd.CommandText="INSERT INTO EmployeeDocuments(Id,EmployeeId,DocumentType,Title,Version,Status,DeliveredAt,AcknowledgedAt,ExpiresAt,EffectiveDate,DeliveryMethod,ViewedAt,AcknowledgmentMethod,EvidenceType,FilePath,FileHash,OfficialSource,RuleKey,EvidenceRequirement,Notes,CreatedAt,CreatedBy,UpdatedAt) VALUES($id,$e,$type,$title,$ver,$status,$del,$ack,$exp,$effective,$delivery,$viewed,$ackmethod,$evidence,$path,$hash,$source,$rule,$requirement,$notes,$now,$by,$now) ON CONFLICT(Id) DO UPDATE SET DocumentType=excluded.DocumentType,Title=excluded.Title,Version=excluded.Version,Status=excluded.Status,DeliveredAt=excluded.DeliveredAt,AcknowledgedAt=excluded.AcknowledgedAt,ExpiresAt=excluded.ExpiresAt,EffectiveDate=excluded.EffectiveDate,DeliveryMethod=excluded.DeliveryMethod,ViewedAt=excluded.ViewedAt,AcknowledgmentMethod=excluded.AcknowledgmentMethod,EvidenceType=excluded.EvidenceType,FilePath=excluded.FilePath,FileHash=excluded.FileHash,OfficialSource=excluded.OfficialSource,RuleKey=excluded.RuleKey,EvidenceRequirement=excluded.EvidenceRequirement,Notes=excluded.Notes,UpdatedAt=excluded.UpdatedAt";
        // The defaults are type Other and status Pending. Blank date fields become NULL through
        // DbNull, so they read back as empty strings through COALESCE.
        cmd.Parameters.AddWithValue("$id",id); cmd.Parameters.AddWithValue("$e",employeeId); cmd.Parameters.AddWithValue("$type",string.IsNullOrWhiteSpace(row.DocumentType)?"Other":row.DocumentType.Trim()); cmd.Parameters.AddWithValue("$title",row.Title.Trim()); cmd.Parameters.AddWithValue("$ver",row.Version ?? ""); cmd.Parameters.AddWithValue("$status",string.IsNullOrWhiteSpace(row.Status)?"Pending":row.Status); cmd.Parameters.AddWithValue("$del",DbNull(row.DeliveredAt)); cmd.Parameters.AddWithValue("$ack",DbNull(row.AcknowledgedAt)); cmd.Parameters.AddWithValue("$exp",DbNull(row.ExpiresAt)); cmd.Parameters.AddWithValue("$effective",DbNull(row.EffectiveDate)); cmd.Parameters.AddWithValue("$delivery",row.DeliveryMethod??""); cmd.Parameters.AddWithValue("$viewed",DbNull(row.ViewedAt)); cmd.Parameters.AddWithValue("$ackmethod",row.AcknowledgmentMethod??""); cmd.Parameters.AddWithValue("$evidence",row.EvidenceType??""); cmd.Parameters.AddWithValue("$path",row.FilePath??""); cmd.Parameters.AddWithValue("$hash",row.FileHash??""); cmd.Parameters.AddWithValue("$source",row.OfficialSource??""); cmd.Parameters.AddWithValue("$rule",row.RuleKey??""); cmd.Parameters.AddWithValue("$requirement",row.EvidenceRequirement??"None"); cmd.Parameters.AddWithValue("$notes",row.Notes??""); cmd.Parameters.AddWithValue("$now",now); cmd.Parameters.AddWithValue("$by",user); cmd.ExecuteNonQuery(); AuditService.Log(c,tx,"SAVE","Employee Document",id,$"{row.Title}; {row.Status}; evidence {row.EvidenceType}"); tx.Commit(); return id;
    }

    /// <summary>
    /// Lists training and credential records, soonest expiry first. Rows with no expiry date sort
    /// after every dated row.
    /// </summary>
    public static List<EmployeeTrainingRow> Training(string employeeId)
    {
        PermissionService.Demand(PermissionService.Code("EmployeeTraining", "View"), "view employee training and credentials");
        using var c=Database.Open(); using var cmd=c.CreateCommand(); cmd.CommandText="SELECT Id,RecordType,Name,COALESCE(ReferenceNo,''),COALESCE(IssuedDate,''),COALESCE(ExpiresDate,''),Status,COALESCE(Notes,'') FROM EmployeeTrainingCredentials WHERE EmployeeId=$e ORDER BY COALESCE(ExpiresDate,'9999-12-31'),Name"; cmd.Parameters.AddWithValue("$e",employeeId); using var r=cmd.ExecuteReader(); var list=new List<EmployeeTrainingRow>(); while(r.Read()) list.Add(new EmployeeTrainingRow{ Id=r.GetString(0), RecordType=r.GetString(1), Name=r.GetString(2), ReferenceNo=r.GetString(3), IssuedDate=r.GetString(4), ExpiresDate=r.GetString(5), Status=r.GetString(6), Notes=r.GetString(7) }); return list;
    }
    /// <summary>
    /// Upserts a training or credential record with defaults of type Training and status Current.
    /// It returns the id and keeps the original creator on update.
    /// </summary>
    public static string SaveTraining(string employeeId, EmployeeTrainingRow row)
    {
        PermissionService.Demand(PermissionService.Code("EmployeeTraining", "View"), "view employee training before changing it");
        PermissionService.Demand(PermissionService.Code("EmployeeTraining", "Edit"), "save employee training or credential");
        LicenseService.EnsureWriteAllowed("saving employee training or credential");
        if(string.IsNullOrWhiteSpace(row.Name)) throw new InvalidOperationException("Training / credential name is required.");
        string id=string.IsNullOrWhiteSpace(row.Id)?Guid.NewGuid().ToString():row.Id; string now=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"); string user=SessionService.Current?.Username ?? "SYSTEM";
        using var c=Database.Open(); using var tx=c.BeginTransaction(); using var cmd=c.CreateCommand(); cmd.Transaction=tx; cmd.CommandText="INSERT INTO EmployeeTrainingCredentials(Id,EmployeeId,RecordType,Name,ReferenceNo,IssuedDate,ExpiresDate,Status,Notes,CreatedAt,CreatedBy,UpdatedAt) VALUES($id,$e,$type,$name,$ref,$issued,$expires,$status,$notes,$now,$by,$now) ON CONFLICT(Id) DO UPDATE SET RecordType=excluded.RecordType,Name=excluded.Name,ReferenceNo=excluded.ReferenceNo,IssuedDate=excluded.IssuedDate,ExpiresDate=excluded.ExpiresDate,Status=excluded.Status,Notes=excluded.Notes,UpdatedAt=excluded.UpdatedAt"; cmd.Parameters.AddWithValue("$id",id); cmd.Parameters.AddWithValue("$e",employeeId); cmd.Parameters.AddWithValue("$type",string.IsNullOrWhiteSpace(row.RecordType)?"Training":row.RecordType); cmd.Parameters.AddWithValue("$name",row.Name.Trim()); cmd.Parameters.AddWithValue("$ref",row.ReferenceNo??""); cmd.Parameters.AddWithValue("$issued",DbNull(row.IssuedDate)); cmd.Parameters.AddWithValue("$expires",DbNull(row.ExpiresDate)); cmd.Parameters.AddWithValue("$status",string.IsNullOrWhiteSpace(row.Status)?"Current":row.Status); cmd.Parameters.AddWithValue("$notes",row.Notes??""); cmd.Parameters.AddWithValue("$now",now); cmd.Parameters.AddWithValue("$by",user); cmd.ExecuteNonQuery(); AuditService.Log(c,tx,"SAVE","Employee Training",id,row.Name); tx.Commit(); return id;
    }

    /// <summary>
    /// Returns the employee's history, newest first. With the compensation View right, pay changes
    /// are merged in as "Compensation" rows.
    /// </summary>
    public static List<EmployeeHistoryRow> History(string employeeId)
    {
        PermissionService.Demand(PermissionService.Code("Employees", "View"), "view employee history");
        // The UNION formats pay rows as text, for example "Hourly 25.00/hour — Annual review", or
        // "Salary 60000.00/year" when there is no reason. Effective dates are yyyy-MM-dd text, so
        // the descending string sort is chronological.
        using var c=Database.Open(); using var cmd=c.CreateCommand(); bool canComp=PermissionService.HasPermission(PermissionService.Code("EmployeeCompensation", "View")); cmd.CommandText = canComp ? "SELECT EffectiveDate,EventType,COALESCE(Description,'') FROM EmployeeEmploymentHistory WHERE EmployeeId=$e UNION ALL SELECT EffectiveDate,'Compensation',PayType || ' ' || printf('%.2f',Rate) || CASE WHEN PayType='Salary' THEN '/year' ELSE '/hour' END || CASE WHEN COALESCE(Reason,'')='' THEN '' ELSE ' — ' || Reason END FROM EmployeeCompensationHistory WHERE EmployeeId=$e ORDER BY EffectiveDate DESC" : "SELECT EffectiveDate,EventType,COALESCE(Description,'') FROM EmployeeEmploymentHistory WHERE EmployeeId=$e ORDER BY EffectiveDate DESC"; cmd.Parameters.AddWithValue("$e",employeeId); using var r=cmd.ExecuteReader(); var list=new List<EmployeeHistoryRow>(); while(r.Read()) list.Add(new EmployeeHistoryRow{ Date=r.GetString(0), Type=r.GetString(1), Description=r.GetString(2) }); return list;
    }

    /// <summary>
    /// Returns the dashboard counts. Onboarding includes Ready to Start, and DueSoon counts every
    /// incomplete task due within seven days, including overdue ones.
    /// </summary>
    public static (int Active,int Pending,int Onboarding,int DueSoon) Counts()
    {
        PermissionService.Demand(PermissionService.Code("Employees", "View"), "view Employee Center");
        using var c=Database.Open();
        // A local helper that runs a single-value query on the shared connection and treats a null
        // result as 0.
        int S(string sql)
        {
            using var cmd = c.CreateCommand();
            cmd.CommandText = sql;
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        }
        // date('now') in SQLite is UTC. DueDate holds only a date, so the seven-day window is
        // taken in whole days.
        return (S("SELECT COUNT(*) FROM Employees WHERE Status='Active'"), S("SELECT COUNT(*) FROM Employees WHERE Status='Pending'"), S("SELECT COUNT(*) FROM Employees WHERE Status IN ('Onboarding','Ready to Start')"), S("SELECT COUNT(*) FROM EmployeeOnboardingTasks WHERE Status<>'Complete' AND DueDate<>'' AND date(DueDate)<=date('now','+7 day')"));
    }

    /// <summary>
    /// Chooses a template name. An explicit non-Auto choice always wins. Next, an office keyword in
    /// the title or department wins. Otherwise the current business profile decides.
    /// </summary>
    public static string ResolveTemplate(EmployeeDetail employee)
    {
        string t=employee.OnboardingTemplate;
        if(!string.IsNullOrWhiteSpace(t)&&!t.Equals("Auto",StringComparison.OrdinalIgnoreCase)) return t;
        // Job title and department are joined and lower-cased, so a keyword in either field
        // matches, whatever its case.
        string text=(employee.JobTitle+" "+employee.Department).ToLowerInvariant();
        // Keywords are matched as substrings. For example, "Administrative Assistant" contains
        // "admin" and resolves to Office Employee before the business profile is looked at.
        if(new[]{"office","admin","administrative","accounting","bookkeeper","controller","human resources","hr"}.Any(text.Contains)) return "Office Employee";
        var profile=BusinessProfileService.Current; var focus=BusinessProfileService.CurrentFocus;
        // Landscaping is a focus within the Construction & Trades profile, so it has to be tested
        // before the general construction check.
        if(profile=="Construction & Trades" && focus.Equals("Landscaping",StringComparison.OrdinalIgnoreCase)) return "Landscaping Crew Member";
        if(profile=="Construction & Trades") return "Construction Field Employee";
        if(profile=="Cleaning / Janitorial") return "Janitorial Employee";
        if(profile=="Trucking / Transport") return "Truck Driver";
        if(profile=="Pilot / Escort Services") return "Pilot / Escort Driver";
        // Profiles with no specific template fall back to the general list.
        return "General Small Business";
    }

    /// <summary>
    /// Builds the task list for one employee. Contractors get a short separate list and none of the
    /// employee withholding or eligibility tasks. Employees get a base list plus state and template
    /// additions.
    /// </summary>
    public static List<OnboardingTemplateTask> BuildTemplate(EmployeeDetail employee, string template)
    {
        // The same guard as SeedOnboarding, so direct callers also get an error rather than a
        // checklist without jurisdiction rules.
        if(string.IsNullOrWhiteSpace(employee.WorkState)) throw new InvalidOperationException("Primary work state is required to build jurisdiction-specific onboarding.");
        if(employee.EmploymentType.Equals("Contractor / Non-Employee",StringComparison.OrdinalIgnoreCase))
        {
            var contractor=new List<OnboardingTemplateTask>
            {
                new OnboardingTemplateTask("Personal","Confirm contractor contact / remittance information","Employee",-7,true,"contractor.profile","This is a non-employee workflow; it does not create employee withholding or I-9 obligations.", LifecycleStage:"PreStart", RequiredForStart:true, RequiredForOnboardingCompletion:true, EvidenceRequirement:"None"),
                new OnboardingTemplateTask("Tax","Collect current Form W-9 when applicable","Employer",0,true,"contractor.w9","Use the current official IRS Form W-9 when required.", LifecycleStage:"PreStart", RequiredForStart:true, RequiredForOnboardingCompletion:true, EvidenceRequirement:"DocumentComplete:contractor.w9"),
                new OnboardingTemplateTask("Contract","Independent contractor agreement / scope review","Employer",0,true,"contractor.agreement","Confirm classification and written scope before services begin.", LifecycleStage:"PreStart", RequiredForStart:true, RequiredForOnboardingCompletion:true, EvidenceRequirement:"DocumentComplete:contractor.agreement")
            };
            // California contractors get one post-start review task due 20 days after the base
            // date. The contractor list returns before any template-specific safety tasks are
            // added.
            if(IsCaliforniaWorkState(employee.WorkState)) contractor.Add(new OnboardingTemplateTask("California","Review California independent-contractor reporting (DE 542) applicability","Employer",20,true,"ca.de542","California has separate independent-contractor reporting rules when the statutory criteria apply; IxvoLor tracks review/evidence and does not file with EDD.", LifecycleStage:"PostStart", RequiredForStart:false, RequiredForOnboardingCompletion:true, EvidenceRequirement:"ExternalSubmission:ca.de542"));
            return contractor;
        }
        // The base employee list has 12 tasks. Negative offsets fall before the start date (-7
        // gives a week before), and the four check-ins are optional and not needed for completion.
        var t=new List<OnboardingTemplateTask>
        {
            new OnboardingTemplateTask("Personal","Complete personal/contact information","Employee",-7,true,"core.profile","", LifecycleStage:"PreStart", RequiredForStart:true, RequiredForOnboardingCompletion:true, EvidenceRequirement:"None"),
            new OnboardingTemplateTask("Employer","Confirm job, start date, primary work state and employment terms","Employer",-3,true,"core.employmentterms","", LifecycleStage:"PreStart", RequiredForStart:true, RequiredForOnboardingCompletion:true, EvidenceRequirement:"None"),
            new OnboardingTemplateTask("Tax","Federal withholding setup (official Form W-4 workflow)","Employer",0,true,"core.w4","Complete and retain the applicable official form. Payroll calculation is a separate module.", LifecycleStage:"Day1", RequiredForStart:false, RequiredForOnboardingCompletion:true, EvidenceRequirement:"DocumentComplete:core.w4"),
            new OnboardingTemplateTask("Eligibility","Employment eligibility / Form I-9 Section 1 workflow","Employer",0,true,"core.i9.section1","Employee completes Section 1 no later than the first day of employment.", LifecycleStage:"Day1", RequiredForStart:false, RequiredForOnboardingCompletion:true, EvidenceRequirement:"DocumentComplete:core.i9.section1"),
            new OnboardingTemplateTask("Eligibility","Employer I-9 document review / Section 2 workflow","Employer",3,true,"core.i9.section2","Employee chooses acceptable documents; do not require a specific document. Due date uses three federal business days after the first day of employment.", "FederalBusinessDays", LifecycleStage:"PostStart", RequiredForStart:false, RequiredForOnboardingCompletion:true, EvidenceRequirement:"DocumentComplete:core.i9.section2"),
            new OnboardingTemplateTask("Pay","Confirm pay method / payroll setup status","Employer",0,true,"core.paymethod","", LifecycleStage:"Day1", RequiredForStart:false, RequiredForOnboardingCompletion:true, EvidenceRequirement:"None"),
            new OnboardingTemplateTask("Company","Deliver and record required policy acknowledgments","Employer",0,true,"core.policies","", LifecycleStage:"Day1", RequiredForStart:false, RequiredForOnboardingCompletion:true, EvidenceRequirement:"None"),
            new OnboardingTemplateTask("Orientation","Day 1 job and workplace orientation","Employer",0,true,"core.day1","", LifecycleStage:"Day1", RequiredForStart:false, RequiredForOnboardingCompletion:true, EvidenceRequirement:"None"),
            new OnboardingTemplateTask("Check-In","7-day manager check-in","Employer",7,false,"core.day7","", LifecycleStage:"PostStart", RequiredForStart:false, RequiredForOnboardingCompletion:false, EvidenceRequirement:"None"),
            new OnboardingTemplateTask("Check-In","30-day onboarding check-in","Employer",30,false,"core.day30","", LifecycleStage:"PostStart", RequiredForStart:false, RequiredForOnboardingCompletion:false, EvidenceRequirement:"None"),
            new OnboardingTemplateTask("Check-In","60-day progress review","Employer",60,false,"core.day60","", LifecycleStage:"PostStart", RequiredForStart:false, RequiredForOnboardingCompletion:false, EvidenceRequirement:"None"),
            new OnboardingTemplateTask("Check-In","90-day onboarding review","Employer",90,false,"core.day90","", LifecycleStage:"PostStart", RequiredForStart:false, RequiredForOnboardingCompletion:false, EvidenceRequirement:"None")
        };
        // Both "CA" and "California" count. Any other work state uses only the base list.
        if(IsCaliforniaWorkState(employee.WorkState))
        {
            // Inserting at index 3 places the six California tasks after the federal W-4 task and
            // before the I-9 Section 1 task, so the California DE 4 task follows the W-4 task and
            // the two withholding tasks stay together.
            t.InsertRange(3,
            [
                new OnboardingTemplateTask("California","California DE 4 withholding setup","Employer",0,true,"ca.de4","Use the current official California DE 4.", LifecycleStage:"Day1", RequiredForStart:false, RequiredForOnboardingCompletion:true, EvidenceRequirement:"DocumentComplete:ca.de4"),
                new OnboardingTemplateTask("California","California Notice to Employee / wage notice — confirm applicability","Employer",0,true,"ca.2810.5","IxvoLor tracks the employer's applicability review because statutory exemptions can apply.", LifecycleStage:"Day1", RequiredForStart:false, RequiredForOnboardingCompletion:true, EvidenceRequirement:"DocumentAcknowledged:ca.2810.5"),
                new OnboardingTemplateTask("California","Workers' compensation time-of-hire notice","Employer",0,true,"ca.workcomp","", LifecycleStage:"Day1", RequiredForStart:false, RequiredForOnboardingCompletion:true, EvidenceRequirement:"DocumentAcknowledged:ca.workcomp"),
                new OnboardingTemplateTask("California","EDD disability and paid family leave new-hire information","Employer",0,true,"ca.edd.pamphlets","", LifecycleStage:"Day1", RequiredForStart:false, RequiredForOnboardingCompletion:true, EvidenceRequirement:"DocumentAcknowledged:ca.edd.pamphlets"),
                new OnboardingTemplateTask("California","California workplace rights / required new-hire notices","Employer",0,true,"ca.rights","Use the current official notice for the applicable year/language.", LifecycleStage:"Day1", RequiredForStart:false, RequiredForOnboardingCompletion:true, EvidenceRequirement:"DocumentAcknowledged:ca.rights"),
                new OnboardingTemplateTask("California","Report new / qualifying rehired employee to California New Employee Registry (DE 34)","Employer",20,true,"ca.de34","Due within 20 calendar days of the employee's start-of-work date when the employee works in California. IxvoLor tracks evidence; it does not file with EDD.", LifecycleStage:"PostStart", RequiredForStart:false, RequiredForOnboardingCompletion:true, EvidenceRequirement:"ExternalSubmission:ca.de34")
            ]);
        }
        // Construction and landscaping templates share three PreStart safety tasks, each needed
        // before the start date.
        if(template=="Construction Field Employee"||template=="Landscaping Crew Member")
            t.AddRange(new[] {new OnboardingTemplateTask("Safety","IIPP / jobsite safety orientation","Employer",0,true,"safety.iipp","", LifecycleStage:"PreStart", RequiredForStart:true, RequiredForOnboardingCompletion:true, EvidenceRequirement:"None"),new OnboardingTemplateTask("Safety","PPE and task-specific safety training","Employer",0,true,"safety.ppe","", LifecycleStage:"PreStart", RequiredForStart:true, RequiredForOnboardingCompletion:true, EvidenceRequirement:"None"),new OnboardingTemplateTask("Safety","Heat illness prevention orientation when applicable","Employer",0,true,"safety.heat","", LifecycleStage:"PreStart", RequiredForStart:true, RequiredForOnboardingCompletion:true, EvidenceRequirement:"None")});
        if(template=="Janitorial Employee") t.AddRange(new[] {new OnboardingTemplateTask("Safety","Chemical / hazard communication orientation when applicable","Employer",0,true,"safety.hazcom","", LifecycleStage:"PreStart", RequiredForStart:true, RequiredForOnboardingCompletion:true, EvidenceRequirement:"None"),new OnboardingTemplateTask("Safety","PPE and site-specific cleaning safety orientation","Employer",0,true,"safety.cleaning","", LifecycleStage:"PreStart", RequiredForStart:true, RequiredForOnboardingCompletion:true, EvidenceRequirement:"None")});
        if(template=="Truck Driver") t.AddRange(new[] {new OnboardingTemplateTask("Safety","Driver / vehicle safety orientation","Employer",0,true,"safety.driver","", LifecycleStage:"PreStart", RequiredForStart:true, RequiredForOnboardingCompletion:true, EvidenceRequirement:"None"),new OnboardingTemplateTask("Operations","License / qualification record review as applicable","Employer",0,true,"ops.driver.credentials","", LifecycleStage:"PreStart", RequiredForStart:true, RequiredForOnboardingCompletion:true, EvidenceRequirement:"None")});
        if(template=="Pilot / Escort Driver") t.AddRange(new[] {new OnboardingTemplateTask("Safety","Pilot / escort route and roadside safety orientation","Employer",0,true,"safety.pilot","", LifecycleStage:"PreStart", RequiredForStart:true, RequiredForOnboardingCompletion:true, EvidenceRequirement:"None"),new OnboardingTemplateTask("Operations","Required pilot / escort credentials and equipment review","Employer",0,true,"ops.pilot.credentials","", LifecycleStage:"PreStart", RequiredForStart:true, RequiredForOnboardingCompletion:true, EvidenceRequirement:"None")});
        // Office employees get one added access orientation. The general template adds nothing to
        // the base list.
        if(template=="Office Employee") t.Add(new OnboardingTemplateTask("Security","Systems, data-security and access orientation","Employer",0,true,"office.security","", LifecycleStage:"PreStart", RequiredForStart:true, RequiredForOnboardingCompletion:true, EvidenceRequirement:"None"));
        return t;
    }
    /// <summary>
    /// Works out a task's due date. Plain offsets add calendar days, which may be negative.
    /// FederalBusinessDays offsets count forward only over weekdays that are not federal observed
    /// holidays.
    /// </summary>
    private static DateTime CalculateDueDate(DateTime baseDate, OnboardingTemplateTask task)
    {
        if(!task.DueKind.Equals("FederalBusinessDays",StringComparison.OrdinalIgnoreCase)) return baseDate.AddDays(task.DueOffsetDays);
        // For example, three business days from a Friday with no holidays skips Saturday and
        // Sunday and counts Monday, Tuesday and Wednesday, landing on Wednesday. An offset of 0 or
        // less returns the base date unchanged.
        var result=baseDate; int remaining=task.DueOffsetDays;
        while(remaining>0){ result=result.AddDays(1); if(IsFederalBusinessDay(result)) remaining--; }
        return result;
    }
    /// <summary>
    /// A day is a business day when it falls Monday to Friday and is not in that year's
    /// observed-holiday set.
    /// </summary>
    private static bool IsFederalBusinessDay(DateTime date)
    {
        if(date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) return false;
        // The holiday set is rebuilt on every call. It is built for the date's own year, which is
        // why the next year's observed New Year can appear in the earlier year.
        var observed=FederalObservedHolidays(date.Year);
        return !observed.Contains(date.Date);
    }
    /// <summary>
    /// Builds the eleven federal holidays for a year. Fixed-date holidays shift to the observed
    /// weekday and floating ones are computed by weekday rules.
    /// </summary>
    private static HashSet<DateTime> FederalObservedHolidays(int year)
    {
        // A Saturday holiday is observed on the Friday before and a Sunday holiday on the Monday
        // after. For example, a Sunday July 4 is observed on Monday July 5.
        DateTime Observed(DateTime d) => d.DayOfWeek==DayOfWeek.Saturday?d.AddDays(-1):d.DayOfWeek==DayOfWeek.Sunday?d.AddDays(1):d;
        // Finds the first matching weekday in the month, then adds whole weeks. If the 1st is a
        // Monday, the third Monday is the 15th.
        DateTime Nth(int y,int month,DayOfWeek day,int n){var d=new DateTime(y,month,1);while(d.DayOfWeek!=day)d=d.AddDays(1);return d.AddDays((n-1)*7);}
        // Walks back from the last day of the month to the last matching weekday, as used for
        // Memorial Day.
        DateTime Last(int y,int month,DayOfWeek day){for(var d=new DateTime(y,month,DateTime.DaysInMonth(y,month));;d=d.AddDays(-1)) if(d.DayOfWeek==day) return d;}
        var set=new HashSet<DateTime>
        {
            Observed(new DateTime(year,1,1)), Nth(year,1,DayOfWeek.Monday,3), Nth(year,2,DayOfWeek.Monday,3), Last(year,5,DayOfWeek.Monday),
            Observed(new DateTime(year,6,19)), Observed(new DateTime(year,7,4)), Nth(year,9,DayOfWeek.Monday,1), Nth(year,10,DayOfWeek.Monday,2),
            Observed(new DateTime(year,11,11)), Nth(year,11,DayOfWeek.Thursday,4), Observed(new DateTime(year,12,25))
        };
        // When next January 1 is a Saturday, it is observed on December 31 of this year, so that
        // Friday is added to this year's set.
        var nextNewYear=Observed(new DateTime(year+1,1,1));
        if(nextNewYear.Year==year) set.Add(nextNewYear);
        return set;
    }
    /// <summary>
    /// Enforces the required name fields, exact status and pay type values, a work state for
    /// non-contractors, a non-negative rate and weekly hours from 0 to 168. 168 is the number of
    /// hours in a week.
    /// </summary>
    private static void Validate(EmployeeDetail e)
    {
        if(string.IsNullOrWhiteSpace(e.FirstName)) throw new InvalidOperationException("First name is required.");
        if(string.IsNullOrWhiteSpace(e.LastName)) throw new InvalidOperationException("Last name is required.");
        // The arrays are compared by exact, case-sensitive text, so "active" fails even though
        // List's filter ignores case.
        if(!Statuses.Contains(e.Status)) throw new InvalidOperationException("Employee status is invalid.");
        if(!PayTypes.Contains(e.PayType)) throw new InvalidOperationException("Pay type is invalid.");
        if(!e.EmploymentType.Equals("Contractor / Non-Employee",StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(e.WorkState)) throw new InvalidOperationException("Primary work state is required for employees so IxvoLor can apply the correct onboarding rules.");
        if(e.CurrentRate < 0) throw new InvalidOperationException("Pay rate cannot be negative.");
        if(e.StandardHoursPerWeek < 0 || e.StandardHoursPerWeek > 168) throw new InvalidOperationException("Standard hours per week must be between 0 and 168.");
    }
    /// <summary>
    /// A transaction-bound read with the same columns and mapping as Get, but it neither checks
    /// permissions nor masks fields. Save, the seeding methods and self-service rely on it for the
    /// full stored row.
    /// </summary>
    private static EmployeeDetail? GetWithin(SqliteConnection c,SqliteTransaction tx,string id){ using var cmd=c.CreateCommand(); cmd.Transaction=tx; cmd.CommandText="SELECT Id,EmployeeNo,FirstName,COALESCE(MiddleName,''),LastName,COALESCE(PreferredName,''),COALESCE(PersonalEmail,''),COALESCE(WorkEmail,''),COALESCE(Phone,''),COALESCE(Address1,''),COALESCE(Address2,''),COALESCE(City,''),COALESCE(State,''),COALESCE(Zip,''),COALESCE(IntendedStartDate,''),COALESCE(HireDate,''),Status,COALESCE(JobTitle,''),COALESCE(Department,''),COALESCE(Supervisor,''),EmploymentType,PayType,CurrentRate,StandardHoursPerWeek,COALESCE(WorkLocation,''),COALESCE(WorkState,''),COALESCE(OnboardingTemplate,'Auto'),COALESCE(Notes,'') FROM Employees WHERE Id=$id"; cmd.Parameters.AddWithValue("$id",id); using var r=cmd.ExecuteReader(); if(!r.Read()) return null; return new EmployeeDetail{ Id=r.GetString(0), EmployeeNo=r.GetString(1), FirstName=r.GetString(2), MiddleName=r.GetString(3), LastName=r.GetString(4), PreferredName=r.GetString(5), PersonalEmail=r.GetString(6), WorkEmail=r.GetString(7), Phone=r.GetString(8), Address1=r.GetString(9), Address2=r.GetString(10), City=r.GetString(11), State=r.GetString(12), Zip=r.GetString(13), IntendedStartDate=r.GetString(14), HireDate=r.GetString(15), Status=r.GetString(16), JobTitle=r.GetString(17), Department=r.GetString(18), Supervisor=r.GetString(19), EmploymentType=r.GetString(20), PayType=r.GetString(21), CurrentRate=r.GetDouble(22), StandardHoursPerWeek=r.GetDouble(23), WorkLocation=r.GetString(24), WorkState=r.GetString(25), OnboardingTemplate=r.GetString(26), Notes=r.GetString(27) }; }
    /// <summary>
    /// Trims text fields, turns blank dates into NULL, formats the phone as a US number,
    /// upper-cases the work state and stores "Auto" for a blank template. Created and updated
    /// values are both bound, but the update clause uses only the updated pair.
    /// </summary>
    private static void AddEmployeeParameters(Microsoft.Data.Sqlite.SqliteCommand cmd,EmployeeDetail e,string now,string user,bool isNew){cmd.Parameters.AddWithValue("$id",e.Id);cmd.Parameters.AddWithValue("$no",e.EmployeeNo);cmd.Parameters.AddWithValue("$first",e.FirstName.Trim());cmd.Parameters.AddWithValue("$middle",e.MiddleName?.Trim()??"");cmd.Parameters.AddWithValue("$last",e.LastName.Trim());cmd.Parameters.AddWithValue("$pref",e.PreferredName?.Trim()??"");cmd.Parameters.AddWithValue("$pemail",e.PersonalEmail?.Trim()??"");cmd.Parameters.AddWithValue("$wemail",e.WorkEmail?.Trim()??"");cmd.Parameters.AddWithValue("$phone",PhoneFormatService.FormatUs(e.Phone??""));cmd.Parameters.AddWithValue("$a1",e.Address1?.Trim()??"");cmd.Parameters.AddWithValue("$a2",e.Address2?.Trim()??"");cmd.Parameters.AddWithValue("$city",e.City?.Trim()??"");cmd.Parameters.AddWithValue("$state",e.State?.Trim()??"");cmd.Parameters.AddWithValue("$zip",e.Zip?.Trim()??"");cmd.Parameters.AddWithValue("$intent",DbNull(e.IntendedStartDate));cmd.Parameters.AddWithValue("$hire",DbNull(e.HireDate));cmd.Parameters.AddWithValue("$status",e.Status);cmd.Parameters.AddWithValue("$title",e.JobTitle?.Trim()??"");cmd.Parameters.AddWithValue("$dept",e.Department?.Trim()??"");cmd.Parameters.AddWithValue("$sup",e.Supervisor?.Trim()??"");cmd.Parameters.AddWithValue("$etype",e.EmploymentType);cmd.Parameters.AddWithValue("$ptype",e.PayType);cmd.Parameters.AddWithValue("$rate",e.CurrentRate);cmd.Parameters.AddWithValue("$hours",e.StandardHoursPerWeek);cmd.Parameters.AddWithValue("$location",e.WorkLocation?.Trim()??"");cmd.Parameters.AddWithValue("$workState",e.WorkState?.Trim().ToUpperInvariant()??"");cmd.Parameters.AddWithValue("$template",string.IsNullOrWhiteSpace(e.OnboardingTemplate)?"Auto":e.OnboardingTemplate);cmd.Parameters.AddWithValue("$notes",e.Notes??"");cmd.Parameters.AddWithValue("$created",now);cmd.Parameters.AddWithValue("$createdBy",user);cmd.Parameters.AddWithValue("$updated",now);cmd.Parameters.AddWithValue("$updatedBy",user);}
    /// <summary>
    /// Takes the highest numeric suffix above 1000 and adds one. For example, EMP-1005, EMP-0999
    /// and EMP-ABC yield EMP-1006, and no numbered rows yield EMP-1001. Suffixes that do not parse
    /// are ignored.
    /// </summary>
    private static string NextEmployeeNumber(SqliteConnection c,SqliteTransaction tx){ using var cmd=c.CreateCommand(); cmd.Transaction=tx; cmd.CommandText="SELECT EmployeeNo FROM Employees WHERE EmployeeNo LIKE 'EMP-%'"; using var r=cmd.ExecuteReader(); int max=1000; while(r.Read()){ string n=r.GetString(0); if(n.StartsWith("EMP-",StringComparison.OrdinalIgnoreCase)&&int.TryParse(n[4..],out int v)&&v>max)max=v; } return $"EMP-{max+1:0000}"; }
    /// <summary>
    /// Appends one compensation row with a new GUID. Rows are never updated, so the table is an
    /// append-only pay timeline.
    /// </summary>
    private static void AddCompensationHistory(SqliteConnection c,SqliteTransaction tx,string employeeId,string effectiveDate,string payType,double rate,double hours,string reason,string now,string user){ using var cmd=c.CreateCommand(); cmd.Transaction=tx; cmd.CommandText="INSERT INTO EmployeeCompensationHistory(Id,EmployeeId,EffectiveDate,PayType,Rate,StandardHoursPerWeek,Reason,CreatedAt,CreatedBy) VALUES($id,$e,$date,$type,$rate,$hours,$reason,$now,$by)"; cmd.Parameters.AddWithValue("$id",Guid.NewGuid().ToString()); cmd.Parameters.AddWithValue("$e",employeeId); cmd.Parameters.AddWithValue("$date",effectiveDate); cmd.Parameters.AddWithValue("$type",payType); cmd.Parameters.AddWithValue("$rate",rate); cmd.Parameters.AddWithValue("$hours",hours); cmd.Parameters.AddWithValue("$reason",reason); cmd.Parameters.AddWithValue("$now",now); cmd.Parameters.AddWithValue("$by",user); cmd.ExecuteNonQuery(); }
    /// <summary>
    /// Appends one employment history row with a new GUID. Employee saves, offboarding scheduling
    /// and finalization all write through it.
    /// </summary>
    private static void AddEmploymentHistory(SqliteConnection c,SqliteTransaction tx,string employeeId,string effectiveDate,string eventType,string description,string now,string user){ using var cmd=c.CreateCommand(); cmd.Transaction=tx; cmd.CommandText="INSERT INTO EmployeeEmploymentHistory(Id,EmployeeId,EffectiveDate,EventType,Description,CreatedAt,CreatedBy) VALUES($id,$e,$date,$type,$desc,$now,$by)"; cmd.Parameters.AddWithValue("$id",Guid.NewGuid().ToString()); cmd.Parameters.AddWithValue("$e",employeeId); cmd.Parameters.AddWithValue("$date",effectiveDate); cmd.Parameters.AddWithValue("$type",eventType); cmd.Parameters.AddWithValue("$desc",description); cmd.Parameters.AddWithValue("$now",now); cmd.Parameters.AddWithValue("$by",user); cmd.ExecuteNonQuery(); }
    /// <summary>
    /// Compares the tracked fields, ignoring case, and writes one dated entry per change. The
    /// reason is appended with a dash, for example "Active → Leave — medical".
    /// </summary>
    private static void RecordEmploymentChanges(SqliteConnection c,SqliteTransaction tx,EmployeeDetail before,EmployeeDetail after,string now,string user,string reason)
    {
        string date=DateTime.Today.ToString("yyyy-MM-dd");
        // A local helper that fixes today's date, the employee id and the reason suffix for each
        // change entry.
        void add(string type,string desc)=>AddEmploymentHistory(c,tx,after.Id,date,type,desc+(string.IsNullOrWhiteSpace(reason)?"":" — "+reason),now,user);
        if(!string.Equals(before.Status,after.Status,StringComparison.OrdinalIgnoreCase)) add("Status Change",before.Status+" → "+after.Status);
        if(!string.Equals(before.JobTitle,after.JobTitle,StringComparison.OrdinalIgnoreCase)) add("Job Title Change",before.JobTitle+" → "+after.JobTitle);
        if(!string.Equals(before.Department,after.Department,StringComparison.OrdinalIgnoreCase)) add("Department Change",before.Department+" → "+after.Department);
        if(!string.Equals(before.Supervisor,after.Supervisor,StringComparison.OrdinalIgnoreCase)) add("Supervisor Change",before.Supervisor+" → "+after.Supervisor);
        if(!string.Equals(before.EmploymentType,after.EmploymentType,StringComparison.OrdinalIgnoreCase)) add("Employment Type Change",before.EmploymentType+" → "+after.EmploymentType);
        if(!string.Equals(before.WorkState,after.WorkState,StringComparison.OrdinalIgnoreCase)) add("Primary Work State Change",before.WorkState+" → "+after.WorkState);
    }

    /// <summary>
    /// Trims the value and accepts either the two-letter code or the full state name, ignoring
    /// case. A null value is treated as not California.
    /// </summary>
    private static bool IsCaliforniaWorkState(string workState)=>string.Equals(workState?.Trim(),"CA",StringComparison.OrdinalIgnoreCase)||string.Equals(workState?.Trim(),"California",StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A row is treated as I-9 when its rule key starts with core.i9, or when it is an Eligibility
    /// document whose title mentions I-9, in any case.
    /// </summary>
    private static bool IsI9Document(EmployeeDocumentRow row)=>row.RuleKey.StartsWith("core.i9",StringComparison.OrdinalIgnoreCase)||(row.DocumentType.Equals("Eligibility",StringComparison.OrdinalIgnoreCase)&&row.Title.Contains("I-9",StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Enforces the evidence rules on save. Acknowledged needs delivery and acknowledgment dates
    /// and methods. Complete needs retained evidence when the requirement names an official form,
    /// signed document or external submission.
    /// </summary>
    private static void ValidateDocumentEvidence(EmployeeDocumentRow row)
    {
        string status=row.Status??"Pending"; string requirement=row.EvidenceRequirement??"None";
        // A blank status is treated as Pending, so only an explicit Acknowledged status triggers
        // these four field checks.
        if(status.Equals("Acknowledged",StringComparison.OrdinalIgnoreCase) && (string.IsNullOrWhiteSpace(row.DeliveredAt)||string.IsNullOrWhiteSpace(row.DeliveryMethod)||string.IsNullOrWhiteSpace(row.AcknowledgedAt)||string.IsNullOrWhiteSpace(row.AcknowledgmentMethod))) throw new InvalidOperationException("Acknowledged documents require delivered date/method and acknowledgment date/method.");
        // The requirement is matched by substring, ignoring case. DeliveryAcknowledgment contains
        // none of the three words, so it adds no evidence check here.
        if(status.Equals("Complete",StringComparison.OrdinalIgnoreCase) && (requirement.Contains("OfficialForm",StringComparison.OrdinalIgnoreCase)||requirement.Contains("SignedDocument",StringComparison.OrdinalIgnoreCase)||requirement.Contains("ExternalSubmission",StringComparison.OrdinalIgnoreCase)))
        {
            if(string.IsNullOrWhiteSpace(row.EvidenceType)) throw new InvalidOperationException("Completion requires an evidence type (digital attachment, physical record, or confirmation reference).");
            // Digital evidence must have a path, a hash and a file that still exists on disk at
            // save time.
            if(row.EvidenceType.Equals("Digital Attachment",StringComparison.OrdinalIgnoreCase) && (string.IsNullOrWhiteSpace(row.FilePath)||string.IsNullOrWhiteSpace(row.FileHash)||!System.IO.File.Exists(row.FilePath))) throw new InvalidOperationException("Digital evidence requires a retained attachment and SHA-256 hash.");
            // Any other evidence type, such as a physical record or a confirmation reference, must
            // say in the notes where the original is kept.
            if(!row.EvidenceType.Equals("Digital Attachment",StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(row.Notes)) throw new InvalidOperationException("Non-digital evidence requires notes identifying where the official record or confirmation is retained.");
        }
    }
    /// <summary>
    /// Checks that a task's linked document meets its evidence requirement before the task can be
    /// completed. It throws if the document is missing or falls short.
    /// </summary>
    private static void EnsureTaskEvidence(SqliteConnection c,SqliteTransaction tx,string employeeId,string requirement)
    {
        // Tasks requiring None, or blank, need no document.
        if(string.IsNullOrWhiteSpace(requirement)||requirement.Equals("None",StringComparison.OrdinalIgnoreCase)) return;
        // The requirement has the form "Type:rule". For example,
        // "DocumentComplete:core.i9.section1" splits into a type and a rule key. A value with no
        // colon is accepted without a check.
        var parts=requirement.Split(':',2); if(parts.Length!=2) return; string type=parts[0], rule=parts[1];
        using(var check=c.CreateCommand())
        {
            // Only the most recently updated document with the matching rule key is checked, so
            // older records for the same rule are ignored.
            check.Transaction=tx; check.CommandText="SELECT Status,COALESCE(DeliveredAt,''),COALESCE(AcknowledgedAt,''),COALESCE(DeliveryMethod,''),COALESCE(AcknowledgmentMethod,''),COALESCE(EvidenceType,''),COALESCE(FilePath,''),COALESCE(FileHash,''),COALESCE(Notes,'') FROM EmployeeDocuments WHERE EmployeeId=$e AND RuleKey=$rule ORDER BY UpdatedAt DESC,CreatedAt DESC LIMIT 1"; check.Parameters.AddWithValue("$e",employeeId); check.Parameters.AddWithValue("$rule",rule);
            using var r=check.ExecuteReader();
            if(!r.Read()) throw new InvalidOperationException("This task requires document/evidence tracking first. Open the Documents tab and record the applicable official evidence.");
            string status=r.GetString(0), deliveredAt=r.GetString(1), acknowledgedAt=r.GetString(2), deliveryMethod=r.GetString(3), acknowledgmentMethod=r.GetString(4), evidenceType=r.GetString(5), filePath=r.GetString(6), fileHash=r.GetString(7), notes=r.GetString(8);
            // An acknowledgment requirement accepts an Acknowledged or Complete document, compared
            // with case, as long as both the delivery and the acknowledgment details are filled
            // in.
            if(type.Equals("DocumentAcknowledged",StringComparison.OrdinalIgnoreCase))
            {
                if((status!="Acknowledged" && status!="Complete") || string.IsNullOrWhiteSpace(deliveredAt)||string.IsNullOrWhiteSpace(acknowledgedAt)||string.IsNullOrWhiteSpace(deliveryMethod)||string.IsNullOrWhiteSpace(acknowledgmentMethod)) throw new InvalidOperationException("This task requires recorded delivery and employee acknowledgment evidence in the Documents tab.");
                return;
            }
            // Every other requirement type, such as DocumentComplete or ExternalSubmission, needs
            // a Complete document with usable evidence.
            if(!status.Equals("Complete",StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("This task requires a Complete evidence record in the Documents tab.");
            if(string.IsNullOrWhiteSpace(evidenceType)) throw new InvalidOperationException("The linked evidence record is missing an evidence type.");
            // The same attachment test as ValidateDocumentEvidence, run again at completion time
            // so that a file removed since the save is caught.
            if(evidenceType.Equals("Digital Attachment",StringComparison.OrdinalIgnoreCase) && (string.IsNullOrWhiteSpace(filePath)||string.IsNullOrWhiteSpace(fileHash)||!System.IO.File.Exists(filePath))) throw new InvalidOperationException("The linked digital evidence attachment is missing or cannot be verified.");
            if(!evidenceType.Equals("Digital Attachment",StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(notes)) throw new InvalidOperationException("The linked physical/confirmation evidence needs retention notes.");
        }
    }
    /// <summary>
    /// Recomputes the onboarding state from the task flags. It sets Ready to Start or steps back to
    /// Onboarding, and stamps or clears OnboardingCompletedAt.
    /// </summary>
    private static void RecalculateOnboardingLifecycle(SqliteConnection c,SqliteTransaction tx,string employeeId,string now,string user)
    {
        // Only onboarding-phase tasks count. Offboarding tasks have both flags set to 0, so they
        // never affect this result.
        int required=Count(c,tx,"SELECT COUNT(*) FROM EmployeeOnboardingTasks WHERE EmployeeId=$e AND COALESCE(Phase,'Onboarding')='Onboarding' AND RequiredForStart=1",employeeId);
        int requiredDone=Count(c,tx,"SELECT COUNT(*) FROM EmployeeOnboardingTasks WHERE EmployeeId=$e AND COALESCE(Phase,'Onboarding')='Onboarding' AND RequiredForStart=1 AND Status='Complete'",employeeId);
        int completion=Count(c,tx,"SELECT COUNT(*) FROM EmployeeOnboardingTasks WHERE EmployeeId=$e AND COALESCE(Phase,'Onboarding')='Onboarding' AND RequiredForOnboardingCompletion=1",employeeId);
        int completionDone=Count(c,tx,"SELECT COUNT(*) FROM EmployeeOnboardingTasks WHERE EmployeeId=$e AND COALESCE(Phase,'Onboarding')='Onboarding' AND RequiredForOnboardingCompletion=1 AND Status='Complete'",employeeId);
        // A list with no flagged tasks is never ready or complete. For example, with 3
        // RequiredForStart tasks of which 3 are complete, the employee is ready; reopening one
        // makes them not ready.
        bool startReady=required>0 && requiredDone==required; bool onboardingComplete=completion>0 && completionDone==completion;
        // Only Pending or Onboarding employees move to Ready to Start, and only Ready to Start
        // moves back to Onboarding. Active or separated employees keep their status.
        // OnboardingCompletedAt is rewritten on every call, so a reopened task clears it.
        using(var cmd=c.CreateCommand()){ cmd.Transaction=tx; cmd.CommandText="UPDATE Employees SET OnboardingCompletedAt=$completed,Status=CASE WHEN $ready=1 AND Status IN ('Pending','Onboarding') THEN 'Ready to Start' WHEN $ready=0 AND Status='Ready to Start' THEN 'Onboarding' ELSE Status END,UpdatedAt=$now,UpdatedBy=$by WHERE Id=$e"; cmd.Parameters.AddWithValue("$completed",onboardingComplete?(object)now:DBNull.Value); cmd.Parameters.AddWithValue("$ready",startReady?1:0); cmd.Parameters.AddWithValue("$now",now); cmd.Parameters.AddWithValue("$by",user); cmd.Parameters.AddWithValue("$e",employeeId); cmd.ExecuteNonQuery(); }
    }

    /// <summary>
    /// True when the new status is Inactive or Terminated. The previous status plays no part in the
    /// result.
    /// </summary>
    private static bool IsSeparation(string before,string after)=>after=="Inactive"||after=="Terminated";
    /// <summary>
    /// Runs a count query that binds the employee id as $e. A null result counts as 0.
    /// </summary>
    private static int Count(SqliteConnection c,SqliteTransaction tx,string sql,string employeeId){using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText=sql;cmd.Parameters.AddWithValue("$e",employeeId);return Convert.ToInt32(cmd.ExecuteScalar()??0);}
    /// <summary>
    /// Parses with DateTime.TryParse and returns only the date part, or null for blank or
    /// unparseable text.
    /// </summary>
    private static DateTime? ParseDate(string value)=>DateTime.TryParse(value,out var d)?d.Date:null;
    /// <summary>
    /// Converts blank text to a database NULL and otherwise stores it trimmed.
    /// </summary>
    private static object DbNull(string value)=>string.IsNullOrWhiteSpace(value)?DBNull.Value:value.Trim();
    /// <summary>
    /// Gives a yyyy-MM-dd effective date from the intended start, then the hire date, then today.
    /// Save uses it to date the hire and initial pay history.
    /// </summary>
    private static string IntendedStartDateOrToday(this EmployeeDetail e)=>ParseDate(e.IntendedStartDate)?.ToString("yyyy-MM-dd")??ParseDate(e.HireDate)?.ToString("yyyy-MM-dd")??DateTime.Today.ToString("yyyy-MM-dd");

    /// <summary>
    /// Builds the Smart Onboarding dashboard. The task counts need only the Employees View right,
    /// and each other count reads 0 when the user lacks the matching right.
    /// </summary>
    public static SmartOnboardingOverview SmartOverview()
    {
        PermissionService.Demand(PermissionService.Code("Employees", "View"), "view Smart Onboarding status");
        using var c=Database.Open();
        int S(string sql){using var cmd=c.CreateCommand();cmd.CommandText=sql;return Convert.ToInt32(cmd.ExecuteScalar()??0);}
        // Overdue and due-next-7-days split at today, so a task appears in only one of the two.
        // That differs from Counts, whose due-soon number includes overdue tasks.
        return new SmartOnboardingOverview
        {
            OverdueTasks=S("SELECT COUNT(*) FROM EmployeeOnboardingTasks WHERE Status<>'Complete' AND COALESCE(DueDate,'')<>'' AND date(DueDate)<date('now')"),
            DueNext7Days=S("SELECT COUNT(*) FROM EmployeeOnboardingTasks WHERE Status<>'Complete' AND COALESCE(DueDate,'')<>'' AND date(DueDate)>=date('now') AND date(DueDate)<=date('now','+7 day')"),
            PendingDocuments=PermissionService.HasPermission(PermissionService.Code("EmployeeDocuments","View"))?S("SELECT COUNT(*) FROM EmployeeDocuments WHERE Status NOT IN ('Acknowledged','Complete')"):0,
            TrainingExpiring30Days=PermissionService.HasPermission(PermissionService.Code("EmployeeTraining","View"))?S("SELECT COUNT(*) FROM EmployeeTrainingCredentials WHERE COALESCE(ExpiresDate,'')<>'' AND date(ExpiresDate)>=date('now') AND date(ExpiresDate)<=date('now','+30 day') AND Status<>'Expired'"):0,
            ActiveInvites=PermissionService.HasPermission(PermissionService.Code("EmployeeOnboarding","View"))?S("SELECT COUNT(*) FROM EmployeeOnboardingInvitations WHERE Status='Active' AND datetime(ExpiresAt)>datetime('now')"):0,
            OpenOffboarding=PermissionService.HasPermission(PermissionService.Code("EmployeeTermination","View"))?S("SELECT COUNT(*) FROM EmployeeSeparations WHERE Status IN ('Scheduled','Ready to Finalize','Open')"):0
        };
    }

    /// <summary>
    /// Creates the compliance document register that task evidence links to, matched by rule key.
    /// It returns how many records were added and leaves existing ones as they are.
    /// </summary>
    public static int SeedComplianceDocuments(string employeeId)
    {
        PermissionService.Demand(PermissionService.Code("EmployeeOnboarding","View"),"view employee onboarding before changing it");
        PermissionService.Demand(PermissionService.Code("EmployeeOnboarding","Edit"),"build employee compliance document register");
        PermissionService.Demand(PermissionService.Code("EmployeeDocuments","View"),"view employee documents before changing them");
        PermissionService.Demand(PermissionService.Code("EmployeeDocuments","Edit"),"build employee compliance document register");
        LicenseService.EnsureWriteAllowed("building employee compliance document register");
        using var c=Database.Open();
        using var tx=c.BeginTransaction();
        var employee=GetWithin(c,tx,employeeId) ?? throw new InvalidOperationException("Employee was not found.");
        if(string.IsNullOrWhiteSpace(employee.WorkState)) throw new InvalidOperationException("Primary work state is required before compliance documents can be built.");
        string now=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"); string user=SessionService.Current?.Username??"SYSTEM"; int added=0;
        // Contractors get only their W-9, agreement and, in California, a reporting record.
        // Employees need the I-9 rights, because their register always includes I-9 records.
        bool contractor=employee.EmploymentType.Equals("Contractor / Non-Employee",StringComparison.OrdinalIgnoreCase);
        var requirements=new List<(string Type,string Title,string Version,string? Effective,string Source,string Rule,string Evidence,string Notes)>();
        // The rule keys here match the task keys in BuildTemplate, so the DocumentComplete and
        // DocumentAcknowledged requirements of tasks find these records.
        if(contractor)
        {
            requirements.Add(("Tax","Federal Form W-9 — official form workflow","Verify current IRS edition","", "IRS","contractor.w9","OfficialForm","Collect/retain the current official Form W-9 when applicable."));
            requirements.Add(("Contract","Independent contractor agreement / scope","Company document","", "Company","contractor.agreement","SignedDocument","Retain the executed agreement/scope and classification review."));
            if(IsCaliforniaWorkState(employee.WorkState)) requirements.Add(("California","California independent-contractor reporting (DE 542) evidence",$"Rule catalog verified {ComplianceCatalogVerifiedThrough}","","California EDD","ca.de542","ExternalSubmission","Applicability depends on current statutory reporting criteria. IxvoLor does not file with EDD."));
        }
        else
        {
            // These demands run inside the open transaction. Throwing here disposes it without a
            // commit, so nothing is written.
            PermissionService.Demand(PermissionService.Code("EmployeeI9","View"),"view Form I-9 workflow records before changing them");
            PermissionService.Demand(PermissionService.Code("EmployeeI9","Edit"),"build Form I-9 workflow records");
            requirements.Add(("Tax","Federal Form W-4 — official form workflow","2026 tax year","2026-01-01","IRS","core.w4","OfficialForm","Retain the completed official form under current federal requirements."));
            requirements.Add(("Eligibility","Form I-9 Section 1 — official form workflow","08/01/23 edition; exp 05/31/2027","2023-08-01","USCIS","core.i9.section1","OfficialForm","Employee Section 1 workflow. Retain the official Form I-9; this record is not a substitute form."));
            requirements.Add(("Eligibility","Form I-9 Section 2 — employer review workflow","08/01/23 edition; exp 05/31/2027","2023-08-01","USCIS","core.i9.section2","OfficialForm","Employer/authorized representative review workflow. Do not require a specific acceptable document."));
            if(IsCaliforniaWorkState(employee.WorkState))
            {
                requirements.Add(("California","California DE 4 — official withholding form workflow","2026 tax year","2026-01-01","California EDD","ca.de4","OfficialForm","Retain the current official DE 4 when applicable."));
                requirements.Add(("California","Notice to Employee / wage notice — applicability & acknowledgment",$"Rule catalog verified {ComplianceCatalogVerifiedThrough}","","California DLSE","ca.2810.5","DeliveryAcknowledgment","Record applicability review because statutory exemptions can apply; retain delivery/acknowledgment evidence when required."));
                requirements.Add(("California","Workers' compensation time-of-hire notice",$"Rule catalog verified {ComplianceCatalogVerifiedThrough}","","California DIR/DWC","ca.workcomp","DeliveryAcknowledgment","Retain delivery/acknowledgment evidence."));
                requirements.Add(("California","EDD disability / paid family leave new-hire information",$"Rule catalog verified {ComplianceCatalogVerifiedThrough}","","California EDD","ca.edd.pamphlets","DeliveryAcknowledgment","Retain delivery/acknowledgment evidence."));
                requirements.Add(("California","California workplace rights / required new-hire notices","2026 annual notice","2026-01-01","California DIR","ca.rights","DeliveryAcknowledgment","Use the current official notice and applicable language; retain delivery/acknowledgment evidence."));
                requirements.Add(("California","California New Employee Registry (DE 34) filing confirmation",$"Rule catalog verified {ComplianceCatalogVerifiedThrough}","","California EDD","ca.de34","ExternalSubmission","IxvoLor tracks evidence only; submit through the official EDD process."));
            }
        }
        foreach(var requirement in requirements)
        {
            // A record is skipped when any document for this employee already has its rule key, so
            // rerunning adds only the missing requirements.
            using(var exists=c.CreateCommand()){exists.Transaction=tx;exists.CommandText="SELECT COUNT(*) FROM EmployeeDocuments WHERE EmployeeId=$e AND RuleKey=$rule";exists.Parameters.AddWithValue("$e",employeeId);exists.Parameters.AddWithValue("$rule",requirement.Rule);if(Convert.ToInt32(exists.ExecuteScalar()??0)>0)continue;}
            // New records start Pending. The catalog-verification note is appended to each
            // requirement's notes.
            using var cmd=c.CreateCommand(); cmd.Transaction=tx;cmd.CommandText="INSERT INTO EmployeeDocuments(Id,EmployeeId,DocumentType,Title,Version,Status,EffectiveDate,OfficialSource,RuleKey,EvidenceRequirement,Notes,CreatedAt,CreatedBy,UpdatedAt) VALUES($id,$e,$type,$title,$ver,'Pending',$effective,$source,$rule,$evidence,$notes,$now,$by,$now)";cmd.Parameters.AddWithValue("$id",Guid.NewGuid().ToString());cmd.Parameters.AddWithValue("$e",employeeId);cmd.Parameters.AddWithValue("$type",requirement.Type);cmd.Parameters.AddWithValue("$title",requirement.Title);cmd.Parameters.AddWithValue("$ver",requirement.Version);cmd.Parameters.AddWithValue("$effective",DbNull(requirement.Effective));cmd.Parameters.AddWithValue("$source",requirement.Source);cmd.Parameters.AddWithValue("$rule",requirement.Rule);cmd.Parameters.AddWithValue("$evidence",requirement.Evidence);cmd.Parameters.AddWithValue("$notes",requirement.Notes+$" Compliance catalog verified through {ComplianceCatalogVerifiedThrough}; re-verify when rules/forms change.");cmd.Parameters.AddWithValue("$now",now);cmd.Parameters.AddWithValue("$by",user);cmd.ExecuteNonQuery();added++;
        }
        AuditService.Log(c,tx,"SEED","Employee Documents",employee.EmployeeNo,$"Compliance register refreshed; {added} record(s) added; work state {employee.WorkState}");tx.Commit();return added;
    }

    /// <summary>
    /// Creates a one-time self-onboarding access code and returns it in plain text. Only its hash
    /// and last four characters are stored.
    /// </summary>
    public static EmployeeOnboardingInviteResult CreateOnboardingInvite(string employeeId,int validDays=7)
    {
        PermissionService.Demand(PermissionService.Code("EmployeeOnboarding","View"),"view employee onboarding before creating access");
        PermissionService.Demand(PermissionService.Code("EmployeeOnboarding","Edit"),"create an on-this-computer onboarding access code");
        LicenseService.EnsureWriteAllowed("creating employee self-onboarding access");
        // The lifetime must be 1 to 30 days. For example, 7 days from a 09:30 creation expires at
        // 09:30 a week later.
        if(validDays<1||validDays>30) throw new InvalidOperationException("Self-onboarding access must expire in 1 to 30 days.");
        using var c=Database.Open(); using var tx=c.BeginTransaction();
        var employee=GetWithin(c,tx,employeeId)??throw new InvalidOperationException("Employee was not found.");
        // Eight random bytes become a 16-character upper-case hex code, which passes the
        // 12-character minimum in FindInviteEmployee.
        string raw=Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(8));
        string hash=HashAccessCode(raw); DateTime created=DateTime.Now; DateTime expires=created.AddDays(validDays); string id=Guid.NewGuid().ToString(); string user=SessionService.Current?.Username??"SYSTEM";
        // Revokes any active invitation for the employee first, so at most one code works for them
        // at a time.
        using(var expire=c.CreateCommand()){expire.Transaction=tx;expire.CommandText="UPDATE EmployeeOnboardingInvitations SET Status='Revoked' WHERE EmployeeId=$e AND Status='Active'";expire.Parameters.AddWithValue("$e",employeeId);expire.ExecuteNonQuery();}
        // The last four characters let staff tell codes apart in OnboardingInvites without holding
        // the full code.
        using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT INTO EmployeeOnboardingInvitations(Id,EmployeeId,CodeHash,CodeLast4,Status,ExpiresAt,CreatedAt,CreatedBy) VALUES($id,$e,$hash,$last4,'Active',$expires,$now,$by)";cmd.Parameters.AddWithValue("$id",id);cmd.Parameters.AddWithValue("$e",employeeId);cmd.Parameters.AddWithValue("$hash",hash);cmd.Parameters.AddWithValue("$last4",raw.Substring(raw.Length-4));cmd.Parameters.AddWithValue("$expires",expires.ToString("yyyy-MM-dd HH:mm:ss"));cmd.Parameters.AddWithValue("$now",created.ToString("yyyy-MM-dd HH:mm:ss"));cmd.Parameters.AddWithValue("$by",user);cmd.ExecuteNonQuery();}
        AuditService.Log(c,tx,"ACCESS CODE","Employee Onboarding",employee.EmployeeNo,$"On-this-computer onboarding access created; expires {expires:yyyy-MM-dd}");tx.Commit();
        // This result is the only place the full code appears, since the database holds just its
        // hash.
        return new EmployeeOnboardingInviteResult{InviteId=id,AccessCode=raw,ExpiresAt=expires.ToString("yyyy-MM-dd HH:mm:ss")};
    }

    /// <summary>
    /// Lists all invitations for an employee, newest first. An Active invitation past its expiry is
    /// reported as Expired without changing the stored status.
    /// </summary>
    public static List<EmployeeOnboardingInviteRow> OnboardingInvites(string employeeId)
    {
        PermissionService.Demand(PermissionService.Code("EmployeeOnboarding","View"),"view employee onboarding access history");
        using var c=Database.Open(); using var cmd=c.CreateCommand();cmd.CommandText="SELECT Id,CodeLast4,CASE WHEN Status='Active' AND datetime(ExpiresAt)<=datetime('now') THEN 'Expired' ELSE Status END,ExpiresAt,CreatedAt,COALESCE(UsedAt,''),COALESCE(CompletedAt,'') FROM EmployeeOnboardingInvitations WHERE EmployeeId=$e ORDER BY CreatedAt DESC";cmd.Parameters.AddWithValue("$e",employeeId);using var r=cmd.ExecuteReader();var rows=new List<EmployeeOnboardingInviteRow>();while(r.Read())rows.Add(new EmployeeOnboardingInviteRow{Id=r.GetString(0),CodeLast4=r.GetString(1),Status=r.GetString(2),ExpiresAt=r.GetString(3),CreatedAt=r.GetString(4),UsedAt=r.GetString(5),CompletedAt=r.GetString(6)});return rows;
    }

    /// <summary>
    /// Opens a self-onboarding session from an access code. It stamps first use and returns the
    /// employee fields the new hire may see. No staff permission is checked; the code is the
    /// credential.
    /// </summary>
    public static EmployeeSelfServiceSession BeginSelfOnboarding(string accessCode)
    {
        LicenseService.EnsureWriteAllowed("employee self-onboarding");
        using var c=Database.Open(); using var tx=c.BeginTransaction(); string employeeId=FindInviteEmployee(c,tx,accessCode);
        // UsedAt is set only on first use, and COALESCE keeps the original stamp on later
        // sessions.
        using(var mark=c.CreateCommand()){mark.Transaction=tx;mark.CommandText="UPDATE EmployeeOnboardingInvitations SET UsedAt=COALESCE(UsedAt,$now) WHERE EmployeeId=$e AND CodeHash=$hash AND Status='Active'";mark.Parameters.AddWithValue("$now",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));mark.Parameters.AddWithValue("$e",employeeId);mark.Parameters.AddWithValue("$hash",HashAccessCode(NormalizeCode(accessCode)));mark.ExecuteNonQuery();}
        var employee=GetWithin(c,tx,employeeId)??throw new InvalidOperationException("Employee was not found.");
        AuditService.Log(c,tx,"KIOSK SESSION","Employee Onboarding",employee.EmployeeNo,"Employee on-this-computer intake session opened");tx.Commit();
        // The session carries the contact fields unmasked, because the employee is viewing their
        // own record.
        return ToSelfService(employee);
    }

    /// <summary>
    /// Lists only the onboarding tasks owned by the Employee for the employee the code belongs to.
    /// An invalid or expired code throws instead.
    /// </summary>
    public static List<EmployeeOnboardingTaskRow> EmployeeOwnedTasks(string accessCode)
    {
        using var c=Database.Open(); using var tx=c.BeginTransaction(); string employeeId=FindInviteEmployee(c,tx,accessCode);
        using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="SELECT Id,SortOrder,Category,Title,Owner,COALESCE(DueDate,''),Status,Required,COALESCE(Notes,''),COALESCE(Phase,'Onboarding'),COALESCE(LifecycleStage,'PreStart'),RequiredForStart,RequiredForOnboardingCompletion,COALESCE(EvidenceRequirement,'None'),COALESCE(RuleKey,''),COALESCE(WorkflowId,'') FROM EmployeeOnboardingTasks WHERE EmployeeId=$e AND Owner='Employee' AND COALESCE(Phase,'Onboarding')='Onboarding' ORDER BY SortOrder,DueDate,Title";cmd.Parameters.AddWithValue("$e",employeeId);using var r=cmd.ExecuteReader();var rows=new List<EmployeeOnboardingTaskRow>();while(r.Read())rows.Add(new EmployeeOnboardingTaskRow{Id=r.GetString(0),SortOrder=r.GetInt32(1),Category=r.GetString(2),Title=r.GetString(3),Owner=r.GetString(4),DueDate=r.GetString(5),Status=r.GetString(6),Required=r.GetInt32(7)==1,Notes=r.GetString(8),Phase=r.GetString(9),LifecycleStage=r.GetString(10),RequiredForStart=r.GetInt32(11)==1,RequiredForOnboardingCompletion=r.GetInt32(12)==1,EvidenceRequirement=r.GetString(13),RuleKey=r.GetString(14),WorkflowId=r.GetString(15)});return rows;
    }

    /// <summary>
    /// Saves the contact fields a new hire may edit, marks their profile task complete and
    /// recalculates the onboarding state, all in one transaction.
    /// </summary>
    public static void SaveSelfOnboardingProfile(string accessCode,EmployeeSelfServiceUpdate update)
    {
        LicenseService.EnsureWriteAllowed("employee self-onboarding profile update");
        using var c=Database.Open(); using var tx=c.BeginTransaction(); string employeeId=FindInviteEmployee(c,tx,accessCode); string now=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        // Only the preferred name and the sensitive contact fields are written. Name, job, pay and
        // status stay out of reach of the code holder.
        using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE Employees SET PreferredName=$pref,PersonalEmail=$email,Phone=$phone,Address1=$a1,Address2=$a2,City=$city,State=$state,Zip=$zip,UpdatedAt=$now,UpdatedBy='EMPLOYEE SELF-SERVICE' WHERE Id=$e";cmd.Parameters.AddWithValue("$pref",update.PreferredName?.Trim()??"");cmd.Parameters.AddWithValue("$email",update.PersonalEmail?.Trim()??"");cmd.Parameters.AddWithValue("$phone",PhoneFormatService.FormatUs(update.Phone??""));cmd.Parameters.AddWithValue("$a1",update.Address1?.Trim()??"");cmd.Parameters.AddWithValue("$a2",update.Address2?.Trim()??"");cmd.Parameters.AddWithValue("$city",update.City?.Trim()??"");cmd.Parameters.AddWithValue("$state",update.State?.Trim()??"");cmd.Parameters.AddWithValue("$zip",update.Zip?.Trim()??"");cmd.Parameters.AddWithValue("$now",now);cmd.Parameters.AddWithValue("$e",employeeId);cmd.ExecuteNonQuery();}
        // Completes the Employee-owned core.profile task if one exists. An employee without that
        // task still has the profile saved.
        using(var task=c.CreateCommand()){task.Transaction=tx;task.CommandText="UPDATE EmployeeOnboardingTasks SET Status='Complete',CompletedAt=$now,CompletedBy='EMPLOYEE SELF-SERVICE' WHERE EmployeeId=$e AND RuleKey='core.profile' AND Owner='Employee'";task.Parameters.AddWithValue("$now",now);task.Parameters.AddWithValue("$e",employeeId);task.ExecuteNonQuery();}
        // Recalculates as SetTaskComplete does, so completing the profile can move a Pending or
        // Onboarding hire to Ready to Start.
        RecalculateOnboardingLifecycle(c,tx,employeeId,now,"EMPLOYEE SELF-SERVICE");
        AuditService.Log(c,tx,"SELF UPDATE","Employee Onboarding",employeeId,"Employee updated permitted personal/contact fields");tx.Commit();
    }

    /// <summary>
    /// Completes or reopens one task that the new hire owns. It uses the same evidence rule and
    /// lifecycle recalculation as staff completion, but is limited to Employee-owned onboarding
    /// tasks.
    /// </summary>
    public static void CompleteEmployeeOwnedTask(string accessCode,string taskId,bool complete)
    {
        LicenseService.EnsureWriteAllowed("employee self-onboarding task update");
        using var c=Database.Open(); using var tx=c.BeginTransaction(); string employeeId=FindInviteEmployee(c,tx,accessCode); string now=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        // A missing row, or one owned by the employer or in the offboarding phase, throws the same
        // message, so the code cannot reach employer tasks.
        string requirement;using(var lookup=c.CreateCommand()){lookup.Transaction=tx;lookup.CommandText="SELECT COALESCE(EvidenceRequirement,'None') FROM EmployeeOnboardingTasks WHERE Id=$id AND EmployeeId=$e AND Owner='Employee' AND COALESCE(Phase,'Onboarding')='Onboarding'";lookup.Parameters.AddWithValue("$id",taskId);lookup.Parameters.AddWithValue("$e",employeeId);object? found=lookup.ExecuteScalar();if(found==null)throw new InvalidOperationException("Only an employee-owned onboarding task can be changed here.");requirement=Convert.ToString(found)??"None";}
        if(complete)EnsureTaskEvidence(c,tx,employeeId,requirement);
        // The update repeats the owner and phase filters, and a row count other than 1 rolls back
        // the transaction.
        using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE EmployeeOnboardingTasks SET Status=$s,CompletedAt=$at,CompletedBy=$by WHERE Id=$id AND EmployeeId=$e AND Owner='Employee' AND COALESCE(Phase,'Onboarding')='Onboarding'";cmd.Parameters.AddWithValue("$s",complete?"Complete":"Not Started");cmd.Parameters.AddWithValue("$at",complete?now:DBNull.Value);cmd.Parameters.AddWithValue("$by",complete?"EMPLOYEE SELF-SERVICE":DBNull.Value);cmd.Parameters.AddWithValue("$id",taskId);cmd.Parameters.AddWithValue("$e",employeeId);if(cmd.ExecuteNonQuery()!=1)throw new InvalidOperationException("Only an employee-owned onboarding task can be changed here.");}
        RecalculateOnboardingLifecycle(c,tx,employeeId,now,"EMPLOYEE SELF-SERVICE");
        AuditService.Log(c,tx,complete?"SELF COMPLETE":"SELF REOPEN","Employee Onboarding",taskId,"Employee "+employeeId);tx.Commit();
    }

    /// <summary>
    /// Closes the new hire's part of onboarding. All required Employee-owned tasks must be
    /// complete, and the invitation becomes Completed, so the code stops working.
    /// </summary>
    public static void FinishSelfOnboarding(string accessCode)
    {
        LicenseService.EnsureWriteAllowed("finishing employee self-onboarding");
        using var c=Database.Open(); using var tx=c.BeginTransaction(); string employeeId=FindInviteEmployee(c,tx,accessCode);
        // For example, with two required employee tasks of which one is done, this throws "1
        // required employee task(s) are still incomplete." and leaves the invitation Active.
        int remaining=Count(c,tx,"SELECT COUNT(*) FROM EmployeeOnboardingTasks WHERE EmployeeId=$e AND Owner='Employee' AND Required=1 AND COALESCE(Phase,'Onboarding')='Onboarding' AND Status<>'Complete'",employeeId);
        if(remaining>0) throw new InvalidOperationException($"{remaining} required employee task(s) are still incomplete.");
        string hash=HashAccessCode(NormalizeCode(accessCode));string now=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE EmployeeOnboardingInvitations SET Status='Completed',CompletedAt=$now WHERE EmployeeId=$e AND CodeHash=$hash AND Status='Active'";cmd.Parameters.AddWithValue("$now",now);cmd.Parameters.AddWithValue("$e",employeeId);cmd.Parameters.AddWithValue("$hash",hash);cmd.ExecuteNonQuery();}
        AuditService.Log(c,tx,"KIOSK FINISH","Employee Onboarding",employeeId,"Employee on-this-computer intake portion completed");tx.Commit();
    }

    /// <summary>
    /// Schedules a separation workflow. It validates the type, refuses a second active workflow,
    /// computes the California final-pay and I-9 retention dates, and seeds linked offboarding
    /// tasks. The separation row is returned for display.
    /// </summary>
    public static EmployeeSeparationRow SeedOffboarding(string employeeId,string separationType,DateTime separationAt,string notes="")
    {
        PermissionService.Demand(PermissionService.Code("EmployeeTermination","View"),"view employee offboarding before changing it");
        PermissionService.Demand(PermissionService.Code("EmployeeTermination","Edit"),"schedule employee offboarding");
        LicenseService.EnsureWriteAllowed("scheduling employee offboarding");
        using var c=Database.Open();using var tx=c.BeginTransaction();var employee=GetWithin(c,tx,employeeId)??throw new InvalidOperationException("Employee was not found.");
        bool contractor=employee.EmploymentType.Equals("Contractor / Non-Employee",StringComparison.OrdinalIgnoreCase);
        // Contractors and employees each have their own list of allowed type strings. The check is
        // exact, so a contractor cannot be given an employee quit type.
        if(!(contractor?new[]{"Contractor Engagement Ended","Other Separation"}:new[]{"Discharged / Terminated","Quit — 72+ Hours Notice","Quit — Less Than 72 Hours Notice","Other Separation"}).Contains(separationType))
            throw new InvalidOperationException(contractor?"Select a contractor closeout type.":"Select a valid employee separation type.");
        // Scheduled, Ready to Finalize and Open all count as active, and any one of them blocks a
        // new workflow for this person.
        using(var active=c.CreateCommand()){active.Transaction=tx;active.CommandText="SELECT COUNT(*) FROM EmployeeSeparations WHERE EmployeeId=$e AND Status IN ('Scheduled','Ready to Finalize','Open')";active.Parameters.AddWithValue("$e",employeeId);if(Convert.ToInt32(active.ExecuteScalar()??0)>0)throw new InvalidOperationException("This person already has an active separation/offboarding workflow. Open the existing workflow instead of creating a duplicate.");}
        DateTime now=DateTime.Now;string nowText=now.ToString("yyyy-MM-dd HH:mm:ss");string user=SessionService.Current?.Username ?? "SYSTEM";
        string separationId=Guid.NewGuid().ToString();bool ca=!contractor&&IsCaliforniaWorkState(employee.WorkState);
        // Only California employees get an automatic deadline. Discharge and a quit with 72 or
        // more hours' notice are due at the separation time, and a shorter notice is due 72 hours
        // later. For example, a short-notice quit at 17:00 is due three days later at 17:00. Other
        // types get null.
        DateTime? finalPay=ca?separationType=="Discharged / Terminated"?separationAt:separationType=="Quit — 72+ Hours Notice"?separationAt:separationType=="Quit — Less Than 72 Hours Notice"?separationAt.AddHours(72):null:null;
        // I-9 retention starts from the hire date, then the intended start, then the separation
        // date. Contractors get none.
        DateTime? i9Retain=contractor?null:ParseDate(employee.HireDate)??ParseDate(employee.IntendedStartDate)??separationAt.Date;
        // Retention runs to the later of three years after hire and one year after separation. A
        // hire five years back ends one year after separation. A hire six months back ends three
        // years after hire.
        if(i9Retain.HasValue) i9Retain=i9Retain.Value.AddYears(3)>separationAt.Date.AddYears(1)?i9Retain.Value.AddYears(3):separationAt.Date.AddYears(1);
        // A future separation time is Scheduled and any time up to now is Ready to Finalize.
        // FinalizeSeparation checks the time again rather than relying on this status.
        string status=separationAt>now?"Scheduled":"Ready to Finalize";
        using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT INTO EmployeeSeparations(Id,EmployeeId,SeparationType,LastDay,SeparationAt,FinalPayDueAt,I9RetainUntil,Status,Notes,CreatedAt,CreatedBy) VALUES($id,$e,$type,$last,$at,$pay,$i9,$status,$notes,$now,$by)";cmd.Parameters.AddWithValue("$id",separationId);cmd.Parameters.AddWithValue("$e",employeeId);cmd.Parameters.AddWithValue("$type",separationType);cmd.Parameters.AddWithValue("$last",separationAt.ToString("yyyy-MM-dd"));cmd.Parameters.AddWithValue("$at",separationAt.ToString("yyyy-MM-dd HH:mm"));cmd.Parameters.AddWithValue("$pay",finalPay.HasValue?(object)finalPay.Value.ToString("yyyy-MM-dd HH:mm"):DBNull.Value);cmd.Parameters.AddWithValue("$i9",i9Retain.HasValue?(object)i9Retain.Value.ToString("yyyy-MM-dd"):DBNull.Value);cmd.Parameters.AddWithValue("$status",status);cmd.Parameters.AddWithValue("$notes",notes??"");cmd.Parameters.AddWithValue("$now",nowText);cmd.Parameters.AddWithValue("$by",user);cmd.ExecuteNonQuery();}
        // Every task is due on the separation date except the I-9 reminder, which is due on the
        // retention date and is optional so that it does not hold the workflow open.
        var due=contractor?new List<(string Title,DateTime Due,bool Req,string Rule,string Notes)>
        {
            ("Recover company property / keys / devices",separationAt,true,"offboard.property",""),
            ("Disable company/system access",separationAt,true,"offboard.access",""),
            ("Review final contractor invoice / payment under the agreement",separationAt,true,"offboard.contractor.payment","This is a contract closeout reminder, not an employee final-wage calculation."),
            ("Archive contractor engagement and preserve history",separationAt,true,"offboard.archive","")
        }:new List<(string Title,DateTime Due,bool Req,string Rule,string Notes)>
        {
            ("Recover company property / keys / devices",separationAt,true,"offboard.property",""),
            ("Disable company/system access",separationAt,true,"offboard.access",""),
            ("Review benefits / continuation obligations as applicable",separationAt,true,"offboard.benefits",""),
            ("Archive employee and preserve personnel history",separationAt,true,"offboard.archive",""),
            ("I-9 retention reminder",i9Retain!.Value,false,"offboard.i9retention",$"Retain through {i9Retain.Value:yyyy-MM-dd}; retention date is tracked as a reminder and does not hold the offboarding workflow open.")
        };
        // The California final-wage task goes first. It is due at the computed deadline, or at the
        // separation time with a review note when the type gave no deadline.
        if(ca) due.Insert(0,("Review and deliver final wages under California timing rules",finalPay??separationAt,true,"offboard.ca.finalpay",finalPay.HasValue?$"Calculated workflow deadline: {finalPay:yyyy-MM-dd HH:mm}. Verify any industry-specific or collective-bargaining exception.":"Review California final-pay timing; separation type did not determine an automatic deadline."));
        // Offboarding sort slots start at 1000 and step by 10. Each task carries the separation id
        // as WorkflowId, which SetTaskComplete and FinalizeSeparation use to count the remaining
        // tasks.
        int order=1000;foreach(var item in due){using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="INSERT INTO EmployeeOnboardingTasks(Id,EmployeeId,SortOrder,Category,Title,Owner,DueOffsetDays,DueDate,Status,Required,RuleKey,Notes,CreatedAt,Phase,LifecycleStage,RequiredForStart,RequiredForOnboardingCompletion,EvidenceRequirement,WorkflowId) VALUES($id,$e,$sort,'Offboarding',$title,'Employer',0,$due,'Not Started',$req,$rule,$notes,$now,'Offboarding','Offboarding',0,0,'None',$workflow)";cmd.Parameters.AddWithValue("$id",Guid.NewGuid().ToString());cmd.Parameters.AddWithValue("$e",employeeId);cmd.Parameters.AddWithValue("$sort",order);cmd.Parameters.AddWithValue("$title",item.Title);cmd.Parameters.AddWithValue("$due",item.Due.ToString("yyyy-MM-dd"));cmd.Parameters.AddWithValue("$req",item.Req?1:0);cmd.Parameters.AddWithValue("$rule",item.Rule);cmd.Parameters.AddWithValue("$notes",item.Notes);cmd.Parameters.AddWithValue("$now",nowText);cmd.Parameters.AddWithValue("$workflow",separationId);cmd.ExecuteNonQuery();order+=10;}
        // The history entry is dated on the separation date, not today, and its event name differs
        // for contractors.
        AddEmploymentHistory(c,tx,employeeId,separationAt.ToString("yyyy-MM-dd"),contractor?"Contractor Closeout Scheduled":"Separation Scheduled",separationType+(string.IsNullOrWhiteSpace(notes)?"":" — "+notes),nowText,user);
        AuditService.Log(c,tx,"SCHEDULE OFFBOARD","Employee",employee.EmployeeNo,$"{separationType}; separation {separationAt:yyyy-MM-dd HH:mm}; status {status}");tx.Commit();
        // The display fields replace empty dates with explanations: not applicable for
        // contractors, and review required when there is no final-pay deadline.
        return new EmployeeSeparationRow{Id=separationId,SeparationType=separationType,LastDay=separationAt.ToString("yyyy-MM-dd"),SeparationAt=separationAt.ToString("yyyy-MM-dd HH:mm"),FinalPayDueAt=contractor?"Not applicable — contractor closeout":finalPay?.ToString("yyyy-MM-dd HH:mm")??"Review required",I9RetainUntil=contractor?"Not applicable":i9Retain!.Value.ToString("yyyy-MM-dd"),Status=status,Notes=notes??""};
    }

    /// <summary>
    /// Returns the newest active separation for an employee, or null when none is Scheduled, Ready
    /// to Finalize or Open.
    /// </summary>
    public static EmployeeSeparationRow? ActiveSeparation(string employeeId)
    {
        PermissionService.Demand(PermissionService.Code("EmployeeTermination","View"),"view employee offboarding");
        using var c=Database.Open();using var cmd=c.CreateCommand();
        // Rows without a SeparationAt value fall back to the last day at 17:00, and
        // FinalizeSeparation applies the same default.
        cmd.CommandText="SELECT Id,SeparationType,LastDay,COALESCE(SeparationAt,LastDay||' 17:00'),COALESCE(FinalPayDueAt,''),COALESCE(I9RetainUntil,''),Status,COALESCE(FinalizedAt,''),COALESCE(Notes,'') FROM EmployeeSeparations WHERE EmployeeId=$e AND Status IN ('Scheduled','Ready to Finalize','Open') ORDER BY SeparationAt DESC,CreatedAt DESC LIMIT 1";
        cmd.Parameters.AddWithValue("$e",employeeId);using var r=cmd.ExecuteReader();return r.Read()?ReadSeparation(r):null;
    }

    /// <summary>
    /// Finalizes a separation once its time has passed. It sets the employee to Terminated or
    /// Inactive and closes the workflow as Complete or Open, depending on the required tasks left,
    /// then returns the stored row.
    /// </summary>
    public static EmployeeSeparationRow FinalizeSeparation(string separationId)
    {
        PermissionService.Demand(PermissionService.Code("EmployeeTermination","View"),"view employee offboarding before finalizing it");
        PermissionService.Demand(PermissionService.Code("EmployeeTermination","Adjust"),"finalize employee separation");
        LicenseService.EnsureWriteAllowed("finalizing employee separation");
        using var c=Database.Open();using var tx=c.BeginTransaction();
        string employeeId,type,dueText,status,employeeNo;using(var lookup=c.CreateCommand()){lookup.Transaction=tx;lookup.CommandText="SELECT s.EmployeeId,s.SeparationType,COALESCE(s.SeparationAt,s.LastDay||' 17:00'),s.Status,e.EmployeeNo FROM EmployeeSeparations s JOIN Employees e ON e.Id=s.EmployeeId WHERE s.Id=$id";lookup.Parameters.AddWithValue("$id",separationId);using var r=lookup.ExecuteReader();if(!r.Read())throw new InvalidOperationException("The separation workflow was not found.");employeeId=r.GetString(0);type=r.GetString(1);dueText=r.GetString(2);status=r.GetString(3);employeeNo=r.GetString(4);}
        // A workflow that is already Open or Complete is returned unchanged, so repeating the call
        // does not change status or history again.
        if(status=="Open"||status=="Complete")return SeparationsWithin(c,tx,employeeId).First(x=>x.Id==separationId);
        if(!DateTime.TryParse(dueText,out DateTime due))throw new InvalidOperationException("The separation date/time is invalid.");
        // Finalizing early throws. The employee's status never changes before the scheduled time.
        if(due>DateTime.Now)throw new InvalidOperationException($"This separation is scheduled for {due:yyyy-MM-dd HH:mm}. Finalize it on or after that time; IxvoLor will not inactivate the employee early.");
        string now=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");string user=SessionService.Current?.Username??"SYSTEM";
        // Only the discharge type gives Terminated. Quits, other separations and contractor
        // closeouts give Inactive.
        string employeeStatus=type=="Discharged / Terminated"?"Terminated":"Inactive";
        using(var emp=c.CreateCommand()){emp.Transaction=tx;emp.CommandText="UPDATE Employees SET Status=$status,UpdatedAt=$now,UpdatedBy=$by WHERE Id=$e";emp.Parameters.AddWithValue("$status",employeeStatus);emp.Parameters.AddWithValue("$now",now);emp.Parameters.AddWithValue("$by",user);emp.Parameters.AddWithValue("$e",employeeId);emp.ExecuteNonQuery();}
        // With zero required tasks left the workflow is Complete and CompletedAt is stamped now.
        // Otherwise it is Open, and the last task completed through SetTaskComplete will close it.
        using(var pending=c.CreateCommand()){pending.Transaction=tx;pending.CommandText="SELECT COUNT(*) FROM EmployeeOnboardingTasks WHERE EmployeeId=$e AND COALESCE(Phase,'Onboarding')='Offboarding' AND WorkflowId=$w AND Required=1 AND Status<>'Complete'";pending.Parameters.AddWithValue("$e",employeeId);pending.Parameters.AddWithValue("$w",separationId);int remaining=Convert.ToInt32(pending.ExecuteScalar()??0);using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="UPDATE EmployeeSeparations SET Status=$status,FinalizedAt=$now,FinalizedBy=$by,CompletedAt=CASE WHEN $remaining=0 THEN $now ELSE NULL END WHERE Id=$id";cmd.Parameters.AddWithValue("$status",remaining==0?"Complete":"Open");cmd.Parameters.AddWithValue("$now",now);cmd.Parameters.AddWithValue("$by",user);cmd.Parameters.AddWithValue("$remaining",remaining);cmd.Parameters.AddWithValue("$id",separationId);cmd.ExecuteNonQuery();}
        AddEmploymentHistory(c,tx,employeeId,due.ToString("yyyy-MM-dd"),"Separation Finalized",type,now,user);
        AuditService.Log(c,tx,"FINALIZE OFFBOARD","Employee",employeeNo,$"{type}; separation {due:yyyy-MM-dd HH:mm}; employee status {employeeStatus}");tx.Commit();
        // The committed row is read back on a fresh connection, after the transaction has
        // committed, to build the returned view.
        using var openNow=Database.Open();using var read=openNow.CreateCommand();read.CommandText="SELECT Id,SeparationType,LastDay,COALESCE(SeparationAt,LastDay||' 17:00'),COALESCE(FinalPayDueAt,''),COALESCE(I9RetainUntil,''),Status,COALESCE(FinalizedAt,''),COALESCE(Notes,'') FROM EmployeeSeparations WHERE Id=$id";read.Parameters.AddWithValue("$id",separationId);using var rr=read.ExecuteReader();rr.Read();return ReadSeparation(rr);
    }

    /// <summary>
    /// Lists every separation for an employee, newest first, whatever its status.
    /// </summary>
    public static List<EmployeeSeparationRow> Separations(string employeeId)
    {
        PermissionService.Demand(PermissionService.Code("EmployeeTermination","View"),"view employee offboarding");
        using var c=Database.Open();using var tx=c.BeginTransaction();return SeparationsWithin(c,tx,employeeId);
    }

    /// <summary>
    /// The transaction-bound list is shared with FinalizeSeparation's early return, so both map
    /// rows the same way.
    /// </summary>
    private static List<EmployeeSeparationRow> SeparationsWithin(SqliteConnection c,SqliteTransaction tx,string employeeId)
    {
        using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="SELECT Id,SeparationType,LastDay,COALESCE(SeparationAt,LastDay||' 17:00'),COALESCE(FinalPayDueAt,''),COALESCE(I9RetainUntil,''),Status,COALESCE(FinalizedAt,''),COALESCE(Notes,'') FROM EmployeeSeparations WHERE EmployeeId=$e ORDER BY SeparationAt DESC,CreatedAt DESC";cmd.Parameters.AddWithValue("$e",employeeId);using var r=cmd.ExecuteReader();var list=new List<EmployeeSeparationRow>();while(r.Read())list.Add(ReadSeparation(r));return list;
    }

    /// <summary>
    /// The column order must match the SELECT lists in ActiveSeparation, FinalizeSeparation and
    /// SeparationsWithin, which all read the same nine columns.
    /// </summary>
    private static EmployeeSeparationRow ReadSeparation(Microsoft.Data.Sqlite.SqliteDataReader r)=>new EmployeeSeparationRow{Id=r.GetString(0),SeparationType=r.GetString(1),LastDay=r.GetString(2),SeparationAt=r.GetString(3),FinalPayDueAt=r.GetString(4),I9RetainUntil=r.GetString(5),Status=r.GetString(6),FinalizedAt=r.GetString(7),Notes=r.GetString(8)};

    /// <summary>
    /// Resolves an access code to an employee id. The code must normalize to 12 or more characters,
    /// match the newest invitation with that hash, still be Active and not yet be expired, or it
    /// throws.
    /// </summary>
    private static string FindInviteEmployee(SqliteConnection c,SqliteTransaction tx,string accessCode)
    {
        // Normalizing first makes dashes, spaces and lower case harmless, so "ab12-cd34 ef56 gh78"
        // finds the same hash as "AB12CD34EF56GH78".
        string code=NormalizeCode(accessCode); if(code.Length<12)throw new InvalidOperationException("Self-onboarding access code is invalid.");
        // Unknown codes and short codes give the same invalid message. Revoked or completed codes,
        // and expired codes, each give their own messages.
        string hash=HashAccessCode(code);using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="SELECT EmployeeId,Status,ExpiresAt FROM EmployeeOnboardingInvitations WHERE CodeHash=$hash ORDER BY CreatedAt DESC LIMIT 1";cmd.Parameters.AddWithValue("$hash",hash);using var r=cmd.ExecuteReader();if(!r.Read())throw new InvalidOperationException("Self-onboarding access code is invalid.");string employeeId=r.GetString(0),status=r.GetString(1);DateTime expires=DateTime.Parse(r.GetString(2));if(status!="Active")throw new InvalidOperationException("This self-onboarding access code is no longer active.");if(expires<=DateTime.Now)throw new InvalidOperationException("This self-onboarding access code has expired. Ask the employer for a new code.");return employeeId;
    }
    /// <summary>
    /// Copies only identity, contact and intended-start fields into the session, so no pay, job,
    /// status or notes reach the self-service screen.
    /// </summary>
    private static EmployeeSelfServiceSession ToSelfService(EmployeeDetail e)=>new EmployeeSelfServiceSession{EmployeeId=e.Id,EmployeeNo=e.EmployeeNo,FirstName=e.FirstName,MiddleName=e.MiddleName,LastName=e.LastName,PreferredName=e.PreferredName,PersonalEmail=e.PersonalEmail,Phone=e.Phone,Address1=e.Address1,Address2=e.Address2,City=e.City,State=e.State,Zip=e.Zip,IntendedStartDate=e.IntendedStartDate};
    /// <summary>
    /// Keeps letters and digits and upper-cases them. A null code becomes an empty string, which
    /// then fails the length check.
    /// </summary>
    private static string NormalizeCode(string code)=>new string((code??"").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
    /// <summary>
    /// Hashes the normalized UTF-8 text with SHA-256 and returns upper-case hex. Normalizing again
    /// here makes the hash the same whether or not the caller already normalized.
    /// </summary>
    private static string HashAccessCode(string code)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(NormalizeCode(code))));
}
