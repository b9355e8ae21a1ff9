/*
 * Serves the construction estimator's template catalog by merging line items that are built in
 * code with user-defined custom items. The custom items are stored together as one JSON array in a
 * single settings value. Callers narrow the catalog step by step, from category to work type to
 * assembly to items, and each step filters the merged set by case-insensitive matches on the
 * earlier choices. The "Custom / Build Your Own" assembly works as a sentinel: it sends item
 * lookup to custom items plus a blank starter line. Saves and deletes rewrite the whole JSON array
 * and write an audit record inside one database transaction. Nothing is cached, so every call
 * rebuilds the system items and rereads the custom list.
 */
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;
using IxvoLor.App.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace IxvoLor.App.Services;

/// <summary>
/// Apart from the stored custom list, the class holds no state. Every public entry point except
/// ToEstimateLine first demands a Jobs permission, so a caller without it gets the permission
/// failure before any data is read.
/// </summary>
public static class ConstructionEstimatorTemplateService
{
    /// <summary>
    /// Settings key under which the entire custom item list is stored as one serialized JSON array.
    /// Every save or delete replaces this whole value.
    /// </summary>
    private const string CustomItemsKey = "Estimator.Construction.CustomItems.v1";
    /// <summary>
    /// Sentinel assembly name. GetAssemblies always offers it, and GetItems treats it as "custom
    /// items only plus a starter line". Custom items saved with a blank assembly are listed under
    /// it.
    /// </summary>
    private const string CustomAssemblyName = "Custom / Build Your Own";

    /// <summary>
    /// Fixed category list that GetCategories merges with the categories of stored custom items.
    /// Only three of these categories have entries in BuiltInWorkTypes.
    /// </summary>
    private static readonly string[] BuiltInCategories =
    {
        "General Conditions",
        "Demolition / Existing Conditions",
        "Concrete",
        "Masonry",
        "Metals",
        "Carpentry / Framing",
        "Roofing",
        "Waterproofing / Insulation / Siding",
        "Doors / Windows",
        "Glass & Glazing",
        "Drywall",
        "Tile",
        "Flooring",
        "Painting & Coatings",
        "Casework / Countertops",
        "Plumbing",
        "HVAC",
        "Electrical",
        "Low Voltage / Security",
        "Excavation / Earthwork",
        "Paving",
        "Landscaping / Site Improvements",
        "Utilities",
        "Specialty / Other"
    };

