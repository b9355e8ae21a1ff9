/*
 * Each Read method opens its own connection through Data.Database.Open, runs one parameterized
 * SQLite query and maps each row by column position into a record type from the LAN transport
 * models. The reader, command and connection are disposed when the method returns. AddSearch binds
 * the $q, $like and $limit parameters that every query text uses. COALESCE in the SELECT lists
 * turns NULLs in the wrapped columns into defaults, so the typed reader calls on those columns do
 * not meet a database NULL. Money columns are stored as minor units and converted with
 * MoneyMath.FromMinor.
 */
using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Services;

/// <summary>
/// Read side of desktop LAN mode: the Primary Host answers client list requests (vendors, products
/// and services, jobs, open A/R and A/P) from its own company database. Each list is capped at 250
/// rows and filtered by an optional search text.
/// </summary>
internal static class LanDataRoutingService
{
    /// <summary>
    /// Bound as $limit in every query, so each call returns at most this many rows with no paging.
    /// A/R and A/P apply the limit after dropping settled documents.
    /// </summary>
    private const int RowLimit = 250;

    /// <summary>
    /// Null reads as empty and surrounding spaces are dropped, so client and host filter the same way.
    /// </summary>
    public static string NormalizeSearch(string? search) => (search ?? "").Trim();

    public static IReadOnlyList<LanDesktopVendorRecord> ReadVendors(string? search)
    {
        using var connection = Data.Database.Open();
        using var command = connection.CreateCommand();
        // When $q is empty the search clause is true and every vendor row is eligible. Otherwise
        // each LIKE is a substring match, because $like wraps the text in %. Contacts typed Both
        // are listed as vendors too. A NULL Active counts as active, and active rows sort before
        // inactive ones.
        command.CommandText = @"SELECT Id,Name,COALESCE(Contact,''),COALESCE(Phone,''),COALESCE(Email,''),COALESCE(City,''),COALESCE(State,''),COALESCE(Terms,''),COALESCE(Active,1)
FROM Contacts
WHERE Type IN ('Vendor','Both')
  AND ($q='' OR Name LIKE $like OR COALESCE(Contact,'') LIKE $like OR COALESCE(Phone,'') LIKE $like OR COALESCE(Email,'') LIKE $like)
ORDER BY COALESCE(Active,1) DESC,Name COLLATE NOCASE
LIMIT $limit";
        AddSearch(command, search);
        using var reader = command.ExecuteReader();
        var rows = new List<LanDesktopVendorRecord>();
        while (reader.Read())
        {
            // Fields are read by position, so the SELECT column order must match these indexes.
            // IsActive is true only for a stored 1; for example, a stored 2 reads as inactive.
            rows.Add(new LanDesktopVendorRecord
            {
                RecordId = reader.GetString(0),
                DisplayName = reader.GetString(1),
                ContactName = reader.GetString(2),
                Phone = reader.GetString(3),
                Email = reader.GetString(4),
                City = reader.GetString(5),
                State = reader.GetString(6),
                Terms = reader.GetString(7),
                IsActive = reader.GetInt32(8) == 1
            });
        }
        return rows;
    }

    public static IReadOnlyList<LanDesktopServiceItemRecord> ReadProductsServices(string? search)
    {
        using var connection = Data.Database.Open();
        using var command = connection.CreateCommand();
        // A NULL ItemType reads as Service, NULL Taxable and TrackInventory read as 0 (false), and
        // a NULL RateMinor or QtyOnHand reads as 0.
        command.CommandText = @"SELECT Id,Code,Name,COALESCE(ItemType,'Service'),COALESCE(Unit,''),COALESCE(RateMinor,0),COALESCE(Description,''),
COALESCE(Taxable,0),COALESCE(TrackInventory,0),COALESCE(QtyOnHand,0),COALESCE(Active,1)
FROM ServiceItems
WHERE ($q='' OR Code LIKE $like OR Name LIKE $like OR COALESCE(Description,'') LIKE $like)
ORDER BY COALESCE(Active,1) DESC,Name COLLATE NOCASE
LIMIT $limit";
        AddSearch(command, search);
        using var reader = command.ExecuteReader();
        var rows = new List<LanDesktopServiceItemRecord>();
        while (reader.Read())
        {
            // Rate comes from RateMinor through MoneyMath.FromMinor, while QtyOnHand stays a
            // double.
            rows.Add(new LanDesktopServiceItemRecord
            {
                RecordId = reader.GetString(0),
                Code = reader.GetString(1),
                Name = reader.GetString(2),
                ItemType = reader.GetString(3),
                Unit = reader.GetString(4),
                Rate = MoneyMath.FromMinor(reader.GetInt64(5)),
                Description = reader.GetString(6),
                Taxable = reader.GetInt32(7) == 1,
                TrackInventory = reader.GetInt32(8) == 1,
                QtyOnHand = reader.GetDouble(9),
                IsActive = reader.GetInt32(10) == 1
            });
        }
        return rows;
    }

