/*
 * Builds a period control schedule for restaurant gift-card, tip and service-charge liabilities,
 * with all amounts in minor currency units. Load checks the edition and the caller's permission
 * first. It then sums posted daily-close figures and posted payroll figures between the two dates,
 * and reads the two liability GL balances as of the To date. Activity only reads a snapshot that
 * Load has filled and lays it out as fixed rows with accounting-treatment text.
 */
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;
using IxvoLor.App.Models;

namespace IxvoLor.App.Services;

/// <summary> Restaurant gift-card and employer-held tip control schedule. </summary>
public static class RestaurantLiabilityControlService
{
    /// <summary>
    /// The checks run before the database is opened, so a wrong edition, a missing permission or
    /// reversed dates each throw without touching data. The two GL codes come from settings, with
    /// the defaults written in the call.
    /// </summary>
    public static RestaurantLiabilityControlSnapshot Load(DateTime from, DateTime to)
    {
        DemandRestaurant();
        PermissionService.Demand(PermissionService.Code("Reports","View"),"view Restaurant gift-card/tip/service-charge controls");
        // Only the calendar dates are compared, so From equal to To is a valid one-day range.
        if (to.Date < from.Date) throw new InvalidOperationException("The To date cannot be before the From date.");
        using var c = Database.Open();
        string giftGl=SettingsService.Get("Restaurant.GiftCardLiabilityGL","2510");
        string tipGl=SettingsService.Get("Restaurant.TipLiabilityGL","2520");
        var x=new RestaurantLiabilityControlSnapshot{From=from.Date,To=to.Date};
        // date() on both sides together with an inclusive BETWEEN matches whole days. A range of
        // the 1st to the 2nd counts closes dated on both days. COALESCE makes the single result
        // row hold 0 when no posted close matches.
        using (var q=c.CreateCommand()){q.CommandText="SELECT COALESCE(SUM(GiftCardsSoldMinor),0),COALESCE(SUM(GiftCardsRedeemedMinor),0),COALESCE(SUM(CardTipsMinor),0),COALESCE(SUM(ServiceChargeRevenueMinor),0) FROM RestaurantDailyCloses WHERE Status='Posted' AND date(BusinessDate) BETWEEN date($f) AND date($t)";q.Parameters.AddWithValue("$f",from.Date.ToString("yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture));q.Parameters.AddWithValue("$t",to.Date.ToString("yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture));using var r=q.ExecuteReader();if(r.Read()){x.GiftCardSoldMinor=r.GetInt64(0);x.GiftCardRedeemedMinor=r.GetInt64(1);x.CardTipsCollectedMinor=r.GetInt64(2);x.ServiceChargesCollectedMinor=r.GetInt64(3);}}
        // Payroll is picked by the run's PayDate. Every entry of each posted run in range is
        // summed.
        using (var p=c.CreateCommand()){p.CommandText="SELECT COALESCE(SUM(pe.EmployerTipsPayableMinor),0),COALESCE(SUM(pe.ServiceChargePayMinor),0) FROM PayrollRuns pr JOIN PayrollEntries pe ON pe.PayrollRunId=pr.Id WHERE pr.Status='Posted' AND date(pr.PayDate) BETWEEN date($f) AND date($t)";p.Parameters.AddWithValue("$f",from.Date.ToString("yyyy-MM-dd"));p.Parameters.AddWithValue("$t",to.Date.ToString("yyyy-MM-dd"));using var r=p.ExecuteReader();if(r.Read()){x.EmployerTipsPaidMinor=r.GetInt64(0);x.ServiceChargePayMinor=r.GetInt64(1);}}
        // GL balances are cumulative up to To and are not limited to the period starting at From.
        x.GiftCardGlBalanceMinor=LiabilityBalance(c,giftGl,to);x.TipsGlBalanceMinor=LiabilityBalance(c,tipGl,to);return x;
    }
    /// <summary>
    /// Returns six rows in a fixed order. The treatment text is descriptive only and is not
    /// computed.
    /// </summary>
    public static IReadOnlyList<RestaurantLiabilityActivityRow> Activity(RestaurantLiabilityControlSnapshot x)=>new[]{
        new RestaurantLiabilityActivityRow{Area="Gift Cards",Metric="Sold",AmountMinor=x.GiftCardSoldMinor,AccountingTreatment="Credits Gift Cards Outstanding; not revenue"},
        new RestaurantLiabilityActivityRow{Area="Gift Cards",Metric="Redeemed",AmountMinor=x.GiftCardRedeemedMinor,AccountingTreatment="Debits Gift Cards Outstanding; sale remains in revenue category"},
        new RestaurantLiabilityActivityRow{Area="Tips",Metric="Card tips collected",AmountMinor=x.CardTipsCollectedMinor,AccountingTreatment="Credits Tips Payable; not restaurant revenue"},
        new RestaurantLiabilityActivityRow{Area="Tips",Metric="Employer-held tips paid through payroll",AmountMinor=x.EmployerTipsPaidMinor,AccountingTreatment="Debits Tips Payable; excluded from wage expense"},
        new RestaurantLiabilityActivityRow{Area="Service Charges",Metric="Collected as restaurant revenue",AmountMinor=x.ServiceChargesCollectedMinor,AccountingTreatment="Credits service-charge revenue"},
        new RestaurantLiabilityActivityRow{Area="Service Charges",Metric="Paid to employees",AmountMinor=x.ServiceChargePayMinor,AccountingTreatment="Included in employer wage/labor expense"}};
    /// <summary>
    /// Credit minus debit gives a liability its natural positive sign: credits of 5000 and debits
    /// of 1200 yield 3800. Entries marked Posted or Reversed both count.
    /// </summary>
    private static long LiabilityBalance(SqliteConnection c,string gl,DateTime to){using var q=c.CreateCommand();q.CommandText="SELECT COALESCE(SUM(CreditMinor-DebitMinor),0) FROM JournalLines jl JOIN JournalEntries je ON je.Id=jl.EntryId WHERE jl.GL=$gl AND je.Status IN ('Posted','Reversed') AND date(je.Date)<=date($to)";q.Parameters.AddWithValue("$gl",gl);q.Parameters.AddWithValue("$to",to.Date.ToString("yyyy-MM-dd"));return Convert.ToInt64(q.ExecuteScalar()??0L);}   
    /// <summary>
    /// The edition name must match this exact string.
    /// </summary>
    private static void DemandRestaurant(){if(BusinessProfileService.Current!="Restaurant / Food Service")throw new InvalidOperationException("Restaurant liability controls are available only in the Restaurant / Food Service edition.");}
}
