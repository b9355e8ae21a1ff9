/*
 * Lists employees eligible for hour entry, reads saved daily hours over a date range, and upserts
 * one employee's hours for one day. The two reads demand the Employees View permission, and the
 * save demands Edit plus a license write check. ActiveEmployees supplies the EmployeeTimeChoice
 * that Save takes, and Save checks again inside its transaction that the employee is still active
 * before writing. Dates are stored as yyyy-MM-dd text, so List's range filter compares strings
 * that sort in date order, and the upsert's (EmployeeId, WorkDate) conflict target keeps one row
 * per employee and day.
 */
using IxvoLor.App.Data;
using IxvoLor.App.Models;

namespace IxvoLor.App.Services;

/// <summary>
/// Daily regular and overtime hours per active employee, one entry per employee and day.
/// </summary>
public static class EmployeeTimeEntryService
{
    /// <summary>
    /// Returns employees whose status is Active or Ready to Start, leaving out the contractor
    /// employment type, sorted by last name and then first name; the name column is trimmed so an
    /// empty first or last name leaves no stray edge space.
    /// </summary>
    public static List<EmployeeTimeChoice> ActiveEmployees()
    {
        PermissionService.Demand(PermissionService.Code("Employees", "View"), "view employee hours");
        using var c = Database.Open();
        using var q = c.CreateCommand();
        q.CommandText =
            """
            SELECT Id,EmployeeNo,TRIM(FirstName||' '||LastName)
            FROM Employees
            WHERE Status IN ('Active','Ready to Start') AND EmploymentType<>'Contractor / Non-Employee'
            ORDER BY LastName,FirstName
            """;
        using var r = q.ExecuteReader();
        var rows = new List<EmployeeTimeChoice>();
        while (r.Read()) rows.Add(new(r.GetString(0), r.GetString(1), r.GetString(2)));
        return rows;
    }

    /// <summary>
    /// Both ends of the range are inclusive because of BETWEEN, and only the date part of each
    /// DateTime is used, so a to value at 9 AM still includes that whole day; rows come newest day
    /// first.
    /// </summary>
    public static List<EmployeeTimeEntryRow> List(DateTime from, DateTime to, string? employeeId = null)
    {
        PermissionService.Demand(PermissionService.Code("Employees", "View"), "view employee hours");
        using var c = Database.Open();
        using var q = c.CreateCommand();
        q.CommandText =
            """
            SELECT Id,EmployeeId,EmployeeNo,EmployeeName,WorkDate,RegularHours,OvertimeHours,COALESCE(Notes,'')
            FROM EmployeeTimeEntries
            WHERE WorkDate BETWEEN $f AND $t AND ($e='' OR EmployeeId=$e)
            ORDER BY WorkDate DESC,EmployeeName
            """;
        q.Parameters.AddWithValue("$f", from.ToString("yyyy-MM-dd"));
        q.Parameters.AddWithValue("$t", to.ToString("yyyy-MM-dd"));
        // Null becomes an empty string, which makes the ($e='' OR …) clause true for every row, so
        // null or empty returns all employees.
        q.Parameters.AddWithValue("$e", employeeId ?? "");
        using var r = q.ExecuteReader();
        var rows = new List<EmployeeTimeEntryRow>();
        while (r.Read()) rows.Add(new EmployeeTimeEntryRow
        {
            Id = r.GetString(0),
            EmployeeId = r.GetString(1),
            EmployeeNo = r.GetString(2),
            EmployeeName = r.GetString(3),
            WorkDate = DateTime.Parse(r.GetString(4)),
            RegularHours = r.GetDouble(5),
            OvertimeHours = r.GetDouble(6),
            Notes = r.GetString(7)
        });
        return rows;
    }

    public static void Save(EmployeeTimeChoice employee, DateTime date, double regular,
        double overtime, string notes)
    {
        PermissionService.Demand(PermissionService.Code("Employees", "Edit"), "enter employee hours");
        LicenseService.EnsureWriteAllowed("saving employee hours");
        // The limits apply to the day's total, so 8 regular plus 16 overtime (24) passes, 8 plus
        // 16.5 throws, and any negative part throws.
        if (regular < 0 || overtime < 0 || regular + overtime > 24)
            throw new InvalidOperationException("Hours for one employee/day must be between 0 and 24 total.");
        // One local timestamp with milliseconds is used for both CreatedAt and UpdatedAt on
        // insert; an update changes only UpdatedAt.
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        // With no current session the row and audit are attributed to SYSTEM.
        var user = SessionService.Current?.Username ?? "SYSTEM";
        using var c = Database.Open();
        // The active check, upsert and audit share this transaction; a throw before Commit
        // disposes it uncommitted, so nothing is saved.
        using var tx = c.BeginTransaction();
        using (var check = c.CreateCommand())
        {
            check.Transaction = tx;
            check.CommandText = "SELECT COUNT(*) FROM Employees WHERE Id=$id AND Status IN ('Active','Ready to Start')";
            check.Parameters.AddWithValue("$id", employee.Id);
            // Exactly one matching active row is required; a null scalar counts as 0 and throws.
            if (Convert.ToInt32(check.ExecuteScalar() ?? 0) != 1)
                throw new InvalidOperationException("The selected employee is no longer active for time entry.");
        }
        using (var q = c.CreateCommand())
        {
            q.Transaction = tx;
            // On a repeat employee and day the existing row keeps its Id, CreatedAt and CreatedBy,
            // and the new Guid goes unused; the other listed columns are overwritten, so a second
            // save replaces the hours rather than adding to them.
            q.CommandText =
                """
                INSERT INTO EmployeeTimeEntries(Id,EmployeeId,EmployeeNo,EmployeeName,WorkDate,RegularHours,OvertimeHours,
                                                Notes,CreatedAt,CreatedBy,UpdatedAt,UpdatedBy)
                VALUES($id,$e,$no,$name,$date,$r,$o,$notes,$now,$by,$now,$by)
                ON CONFLICT(EmployeeId,WorkDate) DO UPDATE SET EmployeeNo=excluded.EmployeeNo,
                    EmployeeName=excluded.EmployeeName,RegularHours=excluded.RegularHours,
                    OvertimeHours=excluded.OvertimeHours,
                    Notes=excluded.Notes,UpdatedAt=excluded.UpdatedAt,UpdatedBy=excluded.UpdatedBy
                """;
            q.Parameters.AddWithValue("$id", Guid.NewGuid().ToString());
            q.Parameters.AddWithValue("$e", employee.Id);
            q.Parameters.AddWithValue("$no", employee.EmployeeNo);
            q.Parameters.AddWithValue("$name", employee.EmployeeName);
            q.Parameters.AddWithValue("$date", date.ToString("yyyy-MM-dd"));
            q.Parameters.AddWithValue("$r", regular);
            q.Parameters.AddWithValue("$o", overtime);
            // Null notes are stored as an empty string, and other notes are stored trimmed.
            q.Parameters.AddWithValue("$notes", notes?.Trim() ?? "");
            q.Parameters.AddWithValue("$now", now);
            q.Parameters.AddWithValue("$by", user);
            q.ExecuteNonQuery();
        }
        // The audit entry is keyed by employee Id, and the hours use up to two decimals, so 7.5
        // prints as 7.5 and 8 as 8.
        AuditService.Log(c, tx, "SAVE", "Employee Hours", employee.Id,
            $"{date:MM/dd/yyyy}; regular {regular:0.##}; overtime {overtime:0.##}");
        tx.Commit();
    }
}
