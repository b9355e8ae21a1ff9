using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;
using IxvoLor.App.Models;
using System.Globalization;

namespace IxvoLor.App.Services;

/// <summary>
/// Employer-side payroll tax settings.
/// The California UI rate is employer-specific (Settings key Payroll.CA.UIRate) and must be set before
/// California payroll taxes are calculated.
/// </summary>
public static class PayrollEmployerTaxSettingsService
{
    /// <summary>
    /// The rate is a percentage, accepted only from 0 to 20 inclusive.
    /// </summary>
    public static double GetCaliforniaUiRate()
    {
        using var c=Database.Open();
        using var cmd=c.CreateCommand(); cmd.CommandText="SELECT Value FROM Settings WHERE Key='Payroll.CA.UIRate'";
        var v=cmd.ExecuteScalar();
        // A missing UI rate must not become 0.00.
        if(!double.TryParse(Convert.ToString(v)??"",NumberStyles.Float,CultureInfo.InvariantCulture,out double rate) || !(rate>=0 && rate<=20))
            throw new InvalidOperationException("California UI rate is not configured. Open Payroll Tax Settings and enter the employer UI rate from the EDD DE 2088 notice before calculating California Payroll taxes.");
        return rate;
    }

    /// <summary>
    /// For display only: any failure, including a missing rate, shows as an empty box.
    /// </summary>
    public static string GetCaliforniaUiRateText()
    {
        try { return GetCaliforniaUiRate().ToString("0.###"); }
        catch { return ""; }
    }

    /// <summary>
    /// Payroll lock, permission and license are checked before any database work, so a refused save
    /// writes nothing.
    /// </summary>
    public static void SaveCaliforniaUiRate(double rate)
    {
        PayrollService.DemandUnlocked();
        PermissionService.Demand(PermissionService.Code("Payroll","Edit"),"edit Payroll employer tax settings");
        LicenseService.EnsureWriteAllowed("saving Payroll employer tax settings");
        if(rate<0 || rate>20) throw new InvalidOperationException("Enter a valid California UI rate percentage.");
        using var conn=Database.Open(); using var tx=conn.BeginTransaction();
        using var cmd=conn.CreateCommand(); cmd.Transaction=tx; cmd.CommandText="INSERT INTO Settings(Key,Value) VALUES('Payroll.CA.UIRate',$v) ON CONFLICT(Key) DO UPDATE SET Value=excluded.Value";
        // Stored with invariant culture and three decimals, so 3.4 is saved as "3.4" and reads
        // back on any locale.
        cmd.Parameters.AddWithValue("$v",rate.ToString("0.###",CultureInfo.InvariantCulture)); cmd.ExecuteNonQuery();
        // Audit every UI rate change: it affects every subsequent liability run.
        AuditService.Log(conn,tx,"SAVE","Payroll Tax Settings","CA-UI",$"California UI rate {rate:0.###}%");
        tx.Commit();
    }
}
