/*
 * Reads a five-column Excel bank template into a validated preview, then stores the previewed rows
 * in ImportedBankTransactions as unmatched activity without any GL posting. Preview parses and
 * checks every row, and tags each one with a SHA-256 fingerprint and a review status against
 * fingerprints already stored for that account. Import accepts only a preview taken against the
 * same company database, recomputes each fingerprint to detect edits, and inserts inside one
 * transaction. GetImportedActivity lists stored rows. The table is created lazily on first import,
 * so every read path first checks that it exists.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;
using IxvoLor.App.Models;

namespace IxvoLor.App.Services;

/// <summary>Imports bank activity for matching only. It never creates posted transactions.</summary>
public static class BankStatementImportService
{
    /// <summary>
    /// Expected header row, compared case-insensitively and in this exact order against the first
    /// five cells of the first worksheet row.
    /// </summary>
    private static readonly string[] Headers = ["Date", "Description", "Check #", "Withdrawal", "Deposit"];
    /// <summary>
    /// Counts only parsed rows; blank and rejected rows do not use up the limit.
    /// </summary>
    private const int MaxImportRows = 5000;
    /// <summary>
    /// Matched against manifest resource names by suffix, so the namespace prefix of the embedded
    /// resource does not matter.
    /// </summary>
    private const string TemplateFile = "IxvoLor_Bank_Transaction_Import_Template.xlsx";

    /// <summary>
    /// Copies the embedded template to the destination, replacing any existing file there because
    /// of FileMode.Create.
    /// </summary>
    public static void SaveTemplate(string destination)
    {
        PermissionService.Demand(PermissionService.Code("Banking", "View"), "download the bank transaction import template");
        var assembly = typeof(BankStatementImportService).Assembly;
        // SingleOrDefault also throws if more than one embedded resource ends with this name.
        var name = assembly.GetManifestResourceNames().SingleOrDefault(n => n.EndsWith("." + TemplateFile, StringComparison.Ordinal));
        if (name == null) throw new InvalidOperationException("The bank import template was not included in this IxvoLor build.");
        using var source = assembly.GetManifestResourceStream(name) ?? throw new InvalidOperationException("The built-in bank template could not be opened.");
        using var target = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None);
        source.CopyTo(target);
    }

    /// <summary>
    /// Validates the account and the whole sheet but writes nothing; any row error rejects the file
    /// as a whole.
    /// </summary>
    public static BankImportPreview Preview(string path, string accountGl)
    {
        PermissionService.Demand(PermissionService.Code("Banking", "View"), "review a bank statement import");
        if (string.IsNullOrWhiteSpace(path) || !Path.GetExtension(path).Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Use the completed IxvoLor Excel bank template (.xlsx). " +
                "Other bank exports must first be copied into that template.");

        using var connection = Database.Open();
        var displayName = ValidateBankAccount(connection, null, accountGl);
        var rows = QuickBooksExportReader.Read(path);
        if (rows.Count == 0) throw new InvalidOperationException("The workbook has no Transactions worksheet rows.");
        for (var i = 0; i < Headers.Length; i++)
            if (!string.Equals(QuickBooksExportReader.At(rows[0], i), Headers[i], StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The Transactions worksheet must start with: " + string.Join(", ", Headers) +
                    ". Download a fresh IxvoLor template and paste bank values into it.");
        // Header cells past Deposit must be blank, so a sixth column is refused even if the first
        // five headers match.
        if (rows[0].Skip(Headers.Length).Any(x => !string.IsNullOrWhiteSpace(x)))
            throw new InvalidOperationException("The bank template contains extra columns. Use only the five IxvoLor columns.");

        var existingFingerprints = ReadFingerprints(connection, accountGl.Trim());
        var batchFingerprints = new HashSet<string>(StringComparer.Ordinal);
        var parsed = new List<BankImportRow>();
        var errors = new List<string>();
        for (var dataIndex = 1; dataIndex < rows.Count; dataIndex++)
        {
            var cells = rows[dataIndex];
            // Fully blank rows are skipped silently, so gaps between pasted rows are allowed.
            if (cells.All(string.IsNullOrWhiteSpace)) continue;
            // Converts the zero-based list index to the worksheet row the user sees, e.g.
            // dataIndex 1 is reported as Row 2.
            var rowNumber = dataIndex + 1;
            // The check runs before adding, so the next non-blank row after 5000 parsed rows stops
            // the whole preview.
            if (parsed.Count >= MaxImportRows)
                throw new InvalidOperationException($"A single import is limited to {MaxImportRows:N0} transactions. Split the statement into smaller files.");
            if (cells.Skip(Headers.Length).Any(x => !string.IsNullOrWhiteSpace(x)))
            {
                errors.Add($"Row {rowNumber}: unexpected values beyond Deposit.");
                continue;
            }
            var date = QuickBooksExportReader.Date(QuickBooksExportReader.At(cells, 0));
            var description = QuickBooksExportReader.At(cells, 1);
            var check = QuickBooksExportReader.At(cells, 2);
            var outCell = QuickBooksExportReader.At(cells, 3);
            var inCell = QuickBooksExportReader.At(cells, 4);
            var hasOut = QuickBooksExportReader.Money(outCell, out var outAmount);
            var hasIn = QuickBooksExportReader.Money(inCell, out var inAmount);
            // Exactly one side must be positive: Withdrawal 0 with Deposit 12.50 passes, while 5
            // and 5, or 0 and 0, are rejected.
            if (date is null || description.Length is < 1 or > 240 || check.Length > 80 || !hasOut || !hasIn ||
                outAmount < 0 || inAmount < 0 || (outAmount > 0) == (inAmount > 0))
            {
                errors.Add($"Row {rowNumber}: enter a valid date, description and a positive amount in exactly one of Withdrawal or Deposit (2 decimals maximum).");
                continue;
            }
            long outMinor, inMinor;
            try
            {
                outMinor = MoneyMath.ToMinor(outAmount);
                inMinor = MoneyMath.ToMinor(inAmount);
                // A positive amount that converts to zero or less in minor units is routed to the
                // same out-of-range error.
                if (outMinor <= 0 && inMinor <= 0)
                    throw new OverflowException();
            }
            catch (OverflowException)
            {
                errors.Add($"Row {rowNumber}: the amount is out of the supported range.");
                continue;
            }
            var fingerprint = Fingerprint(accountGl, date.Value, description, check, outMinor, inMinor);
            var already = existingFingerprints.Contains(fingerprint);
            var repeated = !batchFingerprints.Add(fingerprint);
            parsed.Add(new BankImportRow
            {
                SourceRowNumber = rowNumber,
                DateValue = date.Value,
                Description = description,
                CheckNumber = check,
                WithdrawalMinor = outMinor,
                DepositMinor = inMinor,
                Fingerprint = fingerprint,
                ReviewStatus = already ? "Already imported" : repeated ? "Repeated in file" : "Ready",
                Include = !already && !repeated
            });
        }
        // Only the first 12 errors are listed, e.g. 15 errors show 12 lines plus "...and 3 more."
        if (errors.Count > 0)
            throw new InvalidOperationException("Nothing was imported. Correct the following template errors and try again:\n" +
                string.Join("\n", errors.Take(12)) + (errors.Count > 12 ? $"\n...and {errors.Count - 12} more." : ""));
        if (parsed.Count == 0)
            throw new InvalidOperationException("No bank transactions were found. Paste them into the Transactions sheet beginning on row 2.");

        // The full database path is stored so Import can refuse a preview made while another
        // company was open.
        return new BankImportPreview(Path.GetFullPath(AppPaths.DatabaseFile), accountGl.Trim(), displayName, Path.GetFileName(path), parsed);
    }

    /// <summary>
    /// Imports only rows still marked Include and Ready; everything from revalidation to the audit
    /// entry runs in one transaction, so a throw before Commit leaves nothing written.
    /// </summary>
    public static BankImportResult Import(BankImportPreview preview)
    {
        PermissionService.Demand(PermissionService.Code("Banking", "Create"), "import bank statement activity");
        LicenseService.EnsureWriteAllowed("importing bank statement activity");
        // Compared case-insensitively because Windows paths may differ only in case.
        if (!string.Equals(Path.GetFullPath(AppPaths.DatabaseFile), preview.CompanyDatabasePath, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The active company changed after preview. Choose the company and bank account again before importing.");
        var ready = preview.Rows.Where(x => x.Include && x.ReviewStatus == "Ready").ToArray();
        if (ready.Length == 0) throw new InvalidOperationException("No new rows are selected for import.");
        using var connection = Database.Open();
        using var transaction = connection.BeginTransaction();
        // Rechecked inside the transaction because the account may have been deactivated or
        // changed kind after preview.
        ValidateBankAccount(connection, transaction, preview.AccountGl);
        // Creates the table on the first import; Preview and GetImportedActivity only read it when
        // it exists.
        EnsureTable(connection, transaction);
        var seenInBatch = new HashSet<string>(StringComparer.Ordinal);
        var imported = 0;
        foreach (var row in ready)
        {
            // Repeats the Preview rules because the preview rows are settable objects and may have
            // been altered before import.
            if (row.DateValue == default || string.IsNullOrWhiteSpace(row.Description) || row.Description.Length > 240 ||
                row.CheckNumber.Length > 80 || row.WithdrawalMinor < 0 || row.DepositMinor < 0 ||
                (row.WithdrawalMinor > 0) == (row.DepositMinor > 0))
                throw new InvalidOperationException($"The imported row {row.SourceRowNumber} failed validation.");
            // Any edit to date, description, check number or amounts after preview changes the
            // hash and aborts the whole import.
            var fingerprint = Fingerprint(preview.AccountGl, row.DateValue, row.Description, row.CheckNumber, row.WithdrawalMinor, row.DepositMinor);
            if (!string.Equals(fingerprint, row.Fingerprint, StringComparison.Ordinal))
                throw new InvalidOperationException($"Row {row.SourceRowNumber} changed after preview. Reopen the original file.");
            // Guards against the same fingerprint appearing twice among the selected rows.
            if (!seenInBatch.Add(fingerprint)) continue;
            using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            // ON CONFLICT DO NOTHING makes ExecuteNonQuery return 0 for a row stored by another
            // import after this preview, so imported counts only real inserts.
            insert.CommandText = """
                INSERT INTO ImportedBankTransactions
                (Id,AccountGL,Date,Description,CheckNumber,WithdrawalMinor,DepositMinor,Fingerprint,OriginalFileName,ImportedAt,ImportedBy,Status)
                VALUES($id,$gl,$dt,$desc,$check,$out,$in,$fingerprint,$file,$at,$user,'Unmatched')
                ON CONFLICT(AccountGL,Fingerprint) DO NOTHING
                """;
            insert.Parameters.AddWithValue("$id", Guid.NewGuid().ToString("N"));
            insert.Parameters.AddWithValue("$gl", preview.AccountGl);
            // ISO dates sort correctly as text, which the Date DESC ordering in
            // GetImportedActivity depends on.
            insert.Parameters.AddWithValue("$dt", row.DateValue.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            insert.Parameters.AddWithValue("$desc", row.Description);
            insert.Parameters.AddWithValue("$check", row.CheckNumber);
            insert.Parameters.AddWithValue("$out", row.WithdrawalMinor);
            insert.Parameters.AddWithValue("$in", row.DepositMinor);
            insert.Parameters.AddWithValue("$fingerprint", fingerprint);
            insert.Parameters.AddWithValue("$file", Path.GetFileName(preview.FileName));
            insert.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            // Rows imported with no signed-in session are attributed to SYSTEM.
            insert.Parameters.AddWithValue("$user", SessionService.Current?.Username ?? "SYSTEM");
            imported += insert.ExecuteNonQuery();
        }
        if (imported > 0)
            AuditService.Log(connection, transaction, "IMPORT", "Bank Statement", preview.AccountGl,
                $"{imported} non-posting transaction(s) imported from {Path.GetFileName(preview.FileName)}; {ready.Length - imported} duplicates skipped; no GL entries posted");
        transaction.Commit();
        // The skipped count covers every previewed row not inserted, including rows excluded
        // during preview.
        return new BankImportResult(imported, preview.Rows.Count - imported);
    }

    /// <summary>
    /// Returns an empty list when no import has created the table yet; otherwise returns at most
    /// the 5000 newest rows, with each status suffixed "(not posted)".
    /// </summary>
    public static IReadOnlyList<BankImportedActivityRow> GetImportedActivity(string accountGl)
    {
        PermissionService.Demand(PermissionService.Code("Banking", "View"), "view imported bank activity");
        using var connection = Database.Open();
        ValidateBankAccount(connection, null, accountGl);
        if (!TableExists(connection)) return [];
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT Id,Date,Description,CheckNumber,WithdrawalMinor,DepositMinor,OriginalFileName,ImportedAt,Status
            FROM ImportedBankTransactions WHERE AccountGL=$gl ORDER BY Date DESC,ImportedAt DESC LIMIT 5000
            """;
        command.Parameters.AddWithValue("$gl", accountGl.Trim());
        using var reader = command.ExecuteReader();
        var rows = new List<BankImportedActivityRow>();
        while (reader.Read())
            rows.Add(new BankImportedActivityRow
            {
                Id = reader.GetString(0), Date = reader.GetString(1), Description = reader.GetString(2), CheckNumber = reader.GetString(3),
                WithdrawalMinor = reader.GetInt64(4), DepositMinor = reader.GetInt64(5), FileName = reader.GetString(6),
                ImportedAt = reader.GetString(7), Status = reader.GetString(8) + " (not posted)"
            });
        return rows;
    }

    /// <summary>
    /// Returns the display name, falling back to the GL account name when DisplayName is null or
    /// empty; both records must be active, and credit-card accounts are refused.
    /// </summary>
    private static string ValidateBankAccount(SqliteConnection c, SqliteTransaction? tx, string accountGl)
    {
        if (string.IsNullOrWhiteSpace(accountGl)) throw new InvalidOperationException("Choose a bank account before importing.");
        using var cmd = c.CreateCommand();
        // Null from Preview and GetImportedActivity, which run outside a transaction; Import
        // passes its transaction so the read joins it.
        cmd.Transaction = tx;
        cmd.CommandText = """
            SELECT COALESCE(NULLIF(f.DisplayName,''),a.Name),f.Kind
            FROM FinancialAccounts f JOIN Accounts a ON a.Number=f.GL
            WHERE f.GL=$gl AND f.Active=1 AND a.Active=1
            """;
        cmd.Parameters.AddWithValue("$gl", accountGl.Trim());
        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) throw new InvalidOperationException("The selected financial account is missing or inactive.");
        var kind = reader.GetString(1);
        if (string.Equals(kind, "Credit Card", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("This template uses bank withdrawals and deposits. Choose a checking or savings account; credit-card imports require a separate workflow.");
        return reader.GetString(0);
    }

    /// <summary>
    /// Loads stored fingerprints for this account only, so identical activity in a different
    /// account is not treated as a duplicate.
    /// </summary>
    private static HashSet<string> ReadFingerprints(SqliteConnection c, string accountGl)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        if (!TableExists(c)) return result;
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT Fingerprint FROM ImportedBankTransactions WHERE AccountGL=$gl";
        cmd.Parameters.AddWithValue("$gl", accountGl);
        using var r = cmd.ExecuteReader();
        while (r.Read()) result.Add(r.GetString(0));
        return result;
    }

    private static bool TableExists(SqliteConnection c)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='ImportedBankTransactions'";
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0;
    }

    private static void EnsureTable(SqliteConnection c, SqliteTransaction tx)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // The row CHECK mirrors the C# exactly-one-side rule, and the unique index on AccountGL
        // and Fingerprint is the conflict target used by the insert's ON CONFLICT clause.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS ImportedBankTransactions(
            Id TEXT PRIMARY KEY,
            AccountGL TEXT NOT NULL REFERENCES FinancialAccounts(GL),
            Date TEXT NOT NULL,
            Description TEXT NOT NULL,
            CheckNumber TEXT NOT NULL DEFAULT '',
            WithdrawalMinor INTEGER NOT NULL DEFAULT 0 CHECK(WithdrawalMinor>=0),
            DepositMinor INTEGER NOT NULL DEFAULT 0 CHECK(DepositMinor>=0),
            Fingerprint TEXT NOT NULL,
            OriginalFileName TEXT NOT NULL,
            ImportedAt TEXT NOT NULL,
            ImportedBy TEXT NOT NULL,
            Status TEXT NOT NULL DEFAULT 'Unmatched',
            CHECK ((WithdrawalMinor>0 AND DepositMinor=0) OR (DepositMinor>0 AND WithdrawalMinor=0)));
            CREATE UNIQUE INDEX IF NOT EXISTS UX_ImportedBankTransactions_AccountFingerprint
            ON ImportedBankTransactions(AccountGL,Fingerprint);
            """;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Fields are joined with the unit separator character so adjacent values cannot run together
    /// ambiguously. Description and check number are trimmed and upper-cased, so " Coffee " and
    /// "COFFEE" hash the same. Only the date part is used, and the result is 64 uppercase hex
    /// characters.
    /// </summary>
    private static string Fingerprint(string accountGl, DateTime date, string description, string checkNumber, long withdrawalMinor, long depositMinor)
    {
        const char separator = '\x1F';
        var value = string.Join(separator, accountGl.Trim(), date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), description.Trim().ToUpperInvariant(),
            checkNumber.Trim().ToUpperInvariant(), withdrawalMinor.ToString(CultureInfo.InvariantCulture), depositMinor.ToString(CultureInfo.InvariantCulture));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    }
}
