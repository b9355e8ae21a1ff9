/*
 * Maps the company's stored business type and focus onto six industry profiles, then uses that
 * profile to switch features on or off, rename chart-of-accounts entries and seed the service item
 * list. Every stored or passed-in value goes through Normalize, which turns current and legacy
 * names into one canonical string and sends anything unknown to General Business; NormalizeFocus
 * then picks an entry from that profile's focus list. Current combines the configured type with
 * LicenseService's licensed industry, and the Uses* flags re-read Current and CurrentFocus on
 * every access. ApplyNewCompanyProfile writes settings, account names and service items in one
 * SQLite transaction and refuses once posted or reversed journal entries exist.
 * EnsureProfileIsolation first rewrites legacy settings, then deactivates only seed rows whose
 * names are unedited and inserts any missing seed codes.
 */
using IxvoLor.App.Data;

namespace IxvoLor.App.Services;

/// <summary>
/// Holds no mutable state of its own; everything it reads or writes lives in the Settings table
/// through SettingsService or in the database through Database.Open.
/// </summary>
public static class BusinessProfileService
{
    /// <summary>
    /// These six strings are what Normalize returns and what gets stored under BusinessType, and
    /// the rest of the class compares against them with plain ==. Changing one would send
    /// already-stored values to General Business unless the old text is also mapped as a legacy
    /// alias in Normalize.
    /// </summary>
    public const string GeneralBusiness = "General Business";
    public const string ConstructionBusiness = "Construction & Trades";
    public const string PilotService = "Pilot / Escort Services";
    public const string TruckingBusiness = "Trucking / Transport";
    public const string CleaningBusiness = "Cleaning / Janitorial";
    public const string RestaurantBusiness = "Restaurant / Food Service";

    // Legacy names kept only so existing company files upgrade cleanly.
    private const string LegacyPilotService = "Pilot Service";
    /// <summary>
    /// Each legacy name is matched case-insensitively in Normalize and mapped to one of the
    /// canonical profiles.
    /// </summary>
    private const string LegacyCleaningBusiness = "Cleaning Business (Janitorial Service)";
    private const string LegacyConstructionBusiness = "Construction Business";
    /// <summary>
    /// Besides mapping to ConstructionBusiness, this name is checked against the raw setting in
    /// CurrentFocus and UpgradeLegacyProfileSettings to recover the Landscaping focus.
    /// </summary>
    private const string LegacyLandscapingBusiness = "Landscaping Business";
    private const string LegacyTruckingBusiness = "Trucking Business";

    /// <summary>
    /// EnumerateAllServices walks this array, so a profile left out of it would contribute no known
    /// seed names to EnsureProfileIsolation.
    /// </summary>
    public static readonly string[] BusinessTypes =
    [
        GeneralBusiness,
        ConstructionBusiness,
        PilotService,
        TruckingBusiness,
        CleaningBusiness,
        RestaurantBusiness
    ];

    /// <summary>
    /// Order matters: NormalizeFocus falls back to the first entry, so an unknown or empty General
    /// Business focus becomes "Service Business".
    /// </summary>
    public static readonly string[] GeneralBusinessFocusOptions =
    [
        "Service Business", "Retail / Product Sales", "Wholesale", "Mixed Product + Service"
    ];

    /// <summary>
    /// "General Contractor" is the fallback for an unknown construction focus; "Landscaping" is the
    /// one entry that selects different account names and a different seed list.
    /// </summary>
    public static readonly string[] ConstructionTradeOptions =
    [
        "General Contractor", "Handyman", "HVAC", "Plumbing", "Electrical", "Painting", "Concrete", "Glass / Glazing", "Roofing", "Flooring", "Landscaping", "Carpentry", "Drywall", "Masonry", "Other Trade"
    ];

    /// <summary>
    /// Reads BusinessType with PilotService passed as the default and normalizes it, so a legacy
    /// name comes back as its new profile and an unrecognized value comes back as General Business.
    /// </summary>
    public static string ConfiguredIndustry => Normalize(SettingsService.Get("BusinessType", PilotService));


    /// <summary>
    /// Either branch yields the normalized configured value. For example, configured "Pilot
    /// Service" with licensed "pilot / escort services" normalizes both to PilotService, the
    /// equality holds, and Normalize(licensed) returns that same canonical string.
    /// </summary>
    public static string ResolveDisplayedIndustry(string configuredIndustry, string licensedIndustry)
    {
        var configured = Normalize(configuredIndustry);

        return !string.IsNullOrWhiteSpace(licensedIndustry) &&
               string.Equals(configured, Normalize(licensedIndustry), StringComparison.OrdinalIgnoreCase)
            ? Normalize(licensedIndustry)
            : configured;
    }

    public static string Current
    {
        get
        {
            // When the test override is exactly true, the license lookup is skipped entirely;
            // false or null fall through to the licensed comparison.
            if (LicenseService.TestIndustryAllowedOverride == true)
            {
                return ConfiguredIndustry;
            }

            var licensedIndustry = LicenseService.GetLicensedIndustry();
            return ResolveDisplayedIndustry(ConfiguredIndustry, licensedIndustry);
        }
    }

    public static string CurrentFocus
    {
        get
        {
            // The raw setting is read here as well as Current because only the un-normalized text
            // can still show the legacy landscaping name; Normalize would already have turned it
            // into ConstructionBusiness.
            var profile = SettingsService.Get("BusinessType", PilotService);
            var normalized = Current;
            var focus = SettingsService.Get("BusinessFocus", "");

            // Example: a stored type of "landscaping business" with no stored focus gives focus
            // "Landscaping", which NormalizeFocus then matches in ConstructionTradeOptions.
            if (string.IsNullOrWhiteSpace(focus) && string.Equals(profile, LegacyLandscapingBusiness, StringComparison.OrdinalIgnoreCase))
            {
                focus = "Landscaping";
            }

            // Profiles without focus options, namely Pilot, Trucking, Cleaning and Restaurant, get
            // an empty string here.
            return NormalizeFocus(normalized, focus);
        }
    }

