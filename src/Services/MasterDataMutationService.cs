/*
 * Saves and deletes master records (contacts, products and services, GL accounts, banking
 * registers, budgets, vendor 1099 settings, fixed assets and debts) in SQLite. Each public method
 * runs the PermissionService and LicenseService checks first, then opens its own connection and
 * transaction. Inside that transaction it validates, writes, adds an audit row through
 * AuditService and commits last, so an exception before the commit leaves nothing saved. Contact
 * saves share SaveContactCore with a LAN entry point that takes the caller's connection and
 * transaction. A new product with tracked stock also gets an opening journal entry built with
 * InsertJournalLine.
 */
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;


namespace IxvoLor.App.Services;

public static class MasterDataMutationService
{
    /// <summary>
    /// Picks the Create or Edit permission from whether an Id was sent, and checks permission and
    /// license before opening any connection. The core write and its audit row share one
    /// transaction, so they are saved together or not at all. permissionArea lets a caller check an
    /// area other than "Contacts".
    /// </summary>
    public static string SaveContact(ContactSaveRequest request, string permissionArea = "Contacts")
    {
        bool isNew = string.IsNullOrWhiteSpace(request.Id);
        PermissionService.Demand(PermissionService.Code(permissionArea, isNew ? "Create" : "Edit"), "save a customer or vendor");
        LicenseService.EnsureWriteAllowed("saving a contact");
        // The connection and transaction are disposed on exit; if anything throws before
        // tx.Commit, the uncommitted transaction is rolled back.
        using var c = Database.Open(); using var tx = c.BeginTransaction();
        string id = SaveContactCore(c, tx, request);
        AuditService.Log(c, tx, isNew ? "ADD" : "EDIT", "Contact", id, (request.Name ?? "").Trim());
        tx.Commit();
        return id;
    }

    /// <summary>
    /// Takes the caller's connection and transaction and never commits; the caller decides when the
    /// contact and its audit row become permanent. No PermissionService demand is made here, only
    /// the license check, and the audit identity comes from the parameters instead of the current
    /// session.
    /// </summary>
    internal static string SaveContactFromAuthorizedDesktopLan(
        SqliteConnection c,
        SqliteTransaction tx,
        ContactSaveRequest request,
        string auditUsername,
        string auditUserId,
        string auditComputer,
        string auditDetails)
    {
        LicenseService.EnsureWriteAllowed("saving a contact from a licensed LAN desktop");
        bool isNew = string.IsNullOrWhiteSpace(request.Id);
        string id = SaveContactCore(c, tx, request);
        // Joins the trimmed name and the extra details, then strips edge spaces and pipes. For
        // example "Acme" and "via LAN" give "Acme | via LAN", and "Acme" with empty details gives
        // "Acme".
        string details = ((request.Name ?? "").Trim() + " | " + auditDetails).Trim(' ', '|');
        AuditService.LogAs(
            c, tx, isNew ? "ADD" : "EDIT", "Contact", id,
            auditUsername, auditUserId, auditComputer, details);
        return id;
    }