    public static IReadOnlyList<LanDesktopJobRecord> ReadJobs(string? search)
    {
        using var connection = Data.Database.Open();
        using var command = connection.CreateCommand();
        // NULLIF turns an empty FinishDate into NULL, so both empty and missing finish dates fall
        // back to Date. The search tests COALESCE(Status,''), not the 'Open' default shown in the
        // output, so searching Open skips rows whose Status is NULL. Newest jobs come first, and
        // JobNo descending breaks ties.
        command.CommandText = @"SELECT Id,JobNo,COALESCE(Customer,''),Date,COALESCE(NULLIF(FinishDate,''),Date),COALESCE(PO,''),COALESCE(Status,'Open'),COALESCE(ContractAmountMinor,0)
FROM Jobs
WHERE ($q='' OR JobNo LIKE $like OR COALESCE(Customer,'') LIKE $like OR COALESCE(PO,'') LIKE $like OR COALESCE(Status,'') LIKE $like)
ORDER BY date(Date) DESC,JobNo DESC
LIMIT $limit";
        AddSearch(command, search);
        using var reader = command.ExecuteReader();
        var rows = new List<LanDesktopJobRecord>();
        while (reader.Read())
        {
            rows.Add(new LanDesktopJobRecord
            {
                RecordId = reader.GetString(0),
                JobNo = reader.GetString(1),
                CustomerName = reader.GetString(2),
                Date = reader.GetString(3),
                FinishDate = reader.GetString(4),
                PO = reader.GetString(5),
                Status = reader.GetString(6),
                ContractAmount = MoneyMath.FromMinor(reader.GetInt64(7))
            });
        }
        return rows;
    }

