/*
 * Prepares, saves, posts, lists and reverses payroll runs in a SQLite database, and posts a
 * balanced journal entry for each posted run. Most public methods first check the Payroll
 * entitlement and a permission code. Methods that write also call
 * LicenseService.EnsureWriteAllowed, except DeleteDraft. ActiveEmployees builds the edit rows, and
 * SaveDraft, LatestDraft and DeleteDraft handle drafts. Post writes the posted run, its entries
 * and the journal in one transaction. CorrectionSeed and Reverse start from a posted run.
 * Recalculate is the single place where pay totals are derived from a row's inputs. Every path
 * that loads, saves or posts a row runs it again, so stored totals always match the row's inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;
using IxvoLor.App.Models;

namespace IxvoLor.App.Services;

/// <summary>
/// Stateless service: each method opens its own connection through Database.Open, and any shared
/// state lives only in the database tables and settings it reads.
/// </summary>
public static class PayrollService
{
    /// <summary>
    /// Entitlement name passed to LicenseService and used to build permission codes such as
    /// "Payroll" plus "View", "Edit", "Post" or "VoidReverse". Post and Reverse also use it as the
    /// audit area and journal source.
    /// </summary>
    public const string PayrollEntitlement = "Payroll";
    /// <summary>
    /// True only when the license holds the Payroll entitlement. The service methods call
    /// DemandUnlocked rather than reading this property.
    /// </summary>
    public static bool IsUnlocked => LicenseService.HasEntitlement(PayrollEntitlement);

    /// <summary>
    /// Gate called first by most public methods, so license failures surface before any permission
    /// check or database work.
    /// </summary>
    public static void DemandUnlocked() => LicenseService.DemandEntitlement(PayrollEntitlement, "use Payroll");

    /// <summary>
    /// Divides an annual salary by the number of pay periods in a year. For example, 52000 gives
    /// 1000 for "Weekly", 2166.67 for "Semimonthly" and 4333.33 for "Monthly". Any other frequency
    /// string, including unknown or misspelled ones, falls back to 26 periods and gives 2000.
    /// </summary>
    public static double SalaryGrossForPeriod(double annualRate, string frequency) => frequency switch
    {
        "Weekly" => annualRate / 52,
        "Semimonthly" => annualRate / 24,
        "Monthly" => annualRate / 12,
        _ => annualRate / 26
    };

    /// <summary>
    /// Scales standard weekly hours to one pay period using 52 weeks a year. For example, 40 hours
    /// gives 40 for "Weekly", 86.67 (40*52/24) for "Semimonthly" and 173.33 for "Monthly". Any
    /// other frequency doubles the hours to 80, which matches the 26-period fallback in
    /// SalaryGrossForPeriod.
    /// </summary>
    public static double DefaultRegularHours(double weeklyHours, string frequency) => frequency switch
    {
        "Weekly" => weeklyHours,
        "Semimonthly" => weeklyHours * 52.0 / 24.0,
        "Monthly" => weeklyHours * 52.0 / 12.0,
        _ => weeklyHours * 2.0
    };

    /// <summary>
    /// Recomputes RegularPay, OvertimePay, PaycheckEarnings, GrossPay and NetPay on the row in
    /// place, working in whole minor units with checked arithmetic. Overflow therefore throws
    /// instead of wrapping. The row's tax, withholding and deduction fields are inputs and are
    /// never changed here. Negative inputs are clamped to zero before they are added up.
    /// </summary>
    public static void Recalculate(PayrollEntryEditRow row, string frequency)
    {
        long regularMinor, otMinor;
        // The tip and service-charge amounts stay zero on the hourly and salary path. On that path
        // GrossPay therefore always equals PaycheckEarnings.
        long cashTipsMinor = 0, employerTipsMinor = 0, serviceChargeMinor = 0;
        // Shift-based restaurant rows take their pay amounts as already computed from shifts (see
        // ActiveEmployees). Hours and rate are ignored here.
        if (row.RestaurantShiftBased)
        {
            regularMinor = MoneyMath.ToMinor(Math.Max(0, row.RestaurantRegularPay));
            otMinor = MoneyMath.ToMinor(Math.Max(0, row.RestaurantOvertimePay));
            cashTipsMinor = MoneyMath.ToMinor(Math.Max(0, row.CashTipsReported));
            employerTipsMinor = MoneyMath.ToMinor(Math.Max(0, row.EmployerTipsPayable));
            serviceChargeMinor = MoneyMath.ToMinor(Math.Max(0, row.ServiceChargePay));
            // Paycheck wages are regular, overtime, employer-held tips and service-charge pay.
            // Cash tips are left out because the employee already holds them.
            long taxableWages = checked(
                regularMinor + otMinor + employerTipsMinor + serviceChargeMinor);
            long employeeTaxesMinor = checked(
                MoneyMath.ToMinor(Math.Max(0, row.FederalWithholding))
                + MoneyMath.ToMinor(Math.Max(0, row.StateWithholding))
                + MoneyMath.ToMinor(Math.Max(0, row.SocialSecurity))
                + MoneyMath.ToMinor(Math.Max(0, row.Medicare))
                + MoneyMath.ToMinor(Math.Max(0, row.AdditionalMedicare))
                + MoneyMath.ToMinor(Math.Max(0, row.StateDisability))
                + MoneyMath.ToMinor(Math.Max(0, row.OtherDeductions)));
            // Net can go negative when taxes exceed paycheck wages. Post rejects that case through
            // ValidateEntry. Example: 800 regular, 60 overtime, 200 employer tips and 40 service
            // charge make 1100. Subtracting 250 of taxes leaves a net of 850.
            long restaurantNetMinor = checked(taxableWages - employeeTaxesMinor);
            row.RegularPay = Convert.ToDouble(MoneyMath.FromMinor(regularMinor));
            row.OvertimePay = Convert.ToDouble(MoneyMath.FromMinor(otMinor));
            row.PaycheckEarnings = Convert.ToDouble(MoneyMath.FromMinor(taxableWages));
            // GrossPay adds cash tips on top of paycheck wages. Continuing the example, 150 of
            // cash tips gives a gross of 1250 while net stays 850. Post later subtracts the cash
            // tips back out of wage expense.
            row.GrossPay = Convert.ToDouble(MoneyMath.FromMinor(checked(taxableWages + cashTipsMinor)));
            row.NetPay = Convert.ToDouble(MoneyMath.FromMinor(restaurantNetMinor));
            return;
        }
        // Salary is matched case-insensitively. Every other pay type is treated as hourly.
        if (string.Equals(row.PayType, "Salary", StringComparison.OrdinalIgnoreCase))
        {
            // Salaried pay ignores hours entirely and never earns overtime.
            regularMinor = MoneyMath.ToMinor(SalaryGrossForPeriod(row.Rate, frequency));
            otMinor = 0;
        }
        else
        {
            regularMinor = MoneyMath.ToMinor(Math.Max(0, row.RegularHours) * row.Rate);
            // Overtime is paid at 1.5 times the row's rate. Example: 80 regular hours at 20 gives
            // 1600.00, and 5 overtime hours give 150.00, for a gross of 1750.00.
            otMinor = MoneyMath.ToMinor(Math.Max(0, row.OvertimeHours) * row.Rate * 1.5);
        }
        long grossMinor = checked(regularMinor + otMinor);
        long totalCompensationMinor = checked(
            grossMinor + cashTipsMinor + employerTipsMinor + serviceChargeMinor);
        // Uses the same seven deductions as the restaurant path. OtherDeductions is included here,
        // but Post books it to the deduction liability account rather than the tax account.
        long deductionsMinor = checked(
            MoneyMath.ToMinor(Math.Max(0, row.FederalWithholding))
            + MoneyMath.ToMinor(Math.Max(0, row.StateWithholding))
            + MoneyMath.ToMinor(Math.Max(0, row.SocialSecurity))
            + MoneyMath.ToMinor(Math.Max(0, row.Medicare))
            + MoneyMath.ToMinor(Math.Max(0, row.AdditionalMedicare))
            + MoneyMath.ToMinor(Math.Max(0, row.StateDisability))
            + MoneyMath.ToMinor(Math.Max(0, row.OtherDeductions)));
        // Continuing the hourly example, 300 of total deductions leaves a net of 1450.00. The
        // value is computed from minor units, so it is always a whole number of cents.
        long netMinor = checked(grossMinor - deductionsMinor);
        row.RegularPay = Convert.ToDouble(MoneyMath.FromMinor(regularMinor));
        row.OvertimePay = Convert.ToDouble(MoneyMath.FromMinor(otMinor));
        row.PaycheckEarnings = Convert.ToDouble(MoneyMath.FromMinor(grossMinor));
        row.GrossPay = Convert.ToDouble(MoneyMath.FromMinor(totalCompensationMinor));
        row.NetPay = Convert.ToDouble(MoneyMath.FromMinor(netMinor));
    }

    /// <summary>
    /// Builds one edit row per current employee with suggested hours and computed pay. Salaried
    /// employees get 0 hours. Hourly employees get their standard hours scaled to the period. When
    /// both period dates are given, those hours are replaced by restaurant shift totals or
    /// timesheet totals. Nothing is written to the database.
    /// </summary>
    public static List<PayrollEntryEditRow> ActiveEmployees(
        string frequency,
        DateTime? periodStart = null,
        DateTime? periodEnd = null)
    {
        DemandUnlocked();
        PermissionService.Demand(PermissionService.Code(PayrollEntitlement, "View"), "view Payroll");
        using Microsoft.Data.Sqlite.SqliteConnection c = Database.Open();
        using Microsoft.Data.Sqlite.SqliteCommand q = c.CreateCommand();
        // Only Active and Ready to Start employees are included, and contractors are excluded.
        // Rows are sorted by last name, then first name.
        q.CommandText =
            "SELECT Id,EmployeeNo,TRIM(FirstName||' '||LastName),PayType,CurrentRate,StandardHoursPerWeek\n" +
            "FROM Employees WHERE Status IN ('Active','Ready to Start') AND EmploymentType<>'Contractor / Non-Employee'\n" +
            "ORDER BY LastName,FirstName";
        using Microsoft.Data.Sqlite.SqliteDataReader r = q.ExecuteReader();
        List<PayrollEntryEditRow> result = [];
        while (r.Read())
        {
            PayrollEntryEditRow row = new()
            {
                EmployeeId = r.GetString(0),
                EmployeeNo = r.GetString(1),
                EmployeeName = r.GetString(2),
                PayType = r.GetString(3),
                Rate = r.GetDouble(4)
            };

            // StandardHoursPerWeek is read only for non-salaried employees. For them it is turned
            // into a per-period default through DefaultRegularHours.
            row.RegularHours = string.Equals(row.PayType, "Salary", StringComparison.OrdinalIgnoreCase)
                ? 0
                : DefaultRegularHours(r.GetDouble(5), frequency);
            // Period-based overrides apply only to hourly rows, and only when both the start and
            // end dates are present.
            if (!string.Equals(row.PayType, "Salary", StringComparison.OrdinalIgnoreCase)
                && periodStart.HasValue && periodEnd.HasValue)
            {
                // The restaurant shift summary is used only under the restaurant business profile,
                // and only if the employee had at least one shift in the period.
                if (BusinessProfileService.Current == "Restaurant / Food Service")
                {
                    RestaurantPayrollSummary restaurant =
                        RestaurantLaborService.PayrollSummary(
                            row.EmployeeId, periodStart.Value, periodEnd.Value);
                    if (restaurant.ShiftCount > 0)
                    {
                        // Marking the row shift-based changes how Recalculate computes pay and
                        // stops the timesheet query below. The weighted rate and hours are copied
                        // for display and storage, while pay comes from the summary's minor-unit
                        // amounts.
                        row.RestaurantShiftBased = true;
                        row.Rate = restaurant.WeightedRate;
                        row.RegularHours = restaurant.RegularHours;
                        row.OvertimeHours = restaurant.OvertimeHours;
                        row.RestaurantRegularPay =
                            Convert.ToDouble(MoneyMath.FromMinor(restaurant.RegularPayMinor));
                        row.RestaurantOvertimePay =
                            Convert.ToDouble(MoneyMath.FromMinor(restaurant.OvertimePayMinor));
                        row.CashTipsReported =
                            Convert.ToDouble(MoneyMath.FromMinor(restaurant.CashTipsMinor));
                        row.EmployerTipsPayable =
                            Convert.ToDouble(MoneyMath.FromMinor(restaurant.EmployerTipsPayableMinor));
                        row.ServiceChargePay =
                            Convert.ToDouble(MoneyMath.FromMinor(restaurant.ServiceChargePayMinor));
                    }
                }
                if (!row.RestaurantShiftBased)
                {
                    using Microsoft.Data.Sqlite.SqliteConnection raw = Database.Open();
                    using Microsoft.Data.Sqlite.SqliteCommand timeCommand = raw.CreateCommand();
                    // Sums timesheet hours for the employee over the inclusive period. The dates
                    // are passed as yyyy-MM-dd text, so BETWEEN compares them in date order.
                    // COALESCE returns 0 instead of NULL when nothing matches.
                    timeCommand.CommandText =
                        "SELECT COALESCE(SUM(RegularHours),0),COALESCE(SUM(OvertimeHours),0),COUNT(*) FROM EmployeeTimeEntries " +
                        "WHERE EmployeeId=$e AND WorkDate BETWEEN $s AND $t";
                    timeCommand.Parameters.AddWithValue("$e", row.EmployeeId);
                    timeCommand.Parameters.AddWithValue("$s", periodStart.Value.ToString("yyyy-MM-dd"));
                    timeCommand.Parameters.AddWithValue("$t", periodEnd.Value.ToString("yyyy-MM-dd"));
                    using Microsoft.Data.Sqlite.SqliteDataReader timed = timeCommand.ExecuteReader();
                    // An aggregate query always returns one row, so COUNT(*) is what tells whether
                    // any entries exist. The default hours are kept unless at least one timesheet
                    // entry was found.
                    if (timed.Read() && timed.GetInt32(2) > 0)
                    {
                        row.RegularHours = timed.GetDouble(0);
                        row.OvertimeHours = timed.GetDouble(1);
                    }
                }
            }
            // Pay is always computed last, after every hours and rate override has been applied.
            Recalculate(row, frequency);
            result.Add(row);
        }
        return result;
    }

    /// <summary>
    /// Lists active ledger accounts of the requested types, ordered by account number. Calling it
    /// with no arguments falls back to Asset, Expense and Liability.
    /// </summary>
    public static List<PayrollAccountChoice> AccountChoices(params string[] allowedTypes)
    {
        DemandUnlocked();
        PermissionService.Demand(PermissionService.Code(PayrollEntitlement, "View"), "view Payroll accounts");
        using Microsoft.Data.Sqlite.SqliteConnection c = Database.Open();
        using Microsoft.Data.Sqlite.SqliteCommand q = c.CreateCommand();
        string[] types = allowedTypes.Length == 0 ? ["Asset", "Expense", "Liability"] : allowedTypes;
        // One numbered parameter is built per type. For example, two types give "IN ($t0,$t1)", so
        // type values are always bound as parameters and never spliced into the SQL.
        string[] names = types.Select((_, i) => "$t" + i).ToArray();
        q.CommandText = "SELECT Number,Name,Type FROM Accounts WHERE Active=1 AND Type IN (" + string.Join(',', names) + ") ORDER BY Number";
        for (int i = 0; i < types.Length; i++)
        {
            q.Parameters.AddWithValue(names[i], types[i]);
        }
        using Microsoft.Data.Sqlite.SqliteDataReader r = q.ExecuteReader();
        List<PayrollAccountChoice> result = [];
        while (r.Read())
        {
            result.Add(new PayrollAccountChoice(r.GetString(0), r.GetString(1), r.GetString(2)));
        }
        return result;
    }

    /// <summary>
    /// Reads the posting accounts saved by SavePostingDefaults. The wage and tip accounts have
    /// fallback account numbers when their setting is blank. The other three accounts stay empty
    /// until they are saved.
    /// </summary>
    public static PayrollPostingDefaults LoadPostingDefaults()
    {
        DemandUnlocked();
        PermissionService.Demand(PermissionService.Code(PayrollEntitlement, "View"), "view Payroll posting defaults");
        string wage = SettingsService.Get("Payroll.DefaultWageExpenseGL", "");
        if (string.IsNullOrWhiteSpace(wage))
        {
            // The wage fallback depends on the current business profile, so restaurants get a
            // different default wage account.
            wage = BusinessProfileService.Current == "Restaurant / Food Service" ? "5030" : "5010";
        }

        string tips = SettingsService.Get("Payroll.DefaultTipLiabilityGL", "");
        if (string.IsNullOrWhiteSpace(tips))
        {
            tips = "2520";
        }

        return new PayrollPostingDefaults(
            SettingsService.Get("Payroll.DefaultPaidFromGL", ""),
            wage,
            SettingsService.Get("Payroll.DefaultEmployerTaxExpenseGL", ""),
            SettingsService.Get("Payroll.DefaultTaxLiabilityGL", ""),
            SettingsService.Get("Payroll.DefaultDeductionLiabilityGL", ""),
            tips);
    }

    /// <summary>
    /// Checks every posting account and then stores all six as settings, with an audit record, in
    /// one transaction. If any check throws, the transaction is never committed and no setting
    /// changes. Changing defaults requires the Post permission.
    /// </summary>
    public static void SavePostingDefaults(PayrollPostingDefaults defaults)
    {
        DemandUnlocked();
        PermissionService.Demand(PermissionService.Code(PayrollEntitlement, "Post"), "change Payroll posting defaults");
        LicenseService.EnsureWriteAllowed("changing Payroll posting defaults");
        using Microsoft.Data.Sqlite.SqliteConnection c = Database.Open();
        using Microsoft.Data.Sqlite.SqliteTransaction tx = c.BeginTransaction();
        try
        {
            RequireAccount(c, tx, defaults.PaidFromGL, "Payroll checking account", "Asset");
            // The paid-from account must be both an active Asset account and an active Checking
            // entry in FinancialAccounts.
            RequireChecking(c, tx, defaults.PaidFromGL);
            RequireAccount(c, tx, defaults.WageExpenseGL, "Wage Expense", "Expense", "COGS");
            RequireAccount(c, tx, defaults.EmployerTaxExpenseGL, "Employer Payroll Tax Expense", "Expense", "COGS");
            RequireAccount(c, tx, defaults.TaxLiabilityGL, "Payroll Tax Liability", "Liability");
            RequireAccount(c, tx, defaults.DeductionLiabilityGL, "Payroll Deduction Liability", "Liability");
            // Tips Payable is validated only under the restaurant profile, but it is saved in
            // every profile.
            if (BusinessProfileService.Current == "Restaurant / Food Service")
            {
                RequireAccount(c, tx, defaults.TipLiabilityGL, "Tips Payable", "Liability");
            }
            // Upserts one setting through the shared transaction, so it rolls back together with
            // the rest. Values are trimmed before they are stored.
            void Set(string key, string value)
            {
                using SqliteCommand q = c.CreateCommand();
                q.Transaction = tx;
                q.CommandText = "INSERT INTO Settings(Key,Value) VALUES($k,$v) ON CONFLICT(Key) DO UPDATE SET Value=excluded.Value";
                q.Parameters.AddWithValue("$k", key);
                q.Parameters.AddWithValue("$v", value.Trim());
                q.ExecuteNonQuery();
            }
            Set("Payroll.DefaultPaidFromGL", defaults.PaidFromGL);
            Set("Payroll.DefaultWageExpenseGL", defaults.WageExpenseGL);
            Set("Payroll.DefaultEmployerTaxExpenseGL", defaults.EmployerTaxExpenseGL);
            Set("Payroll.DefaultTaxLiabilityGL", defaults.TaxLiabilityGL);
            Set("Payroll.DefaultDeductionLiabilityGL", defaults.DeductionLiabilityGL);
            Set("Payroll.DefaultTipLiabilityGL", defaults.TipLiabilityGL);
            // The audit entry is written inside the same transaction, so it is recorded only when
            // the settings themselves commit.
            AuditService.Log(c, tx, "SAVE", "Payroll Settings", "Posting Defaults",
                $"Paid From {defaults.PaidFromGL}; Wage {defaults.WageExpenseGL}; Employer Tax {defaults.EmployerTaxExpenseGL}; Tax Liability {defaults.TaxLiabilityGL}; Deduction Liability {defaults.DeductionLiabilityGL}; Tips Payable {defaults.TipLiabilityGL}");
            tx.Commit();
        }
        finally
        {
            tx.Dispose();
        }
    }

    /// <summary>
    /// Lists active Checking accounts whose ledger account is also active. They appear in the same
    /// shape as AccountChoices so a picker can use either list.
    /// </summary>
    public static List<PayrollAccountChoice> CheckingAccounts()
    {
        DemandUnlocked();
        PermissionService.Demand(PermissionService.Code(PayrollEntitlement, "View"), "view Payroll bank accounts");
        using Microsoft.Data.Sqlite.SqliteConnection c = Database.Open();
        using Microsoft.Data.Sqlite.SqliteCommand q = c.CreateCommand();
        // NULLIF turns an empty display name into NULL, so COALESCE falls back to the ledger
        // account name for both NULL and blank names.
        q.CommandText =
            "SELECT f.GL,COALESCE(NULLIF(f.DisplayName,''),a.Name),a.Type\n" +
            "FROM FinancialAccounts f JOIN Accounts a ON a.Number=f.GL WHERE f.Active=1 AND a.Active=1 AND f.Kind='Checking' ORDER BY f.GL";
        using Microsoft.Data.Sqlite.SqliteDataReader r = q.ExecuteReader();
        List<PayrollAccountChoice> result = [];
        while (r.Read())
        {
            result.Add(new PayrollAccountChoice(r.GetString(0), r.GetString(1), r.GetString(2)));
        }
        return result;
    }

    /// <summary>
    /// Creates or overwrites a Draft run and returns its id. When no existing id is given, a new
    /// GUID is used. The run header is upserted, all of its entries are deleted and then
    /// reinserted, so entry ids change on every save.
    /// </summary>
    public static string SaveDraft(PayrollPostRequest request, string? existingRunId = null)
    {
        DemandUnlocked();
        PermissionService.Demand(PermissionService.Code(PayrollEntitlement, "Edit"), "save a Payroll draft");
        LicenseService.EnsureWriteAllowed("saving a Payroll draft");
        string runId = string.IsNullOrWhiteSpace(existingRunId) ? Guid.NewGuid().ToString() : existingRunId;
        string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        string by = SessionService.Current?.Username ?? "SYSTEM";
        using Microsoft.Data.Sqlite.SqliteConnection c = Database.Open();
        using Microsoft.Data.Sqlite.SqliteTransaction tx = c.BeginTransaction();
        using (SqliteCommand check = c.CreateCommand())
        {
            check.Transaction = tx;
            // ExecuteScalar returns null when no run has this id, so a brand-new id passes the
            // check. An existing run passes only if its status is Draft, compared
            // case-insensitively.
            check.CommandText = "SELECT COALESCE(Status,'Draft') FROM PayrollRuns WHERE Id=$id";
            check.Parameters.AddWithValue("$id", runId);
            string? existingStatus = check.ExecuteScalar()?.ToString();
            if (existingStatus is not null
                && !existingStatus.Equals("Draft", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Only an unposted Payroll draft can be updated.");
            }
        }
        using (Microsoft.Data.Sqlite.SqliteCommand q = c.CreateCommand())
        {
            q.Transaction = tx;
            // On conflict only the period, pay and account fields and Notes are updated. Status,
            // CreatedAt, CreatedBy and JournalEntryId keep their first-saved values, so
            // LatestDraft orders re-saved drafts by their original creation time.
            q.CommandText =
                "INSERT INTO PayrollRuns(Id,PayPeriodStart,PayPeriodEnd,PayDate,Frequency,Status,PaymentMethod,PaidFromGL,WageExpenseGL,EmployerTaxExpenseGL,TaxLiabilityGL,DeductionLiabilityGL,TipLiabilityGL,JournalEntryId,CreatedAt,CreatedBy,Notes)\n" +
                "VALUES($id,$ps,$pe,$pd,$f,'Draft',$pm,$bank,$w,$ete,$tl,$dl,$tip,'',$now,$by,$notes)\n" +
                "ON CONFLICT(Id) DO UPDATE SET PayPeriodStart=excluded.PayPeriodStart,PayPeriodEnd=excluded.PayPeriodEnd,PayDate=excluded.PayDate,Frequency=excluded.Frequency,PaymentMethod=excluded.PaymentMethod,PaidFromGL=excluded.PaidFromGL,WageExpenseGL=excluded.WageExpenseGL,EmployerTaxExpenseGL=excluded.EmployerTaxExpenseGL,TaxLiabilityGL=excluded.TaxLiabilityGL,DeductionLiabilityGL=excluded.DeductionLiabilityGL,TipLiabilityGL=excluded.TipLiabilityGL,Notes=excluded.Notes";
            q.Parameters.AddWithValue("$id", runId);
            q.Parameters.AddWithValue("$ps", request.PayPeriodStart.ToString("yyyy-MM-dd"));
            q.Parameters.AddWithValue("$pe", request.PayPeriodEnd.ToString("yyyy-MM-dd"));
            q.Parameters.AddWithValue("$pd", request.PayDate.ToString("yyyy-MM-dd"));
            q.Parameters.AddWithValue("$f", request.Frequency);
            q.Parameters.AddWithValue("$pm", request.PaymentMethod);
            q.Parameters.AddWithValue("$bank", request.PaidFromGL);
            q.Parameters.AddWithValue("$w", request.WageExpenseGL);
            q.Parameters.AddWithValue("$ete", request.EmployerTaxExpenseGL);
            q.Parameters.AddWithValue("$tl", request.TaxLiabilityGL);
            q.Parameters.AddWithValue("$dl", request.DeductionLiabilityGL);
            q.Parameters.AddWithValue("$tip", request.TipLiabilityGL);
            q.Parameters.AddWithValue("$now", now);
            q.Parameters.AddWithValue("$by", by);
            q.Parameters.AddWithValue("$notes", request.Notes ?? "");
            q.ExecuteNonQuery();
        }
        using (SqliteCommand old = c.CreateCommand())
        {
            old.Transaction = tx;
            old.CommandText = "DELETE FROM PayrollEntries WHERE PayrollRunId=$id";
            old.Parameters.AddWithValue("$id", runId);
            old.ExecuteNonQuery();
        }
        // Rows are cloned before InsertDraftEntry recalculates them, so the caller's row objects
        // are not changed.
        foreach (PayrollEntryEditRow row in request.Entries.Select(Clone))
        {
            InsertDraftEntry(c, tx, runId, row, now, request.Frequency);
        }
        AuditService.Log(c, tx, "SAVE", "Payroll Draft", runId,
            $"{request.PayPeriodStart:MM/dd/yyyy}-{request.PayPeriodEnd:MM/dd/yyyy}; {request.Entries.Count} employees");
        tx.Commit();
        return runId;
    }

    /// <summary>
    /// Reopens the most recently created Draft run, or returns null if there is none. Entries are
    /// rebuilt from the stored history rows and recalculated, so their pay totals follow the
    /// current Recalculate logic.
    /// </summary>
    public static PayrollDraft? LatestDraft()
    {
        DemandUnlocked();
        PermissionService.Demand(PermissionService.Code(PayrollEntitlement, "View"), "resume a Payroll draft");
        using Microsoft.Data.Sqlite.SqliteConnection c = Database.Open();
        using Microsoft.Data.Sqlite.SqliteCommand q = c.CreateCommand();
        // Only the tip account and Notes are guarded with COALESCE. The other selected columns
        // must be non-null, because GetString throws on NULL.
        q.CommandText =
            "SELECT Id,PayPeriodStart,PayPeriodEnd,PayDate,Frequency,PaymentMethod,PaidFromGL,WageExpenseGL,EmployerTaxExpenseGL,TaxLiabilityGL,DeductionLiabilityGL,COALESCE(TipLiabilityGL,'2520'),COALESCE(Notes,'') FROM PayrollRuns WHERE Status='Draft' ORDER BY datetime(CreatedAt) DESC LIMIT 1";
        using Microsoft.Data.Sqlite.SqliteDataReader r = q.ExecuteReader();
        if (!r.Read())
        {
            return null;
        }
        string runId = r.GetString(0);
        // When a stored date cannot be parsed, TryParse leaves DateTime.MinValue.
        DateTime.TryParse(r.GetString(1), out DateTime start);
        DateTime.TryParse(r.GetString(2), out DateTime end);
        DateTime.TryParse(r.GetString(3), out DateTime date);
        PayrollDraft draft = new(
            runId,
            start,
            end,
            date,
            r.GetString(4),
            r.GetString(5),
            r.GetString(6),
            r.GetString(7),
            r.GetString(8),
            r.GetString(9),
            r.GetString(10),
            r.GetString(11),
            [],
            r.GetString(12));
        // The reader is closed before HistoryEntries runs, and HistoryEntries opens its own
        // connection to load the draft's entries.
        r.Close();
        List<PayrollEntryEditRow> entries = HistoryEntries(runId).Select(x => new PayrollEntryEditRow
        {
            Included = true,
            EmployeeId = x.EmployeeId,
            EmployeeNo = x.EmployeeNo,
            EmployeeName = x.EmployeeName,
            PayType = x.PayType,
            Rate = x.Rate,
            RegularHours = x.RegularHours,
            OvertimeHours = x.OvertimeHours,
            RestaurantShiftBased = x.RestaurantShiftBased,
            RestaurantRegularPay = x.RestaurantRegularPay,
            RestaurantOvertimePay = x.RestaurantOvertimePay,
            CashTipsReported = x.CashTipsReported,
            EmployerTipsPayable = x.EmployerTipsPayable,
            ServiceChargePay = x.ServiceChargePay,
            PaycheckEarnings = x.PaycheckEarnings,
            FederalWithholding = x.FederalWithholding,
            StateWithholding = x.StateWithholding,
            SocialSecurity = x.SocialSecurity,
            Medicare = x.Medicare,
            AdditionalMedicare = x.AdditionalMedicare,
            StateDisability = x.StateDisability,
            OtherDeductions = x.OtherDeductions,
            EmployerSocialSecurity = x.EmployerSocialSecurity,
            EmployerMedicare = x.EmployerMedicare,
            EmployerStateTaxes = x.EmployerStateTaxes,
            EmployerTaxes = x.EmployerTaxes,
            TaxCalculationMode = x.TaxCalculationMode,
            CheckNumber = x.CheckNumber
        }).ToList();
        // Recomputes pay from the stored hours, rates and restaurant amounts, replacing the stored
        // pay totals. For salaried rows this depends on the draft's frequency.
        foreach (var entry in entries)
        {
            Recalculate(entry, draft.Frequency);
        }
        // The draft record is built with an empty entry list and then copied with the loaded
        // entries.
        return draft with
        {
            Entries = entries
        };
    }

    /// <summary>
    /// Removes a Draft run and its entries in one transaction. A blank id returns immediately. Runs
    /// that are not drafts are left untouched because both deletes require Status 'Draft'.
    /// </summary>
    public static void DeleteDraft(string runId)
    {
        if (string.IsNullOrWhiteSpace(runId))
        {
            return;
        }
        using Microsoft.Data.Sqlite.SqliteConnection c = Database.Open();
        using Microsoft.Data.Sqlite.SqliteTransaction tx = c.BeginTransaction();
        using (Microsoft.Data.Sqlite.SqliteCommand del = c.CreateCommand())
        {
            del.Transaction = tx;
            // The entry delete checks the run's Draft status itself, so it runs first, before the
            // run row that the EXISTS test depends on is removed.
            del.CommandText = "DELETE FROM PayrollEntries WHERE PayrollRunId=$id AND EXISTS(SELECT 1 FROM PayrollRuns WHERE Id=$id AND Status='Draft')";
            del.Parameters.AddWithValue("$id", runId);
            del.ExecuteNonQuery();
        }
        using (Microsoft.Data.Sqlite.SqliteCommand run = c.CreateCommand())
        {
            run.Transaction = tx;
            run.CommandText = "DELETE FROM PayrollRuns WHERE Id=$id AND Status='Draft'";
            run.Parameters.AddWithValue("$id", runId);
            run.ExecuteNonQuery();
        }
        tx.Commit();
    }
    /// <summary>
    /// Recalculates the row in place and inserts it as a payroll entry under the given run, within
    /// the caller's transaction.
    /// </summary>
    private static void InsertDraftEntry(
        SqliteConnection c,
        SqliteTransaction tx,
        string runId,
        PayrollEntryEditRow e,
        string now,
        string frequency)
    {
        Recalculate(e, frequency);
        Microsoft.Data.Sqlite.SqliteCommand cmd = c.CreateCommand();
        // Binds each amount twice: a dollar value snapped to minor-unit precision and the
        // minor-unit integer, so the two stored columns always agree.
        void M(string d, string m, double v)
        {
            long minor = MoneyMath.ToMinor(v);
            cmd.Parameters.AddWithValue(d, Convert.ToDouble(MoneyMath.FromMinor(minor)));
            cmd.Parameters.AddWithValue(m, minor);
        }
        try
        {
            cmd.Transaction = tx;
            cmd.CommandText =
                "INSERT INTO PayrollEntries(Id,PayrollRunId,EmployeeId,EmployeeNo,EmployeeName,PayType,Rate,RegularHours,OvertimeHours,RegularPay,RegularPayMinor,OvertimePay,OvertimePayMinor,GrossPay,GrossPayMinor,RestaurantShiftBased,RestaurantRegularPayMinor,RestaurantOvertimePayMinor,CashTipsReportedMinor,EmployerTipsPayableMinor,ServiceChargePayMinor,PaycheckEarningsMinor,FederalWithholding,FederalWithholdingMinor,StateWithholding,StateWithholdingMinor,SocialSecurity,SocialSecurityMinor,Medicare,MedicareMinor,AdditionalMedicare,AdditionalMedicareMinor,StateDisability,StateDisabilityMinor,OtherDeductions,OtherDeductionsMinor,EmployerSocialSecurity,EmployerSocialSecurityMinor,EmployerMedicare,EmployerMedicareMinor,EmployerStateTaxes,EmployerStateTaxesMinor,EmployerTaxes,EmployerTaxesMinor,NetPay,NetPayMinor,CheckNumber,TaxCalculationMode,CreatedAt)\n" +
                "VALUES($id,$run,$eid,$eno,$name,$pt,$rate,$rh,$oh,$rp,$rpm,$op,$opm,$gross,$grossm,$restaurant,$rrp,$rop,$cashTips,$employerTips,$serviceCharge,$paycheckEarnings,$fed,$fedm,$state,$statem,$ss,$ssm,$med,$medm,$amed,$amedm,$sdi,$sdim,$other,$otherm,$erss,$erssm,$ermed,$ermedm,$erstate,$erstatem,$ert,$ertm,$net,$netm,$check,$mode,$now)";
            cmd.Parameters.AddWithValue("$id", Guid.NewGuid().ToString());
            cmd.Parameters.AddWithValue("$run", runId);
            cmd.Parameters.AddWithValue("$eid", e.EmployeeId);
            cmd.Parameters.AddWithValue("$eno", e.EmployeeNo);
            cmd.Parameters.AddWithValue("$name", e.EmployeeName);
            cmd.Parameters.AddWithValue("$pt", e.PayType);
            cmd.Parameters.AddWithValue("$rate", e.Rate);
            cmd.Parameters.AddWithValue("$rh", e.RegularHours);
            cmd.Parameters.AddWithValue("$oh", e.OvertimeHours);
            M("$rp", "$rpm", e.RegularPay);
            M("$op", "$opm", e.OvertimePay);
            M("$gross", "$grossm", e.GrossPay);
            M("$fed", "$fedm", e.FederalWithholding);
            M("$state", "$statem", e.StateWithholding);
            M("$ss", "$ssm", e.SocialSecurity);
            M("$med", "$medm", e.Medicare);
            M("$amed", "$amedm", e.AdditionalMedicare);
            M("$sdi", "$sdim", e.StateDisability);
            M("$other", "$otherm", e.OtherDeductions);
            M("$erss", "$erssm", e.EmployerSocialSecurity);
            M("$ermed", "$ermedm", e.EmployerMedicare);
            M("$erstate", "$erstatem", e.EmployerStateTaxes);
            M("$ert", "$ertm", e.EmployerTaxes);
            M("$net", "$netm", e.NetPay);
            cmd.Parameters.AddWithValue("$restaurant", e.RestaurantShiftBased ? 1 : 0);
            // Restaurant amounts and paycheck earnings are stored only as minor units, matching
            // the Minor-only columns in the insert.
            cmd.Parameters.AddWithValue("$rrp", MoneyMath.ToMinor(e.RestaurantRegularPay));
            cmd.Parameters.AddWithValue("$rop", MoneyMath.ToMinor(e.RestaurantOvertimePay));
            cmd.Parameters.AddWithValue("$cashTips", MoneyMath.ToMinor(e.CashTipsReported));
            cmd.Parameters.AddWithValue("$employerTips", MoneyMath.ToMinor(e.EmployerTipsPayable));
            cmd.Parameters.AddWithValue("$serviceCharge", MoneyMath.ToMinor(e.ServiceChargePay));
            cmd.Parameters.AddWithValue("$paycheckEarnings", MoneyMath.ToMinor(e.PaycheckEarnings));
            // A draft stores a missing check number as an empty string. Post stores it as NULL
            // instead.
            cmd.Parameters.AddWithValue("$check", e.CheckNumber ?? "");
            cmd.Parameters.AddWithValue("$mode", e.TaxCalculationMode ?? "Manual");
            cmd.Parameters.AddWithValue("$now", now);
            cmd.ExecuteNonQuery();
        }
        finally
        {
            cmd.Dispose();
        }
    }

    /// <summary>
    /// Validates and posts a payroll run. The run, one entry per row, a journal entry and its lines
    /// are written in one transaction. Nothing commits unless the journal balances. Every posting
    /// gets a new run id, even when the request came from a saved draft or a correction seed.
    /// Returns the new ids and the gross, net and employer-tax totals.
    /// </summary>
    public static PayrollPostResult Post(PayrollPostRequest request)
    {
        DemandUnlocked();
        PermissionService.Demand(PermissionService.Code(PayrollEntitlement, "Post"), "post Payroll");
        LicenseService.EnsureWriteAllowed("posting Payroll");
        if (request.PayPeriodEnd < request.PayPeriodStart)
        {
            throw new InvalidOperationException("Pay period end must be on or after the start date.");
        }
        if (request.Entries.Count == 0)
        {
            throw new InvalidOperationException("Payroll has no employees to post.");
        }
        // Works on clones so the caller's rows are not changed. Each clone is recalculated before
        // validation, so rules like "net not negative" are checked against fresh totals.
        List<PayrollEntryEditRow> entries = request.Entries.Select(Clone).ToList();
        foreach (PayrollEntryEditRow row in entries)
        {
            Recalculate(row, request.Frequency);
            ValidateEntry(row, request.PaymentMethod);
        }
        // The federal and state tax versions active for the pay-date year are recorded on the run.
        int taxYear = request.PayDate.Year;
        string taxVersion = PayrollTaxUpdateService.ActiveVersion(taxYear, "FEDERAL");
        // Builds "state:version" pairs, one per distinct non-blank employee state (compared
        // case-insensitively), joined with semicolons.
        string stateVersion = string.Join(";", entries
            .Select(x => EmployeeTaxProfileService.StateForEmployee(x.EmployeeId))
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(state => state + ":" + PayrollTaxUpdateService.ActiveVersion(taxYear, state)));

        string runId = Guid.NewGuid().ToString();
        string jeId = Guid.NewGuid().ToString();
        string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        string by = SessionService.Current?.Username ?? "SYSTEM";
        using Microsoft.Data.Sqlite.SqliteConnection c = Database.Open();
        using Microsoft.Data.Sqlite.SqliteTransaction tx = c.BeginTransaction();
        int line = 0;
        // Writes one journal line in the shared transaction and numbers lines in the order they
        // are written. A line whose debit and credit are both zero is skipped and does not use up
        // a line number.
        void L(string gl, long debitMinor, long creditMinor)
        {
            if (debitMinor == 0 && creditMinor == 0)
            {
                return;
            }
            using Microsoft.Data.Sqlite.SqliteCommand cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO JournalLines(EntryId,LineNo,GL,Debit,Credit) VALUES($e,$n,$g,$d,$c)";
            cmd.Parameters.AddWithValue("$e", jeId);
            cmd.Parameters.AddWithValue("$n", ++line);
            cmd.Parameters.AddWithValue("$g", gl);
            cmd.Parameters.AddWithValue("$d", Convert.ToDouble(MoneyMath.FromMinor(debitMinor)));
            cmd.Parameters.AddWithValue("$c", Convert.ToDouble(MoneyMath.FromMinor(creditMinor)));
            cmd.ExecuteNonQuery();
        }

        // All checks run inside the transaction. The pay date's accounting period must be open,
        // and each account must exist, be active and have the right type.
        AccountingPeriodService.EnsureOpen(c, tx, request.PayDate, "posting Payroll");
        RequireAccount(c, tx, request.PaidFromGL, "Payroll checking account", "Asset");
        RequireChecking(c, tx, request.PaidFromGL);
        RequireAccount(c, tx, request.WageExpenseGL, "Wage Expense", "Expense", "COGS");
        RequireAccount(c, tx, request.EmployerTaxExpenseGL, "Employer Payroll Tax Expense", "Expense", "COGS");
        RequireAccount(c, tx, request.TaxLiabilityGL, "Payroll Tax Liability", "Liability");
        RequireAccount(c, tx, request.DeductionLiabilityGL, "Payroll Deduction Liability", "Liability");
        // Check numbers are checked for reuse only when paying by check. ValidateEntry has already
        // made sure each one is present.
        if (string.Equals(request.PaymentMethod, "Check", StringComparison.OrdinalIgnoreCase))
        {
            foreach (PayrollEntryEditRow e in entries)
            {
                EnsureUniqueCheck(c, tx, request.PaidFromGL, e.CheckNumber);
            }
        }
        // Run totals are sums of each entry's minor units, so they match the per-entry amounts
        // exactly.
        long grossMinor = entries.Sum(x => MoneyMath.ToMinor(x.GrossPay));
        long netMinor = entries.Sum(x => MoneyMath.ToMinor(x.NetPay));
        long employerTaxMinor = entries.Sum(x => MoneyMath.ToMinor(Math.Max(0, x.EmployerTaxes)));
        // Cash and employer tips are counted only for shift-based restaurant rows. Other rows
        // always carry zero tips after Recalculate anyway.
        long cashTipsMinor = entries
            .Where(x => x.RestaurantShiftBased)
            .Sum(x => MoneyMath.ToMinor(Math.Max(0, x.CashTipsReported)));
        long employerTipsMinor = entries
            .Where(x => x.RestaurantShiftBased)
            .Sum(x => MoneyMath.ToMinor(Math.Max(0, x.EmployerTipsPayable)));
        // The tips account is validated only when there are employer tips to debit. Otherwise that
        // journal line is skipped by L.
        if (employerTipsMinor > 0)
        {
            RequireAccount(c, tx, request.TipLiabilityGL, "Tips Payable", "Liability");
        }
        // Wage expense is gross minus the tips that do not count as wage cost. For the restaurant
        // example, 1250 gross minus 150 cash minus 200 employer tips leaves 900: regular, overtime
        // and service-charge pay.
        long wageExpenseMinor = checked(grossMinor - cashTipsMinor - employerTipsMinor);
        if (wageExpenseMinor < 0)
        {
            throw new InvalidOperationException(
                "Restaurant payroll compensation split is invalid. Cash/card tips cannot exceed taxable gross pay.");
        }
        // Employee tax withholdings only. OtherDeductions is totalled separately below and
        // credited to the deduction liability account.
        long taxMinor = entries.Sum(x =>
            MoneyMath.ToMinor(Math.Max(0, x.FederalWithholding)) +
            MoneyMath.ToMinor(Math.Max(0, x.StateWithholding)) +
            MoneyMath.ToMinor(Math.Max(0, x.SocialSecurity)) +
            MoneyMath.ToMinor(Math.Max(0, x.Medicare)) +
            MoneyMath.ToMinor(Math.Max(0, x.AdditionalMedicare)) +
            MoneyMath.ToMinor(Math.Max(0, x.StateDisability)));
        long deductionMinor = entries.Sum(x => MoneyMath.ToMinor(Math.Max(0, x.OtherDeductions)));
        double grossPay = Convert.ToDouble(MoneyMath.FromMinor(grossMinor));
        double netPay = Convert.ToDouble(MoneyMath.FromMinor(netMinor));
        double employerTaxes = Convert.ToDouble(MoneyMath.FromMinor(employerTaxMinor));
        double taxLiabilities = Convert.ToDouble(MoneyMath.FromMinor(taxMinor));
        double deductions = Convert.ToDouble(MoneyMath.FromMinor(deductionMinor));
        using (Microsoft.Data.Sqlite.SqliteCommand cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            // The run row is inserted directly as Posted with a new id, and its posted timestamp
            // and user are the same as its creation timestamp and user.
            cmd.CommandText =
                "INSERT INTO PayrollRuns(Id,PayPeriodStart,PayPeriodEnd,PayDate,Frequency,Status,PaymentMethod,PaidFromGL,WageExpenseGL,EmployerTaxExpenseGL,TaxLiabilityGL,DeductionLiabilityGL,TipLiabilityGL,JournalEntryId,CreatedAt,CreatedBy,PostedAt,PostedBy,Notes,FederalTaxVersion,StateTaxVersion)\n" +
                "VALUES($id,$ps,$pe,$pd,$f,'Posted',$pm,$bank,$w,$ete,$tl,$dl,$tip,$je,$now,$by,$now,$by,$notes,$ftv,$stv)";
            cmd.Parameters.AddWithValue("$id", runId);
            cmd.Parameters.AddWithValue("$ps", request.PayPeriodStart.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("$pe", request.PayPeriodEnd.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("$pd", request.PayDate.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("$f", request.Frequency);
            cmd.Parameters.AddWithValue("$pm", request.PaymentMethod);
            cmd.Parameters.AddWithValue("$bank", request.PaidFromGL);
            cmd.Parameters.AddWithValue("$w", request.WageExpenseGL);
            cmd.Parameters.AddWithValue("$ete", request.EmployerTaxExpenseGL);
            cmd.Parameters.AddWithValue("$tl", request.TaxLiabilityGL);
            cmd.Parameters.AddWithValue("$dl", request.DeductionLiabilityGL);
            cmd.Parameters.AddWithValue("$tip", request.TipLiabilityGL);
            cmd.Parameters.AddWithValue("$je", jeId);
            cmd.Parameters.AddWithValue("$now", now);
            cmd.Parameters.AddWithValue("$by", by);
            cmd.Parameters.AddWithValue("$notes", request.Notes ?? "");
            cmd.Parameters.AddWithValue("$ftv", taxVersion);
            cmd.Parameters.AddWithValue("$stv", stateVersion);
            cmd.ExecuteNonQuery();
        }
        List<string> entryIds = [];
        foreach (PayrollEntryEditRow e in entries)
        {
            string id = Guid.NewGuid().ToString();
            entryIds.Add(id);
            using Microsoft.Data.Sqlite.SqliteCommand cmd = c.CreateCommand();
            // Binds each amount as a dollar value snapped to minor units alongside the minor-unit
            // integer, the same way the draft helper does.
            void Money(string dollarName, string minorName, double value)
            {
                long minor = MoneyMath.ToMinor(value);
                cmd.Parameters.AddWithValue(dollarName, Convert.ToDouble(MoneyMath.FromMinor(minor)));
                cmd.Parameters.AddWithValue(minorName, minor);
            }
            cmd.Transaction = tx;
            cmd.CommandText =
                "INSERT INTO PayrollEntries(Id,PayrollRunId,EmployeeId,EmployeeNo,EmployeeName,PayType,Rate,RegularHours,OvertimeHours,RegularPay,RegularPayMinor,OvertimePay,OvertimePayMinor,GrossPay,GrossPayMinor,RestaurantShiftBased,RestaurantRegularPayMinor,RestaurantOvertimePayMinor,CashTipsReportedMinor,EmployerTipsPayableMinor,ServiceChargePayMinor,PaycheckEarningsMinor,FederalWithholding,FederalWithholdingMinor,StateWithholding,StateWithholdingMinor,SocialSecurity,SocialSecurityMinor,Medicare,MedicareMinor,AdditionalMedicare,AdditionalMedicareMinor,StateDisability,StateDisabilityMinor,OtherDeductions,OtherDeductionsMinor,EmployerSocialSecurity,EmployerSocialSecurityMinor,EmployerMedicare,EmployerMedicareMinor,EmployerStateTaxes,EmployerStateTaxesMinor,EmployerTaxes,EmployerTaxesMinor,NetPay,NetPayMinor,CheckNumber,TaxCalculationMode,CreatedAt)\n" +
                "VALUES($id,$run,$eid,$eno,$name,$pt,$rate,$rh,$oh,$rp,$rpm,$op,$opm,$gross,$grossm,$restaurant,$rrp,$rop,$cashTips,$employerTips,$serviceCharge,$paycheckEarnings,$fed,$fedm,$state,$statem,$ss,$ssm,$med,$medm,$amed,$amedm,$sdi,$sdim,$other,$otherm,$erss,$erssm,$ermed,$ermedm,$erstate,$erstatem,$ert,$ertm,$net,$netm,$check,$mode,$now)";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.Parameters.AddWithValue("$run", runId);
            cmd.Parameters.AddWithValue("$eid", e.EmployeeId);
            cmd.Parameters.AddWithValue("$eno", e.EmployeeNo);
            cmd.Parameters.AddWithValue("$name", e.EmployeeName);
            cmd.Parameters.AddWithValue("$pt", e.PayType);
            cmd.Parameters.AddWithValue("$rate", e.Rate);
            cmd.Parameters.AddWithValue("$rh", e.RegularHours);
            cmd.Parameters.AddWithValue("$oh", e.OvertimeHours);
            Money("$rp", "$rpm", e.RegularPay);
            Money("$op", "$opm", e.OvertimePay);
            Money("$gross", "$grossm", e.GrossPay);
            Money("$fed", "$fedm", e.FederalWithholding);
            Money("$state", "$statem", e.StateWithholding);
            Money("$ss", "$ssm", e.SocialSecurity);
            Money("$med", "$medm", e.Medicare);
            Money("$amed", "$amedm", e.AdditionalMedicare);
            Money("$sdi", "$sdim", e.StateDisability);
            Money("$other", "$otherm", e.OtherDeductions);
            Money("$erss", "$erssm", e.EmployerSocialSecurity);
            Money("$ermed", "$ermedm", e.EmployerMedicare);
            Money("$erstate", "$erstatem", e.EmployerStateTaxes);
            Money("$ert", "$ertm", e.EmployerTaxes);
            Money("$net", "$netm", e.NetPay);
            cmd.Parameters.AddWithValue("$restaurant", e.RestaurantShiftBased ? 1 : 0);
            cmd.Parameters.AddWithValue("$rrp", MoneyMath.ToMinor(e.RestaurantRegularPay));
            cmd.Parameters.AddWithValue("$rop", MoneyMath.ToMinor(e.RestaurantOvertimePay));
            cmd.Parameters.AddWithValue("$cashTips", MoneyMath.ToMinor(e.CashTipsReported));
            cmd.Parameters.AddWithValue("$employerTips", MoneyMath.ToMinor(e.EmployerTipsPayable));
            cmd.Parameters.AddWithValue("$serviceCharge", MoneyMath.ToMinor(e.ServiceChargePay));
            cmd.Parameters.AddWithValue("$paycheckEarnings", MoneyMath.ToMinor(e.PaycheckEarnings));
            // A blank check number is stored as NULL, so non-check payments leave the column
            // empty.
            cmd.Parameters.AddWithValue("$check", string.IsNullOrWhiteSpace(e.CheckNumber) ? DBNull.Value : e.CheckNumber.Trim());
            cmd.Parameters.AddWithValue("$mode", e.TaxCalculationMode ?? "Manual");
            cmd.Parameters.AddWithValue("$now", now);
            cmd.ExecuteNonQuery();
        }
        using (Microsoft.Data.Sqlite.SqliteCommand je = c.CreateCommand())
        {
            je.Transaction = tx;
            je.CommandText = "INSERT INTO JournalEntries(Id,Date,Ref,Payee,Memo,Customer,Job,Source,SourceId,CreatedAt,Status,PostedAt,UpdatedAt,ReversalOfEntryId,ReversalEntryId)\n" +
                             "VALUES($id,$dt,$ref,'Payroll','Payroll run','','','Payroll',$src,$now,'Posted',$now,$now,'','')";
            je.Parameters.AddWithValue("$id", jeId);
            je.Parameters.AddWithValue("$dt", request.PayDate.ToString("yyyy-MM-dd"));
            // The reference is PAY-, the pay date as yyyyMMdd, a hyphen, and the first six
            // characters of the run GUID in upper case.
            je.Parameters.AddWithValue("$ref", "PAY-" + request.PayDate.ToString("yyyyMMdd") + "-" + runId[..6].ToUpperInvariant());
            je.Parameters.AddWithValue("$src", runId);
            je.Parameters.AddWithValue("$now", now);
            je.ExecuteNonQuery();
        }
        // Debits go to wage expense, to the tips liability (employer-held tips paid out) and to
        // employer tax expense. Credits go to tax liability (withholdings plus the employer
        // share), to deductions, and to the checking account for net pay.
        L(request.WageExpenseGL, wageExpenseMinor, 0);
        L(request.TipLiabilityGL, employerTipsMinor, 0);
        L(request.EmployerTaxExpenseGL, employerTaxMinor, 0);
        L(request.TaxLiabilityGL, 0, taxMinor + employerTaxMinor);
        L(request.DeductionLiabilityGL, 0, deductionMinor);
        L(request.PaidFromGL, 0, netMinor);
        // The totals balance because each entry's net equals its paycheck wages minus its taxes
        // and deductions. For the restaurant example, 900+200+erTax on the debit side equals
        // 250+erTax+0+850 on the credit side.
        long debits = checked(wageExpenseMinor + employerTipsMinor + employerTaxMinor);
        long credits = checked(taxMinor + employerTaxMinor + deductionMinor + netMinor);
        // The lines are already inserted by now. Throwing here skips Commit, and disposing the
        // uncommitted transaction discards every row this method wrote.
        if (debits != credits)
        {
            throw new InvalidOperationException($"Payroll is not balanced. Debits {MoneyMath.FromMinor(debits):C2}; credits {MoneyMath.FromMinor(credits):C2}.");
        }
        AuditService.Log(c, tx, "POST", PayrollEntitlement, runId,
            $"{request.PayPeriodStart:MM/dd/yyyy}-{request.PayPeriodEnd:MM/dd/yyyy}; pay date {request.PayDate:MM/dd/yyyy}; gross {grossPay:C2}; net {netPay:C2}; {entries.Count} employees");
        tx.Commit();
        return new PayrollPostResult(runId, jeId, entryIds, grossPay, netPay, employerTaxes);
    }

    /// <summary>
    /// Lists every run with its summed gross, net and employer taxes and its entry count. Results
    /// are newest pay date first, with creation time breaking ties.
    /// </summary>
    public static List<PayrollRunHistoryRow> History()
    {
        DemandUnlocked();
        PermissionService.Demand(PermissionService.Code(PayrollEntitlement, "View"), "view Payroll history");
        using Microsoft.Data.Sqlite.SqliteConnection c = Database.Open();
        using Microsoft.Data.Sqlite.SqliteCommand q = c.CreateCommand();
        // Databases that have the minor-unit columns are summed in minor units and divided by
        // 100.0. Older ones sum the stored dollar columns.
        bool exact = PayrollMoneyCompatibility.UsesExactMinorUnits(c, "PayrollEntries", "GrossPayMinor");
        string gross = exact ? "COALESCE(SUM(pe.GrossPayMinor),0)/100.0" : "COALESCE(SUM(pe.GrossPay),0)";
        string net = exact ? "COALESCE(SUM(pe.NetPayMinor),0)/100.0" : "COALESCE(SUM(pe.NetPay),0)";
        string employerTax = exact ? "COALESCE(SUM(pe.EmployerTaxesMinor),0)/100.0" : "COALESCE(SUM(pe.EmployerTaxes),0)";
        // The LEFT JOIN keeps runs without entries. COUNT(pe.Id) then gives 0, and COALESCE turns
        // their sums into 0.
        q.CommandText = $"""
            SELECT pr.Id,pr.PayPeriodStart,pr.PayPeriodEnd,pr.PayDate,pr.Frequency,pr.Status,pr.PaymentMethod,pr.PaidFromGL,
            COALESCE(pr.JournalEntryId,''),{gross},{net},{employerTax},COUNT(pe.Id),
            COALESCE(pr.FederalTaxVersion,''),COALESCE(pr.StateTaxVersion,''),COALESCE(pr.Notes,'')
            FROM PayrollRuns pr LEFT JOIN PayrollEntries pe ON pe.PayrollRunId=pr.Id
            GROUP BY pr.Id,pr.PayPeriodStart,pr.PayPeriodEnd,pr.PayDate,pr.Frequency,pr.Status,pr.PaymentMethod,pr.PaidFromGL,pr.JournalEntryId,pr.FederalTaxVersion,pr.StateTaxVersion,pr.Notes
            ORDER BY date(pr.PayDate) DESC,pr.CreatedAt DESC
            """;
        using Microsoft.Data.Sqlite.SqliteDataReader r = q.ExecuteReader();
        List<PayrollRunHistoryRow> result = [];
        while (r.Read())
        {
            DateTime.TryParse(r.GetString(1), out DateTime s);
            DateTime.TryParse(r.GetString(2), out DateTime e);
            DateTime.TryParse(r.GetString(3), out DateTime d);
            result.Add(new PayrollRunHistoryRow(r.GetString(0), s, e, d, r.GetString(4), r.GetString(5),
                r.GetString(6), r.GetString(7), r.GetString(8), r.GetDouble(9), r.GetDouble(10),
                r.GetDouble(11), r.GetInt32(12), r.GetString(13), r.GetString(14), r.GetString(15)));
        }
        return result;
    }

    /// <summary>
    /// Loads a run's entries ordered by employee name. It adapts to older tables that lack the
    /// minor-unit or restaurant columns. Used by LatestDraft and CorrectionSeed as well as for
    /// display.
    /// </summary>
    public static List<PayrollEntryHistoryRow> HistoryEntries(string runId)
    {
        DemandUnlocked();
        PermissionService.Demand(PermissionService.Code(PayrollEntitlement, "View"), "view Payroll history");
        using Microsoft.Data.Sqlite.SqliteConnection c = Database.Open();
        using Microsoft.Data.Sqlite.SqliteCommand q = c.CreateCommand();
        bool exact = PayrollMoneyCompatibility.UsesExactMinorUnits(c, "PayrollEntries", "GrossPayMinor");
        bool restaurant = HasColumn(c, "PayrollEntries", "RestaurantShiftBased");
        string M(string column) => PayrollMoneyCompatibility.Dollars(exact, column);
        // When the restaurant columns are absent, the restaurant amounts and paycheck earnings
        // read as 0.0 and the shift flag reads as 0.
        string RM(string column) => restaurant
            ? "COALESCE(" + column + "Minor,0)/100.0"
            : "0.0";
        string restaurantFlag = restaurant ? "COALESCE(RestaurantShiftBased,0)" : "0";
        // The column order must match the positional reads below: 30 columns, ordinals 0 to 29.
        q.CommandText = $"""
            SELECT Id,EmployeeId,EmployeeNo,EmployeeName,PayType,Rate,RegularHours,OvertimeHours,{M("GrossPay")},{restaurantFlag},{RM("RestaurantRegularPay")},{RM("RestaurantOvertimePay")},{RM("CashTipsReported")},{RM("EmployerTipsPayable")},{RM("ServiceChargePay")},{RM("PaycheckEarnings")},{M("FederalWithholding")},{M("StateWithholding")},{M("SocialSecurity")},{M("Medicare")},
            {M("AdditionalMedicare")},{M("StateDisability")},{M("OtherDeductions")},{M("EmployerSocialSecurity")},{M("EmployerMedicare")},{M("EmployerStateTaxes")},{M("EmployerTaxes")},{M("NetPay")},COALESCE(CheckNumber,''),COALESCE(TaxCalculationMode,'Manual')
            FROM PayrollEntries WHERE PayrollRunId=$run ORDER BY EmployeeName
            """;
        q.Parameters.AddWithValue("$run", runId);
        using Microsoft.Data.Sqlite.SqliteDataReader r = q.ExecuteReader();
        List<PayrollEntryHistoryRow> result = [];
        while (r.Read())
        {
            result.Add(new PayrollEntryHistoryRow(r.GetString(0),r.GetString(1),r.GetString(2),r.GetString(3),
                r.GetString(4),r.GetDouble(5),r.GetDouble(6),r.GetDouble(7),r.GetDouble(8),
                r.GetInt32(9)!=0,r.GetDouble(10),r.GetDouble(11),r.GetDouble(12),r.GetDouble(13),
                r.GetDouble(14),r.GetDouble(15),r.GetDouble(16),r.GetDouble(17),r.GetDouble(18),
                r.GetDouble(19),r.GetDouble(20),r.GetDouble(21),r.GetDouble(22),r.GetDouble(23),
                r.GetDouble(24),r.GetDouble(25),r.GetDouble(26),r.GetDouble(27),r.GetString(28),
                r.GetString(29)));
        }
        return result;
    }

    /// <summary>
    /// Prepares a copy of a posted run for re-entry as a correction. The copy has blank entry ids,
    /// blank check numbers and freshly recalculated pay. It writes nothing to the database. The
    /// reason must be at least 3 characters after trimming, and null counts as empty.
    /// </summary>
    public static PayrollCorrectionSeed CorrectionSeed(string runId, string reason)
    {
        DemandUnlocked();
        PermissionService.Demand(PermissionService.Code(PayrollEntitlement, "Post"), "correct Payroll");
        reason = (reason ?? "").Trim();
        if (reason.Length < 3)
        {
            throw new InvalidOperationException("Enter a correction reason of at least 3 characters.");
        }
        using Microsoft.Data.Sqlite.SqliteConnection c = Database.Open();
        using Microsoft.Data.Sqlite.SqliteCommand q = c.CreateCommand();
        // Older tables without a tip account column fall back to the same default account number
        // that LatestDraft uses.
        string tipGlExpression = HasColumn(c, "PayrollRuns", "TipLiabilityGL")
            ? "COALESCE(TipLiabilityGL,'2520')" : "'2520'";
        q.CommandText =
            "SELECT PayPeriodStart,PayPeriodEnd,PayDate,Frequency,Status,PaymentMethod,PaidFromGL,WageExpenseGL,EmployerTaxExpenseGL,TaxLiabilityGL,DeductionLiabilityGL," +
            tipGlExpression + " FROM PayrollRuns WHERE Id=$id";
        q.Parameters.AddWithValue("$id", runId);
        using Microsoft.Data.Sqlite.SqliteDataReader run = q.ExecuteReader();
        if (!run.Read())
        {
            throw new InvalidOperationException("The selected payroll run could not be found.");
        }
        DateTime.TryParse(run.GetString(0), out DateTime start);
        DateTime.TryParse(run.GetString(1), out DateTime end);
        DateTime.TryParse(run.GetString(2), out DateTime date);
        string frequency = run.GetString(3);
        string status = run.GetString(4);
        string method = run.GetString(5);
        string bank = run.GetString(6);
        string wage = run.GetString(7);
        string employerTax = run.GetString(8);
        string tax = run.GetString(9);
        string deductionGl = run.GetString(10);
        string tipGl = run.GetString(11);
        run.Close();
        // Only Posted runs qualify, so drafts and runs that are already reversed are rejected.
        if (!string.Equals(status, "Posted", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Only currently posted Payroll can be corrected.");
        }
        // Check numbers are cleared so each corrected payment needs a new one. EntryId is blanked
        // so nothing points back to the original entries.
        List<PayrollEntryEditRow> entries = HistoryEntries(runId).Select(x => new PayrollEntryEditRow
        {
            Included = true,
            EntryId = "",
            EmployeeId = x.EmployeeId,
            EmployeeNo = x.EmployeeNo,
            EmployeeName = x.EmployeeName,
            PayType = x.PayType,
            Rate = x.Rate,
            RegularHours = x.RegularHours,
            OvertimeHours = x.OvertimeHours,
            RestaurantShiftBased = x.RestaurantShiftBased,
            RestaurantRegularPay = x.RestaurantRegularPay,
            RestaurantOvertimePay = x.RestaurantOvertimePay,
            CashTipsReported = x.CashTipsReported,
            EmployerTipsPayable = x.EmployerTipsPayable,
            ServiceChargePay = x.ServiceChargePay,
            PaycheckEarnings = x.PaycheckEarnings,
            FederalWithholding = x.FederalWithholding,
            StateWithholding = x.StateWithholding,
            SocialSecurity = x.SocialSecurity,
            Medicare = x.Medicare,
            AdditionalMedicare = x.AdditionalMedicare,
            StateDisability = x.StateDisability,
            OtherDeductions = x.OtherDeductions,
            EmployerSocialSecurity = x.EmployerSocialSecurity,
            EmployerMedicare = x.EmployerMedicare,
            EmployerStateTaxes = x.EmployerStateTaxes,
            EmployerTaxes = x.EmployerTaxes,
            TaxCalculationMode = x.TaxCalculationMode,
            CheckNumber = ""
        }).ToList();
        foreach (var entry in entries)
        {
            Recalculate(entry, frequency);
        }
        return new PayrollCorrectionSeed(runId, start, end, date, frequency, method, bank, wage,
            employerTax, tax, deductionGl, tipGl, entries, reason);
    }

    /// <summary>
    /// Reverses a posted run in one transaction. It loads the run, refuses reconciled or unposted
    /// runs, creates the reversing journal entry, marks the run Reversed and writes an audit
    /// record. The reason must be at least 3 characters after trimming.
    /// </summary>
    public static PayrollReversalResult Reverse(string runId, DateTime reversalDate, string reason)
    {
        DemandUnlocked();
        PermissionService.Demand(PermissionService.Code(PayrollEntitlement, "VoidReverse"), "reverse Payroll");
        LicenseService.EnsureWriteAllowed("reversing Payroll");
        reason = (reason ?? "").Trim();
        if (reason.Length < 3)
        {
            throw new InvalidOperationException("Enter a reversal reason of at least 3 characters.");
        }
        using Microsoft.Data.Sqlite.SqliteConnection c = Database.Open();
        using Microsoft.Data.Sqlite.SqliteTransaction tx = c.BeginTransaction();
        using Microsoft.Data.Sqlite.SqliteCommand q = c.CreateCommand();
        q.Transaction = tx;
        // The totals shown in the audit text come from correlated subqueries, using minor units or
        // legacy dollar columns the same way History does.
        bool exact = PayrollMoneyCompatibility.UsesExactMinorUnits(
            c, "PayrollEntries", "GrossPayMinor", tx);
        string gross = exact
            ? "COALESCE((SELECT SUM(GrossPayMinor) FROM PayrollEntries WHERE PayrollRunId=PayrollRuns.Id),0)/100.0"
            : "COALESCE((SELECT SUM(GrossPay) FROM PayrollEntries WHERE PayrollRunId=PayrollRuns.Id),0)";
        string net = exact
            ? "COALESCE((SELECT SUM(NetPayMinor) FROM PayrollEntries WHERE PayrollRunId=PayrollRuns.Id),0)/100.0"
            : "COALESCE((SELECT SUM(NetPay) FROM PayrollEntries WHERE PayrollRunId=PayrollRuns.Id),0)";
        q.CommandText = $"SELECT Status,COALESCE(JournalEntryId,''),PayDate,{gross},{net} FROM PayrollRuns WHERE Id=$id";
        q.Parameters.AddWithValue("$id", runId);
        using Microsoft.Data.Sqlite.SqliteDataReader run = q.ExecuteReader();
        if (!run.Read())
        {
            throw new InvalidOperationException("The selected payroll run could not be found.");
        }
        string status = run.GetString(0);
        string jeId = run.GetString(1);
        DateTime.TryParse(run.GetString(2), out DateTime payDate);
        double grossPay = run.GetDouble(3);
        double netPay = run.GetDouble(4);
        run.Close();
        // A run with no journal entry id cannot be reversed, even when its status says Posted.
        if (!string.Equals(status, "Posted", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(jeId))
        {
            throw new InvalidOperationException("Only currently posted Payroll can be reversed.");
        }
        // The reversal date's accounting period must be open, not the original pay date's.
        AccountingPeriodService.EnsureOpen(c, tx, reversalDate, "reversing Payroll");
        using (Microsoft.Data.Sqlite.SqliteCommand rec = c.CreateCommand())
        {
            rec.Transaction = tx;
            rec.CommandText = "SELECT COUNT(*) FROM ReconciliationItems WHERE EntryId=$id";
            rec.Parameters.AddWithValue("$id", jeId);
            // If any reconciliation item references the original journal entry, the reversal is
            // refused before any journal rows are written.
            if (Convert.ToInt32(rec.ExecuteScalar() ?? 0) > 0)
            {
                throw new InvalidOperationException(
                    "This Payroll has already been reconciled. Enter a separate correcting transaction instead of reversing reconciled history.");
            }
        }
        JournalCorrectionResult correction = JournalCorrectionService.ReversePostedEntry(
            c, tx, jeId, reversalDate, PayrollEntitlement,
            "Payroll Reversal", runId, "PAYROLL REVERSAL");
        string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        using Microsoft.Data.Sqlite.SqliteCommand mark = c.CreateCommand();
        mark.Transaction = tx;
        // The status guard makes the update count the proof that the run was still Posted. The
        // reversal note is appended to existing notes after a newline (char(10)), or replaces
        // notes that are blank.
        mark.CommandText = "UPDATE PayrollRuns SET Status='Reversed',Notes=CASE WHEN TRIM(COALESCE(Notes,''))='' THEN $note ELSE Notes||char(10)||$note END WHERE Id=$id AND Status='Posted'";
        mark.Parameters.AddWithValue("$note", $"REVERSED {now}: {reason}; reversal JE {correction.ReversalEntryId}");
        mark.Parameters.AddWithValue("$id", runId);
        // Any count other than one throws before Commit, so the reversing journal entry written
        // above is rolled back too.
        if (mark.ExecuteNonQuery() != 1)
        {
            throw new InvalidOperationException("The Payroll run changed while its reversal was being posted. Nothing was committed.");
        }
        AuditService.Log(c, tx, "REVERSE", PayrollEntitlement, runId,
            $"Original pay date {payDate:MM/dd/yyyy}; reversal date {reversalDate:MM/dd/yyyy}; gross {grossPay:C2}; net {netPay:C2}; Reason: {reason}; reversal JE {correction.ReversalEntryId}");
        tx.Commit();
        return new PayrollReversalResult(runId, jeId, correction.ReversalEntryId);
    }

    /// <summary>
    /// Copies the input fields of an edit row. Included and EntryId are not copied. The pay totals
    /// (RegularPay, OvertimePay, PaycheckEarnings is copied, GrossPay, NetPay) are left for
    /// Recalculate to fill in.
    /// </summary>
    private static PayrollEntryEditRow Clone(PayrollEntryEditRow e) => new()
    {
        EmployeeId = e.EmployeeId,
        EmployeeNo = e.EmployeeNo,
        EmployeeName = e.EmployeeName,
        PayType = e.PayType,
        Rate = e.Rate,
        RegularHours = e.RegularHours,
        OvertimeHours = e.OvertimeHours,
        RestaurantShiftBased = e.RestaurantShiftBased,
        RestaurantRegularPay = e.RestaurantRegularPay,
        RestaurantOvertimePay = e.RestaurantOvertimePay,
        CashTipsReported = e.CashTipsReported,
        EmployerTipsPayable = e.EmployerTipsPayable,
        ServiceChargePay = e.ServiceChargePay,
        PaycheckEarnings = e.PaycheckEarnings,
        FederalWithholding = e.FederalWithholding,
        StateWithholding = e.StateWithholding,
        SocialSecurity = e.SocialSecurity,
        Medicare = e.Medicare,
        AdditionalMedicare = e.AdditionalMedicare,
        StateDisability = e.StateDisability,
        OtherDeductions = e.OtherDeductions,
        EmployerSocialSecurity = e.EmployerSocialSecurity,
        EmployerMedicare = e.EmployerMedicare,
        EmployerStateTaxes = e.EmployerStateTaxes,
        EmployerTaxes = e.EmployerTaxes,
        TaxCalculationMode = e.TaxCalculationMode,
        CheckNumber = e.CheckNumber
    };

    /// <summary>
    /// Rejects a row before posting. It checks for negative gross, a net more than half a cent
    /// below zero, or a missing check number when paying by check.
    /// </summary>
    private static void ValidateEntry(PayrollEntryEditRow e, string method)
    {
        if (e.GrossPay < 0)
        {
            throw new InvalidOperationException(e.EmployeeName + ": gross pay cannot be negative.");
        }
        // The -0.004 tolerance absorbs floating-point noise. Because net comes from whole minor
        // units, a one-cent shortfall of -0.01 still fails.
        if (e.NetPay < -0.004)
        {
            throw new InvalidOperationException(e.RestaurantShiftBased
                ? e.EmployeeName + ": taxes/deductions exceed wages plus employer-held tips/service-charge pay. Cash tips are taxable but already received and cannot create a negative paycheck."
                : e.EmployeeName + ": deductions exceed gross pay.");
        }
        if (string.Equals(method, "Check", StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrWhiteSpace(e.CheckNumber))
        {
            throw new InvalidOperationException(e.EmployeeName + ": enter a check number.");
        }
    }

    private static bool HasColumn(Microsoft.Data.Sqlite.SqliteConnection c, string table, string column)
    {
        using Microsoft.Data.Sqlite.SqliteCommand q = c.CreateCommand();
        q.CommandText = "PRAGMA table_info(" + table + ")";
        using Microsoft.Data.Sqlite.SqliteDataReader r = q.ExecuteReader();
        while (r.Read())
        {
            if (string.Equals(r.GetString(1), column, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Throws unless exactly one active account has this number and one of the allowed types. For
    /// example, types Expense and COGS give "IN ($t0,$t1)" and the message "... must be an active
    /// Expense or COGS account."
    /// </summary>
    private static void RequireAccount(Microsoft.Data.Sqlite.SqliteConnection c, Microsoft.Data.Sqlite.SqliteTransaction tx, string gl, string label, params string[] types)
    {
        using Microsoft.Data.Sqlite.SqliteCommand q = c.CreateCommand();
        q.Transaction = tx;
        string[] names = types.Select((_, i) => "$t" + i).ToArray();
        q.CommandText = "SELECT COUNT(*) FROM Accounts WHERE Number=$g AND Active=1 AND Type IN (" + string.Join(',', names) + ")";
        q.Parameters.AddWithValue("$g", gl);
        for (int i = 0; i < types.Length; i++)
        {
            q.Parameters.AddWithValue(names[i], types[i]);
        }
        if (Convert.ToInt32(q.ExecuteScalar() ?? 0) != 1)
        {
            throw new InvalidOperationException(label + " must be an active " + string.Join(" or ", types) + " account.");
        }
    }

    /// <summary>
    /// Throws unless exactly one active Checking row in FinancialAccounts uses this ledger account
    /// number.
    /// </summary>
    private static void RequireChecking(Microsoft.Data.Sqlite.SqliteConnection c, Microsoft.Data.Sqlite.SqliteTransaction tx, string gl)
    {
        using Microsoft.Data.Sqlite.SqliteCommand q = c.CreateCommand();
        q.Transaction = tx;
        q.CommandText = "SELECT COUNT(*) FROM FinancialAccounts WHERE GL=$g AND Active=1 AND Kind='Checking'";
        q.Parameters.AddWithValue("$g", gl);
        if (Convert.ToInt32(q.ExecuteScalar() ?? 0) != 1)
        {
            throw new InvalidOperationException("Payroll must be paid from an active Checking account.");
        }
    }

    /// <summary>
    /// Throws if the trimmed check number was already used on this checking account. That covers
    /// vendor check payments and entries in posted check runs, but not drafts or reversed runs. It
    /// then applies OutgoingCheckNumberService's own banking conflict check.
    /// </summary>
    private static void EnsureUniqueCheck(Microsoft.Data.Sqlite.SqliteConnection c,
        Microsoft.Data.Sqlite.SqliteTransaction tx, string gl, string check)
    {
        string trimmed = (check ?? "").Trim();
        using Microsoft.Data.Sqlite.SqliteCommand q = c.CreateCommand();
        q.Transaction = tx;
        // Both sides of each comparison are trimmed, so " 1001" and "1001" count as the same
        // check.
        q.CommandText = "SELECT (SELECT COUNT(*) FROM VendorPayments WHERE Method='Check' AND PaidFromGL=$gl AND TRIM(COALESCE(Reference,''))=$no)+(SELECT COUNT(*) FROM PayrollEntries pe JOIN PayrollRuns pr ON pr.Id=pe.PayrollRunId WHERE pr.Status='Posted' AND pr.PaymentMethod='Check' AND pr.PaidFromGL=$gl AND TRIM(COALESCE(pe.CheckNumber,''))=$no)";
        q.Parameters.AddWithValue("$gl", gl);
        q.Parameters.AddWithValue("$no", trimmed);
        if (Convert.ToInt32(q.ExecuteScalar() ?? 0) > 0)
        {
            throw new InvalidOperationException("Check number " + trimmed + " has already been used for this checking account.");
        }
        OutgoingCheckNumberService.EnsureNoBankingConflict(c, tx, gl, trimmed);
    }

    /// <summary>
    /// Snaps a value to MoneyMath's minor-unit precision by converting it to minor units and back.
    /// </summary>
    private static double Round(double v) => Convert.ToDouble(MoneyMath.FromMinor(MoneyMath.ToMinor(v)));
}
