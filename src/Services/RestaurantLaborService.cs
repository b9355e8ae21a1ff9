/*
 * Stores restaurant roles with hourly rates and per-shift hours, tips and service-charge pay in
 * SQLite, and keeps a daily hours row in EmployeeTimeEntries in step with the shifts. Every public
 * method first demands a permission, and each write also checks the license. Each write runs in
 * one transaction that ends with an audit entry before commit. SaveShift and DeleteShift change
 * RestaurantShiftEntries, then call SyncEmployeeTimeSummary for each affected work date, which
 * rebuilds that day's total from the shift rows inside the same transaction. Money is kept as long
 * minor units, ListShifts blanks pay for callers without compensation rights, and PayrollSummary
 * sums one employee's shifts over a date range.
 */
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;
using IxvoLor.App.Models;

namespace IxvoLor.App.Services;

public static class RestaurantLaborService
{
    /// <summary>
    /// Suggested role names only; SaveRoles accepts any non-blank name, whether or not it appears
    /// here.
    /// </summary>
    public static readonly string[] CommonRoles =
    {
        "Server / Waiter", "Bartender", "Host / Hostess", "Busser", "Food Runner",
        "Cook", "Prep Cook", "Dishwasher", "Cashier", "Barista",
        "Shift Lead", "Kitchen Manager", "Front of House Manager", "General Manager", "Other"
    };

    /// <summary>
    /// Returns the primary role first, then active before inactive, then by name. The $all flag
    /// lets one statement serve both modes: with includeInactive false, only rows with Active=1
    /// pass the filter.
    /// </summary>
    public static List<RestaurantEmployeeRoleRow> Roles(string employeeId, bool includeInactive = false)
    {
        PermissionService.Demand(PermissionService.Code("EmployeeCompensation", "View"), "view restaurant employee roles and pay rates");
        using var c = Database.Open(); using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT Id,EmployeeId,RoleName,HourlyRateMinor,IsTipped,IsPrimary,Active\nFROM RestaurantEmployeeRoles WHERE EmployeeId=$e AND ($all=1 OR Active=1)\nORDER BY IsPrimary DESC,Active DESC,RoleName";
        cmd.Parameters.AddWithValue("$e", employeeId); cmd.Parameters.AddWithValue("$all", includeInactive ? 1 : 0);
        using var r = cmd.ExecuteReader();
        var rows = new List<RestaurantEmployeeRoleRow>();
        while (r.Read()) rows.Add(new RestaurantEmployeeRoleRow { Id=r.GetString(0),EmployeeId=r.GetString(1),RoleName=r.GetString(2),HourlyRateMinor=r.GetInt64(3),IsTipped=r.GetInt32(4)!=0,IsPrimary=r.GetInt32(5)!=0,Active=r.GetInt32(6)!=0 });
        return rows;
    }

    /// <summary>
    /// Needs only Employees/View, not compensation rights, and returns no rate, so shift entry can
    /// offer roles without exposing pay. Only active roles are listed, primary first.
    /// </summary>
    public static List<RestaurantRoleChoice> ShiftRoles(string employeeId)
    {
        PermissionService.Demand(PermissionService.Code("Employees", "View"), "view restaurant shift roles");
        using var c = Database.Open(); using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT Id,RoleName,IsTipped FROM RestaurantEmployeeRoles WHERE EmployeeId=$e AND Active=1 ORDER BY IsPrimary DESC,RoleName";
        cmd.Parameters.AddWithValue("$e", employeeId);
        using var r = cmd.ExecuteReader(); var rows = new List<RestaurantRoleChoice>();
        while (r.Read()) rows.Add(new RestaurantRoleChoice(r.GetString(0), r.GetString(1), r.GetInt32(2)!=0));
        return rows;
    }

