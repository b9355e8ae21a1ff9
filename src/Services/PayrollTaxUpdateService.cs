/*
 * Controls the installation of yearly payroll tax-table packages and keeps a record of them.
 * MaintenanceCovers reads the license to decide whether a package's effective date falls within
 * the support period. Install checks the unlock state, the permission, the write allowance and
 * that coverage. It then, in one transaction, deactivates the existing rows for the year and
 * jurisdiction, upserts the package as the active row and writes an audit entry. Installed lists
 * every stored version, and ActiveVersion returns the most recently installed active one.
 * Jurisdiction is always trimmed and upper-cased before it is written or queried, so lookups match
 * regardless of input casing.
 */
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;
using IxvoLor.App.Models;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace IxvoLor.App.Services;

public static class PayrollTaxUpdateService
{
    public static bool MaintenanceCovers(DateTime effectiveDate)
    {
        // Coverage is granted when there is no license file. Any exception while verifying or
        // reading the license falls into the catch and yields false.
        if (!File.Exists(LicenseService.LicenseFile)) return true;
        try
        {
            IxvoLorLicensePayload payload = LicenseService.VerifyAndRead(LicenseService.LicenseFile);
            if (LicenseService.IsOwnerLicense(payload)) return true;
            if (payload.CorePermanent) return LicenseService.HasActiveMaintenance(payload, effectiveDate);
            // Support runs to the later of the annual renewal date and the access date. For
            // example, access through 2024-06-30 with renewal through 2025-06-30 gives 2025-06-30,
            // so an effective date of 2025-01-01 is covered. Only the date parts are compared.
            DateTime support = payload.AnnualRenewalThrough.HasValue && payload.AnnualRenewalThrough.Value.Date > payload.AccessThrough.Date
                ? payload.AnnualRenewalThrough.Value.Date
                : payload.AccessThrough.Date;
            return support >= effectiveDate.Date;
        }
        catch { return false; }
    }

    public static void Install(PayrollTaxTablePackage package)
    {
        PayrollService.DemandUnlocked();
        PermissionService.Demand(PermissionService.Code("Payroll", "Adjust"), "install Payroll tax tables");
        LicenseService.EnsureWriteAllowed("installing Payroll tax tables");
        // These field checks run only after the permission and license checks pass. They reject a
        // tax year below 2020, or a jurisdiction, version or source name that is blank.
        if (package.TaxYear < 2020 || string.IsNullOrWhiteSpace(package.Jurisdiction) || string.IsNullOrWhiteSpace(package.Version) || string.IsNullOrWhiteSpace(package.SourceName))
            throw new InvalidOperationException("The Payroll tax-table package is incomplete.");
        if (!MaintenanceCovers(package.EffectiveFrom))
            throw new UnauthorizedAccessException($"Your IxvoLor annual maintenance does not cover the {package.TaxYear} {package.Jurisdiction} Payroll tax-table update. Renew annual maintenance before installing this tax update.");
        string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        string actor = SessionService.Current?.Username ?? "SYSTEM";
        using SqliteConnection con = Database.Open();
        using SqliteTransaction tx = con.BeginTransaction();
        // Clearing IsActive for every version of this year and jurisdiction first leaves only the
        // row written next as active. Because this runs inside the uncommitted transaction, a
        // later failure leaves the previous active version untouched.
        using (SqliteCommand deactivate = con.CreateCommand())
        {
            deactivate.Transaction = tx;
            deactivate.CommandText = "UPDATE PayrollTaxTableVersions SET IsActive=0 WHERE TaxYear=$y AND Jurisdiction=$j";
            deactivate.Parameters.AddWithValue("$y", package.TaxYear);
            deactivate.Parameters.AddWithValue("$j", package.Jurisdiction.Trim().ToUpperInvariant());
            deactivate.ExecuteNonQuery();
        }
        using (SqliteCommand insert = con.CreateCommand())
        {
            insert.Transaction = tx;
            // Reinstalling the same year, jurisdiction and version updates that row in place and
            // sets it active again. In that case the freshly generated Id is not used, so it only
            // applies to a new row.
            insert.CommandText = "INSERT INTO PayrollTaxTableVersions(Id,TaxYear,Jurisdiction,Version,EffectiveFrom,EffectiveTo,SourceName,SourceUrl,ParametersJson,InstalledAt,InstalledBy,IsActive) VALUES($id,$y,$j,$v,$from,$to,$source,$url,$json,$now,$by,1) ON CONFLICT(TaxYear,Jurisdiction,Version) DO UPDATE SET EffectiveFrom=excluded.EffectiveFrom,EffectiveTo=excluded.EffectiveTo,SourceName=excluded.SourceName,SourceUrl=excluded.SourceUrl,ParametersJson=excluded.ParametersJson,InstalledAt=excluded.InstalledAt,InstalledBy=excluded.InstalledBy,IsActive=1";
            insert.Parameters.AddWithValue("$id", Guid.NewGuid().ToString());
            insert.Parameters.AddWithValue("$y", package.TaxYear);
            insert.Parameters.AddWithValue("$j", package.Jurisdiction.Trim().ToUpperInvariant());
            insert.Parameters.AddWithValue("$v", package.Version.Trim());
            insert.Parameters.AddWithValue("$from", package.EffectiveFrom.ToString("yyyy-MM-dd"));
            // A package with no end date stores NULL, which Installed reads back as an open-ended
            // range.
            insert.Parameters.AddWithValue("$to", package.EffectiveTo.HasValue ? package.EffectiveTo.Value.ToString("yyyy-MM-dd") : DBNull.Value);
            insert.Parameters.AddWithValue("$source", package.SourceName.Trim());
            insert.Parameters.AddWithValue("$url", package.SourceUrl?.Trim() ?? "");
            insert.Parameters.AddWithValue("$json", JsonSerializer.Serialize(package.Parameters));
            insert.Parameters.AddWithValue("$now", now);
            insert.Parameters.AddWithValue("$by", actor);
            insert.ExecuteNonQuery();
        }
        // The audit entry uses the same connection and transaction, so it is committed or rolled
        // back together with the install.
        AuditService.Log(con, tx, "INSTALL", "Payroll Tax Tables", $"{package.Jurisdiction}:{package.TaxYear}:{package.Version}", $"Effective {package.EffectiveFrom:MM/dd/yyyy}; source {package.SourceName}");
        tx.Commit();
    }

