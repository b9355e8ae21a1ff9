/*
 * Seeds a SQLite database with a default chart of accounts, default settings, three financial
 * accounts and a version setting, all inside one transaction, so a failure part way commits none
 * of them. Every insert except the version uses ON CONFLICT DO NOTHING, so a second run leaves
 * existing rows and edited settings as they are and only adds what is missing. The version setting
 * is overwritten on each run. EnsureSeedData opens the connection and transaction and passes both
 * to private helpers, which enlist each command in that transaction.
 */
using System.Data.Common;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Data;
public static class SeedData
{
    /// <summary>
    /// Rows are number, name and type, grouped by leading digit: 1xxx assets, 2xxx liabilities,
    /// 3xxx equity, 4xxx revenue, 5xxx COGS, 6xxx expenses, 7xxx other expenses and 8xxx other
    /// income. Number is the conflict key, so renaming an entry here does not rename a row already
    /// in the database. Header entries such as 1000 "Assets" are inserted as ordinary accounts.
    /// </summary>
    private static readonly (string Number, string Name, string Type)[] Accounts =
    [
        ("1000", "Assets", "Asset"), ("1010", "Operating Checking", "Asset"), ("1020", "Savings", "Asset"),
        ("1030", "Petty Cash / Cash on Hand", "Asset"), ("1040", "Undeposited Funds", "Asset"), ("1050", "Card Clearing", "Asset"),
        ("1100", "Accounts Receivable", "Asset"), ("1200", "Prepaid Expenses", "Asset"), ("1210", "Prepaid Insurance", "Asset"),
        ("1220", "Inventory Asset", "Asset"), ("1300", "Vehicles", "Asset"), ("1310", "Accumulated Depreciation - Vehicles", "Asset"),
        ("1400", "Equipment", "Asset"), ("1410", "Accumulated Depreciation - Equipment", "Asset"), ("1500", "Security Deposits", "Asset"),
        ("2000", "Liabilities", "Liability"), ("2010", "Accounts Payable", "Liability"), ("2100", "Credit Card Payable", "Liability"),
        ("2200", "Vehicle Loan", "Liability"), ("2250", "Due to Owner", "Liability"), ("2300", "Driver Pay Payable", "Liability"),
        ("2310", "Payroll Taxes Payable", "Liability"), ("2400", "Taxes Payable", "Liability"), ("2410", "Sales Tax Payable", "Liability"),
        ("2500", "Other Current Liabilities", "Liability"), ("2510", "Customer Credits / Unapplied Payments", "Liability"),
        ("2520", "Tips Payable", "Liability"), ("2530", "Service Charges Payable", "Liability"), ("2540", "Catering Deposits", "Liability"),
        ("3000", "Owner's Equity", "Equity"), ("3010", "Owner Contributions", "Equity"), ("3020", "Owner Draws / Distributions", "Equity"),
        ("3090", "Opening Balance Equity", "Equity"), ("3100", "Retained Earnings", "Equity"), ("3200", "Current Year Earnings", "Equity"),
        ("4000", "Revenue", "Revenue"), ("4010", "Pilot Car Revenue", "Revenue"), ("4020", "Hourly Revenue", "Revenue"),
        ("4030", "Mileage Revenue", "Revenue"), ("4040", "Overnight Revenue", "Revenue"), ("4050", "Per Diem Reimbursement", "Revenue"),
        ("4060", "Detention / Waiting Time", "Revenue"), ("4070", "Cancellation Fees", "Revenue"), ("4080", "Other Service Revenue", "Revenue"), ("4090", "Sales Discounts / Quick Pay Fees", "Revenue"),
        ("5000", "Cost of Goods Sold", "COGS"), ("5010", "Driver Pay", "COGS"), ("5020", "Job Fuel", "COGS"), ("5030", "Job Hotel", "COGS"),
        ("5040", "Driver Per Diem", "COGS"), ("5050", "Job Tolls", "COGS"), ("5060", "Job Parking", "COGS"),
        ("5070", "Job-Specific Supplies", "COGS"), ("5080", "Subcontracted Pilot Cars", "COGS"), ("5090", "Other Direct Job Costs", "COGS"),
        ("6000", "Operating Expenses", "Expense"), ("6010", "Vehicle Repairs & Maintenance", "Expense"), ("6020", "Tires", "Expense"), ("6030", "Vehicle Insurance", "Expense"),
        ("6040", "General Liability Insurance", "Expense"), ("6050", "Registration & DMV", "Expense"), ("6060", "Phone", "Expense"),
        ("6070", "Internet", "Expense"), ("6080", "Advertising & Marketing", "Expense"), ("6090", "Office Supplies", "Expense"),
        ("6100", "Software / Subscriptions", "Expense"), ("6110", "Bank Fees", "Expense"), ("6120", "Accounting / Legal", "Expense"),
        ("6130", "Dues, Licenses & Certifications", "Expense"), ("6140", "Depreciation Expense", "Expense"), ("6150", "Training", "Expense"),
        ("6160", "General Fuel - Non-Job", "Expense"), ("6170", "Meals - Business", "Expense"), ("6180", "Miscellaneous Expense", "Expense"),
        ("6190", "Postage & Shipping", "Expense"), ("6200", "Safety Equipment", "Expense"), ("6210", "Vehicle Wash & Detailing", "Expense"),
        ("6220", "Uniforms / Apparel", "Expense"), ("6230", "Travel - Non-Job", "Expense"), ("6300", "Inventory Shrinkage / Adjustments", "Expense"),
        ("7000", "Other Expenses", "Other Expense"), ("7010", "Interest Expense", "Other Expense"), ("7020", "Loss on Sale of Asset", "Other Expense"),
        ("7030", "Penalties / Late Fees", "Other Expense"), ("7040", "Other Non-Operating Expense", "Other Expense"),
        ("8000", "Other Income", "Other Income"), ("8010", "Interest Income", "Other Income"), ("8020", "Gain on Sale of Asset", "Other Income"),
        ("8030", "Miscellaneous Other Income", "Other Income"), ("8040", "Inventory Adjustment Gain", "Other Income")];
    /// <summary>
    /// Rows are code, name, unit, rate, income account number and description. Each Income value
    /// matches a revenue number in Accounts. For example, HOUR and DETENTION both charge 65.00 per
    /// Hour but carry 4020 and 4060.
    /// </summary>
    private static readonly (string Code, string Name, string Unit, double Rate, string Income, string Description)[] Services =
    [
        ("DAY", "Pilot Service - Daily", "Day", 650.00, "4010", "Pilot car service - daily rate"),
        ("4HR", "4 Hour Minimum", "Each", 260.00, "4020", "Four hour minimum pilot service"),
        ("HOUR", "Pilot Service - Hourly", "Hour", 65.00, "4020", "Pilot car service - hourly rate"),
        ("MILE", "Mileage", "Mile", 2.00, "4030", "Mileage charge"),
        ("OVERNIGHT", "Overnight Stay", "Night", 150.00, "4040", "Overnight stay"),
        ("PERDIEM", "Per Diem", "Day", 30.00, "4050", "Per diem"),
        ("DETENTION", "Detention / Waiting", "Hour", 65.00, "4060", "Detention / waiting time"),
        ("CANCEL", "Cancellation Fee", "Each", 0.00, "4070", "Cancellation fee"),
        ("OTHER", "Other Service", "Each", 0.00, "4080", "Other pilot service")];
    /// <summary>
    /// Idempotent seeding. SQLite accepts ON CONFLICT(column) only when that column has a unique
    /// index, so Accounts.Number, Settings.Key and FinancialAccounts.GL must be unique. If any
    /// command throws, the transaction is disposed without Commit and everything rolls back.
    /// </summary>
    public static void EnsureSeedData()
    {
        using var cn = Database.Open();
        using var tx = cn.BeginTransaction();
        foreach (var account in Accounts)
        {
            using var cmd = cn.CreateCommand();
            // Microsoft.Data.Sqlite rejects a command that is not enlisted in the connection's
            // pending transaction, so each command sets Transaction.
            cmd.Transaction = tx;
            // Active is set to 1 only on first insert. An existing row with the same number,
            // including a deactivated or renamed one, is left unchanged.
            cmd.CommandText = "INSERT INTO Accounts(Number,Name,Type,Active) VALUES($n,$name,$t,1) ON CONFLICT(Number) DO NOTHING";
            cmd.Parameters.AddWithValue("$n", account.Number); cmd.Parameters.AddWithValue("$name", account.Name); cmd.Parameters.AddWithValue("$t", account.Type);
            cmd.ExecuteNonQuery();
        }
        // Settings are written only when the key is absent, so the empty Company default never
        // blanks out a stored name.
        SetSetting(cn, tx, "Company", ""); SetSetting(cn, tx, "DefaultTerms", "Net 30"); SetSetting(cn, tx, "FiscalYearStartMonth", "1"); SetSetting(cn, tx, "LowMarginAlertPercent", "20");
        SetSetting(cn, tx, "BusinessStartDate", ""); SetSetting(cn, tx, "BusinessType", "General Business"); SetSetting(cn, tx, "BusinessFocus", "Service Business"); SetSetting(cn, tx, "CompanySetupCompleted", "0"); SetSetting(cn, tx, "FreshStartMode", "0");
        // The 1099 threshold defaults are stored as text like every other setting value.
        SetSetting(cn, tx, "Tax1099NECThreshold2026", "2000"); SetSetting(cn, tx, "Tax1099MISCGeneralThreshold2026", "2000"); SetSetting(cn, tx, "Tax1099AttorneyGrossThreshold2026", "600"); SetSetting(cn, tx, "Tax1099RoyaltyThreshold2026", "10");
        SetSetting(cn, tx, "CapitalizationThreshold", "500");
        // Document counters start at 1001. Because existing keys are skipped, rerunning never
        // resets an advanced counter; for example, a NextInvoiceNumber of 1057 stays 1057.
        SetSetting(cn, tx, "NextInvoiceNumber", "1001"); SetSetting(cn, tx, "NextQuoteNumber", "1001"); SetSetting(cn, tx, "NextReceiptNumber", "1001"); SetSetting(cn, tx, "NextCashSaleNumber", "1001");
        // SalesTaxPayableGL points to account 2410, Sales Tax Payable, seeded above. GL references
        // are account numbers stored as strings.
        SetSetting(cn, tx, "CollectSalesTax", "0"); SetSetting(cn, tx, "SalesTaxRate", "0"); SetSetting(cn, tx, "SalesTaxPayableGL", "2410");
        // Cash sale defaults map cash to 1030 Petty Cash, card to 1050 Card Clearing and check to
        // 1040 Undeposited Funds.
        SetSetting(cn, tx, "DefaultCashSaleCashGL", "1030"); SetSetting(cn, tx, "DefaultCashSaleCardGL", "1050"); SetSetting(cn, tx, "DefaultCashSaleCheckGL", "1040"); SetSetting(cn, tx, "NextVendorBillNumber", "1001"); SetSetting(cn, tx, "NextVendorPaymentNumber", "1001"); SetSetting(cn, tx, "NextJournalNumber", "1001");
        // Each financial account is tied to a GL number from Accounts: checking 1010, savings
        // 1020, and the credit card to liability 2100.
        SeedFinancialAccount(cn, tx, "1010", "Checking", "Operating Checking");
        SeedFinancialAccount(cn, tx, "1020", "Savings", "Savings");
        SeedFinancialAccount(cn, tx, "2100", "Credit Card", "Credit Card");
        // Unlike other settings, the version is upserted, so every run replaces the stored value.
        SetVersion(cn, tx, "1.3.0-rc37-uat20");
        // Nothing above is visible to other connections until this commit succeeds.
        tx.Commit();
    }
    /// <summary>
    /// Inserts a financial account keyed by GL. A row already present for that GL keeps its kind,
    /// display name and active flag.
    /// </summary>
    private static void SeedFinancialAccount(SqliteConnection c, SqliteTransaction tx, string gl, string kind, string displayName)
    {
        using var cmd = c.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = "INSERT INTO FinancialAccounts(GL,Kind,DisplayName,Active) VALUES($g,$k,$d,1) ON CONFLICT(GL) DO NOTHING";
        cmd.Parameters.AddWithValue("$g", gl); cmd.Parameters.AddWithValue("$k", kind); cmd.Parameters.AddWithValue("$d", displayName); cmd.ExecuteNonQuery();
    }
    /// <summary>
    /// Upsert: excluded.Value is the value from the attempted insert, so an existing Version row is
    /// overwritten rather than skipped.
    /// </summary>
    private static void SetVersion(SqliteConnection c, SqliteTransaction tx, string value)
    {
        using var cmd = c.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = "INSERT INTO Settings(Key,Value) VALUES('Version',$v) ON CONFLICT(Key) DO UPDATE SET Value=excluded.Value"; cmd.Parameters.AddWithValue("$v", value); cmd.ExecuteNonQuery();
    }
    /// <summary>
    /// Insert-if-missing. Unlike SetVersion, an existing key keeps its current value, which
    /// preserves user changes across reseeding.
    /// </summary>
    private static void SetSetting(SqliteConnection c, SqliteTransaction tx, string key, string value)
    {
        using var cmd = c.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = "INSERT INTO Settings(Key,Value) VALUES($k,$v) ON CONFLICT(Key) DO NOTHING"; cmd.Parameters.AddWithValue("$k", key); cmd.Parameters.AddWithValue("$v", value); cmd.ExecuteNonQuery();
    }
}
