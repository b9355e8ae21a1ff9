/*
 * Reads and writes one employee's payroll tax withholding profile as a single EmployeeTaxProfiles
 * row keyed by EmployeeId. Get and Save both require payroll to be unlocked and a Payroll
 * permission. Save also checks the license for writes, rejects negative values, and upserts the
 * row together with an audit entry in one transaction. Money columns go through
 * PayrollMoneyCompatibility: when the table has the *Minor columns, each amount is written both as
 * dollars and as exact minor units. StateForEmployee and DefaultWorkState resolve the work state,
 * falling back to the Employees table.
 */
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;
using IxvoLor.App.Models;

namespace IxvoLor.App.Services;

public static class EmployeeTaxProfileService
{
    public static EmployeeTaxProfile Get(string employeeId)
    {
        PayrollService.DemandUnlocked();
        PermissionService.Demand(PermissionService.Code("Payroll","View"),"view employee Payroll tax profile");
        using var c=Database.Open();
        // The presence of PriorYtdTaxableWagesMinor decides the storage mode. M then asks
        // PayrollMoneyCompatibility.Dollars for each money column's select expression in that
        // mode, so reads follow whichever storage the table uses.
        bool exact=PayrollMoneyCompatibility.UsesExactMinorUnits(c,"EmployeeTaxProfiles","PriorYtdTaxableWagesMinor");
        string M(string column)=>PayrollMoneyCompatibility.Dollars(exact,column);
        using var cmd=c.CreateCommand();
        // The reader below uses ordinal positions, so any change to this column order must be
        // mirrored there.
        cmd.CommandText=$"SELECT FederalFilingStatus,FederalMultipleJobs,{M("FederalDependentsCredit")},{M("FederalOtherIncome")},{M("FederalDeductions")},{M("FederalExtraWithholding")},{M("PriorYtdTaxableWages")},WorkState,StateFilingStatus,StateAllowances,StateEstimatedDeductionAllowances,{M("StateExtraWithholding")} FROM EmployeeTaxProfiles WHERE EmployeeId=$id";
        cmd.Parameters.AddWithValue("$id",employeeId);
        using var r=cmd.ExecuteReader();
        // With no profile row, a default profile is returned whose WorkState comes from the
        // Employees row, read over a separate connection.
        if(!r.Read())return new EmployeeTaxProfile{EmployeeId=employeeId,WorkState=DefaultWorkState(employeeId)};
        return new EmployeeTaxProfile
        {
            EmployeeId=employeeId,
            FederalFilingStatus=r.GetString(0),
            FederalMultipleJobs=r.GetInt32(1)!=0,
            FederalDependentsCredit=r.GetDouble(2),
            FederalOtherIncome=r.GetDouble(3),
            FederalDeductions=r.GetDouble(4),
            FederalExtraWithholding=r.GetDouble(5),
            PriorYtdTaxableWages=r.GetDouble(6),
            WorkState=r.GetString(7),
            StateFilingStatus=r.GetString(8),
            StateAllowances=r.GetInt32(9),
            StateEstimatedDeductionAllowances=r.GetInt32(10),
            StateExtraWithholding=r.GetDouble(11)
        };
    }

