/*
 * Classifies vendor payees into 1099 categories, maps each category to a form, and builds a
 * year-end summary of reportable payments for each vendor. BuildYearEnd reads reportable vendor
 * contacts, sums their posted vendor payments and job expenses for the year, and subtracts
 * credit-card amounts. It then compares the remainder with the threshold from GetRule, which uses
 * SuggestForm and settings read through SettingsService.
 */
using System.Data;
using System.Linq;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;

namespace IxvoLor.App.Services;

public static class Tax1099Service
{
    public static readonly string[] Categories = new[]
    {
        NonemployeeServices,DriverSubcontractor,ProfessionalServices,Rent,AttorneyServices,
        AttorneyGrossProceeds,Medical,Royalties,OtherMisc,NotReportable
    };
    public const string NonemployeeServices="Nonemployee Services";
    public const string DriverSubcontractor="Driver / Subcontractor Labor";
    public const string ProfessionalServices="Professional Services / CPA / Consultant";
    public const string Rent="Rent";
    public const string AttorneyServices="Attorney Legal Services";
    public const string AttorneyGrossProceeds="Attorney Gross Proceeds";
    public const string Medical="Medical / Health Care";
    public const string Royalties="Royalties";
    public const string OtherMisc="Other Miscellaneous Income";
    public const string NotReportable="Not 1099 Reportable";

    /// <summary>
    /// Matches the category by exact string; any unlisted or empty category yields "Review
    /// Required", which BuildYearEnd flags as an issue.
    /// </summary>
    public static string SuggestForm(string category)=>category switch
    {
        NonemployeeServices or DriverSubcontractor or ProfessionalServices or AttorneyServices=>"1099-NEC",
        AttorneyGrossProceeds or Rent or Medical or Royalties or OtherMisc=>"1099-MISC",
        NotReportable=>"None",
        _=>"Review Required"
    };

    /// <summary>
    /// Years up to 2025 use fixed amounts, 2026 reads per-category settings with fixed fallbacks,
    /// and later years read a per-year setting keyed by form, e.g. 2027 with a 1099-NEC category
    /// looks up Tax1099NECThreshold2027.
    /// </summary>
    public static Tax1099Rule GetRule(int taxYear,string category)
    {
        var form=SuggestForm(category);
        // decimal.MaxValue keeps every amount below the threshold; BuildYearEnd displays it as 0.
        if(form=="None")return new Tax1099Rule("None",decimal.MaxValue,false,"Not reportable based on the selected category.");
        if(taxYear<=2025)
        {
            decimal fallback=category==Royalties?10:600;
            return new Tax1099Rule(form,fallback,false,$"IxvoLor historical rule for tax year {taxYear}.");
        }
        if(taxYear==2026)
        {
            if(category==Royalties)return new Tax1099Rule(form,SettingDecimal("Tax1099RoyaltyThreshold2026",10),false,"2026 royalty threshold.");
            if(category==AttorneyGrossProceeds)return new Tax1099Rule(form,SettingDecimal("Tax1099AttorneyGrossThreshold2026",600),false,"2026 attorney gross-proceeds threshold.");
            if(form=="1099-NEC")return new Tax1099Rule(form,SettingDecimal("Tax1099NECThreshold2026",2000),false,"2026 nonemployee-compensation threshold.");
            return new Tax1099Rule(form,SettingDecimal("Tax1099MISCGeneralThreshold2026",2000),false,"2026 general 1099-MISC threshold.");
        }
        // Later years have only NEC and general MISC keys, so a configured MISC value also covers
        // royalties and attorney gross proceeds.
        string settingKey=form=="1099-NEC"?$"Tax1099NECThreshold{taxYear}":$"Tax1099MISCGeneralThreshold{taxYear}";
        // A missing, unparsable or negative setting falls through to defaults that are flagged for
        // annual review.
        if(decimal.TryParse(SettingsService.Get(settingKey,""),out var configured)&&configured>=0)
            return new Tax1099Rule(form,configured,false,$"Configured IxvoLor tax rule for {taxYear}.");
        decimal reviewDefault=category==Royalties?10:category==AttorneyGrossProceeds?600:2000;
        return new Tax1099Rule(form,reviewDefault,true,$"Tax year {taxYear} threshold has not been configured in IxvoLor. Review current IRS instructions before filing.");
    }