    /// <summary>
    /// Treats the given list as the employee's full role set. Listed rows are inserted or updated
    /// by Id, and rows already stored but missing from the list are deactivated rather than
    /// deleted. Needs both compensation View and Edit.
    /// </summary>
    public static void SaveRoles(string employeeId, IReadOnlyList<RestaurantEmployeeRoleRow> roles)
    {
        PermissionService.Demand(PermissionService.Code("EmployeeCompensation", "View"), "view restaurant employee compensation");
        PermissionService.Demand(PermissionService.Code("EmployeeCompensation", "Edit"), "change restaurant employee roles and pay rates");
        LicenseService.EnsureWriteAllowed("saving restaurant employee roles");
        if (string.IsNullOrWhiteSpace(employeeId)) throw new InvalidOperationException("Save the employee before adding restaurant roles.");
        // Builds new row objects with trimmed Id and name and the EmployeeId forced to the
        // argument. Rows with a blank name are dropped silently rather than rejected, so later
        // changes such as the primary flag touch these copies and not the caller's rows.
        var clean = roles.Select(x => new RestaurantEmployeeRoleRow { Id=(x.Id ?? "").Trim(),EmployeeId=employeeId,RoleName=(x.RoleName ?? "").Trim(),HourlyRateMinor=x.HourlyRateMinor,IsTipped=x.IsTipped,IsPrimary=x.IsPrimary,Active=x.Active }).Where(x => !string.IsNullOrWhiteSpace(x.RoleName)).ToList();
        if (clean.Any(x => x.HourlyRateMinor < 0)) throw new InvalidOperationException("Restaurant role rates cannot be negative.");
        // Names are compared ignoring case, so "Cook" and "cook" clash. Inactive rows count too.
        if (clean.GroupBy(x => x.RoleName, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1)) throw new InvalidOperationException("The same restaurant role cannot be listed twice for one employee.");
        // Only active primaries are counted, so an inactive row may still arrive marked primary.
        if (clean.Count(x => x.Active && x.IsPrimary) > 1) throw new InvalidOperationException("Choose only one primary restaurant role per employee.");
        var active = clean.Where(x => x.Active).ToList();
        // With no active primary, the first active row in list order becomes primary. For example,
        // [Cook inactive, Busser active, Host active] makes Busser primary. active holds the same
        // objects as clean, so the flag reaches the insert below.
        if (active.Count > 0 && active.All(x => !x.IsPrimary)) active[0].IsPrimary = true;

        using var c = Database.Open(); using var tx = c.BeginTransaction();
        // Confirms that exactly one employee row exists, inside the transaction and before any
        // write.
        using (var cmd = c.CreateCommand()) { cmd.Transaction=tx; cmd.CommandText="SELECT COUNT(*) FROM Employees WHERE Id=$id"; cmd.Parameters.AddWithValue("$id",employeeId); if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0)!=1) throw new InvalidOperationException("The employee was not found."); }
        // Local time with milliseconds as text. The actor falls back to SYSTEM when there is no
        // session.
        string now=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), by=SessionService.Current?.Username ?? "SYSTEM";
        var keep=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var role in clean)
        {
            // Rows without an Id get a new GUID. Every saved Id goes into keep, compared ignoring
            // case, for the deactivation pass below.
            if (string.IsNullOrWhiteSpace(role.Id)) role.Id = Guid.NewGuid().ToString(); keep.Add(role.Id);
            // The WHERE on DO UPDATE makes an existing Id that belongs to a different employee
            // stay unchanged instead of being moved to this employee.
            using var cmd=c.CreateCommand(); cmd.Transaction=tx; cmd.CommandText="INSERT INTO RestaurantEmployeeRoles(Id,EmployeeId,RoleName,HourlyRateMinor,IsTipped,IsPrimary,Active,CreatedAt,UpdatedAt,UpdatedBy)\nVALUES($id,$e,$role,$rate,$tipped,$primary,$active,$now,$now,$by)\nON CONFLICT(Id) DO UPDATE SET RoleName=excluded.RoleName,HourlyRateMinor=excluded.HourlyRateMinor,IsTipped=excluded.IsTipped,IsPrimary=excluded.IsPrimary,Active=excluded.Active,UpdatedAt=excluded.UpdatedAt,UpdatedBy=excluded.UpdatedBy\nWHERE RestaurantEmployeeRoles.EmployeeId=excluded.EmployeeId";
            cmd.Parameters.AddWithValue("$id",role.Id); cmd.Parameters.AddWithValue("$e",employeeId); cmd.Parameters.AddWithValue("$role",role.RoleName); cmd.Parameters.AddWithValue("$rate",role.HourlyRateMinor); cmd.Parameters.AddWithValue("$tipped",role.IsTipped?1:0); cmd.Parameters.AddWithValue("$primary",role.IsPrimary?1:0); cmd.Parameters.AddWithValue("$active",role.Active?1:0); cmd.Parameters.AddWithValue("$now",now); cmd.Parameters.AddWithValue("$by",by); cmd.ExecuteNonQuery();
        }
        // Reads all of the employee's stored Ids and closes the reader before updating. Each Id
        // not in keep is then set inactive and non-primary, which hides it from ShiftRoles and
        // from Roles by default while keeping the row.
        using (var cmd=c.CreateCommand()){ cmd.Transaction=tx; cmd.CommandText="SELECT Id FROM RestaurantEmployeeRoles WHERE EmployeeId=$e"; cmd.Parameters.AddWithValue("$e",employeeId); var existing=new List<string>(); using (var r=cmd.ExecuteReader()) { while(r.Read()) existing.Add(r.GetString(0)); } foreach(var id in existing.Where(x=>!keep.Contains(x))){ using var upd=c.CreateCommand(); upd.Transaction=tx; upd.CommandText="UPDATE RestaurantEmployeeRoles SET Active=0,IsPrimary=0,UpdatedAt=$now,UpdatedBy=$by WHERE Id=$id"; upd.Parameters.AddWithValue("$now",now); upd.Parameters.AddWithValue("$by",by); upd.Parameters.AddWithValue("$id",id); upd.ExecuteNonQuery(); } }
        // The counts come from the cleaned active list, not from the database.
        AuditService.Log(c,tx,"SAVE","Restaurant Employee Roles",employeeId,$"{active.Count} active role(s); {active.Count(x=>x.IsTipped)} tipped role(s)");
        tx.Commit();
    }

    /// <summary>
    /// Both ends are cut to the date and compared as yyyy-MM-dd text, so the range includes both
    /// days. A null employeeId becomes an empty string, which matches every employee. Newest dates
    /// come first.
    /// </summary>
    public static List<RestaurantShiftRow> ListShifts(DateTime from, DateTime to, string? employeeId=null)
    {
        PermissionService.Demand(PermissionService.Code("Employees", "View"), "view restaurant shifts and tips");
        using var c = Database.Open(); using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT Id,EmployeeId,EmployeeNo,EmployeeName,WorkDate,RoleId,RoleName,HourlyRateMinor,RegularHours,OvertimeHours,RegularPayMinor,OvertimePayMinor,CashTipsMinor,CardTipsMinor,TipPoolInMinor,TipPoolOutMinor,ServiceChargePayMinor,COALESCE(Notes,'')\nFROM RestaurantShiftEntries WHERE WorkDate BETWEEN $f AND $t AND ($e='' OR EmployeeId=$e)\nORDER BY date(WorkDate) DESC,EmployeeName,RoleName";
        cmd.Parameters.AddWithValue("$f",from.Date.ToString("yyyy-MM-dd")); cmd.Parameters.AddWithValue("$t",to.Date.ToString("yyyy-MM-dd")); cmd.Parameters.AddWithValue("$e",employeeId ?? "");
        using var r=cmd.ExecuteReader(); var rows=new List<RestaurantShiftRow>(); bool canSeeComp=PermissionService.HasPermission(PermissionService.Code("EmployeeCompensation", "View"));
        // Callers without compensation View still see hours and roles, but every rate, pay and tip
        // field comes back as 0.
        while(r.Read()) { var row=ReadShift(r); if(!canSeeComp){ row.HourlyRateMinor=0;row.RegularPayMinor=0;row.OvertimePayMinor=0;row.CashTipsMinor=0;row.CardTipsMinor=0;row.TipPoolInMinor=0;row.TipPoolOutMinor=0;row.ServiceChargePayMinor=0; } rows.Add(row); }
        return rows;
    }

    /// <summary>
    /// Inserts a new shift or updates the one named by edit.Id, and returns the Id that was saved.
    /// </summary>
    public static string SaveShift(RestaurantShiftEdit edit)
    {
        PermissionService.Demand(PermissionService.Code("Employees", "Edit"), "enter restaurant shift hours and tips");
        LicenseService.EnsureWriteAllowed("saving restaurant shift hours and tips");
        if (string.IsNullOrWhiteSpace(edit.EmployeeId)) throw new InvalidOperationException("Select an employee.");
        if (string.IsNullOrWhiteSpace(edit.RoleId)) throw new InvalidOperationException("Select the restaurant role worked for this shift.");
        // The total must be above 0 and at most 24. For example, 8 regular plus 2 overtime passes,
        // while 20 plus 5 or 0 plus 0 fails.
        if (edit.RegularHours < 0 || edit.OvertimeHours < 0 || edit.RegularHours + edit.OvertimeHours <= 0 || edit.RegularHours + edit.OvertimeHours > 24)
            throw new InvalidOperationException("Restaurant shift hours must be greater than 0 and no more than 24 total for one shift.");
        foreach (var amount in new[] { edit.CashTips, edit.CardTips, edit.TipPoolIn, edit.TipPoolOut, edit.ServiceChargePay })
            if (amount < 0) throw new InvalidOperationException("Tip and service-charge amounts cannot be negative.");

        // Users without compensation Edit can still save hours. Their tip values are ignored: a
        // new shift stores zeros, and an existing shift keeps its stored amounts, which are loaded
        // below.
        bool canEditComp = PermissionService.HasPermission(PermissionService.Code("EmployeeCompensation", "Edit"));
        long cashMinor = 0, cardMinor = 0, poolInMinor = 0, poolOutMinor = 0, serviceMinor = 0;
        if (canEditComp)
        {
            cashMinor = MoneyMath.ToMinor(edit.CashTips); cardMinor = MoneyMath.ToMinor(edit.CardTips);
            poolInMinor = MoneyMath.ToMinor(edit.TipPoolIn); poolOutMinor = MoneyMath.ToMinor(edit.TipPoolOut);
            serviceMinor = MoneyMath.ToMinor(edit.ServiceChargePay);
            // Pool-out is limited by card tips plus pool receipts, and cash is left out. For
            // example, card 40, pool-in 10 and pool-out 55 is rejected because 55 > 50.
            if (poolOutMinor > cardMinor + poolInMinor)
                throw new InvalidOperationException("Card tip-out / pool contribution cannot exceed card tips plus tip-pool receipts. Enter cash tips net of any cash tip-outs.");
        }

        using var c = Database.Open(); using var tx = c.BeginTransaction();
        string? oldDate=null;
        if (!string.IsNullOrWhiteSpace(edit.Id))
        {
            using var old=c.CreateCommand(); old.Transaction=tx; old.CommandText="SELECT EmployeeId,CashTipsMinor,CardTipsMinor,TipPoolInMinor,TipPoolOutMinor,ServiceChargePayMinor,WorkDate FROM RestaurantShiftEntries WHERE Id=$id"; old.Parameters.AddWithValue("$id",edit.Id.Trim());
            // A saved shift cannot change employee. oldDate is kept so the previous day's summary
            // can be rebuilt if the date moves. If the Id matches no row, the shift is inserted
            // under that Id.
            using var or=old.ExecuteReader(); if(or.Read()){ if(!string.Equals(or.GetString(0),edit.EmployeeId,StringComparison.Ordinal)) throw new InvalidOperationException("A saved restaurant shift cannot be moved to a different employee. Delete it and create a new shift for the correct employee."); oldDate=or.GetString(6); if(!canEditComp){cashMinor=or.GetInt64(1);cardMinor=or.GetInt64(2);poolInMinor=or.GetInt64(3);poolOutMinor=or.GetInt64(4);serviceMinor=or.GetInt64(5);}}
        }
        string empNo;string empName;
        // Only employees with status Active or Ready to Start qualify. Their number and trimmed
        // full name are copied into the shift row as stored text.
        using (var emp=c.CreateCommand()){ emp.Transaction=tx;emp.CommandText="SELECT EmployeeNo,TRIM(FirstName||' '||LastName) FROM Employees WHERE Id=$id AND Status IN ('Active','Ready to Start')";emp.Parameters.AddWithValue("$id",edit.EmployeeId);using var er=emp.ExecuteReader();if(!er.Read())throw new InvalidOperationException("The selected employee is no longer active for restaurant time entry.");empNo=er.GetString(0);empName=er.GetString(1); }
        string roleName; long rate;
        // The role must be active and belong to this employee. The rate comes from the role as it
        // is now, not from the edit, so saving an older shift again reprices it at the current
        // rate.
        using (var role=c.CreateCommand()){ role.Transaction=tx; role.CommandText="SELECT RoleName,HourlyRateMinor FROM RestaurantEmployeeRoles WHERE Id=$id AND EmployeeId=$e AND Active=1"; role.Parameters.AddWithValue("$id",edit.RoleId);role.Parameters.AddWithValue("$e",edit.EmployeeId);using var rr=role.ExecuteReader();if(!rr.Read())throw new InvalidOperationException("The selected restaurant role is no longer active for this employee.");roleName=rr.GetString(0);rate=rr.GetInt64(1); }
        // Pay is hours times the rate, worked in double and rounded back through
        // MoneyMath.ToMinor.
        long regularMinor=MoneyMath.ToMinor(edit.RegularHours*Convert.ToDouble(MoneyMath.FromMinor(rate)));
        // Overtime uses 1.5 times the rate, so 2 overtime hours cost the same as 3 regular hours.
        long overtimeMinor=MoneyMath.ToMinor(edit.OvertimeHours*Convert.ToDouble(MoneyMath.FromMinor(rate))*1.5);
        string id=string.IsNullOrWhiteSpace(edit.Id)?Guid.NewGuid().ToString():edit.Id.Trim();
        string now=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), by=SessionService.Current?.Username ?? "SYSTEM";
        // The upsert overwrites every shift field on update but leaves CreatedAt and CreatedBy as
        // first written.
        using (var cmd=c.CreateCommand()){ cmd.Transaction=tx; cmd.CommandText="INSERT INTO RestaurantShiftEntries(Id,EmployeeId,EmployeeNo,EmployeeName,WorkDate,RoleId,RoleName,HourlyRateMinor,RegularHours,OvertimeHours,RegularPayMinor,OvertimePayMinor,CashTipsMinor,CardTipsMinor,TipPoolInMinor,TipPoolOutMinor,ServiceChargePayMinor,Notes,CreatedAt,CreatedBy,UpdatedAt,UpdatedBy)\nVALUES($id,$e,$no,$name,$date,$roleId,$role,$rate,$rh,$oh,$rp,$op,$cash,$card,$pin,$pout,$svc,$notes,$now,$by,$now,$by)\nON CONFLICT(Id) DO UPDATE SET EmployeeId=excluded.EmployeeId,EmployeeNo=excluded.EmployeeNo,EmployeeName=excluded.EmployeeName,WorkDate=excluded.WorkDate,RoleId=excluded.RoleId,RoleName=excluded.RoleName,HourlyRateMinor=excluded.HourlyRateMinor,RegularHours=excluded.RegularHours,OvertimeHours=excluded.OvertimeHours,RegularPayMinor=excluded.RegularPayMinor,OvertimePayMinor=excluded.OvertimePayMinor,CashTipsMinor=excluded.CashTipsMinor,CardTipsMinor=excluded.CardTipsMinor,TipPoolInMinor=excluded.TipPoolInMinor,TipPoolOutMinor=excluded.TipPoolOutMinor,ServiceChargePayMinor=excluded.ServiceChargePayMinor,Notes=excluded.Notes,UpdatedAt=excluded.UpdatedAt,UpdatedBy=excluded.UpdatedBy";
            cmd.Parameters.AddWithValue("$id",id);cmd.Parameters.AddWithValue("$e",edit.EmployeeId);cmd.Parameters.AddWithValue("$no",empNo);cmd.Parameters.AddWithValue("$name",empName);cmd.Parameters.AddWithValue("$date",edit.WorkDate.Date.ToString("yyyy-MM-dd"));cmd.Parameters.AddWithValue("$roleId",edit.RoleId);cmd.Parameters.AddWithValue("$role",roleName);cmd.Parameters.AddWithValue("$rate",rate);cmd.Parameters.AddWithValue("$rh",edit.RegularHours);cmd.Parameters.AddWithValue("$oh",edit.OvertimeHours);cmd.Parameters.AddWithValue("$rp",regularMinor);cmd.Parameters.AddWithValue("$op",overtimeMinor);cmd.Parameters.AddWithValue("$cash",cashMinor);cmd.Parameters.AddWithValue("$card",cardMinor);cmd.Parameters.AddWithValue("$pin",poolInMinor);cmd.Parameters.AddWithValue("$pout",poolOutMinor);cmd.Parameters.AddWithValue("$svc",serviceMinor);cmd.Parameters.AddWithValue("$notes",edit.Notes?.Trim() ?? "");cmd.Parameters.AddWithValue("$now",now);cmd.Parameters.AddWithValue("$by",by);cmd.ExecuteNonQuery(); }
        // Rebuilds the daily total for the shift's current date.
        SyncEmployeeTimeSummary(c,tx,edit.EmployeeId,edit.WorkDate.Date,empNo,empName,now,by);
        // When an edit moves the shift to another day, the old day is rebuilt as well. Without
        // this, the old day would keep these hours, or its summary row would outlive its last
        // shift.
        if(oldDate!=null){ var od=DateTime.Parse(oldDate).Date; if(od!=edit.WorkDate.Date) SyncEmployeeTimeSummary(c,tx,edit.EmployeeId,od,empNo,empName,now,by); }
        // "Employer tips" is card plus pool-in minus pool-out, and cash is listed apart. For
        // example, 40 + 10 − 15 gives 35.
        AuditService.Log(c,tx,"SAVE","Restaurant Shift",id,$"{empName}; {edit.WorkDate:MM/dd/yyyy}; {roleName}; regular {edit.RegularHours:0.##}; overtime {edit.OvertimeHours:0.##}; cash tips {MoneyMath.FromMinor(cashMinor):C2}; employer tips {MoneyMath.FromMinor(cardMinor+poolInMinor-poolOutMinor):C2}; service charge pay {MoneyMath.FromMinor(serviceMinor):C2}");
        tx.Commit(); return id;
    }

    /// <summary>
    /// An unknown shift Id returns without error or audit. The transaction is then disposed without
    /// commit.
    /// </summary>
    public static void DeleteShift(string shiftId)
    {
        PermissionService.Demand(PermissionService.Code("Employees", "Edit"), "remove a restaurant shift");
        LicenseService.EnsureWriteAllowed("removing a restaurant shift");
        using var c=Database.Open(); using var tx=c.BeginTransaction();
        string employeeId,empNo,empName; DateTime date;
        // Reads the employee and date before deleting, because the summary sync needs them
        // afterwards.
        using (var cmd=c.CreateCommand()){ cmd.Transaction=tx;cmd.CommandText="SELECT EmployeeId,EmployeeNo,EmployeeName,WorkDate FROM RestaurantShiftEntries WHERE Id=$id";cmd.Parameters.AddWithValue("$id",shiftId);using var r=cmd.ExecuteReader();if(!r.Read())return;employeeId=r.GetString(0);empNo=r.GetString(1);empName=r.GetString(2);date=DateTime.Parse(r.GetString(3)).Date; }
        using (var cmd=c.CreateCommand()){ cmd.Transaction=tx;cmd.CommandText="DELETE FROM RestaurantShiftEntries WHERE Id=$id";cmd.Parameters.AddWithValue("$id",shiftId);cmd.ExecuteNonQuery(); }
        string now=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), by=SessionService.Current?.Username ?? "SYSTEM";
        // Rebuilds the deleted shift's day, which removes the summary row if no shifts remain for
        // that day.
        SyncEmployeeTimeSummary(c,tx,employeeId,date,empNo,empName,now,by);
        AuditService.Log(c,tx,"DELETE","Restaurant Shift",shiftId,$"{empName}; {date:MM/dd/yyyy}"); tx.Commit();
    }

    /// <summary>
    /// Totals one employee's shifts over an inclusive date range.
    /// </summary>
    public static RestaurantPayrollSummary PayrollSummary(string employeeId, DateTime from, DateTime to)
    {
        PermissionService.Demand(PermissionService.Code("Payroll", "View"), "load restaurant shift pay into Payroll");
        using var c=Database.Open(); using var cmd=c.CreateCommand();
        cmd.CommandText="SELECT COUNT(*),COALESCE(SUM(RegularHours),0),COALESCE(SUM(OvertimeHours),0),COALESCE(SUM(RegularPayMinor),0),COALESCE(SUM(OvertimePayMinor),0),COALESCE(SUM(CashTipsMinor),0),COALESCE(SUM(CardTipsMinor),0),COALESCE(SUM(TipPoolInMinor),0),COALESCE(SUM(TipPoolOutMinor),0),COALESCE(SUM(ServiceChargePayMinor),0)\nFROM RestaurantShiftEntries WHERE EmployeeId=$e AND WorkDate BETWEEN $f AND $t";
        // An aggregate query always returns one row, so Read is not checked. With no shifts, COUNT
        // gives 0 and each COALESCE turns the SUM into 0.
        cmd.Parameters.AddWithValue("$e",employeeId);cmd.Parameters.AddWithValue("$f",from.Date.ToString("yyyy-MM-dd"));cmd.Parameters.AddWithValue("$t",to.Date.ToString("yyyy-MM-dd"));using var r=cmd.ExecuteReader();r.Read();
        return new RestaurantPayrollSummary{EmployeeId=employeeId,ShiftCount=r.GetInt32(0),RegularHours=r.GetDouble(1),OvertimeHours=r.GetDouble(2),RegularPayMinor=r.GetInt64(3),OvertimePayMinor=r.GetInt64(4),CashTipsMinor=r.GetInt64(5),CardTipsMinor=r.GetInt64(6),TipPoolInMinor=r.GetInt64(7),TipPoolOutMinor=r.GetInt64(8),ServiceChargePayMinor=r.GetInt64(9)};
    }

    /// <summary>
    /// Column positions must match the SELECT in ListShifts. The date text is parsed back into a
    /// DateTime.
    /// </summary>
    static RestaurantShiftRow ReadShift(SqliteDataReader r) => new()
    {Id=r.GetString(0),EmployeeId=r.GetString(1),EmployeeNo=r.GetString(2),EmployeeName=r.GetString(3),WorkDate=DateTime.Parse(r.GetString(4)),RoleId=r.GetString(5),RoleName=r.GetString(6),HourlyRateMinor=r.GetInt64(7),RegularHours=r.GetDouble(8),OvertimeHours=r.GetDouble(9),RegularPayMinor=r.GetInt64(10),OvertimePayMinor=r.GetInt64(11),CashTipsMinor=r.GetInt64(12),CardTipsMinor=r.GetInt64(13),TipPoolInMinor=r.GetInt64(14),TipPoolOutMinor=r.GetInt64(15),ServiceChargePayMinor=r.GetInt64(16),Notes=r.GetString(17)};

    /// <summary>
    /// Recomputes one employee's hours for one date from all of that day's restaurant shifts, then
    /// writes or removes the matching EmployeeTimeEntries row. It runs in the caller's transaction.
    /// </summary>
    static void SyncEmployeeTimeSummary(SqliteConnection c,SqliteTransaction tx,string employeeId,DateTime date,string employeeNo,string employeeName,string now,string actor)
    {
        double regular,overtime; int count;
        using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT COALESCE(SUM(RegularHours),0),COALESCE(SUM(OvertimeHours),0),COUNT(*) FROM RestaurantShiftEntries WHERE EmployeeId=$e AND WorkDate=$d";cmd.Parameters.AddWithValue("$e",employeeId);cmd.Parameters.AddWithValue("$d",date.ToString("yyyy-MM-dd"));using var r=cmd.ExecuteReader();r.Read();regular=r.GetDouble(0);overtime=r.GetDouble(1);count=r.GetInt32(2);}
        // With no shifts left, only rows whose Notes start with the "[Restaurant shifts]" marker
        // are deleted, so other entries for that day stay. In SQLite LIKE, square brackets are
        // literal characters.
        if(count==0){using var del=c.CreateCommand();del.Transaction=tx;del.CommandText="DELETE FROM EmployeeTimeEntries WHERE EmployeeId=$e AND WorkDate=$d AND COALESCE(Notes,'') LIKE '[Restaurant shifts]%'";del.Parameters.AddWithValue("$e",employeeId);del.Parameters.AddWithValue("$d",date.ToString("yyyy-MM-dd"));del.ExecuteNonQuery(); return;}
        // Upserts on (EmployeeId, WorkDate). The WHERE means an existing entry for that day that
        // lacks the marker is left as it is, so the restaurant hours do not reach it. The new GUID
        // is used only when a row is inserted.
        using var ins=c.CreateCommand();ins.Transaction=tx;ins.CommandText="INSERT INTO EmployeeTimeEntries(Id,EmployeeId,EmployeeNo,EmployeeName,WorkDate,RegularHours,OvertimeHours,Notes,CreatedAt,CreatedBy,UpdatedAt,UpdatedBy)\nVALUES($id,$e,$no,$name,$date,$r,$o,$notes,$now,$by,$now,$by)\nON CONFLICT(EmployeeId,WorkDate) DO UPDATE SET EmployeeNo=excluded.EmployeeNo,EmployeeName=excluded.EmployeeName,RegularHours=excluded.RegularHours,OvertimeHours=excluded.OvertimeHours,Notes=excluded.Notes,UpdatedAt=excluded.UpdatedAt,UpdatedBy=excluded.UpdatedBy\nWHERE COALESCE(EmployeeTimeEntries.Notes,'') LIKE '[Restaurant shifts]%'";
        // The Notes text begins with the marker that the delete and the upsert filter above test
        // for, and it records the shift count, for example "[Restaurant shifts] 2 shift(s)".
        ins.Parameters.AddWithValue("$id",Guid.NewGuid().ToString());ins.Parameters.AddWithValue("$e",employeeId);ins.Parameters.AddWithValue("$no",employeeNo);ins.Parameters.AddWithValue("$name",employeeName);ins.Parameters.AddWithValue("$date",date.ToString("yyyy-MM-dd"));ins.Parameters.AddWithValue("$r",regular);ins.Parameters.AddWithValue("$o",overtime);ins.Parameters.AddWithValue("$notes",$"[Restaurant shifts] {count} shift(s)");ins.Parameters.AddWithValue("$now",now);ins.Parameters.AddWithValue("$by",actor);ins.ExecuteNonQuery();
    }
}