    /// <summary>
    /// Posted invoices (not void or reversed) whose applied payments leave a balance, oldest due
    /// date first.
    /// </summary>
    public static IReadOnlyList<LanDesktopArWorkItem> ReadArWorkQueue(string? search)
    {
        using var connection = Data.Database.Open();
        using var command = connection.CreateCommand();
        // PaidMinor is an alias, which the inner WHERE cannot use, so the balance test sits in the
        // outer query. DocumentType NULL or empty counts as Invoice, and a non-empty PostedEntryId
        // marks the invoice as posted. For example, 10000 billed with 10000 applied is dropped,
        // and 12000 applied gives a negative balance and is dropped too.
        command.CommandText = @"SELECT Id,InvoiceNo,Customer,Job,Date,DueDate,AmountMinor,PaidMinor FROM (
    SELECT i.Id AS Id,i.InvoiceNo AS InvoiceNo,COALESCE(i.Customer,'') AS Customer,COALESCE(i.Job,'') AS Job,i.Date AS Date,
           COALESCE(NULLIF(i.DueDate,''),i.Date) AS DueDate,COALESCE(i.AmountMinor,0) AS AmountMinor,
           COALESCE((SELECT SUM(pa.AmountMinor) FROM PaymentApplications pa WHERE pa.InvoiceId=i.Id),0) AS PaidMinor
    FROM Invoices i
    WHERE COALESCE(NULLIF(i.DocumentType,''),'Invoice')='Invoice'
      AND COALESCE(i.PostedEntryId,'')<>'' AND COALESCE(i.Status,'') NOT IN ('Void','Reversed')
      AND ($q='' OR i.InvoiceNo LIKE $like OR COALESCE(i.Customer,'') LIKE $like OR COALESCE(i.Job,'') LIKE $like)
) x
WHERE AmountMinor-PaidMinor > 0
ORDER BY date(DueDate),Customer COLLATE NOCASE,InvoiceNo
LIMIT $limit";
        AddSearch(command, search);
        using var reader = command.ExecuteReader();
        var rows = new List<LanDesktopArWorkItem>();
        while (reader.Read())
        {
            // Balance is recomputed here from the same two columns. For example, AmountMinor 15000
            // and PaidMinor 4000 give a Balance of FromMinor(11000).
            var amountMinor = reader.GetInt64(6);
            var paidMinor = reader.GetInt64(7);
            rows.Add(new LanDesktopArWorkItem
            {
                RecordId = reader.GetString(0),
                InvoiceNo = reader.GetString(1),
                CustomerName = reader.GetString(2),
                JobNo = reader.GetString(3),
                Date = reader.GetString(4),
                DueDate = reader.GetString(5),
                Amount = MoneyMath.FromMinor(amountMinor),
                Paid = MoneyMath.FromMinor(paidMinor),
                Balance = MoneyMath.FromMinor(amountMinor - paidMinor)
            });
        }
        return rows;
    }

    /// <summary>
    /// Posted vendor bills (not void, reversed or corrected) whose posted payments leave a balance,
    /// oldest due date first.
    /// </summary>
    public static IReadOnlyList<LanDesktopApWorkItem> ReadApWorkQueue(string? search)
    {
        using var connection = Data.Database.Open();
        using var command = connection.CreateCommand();
        // This differs from A/R in two ways. An application reduces the balance only when its
        // payment is Posted, and a NULL payment status counts as Posted. The status filter also
        // excludes Voided and Corrected. BillNo is coalesced to empty, so bills without a number
        // still sort and search.
        command.CommandText = @"SELECT Id,BillNo,Vendor,Job,Date,DueDate,AmountMinor,PaidMinor FROM (
    SELECT b.Id AS Id,COALESCE(b.BillNo,'') AS BillNo,COALESCE(b.Vendor,'') AS Vendor,COALESCE(b.Job,'') AS Job,b.Date AS Date,
           COALESCE(NULLIF(b.DueDate,''),b.Date) AS DueDate,COALESCE(b.AmountMinor,0) AS AmountMinor,
           COALESCE((SELECT SUM(a.AmountMinor) FROM VendorPaymentApplications a JOIN VendorPayments p ON p.Id=a.PaymentId WHERE a.BillId=b.Id AND COALESCE(p.Status,'Posted')='Posted'),0) AS PaidMinor
    FROM VendorBills b
    WHERE COALESCE(b.PostedEntryId,'')<>'' AND COALESCE(b.Status,'') NOT IN ('Void','Reversed','Voided','Corrected')
      AND ($q='' OR COALESCE(b.BillNo,'') LIKE $like OR COALESCE(b.Vendor,'') LIKE $like OR COALESCE(b.Job,'') LIKE $like)
) x
WHERE AmountMinor-PaidMinor > 0
ORDER BY date(DueDate),Vendor COLLATE NOCASE,BillNo
LIMIT $limit";
        AddSearch(command, search);
        using var reader = command.ExecuteReader();
        var rows = new List<LanDesktopApWorkItem>();
        while (reader.Read())
        {
            // The amounts are read as minor units and the balance is derived as in the A/R queue,
            // so Amount minus Paid equals Balance exactly.
            var amountMinor = reader.GetInt64(6);
            var paidMinor = reader.GetInt64(7);
            rows.Add(new LanDesktopApWorkItem
            {
                RecordId = reader.GetString(0),
                BillNo = reader.GetString(1),
                VendorName = reader.GetString(2),
                JobNo = reader.GetString(3),
                Date = reader.GetString(4),
                DueDate = reader.GetString(5),
                Amount = MoneyMath.FromMinor(amountMinor),
                Paid = MoneyMath.FromMinor(paidMinor),
                Balance = MoneyMath.FromMinor(amountMinor - paidMinor)
            });
        }
        return rows;
    }

    /// <summary>
    /// Search text is normalized once and then used for both parameters. For example, "  acme "
    /// binds $q = "acme" and $like = "%acme%", while null or blank text binds $q = "" and $like =
    /// "%%", which turns the search off.
    /// </summary>
    private static void AddSearch(SqliteCommand command, string? search)
    {
        var q = NormalizeSearch(search);
        command.Parameters.AddWithValue("$q", q);
        command.Parameters.AddWithValue("$like", "%" + q + "%");
        command.Parameters.AddWithValue("$limit", RowLimit);
    }
}