    /// <summary>
    /// One row per reportable contact of Type Vendor or Both, ordered by name; the two per-contact
    /// queries share the connection while the outer reader is still open.
    /// </summary>
    public static IReadOnlyList<Tax1099YearEndRow> BuildYearEnd(int taxYear)
    {
        var rows=new List<Tax1099YearEndRow>();
        using var c=Database.Open();
        using(var query=c.CreateCommand())
        {
            query.CommandText="""
                SELECT Id,Name,COALESCE(TaxLegalName,''),COALESCE(TaxCategory,''),COALESCE(TaxClassification,''),
                COALESCE(TaxId,''),COALESCE(W9OnFile,0),COALESCE(TaxFormSuggestion,'')
                FROM Contacts WHERE COALESCE(TaxReportable,0)=1 AND Type IN ('Vendor','Both') ORDER BY Name
                """;
            using var r=query.ExecuteReader();
            while(r.Read())
            {
                string id=r.GetString(0),payee=r.GetString(1),legal=r.GetString(2),category=r.GetString(3),classification=r.GetString(4),
                    tin=r.GetString(5),suggestion=r.GetString(7);
                bool w9=r.GetInt32(6)==1;
                // A stored suggestion overrides the derived form, but the threshold still comes
                // from the category.
                string form=string.IsNullOrWhiteSpace(suggestion)?SuggestForm(category):suggestion;
                decimal total=0,processor=0;
                using(var p=c.CreateCommand())
                {
                    // Reads the minor-unit column divided by 100.0 when ApMoneyCompatibility
                    // reports it, otherwise the Amount column.
                    bool exact = ApMoneyCompatibility.UsesExactMinorUnits(c,"VendorPayments","AmountMinor");
                    p.CommandText=$"SELECT {(exact?"AmountMinor/100.0":"Amount")},Method FROM VendorPayments "+
                        "WHERE Vendor=$name AND substr(Date,1,4)=$year AND COALESCE(Status,'Posted')='Posted'";
                    p.Parameters.AddWithValue("$name",payee);p.Parameters.AddWithValue("$year",taxYear.ToString());
                    using var pr=p.ExecuteReader();
                    while(pr.Read()){decimal amount=Convert.ToDecimal(pr.GetDouble(0));total+=amount;
                        if(pr.GetString(1).Equals("Credit Card",StringComparison.OrdinalIgnoreCase))processor+=amount;}
                }
                using(var exp=c.CreateCommand())
                {
                    // Expenses match by PayeeContactId, or by PaidTo equal to the payee name when
                    // that id is blank; the LEFT JOIN keeps expenses without a matching account,
                    // which add to the total but not to the credit-card amount.
                    exp.CommandText="""
                        SELECT je.Amount,je.PaidWithGL,COALESCE(fa.Kind,'')
                        FROM JobExpenses je LEFT JOIN FinancialAccounts fa ON fa.GL=je.PaidWithGL
                        WHERE substr(je.Date,1,4)=$year AND COALESCE(je.Status,'Posted')='Posted' AND (je.PayeeContactId=$id OR (COALESCE(je.PayeeContactId,'')='' AND je.PaidTo=$name))
                        """;
                    exp.Parameters.AddWithValue("$year",taxYear.ToString());exp.Parameters.AddWithValue("$id",id);exp.Parameters.AddWithValue("$name",payee);
                    using var er=exp.ExecuteReader();
                    while(er.Read()){decimal amount=Convert.ToDecimal(er.GetDouble(0));total+=amount;
                        if(er.GetString(2).Equals("Credit Card",StringComparison.OrdinalIgnoreCase))processor+=amount;}
                }
                // E.g. total 2500 with 600 by card gives 1900, not required against a 2000
                // threshold.
                decimal reportable=Math.Max(0,total-processor);
                var rule=GetRule(taxYear,category);
                bool required=form!="None"&&reportable>=rule.Threshold;
                var issues=new List<string>();
                if(!w9)issues.Add("Missing W-9");
                if(string.IsNullOrWhiteSpace(tin))issues.Add("Missing TIN");
                if(form=="Review Required")issues.Add("Form review required");
                if(rule.NeedsAnnualReview)issues.Add("IRS threshold review required");
                // Ready and Below threshold appear only when no other issue was found.
                if(required&&issues.Count==0)issues.Add("Ready");
                if(!required&&issues.Count==0)issues.Add("Below threshold");
                rows.Add(new Tax1099YearEndRow{ContactId=id,Payee=payee,LegalTaxName=string.IsNullOrWhiteSpace(legal)?payee:legal,Form=form,Category=category,TaxClassification=classification,
                    W9Status=w9?"✓ On File":"⚠ Missing",TinStatus=string.IsNullOrWhiteSpace(tin)?"⚠ Missing":"✓ "+MaskTin(tin),
                    TotalPayments=total,ProcessorExcludedPayments=processor,ReportablePayments=reportable,Threshold=rule.Threshold==decimal.MaxValue?0:rule.Threshold,Required=required?"✓ YES":"NO",Status=string.Join(" • ",issues)});
            }
        }
        return rows;
    }
    /// <summary>
    /// Returns the fallback when the stored text does not parse.
    /// </summary>
    private static decimal SettingDecimal(string key,decimal fallback)=>
        decimal.TryParse(SettingsService.Get(key,fallback.ToString("0.##")),out var value)?value:fallback;
    /// <summary>
    /// Keeps only digits and shows the last four, e.g. 12-3456789 becomes ***-**-6789; fewer than
    /// four digits shows "Entered".
    /// </summary>
    private static string MaskTin(string value)
    {
        var digits=new string((value??"").Where(char.IsDigit).ToArray());
        if(digits.Length<4)return "Entered";
        return "***-**-"+digits[^4..];
    }
}