    /// <summary>
    /// Preset work types per category, looked up case-insensitively. GetWorkTypes adds the work
    /// types of matching system and custom items on top of these, so a category can offer work
    /// types that are not listed here.
    /// </summary>
    private static readonly Dictionary<string, string[]> BuiltInWorkTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Painting & Coatings"] = new[]
        {
            "Interior",
            "Exterior",
            "Cabinets",
            "Trim / Doors",
            "Commercial",
            "Other"
        },
        ["Concrete"] = new[]
        {
            "Flatwork",
            "Foundations",
            "Walls",
            "Decorative",
            "Repair / Resurfacing",
            "Cutting / Core Drilling",
            "Demolition / Removal"
        },
        ["Glass & Glazing"] = new[]
        {
            "Glass Replacement",
            "Windows",
            "Storefront",
            "Aluminum Entrances",
            "Curtain Wall",
            "Interior Glass",
            "Shower Enclosures",
            "Mirrors",
            "Skylights",
            "Specialty / Safety Glass",
            "Reglazing / Sealant"
        }
    };

    /// <summary>
    /// Returns built-in categories plus any category used by a custom item, with blanks dropped.
    /// Duplicates that differ only in case are removed, and Distinct keeps the first spelling seen.
    /// Built-ins come first in the concatenation, so "concrete" on a custom item collapses into the
    /// built-in "Concrete".
    /// </summary>
    public static IReadOnlyList<string> GetCategories()
    {
        PermissionService.Demand(PermissionService.Code("Jobs", "View"), "view construction estimator templates");
        // The final OrderBy uses the default string comparer, so the list is sorted alphabetically
        // rather than kept in the array's declared order.
        return BuiltInCategories
            .Concat(LoadCustomItems().Select(x => x.Category))
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x)
            .ToList();
    }

    /// <summary>
    /// Builds the work-type list for one category from three sources: the preset list, the work
    /// types of system and custom items in that category, and a "General / Custom" fallback when
    /// both are empty. For example, "Tile" has no presets and no system items, so with no custom
    /// Tile items it yields just "General / Custom".
    /// </summary>
    public static IReadOnlyList<string> GetWorkTypes(string category)
    {
        PermissionService.Demand(PermissionService.Code("Jobs", "View"), "view construction estimator templates");

        var result = new List<string>();
        // A null category is turned into "" before the lookup because Dictionary.TryGetValue
        // throws on a null key. The empty key never matches a preset, so a null category falls
        // through to the item scan.
        if (BuiltInWorkTypes.TryGetValue(category ?? "", out var builtIn))
            result.AddRange(builtIn);

        result.AddRange(GetAllItems()
            .Where(x => x.Category.Equals(category ?? "", StringComparison.OrdinalIgnoreCase))
            .Select(x => x.WorkType));

        // The fallback is decided before the blank filter and dedupe below. It only fires when
        // neither the presets nor the items contributed any entry at all.
        if (result.Count == 0)
            result.Add("General / Custom");

        // Dedupe is case-insensitive, so a custom item typed "interior" does not add a second
        // entry next to the preset "Interior".
        return result.Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x)
            .ToList();
    }

    /// <summary>
    /// Lists the distinct assembly names among system and custom items that match both the category
    /// and the work type. Items with a blank assembly are shown under the custom sentinel name.
    /// </summary>
    public static IReadOnlyList<string> GetAssemblies(string category, string workType)
    {
        PermissionService.Demand(PermissionService.Code("Jobs", "View"), "view construction estimator templates");
        var assemblies = GetAllItems()
            .Where(x => x.Category.Equals(category ?? "", StringComparison.OrdinalIgnoreCase)
                        && x.WorkType.Equals(workType ?? "", StringComparison.OrdinalIgnoreCase))
            .Select(x => string.IsNullOrWhiteSpace(x.Assembly) ? CustomAssemblyName : x.Assembly)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x)
            .ToList();

        // The sentinel is appended after sorting, so it sits at the end of the list unless some
        // item already carried that name. In that case it stays in its sorted position and is not
        // added twice. The result therefore always offers the custom option, even when no items
        // match and the list would otherwise be empty.
        if (!assemblies.Contains(CustomAssemblyName, StringComparer.OrdinalIgnoreCase))
            assemblies.Add(CustomAssemblyName);

        return assemblies;
    }

    /// <summary>
    /// Returns template items for a category and work type, optionally narrowed to one assembly. A
    /// null or blank assembly returns every matching item, ordered by assembly and then by item
    /// name.
    /// </summary>
    public static IReadOnlyList<ConstructionTemplateItem> GetItems(string category, string workType, string? assembly = null)
    {
        PermissionService.Demand(PermissionService.Code("Jobs", "View"), "view construction estimator templates");

        // Custom branch: only stored custom items are searched here, never system items. It takes
        // those whose assembly is blank or equals the sentinel, sorts them by name, and then
        // appends one freshly built starter line. This branch never returns an empty list.
        if (string.Equals(assembly, CustomAssemblyName, StringComparison.OrdinalIgnoreCase))
            return LoadCustomItems()
                .Where(x => x.Category.Equals(category ?? "", StringComparison.OrdinalIgnoreCase)
                            && x.WorkType.Equals(workType ?? "", StringComparison.OrdinalIgnoreCase)
                            && (string.IsNullOrWhiteSpace(x.Assembly)
                                || x.Assembly.Equals(CustomAssemblyName, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(x => x.ItemName)
                .Concat(new[]
                {
                    new ConstructionTemplateItem
                    {
                        // The starter line falls back to "Specialty / Other" and "General /
                        // Custom" when the inputs are blank, and it trims non-blank inputs. Trim
                        // is only reached after the blank check has passed. It is flagged
                        // IsSystem, carries 30 percent markup and uses manual quantity entry.
                        Category = string.IsNullOrWhiteSpace(category) ? "Specialty / Other" : category.Trim(),
                        WorkType = string.IsNullOrWhiteSpace(workType) ? "General / Custom" : workType.Trim(),
                        Assembly = CustomAssemblyName,
                        ItemName = "Custom Estimate Item",
                        Description = "Rename this line and enter the quantity, unit costs, markup and SOV cost category for the work being estimated.",
                        Unit = "Each",
                        QuantityMode = "Manual",
                        MarkupPercent = 30,
                        SovCategory = "Other",
                        IsSystem = true
                    }
                })
                .ToList();

        // The scoped query is lazy and is enumerated once by the ToList below. LoadCustomItems has
        // already run inside GetAllItems by this point, so the custom list is read once per call.
        var scoped = GetAllItems().Where(x =>
            x.Category.Equals(category ?? "", StringComparison.OrdinalIgnoreCase)
            && x.WorkType.Equals(workType ?? "", StringComparison.OrdinalIgnoreCase));

        // A named assembly is matched exactly, ignoring case. Custom items saved with a blank
        // assembly therefore do not appear under any named assembly, only under the sentinel.
        if (!string.IsNullOrWhiteSpace(assembly))
            scoped = scoped.Where(x => x.Assembly.Equals(assembly, StringComparison.OrdinalIgnoreCase));

        var result = scoped.OrderBy(x => x.Assembly).ThenBy(x => x.ItemName).ToList();

        // When nothing matches and both category and work type are non-blank, the call falls back
        // to the custom branch, which returns the starter line. This recursion cannot repeat,
        // because the custom branch returns before reaching this point. For example, ("Tile",
        // "Floor", null) finds no items and comes back with the single "Custom Estimate Item"
        // line. A blank category or work type skips the fallback and returns the empty list.
        if (result.Count == 0 && !string.IsNullOrWhiteSpace(category) && !string.IsNullOrWhiteSpace(workType))
            return GetItems(category, workType, CustomAssemblyName);

        return result;
    }

    /// <summary>
    /// Returns a newly deserialized list on each call, so a caller's changes to it are not
    /// persisted unless they go through SaveCustomItem.
    /// </summary>
    public static IReadOnlyList<ConstructionTemplateItem> GetCustomItems()
    {
        PermissionService.Demand(PermissionService.Code("Jobs", "View"), "view construction estimator custom templates");
        return LoadCustomItems();
    }

    /// <summary>
    /// Inserts or replaces a custom item, matched on the four-part identity of category, work type,
    /// assembly and item name, ignoring case. The order is permission, then the license write
    /// check, then validation, so a read-only license fails before any field errors are reported.
    /// </summary>
    public static void SaveCustomItem(ConstructionTemplateItem item)
    {
        PermissionService.Demand(PermissionService.Code("Jobs", "Edit"), "save a construction estimator custom template");
        LicenseService.EnsureWriteAllowed("saving a construction estimator custom template");

        // Assembly is not required. A null assembly is compared as "" throughout, and
        // GetAssemblies and GetItems list it under the custom sentinel.
        if (string.IsNullOrWhiteSpace(item.Category))
            throw new InvalidOperationException("Category is required.");
        if (string.IsNullOrWhiteSpace(item.WorkType))
            throw new InvalidOperationException("Type of Work is required.");
        if (string.IsNullOrWhiteSpace(item.ItemName))
            throw new InvalidOperationException("Item Name is required.");
        // Rejects an item whose four-part identity equals a system item. This keeps a custom entry
        // from shadowing a system one under the same identity. Every system item has a non-empty
        // assembly, so an item with a blank assembly never trips this check.
        if (SystemItems().Any(x => x.Category.Equals(item.Category, StringComparison.OrdinalIgnoreCase)
                                  && x.WorkType.Equals(item.WorkType, StringComparison.OrdinalIgnoreCase)
                                  && x.Assembly.Equals(item.Assembly ?? "", StringComparison.OrdinalIgnoreCase)
                                  && x.ItemName.Equals(item.ItemName, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("That name belongs to a protected IxvoLor system template item. Rename the custom item instead of overwriting the system template.");
        }

        // This mutates the caller's object before it is stored. The saved JSON and the caller's
        // instance then both report the item as custom, even if it came from a system template.
        item.IsSystem = false;
        var customItems = LoadCustomItems();
        // The same identity rule as the system check decides between replace and append. Renaming
        // any of the four fields therefore adds a new entry rather than editing the old one.
        var index = customItems.FindIndex(x =>
            x.Category.Equals(item.Category, StringComparison.OrdinalIgnoreCase)
            && x.WorkType.Equals(item.WorkType, StringComparison.OrdinalIgnoreCase)
            && x.Assembly.Equals(item.Assembly ?? "", StringComparison.OrdinalIgnoreCase)
            && x.ItemName.Equals(item.ItemName, StringComparison.OrdinalIgnoreCase));

        // The index also picks the audit action: a replaced entry is logged as EDIT, an appended
        // one as ADD.
        if (index >= 0) customItems[index] = item;
        else customItems.Add(item);

        // The settings write and the audit entry share one transaction. If either throws before
        // Commit, disposing the uncommitted transaction rolls both back, so the list and its audit
        // record stay in step.
        using var conn = Database.Open();
        using var tx = conn.BeginTransaction();
        // The whole list is serialized again, including entries this call did not touch.
        SettingsService.Set(conn, tx, CustomItemsKey, JsonSerializer.Serialize(customItems));
        AuditService.Log(conn, tx, index >= 0 ? "EDIT" : "ADD", "Construction Template", TemplateKey(item), $"{item.Category}; {item.WorkType}; {item.Assembly}; {item.ItemName}");
        tx.Commit();
    }

    /// <summary>
    /// Removes custom items matching the four-part identity and rewrites the stored list. System
    /// items live only in code, so asking to delete one finds nothing here and throws.
    /// </summary>
    public static void DeleteCustomItem(ConstructionTemplateItem item)
    {
        PermissionService.Demand(PermissionService.Code("Jobs", "Edit"), "delete a construction estimator custom template");
        LicenseService.EnsureWriteAllowed("deleting a construction estimator custom template");

        var customItems = LoadCustomItems();
        // RemoveAll deletes every match, so if duplicates with the same identity were ever stored,
        // all of them go in one call. The audit record is still written once.
        var removed = customItems.RemoveAll(x =>
            x.Category.Equals(item.Category, StringComparison.OrdinalIgnoreCase)
            && x.WorkType.Equals(item.WorkType, StringComparison.OrdinalIgnoreCase)
            && x.Assembly.Equals(item.Assembly ?? "", StringComparison.OrdinalIgnoreCase)
            && x.ItemName.Equals(item.ItemName, StringComparison.OrdinalIgnoreCase));
        // The check runs before the database is opened, so a missing item leaves storage and the
        // audit log untouched.
        if (removed == 0) throw new InvalidOperationException("The construction estimator custom template could not be found.");

        using var conn = Database.Open();
        using var tx = conn.BeginTransaction();
        SettingsService.Set(conn, tx, CustomItemsKey, JsonSerializer.Serialize(customItems));
        AuditService.Log(conn, tx, "DELETE", "Construction Template", TemplateKey(item), $"{item.Category}; {item.WorkType}; {item.Assembly}; {item.ItemName}");
        tx.Commit();
    }

    /// <summary>
    /// Audit key joining the four identity fields with pipes, for example
    /// "Concrete|Flatwork|Forms|Forms". A null assembly renders as an empty segment, giving two
    /// adjacent pipes.
    /// </summary>
    private static string TemplateKey(ConstructionTemplateItem item)
        => $"{item.Category}|{item.WorkType}|{item.Assembly}|{item.ItemName}";

    /// <summary>
    /// Copies a template into a new estimate line, starting the quantity at 1. It performs no
    /// permission check. The template's assembly and quantity mode are not assigned to the line
    /// here.
    /// </summary>
    public static ConstructionEstimateLineRow ToEstimateLine(ConstructionTemplateItem item)
    {
        // Blank Unit and SovCategory values fall back to "Each" and "Other". This means a custom
        // item saved without them still produces a usable line.
        return new ConstructionEstimateLineRow
        {
            Category = item.Category,
            WorkType = item.WorkType,
            ItemName = item.ItemName,
            Description = item.Description,
            Quantity = 1,
            Unit = string.IsNullOrWhiteSpace(item.Unit) ? "Each" : item.Unit,
            MaterialUnitCost = item.MaterialUnitCost,
            LaborUnitCost = item.LaborUnitCost,
            EquipmentUnitCost = item.EquipmentUnitCost,
            SubcontractorUnitCost = item.SubcontractorUnitCost,
            OtherUnitCost = item.OtherUnitCost,
            WastePercent = item.WastePercent,
            MarkupPercent = item.MarkupPercent,
            SovCategory = string.IsNullOrWhiteSpace(item.SovCategory) ? "Other" : item.SovCategory
        };
    }

    /// <summary>
    /// Reads and parses the stored custom list. A missing or blank value gives an empty list, and
    /// JSON "null" also gives an empty list through the null-coalesce.
    /// </summary>
    private static List<ConstructionTemplateItem> LoadCustomItems()
    {
        try
        {
            var raw = SettingsService.Get(CustomItemsKey, "");
            if (string.IsNullOrWhiteSpace(raw)) return new List<ConstructionTemplateItem>();
            return JsonSerializer.Deserialize<List<ConstructionTemplateItem>>(raw) ?? new List<ConstructionTemplateItem>();
        }
        catch
        {
            // Any failure, including a read error or JSON that does not parse, is treated as "no
            // custom items". The next SaveCustomItem then starts from this empty list, so the
            // stored value is overwritten with only the item being saved.
            return new List<ConstructionTemplateItem>();
        }
    }

    /// <summary>
    /// System items come first, so in GetWorkTypes and GetCategories-style dedupes the system
    /// spelling of a name wins over a custom variant. LoadCustomItems runs as soon as this method
    /// is called, while SystemItems() stays lazy until enumerated.
    /// </summary>
    private static IEnumerable<ConstructionTemplateItem> GetAllItems() => SystemItems().Concat(LoadCustomItems());

    /// <summary>
    /// Iterator that builds new system template objects on every enumeration. A caller that edits a
    /// returned item does not change what later calls see. Items are yielded group by group in the
    /// order declared; the grouping only affects output order where callers do not sort.
    /// </summary>
    private static IEnumerable<ConstructionTemplateItem> SystemItems()
    {
        // General items, one assembly each. The French door and Doors / Windows window replacement
        // lines get the opening-in-inches quantity mode from Item. Flooring, drywall and roofing
        // carry waste percentages of 5, 10 and 10.
        foreach (var item in new[]
        {
            Item("Doors / Windows", "French Doors", "French Door Conversion", "French Door Conversion", "Convert an existing doorway/opening to a French door system. Add opening dimensions, door/material cost, labor, trim/hardware and disposal as needed.", "EA", "Doors / Windows"),
            Item("Doors / Windows", "Windows", "Window Replacement", "Window Replacement", "Remove and replace an existing window. Include unit, flashing/sealants, trim, disposal and installation labor as needed.", "EA", "Doors / Windows"),
            Item("Carpentry / Framing", "Openings", "Doorway / Opening Modification", "Opening Modification", "Modify or frame an opening, including demolition, framing/header work and finish carpentry as required.", "EA", "Carpentry / Framing"),
            Item("Flooring", "Installation", "Flooring Installation", "Flooring Installation", "Install flooring by measured area. Enter material cost per square foot, labor per square foot and any preparation or disposal under Other.", "SQ FT", "Flooring", 5),
            Item("Drywall", "Repair / Installation", "Drywall Work", "Drywall Repair / Installation", "Drywall repair or installation by measured area. Include board/materials, labor, finish and related costs.", "SQ FT", "Drywall", 10),
            Item("Roofing", "Repair / Installation", "Roofing Work", "Roofing Repair / Installation", "Roofing repair or installation. Enter the measured quantity and company-specific material/labor costs.", "SQ FT", "Roofing", 10),
            Item("Landscaping / Site Improvements", "General Landscaping", "Landscape Work", "Landscape Work", "Landscape labor/material work. Use quantity and unit appropriate for the scope, then enter company-specific costs.", "EA", "Landscaping", 0)
        })
            yield return item;

        foreach (var item in new[]
        {
            Item("Painting & Coatings", "Interior", "Interior Walls & Ceilings", "Surface Preparation", "Patching, sanding, caulking and surface preparation", "SQ FT", "Preparation", 0),
            Item("Painting & Coatings", "Interior", "Interior Walls & Ceilings", "Primer / Paint Materials", "Primer, finish paint and coatings", "SQ FT", "Materials", 10),
            Item("Painting & Coatings", "Interior", "Interior Walls & Ceilings", "Painting Labor", "Application labor", "SQ FT", "Labor", 0),
            Item("Painting & Coatings", "Interior", "Interior Walls & Ceilings", "Masking / Supplies", "Tape, plastic, paper, rollers and sundries", "LS", "Materials", 10),
            Item("Painting & Coatings", "Interior", "Interior Walls & Ceilings", "Equipment / Access", "Ladders, lift or access equipment", "DAY", "Equipment", 0),
            Item("Painting & Coatings", "Exterior", "Exterior Painting", "Pressure Wash / Prep", "Cleaning, scraping, sanding and exterior preparation", "SQ FT", "Preparation", 0),
            Item("Painting & Coatings", "Exterior", "Exterior Painting", "Exterior Coating Materials", "Primer, paint, stain or coating materials", "SQ FT", "Materials", 10),
            Item("Painting & Coatings", "Exterior", "Exterior Painting", "Exterior Painting Labor", "Exterior application labor", "SQ FT", "Labor", 0),
            Item("Painting & Coatings", "Trim / Doors", "Trim / Doors", "Trim / Door Materials", "Paint, primer and sundries for trim and doors", "LF", "Materials", 10),
            Item("Painting & Coatings", "Trim / Doors", "Trim / Doors", "Trim / Door Labor", "Prep and finish labor for trim and doors", "LF", "Labor", 0)
        })
            yield return item;

        foreach (var item in new[]
        {
            Item("Painting & Coatings", "Cabinets", "Cabinet Painting", "Surface Preparation", "Clean, degloss, sand, patch and prepare cabinet surfaces", "SQ FT", "Preparation", 0),
            Item("Painting & Coatings", "Cabinets", "Cabinet Painting", "Primer / Coating Materials", "Bonding primer, cabinet enamel and finish materials", "SQ FT", "Materials", 10),
            Item("Painting & Coatings", "Cabinets", "Cabinet Painting", "Cabinet Painting Labor", "Mask, spray/brush/roll and finish cabinets", "SQ FT", "Labor", 0),
            Item("Painting & Coatings", "Cabinets", "Cabinet Painting", "Masking / Protection", "Paper, plastic, tape and containment materials", "LS", "Materials", 10),
            Item("Painting & Coatings", "Commercial", "Commercial Painting", "Mobilization / Protection", "Mobilization, protection, masking and occupied-space controls", "LS", "General Conditions", 0),
            Item("Painting & Coatings", "Commercial", "Commercial Painting", "Surface Preparation", "Commercial surface preparation and repairs", "SQ FT", "Preparation", 0),
            Item("Painting & Coatings", "Commercial", "Commercial Painting", "Paint / Coating Materials", "Commercial primers, paints and specialty coatings", "SQ FT", "Materials", 10),
            Item("Painting & Coatings", "Commercial", "Commercial Painting", "Application Labor", "Commercial coating application labor", "SQ FT", "Labor", 0),
            Item("Painting & Coatings", "Commercial", "Commercial Painting", "Lift / Access Equipment", "Scaffold, lift or access equipment", "DAY", "Equipment", 0),
            Item("Painting & Coatings", "Other", "Custom Painting", "Preparation", "Custom painting preparation", "LS", "Preparation", 0),
            Item("Painting & Coatings", "Other", "Custom Painting", "Materials", "Custom paint/coating materials", "LS", "Materials", 10),
            Item("Painting & Coatings", "Other", "Custom Painting", "Labor", "Custom painting labor", "LS", "Labor", 0)
        })
            yield return item;

        // In the concrete groups, material in CY is given 7 percent waste, base, forms,
        // reinforcing and sealing 5, and labor and demolition 0. Items in CY get the
        // concrete-volume quantity mode.
        foreach (var item in new[]
        {
            // Concrete flatwork / slabs
            Item("Concrete", "Flatwork", "Concrete Driveway / Patio / Slab", "Demolition / Removal", "Remove existing pavement or concrete and haul off", "SQ FT", "Demolition", 0),
            Item("Concrete", "Flatwork", "Concrete Driveway / Patio / Slab", "Excavation / Base", "Excavation, grading, compaction and aggregate base", "SQ FT", "Excavation / Base", 5),
            Item("Concrete", "Flatwork", "Concrete Driveway / Patio / Slab", "Forms", "Form lumber, stakes and form labor", "LF", "Forms", 5),
            Item("Concrete", "Flatwork", "Concrete Driveway / Patio / Slab", "Reinforcing", "Rebar, mesh, chairs and installation", "SQ FT", "Reinforcing", 5),
            Item("Concrete", "Flatwork", "Concrete Driveway / Patio / Slab", "Concrete Material", "Ready-mix concrete material", "CY", "Concrete Material", 7),
            Item("Concrete", "Flatwork", "Concrete Driveway / Patio / Slab", "Pump / Equipment", "Concrete pump, buggy, skid steer or placing equipment", "LS", "Equipment", 0),
            Item("Concrete", "Flatwork", "Concrete Driveway / Patio / Slab", "Placement / Finish Labor", "Place, screed, float, finish and joint labor", "SQ FT", "Labor", 0),
            Item("Concrete", "Flatwork", "Concrete Driveway / Patio / Slab", "Cure / Seal", "Curing compound, sealer and final protection", "SQ FT", "Cure / Seal", 5),

            // Concrete foundations / footings
            Item("Concrete", "Foundations", "Footings / Foundations", "Excavation", "Foundation excavation and spoils handling", "CY", "Excavation", 0),
            Item("Concrete", "Foundations", "Footings / Foundations", "Forms", "Foundation formwork", "SQ FT", "Forms", 5),
            Item("Concrete", "Foundations", "Footings / Foundations", "Reinforcing", "Foundation reinforcing steel", "LB", "Reinforcing", 5),
            Item("Concrete", "Foundations", "Footings / Foundations", "Concrete Material", "Foundation concrete", "CY", "Concrete Material", 7),
            Item("Concrete", "Foundations", "Footings / Foundations", "Placement Labor / Equipment", "Place, vibrate and finish foundation concrete", "CY", "Labor / Equipment", 0),

            // Concrete repair
            Item("Concrete", "Repair / Resurfacing", "Concrete Repair", "Surface Preparation", "Saw cut, chip, grind and prepare repair area", "SQ FT", "Preparation", 0),
            Item("Concrete", "Repair / Resurfacing", "Concrete Repair", "Repair Material", "Repair mortar, epoxy or overlay material", "SQ FT", "Materials", 10),
            Item("Concrete", "Repair / Resurfacing", "Concrete Repair", "Repair Labor", "Install and finish repair system", "SQ FT", "Labor", 0)
        })
            yield return item;

        foreach (var item in new[]
        {
            Item("Concrete", "Walls", "Concrete Walls", "Forms", "Wall formwork, ties and accessories", "SQ FT", "Forms", 5),
            Item("Concrete", "Walls", "Concrete Walls", "Reinforcing", "Wall reinforcing steel and installation", "LB", "Reinforcing", 5),
            Item("Concrete", "Walls", "Concrete Walls", "Concrete Material", "Ready-mix concrete for walls", "CY", "Concrete Material", 7),
            Item("Concrete", "Walls", "Concrete Walls", "Placement Labor / Equipment", "Place, vibrate, strip and finish wall concrete", "CY", "Labor / Equipment", 0),

            Item("Concrete", "Decorative", "Stamped / Decorative Concrete", "Base / Preparation", "Subgrade preparation and aggregate base", "SQ FT", "Excavation / Base", 5),
            Item("Concrete", "Decorative", "Stamped / Decorative Concrete", "Concrete Material", "Decorative concrete material", "CY", "Concrete Material", 7),
            Item("Concrete", "Decorative", "Stamped / Decorative Concrete", "Color / Release Materials", "Integral color, release, stain or decorative materials", "SQ FT", "Materials", 10),
            Item("Concrete", "Decorative", "Stamped / Decorative Concrete", "Stamp / Finish Labor", "Stamping, finishing, detailing and wash-down labor", "SQ FT", "Labor", 0),
            Item("Concrete", "Decorative", "Stamped / Decorative Concrete", "Sealer", "Decorative concrete sealer", "SQ FT", "Cure / Seal", 5),

            Item("Concrete", "Cutting / Core Drilling", "Concrete Cutting / Core Drilling", "Layout / Setup", "Layout, mobilization and protection", "LS", "General Conditions", 0),
            Item("Concrete", "Cutting / Core Drilling", "Concrete Cutting / Core Drilling", "Saw Cutting", "Slab or wall saw cutting", "LF", "Cutting", 0),
            Item("Concrete", "Cutting / Core Drilling", "Concrete Cutting / Core Drilling", "Core Drilling", "Core drilling openings", "EA", "Cutting", 0),
            Item("Concrete", "Cutting / Core Drilling", "Concrete Cutting / Core Drilling", "Equipment", "Saw, core rig, water control and related equipment", "DAY", "Equipment", 0),
            Item("Concrete", "Cutting / Core Drilling", "Concrete Cutting / Core Drilling", "Cleanup / Disposal", "Slurry control, cleanup and disposal", "LS", "Demolition", 0),
            Item("Concrete", "Demolition / Removal", "Concrete Demolition", "Saw Cutting / Isolation", "Saw cut limits and isolate demolition area", "LF", "Demolition", 0),
            Item("Concrete", "Demolition / Removal", "Concrete Demolition", "Demolition Labor", "Break, remove and load concrete", "SQ FT", "Demolition", 0),
            Item("Concrete", "Demolition / Removal", "Concrete Demolition", "Equipment", "Breaker, skid steer, excavator or demolition equipment", "DAY", "Equipment", 0),
            Item("Concrete", "Demolition / Removal", "Concrete Demolition", "Haul-Off / Disposal", "Trucking, dump fees and disposal", "LS", "Disposal", 0)
        })
            yield return item;

        // Glass items measured in SQ FT get the glass-area-in-inches mode instead of the
        // feet-based area mode. Their EA, LS and DAY lines fall through to manual entry.
        foreach (var item in new[]
        {
            // Glass & Glazing
            // Aluminum storefront
            Item("Glass & Glazing", "Storefront", "Aluminum Storefront", "Frame / Extrusions", "Aluminum storefront framing and accessories", "LF", "Frames", 5),
            Item("Glass & Glazing", "Storefront", "Aluminum Storefront", "Glass Units", "Glass lites / insulated glass units", "SQ FT", "Glass", 5),
            Item("Glass & Glazing", "Storefront", "Aluminum Storefront", "Doors / Hardware", "Entrances, pivots, closers, locks and hardware", "EA", "Doors / Hardware", 0),
            Item("Glass & Glazing", "Storefront", "Aluminum Storefront", "Sealants / Gaskets", "Perimeter sealants, setting blocks and gaskets", "LF", "Sealants", 10),
            Item("Glass & Glazing", "Storefront", "Aluminum Storefront", "Removal / Disposal", "Remove existing glazing/storefront and dispose", "SQ FT", "Demolition", 0),
            Item("Glass & Glazing", "Storefront", "Aluminum Storefront", "Installation Labor", "Storefront and glazing installation labor", "SQ FT", "Labor", 0),
            Item("Glass & Glazing", "Storefront", "Aluminum Storefront", "Lift / Equipment", "Lift, scaffold, suction equipment and access", "DAY", "Equipment", 0),

            // Glass replacement
            Item("Glass & Glazing", "Glass Replacement", "Glass Replacement", "Replacement Glass", "Replacement lite / insulated unit", "SQ FT", "Glass", 5),
            Item("Glass & Glazing", "Glass Replacement", "Glass Replacement", "Glazing Labor", "Remove, prepare opening and reglaze", "SQ FT", "Labor", 0),
            Item("Glass & Glazing", "Glass Replacement", "Glass Replacement", "Sealants / Setting Materials", "Sealants, tape, blocks and glazing materials", "LF", "Sealants", 10),

            // Interior glass
            Item("Glass & Glazing", "Interior Glass", "Interior Glass Partition", "Glass Panels", "Tempered or laminated interior glass panels", "SQ FT", "Glass", 5),
            Item("Glass & Glazing", "Interior Glass", "Interior Glass Partition", "Channels / Hardware", "Channels, clips, patch fittings and hardware", "LF", "Hardware / Frames", 5),
            Item("Glass & Glazing", "Interior Glass", "Interior Glass Partition", "Installation Labor", "Interior glass installation labor", "SQ FT", "Labor", 0),

            // Shower enclosures
            Item("Glass & Glazing", "Shower Enclosures", "Shower Enclosure", "Shower Glass", "Tempered shower glass", "SQ FT", "Glass", 5),
            Item("Glass & Glazing", "Shower Enclosures", "Shower Enclosure", "Shower Hardware", "Hinges, clamps, handles and channels", "EA", "Hardware", 0),
            Item("Glass & Glazing", "Shower Enclosures", "Shower Enclosure", "Installation Labor", "Measure, install and seal enclosure", "EA", "Labor", 0),

            // Windows
            Item("Glass & Glazing", "Windows", "Window Replacement", "Window / IGU Unit", "Replacement window or insulated glass unit", "EA", "Windows / Glass", 5),
            Item("Glass & Glazing", "Windows", "Window Replacement", "Removal / Disposal", "Remove existing window/glazing and dispose", "EA", "Demolition", 0),
            Item("Glass & Glazing", "Windows", "Window Replacement", "Installation Labor", "Set, shim, fasten and glaze replacement window", "EA", "Labor", 0),
            Item("Glass & Glazing", "Windows", "Window Replacement", "Flashing / Sealants", "Flashing, backer rod, sealants and trim materials", "LF", "Sealants", 10),

            // Entrances
            Item("Glass & Glazing", "Aluminum Entrances", "Aluminum Entrance", "Door / Frame System", "Aluminum entrance door and frame system", "EA", "Doors / Frames", 5),
            Item("Glass & Glazing", "Aluminum Entrances", "Aluminum Entrance", "Glass", "Entrance glazing", "SQ FT", "Glass", 5),
            Item("Glass & Glazing", "Aluminum Entrances", "Aluminum Entrance", "Hardware", "Pivots, closers, locks, pulls and entrance hardware", "EA", "Hardware", 0),
            Item("Glass & Glazing", "Aluminum Entrances", "Aluminum Entrance", "Installation Labor", "Install, glaze, adjust and seal entrance", "EA", "Labor", 0),

            // Curtain wall
            Item("Glass & Glazing", "Curtain Wall", "Curtain Wall System", "Frames / Mullions", "Curtain wall framing, mullions and pressure plates", "LF", "Frames", 5),
            Item("Glass & Glazing", "Curtain Wall", "Curtain Wall System", "Glass Units", "Vision/spandrel or insulated glass units", "SQ FT", "Glass", 5),
            Item("Glass & Glazing", "Curtain Wall", "Curtain Wall System", "Anchors / Hardware", "Anchors, fasteners and system accessories", "LS", "Hardware / Frames", 5),
            Item("Glass & Glazing", "Curtain Wall", "Curtain Wall System", "Sealants / Gaskets", "Perimeter and system sealants/gaskets", "LF", "Sealants", 10),
            Item("Glass & Glazing", "Curtain Wall", "Curtain Wall System", "Installation Labor", "Curtain wall framing and glazing labor", "SQ FT", "Labor", 0),
            Item("Glass & Glazing", "Curtain Wall", "Curtain Wall System", "Lift / Access Equipment", "Lifts, scaffold and glazing access equipment", "DAY", "Equipment", 0),

            // Mirrors
            Item("Glass & Glazing", "Mirrors", "Mirror Installation", "Mirror Glass", "Mirror material cut to size", "SQ FT", "Glass", 5),
            Item("Glass & Glazing", "Mirrors", "Mirror Installation", "Mounting Materials", "Mastic, clips, channels and backing materials", "LF", "Hardware", 10),
            Item("Glass & Glazing", "Mirrors", "Mirror Installation", "Installation Labor", "Measure, set, align and install mirrors", "SQ FT", "Labor", 0),

            // Skylights
            Item("Glass & Glazing", "Skylights", "Skylight Installation", "Skylight Unit", "Skylight or roof glazing unit", "EA", "Skylights", 5),
            Item("Glass & Glazing", "Skylights", "Skylight Installation", "Flashing / Sealants", "Flashing, curbs, sealants and weatherproofing materials", "LF", "Sealants", 10),
            Item("Glass & Glazing", "Skylights", "Skylight Installation", "Installation Labor", "Set, flash, glaze and seal skylight", "EA", "Labor", 0),
            Item("Glass & Glazing", "Skylights", "Skylight Installation", "Lift / Access Equipment", "Roof access, lift or scaffold equipment", "DAY", "Equipment", 0),

            // Specialty
            Item("Glass & Glazing", "Specialty / Safety Glass", "Specialty / Safety Glass", "Specialty Glass", "Tempered, laminated, fire-rated or other specialty glass", "SQ FT", "Glass", 5),
            Item("Glass & Glazing", "Specialty / Safety Glass", "Specialty / Safety Glass", "Fabrication", "Holes, notches, polishing, tempering or specialty fabrication", "EA", "Fabrication", 0),
            Item("Glass & Glazing", "Specialty / Safety Glass", "Specialty / Safety Glass", "Hardware / Setting Materials", "Specialty fittings, channels, blocks and sealants", "LS", "Hardware", 5),
            Item("Glass & Glazing", "Specialty / Safety Glass", "Specialty / Safety Glass", "Installation Labor", "Specialty glass installation labor", "SQ FT", "Labor", 0),

            // Reglazing
            Item("Glass & Glazing", "Reglazing / Sealant", "Reglazing / Sealant", "Removal / Preparation", "Remove failed glazing/sealant and prepare opening", "LF", "Preparation", 0),
            Item("Glass & Glazing", "Reglazing / Sealant", "Reglazing / Sealant", "Sealant / Gasket Materials", "Sealant, tape, gaskets, blocks and primers", "LF", "Sealants", 10),
            Item("Glass & Glazing", "Reglazing / Sealant", "Reglazing / Sealant", "Reglazing Labor", "Re-bed, glaze, tool and clean", "LF", "Labor", 0)
        })
            yield return item;
    }

    /// <summary>
    /// Factory for system items: it fills in a fixed 30 percent markup, marks the item as system,
    /// and derives a quantity mode from the name, category and unit. Waste defaults to 0 when not
    /// given.
    /// </summary>
    private static ConstructionTemplateItem Item(
        string category,
        string workType,
        string assembly,
        string name,
        string description,
        string unit,
        string sov,
        double waste = 0)
    {
        // The first match wins. An opening in inches is used for any item named "French Door
        // Conversion", or for "Window Replacement" only in Doors / Windows. Next, glass area
        // applies only to Glass & Glazing items in SQ FT, which is why it is tested before the
        // generic SQ FT case. After that the unit alone chooses volume (CY), area (SQ FT) or
        // linear feet (LF). Every other unit, such as EA, LS, DAY or LB, is manual. For example,
        // ("Glass & Glazing", unit "EA") is not SQ FT, so it becomes "Manual". ("Concrete", unit
        // "SQ FT") becomes "Area — Feet".
        var mode = name.Equals("French Door Conversion", StringComparison.OrdinalIgnoreCase)
                   || (category.Equals("Doors / Windows", StringComparison.OrdinalIgnoreCase) && name.Equals("Window Replacement", StringComparison.OrdinalIgnoreCase))
            ? "Opening — Inches"
            : category.Equals("Glass & Glazing", StringComparison.OrdinalIgnoreCase) && unit.Equals("SQ FT", StringComparison.OrdinalIgnoreCase)
                ? "Glass Area — Inches"
            : unit.Equals("CY", StringComparison.OrdinalIgnoreCase) ? "Concrete Volume — CY"
            : unit.Equals("SQ FT", StringComparison.OrdinalIgnoreCase) ? "Area — Feet"
            : unit.Equals("LF", StringComparison.OrdinalIgnoreCase) ? "Linear — Feet"
            : "Manual";

        // Unit costs are not set here, so system templates carry whatever defaults the model type
        // gives them. The user is expected to enter costs on the estimate line.
        return new ConstructionTemplateItem
        {
            Category = category,
            WorkType = workType,
            Assembly = assembly,
            ItemName = name,
            Description = description,
            Unit = unit,
            QuantityMode = mode,
            WastePercent = waste,
            MarkupPercent = 30,
            SovCategory = sov,
            IsSystem = true
        };
    }
}
