/*
 * Keeps equipment make, model and plate inside a free-form JSON metadata string and classifies
 * trucking asset categories. Parse reads the three namespaced keys back, and Merge writes them
 * while keeping any other keys. The category helpers map a category name to a fleet type of
 * Tractor, Trailer or Other.
 */
using System.Text.Json;

namespace IxvoLor.App.Services;

public sealed record AssetEquipmentMetadata(string Make, string Model, string Plate)
{
    public static AssetEquipmentMetadata Empty { get; } = new("", "", "");
}

public static class AssetEquipmentMetadataService
{
    const string MakeKey="IxvoLor.Equipment.Make";
    const string ModelKey="IxvoLor.Equipment.Model";
    const string PlateKey="IxvoLor.Equipment.Plate";
    const string LegacyRawKey="IxvoLor.LegacyRaw";

    public static AssetEquipmentMetadata Parse(string? json)
    {
        // Blank, malformed or non-object JSON all yield Empty rather than an error. A key that is
        // missing or not a string becomes "".
        if(string.IsNullOrWhiteSpace(json)) return AssetEquipmentMetadata.Empty;
        try
        {
            using var doc=JsonDocument.Parse(json);
            if(doc.RootElement.ValueKind!=JsonValueKind.Object) return AssetEquipmentMetadata.Empty;
            return new AssetEquipmentMetadata(Get(doc.RootElement,MakeKey),Get(doc.RootElement,ModelKey),Get(doc.RootElement,PlateKey));
        }
        catch { return AssetEquipmentMetadata.Empty; }
        static string Get(JsonElement root,string key)=>root.TryGetProperty(key,out JsonElement v)&&v.ValueKind==JsonValueKind.String?v.GetString()??"":"";
    }

    public static string Merge(string? existingJson,string? make,string? model,string? plate)
    {
        // Every existing property is copied through, so unrelated keys survive a merge. Non-object
        // or unparsable text is kept whole under LegacyRawKey.
        var values=new Dictionary<string,object?>(StringComparer.Ordinal);
        if(!string.IsNullOrWhiteSpace(existingJson))
        {
            try
            {
                using var doc=JsonDocument.Parse(existingJson);
                if(doc.RootElement.ValueKind==JsonValueKind.Object)
                    foreach(var p in doc.RootElement.EnumerateObject())
                        values[p.Name]=JsonSerializer.Deserialize<object?>(p.Value.GetRawText());
                else values[LegacyRawKey]=existingJson;
            }
            catch { values[LegacyRawKey]=existingJson; }
        }
        // Null inputs are stored as empty strings and surrounding whitespace is trimmed, so ("  A
        // ", null, "B") stores "A", "", "B".
        values[MakeKey]=(make??"").Trim();
        values[ModelKey]=(model??"").Trim();
        values[PlateKey]=(plate??"").Trim();
        return JsonSerializer.Serialize(values);
    }

    public static readonly string[] TruckingCategories=
    {
        "Power Unit / Tractor","Straight Truck","Pickup / Service Truck","Trailer","Reefer Trailer","Dry Van Trailer","Flatbed Trailer","Step Deck / Drop Deck","Lowboy / RGN",
        "Double Drop","Tanker","Dump Trailer","Hopper / Grain Trailer","Car Hauler","Container Chassis","Dolly","Jeep (Heavy Haul)","Booster","Stinger / Steerable Dolly","PB Piggyback"
    };

    public static bool IsPowerUnitCategory(string? category)
    {
        var c=(category??"").Trim();
        // "Vehicle" counts as a power unit even though it is not in TruckingCategories. The
        // comparison is exact and case-sensitive after trimming.
        return c=="Power Unit / Tractor" || c=="Straight Truck" || c=="Pickup / Service Truck" || c=="Vehicle";
    }

    public static bool IsTrailerCategory(string? category)
        => (category??"").Trim() is "Trailer" or "Booster" or "Reefer Trailer" or "Dry Van Trailer" or "Flatbed Trailer"
            or "Step Deck / Drop Deck" or "Lowboy / RGN" or "Dump Trailer" or "PB Piggyback" or "Double Drop" or "Tanker"
            or "Hopper / Grain Trailer" or "Car Hauler" or "Container Chassis" or "Jeep (Heavy Haul)" or "Dolly" or "Stinger / Steerable Dolly";

    /// <summary>
    /// The power-unit check runs first. For example, " Tanker " trims to a trailer category and
    /// gives "Trailer", while lower-case "trailer" matches nothing and gives "Other".
    /// </summary>
    public static string FleetTypeForCategory(string? category)
        => IsPowerUnitCategory(category) ? "Tractor" : IsTrailerCategory(category) ? "Trailer" : "Other";
}