    public static List<PayrollTaxTableVersionRow> Installed()
    {
        PayrollService.DemandUnlocked();
        PermissionService.Demand(PermissionService.Code("Payroll", "View"), "view Payroll tax tables");
        using SqliteConnection con = Database.Open();
        using SqliteCommand cmd = con.CreateCommand();
        cmd.CommandText = "SELECT TaxYear,Jurisdiction,Version,EffectiveFrom,EffectiveTo,SourceName,COALESCE(SourceUrl,''),IsActive FROM PayrollTaxTableVersions ORDER BY TaxYear DESC,Jurisdiction,Version DESC";
        using SqliteDataReader r = cmd.ExecuteReader();
        List<PayrollTaxTableVersionRow> rows = [];
        while (r.Read()) rows.Add(new PayrollTaxTableVersionRow(r.GetInt32(0), r.GetString(1), r.GetString(2), DateTime.Parse(r.GetString(3)), r.IsDBNull(4) ? null : DateTime.Parse(r.GetString(4)), r.GetString(5), r.GetString(6), r.GetInt32(7) != 0));
        return rows;
    }

    /// <summary>
    /// Unlike Install and Installed, this method makes no unlock or permission demand.
    /// </summary>
    public static string ActiveVersion(int year, string jurisdiction)
    {
        using SqliteConnection con = Database.Open();
        using SqliteCommand cmd = con.CreateCommand();
        // InstalledAt is stored as a fixed-width yyyy-MM-dd HH:mm:ss.fff string, so sorting the
        // text also sorts by time.
        cmd.CommandText = "SELECT Version FROM PayrollTaxTableVersions WHERE TaxYear=$y AND Jurisdiction=$j AND IsActive=1 ORDER BY InstalledAt DESC LIMIT 1";
        cmd.Parameters.AddWithValue("$y", year);
        cmd.Parameters.AddWithValue("$j", jurisdiction.Trim().ToUpperInvariant());
        // When no active row exists, ExecuteScalar returns null and Convert.ToString turns it into
        // an empty string.
        return Convert.ToString(cmd.ExecuteScalar()) ?? "";
    }
}