    /// <summary>
    /// Holds the validation and the upsert shared by both contact entry points; it makes no
    /// permission or license checks of its own. Returns the saved Id, which is new for an insert
    /// and the trimmed request Id for an edit.
    /// </summary>
    private static string SaveContactCore(SqliteConnection c, SqliteTransaction tx, ContactSaveRequest request)
    {
        bool isNew = string.IsNullOrWhiteSpace(request.Id);
        string name = (request.Name ?? "").Trim();
        // A name that is empty or only whitespace is rejected before any write.
        if (name.Length == 0)
            throw new InvalidOperationException("Name is required.");
        string id = isNew ? Guid.NewGuid().ToString() : request.Id.Trim();
        string phone = PhoneFormatService.FormatUs(request.Phone ?? "");
        // The name-change rule is checked only for an existing Id; a new contact has no prior name
        // to compare.
        if (!isNew)
            MasterRecordIdentityService.EnsureContactNameChangeAllowed(c, tx, id, name);
        using var cmd = c.CreateCommand(); cmd.Transaction = tx;
        // Upsert keyed on Id. On insert, the discount fields and QuickPayFlat start at 0 and
        // Active at 1. The UPDATE branch leaves those columns untouched, so an edit keeps their
        // stored values.
        cmd.CommandText = @"INSERT INTO Contacts(Id,Name,Type,Contact,Phone,Email,Terms,DiscountPercent,DiscountDays,QuickPayEnabled,QuickPayPercent,QuickPayFlat,Address1,City,State,Zip,Active)
VALUES($id,$n,$t,$contact,$phone,$email,$terms,0,0,$qe,$qp,0,$a,$city,$state,$zip,1)
ON CONFLICT(Id) DO UPDATE SET Name=excluded.Name,Type=excluded.Type,Contact=excluded.Contact,Phone=excluded.Phone,Email=excluded.Email,Terms=excluded.Terms,
QuickPayEnabled=excluded.QuickPayEnabled,QuickPayPercent=excluded.QuickPayPercent,Address1=excluded.Address1,City=excluded.City,State=excluded.State,Zip=excluded.Zip";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$n", name);
        // A missing Type is stored as "Customer".
        cmd.Parameters.AddWithValue("$t", (request.Type ?? "Customer").Trim());
        cmd.Parameters.AddWithValue("$contact", (request.Contact ?? "").Trim());
        cmd.Parameters.AddWithValue("$phone", phone);
        cmd.Parameters.AddWithValue("$email", (request.Email ?? "").Trim());
        // Blank or missing terms become "Net 30"; other values are trimmed.
        cmd.Parameters.AddWithValue("$terms", string.IsNullOrWhiteSpace(request.Terms) ? "Net 30" : request.Terms.Trim());
        // Stores 1 unless QuickPayEnabled is exactly false.
        cmd.Parameters.AddWithValue("$qe", request.QuickPayEnabled != false ? 1 : 0);
        cmd.Parameters.AddWithValue("$qp", request.QuickPayPercent);
        cmd.Parameters.AddWithValue("$a", (request.Address1 ?? "").Trim());
        cmd.Parameters.AddWithValue("$city", (request.City ?? "").Trim());
        cmd.Parameters.AddWithValue("$state", (request.State ?? "").Trim());
        cmd.Parameters.AddWithValue("$zip", (request.Zip ?? "").Trim());
        // An upsert reports one changed row for both the insert and the update path, so any other
        // count is treated as a failed save.
        if (cmd.ExecuteNonQuery() != 1)
            throw new InvalidOperationException("The contact was not saved exactly once.");
        return id;
    }

    /// <summary>
    /// Validates the code and name, blocks duplicate codes and tracking changes that would strand
    /// stock, and upserts the item. A new tracked item with positive opening value also gets a
    /// balanced journal entry, and everything commits in one transaction.
    /// </summary>
    public static string SaveServiceItem(ServiceItemSaveRequest request)
    {
        bool isNew = string.IsNullOrWhiteSpace(request.Id);
        PermissionService.Demand(PermissionService.Code("Products", isNew ? "Create" : "Edit"), "save a product or service");
        LicenseService.EnsureWriteAllowed("saving a product or service");
        // The code is stored upper-cased, so "ab-1" is saved as "AB-1".
        string code = (request.Code ?? "").Trim().ToUpperInvariant();
        string name = (request.Name ?? "").Trim();
        if (code.Length == 0 || name.Length == 0)
            throw new InvalidOperationException("Product / Service ID and Product / Service Name are required.");
        string id = isNew ? Guid.NewGuid().ToString() : request.Id.Trim();
        // Stock is tracked when ItemType is exactly "Inventory" or when the TrackInventory flag is
        // set, so either one is enough.
        bool track = request.ItemType == "Inventory" || request.TrackInventory;
        using var c = Database.Open();
        using var tx = c.BeginTransaction();
        if (!isNew)
            MasterRecordIdentityService.EnsureServiceItemCodeChangeAllowed(c, tx, id, code);
        // The case-insensitive code check excludes the item's own row. For a new item the Id is a
        // fresh Guid, so every existing row with the same code counts.
        using (var check = c.CreateCommand()) { check.Transaction = tx; check.CommandText = "SELECT COUNT(*) FROM ServiceItems WHERE upper(Code)=upper($code) AND Id<>$id"; check.Parameters.AddWithValue("$code", code); check.Parameters.AddWithValue("$id", id); if (Convert.ToInt32(check.ExecuteScalar() ?? 0) > 0) throw new InvalidOperationException("Product / Service ID already exists. Enter a different ID."); }
        // Checks the revenue account inside the same transaction before any item row is written.
        SalesRevenueAccountService.EnsurePostable(c, tx, request.RevenueGL, "Product / Service " + code);
        double qty = request.QtyOnHand;
        // For an edit, the request's QtyOnHand is ignored and the stored quantity is reloaded, so
        // this screen never changes stock on an existing item.
        if (!isNew)
        {
            using var old = c.CreateCommand(); old.Transaction = tx;
            old.CommandText = "SELECT COALESCE(QtyOnHand,0) FROM ServiceItems WHERE Id=$id";
            old.Parameters.AddWithValue("$id", id);
            qty = Convert.ToDouble(old.ExecuteScalar() ?? 0.0);
            // Turning tracking off is refused while stock remains, using a 0.000001 tolerance for
            // floating-point residue. Once stock is zero, qty is forced to 0.
            if (!track && Math.Abs(qty) > 0.000001)
                throw new InvalidOperationException("Quantity on hand must be zero before inventory tracking can be turned off. Use Inventory Adjustments first.");
            if (!track) qty = 0;
        }
        // Opening value exists only for a new tracked item and is rounded to cents away from zero.
        // For example, qty 2.5 at cost 1.25 gives 3.125, which rounds to 3.13.
        double openingValue = isNew && track ? Math.Round(qty * request.Cost, 2, MidpointRounding.AwayFromZero) : 0;
        using (var cmd = c.CreateCommand())
        { cmd.Transaction = tx; cmd.CommandText = @"INSERT INTO ServiceItems(Id,Code,Name,Unit,Rate,RevenueGL,Description,Active,ItemType,TrackInventory,Cost,InventoryGL,CogsGL,QtyOnHand,ReorderPoint,Taxable)
VALUES($id,$code,$name,$unit,$rate,$rev,$desc,1,$type,$track,$cost,$inv,$cogs,$qty,$reorder,$tax)
ON CONFLICT(Id) DO UPDATE SET Code=excluded.Code,Name=excluded.Name,Unit=excluded.Unit,Rate=excluded.Rate,RevenueGL=excluded.RevenueGL,
Description=excluded.Description,ItemType=excluded.ItemType,TrackInventory=excluded.TrackInventory,Cost=excluded.Cost,
InventoryGL=excluded.InventoryGL,CogsGL=excluded.CogsGL,QtyOnHand=excluded.QtyOnHand,ReorderPoint=excluded.ReorderPoint,Taxable=excluded.Taxable";
          // Non-tracked items store zero quantity and zero reorder point; Taxable is 1 unless it
          // is exactly false; a blank Unit becomes "Each".
          cmd.Parameters.AddWithValue("$id", id); cmd.Parameters.AddWithValue("$code", code); cmd.Parameters.AddWithValue("$name", name); cmd.Parameters.AddWithValue("$unit", string.IsNullOrWhiteSpace(request.Unit) ? "Each" : request.Unit.Trim()); cmd.Parameters.AddWithValue("$rate", request.Rate); cmd.Parameters.AddWithValue("$rev", request.RevenueGL); cmd.Parameters.AddWithValue("$desc", (request.Description ?? "").Trim()); cmd.Parameters.AddWithValue("$type", request.ItemType); cmd.Parameters.AddWithValue("$track", track ? 1 : 0); cmd.Parameters.AddWithValue("$cost", request.Cost); cmd.Parameters.AddWithValue("$inv", request.InventoryGL); cmd.Parameters.AddWithValue("$cogs", request.CogsGL); cmd.Parameters.AddWithValue("$qty", track ? qty : 0); cmd.Parameters.AddWithValue("$reorder", track ? request.ReorderPoint : 0); cmd.Parameters.AddWithValue("$tax", request.Taxable != false ? 1 : 0);
          if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("The product or service was not saved exactly once."); }
        // The 0.004 threshold means only a rounded value of at least one cent posts an entry; zero
        // or negative opening values post nothing.
        if (openingValue > 0.004)
        {
            // The opening entry is dated today, so today's accounting period must pass the open
            // check before anything is posted.
            AccountingPeriodService.EnsureOpen(c, tx, DateTime.Today, "recording opening inventory");
            // The entry's SourceId is the item Id and its Ref is the code plus "-OPEN", which ties
            // the posting back to this item.
            string jeId = Guid.NewGuid().ToString(); string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            using (var je = c.CreateCommand()) { je.Transaction = tx; je.CommandText = @"INSERT INTO JournalEntries(Id,Date,Ref,Payee,Memo,Source,SourceId,CreatedAt)
VALUES($id,$date,$ref,'',$memo,'Opening Inventory',$source,$created)"; je.Parameters.AddWithValue("$id", jeId); je.Parameters.AddWithValue("$date", DateTime.Today.ToString("yyyy-MM-dd")); je.Parameters.AddWithValue("$ref", code + "-OPEN"); je.Parameters.AddWithValue("$memo", $"Opening inventory: {qty:N2} {request.Unit} @ {request.Cost:C2}"); je.Parameters.AddWithValue("$source", id); je.Parameters.AddWithValue("$created", now); je.ExecuteNonQuery(); }
            // Two lines of equal amount keep the entry balanced: a debit to the item's InventoryGL
            // and a credit to account 3090.
            InsertJournalLine(c, tx, jeId, 1, request.InventoryGL, openingValue, 0);
            InsertJournalLine(c, tx, jeId, 2, "3090", 0, openingValue);
        }
        // The audit row is keyed by the item code rather than the Id, and reports the quantity
        // actually stored.
        AuditService.Log(c, tx, isNew ? "ADD" : "EDIT", "Product / Service", code, $"{name}; {request.ItemType}; inventory={track}; qty={qty:N2}; cost={request.Cost:C2}");
        tx.Commit(); return id;
    }

    /// <summary>
    /// ExistingNumber tells an edit from an add. A number can never be renamed, so an edit only
    /// changes Name and Type.
    /// </summary>
    public static void SaveGlAccount(GlAccountSaveRequest request)
    {
        PermissionService.Demand(PermissionService.Code("COA", "Edit"), "edit the Chart of Accounts");
        LicenseService.EnsureWriteAllowed("editing the Chart of Accounts");
        string number = (request.Number ?? "").Trim();
        string name = (request.Name ?? "").Trim();
        if (number.Length == 0 || name.Length == 0) throw new InvalidOperationException("GL # and Account Name are required.");
        // The ordinal comparison is case-sensitive, so any difference between the stored and the
        // entered number blocks the save.
        if (!string.IsNullOrWhiteSpace(request.ExistingNumber) && !string.Equals(request.ExistingNumber, number, StringComparison.Ordinal))
            throw new InvalidOperationException("Changing an existing GL number is intentionally blocked. Create a new account and reclassify activity instead.");
        using var c = Database.Open(); using var tx = c.BeginTransaction();
        // A new account may not take a number already in use; ON CONFLICT then only serves edits.
        if (string.IsNullOrWhiteSpace(request.ExistingNumber))
            using (var dupe = c.CreateCommand()) { dupe.Transaction = tx; dupe.CommandText = "SELECT COUNT(*) FROM Accounts WHERE Number=$n"; dupe.Parameters.AddWithValue("$n", number); if (Convert.ToInt32(dupe.ExecuteScalar() ?? 0) > 0) throw new InvalidOperationException("GL # " + number + " already exists. Enter a different GL #."); }
        // On conflict only Name and Type change; Active is set only on insert, so editing an
        // inactive account does not reactivate it.
        using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "INSERT INTO Accounts(Number,Name,Type,Active) VALUES($n,$name,$t,1) ON CONFLICT(Number) DO UPDATE SET Name=excluded.Name,Type=excluded.Type"; cmd.Parameters.AddWithValue("$n", number); cmd.Parameters.AddWithValue("$name", name); cmd.Parameters.AddWithValue("$t", request.Type); if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("The GL account was not saved exactly once."); }
        AuditService.Log(c, tx, string.IsNullOrWhiteSpace(request.ExistingNumber) ? "ADD" : "EDIT", "GL Account", number, name);
        tx.Commit();
    }

    /// <summary>
    /// Deletes a GL account only when it is not in the caller's protected list and no journal line
    /// refers to it. The name is used only for the audit text.
    /// </summary>
    public static void DeleteUnusedGlAccount(string number, string name, IReadOnlyCollection<string> protectedAccounts)
    {
        PermissionService.Demand(PermissionService.Code("COA", "Adjust"), "delete an unused GL account");
        LicenseService.EnsureWriteAllowed("deleting an unused GL account");
        number = (number ?? "").Trim();
        // The protected list is matched case-insensitively against the trimmed number.
        if (protectedAccounts.Contains(number, StringComparer.OrdinalIgnoreCase)) throw new InvalidOperationException("This is a protected system posting GL and cannot be deleted.");
        using var c = Database.Open(); using var tx = c.BeginTransaction();
        // Usage is judged only by JournalLines rows for this GL, counted inside the same
        // transaction as the delete.
        using (var used = c.CreateCommand()) { used.Transaction = tx; used.CommandText = "SELECT COUNT(*) FROM JournalLines WHERE GL=$g"; used.Parameters.AddWithValue("$g", number); if (Convert.ToInt32(used.ExecuteScalar() ?? 0) > 0) throw new InvalidOperationException("This GL has accounting activity and cannot be deleted."); }
        // Zero deleted rows means the number does not exist, so a missing account is reported
        // instead of being silently ignored.
        using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "DELETE FROM Accounts WHERE Number=$n"; cmd.Parameters.AddWithValue("$n", number); if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("The GL account changed before it could be deleted."); }
        AuditService.Log(c, tx, "DELETE", "GL Account", number, name ?? "");
        tx.Commit();
    }

    /// <summary>
    /// Creates or reactivates a banking register for a GL. Kind must match the GL's type: Credit
    /// Card needs a Liability GL, while Checking and Savings need an Asset GL.
    /// </summary>
    public static void SaveFinancialAccount(FinancialAccountSaveRequest request)
    {
        PermissionService.Demand(PermissionService.Code("Banking", "Adjust"), "manage financial accounts");
        LicenseService.EnsureWriteAllowed("managing financial accounts");
        // The kind match is exact and case-sensitive, so "checking" is rejected.
        if (request.Kind is not ("Checking" or "Savings" or "Credit Card")) throw new InvalidOperationException("Select a valid register type.");
        // AccountType comes from the request and is compared case-insensitively; it is not looked
        // up from the Accounts table here.
        if (request.Kind == "Credit Card" && !string.Equals(request.AccountType, "Liability", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("A credit-card register must use a Liability GL account.");
        if (request.Kind != "Credit Card" && !string.Equals(request.AccountType, "Asset", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Checking and savings registers must use an Asset GL account.");
        using var c = Database.Open(); using var tx = c.BeginTransaction();
        // On conflict the row is set back to Active=1, so saving a deactivated register's GL again
        // restores it.
        using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "INSERT INTO FinancialAccounts(GL,Kind,DisplayName,Active) VALUES($g,$k,$d,1)\nON CONFLICT(GL) DO UPDATE SET Kind=excluded.Kind,DisplayName=excluded.DisplayName,Active=1"; cmd.Parameters.AddWithValue("$g", request.GL); cmd.Parameters.AddWithValue("$k", request.Kind); cmd.Parameters.AddWithValue("$d", request.DisplayName); if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("The financial account was not saved exactly once."); }
        AuditService.Log(c, tx, "EDIT", "Banking Setup", request.GL, request.Kind + "; " + request.DisplayName);
        tx.Commit();
    }

    /// <summary>
    /// Soft-deletes a register by clearing Active; the row itself is kept.
    /// </summary>
    public static void DeactivateFinancialAccount(string gl)
    {
        PermissionService.Demand(PermissionService.Code("Banking", "Adjust"), "deactivate a financial account");
        LicenseService.EnsureWriteAllowed("deactivating a financial account");
        using var c = Database.Open(); using var tx = c.BeginTransaction();
        // The Active=1 filter makes a second deactivation change zero rows and throw instead of
        // writing a duplicate audit entry.
        using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "UPDATE FinancialAccounts SET Active=0 WHERE GL=$g AND Active=1"; cmd.Parameters.AddWithValue("$g", gl); if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("The financial account was already inactive or changed before it could be removed."); }
        AuditService.Log(c, tx, "EDIT", "Banking Setup", gl, "Removed from active banking registers");
        tx.Commit();
    }

    /// <summary>
    /// Replaces a whole year's budget: it deletes every row for the year, then inserts the given
    /// lines in the same transaction.
    /// </summary>
    public static void SaveBudget(int fiscalYear, IEnumerable<BudgetSaveLine> lines)
    {
        PermissionService.Demand(PermissionService.Code("Budget", "Edit"), "save a budget");
        LicenseService.EnsureWriteAllowed("saving a budget");
        // The year must be 2000 through 2200 inclusive.
        if (fiscalYear is < 2000 or > 2200) throw new InvalidOperationException("Enter a valid budget year.");
        // The lines are enumerated once, before the transaction starts. A null list acts like an
        // empty one, which clears the year and saves nothing.
        var snapshot = lines?.ToList() ?? new List<BudgetSaveLine>();
        using var c = Database.Open(); using var tx = c.BeginTransaction();
        // The delete runs before the months are validated, but a bad month throws before the
        // commit, so the old budget is kept.
        using (var clear = c.CreateCommand()) { clear.Transaction = tx; clear.CommandText = "DELETE FROM Budgets WHERE FiscalYear=$y"; clear.Parameters.AddWithValue("$y", fiscalYear); clear.ExecuteNonQuery(); }
        // This check runs once per save and chooses which INSERT every line uses, so every row of
        // one save has the same shape.
        bool exactMoney = RemainingMoneyCompatibility.UsesExactMinorUnits(
            c, "Budgets", "AmountMinor", tx);
        foreach (var line in snapshot)
        {
            if (line.Month is < 1 or > 12) throw new InvalidOperationException("Budget month must be 1 through 12.");
            // Amount is converted to minor units and back, so the Amount column holds the same
            // value that is written to AmountMinor when that column is used.
            using var cmd = c.CreateCommand(); long minor = MoneyMath.ToMinor(line.Amount); cmd.Transaction = tx; cmd.CommandText = exactMoney ? "INSERT INTO Budgets(FiscalYear,GL,Month,Amount,AmountMinor) VALUES($y,$g,$m,$a,$am)" : "INSERT INTO Budgets(FiscalYear,GL,Month,Amount) VALUES($y,$g,$m,$a)"; cmd.Parameters.AddWithValue("$y", fiscalYear); cmd.Parameters.AddWithValue("$g", line.GL); cmd.Parameters.AddWithValue("$m", line.Month); cmd.Parameters.AddWithValue("$a", MoneyMath.FromMinor(minor)); if (exactMoney) cmd.Parameters.AddWithValue("$am", minor); cmd.ExecuteNonQuery();
        }
        // Counts distinct GLs case-insensitively. Twelve monthly lines for "4000" plus one for
        // "5000" log "Saved 2 budget accounts".
        AuditService.Log(c, tx, "EDIT", "Budget", fiscalYear.ToString(), $"Saved {snapshot.Select(x => x.GL).Distinct(StringComparer.OrdinalIgnoreCase).Count()} budget accounts");
        tx.Commit();
    }

    /// <summary>
    /// Updates an existing contact's address and tax-reporting fields; it never inserts a row. It
    /// uses the Contacts Edit permission.
    /// </summary>
    public static void SaveTax1099(Tax1099SaveRequest request)
    {
        PermissionService.Demand(PermissionService.Code("Contacts", "Edit"), "edit vendor 1099 settings");
        LicenseService.EnsureWriteAllowed("editing vendor 1099 settings");
        using var c = Database.Open(); using var tx = c.BeginTransaction();
        using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = @"UPDATE Contacts SET Address1=$a,City=$city,State=$state,Zip=$zip,TaxReportable=$r,
TaxCategory=$cat,TaxClassification=$class,TaxLegalName=$legal,TaxId=$tin,W9OnFile=$w9,
DefaultPaymentMethod=$method,TaxFormSuggestion=$form,TaxReviewRequired=$review WHERE Id=$id";
            cmd.Parameters.AddWithValue("$a", request.Address1.Trim());
            cmd.Parameters.AddWithValue("$city", request.City.Trim());
            // State is upper-cased here, while SaveContactCore only trims it.
            cmd.Parameters.AddWithValue("$state", request.State.Trim().ToUpperInvariant());
            cmd.Parameters.AddWithValue("$zip", request.Zip.Trim());
            cmd.Parameters.AddWithValue("$r", request.Reportable ? 1 : 0);
            cmd.Parameters.AddWithValue("$cat", request.Category);
            cmd.Parameters.AddWithValue("$class", request.Classification);
            cmd.Parameters.AddWithValue("$legal", request.LegalName.Trim());
            cmd.Parameters.AddWithValue("$tin", request.TaxId.Trim());
            cmd.Parameters.AddWithValue("$w9", request.W9OnFile ? 1 : 0);
            cmd.Parameters.AddWithValue("$method", request.DefaultPaymentMethod);
            cmd.Parameters.AddWithValue("$form", request.FormSuggestion);
            cmd.Parameters.AddWithValue("$review", request.ReviewRequired ? 1 : 0);
            cmd.Parameters.AddWithValue("$id", request.ContactId);
            // Zero rows means ContactId does not match a contact.
            if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("The selected contact changed before its 1099 settings could be saved.");
        }
        AuditService.Log(c, tx, "EDIT", "1099", request.ContactId, $"{request.ContactName}; reportable {request.Reportable}; {request.FormSuggestion}; {request.Category}; W-9 {(request.W9OnFile ? "on file" : "missing")}");
        tx.Commit();
    }

    /// <summary>
    /// Inserts or updates a fixed asset, checking the asset number for duplicates
    /// case-insensitively. Make, Model and Plate have no columns of their own and are saved only
    /// inside the merged LegacyJson. Linked trucking records are synchronized in the same
    /// transaction.
    /// </summary>
    public static string SaveAsset(AssetSaveRequest request)
    {
        bool isNew = string.IsNullOrWhiteSpace(request.Id);
        PermissionService.Demand(PermissionService.Code("Assets", isNew ? "Create" : "Edit"), isNew ? "create a fixed asset" : "edit a fixed asset");
        LicenseService.EnsureWriteAllowed("saving a fixed asset");
        using var c = Database.Open(); using var tx = c.BeginTransaction();
        // A null Id becomes "" here, so for a new asset the Id<>$id filter excludes nothing and
        // any matching number counts.
        using (var dupe = c.CreateCommand()) { dupe.Transaction = tx; dupe.CommandText = "SELECT COUNT(*) FROM Assets WHERE upper(AssetNo)=upper($no) AND Id<>$id"; dupe.Parameters.AddWithValue("$no", request.AssetNo); dupe.Parameters.AddWithValue("$id", request.Id ?? ""); if (Convert.ToInt32(dupe.ExecuteScalar() ?? 0) > 0) throw new InvalidOperationException("Asset # " + request.AssetNo + " already exists."); }
        string id = isNew ? Guid.NewGuid().ToString() : request.Id!; string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        string existingLegacy = "";
        // For an edit, the stored LegacyJson is loaded so Merge receives the current value
        // together with the new Make, Model and Plate.
        if (!isNew)
        {
            using var load = c.CreateCommand(); load.Transaction = tx;
            load.CommandText = "SELECT COALESCE(LegacyJson,'') FROM Assets WHERE Id=$id";
            load.Parameters.AddWithValue("$id", id);
            existingLegacy = load.ExecuteScalar()?.ToString() ?? "";
        }
        string mergedLegacy = AssetEquipmentMetadataService.Merge(
            existingLegacy, request.Make, request.Model, request.Plate);
        using var cmd = c.CreateCommand(); cmd.Transaction = tx;
        // An insert sets CreatedAt and UpdatedAt to the same timestamp, while an update changes
        // only UpdatedAt. An edit whose Id is missing changes zero rows and throws below.
        cmd.CommandText = isNew
            ? @"INSERT INTO Assets(Id,AssetNo,Description,Category,InServiceDate,Basis,LegacyJson,AcquisitionType,ModelYear,AcquisitionDate,Vendor,SerialVin,
SalvageValue,OpeningAccumDep,UsefulLifeMonths,AssetGL,AccumDepGL,DepExpenseGL,Status,Notes,CreatedAt,UpdatedAt)
VALUES($id,$no,$d,$cat,$ins,$b,$legacy,$acq,$yr,$ad,$v,$sv,$sal,$opening,$life,$agl,$acc,$dep,$st,$notes,$now,$now)"
            : @"UPDATE Assets SET AssetNo=$no,Description=$d,Category=$cat,InServiceDate=$ins,Basis=$b,LegacyJson=$legacy,AcquisitionType=$acq,ModelYear=$yr,
AcquisitionDate=$ad,Vendor=$v,SerialVin=$sv,SalvageValue=$sal,OpeningAccumDep=$opening,UsefulLifeMonths=$life,AssetGL=$agl,AccumDepGL=$acc,DepExpenseGL=$dep,
Status=$st,Notes=$notes,UpdatedAt=$now WHERE Id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$legacy", mergedLegacy);
        cmd.Parameters.AddWithValue("$no", request.AssetNo);
        cmd.Parameters.AddWithValue("$d", request.Description);
        cmd.Parameters.AddWithValue("$cat", request.Category);
        cmd.Parameters.AddWithValue("$ins", request.InServiceDate.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("$b", request.Basis);
        cmd.Parameters.AddWithValue("$acq", request.AcquisitionType);
        cmd.Parameters.AddWithValue("$yr", request.ModelYear);
        cmd.Parameters.AddWithValue("$ad", request.AcquisitionDate.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("$v", request.Vendor);
        cmd.Parameters.AddWithValue("$sv", request.SerialVin);
        cmd.Parameters.AddWithValue("$sal", request.SalvageValue);
        cmd.Parameters.AddWithValue("$opening", request.OpeningAccumDep);
        cmd.Parameters.AddWithValue("$life", request.UsefulLifeMonths);
        cmd.Parameters.AddWithValue("$agl", request.AssetGL);
        cmd.Parameters.AddWithValue("$acc", request.AccumDepGL);
        cmd.Parameters.AddWithValue("$dep", request.DepExpenseGL);
        cmd.Parameters.AddWithValue("$st", request.Status);
        cmd.Parameters.AddWithValue("$notes", request.Notes);
        cmd.Parameters.AddWithValue("$now", now);
        if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("The fixed asset was not saved exactly once.");
        // Runs after the asset row is written and before the commit, so the linked-record update
        // and the asset save stand or fall together.
        TruckingCarrierService.SynchronizeLinkedAsset(c, tx, id);
        // Audited as CREATE or UPDATE keyed by AssetNo; other methods here use ADD or EDIT.
        AuditService.Log(c, tx, isNew ? "CREATE" : "UPDATE", "Fixed Assets", request.AssetNo, $"{request.Description}; {request.Category}; {request.ModelYear} {request.Make} {request.Model}; plate {request.Plate}; basis {request.Basis:C2}; opening accum dep {request.OpeningAccumDep:C2}; life {request.UsefulLifeMonths} months; acquisition {request.AcquisitionType}");
        tx.Commit(); return id;
    }

    /// <summary>
    /// Inserts or updates a debt after checking the payment day and the liability account. It uses
    /// the Assets permission area.
    /// </summary>
    public static string SaveDebt(DebtSaveRequest request)
    {
        bool isNew = string.IsNullOrWhiteSpace(request.Id);
        PermissionService.Demand(PermissionService.Code("Assets", isNew ? "Create" : "Edit"), isNew ? "create a debt record" : "edit a debt record");
        LicenseService.EnsureWriteAllowed("saving a debt record");
        // PaymentDay must be 1 through 31.
        if (request.PaymentDay < 1 || request.PaymentDay > 31)
            throw new InvalidOperationException("Payment Day must be from 1 through 31.");
        using var c = Database.Open(); using var tx = c.BeginTransaction();
        // LiabilityGL must be an existing account of type 'Liability' with Active=1, checked
        // inside the transaction.
        using (var acct = c.CreateCommand()) { acct.Transaction = tx; acct.CommandText = "SELECT COUNT(*) FROM Accounts WHERE Number=$g AND Type='Liability' AND Active=1"; acct.Parameters.AddWithValue("$g", request.LiabilityGL); if (Convert.ToInt32(acct.ExecuteScalar() ?? 0) == 0) throw new InvalidOperationException("Liability GL must be a valid active liability account."); }
        string id = isNew ? Guid.NewGuid().ToString() : request.Id!; string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        using var cmd = c.CreateCommand(); cmd.Transaction = tx;
        cmd.CommandText = isNew
            ? @"INSERT INTO Debts(Id,AssetId,Lender,AccountNo,OriginalPrincipal,InterestRate,TermMonths,PaymentAmount,FirstPaymentDate,BalloonAmount,
LiabilityGL,PaidFromGL,Status,Notes,CreatedAt,UpdatedAt,AutoPost,PaymentDay)
VALUES($id,$asset,$l,$acct,$p,$r,$term,$pay,$first,$balloon,$gl,$from,$st,$notes,$now,$now,$auto,$day)"
            : @"UPDATE Debts SET AssetId=$asset,Lender=$l,AccountNo=$acct,OriginalPrincipal=$p,InterestRate=$r,TermMonths=$term,
PaymentAmount=$pay,FirstPaymentDate=$first,BalloonAmount=$balloon,LiabilityGL=$gl,PaidFromGL=$from,Status=$st,Notes=$notes,UpdatedAt=$now,AutoPost=$auto,PaymentDay=$day WHERE Id=$id";
        // A blank AssetId is stored as NULL rather than an empty string.
        cmd.Parameters.AddWithValue("$id", id); cmd.Parameters.AddWithValue("$asset", string.IsNullOrWhiteSpace(request.AssetId) ? DBNull.Value : request.AssetId); cmd.Parameters.AddWithValue("$l", request.Lender); cmd.Parameters.AddWithValue("$acct", request.AccountNo); cmd.Parameters.AddWithValue("$p", request.OriginalPrincipal); cmd.Parameters.AddWithValue("$r", request.InterestRate); cmd.Parameters.AddWithValue("$term", request.TermMonths); cmd.Parameters.AddWithValue("$pay", request.PaymentAmount); cmd.Parameters.AddWithValue("$first", request.FirstPaymentDate.ToString("yyyy-MM-dd")); cmd.Parameters.AddWithValue("$balloon", request.BalloonAmount); cmd.Parameters.AddWithValue("$gl", request.LiabilityGL); cmd.Parameters.AddWithValue("$from", request.PaidFromGL); cmd.Parameters.AddWithValue("$st", request.Status); cmd.Parameters.AddWithValue("$notes", request.Notes);
        cmd.Parameters.AddWithValue("$auto", request.AutoPost ? 1 : 0);
        cmd.Parameters.AddWithValue("$day", request.PaymentDay); cmd.Parameters.AddWithValue("$now", now);
        if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("The debt record was not saved exactly once.");
        // The audit row is keyed by the lender name, not the debt Id.
        AuditService.Log(c, tx, isNew ? "CREATE" : "UPDATE", "Debt", request.Lender, $"Principal {request.OriginalPrincipal:C2}; rate {request.InterestRate:0.###}%; term {request.TermMonths} months; payment {request.PaymentAmount:C2}; liability GL {request.LiabilityGL}; auto post {(request.AutoPost ? "on" : "off")} day {request.PaymentDay}");
        tx.Commit(); return id;
    }

    /// <summary>
    /// Writes one journal line per call and does not check the affected row count. Callers pass
    /// lineNo in order and set either the debit or the credit to zero.
    /// </summary>
    private static void InsertJournalLine(SqliteConnection c, SqliteTransaction tx, string entryId, int lineNo, string gl, double debit, double credit)
    { using var cmd = c.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = "INSERT INTO JournalLines(EntryId,LineNo,GL,Debit,Credit) VALUES($e,$n,$g,$d,$c)"; cmd.Parameters.AddWithValue("$e", entryId); cmd.Parameters.AddWithValue("$n", lineNo); cmd.Parameters.AddWithValue("$g", gl); cmd.Parameters.AddWithValue("$d", debit); cmd.Parameters.AddWithValue("$c", credit); cmd.ExecuteNonQuery(); }
}