    public static void Save(EmployeeTaxProfile p)
    {
        PayrollService.DemandUnlocked();
        PermissionService.Demand(PermissionService.Code("Payroll","Edit"),"edit employee Payroll tax profile");
        LicenseService.EnsureWriteAllowed("saving employee Payroll tax profile");
        if(string.IsNullOrWhiteSpace(p.EmployeeId))throw new InvalidOperationException("Select an employee.");
        if(p.StateAllowances<0||p.StateEstimatedDeductionAllowances<0)throw new InvalidOperationException("State allowances cannot be negative.");
        foreach(double amount in new[]{p.FederalDependentsCredit,p.FederalOtherIncome,p.FederalDeductions,p.FederalExtraWithholding,p.PriorYtdTaxableWages,p.StateExtraWithholding})
            if(amount<0)throw new InvalidOperationException("Payroll tax-profile amounts cannot be negative.");
        // Amounts are converted to minor units once, before the connection opens. The stored
        // dollar values are later rebuilt from these same integers, so both representations agree.
        long dep=MoneyMath.ToMinor(p.FederalDependentsCredit),other=MoneyMath.ToMinor(p.FederalOtherIncome),ded=MoneyMath.ToMinor(p.FederalDeductions),extra=MoneyMath.ToMinor(p.FederalExtraWithholding),prior=MoneyMath.ToMinor(p.PriorYtdTaxableWages),stateExtra=MoneyMath.ToMinor(p.StateExtraWithholding);
        // The timestamp keeps milliseconds. UpdatedBy falls back to "SYSTEM" when no session is
        // active.
        string now=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),by=SessionService.Current?.Username??"SYSTEM";
        using var c=Database.Open();using var tx=c.BeginTransaction();
        bool exact=PayrollMoneyCompatibility.UsesExactMinorUnits(c,"EmployeeTaxProfiles","PriorYtdTaxableWagesMinor",tx);
        // The employee must exist exactly once. Otherwise the throw disposes the transaction
        // without committing, and nothing is written.
        using(var check=c.CreateCommand()){check.Transaction=tx;check.CommandText="SELECT COUNT(*) FROM Employees WHERE Id=$id";check.Parameters.AddWithValue("$id",p.EmployeeId);if(Convert.ToInt32(check.ExecuteScalar()??0)!=1)throw new InvalidOperationException("Employee was not found.");}
        using var cmd=c.CreateCommand();
        // Adds the dollar parameter converted back from the minor value. The minor parameter is
        // added only in exact mode, matching the extra $...m names that only the exact SQL uses.
        void Money(string dollars,string minorName,long minor){cmd.Parameters.AddWithValue(dollars,Convert.ToDouble(MoneyMath.FromMinor(minor)));if(exact)cmd.Parameters.AddWithValue(minorName,minor);}
        cmd.Transaction=tx;
        // The upsert replaces every field on conflict, so a save always overwrites the full
        // profile instead of merging it.
        cmd.CommandText=exact
            ? "INSERT INTO EmployeeTaxProfiles(EmployeeId,FederalFilingStatus,FederalMultipleJobs,FederalDependentsCredit,FederalDependentsCreditMinor,FederalOtherIncome,FederalOtherIncomeMinor,FederalDeductions,FederalDeductionsMinor,FederalExtraWithholding,FederalExtraWithholdingMinor,PriorYtdTaxableWages,PriorYtdTaxableWagesMinor,WorkState,StateFilingStatus,StateAllowances,StateEstimatedDeductionAllowances,StateExtraWithholding,StateExtraWithholdingMinor,UpdatedAt,UpdatedBy) VALUES($id,$ffs,$jobs,$dep,$depm,$other,$otherm,$ded,$dedm,$extra,$extram,$prior,$priorm,$state,$sfs,$allow,$est,$sextra,$sextram,$now,$by) ON CONFLICT(EmployeeId) DO UPDATE SET FederalFilingStatus=excluded.FederalFilingStatus,FederalMultipleJobs=excluded.FederalMultipleJobs,FederalDependentsCredit=excluded.FederalDependentsCredit,FederalDependentsCreditMinor=excluded.FederalDependentsCreditMinor,FederalOtherIncome=excluded.FederalOtherIncome,FederalOtherIncomeMinor=excluded.FederalOtherIncomeMinor,FederalDeductions=excluded.FederalDeductions,FederalDeductionsMinor=excluded.FederalDeductionsMinor,FederalExtraWithholding=excluded.FederalExtraWithholding,FederalExtraWithholdingMinor=excluded.FederalExtraWithholdingMinor,PriorYtdTaxableWages=excluded.PriorYtdTaxableWages,PriorYtdTaxableWagesMinor=excluded.PriorYtdTaxableWagesMinor,WorkState=excluded.WorkState,StateFilingStatus=excluded.StateFilingStatus,StateAllowances=excluded.StateAllowances,StateEstimatedDeductionAllowances=excluded.StateEstimatedDeductionAllowances,StateExtraWithholding=excluded.StateExtraWithholding,StateExtraWithholdingMinor=excluded.StateExtraWithholdingMinor,UpdatedAt=excluded.UpdatedAt,UpdatedBy=excluded.UpdatedBy"
            : "INSERT INTO EmployeeTaxProfiles(EmployeeId,FederalFilingStatus,FederalMultipleJobs,FederalDependentsCredit,FederalOtherIncome,FederalDeductions,FederalExtraWithholding,PriorYtdTaxableWages,WorkState,StateFilingStatus,StateAllowances,StateEstimatedDeductionAllowances,StateExtraWithholding,UpdatedAt,UpdatedBy) VALUES($id,$ffs,$jobs,$dep,$other,$ded,$extra,$prior,$state,$sfs,$allow,$est,$sextra,$now,$by) ON CONFLICT(EmployeeId) DO UPDATE SET FederalFilingStatus=excluded.FederalFilingStatus,FederalMultipleJobs=excluded.FederalMultipleJobs,FederalDependentsCredit=excluded.FederalDependentsCredit,FederalOtherIncome=excluded.FederalOtherIncome,FederalDeductions=excluded.FederalDeductions,FederalExtraWithholding=excluded.FederalExtraWithholding,PriorYtdTaxableWages=excluded.PriorYtdTaxableWages,WorkState=excluded.WorkState,StateFilingStatus=excluded.StateFilingStatus,StateAllowances=excluded.StateAllowances,StateEstimatedDeductionAllowances=excluded.StateEstimatedDeductionAllowances,StateExtraWithholding=excluded.StateExtraWithholding,UpdatedAt=excluded.UpdatedAt,UpdatedBy=excluded.UpdatedBy";
        cmd.Parameters.AddWithValue("$id",p.EmployeeId);cmd.Parameters.AddWithValue("$ffs",p.FederalFilingStatus.Trim());cmd.Parameters.AddWithValue("$jobs",p.FederalMultipleJobs?1:0);
        // The work state is trimmed and upper-cased, so " ca" is stored as "CA", and a null
        // becomes "".
        Money("$dep","$depm",dep);Money("$other","$otherm",other);Money("$ded","$dedm",ded);Money("$extra","$extram",extra);Money("$prior","$priorm",prior);cmd.Parameters.AddWithValue("$state",p.WorkState?.Trim().ToUpperInvariant()??"");
        cmd.Parameters.AddWithValue("$sfs",p.StateFilingStatus?.Trim()??"");cmd.Parameters.AddWithValue("$allow",p.StateAllowances);cmd.Parameters.AddWithValue("$est",p.StateEstimatedDeductionAllowances);
        Money("$sextra","$sextram",stateExtra);cmd.Parameters.AddWithValue("$now",now);cmd.Parameters.AddWithValue("$by",by);cmd.ExecuteNonQuery();
        // The audit entry is written inside the same transaction before Commit, so the profile
        // change and its log entry persist together or not at all.
        AuditService.Log(c,tx,"SAVE","Payroll Tax Profile",p.EmployeeId,$"Federal {p.FederalFilingStatus}; work state {p.WorkState?.Trim().ToUpperInvariant()}");tx.Commit();
    }

    public static string StateForEmployee(string employeeId)
    {
        using var c=Database.Open();using var cmd=c.CreateCommand();
        // The first branch yields the profile's WorkState, or the employee's when the profile
        // value is empty. The second branch covers employees with no profile row, and LIMIT 1
        // keeps a single value. A profile with '' and an employee with 'ca' gives "CA". If neither
        // row exists, the scalar is null and the method returns "".
        cmd.CommandText="SELECT COALESCE(NULLIF(WorkState,''),(SELECT COALESCE(WorkState,'') FROM Employees WHERE Id=$id)) FROM EmployeeTaxProfiles WHERE EmployeeId=$id UNION ALL SELECT COALESCE(WorkState,'') FROM Employees WHERE Id=$id LIMIT 1";
        cmd.Parameters.AddWithValue("$id",employeeId);
        return (Convert.ToString(cmd.ExecuteScalar())??"").Trim().ToUpperInvariant();
    }

    static string DefaultWorkState(string employeeId)
    {
        using var c=Database.Open();using var cmd=c.CreateCommand();
        cmd.CommandText="SELECT COALESCE(WorkState,'') FROM Employees WHERE Id=$id";
        cmd.Parameters.AddWithValue("$id",employeeId);
        // An unknown employee yields null, which becomes "".
        return (Convert.ToString(cmd.ExecuteScalar())??"").Trim().ToUpperInvariant();
    }
}
