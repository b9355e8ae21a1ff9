global using ViewReadReader = Microsoft.Data.Sqlite.SqliteDataReader;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;

namespace IxvoLor.App.Services;

/// <summary>
/// A read command on its own connection to the active company's database; disposing the command
/// closes the connection.
/// </summary>
public sealed class ViewReadQuery : SqliteCommand
{
    internal ViewReadQuery(string sql) : base(sql, Database.Open()) { }

    protected override void Dispose(bool disposing)
    {
        var connection = Connection;
        base.Dispose(disposing);
        if (disposing) connection?.Dispose();
    }
}

/// <summary>
/// Runs the screens' saved read queries (ViewReadQueryCatalog) and the few whose text depends on
/// the caller's view, against the active company's database.
/// </summary>
public static class ViewReadQueryService
{
    const string CustomerBalance = "COALESCE((SELECT SUM(i.AmountMinor-COALESCE((SELECT SUM(pa.AmountMinor) FROM PaymentApplications pa WHERE pa.InvoiceId=i.Id),0)) FROM Invoices i WHERE i.Customer=c.Name AND COALESCE(NULLIF(i.DocumentType,''),'Invoice')='Invoice' AND COALESCE(i.PostedEntryId,'')<>'' AND COALESCE(i.Status,'') NOT IN ('Void','Reversed')),0)/100.0";
    const string VendorPaid = "COALESCE((SELECT SUM(a.AmountMinor) FROM VendorPaymentApplications a JOIN VendorPayments p ON p.Id=a.PaymentId WHERE a.BillId=b.Id AND COALESCE(p.Status,'Posted')='Posted'),0)";
    const string VendorBalance = "COALESCE((SELECT SUM(b.AmountMinor-" + VendorPaid + ") FROM VendorBills b WHERE b.Vendor=c.Name AND COALESCE(b.PostedEntryId,'')<>'' AND COALESCE(b.Status,'') NOT IN ('Void','Reversed','Voided','Corrected')),0)/100.0";

    public static ViewReadQuery Create(string key) => new(ViewReadQueryCatalog.Get(key));

    /// <summary>First column of the first row, or null when there is no row or the value is NULL.</summary>
    public static object? Scalar(string key, params (string Name, object? Value)[] args)
    {
        using var query = Create(key);
        foreach (var (name, value) in args) query.Parameters.AddWithValue(name, value ?? DBNull.Value);
        var result = query.ExecuteScalar();
        return result is DBNull ? null : result;
    }

    /// <summary>Customers or vendors (Type Both in either) matching $q, with their open balance.</summary>
    public static ViewReadQuery CreateContactCenterContacts(bool vendors) => new(
        "SELECT c.Id,c.Name,COALESCE(c.Contact,''),COALESCE(c.Phone,''),COALESCE(c.Email,''),COALESCE(c.Terms,''),COALESCE(c.Address1,''),COALESCE(c.City,''),COALESCE(c.State,''),COALESCE(c.Zip,''),"
        + (vendors ? VendorBalance : CustomerBalance) +
        " FROM Contacts c WHERE COALESCE(c.Active,1)=1 AND c.Type IN (" + (vendors ? "'Vendor'" : "'Customer'") + ",'Both')" +
        " AND (c.Name LIKE $q OR COALESCE(c.Contact,'') LIKE $q OR COALESCE(c.Email,'') LIKE $q OR COALESCE(c.Phone,'') LIKE $q) ORDER BY c.Name COLLATE NOCASE");

    /// <summary>Invoices and payments of customer $n, or bills and payments of vendor $n, newest first.</summary>
    public static ViewReadQuery CreateContactCenterTransactions(bool vendors) => new(vendors
        ? "SELECT b.Id,'Bill',COALESCE(b.BillNo,''),b.Date,COALESCE(b.Job,''),b.AmountMinor/100.0,(b.AmountMinor-" + VendorPaid + ")/100.0,COALESCE(b.Status,'') FROM VendorBills b WHERE b.Vendor=$n" +
          " UNION ALL SELECT p.Id,'Payment',p.PaymentNo,p.Date,'',p.AmountMinor/100.0,0,COALESCE(p.Status,'') FROM VendorPayments p WHERE p.Vendor=$n ORDER BY 4 DESC"
        : "SELECT i.Id,'Invoice',i.InvoiceNo,i.Date,COALESCE(i.Job,''),i.AmountMinor/100.0,CASE WHEN COALESCE(i.Status,'') IN ('Void','Reversed') THEN 0 ELSE (i.AmountMinor-COALESCE((SELECT SUM(pa.AmountMinor) FROM PaymentApplications pa WHERE pa.InvoiceId=i.Id),0))/100.0 END,COALESCE(i.Status,'') FROM Invoices i WHERE i.Customer=$n AND COALESCE(NULLIF(i.DocumentType,''),'Invoice')='Invoice'" +
          " UNION ALL SELECT p.Id,'Payment',p.ReceiptNo,p.Date,'',p.CashReceivedMinor/100.0,0,COALESCE(p.Status,'') FROM CustomerPayments p WHERE p.Customer=$n ORDER BY 4 DESC");

    /// <summary>Jobs of customer $n, or the jobs vendor $n billed or was paid for.</summary>
    public static ViewReadQuery CreateContactCenterJobs(bool vendors) => new(
        "SELECT j.JobNo,j.Date,COALESCE(j.Status,''),TRIM(COALESCE(j.Customer,'')||' '||COALESCE(j.PO,'')) FROM Jobs j WHERE " +
        (vendors ? "j.JobNo IN (SELECT b.Job FROM VendorBills b WHERE b.Vendor=$n UNION SELECT e.JobNo FROM JobExpenses e WHERE e.PaidTo=$n)" : "j.Customer=$n") +
        " ORDER BY date(j.Date) DESC,j.JobNo DESC");

    /// <summary>Year-to-date total from $start of the accounts whose type is one of $t0..$t(n-1).</summary>
    public static ViewReadQuery CreateDashboardTypeSum(bool creditNormal, int typeCount) => new(
        "SELECT COALESCE(SUM(" + (creditNormal ? "l.CreditMinor-l.DebitMinor" : "l.DebitMinor-l.CreditMinor") + "),0)/100.0 FROM JournalLines l JOIN JournalEntries e ON e.Id=l.EntryId JOIN Accounts a ON a.Number=l.GL" +
        " WHERE e.Status IN ('Posted','Reversed') AND date(e.Date)>=date($start) AND a.Type IN (" +
        string.Join(",", Enumerable.Range(0, Math.Max(typeCount, 1)).Select(i => typeCount == 0 ? "NULL" : "$t" + i)) + ")");

    /// <summary>Contacts matching $q, limited to the kinds the user may open: name, type, contact, phone, e-mail.</summary>
    public static ViewReadQuery CreateGlobalContactSearch(bool contactsAllowed, bool customersAllowed, bool vendorsAllowed)
    {
        var types = new List<string>();
        if (contactsAllowed || customersAllowed) types.Add("'Customer'");
        if (contactsAllowed || vendorsAllowed) types.Add("'Vendor'");
        types.Add("'Both'");
        return new ViewReadQuery(
            "SELECT Name,Type,COALESCE(Contact,''),COALESCE(Phone,''),COALESCE(Email,'') FROM Contacts WHERE Type IN (" + string.Join(",", types) + ")" +
            " AND (Name LIKE $q OR COALESCE(Contact,'') LIKE $q OR COALESCE(Phone,'') LIKE $q OR COALESCE(Email,'') LIKE $q) ORDER BY Name COLLATE NOCASE LIMIT 50");
    }
}
