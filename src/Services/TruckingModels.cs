/*
 * Data holders for trucking loads: the load record with pricing, equipment and paperwork flags,
 * its estimated cost and customer charge lines, list and profit summaries, and choice items for
 * pickers. Computed properties derive total miles, line amounts, profit, margin and display labels
 * from the stored values. Apart from FleetType, which delegates to AssetEquipmentMetadataService,
 * the types hold no logic beyond these derivations.
 */
namespace IxvoLor.App.Services;

public sealed class TruckingLoadModel
{
    public string Id { get; set; } = "";
    public string LoadNo { get; set; } = "";
    public string JobNo { get; set; } = "";
    public string Customer { get; set; } = "";
    public string BillToType { get; set; } = "Direct Shipper";
    public string CustomerPO { get; set; } = "";
    public string RateConfirmation { get; set; } = "";
    public string Pickup { get; set; } = "";
    public string Delivery { get; set; } = "";
    /// <summary>
    /// Both dates default to midnight of the local date at the time the object is created.
    /// </summary>
    public DateTime PickupAt { get; set; } = DateTime.Today;
    public DateTime DeliveryAt { get; set; } = DateTime.Today;
    public string Commodity { get; set; } = "";
    public double WeightLbs { get; set; }
    public double WidthFt { get; set; }
    public double HeightFt { get; set; }
    public double LengthFt { get; set; }
    public double LoadedMiles { get; set; }
    public double DeadheadMiles { get; set; }
    /// <summary>
    /// Not stored, so it always follows the loaded and deadhead inputs.
    /// </summary>
    public double TotalMiles => LoadedMiles + DeadheadMiles;
    public double RatePerMile { get; set; }
    public double FlatPrice { get; set; }
    public double MarkupPercent { get; set; }
    public double TargetMarginPercent { get; set; }
    public string DriverEmployeeId { get; set; } = "";
    public string DriverName { get; set; } = "";
    public string TractorEquipmentId { get; set; } = "";
    public string TrailerEquipmentId { get; set; } = "";
    public string TractorAssetId { get; set; } = "";
    public string TrailerAssetId { get; set; } = "";
    public string TractorUnit { get; set; } = "";
    public string TrailerUnit { get; set; } = "";
    public string PricingMethod { get; set; } = "Flat / All-In";
    public string Status { get; set; } = "Quoted";
    public string InvoiceId { get; set; } = "";
    public string Notes { get; set; } = "";
    public bool RateConfirmationReceived { get; set; }
    public bool BolReceived { get; set; }
    public bool PodReceived { get; set; }
}

public sealed class TruckingCostRow
{
    public string Id { get; set; } = "";
    public string Category { get; set; } = "";
    public string Description { get; set; } = "";
    public string VendorContactId { get; set; } = "";
    public string VendorName { get; set; } = "";
    public double EstimatedAmount { get; set; }
    public int SortOrder { get; set; }
}

