/*
 * Handles estimate numbering, customer lookup and quick add, simple estimate saves, and job
 * billing figures, all against SQLite. Estimate numbers are stored as "E-n", while lookups and the
 * counter also accept the legacy "EST-n" prefix. Suggestion skips any number already used by an
 * estimate or by a job with the same digits. Every save raises the NextEstimateNumber setting
 * inside its own write transaction, so the counter keeps ahead of issued numbers. Writes check a
 * permission and the license before touching the database. Billing helpers clamp negatives to zero
 * and round half away from zero to cents.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;

namespace IxvoLor.App.Services;

public static class EstimateWorkflowService
{
    public static string SuggestNextEstimateNumber()
    {
        // Falls back to 1001 when the stored setting does not parse as an integer or is below 1.
        if (!int.TryParse(SettingsService.Get("NextEstimateNumber", "1001"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int next) || next < 1)
            next = 1001;
        // Probes upward until neither form is taken; with the setting at 1005, E-1005 used and
        // J-1006 used, the result is E-1007.
        while (EstimateNumberExists($"E-{next}") || JobNumberExists($"J-{next}"))
            next++;
        return $"E-{next}";
    }

    public static string NormalizeEstimateNumber(string? value)
    {
        // Removes every space, not only the outer ones, so " e - 12 " becomes "E-12".
        string raw = (value ?? "").Trim().ToUpperInvariant().Replace(" ", "");
        // Empty input gets a freshly suggested number instead of an error.
        if (raw.Length == 0) return SuggestNextEstimateNumber();
        // "EST-12" and "E-12" both reduce to "12", while bare digits such as "12" pass through
        // unchanged.
        if (raw.StartsWith("EST-", StringComparison.OrdinalIgnoreCase)) raw = raw[4..];
        else if (raw.StartsWith("E-", StringComparison.OrdinalIgnoreCase)) raw = raw[2..];
        // Leading zeros disappear through the integer round trip, so "E-0012" is saved as "E-12";
        // "E-0" and "E--5" are rejected by the range check.
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number) || number < 1)
            throw new InvalidOperationException("Estimate # must be a number such as E-1097.");
        return $"E-{number}";
    }

    public static string PreferredJobNumber(string? estimateNo)
    {
        // Unlike normalization, a value with no E- or EST- prefix throws here, and inner spaces
        // are not removed.
        string raw = (estimateNo ?? "").Trim().ToUpperInvariant();
        string digits = raw.StartsWith("EST-", StringComparison.OrdinalIgnoreCase) ? raw[4..]
            : raw.StartsWith("E-", StringComparison.OrdinalIgnoreCase) ? raw[2..] : "";
        // "EST-1097" and "E-1097" both map to "J-1097".
        if (int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number) && number > 0) return $"J-{number}";
        throw new InvalidOperationException("Save the estimate with an E- number before creating the Job.");
    }

    /// <summary>
    /// Pass the id of the estimate being saved so that re-saving under its own number does not
    /// count as a clash.
    /// </summary>
    public static bool EstimateNumberExists(string? estimateNo, string? currentEstimateId = "")
    {
        string raw = (estimateNo ?? "").Trim().ToUpperInvariant();
        string number = raw.StartsWith("EST-", StringComparison.OrdinalIgnoreCase) ? raw[4..]
            : raw.StartsWith("E-", StringComparison.OrdinalIgnoreCase) ? raw[2..] : "";
        using var cn = Database.Open();
        using var cmd = cn.CreateCommand();
        // A numeric value matches both the E- and EST- spellings case-insensitively, so a legacy
        // EST-12 blocks a new E-12.
        if (int.TryParse(number, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) && parsed > 0)
        {
            cmd.CommandText = "SELECT COUNT(*) FROM Estimates WHERE EstimateNo COLLATE NOCASE IN ($e,$legacy) AND ($id='' OR Id<>$id)";
            cmd.Parameters.AddWithValue("$e", $"E-{parsed}");
            cmd.Parameters.AddWithValue("$legacy", $"EST-{parsed}");
        }
        else
        {
            // Text without a numeric part is compared as given, after trimming and upper-casing,
            // and still case-insensitively.
            cmd.CommandText = "SELECT COUNT(*) FROM Estimates WHERE EstimateNo=$e COLLATE NOCASE AND ($id='' OR Id<>$id)";
            cmd.Parameters.AddWithValue("$e", raw);
        }
        // A null id becomes empty, which turns off the self-exclusion.
        cmd.Parameters.AddWithValue("$id", currentEstimateId ?? "");
        return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L) > 0L;
    }

    public static bool JobNumberExists(string jobNo)
    {
        // Compares the trimmed job number case-insensitively, with no prefix folding.
        return Convert.ToInt64(
            Database.Scalar("SELECT COUNT(*) FROM Jobs WHERE JobNo=$j COLLATE NOCASE",
                ("$j", jobNo.Trim())) ?? 0L) > 0L;
    }

    public static IReadOnlyList<string> ListCustomerNames()
    {
        string customerPermission = PermissionService.Code("Contacts", "View");
        string receivablePermission = PermissionService.Code("AR", "View");
        // Either contacts-view or receivables-view rights are enough. Demand is reached only when
        // both are missing, and it is given the contacts code.
        if (!PermissionService.HasPermission(customerPermission) && !PermissionService.HasPermission(receivablePermission))
            PermissionService.Demand(customerPermission, "view customers");
        using var cn = Database.Open();
        using var cmd = cn.CreateCommand();
        // A null Active counts as active. Only Customer and Both types are listed, in name order.
        cmd.CommandText = """
SELECT Name FROM Contacts
WHERE COALESCE(Active,1)=1 AND Type IN ('Customer','Both')
ORDER BY Name
""";
        var names = new List<string>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) names.Add(reader.GetString(0));
        return names;
    }

    public static bool CustomerExists(string? name)
    {
        // Blank names return false without querying.
        if (string.IsNullOrWhiteSpace(name)) return false;
        using var cn = Database.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM Contacts WHERE COALESCE(Active,1)=1 AND Name=$n COLLATE NOCASE AND Type IN ('Customer','Both')";
        cmd.Parameters.AddWithValue("$n", name.Trim());
        return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L) > 0L;
    }

    public static string CustomerNameById(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return "";
        // Returns empty for a blank id or when no contact row matches.
        return Database.Scalar("SELECT COALESCE(Name,'') FROM Contacts WHERE Id=$id", ("$id", id))?.ToString() ?? "";
    }

    public static (string Id, string Type, bool Active)? ContactByName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        using var cn = Database.Open();
        using var cmd = cn.CreateCommand();
        // Takes the first case-insensitive name match of any type or status. A null Type reads as
        // Customer and a null Active as active, so callers can tell vendors and archived contacts
        // apart.
        cmd.CommandText = "SELECT Id,COALESCE(Type,'Customer'),COALESCE(Active,1) FROM Contacts WHERE Name=$n COLLATE NOCASE LIMIT 1";
        cmd.Parameters.AddWithValue("$n", name.Trim());
        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) return null;
        return (reader.GetString(0), reader.GetString(1), reader.GetInt32(2) != 0);
    }

    public static string QuickAddCustomer(string? name, string? contact, string? phone, string? email)
    {
        // Permission and license checks run before the name is validated.
        PermissionService.Demand(PermissionService.Code("AR", "Create"), "quick-add a customer");
        LicenseService.EnsureWriteAllowed("adding a customer");
        string cleanName = (name ?? "").Trim();
        if (cleanName.Length == 0) throw new InvalidOperationException("Customer name is required.");

        using var cn = Database.Open();
        using (var check = cn.CreateCommand())
        {
            check.CommandText = "SELECT Id,Type,COALESCE(Active,1) FROM Contacts WHERE Name=$n COLLATE NOCASE LIMIT 1";
            check.Parameters.AddWithValue("$n", cleanName);
            using var reader = check.ExecuteReader();
            // An active Customer or Both match returns its existing id. An active Vendor match
            // throws a request to use full details. Every other match, including any inactive
            // contact, throws the archived-contact message.
            if (reader.Read())
            {
                string existingId = reader.GetString(0);
                string type = reader.GetString(1);
                bool active = reader.GetInt32(2) != 0;
                if (active && (type.Equals("Customer", StringComparison.OrdinalIgnoreCase) || type.Equals("Both", StringComparison.OrdinalIgnoreCase)))
                    return existingId;
                if (active && type.Equals("Vendor", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("That name already exists as a Vendor. Choose FULL CUSTOMER DETAILS so it can be reviewed and changed to Both if appropriate.");
                throw new InvalidOperationException("That customer name already exists as an archived contact. Restore the contact from Customers instead of creating a duplicate.");
            }
        }

        string id = Guid.NewGuid().ToString();
        using (var tx = cn.BeginTransaction())
        {
            using var ins = cn.CreateCommand();
            ins.Transaction = tx;
            // New contacts default to type Customer, Net 30 terms, zero discounts, quick pay off,
            // a blank address and active status.
            ins.CommandText = """
INSERT INTO Contacts(Id,Name,Type,Contact,Phone,Email,Terms,DiscountPercent,DiscountDays,QuickPayEnabled,QuickPayPercent,QuickPayFlat,Address1,City,State,Zip,Active)
VALUES($id,$name,'Customer',$contact,$phone,$email,'Net 30',0,0,0,0,0,'','','','',1)
""";
            ins.Parameters.AddWithValue("$id", id);
            ins.Parameters.AddWithValue("$name", cleanName);
            ins.Parameters.AddWithValue("$contact", (contact ?? "").Trim());
            ins.Parameters.AddWithValue("$phone", PhoneFormatService.FormatUs(phone ?? ""));
            ins.Parameters.AddWithValue("$email", (email ?? "").Trim());
            // Throwing before Commit leaves the transaction uncommitted, so disposing it rolls the
            // insert back.
            if (ins.ExecuteNonQuery() != 1) throw new InvalidOperationException("The customer was not saved exactly once.");
            // The audit row shares the connection and transaction, so it commits or rolls back
            // together with the contact.
            AuditService.Log(cn, tx, "ADD", "Contact", id, cleanName + " (Quick Add from Estimate)");
            tx.Commit();
        }
        return id;
    }

    /// <summary>Raises the next-number setting past the given estimate number.</summary>
    public static void AdvanceEstimateCounter(string? estimateNo)
    {
        // Wraps the transactional overload in its own connection and transaction for callers that
        // are not already inside a save.
        using var cn = Database.Open();
        using var tx = cn.BeginTransaction();
        AdvanceEstimateCounter(cn, tx, estimateNo);
        tx.Commit();
    }

    public static void AdvanceEstimateCounter(SqliteConnection c, SqliteTransaction tx, string? estimateNo)
    {
        string raw = (estimateNo ?? "").Trim().ToUpperInvariant();
        string number = raw.StartsWith("EST-", StringComparison.OrdinalIgnoreCase) ? raw[4..]
            : raw.StartsWith("E-", StringComparison.OrdinalIgnoreCase) ? raw[2..] : "";
        // Numbers without an E- or EST- prefix, or below 1, are ignored silently instead of
        // throwing.
        if (!int.TryParse(number, NumberStyles.Integer, CultureInfo.InvariantCulture, out int issued) || issued < 1) return;
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // Reads the setting through the caller's transaction, so a value written earlier in that
        // transaction is seen.
        cmd.CommandText = "SELECT Value FROM Settings WHERE Key='NextEstimateNumber'";
        if (!int.TryParse(cmd.ExecuteScalar()?.ToString() ?? "1001", NumberStyles.Integer, CultureInfo.InvariantCulture, out int floor) || floor < 1)
            floor = 1001;
        // Only ever raises the counter. A floor of 1001 with E-1097 issued stores 1098, while a
        // floor of 1100 with E-1097 issued leaves it unchanged.
        if (floor <= issued)
            SettingsService.Set(c, tx, "NextEstimateNumber", (issued + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>Simple estimate save path.</summary>
    public static string SaveSimpleEstimate(string? estimateId, string? estimateNo, DateTime date, string customer,
        string? project, string estimateType, string? description, double totalCost, double totalSell,
        string status = "Draft", string? jobNo = "", string? quoteNo = "")
    {
        // Permission, license, number normalization and the uniqueness check all run before the
        // write connection opens. The uniqueness query uses its own separate connection.
        PermissionService.Demand(PermissionService.Code("Jobs", "Edit"), "save an estimate");
        LicenseService.EnsureWriteAllowed("saving an estimate");
        string no = NormalizeEstimateNumber(estimateNo);
        if (EstimateNumberExists(no, estimateId))
            throw new InvalidOperationException("Estimate " + no + " already exists. Use another Estimate #.");
        // The customer is only checked for blankness here, not for existence in Contacts.
        if (string.IsNullOrWhiteSpace(customer)) throw new InvalidOperationException("Choose a customer before saving the estimate.");
        // A blank id creates a new GUID, so the upsert inserts. Otherwise the given id is updated
        // in place.
        string id = string.IsNullOrWhiteSpace(estimateId) ? Guid.NewGuid().ToString() : estimateId.Trim();
        // Timestamps use local time in the sortable "s" pattern, for example 2024-03-05T14:07:09.
        string now = DateTime.Now.ToString("s", System.Globalization.CultureInfo.InvariantCulture);
        using var cn = Database.Open();
        using var tx = cn.BeginTransaction();
        using (var cmd = cn.CreateCommand())
        {
            cmd.Transaction = tx;
            // On conflict every field except CreatedAt is replaced, so the original creation time
            // survives edits.
            cmd.CommandText = """
INSERT INTO Estimates(Id,EstimateNo,Date,Customer,Project,EstimateType,Status,JobNo,QuoteNo,TotalCost,TotalSell,CreatedAt,UpdatedAt)
VALUES($id,$no,$date,$customer,$project,$type,$status,$job,$quote,$cost,$sell,$now,$now)
ON CONFLICT(Id) DO UPDATE SET EstimateNo=excluded.EstimateNo,Date=excluded.Date,Customer=excluded.Customer,Project=excluded.Project,
EstimateType=excluded.EstimateType,Status=excluded.Status,JobNo=excluded.JobNo,QuoteNo=excluded.QuoteNo,TotalCost=excluded.TotalCost,TotalSell=excluded.TotalSell,UpdatedAt=excluded.UpdatedAt
""";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.Parameters.AddWithValue("$no", no);
            // Only the calendar date is stored, in yyyy-MM-dd form.
            cmd.Parameters.AddWithValue("$date", date.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("$customer", customer.Trim());
            cmd.Parameters.AddWithValue("$project", (project ?? "").Trim());
            cmd.Parameters.AddWithValue("$type", string.IsNullOrWhiteSpace(estimateType) ? "General" : estimateType.Trim());
            cmd.Parameters.AddWithValue("$status", string.IsNullOrWhiteSpace(status) ? "Draft" : status.Trim());
            cmd.Parameters.AddWithValue("$job", (jobNo ?? "").Trim());
            cmd.Parameters.AddWithValue("$quote", (quoteNo ?? "").Trim());
            // Negative totals are stored as 0.
            cmd.Parameters.AddWithValue("$cost", Math.Max(0, totalCost));
            cmd.Parameters.AddWithValue("$sell", Math.Max(0, totalSell));
            cmd.Parameters.AddWithValue("$now", now);
            cmd.ExecuteNonQuery();
        }

        // A simple estimate has one line.
        using (var del = cn.CreateCommand())
        {
            del.Transaction = tx;
            // Existing lines are deleted first, so a re-save replaces any detailed lines with the
            // single simple line.
            del.CommandText = "DELETE FROM EstimateLines WHERE EstimateId=$id";
            del.Parameters.AddWithValue("$id", id);
            del.ExecuteNonQuery();
        }
        using (var line = cn.CreateCommand())
        {
            line.Transaction = tx;
            // The whole cost goes into OtherUnitCost at quantity 1, with zero waste and markup, so
            // the line total equals the clamped total cost.
            line.CommandText = """
INSERT INTO EstimateLines(EstimateId,LineNo,Included,Category,WorkType,ItemName,Description,Quantity,Unit,
MaterialUnitCost,LaborUnitCost,EquipmentUnitCost,SubcontractorUnitCost,OtherUnitCost,WastePercent,MarkupPercent,SovCategory,
MaterialDetailJson,LaborDetailJson,EquipmentDetailJson,LaborBurdenPercent)
VALUES($id,1,1,$category,$type,$item,$description,1,'Estimate',0,0,0,0,$cost,0,0,'Other','','','',0)
""";
            line.Parameters.AddWithValue("$id", id);
            // Category, work type and item name come from the raw estimateType, without the
            // "General" fallback applied to the header.
            line.Parameters.AddWithValue("$category", estimateType.Trim());
            line.Parameters.AddWithValue("$type", estimateType.Trim());
            line.Parameters.AddWithValue("$item", estimateType.Trim() + " Estimate");
            line.Parameters.AddWithValue("$description", (description ?? "").Trim());
            line.Parameters.AddWithValue("$cost", Math.Max(0, totalCost));
            line.ExecuteNonQuery();
        }
        // ADD is logged when no id was passed in, EDIT otherwise. The estimate number, not the id,
        // is the logged key, and the sell total is formatted in the current culture.
        AuditService.Log(cn, tx, string.IsNullOrWhiteSpace(estimateId) ? "ADD" : "EDIT", "Estimate", no,
            $"{estimateType}; {customer.Trim()}; {totalSell:C2}");
        // Advance the ordinary counter in the same write transaction.
        AdvanceEstimateCounter(cn, tx, no);
        tx.Commit();
        return id;
    }

    public static bool HasActiveScheduleOfValues(string jobNo)
    {
        // Counts cost lines whose Active is 1 or null for the trimmed job number.
        return Convert.ToInt64(Database.Scalar("SELECT COUNT(*) FROM JobCostLines WHERE JobNo=$j AND COALESCE(Active,1)=1",
            ("$j", jobNo.Trim())) ?? 0L) > 0L;
    }

    public static double ExistingInvoiceAmount(string jobNo)
    {
        using var cn = Database.Open();
        using var cmd = cn.CreateCommand();
        // Chooses between summing the minor-unit column (dividing by 100.0, so 12345 becomes
        // 123.45) and the older Amount column, depending on what the Invoices table supports.
        bool exact = SalesArMoneyCompatibility.UsesExactMinorUnits(cn, "Invoices", "AmountMinor", null);
        cmd.CommandText = exact
            ? """
SELECT COALESCE(SUM(AmountMinor),0)/100.0 FROM Invoices
WHERE COALESCE(Job,'')=$j AND COALESCE(DocumentType,'Invoice')='Invoice'
AND UPPER(COALESCE(Status,'')) NOT IN ('VOID','VOIDED','CANCELED','CANCELLED')
"""
            : """
SELECT COALESCE(SUM(Amount),0) FROM Invoices
WHERE COALESCE(Job,'')=$j AND COALESCE(DocumentType,'Invoice')='Invoice'
AND UPPER(COALESCE(Status,'')) NOT IN ('VOID','VOIDED','CANCELED','CANCELLED')
""";
        cmd.Parameters.AddWithValue("$j", jobNo.Trim());
        return Convert.ToDouble(cmd.ExecuteScalar() ?? 0d, CultureInfo.InvariantCulture);
    }

    public static double RemainingContractAmount(double contractAmount, double alreadyInvoiced)
    {
        // Both inputs are clamped to zero before subtracting, and the result is floored at zero.
        // For example, 1000 and 250.5 give 749.5, while 1000 and 1200 give 0.
        return Math.Max(0, Math.Round(Math.Max(0, contractAmount) - Math.Max(0, alreadyInvoiced), 2,
            MidpointRounding.AwayFromZero));
    }

    public static double CalculateBillingAmount(double contractAmount, double alreadyInvoiced, string mode, double value = 0)
    {
        double contract = Math.Max(0, contractAmount);
        double remaining = RemainingContractAmount(contract, alreadyInvoiced);
        // "full" bills the remaining balance, "percent" takes a share of the whole contract rather
        // than of the remainder and is not capped, "fixed" uses the value as given, and any other
        // mode gives 0. With a 10000 contract and 4000 invoiced, full gives 6000 and 25 percent
        // gives 2500.
        double amount = (mode ?? "").Trim().ToLowerInvariant() switch
        {
            "full" => remaining,
            "percent" => value > 0 ? contract * value / 100d : 0,
            "fixed" => value,
            _ => 0,
        };
        // A negative fixed value becomes 0, and every result is rounded to cents.
        return Math.Round(Math.Max(0, amount), 2, MidpointRounding.AwayFromZero);
    }
}