    /// <summary>
    /// True only for Construction &amp; Trades with the Landscaping focus, which is the same
    /// condition that picks the landscaping account names and seed list.
    /// </summary>
    public static bool IsLandscapingTrade =>
        Current == ConstructionBusiness &&
        CurrentFocus.Equals("Landscaping", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only Construction &amp; Trades uses project costing; the landscaping focus counts as
    /// construction here.
    /// </summary>
    public static bool UsesProjectCosting => Current == ConstructionBusiness;

    public static bool UsesMobileFieldOperations =>
        IsMobileFieldOperationsEnabled(Current, CurrentFocus);

    /// <summary>
    /// Takes the type and focus as arguments so it can be evaluated for values that are not saved
    /// yet. Restaurant is the only profile that is always false. General Business depends on focus,
    /// and because NormalizeFocus falls back to "Service Business", a null or unknown General focus
    /// returns true.
    /// </summary>
    public static bool IsMobileFieldOperationsEnabled(string? businessType, string? businessFocus)
    {
        var profile = Normalize(businessType);

        // General Business with "Retail / Product Sales" or "Wholesale" returns false; "Service
        // Business" and "Mixed Product + Service" return true.
        if (profile == GeneralBusiness)
        {
            var focus = NormalizeFocus(profile, businessFocus);

            return focus.Equals("Service Business", StringComparison.OrdinalIgnoreCase) ||
                   focus.Equals("Mixed Product + Service", StringComparison.OrdinalIgnoreCase);
        }

        // Profile is already canonical here, so these ordinal comparisons against the constants
        // are enough.
        return profile == PilotService ||
               profile == ConstructionBusiness ||
               profile == CleaningBusiness ||
               profile == TruckingBusiness;
    }

    /// <summary>
    /// Current is evaluated once for the switch, but CurrentFocus is re-read from settings in the
    /// guard, up to twice. Construction, Pilot, Trucking, Cleaning and the service or mixed General
    /// focuses all reach the true arm.
    /// </summary>
    public static bool UsesJobs => Current switch
    {
        RestaurantBusiness => false,
        GeneralBusiness when CurrentFocus.Equals("Retail / Product Sales", StringComparison.OrdinalIgnoreCase) ||
            CurrentFocus.Equals("Wholesale", StringComparison.OrdinalIgnoreCase) => false,
        _ => true
    };

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the parentheses read "not General, or neither retail
    /// nor wholesale". Construction is always false, Restaurant is always true, and General depends
    /// on focus.
    /// </summary>
    public static bool UsesServiceScheduling =>
        Current != ConstructionBusiness && (Current != GeneralBusiness || !CurrentFocus.Equals("Retail / Product Sales", StringComparison.OrdinalIgnoreCase) && !CurrentFocus.Equals("Wholesale", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only the Pilot and Trucking profiles expose carrier settlement fees.
    /// </summary>
    public static bool UsesCarrierSettlementFees => Current == PilotService || Current == TruckingBusiness;

    /// <summary>
    /// The match ignores case but does no trimming, so " Trucking / Transport" with a leading
    /// space, null, or any unknown text all return GeneralBusiness. The return value is always one
    /// of the six constants.
    /// </summary>
    public static string Normalize(string? value)
    {
        if (string.Equals(value, GeneralBusiness, StringComparison.OrdinalIgnoreCase)) return GeneralBusiness;
        if (string.Equals(value, ConstructionBusiness, StringComparison.OrdinalIgnoreCase)) return ConstructionBusiness;
        if (string.Equals(value, PilotService, StringComparison.OrdinalIgnoreCase)) return PilotService;
        if (string.Equals(value, TruckingBusiness, StringComparison.OrdinalIgnoreCase)) return TruckingBusiness;
        if (string.Equals(value, CleaningBusiness, StringComparison.OrdinalIgnoreCase)) return CleaningBusiness;
        if (string.Equals(value, RestaurantBusiness, StringComparison.OrdinalIgnoreCase)) return RestaurantBusiness;

        // Old company files. Keep them usable, but convert to the new profile taxonomy.
        if (string.Equals(value, LegacyPilotService, StringComparison.OrdinalIgnoreCase)) return PilotService;
        if (string.Equals(value, LegacyCleaningBusiness, StringComparison.OrdinalIgnoreCase)) return CleaningBusiness;
        if (string.Equals(value, LegacyConstructionBusiness, StringComparison.OrdinalIgnoreCase)) return ConstructionBusiness;
        // Landscaping folds into Construction & Trades; the focus that distinguishes it is
        // restored separately from the raw setting.
        if (string.Equals(value, LegacyLandscapingBusiness, StringComparison.OrdinalIgnoreCase)) return ConstructionBusiness;
        if (string.Equals(value, LegacyTruckingBusiness, StringComparison.OrdinalIgnoreCase)) return TruckingBusiness;

        // This fallback means Normalize never throws and never returns a value outside
        // BusinessTypes.
        return GeneralBusiness;
    }

    /// <summary>
    /// Returns the static option arrays themselves, or an empty array for profiles without focus
    /// choices.
    /// </summary>
    public static IReadOnlyList<string> GetFocusOptions(string? profile)
    {
        profile = Normalize(profile);
        if (profile == GeneralBusiness) return GeneralBusinessFocusOptions;
        if (profile == ConstructionBusiness) return ConstructionTradeOptions;
        return Array.Empty<string>();
    }

    /// <summary>
    /// Gives back the option's own casing when focus matches one ignoring case. A null or unmatched
    /// focus returns the first option, and profiles without options return "". Examples:
    /// ("Construction &amp; Trades", "hvac") gives "HVAC"; ("General Business", "Consulting") gives
    /// "Service Business"; ("Restaurant / Food Service", "Catering") gives "".
    /// </summary>
    public static string NormalizeFocus(string? profile, string? focus)
    {
        profile = Normalize(profile);
        var options = GetFocusOptions(profile);

        if (options.Count == 0)
        {
            return "";
        }

        foreach (var option in options)
        {
            if (string.Equals(option, focus, StringComparison.OrdinalIgnoreCase))
            {
                return option;
            }
        }

        // Options are never empty at this point, so index 0 always exists.
        return options[0];
    }

    /// <summary>
    /// Runs the same query as the guard in ApplyNewCompanyProfile, but on its own connection and
    /// outside any transaction. A null scalar counts as zero.
    /// </summary>
    public static bool HasAccountingActivity()
    {
        using var c = Database.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM JournalEntries WHERE Status IN ('Posted','Reversed')";
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0;
    }

    /// <summary>
    /// Writes only the two settings, with no journal-activity check, no account renaming and no
    /// change to service items. The license check runs before either write, so if it throws, both
    /// settings are left unchanged.
    /// </summary>
    public static void SetBusinessType(string? value, string? focus = null)
    {
        var normalized = Normalize(value);
        LicenseService.DemandIndustry(normalized, "select " + normalized);
        SettingsService.Set("BusinessType", normalized);
        SettingsService.Set("BusinessFocus", NormalizeFocus(normalized, focus));
    }

    /// <summary>
    /// Opens its own connection and transaction for callers that have neither. If the inner call
    /// throws, Commit is never reached, and disposing the uncommitted transaction rolls back every
    /// setting, name and item change.
    /// </summary>
    public static void ApplyNewCompanyProfile(string? value, string? focus = null)
    {
        var normalized = Normalize(value);
        LicenseService.DemandIndustry(normalized, "configure a " + normalized + " company");

        using var c = Database.Open();
        using var tx = c.BeginTransaction();
        // The raw value is passed on and normalized again inside, where the license demand is also
        // repeated.
        ApplyNewCompanyProfile(c, tx, value, focus);
        tx.Commit();
    }

    /// <summary>
    /// For callers that already own a connection and transaction; this overload never commits. Its
    /// order is fixed: guard, settings, account names, deactivation, upsert, then item defaults.
    /// The defaults step needs the seed rows that the upsert creates.
    /// </summary>
    public static void ApplyNewCompanyProfile(Microsoft.Data.Sqlite.SqliteConnection c, Microsoft.Data.Sqlite.SqliteTransaction tx, string? value, string? focus = null)
    {
        var normalized = Normalize(value);
        LicenseService.DemandIndustry(normalized, "configure a " + normalized + " company");
        var normalizedFocus = NormalizeFocus(normalized, focus);

        // The guard uses the caller's transaction, so the check and the writes below see the same
        // database state.
        using (var guard = c.CreateCommand())
        {
            guard.Transaction = tx;
            guard.CommandText = "SELECT COUNT(*) FROM JournalEntries WHERE Status IN ('Posted','Reversed')";
            if (Convert.ToInt32(guard.ExecuteScalar() ?? 0) > 0)
            {
                throw new InvalidOperationException("Business Type is locked after accounting activity is posted. Create another company for a different business type so the books remain separate.");
            }
        }

        // Settings are written through this transaction rather than through SettingsService, so
        // they roll back together with the rest.
        UpsertSetting(c, tx, "BusinessType", normalized);
        UpsertSetting(c, tx, "BusinessFocus", normalizedFocus);

        // Rename accounts to the selected business's reporting language.
        // Account numbers remain stable so old seed data and tax mapping survive.
        ApplyAccountNames(c, tx, normalized, normalizedFocus);

        // Keep only the selected profile's service list active. This prevents a restaurant
        // user from seeing trucking rates, or a pilot service user from seeing a cleaning menu.
        using (var hide = c.CreateCommand())
        {
            hide.Transaction = tx;
            // Builds one placeholder per managed code; with the 47 codes this yields $c0 through
            // $c46, and each one is bound to its code in the loop below.
            var codes = ManagedServiceCodes.Select((_, i) => "$c" + i).ToArray();
            // Every managed code is deactivated first, and the upsert loop then sets Active=1 on
            // exactly the selected profile's codes. Rows with codes outside ManagedServiceCodes
            // are not touched.
            hide.CommandText = "UPDATE ServiceItems SET Active=0 WHERE Code IN (" + string.Join(',', codes) + ")";
            for (var i = 0; i < ManagedServiceCodes.Length; i++) hide.Parameters.AddWithValue(codes[i], ManagedServiceCodes[i]);
            hide.ExecuteNonQuery();
        }

        // ON CONFLICT(Code) needs a unique constraint on Code. For an existing row it overwrites
        // Name, Unit, Rate, RevenueGL and Description and keeps the row's Id. For example,
        // switching to Trucking turns an existing CANCEL row into "Cancellation / TONU" and
        // reactivates it.
        foreach (var item in GetServices(normalized, normalizedFocus))
        {
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"INSERT INTO ServiceItems(Id,Code,Name,Unit,Rate,RevenueGL,Description,Active)
VALUES($id,$code,$name,$unit,$rate,$gl,$desc,1)
ON CONFLICT(Code) DO UPDATE SET Name=excluded.Name,Unit=excluded.Unit,Rate=excluded.Rate,RevenueGL=excluded.RevenueGL,Description=excluded.Description,Active=1";
            // A fresh Guid is generated for every item, but it is stored only when the code has no
            // row yet.
            cmd.Parameters.AddWithValue("$id", Guid.NewGuid().ToString());
            cmd.Parameters.AddWithValue("$code", item.Code);
            cmd.Parameters.AddWithValue("$name", item.Name);
            cmd.Parameters.AddWithValue("$unit", item.Unit);
            cmd.Parameters.AddWithValue("$rate", item.Rate);
            cmd.Parameters.AddWithValue("$gl", item.RevenueGL);
            cmd.Parameters.AddWithValue("$desc", item.Description);
            cmd.ExecuteNonQuery();
        }

        // Runs after the upsert so PRODUCT, RETAIL and the other General Business rows exist for
        // it to adjust; it does nothing for other profiles.
        ApplyGeneralBusinessItemDefaults(c, tx, normalized);
    }

    /// <summary>
    /// Unlike ApplyNewCompanyProfile, this never checks journal activity, never renames accounts
    /// and never overwrites existing rows.
    /// </summary>
    public static void EnsureProfileIsolation()
    {
        // Runs first so that Current and CurrentFocus below read the rewritten canonical settings.
        // Its writes go through SettingsService, outside the transaction opened later.
        UpgradeLegacyProfileSettings();
        var profile = Current;
        var focus = CurrentFocus;
        // The codes the current profile and focus should have, compared ignoring case.
        var allowed = GetServices(profile, focus).Select(x => x.Code).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Maps each code to every name any profile or focus seeds for it. For example, OTHER maps
        // to {"Other Revenue", "Other Service", "Other Restaurant Revenue"} and CANCEL to
        // {"Cancellation Fee", "Cancellation / Restocking Fee", "Cancellation / TONU"}; repeated
        // seeds from different focuses merge in the sets.
        var knownSeedsByCode = EnumerateAllServices()
            .GroupBy(x => x.Code, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Select(x => x.Name).ToHashSet(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);

        using var c = Database.Open();
        using var tx = c.BeginTransaction();

        // Only managed codes that the current profile does not use are candidates for
        // deactivation.
        foreach (var managedCode in ManagedServiceCodes.Where(x => !allowed.Contains(x)))
        {
            using var read = c.CreateCommand();
            read.Transaction = tx;
            read.CommandText = "SELECT Name FROM ServiceItems WHERE Code=$code LIMIT 1";
            read.Parameters.AddWithValue("$code", managedCode);
            var currentName = read.ExecuteScalar()?.ToString();

            // A missing row, or a row whose name matches no known seed name, is left alone. A
            // renamed row is treated as the user's own item and stays active.
            if (string.IsNullOrWhiteSpace(currentName) ||
                !knownSeedsByCode.TryGetValue(managedCode, out var knownNames) ||
                !knownNames.Contains(currentName))
            {
                continue;
            }

            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "UPDATE ServiceItems SET Active=0 WHERE Code=$code";
            cmd.Parameters.AddWithValue("$code", managedCode);
            cmd.ExecuteNonQuery();
        }

        // Inserts a seed only when its code has no row at all. An existing row keeps its name,
        // rate and Active flag, even when it is inactive.
        foreach (var item in GetServices(profile, focus))
        {
            using var exists = c.CreateCommand();
            exists.Transaction = tx;
            exists.CommandText = "SELECT COUNT(*) FROM ServiceItems WHERE Code=$code";
            exists.Parameters.AddWithValue("$code", item.Code);
            // Counts rows ignoring case so that one code cannot be inserted twice.
            if (Convert.ToInt32(exists.ExecuteScalar() ?? 0) > 0) continue;

            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"INSERT INTO ServiceItems(Id,Code,Name,Unit,Rate,RevenueGL,Description,Active)
VALUES($id,$code,$name,$unit,$rate,$gl,$desc,1)";
            cmd.Parameters.AddWithValue("$id", Guid.NewGuid().ToString());
            cmd.Parameters.AddWithValue("$code", item.Code);
            cmd.Parameters.AddWithValue("$name", item.Name);
            cmd.Parameters.AddWithValue("$unit", item.Unit);
            cmd.Parameters.AddWithValue("$rate", item.Rate);
            cmd.Parameters.AddWithValue("$gl", item.RevenueGL);
            cmd.Parameters.AddWithValue("$desc", item.Description);
            cmd.ExecuteNonQuery();
        }

        // Reuses the same transaction, so the inventory defaults commit or roll back together with
        // the deactivations and inserts.
        ApplyGeneralBusinessItemDefaults(c, tx, profile);
        tx.Commit();
    }

    /// <summary>
    /// Applies only to General Business. The first update upgrades product-type codes, and the
    /// second fills in missing item types for service-type codes.
    /// </summary>
    private static void ApplyGeneralBusinessItemDefaults(Microsoft.Data.Sqlite.SqliteConnection c, Microsoft.Data.Sqlite.SqliteTransaction tx, string profile)
    {
        if (profile != GeneralBusiness) return;
        // General Business focuses that explicitly sell products default to inventoried items.
        // Untouched old setup rows are upgraded; a row with real inventory/cost data is never overwritten.
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // Changes only rows still at their untouched defaults: service type, no tracking, zero
        // quantity and zero cost. A PRODUCT row with a null ItemType and zeros becomes Inventory,
        // using accounts 1220 and 5000 and marked taxable, while a row with Cost 4.50 or QtyOnHand
        // 3 is left as it is.
        cmd.CommandText = @"UPDATE ServiceItems
SET ItemType='Inventory',TrackInventory=1,InventoryGL='1220',CogsGL='5000',Taxable=1
WHERE Code IN ('PRODUCT','RETAIL','WHOLESALE')
  AND COALESCE(ItemType,'Service')='Service' AND COALESCE(TrackInventory,0)=0 AND COALESCE(QtyOnHand,0)=0 AND COALESCE(Cost,0)=0";
        cmd.ExecuteNonQuery();
        using var service = c.CreateCommand();
        service.Transaction = tx;
        // Sets a type only where ItemType is null or empty, so an explicit type on these codes is
        // never replaced.
        service.CommandText = "UPDATE ServiceItems SET ItemType='Service',TrackInventory=0 WHERE Code IN ('SERVICE','SHIPPING','OTHER') AND COALESCE(ItemType,'')=''";
        service.ExecuteNonQuery();
    }

    /// <summary>
    /// Rewrites the stored settings into canonical form, and writes only when something actually
    /// differs.
    /// </summary>
    private static void UpgradeLegacyProfileSettings()
    {
        var storedProfile = SettingsService.Get("BusinessType", PilotService);
        var normalized = Normalize(storedProfile);
        var storedFocus = SettingsService.Get("BusinessFocus", "");

        // The legacy landscaping name implies the Landscaping focus, the same as in CurrentFocus.
        if (string.IsNullOrWhiteSpace(storedFocus) && string.Equals(storedProfile, LegacyLandscapingBusiness, StringComparison.OrdinalIgnoreCase))
        {
            storedFocus = "Landscaping";
        }

        var focus = NormalizeFocus(normalized, storedFocus);

        // The type check is ordinal, so a canonical name stored in different casing is also
        // rewritten. The focus is re-read because storedFocus may already have been replaced.
        // Example: "Landscaping Business" with an empty focus becomes "Construction & Trades" with
        // focus "Landscaping"; "trucking / transport" becomes "Trucking / Transport" with focus
        // "".
        if (!string.Equals(storedProfile, normalized, StringComparison.Ordinal) ||
            SettingsService.Get("BusinessFocus", "") != focus)
        {
            SettingsService.Set("BusinessType", normalized);
            SettingsService.Set("BusinessFocus", focus);
        }
    }

    /// <summary>
    /// Renames accounts by number only, and numbers with no Accounts row are silently skipped.
    /// Accounts missing from the chosen dictionary keep their previous names; for example, 1030 or
    /// 6180 keep their restaurant names after a switch away from Restaurant.
    /// </summary>
    private static void ApplyAccountNames(Microsoft.Data.Sqlite.SqliteConnection c, Microsoft.Data.Sqlite.SqliteTransaction tx, string profile, string focus)
    {
        Dictionary<string, string> names;

        // Branch order matters: the landscaping focus test must come before the plain Construction
        // branch, or landscaping would get the construction names.
        if (profile == GeneralBusiness)
        {
            names = new()
            {
                ["4010"] = "Sales Revenue",
                ["4020"] = "Service Revenue",
                ["4030"] = "Product Revenue",
                ["4040"] = "Shipping / Delivery Revenue",
                ["4050"] = "Reimbursed Costs",
                ["4060"] = "Other Operating Revenue",
                ["4070"] = "Returns / Discounts",
                ["4080"] = "Other Revenue",
                ["5010"] = "Cost of Goods Sold",
                ["5020"] = "Direct Labor",
                ["5030"] = "Freight / Delivery Cost",
                ["5040"] = "Direct Supplies",
                ["5050"] = "Merchant / Sales Fees",
                ["5060"] = "Packaging",
                ["5070"] = "Direct Service Costs",
                ["5080"] = "Subcontractors",
                ["5090"] = "Other Direct Costs"
            };
        }
        else if (profile == CleaningBusiness)
        {
            names = new()
            {
                ["4010"] = "Janitorial Service Revenue",
                ["4020"] = "Hourly Cleaning Revenue",
                ["4030"] = "Recurring Contract Revenue",
                ["4040"] = "Specialty / Deep Cleaning Revenue",
                ["4050"] = "Supplies / Materials Reimbursement",
                ["4060"] = "Extra Service Revenue",
                ["4070"] = "Cancellation Fees",
                ["4080"] = "Other Cleaning Revenue",
                ["5010"] = "Direct Employee Labor",
                ["5020"] = "Cleaning Supplies / Chemicals",
                ["5030"] = "Job Equipment Rental",
                ["5040"] = "Job Travel / Per Diem",
                ["5050"] = "Job Tolls",
                ["5060"] = "Job Parking",
                ["5070"] = "Job-Specific Supplies / PPE",
                ["5080"] = "1099 Subcontractor Labor",
                ["5090"] = "Other Direct Job Costs",
                ["6010"] = "Equipment Repairs & Maintenance",
                ["6200"] = "Safety / PPE",
                ["6220"] = "Uniforms / Apparel"
            };
        }
        else if (profile == ConstructionBusiness && focus.Equals("Landscaping", StringComparison.OrdinalIgnoreCase))
        {
            // Landscaping keeps the construction account structure and changes only the wording,
            // for example 5050 as disposal fees instead of tolls.
            names = new()
            {
                ["4010"] = "Landscaping Contract Revenue",
                ["4020"] = "Landscape Labor Revenue",
                ["4030"] = "Plants / Materials Revenue",
                ["4040"] = "Equipment Revenue",
                ["4050"] = "Reimbursed Job Costs",
                ["4060"] = "Change Order Revenue",
                ["4070"] = "Cancellation / Restocking Fees",
                ["4080"] = "Other Landscaping Revenue",
                ["5010"] = "Direct Landscape Labor",
                ["5020"] = "Plants / Landscape Materials",
                ["5030"] = "Equipment / Rental",
                ["5040"] = "Job Travel / Delivery",
                ["5050"] = "Dump / Disposal Fees",
                ["5060"] = "Job Parking",
                ["5070"] = "Irrigation / Job Supplies",
                ["5080"] = "Landscape Subcontractors",
                ["5090"] = "Other Direct Job Costs"
            };
        }
        else if (profile == ConstructionBusiness)
        {
            names = new()
            {
                ["4010"] = "Construction Contract Revenue",
                ["4020"] = "Labor Revenue",
                ["4030"] = "Materials Revenue",
                ["4040"] = "Equipment Revenue",
                ["4050"] = "Reimbursed Job Costs",
                ["4060"] = "Change Order Revenue",
                ["4070"] = "Cancellation / Restocking Fees",
                ["4080"] = "Other Construction Revenue",
                ["5010"] = "Direct Job Labor",
                ["5020"] = "Job Materials",
                ["5030"] = "Job Equipment / Rental",
                ["5040"] = "Job Travel / Per Diem",
                ["5050"] = "Job Tolls",
                ["5060"] = "Job Parking",
                ["5070"] = "Job-Specific Supplies",
                ["5080"] = "Subcontractors",
                ["5090"] = "Other Direct Job Costs"
            };
        }
        else if (profile == TruckingBusiness)
        {
            names = new()
            {
                ["4010"] = "Freight Revenue",
                ["4020"] = "Hourly Trucking Revenue",
                ["4030"] = "Linehaul / Mileage Revenue",
                ["4040"] = "Fuel Surcharge Revenue",
                ["4050"] = "Accessorial / Reimbursed Charges",
                ["4060"] = "Detention Revenue",
                ["4070"] = "Cancellation / Truck Ordered Not Used",
                ["4080"] = "Other Trucking Revenue",
                ["5010"] = "Driver Pay",
                ["5020"] = "Trip Fuel",
                ["5030"] = "Trip Lodging",
                ["5040"] = "Driver Per Diem",
                ["5050"] = "Tolls / Scale Fees",
                ["5060"] = "Parking",
                ["5070"] = "Permits / Trip Supplies",
                ["5080"] = "Pilot / Escort / Subhaul Costs",
                ["5090"] = "Other Direct Trip Costs",
                ["6010"] = "Truck Repairs & Maintenance",
                ["6020"] = "Tires",
                ["6030"] = "Commercial Auto Insurance"
            };
        }
        else if (profile == RestaurantBusiness)
        {
            // Restaurant is the only profile that also renames asset and liability accounts in the
            // 1000 and 2000 ranges.
            names = new()
            {
                ["1030"] = "Cash on Hand / Drawer",
                ["1040"] = "Delivery / Undeposited Clearing",
                ["1050"] = "Card Clearing",
                ["2410"] = "Sales Tax Payable",
                ["2510"] = "Gift Cards / Customer Credits",
                ["2520"] = "Tips Payable",
                ["2530"] = "Service Charges Payable",
                ["2540"] = "Catering Deposits",
                ["4010"] = "Food Sales",
                ["4020"] = "Beverage Sales",
                ["4030"] = "Catering Revenue",
                ["4040"] = "Delivery / Online Revenue",
                ["4050"] = "Service Charge Revenue",
                ["4060"] = "Private Event Revenue",
                ["4070"] = "Discounts / Comps",
                ["4080"] = "Other Restaurant Revenue",
                ["4090"] = "Refunds / Voids",
                ["5010"] = "Food Cost",
                ["5020"] = "Beverage Cost",
                ["5030"] = "Direct Restaurant Labor",
                ["5040"] = "Packaging / Takeout Supplies",
                ["5050"] = "Delivery App / Merchant Fees",
                ["5060"] = "Waste / Spoilage",
                ["5070"] = "Cleaning / Sanitation Supplies",
                ["5080"] = "Contract Labor",
                ["5090"] = "Other Direct Costs",
                ["6180"] = "Cash Over / Short"
            };
        }
        else
        {
            // Because Normalize only produces the six constants, this branch is reached only by
            // PilotService.
            names = new()
            {
                ["4010"] = "Pilot Car Revenue",
                ["4020"] = "Hourly Revenue",
                ["4030"] = "Mileage Revenue",
                ["4040"] = "Overnight Revenue",
                ["4050"] = "Per Diem Reimbursement",
                ["4060"] = "Detention / Waiting Time",
                ["4070"] = "Cancellation Fees",
                ["4080"] = "Other Service Revenue",
                ["5010"] = "Driver Pay",
                ["5020"] = "Job Fuel",
                ["5030"] = "Job Hotel",
                ["5040"] = "Driver Per Diem",
                ["5050"] = "Job Tolls",
                ["5060"] = "Job Parking",
                ["5070"] = "Job-Specific Supplies",
                ["5080"] = "Subcontracted Pilot Cars",
                ["5090"] = "Other Direct Job Costs"
            };
        }

        // One parameterized UPDATE is run for each number, all inside the caller's transaction.
        foreach (var pair in names)
        {
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "UPDATE Accounts SET Name=$name WHERE Number=$number";
            cmd.Parameters.AddWithValue("$name", pair.Value);
            cmd.Parameters.AddWithValue("$number", pair.Key);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Lazily yields the seeds of every profile and focus combination, so the same code appears
    /// many times: General repeats its single list for each of its 4 focuses, and Construction
    /// yields 14 construction lists plus 1 landscaping list.
    /// </summary>
    private static IEnumerable<ServiceSeed> EnumerateAllServices()
    {
        foreach (var profile in BusinessTypes)
        {
            var focuses = GetFocusOptions(profile);

            // Passes "" rather than null because GetServices calls focus.Equals in its landscaping
            // guard and needs a non-null focus.
            if (focuses.Count == 0)
            {
                foreach (var item in GetServices(profile, ""))
                {
                    yield return item;
                }

                continue;
            }

            foreach (var focus in focuses)
            {
                foreach (var item in GetServices(profile, focus))
                {
                    yield return item;
                }
            }
        }
    }

    /// <summary>
    /// Both deactivation passes act only on these 47 codes; GENERAL-CLEAN and any user-created
    /// codes are never deactivated by this class.
    /// </summary>
    private static readonly string[] ManagedServiceCodes = ["DAY", "4HR", "HOUR", "MILE", "OVERNIGHT", "PERDIEM", "DETENTION", "CANCEL", "OTHER", "CLEAN-HR", "CLEAN-FLAT", "DEEP", "MOVE", "FLOOR", "WINDOW", "SUPPLY", "CONST-HR", "PROJECT", "MATERIAL", "EQUIP", "CHANGE", "MOB", "SUBCON", "LAND-PROJ", "LAND-HR", "PLANTS", "IRRIGATION", "HARDSCAPE", "SOD", "LAND-EQUIP", "LAND-CHANGE", "FREIGHT", "LINEHAUL", "TRUCK-HR", "FUEL-SUR", "TRUCK-DET", "TRUCK-OTHER", "SERVICE", "PRODUCT", "RETAIL", "WHOLESALE", "SHIPPING", "FOOD", "BEVERAGE", "CATER", "DELIVERY", "EVENT"];

    /// <summary>
    /// Each field maps directly to a ServiceItems column. RevenueGL holds an account number string
    /// matching the Accounts rows renamed by ApplyAccountNames.
    /// </summary>
    private sealed record ServiceSeed(
        string Code,
        string Name,
        string Unit,
        double Rate,
        string RevenueGL,
        string Description);

    /// <summary>
    /// Focus matters only for Construction. Every profile not matched here, in practice
    /// PilotService, falls to the default arm, and only that arm has nonzero rates: 4HR's 260 is
    /// four times the 65 hourly rate.
    /// </summary>
    private static IEnumerable<ServiceSeed> GetServices(string profile, string focus)
    {
        // The guarded landscaping arm must stay above the unguarded Construction arm; reversed,
        // the compiler would reject it as subsumed.
        return profile switch
        {
            GeneralBusiness => new[]
            {
                new ServiceSeed("SERVICE", "Service Revenue", "Each", 0d, "4020", "General service charge"),
                new ServiceSeed("PRODUCT", "Product Sale", "Each", 0d, "4030", "Product or merchandise sale"),
                new ServiceSeed("RETAIL", "Retail Sale", "Each", 0d, "4010", "Retail sale"),
                new ServiceSeed("WHOLESALE", "Wholesale Sale", "Each", 0d, "4010", "Wholesale product sale"),
                new ServiceSeed("SHIPPING", "Shipping / Delivery", "Each", 0d, "4040", "Shipping or delivery billed to the customer"),
                new ServiceSeed("OTHER", "Other Revenue", "Each", 0d, "4080", "Other business revenue")
            },
            CleaningBusiness => new[]
            {
                new ServiceSeed("CLEAN-HR", "Janitorial Service - Hourly", "Hour", 0d, "4020", "Hourly janitorial or cleaning service"),
                new ServiceSeed("CLEAN-FLAT", "Janitorial Service - Flat Rate", "Each", 0d, "4010", "Flat-rate cleaning service"),
                new ServiceSeed("GENERAL-CLEAN", "General Cleaning", "Each", 0d, "4010", "General cleaning service"),
                new ServiceSeed("DEEP", "Deep Cleaning", "Each", 0d, "4040", "Deep or specialty cleaning"),
                new ServiceSeed("MOVE", "Move-In / Move-Out Cleaning", "Each", 0d, "4040", "Move-in or move-out cleaning"),
                new ServiceSeed("FLOOR", "Floor Care", "Each", 0d, "4040", "Floor cleaning, stripping, waxing or care"),
                new ServiceSeed("WINDOW", "Window Cleaning", "Each", 0d, "4040", "Window cleaning service"),
                new ServiceSeed("SUPPLY", "Supplies / Materials Reimbursement", "Each", 0d, "4050", "Cleaning supplies or materials billed to customer"),
                new ServiceSeed("CANCEL", "Cancellation Fee", "Each", 0d, "4070", "Cancellation fee"),
                new ServiceSeed("OTHER", "Other Service", "Each", 0d, "4080", "Other cleaning service")
            },
            ConstructionBusiness when focus.Equals("Landscaping", StringComparison.OrdinalIgnoreCase) => new[]
            {
                new ServiceSeed("LAND-PROJ", "Landscaping Project / Contract", "Each", 0d, "4010", "Landscaping project or contract billing"),
                new ServiceSeed("LAND-HR", "Landscape Labor - Hourly", "Hour", 0d, "4020", "Hourly landscape labor"),
                new ServiceSeed("PLANTS", "Plants / Trees / Materials", "Each", 0d, "4030", "Plants, trees and landscape materials"),
                new ServiceSeed("IRRIGATION", "Irrigation Work", "Each", 0d, "4030", "Irrigation materials and installation"),
                new ServiceSeed("HARDSCAPE", "Hardscape Work", "Each", 0d, "4010", "Hardscape installation"),
                new ServiceSeed("SOD", "Sod / Seed", "Each", 0d, "4030", "Sod, seed and installation"),
                new ServiceSeed("LAND-EQUIP", "Equipment Charge", "Each", 0d, "4040", "Equipment usage or rental"),
                new ServiceSeed("LAND-CHANGE", "Change Order", "Each", 0d, "4060", "Approved change order"),
                new ServiceSeed("OTHER", "Other Service", "Each", 0d, "4080", "Other landscaping service")
            },
            ConstructionBusiness => new[]
            {
                new ServiceSeed("PROJECT", "Construction Project / Contract", "Each", 0d, "4010", "Construction project or contract billing"),
                new ServiceSeed("CONST-HR", "Construction Labor - Hourly", "Hour", 0d, "4020", "Hourly construction labor"),
                new ServiceSeed("MATERIAL", "Materials", "Each", 0d, "4030", "Materials billed to customer"),
                new ServiceSeed("EQUIP", "Equipment Charge", "Each", 0d, "4040", "Equipment usage or rental charge"),
                new ServiceSeed("CHANGE", "Change Order", "Each", 0d, "4060", "Approved change order"),
                new ServiceSeed("MOB", "Mobilization / Travel", "Each", 0d, "4050", "Mobilization or reimbursed job cost"),
                new ServiceSeed("SUBCON", "Subcontracted Work", "Each", 0d, "4010", "Subcontracted work billed to customer"),
                new ServiceSeed("CANCEL", "Cancellation / Restocking Fee", "Each", 0d, "4070", "Cancellation or restocking fee"),
                new ServiceSeed("OTHER", "Other Service", "Each", 0d, "4080", "Other construction service")
            },
            TruckingBusiness => new[]
            {
                new ServiceSeed("FREIGHT", "Freight / Load", "Each", 0d, "4010", "Freight or load charge"),
                new ServiceSeed("LINEHAUL", "Linehaul / Mileage", "Mile", 0d, "4030", "Linehaul or mileage charge"),
                new ServiceSeed("TRUCK-HR", "Trucking - Hourly", "Hour", 0d, "4020", "Hourly truck service"),
                new ServiceSeed("FUEL-SUR", "Fuel Surcharge", "Each", 0d, "4040", "Fuel surcharge"),
                new ServiceSeed("TRUCK-DET", "Detention", "Hour", 0d, "4060", "Detention or waiting time"),
                new ServiceSeed("TRUCK-OTHER", "Other Accessorial", "Each", 0d, "4080", "Other trucking accessorial"),
                new ServiceSeed("CANCEL", "Cancellation / TONU", "Each", 0d, "4070", "Cancellation or truck ordered not used")
            },
            RestaurantBusiness => new[]
            {
                new ServiceSeed("FOOD", "Food Sales", "Each", 0d, "4010", "Food sales"),
                new ServiceSeed("BEVERAGE", "Beverage Sales", "Each", 0d, "4020", "Beverage sales"),
                new ServiceSeed("CATER", "Catering", "Each", 0d, "4030", "Catering order or event"),
                new ServiceSeed("DELIVERY", "Delivery / Service Fee", "Each", 0d, "4040", "Delivery or service fee"),
                new ServiceSeed("EVENT", "Private Event", "Each", 0d, "4060", "Private event or room charge"),
                new ServiceSeed("OTHER", "Other Restaurant Revenue", "Each", 0d, "4080", "Other restaurant revenue")
            },
            _ => new[]
            {
                new ServiceSeed("DAY", "Pilot Service - Daily", "Day", 650d, "4010", "Pilot car service - daily rate"),
                new ServiceSeed("4HR", "4 Hour Minimum", "Each", 260d, "4020", "Four hour minimum pilot service"),
                new ServiceSeed("HOUR", "Pilot Service - Hourly", "Hour", 65d, "4020", "Pilot car service - hourly rate"),
                new ServiceSeed("MILE", "Mileage", "Mile", 2.00d, "4030", "Mileage charge"),
                new ServiceSeed("OVERNIGHT", "Overnight Stay", "Night", 150d, "4040", "Overnight stay"),
                new ServiceSeed("PERDIEM", "Per Diem", "Day", 30d, "4050", "Per diem"),
                new ServiceSeed("DETENTION", "Detention / Waiting", "Hour", 65d, "4060", "Detention / waiting time"),
                new ServiceSeed("CANCEL", "Cancellation Fee", "Each", 0d, "4070", "Cancellation fee"),
                new ServiceSeed("OTHER", "Other Service", "Each", 0d, "4080", "Other pilot service")
            }
        };
    }

    /// <summary>
    /// Goes through the caller's transaction, unlike SettingsService.Set, and requires a unique
    /// constraint on Settings.Key for ON CONFLICT to apply.
    /// </summary>
    private static void UpsertSetting(Microsoft.Data.Sqlite.SqliteConnection c, Microsoft.Data.Sqlite.SqliteTransaction tx, string key, string value)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO Settings(Key,Value) VALUES($k,$v) ON CONFLICT(Key) DO UPDATE SET Value=excluded.Value";
        cmd.Parameters.AddWithValue("$k", key);
        cmd.Parameters.AddWithValue("$v", value);
        cmd.ExecuteNonQuery();
    }
}