public sealed class TruckingChargeRow
{
    public string Id { get; set; } = "";
    public string ChargeType { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// Defaults to 1 so a new charge's Amount equals its Rate.
    /// </summary>
    public double Quantity { get; set; } = 1;
    public string Unit { get; set; } = "Each";
    public double Rate { get; set; }
    public string RevenueGL { get; set; } = "";
    public int SortOrder { get; set; }
    /// <summary>
    /// E.g. Quantity 3 at Rate 150 gives 450.
    /// </summary>
    public double Amount => Quantity * Rate;
}

public sealed class TruckingLoadListRow
{
    public string Id { get; set; } = "";
    public string LoadNo { get; set; } = "";
    public string JobNo { get; set; } = "";
    public string Customer { get; set; } = "";
    public string Lane { get; set; } = "";
    public DateTime PickupDate { get; set; }
    public string Driver { get; set; } = "";
    public string Equipment { get; set; } = "";
    public double EstimatedCost { get; set; }
    public double QuotedRevenue { get; set; }
    public string Status { get; set; } = "";
    /// <summary>
    /// Negative when estimated cost exceeds quoted revenue.
    /// </summary>
    public double ProjectedProfit => QuotedRevenue - EstimatedCost;
    /// <summary>
    /// Percent of quoted revenue; revenue under half a cent in magnitude gives 0 instead of
    /// dividing by it, e.g. revenue 2000 and cost 1500 give 25.
    /// </summary>
    public double ProjectedMargin => Math.Abs(QuotedRevenue) < 0.005 ? 0 : ProjectedProfit / QuotedRevenue * 100;
}

public sealed class TruckingProfitSnapshot
{
    /// <summary>
    /// Init-only, so a snapshot's inputs are fixed once it is created.
    /// </summary>
    public double EstimatedCost { get; init; }
    public double BaseCustomerPrice { get; init; }
    public double AdditionalCharges { get; init; }
    /// <summary>
    /// Quoted figures derive from base price, charges and estimated cost, while the Actual figures
    /// use the separately supplied actual revenue and cost.
    /// </summary>
    public double QuotedRevenue => BaseCustomerPrice + AdditionalCharges;
    public double ProjectedProfit => QuotedRevenue - EstimatedCost;
    public double ProjectedMargin => Math.Abs(QuotedRevenue) < 0.005 ? 0 : ProjectedProfit / QuotedRevenue * 100;
    public double ActualRevenue { get; init; }
    public double ActualDirectCost { get; init; }
    public double ActualProfit => ActualRevenue - ActualDirectCost;
    public double ActualMargin => Math.Abs(ActualRevenue) < 0.005 ? 0 : ActualProfit / ActualRevenue * 100;
    public double RevenuePerLoadedMile { get; init; }
    /// <summary>
    /// Per-mile values are supplied by the creator, not computed here.
    /// </summary>
    public double ProfitPerTotalMile { get; init; }
}

public sealed record TruckingChoice(string Id, string Label)
{
    /// <summary>
    /// Anything that formats the record through ToString shows Label rather than the record's
    /// member list.
    /// </summary>
    public override string ToString() => Label;
}

public sealed record TruckingAssetChoice(
    string Id,
    string AssetNo,
    string Description,
    string Category = "",
    string ModelYear = "",
    string Make = "",
    string Model = "",
    string Vin = "",
    string Plate = "",
    bool Active = true,
    string Notes = "")
{
    /// <summary>
    /// Falls back to the asset number when Description is blank.
    /// </summary>
    public string Label => string.IsNullOrWhiteSpace(Description) ? AssetNo : AssetNo + " — " + Description;
    public string FleetType => AssetEquipmentMetadataService.FleetTypeForCategory(Category);
    public override string ToString() => Label;
}

public sealed class TruckingEquipmentRow
{
    public string Id { get; set; } = "";
    public string AssetId { get; set; } = "";
    public string AssetNo { get; set; } = "";
    public string AssetDescription { get; set; } = "";
    public string UnitNo { get; set; } = "";
    public string EquipmentType { get; set; } = "Tractor";
    public string Year { get; set; } = "";
    public string Make { get; set; } = "";
    public string Model { get; set; } = "";
    public string Vin { get; set; } = "";
    public string Plate { get; set; } = "";
    public bool Active { get; set; } = true;
    public string Notes { get; set; } = "";
    /// <summary>
    /// Joins only non-blank parts with spaces, e.g. Year 2020, blank Make and Model X give "2020
    /// X".
    /// </summary>
    public string Description =>
        string.Join(" ", new[] { Year, Make, Model }.Where(x => !string.IsNullOrWhiteSpace(x)));
    /// <summary>
    /// Shows a dash when no asset number is linked.
    /// </summary>
    public string LinkedAssetDisplay =>
        string.IsNullOrWhiteSpace(AssetNo) ? "—" :
        string.IsNullOrWhiteSpace(AssetDescription) ? AssetNo : AssetNo + " — " + AssetDescription;
    /// <summary>
    /// Unit number alone without a linked asset, otherwise unit and asset number joined by a dash.
    /// </summary>
    public string DispatchDisplay =>
        string.IsNullOrWhiteSpace(AssetNo) ? UnitNo : UnitNo + " — " + AssetNo;
}
