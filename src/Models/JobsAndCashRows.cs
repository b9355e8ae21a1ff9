namespace IxvoLor.App.Models;

/// <summary>
/// One job in the Jobs list, with its posted revenue and direct cost; the per-mile figures are
/// worked out from Miles and read zero when the job has no miles.
/// </summary>
public sealed class JobRow
{
    public string Id { get; set; } = "";
    public string JobNo { get; set; } = "";
    public DateTime Date { get; set; }
    public DateTime FinishDate { get; set; }
    public string Customer { get; set; } = "";
    public double Miles { get; set; }
    public string PO { get; set; } = "";
    public string Pickup { get; set; } = "";
    public string DropOff { get; set; } = "";
    public string PilotDriver { get; set; } = "";
    public string TruckDriver { get; set; } = "";
    public string StartTime { get; set; } = "";
    public string FinishTime { get; set; } = "";
    public string Status { get; set; } = "";
    public double Revenue { get; set; }
    public double DirectCost { get; set; }
    public bool IsMileageBilled { get; set; }

    public double RevenuePerMile => Miles > 0 ? Revenue / Miles : 0;
    public double CostPerMile => Miles > 0 ? DirectCost / Miles : 0;
}

/// <summary>
/// One direct cost charged to a job: a posted job expense, a vendor bill line or a banking job
/// cost.
/// </summary>
public sealed class JobExpenseRow
{
    public string Id { get; set; } = "";
    public DateTime Date { get; set; }
    public string ExpenseType { get; set; } = "";
    public string PaidTo { get; set; } = "";
    public string ExpenseGL { get; set; } = "";
    public string PaidWithGL { get; set; } = "";
    public double Amount { get; set; }
    public string Description { get; set; } = "";
    public string CostCategory { get; set; } = "";
}

/// <summary>
/// One scheduled visit, job or phase in the Scheduler, with who is assigned and whether it is
/// ready to bill.
/// </summary>
public sealed class ScheduleEntryRow
{
    public string Id { get; set; } = "";
    public string EntryType { get; set; } = "";
    public string JobNo { get; set; } = "";
    public string Title { get; set; } = "";
    public string Customer { get; set; } = "";
    public string ServiceAddress { get; set; } = "";
    public DateTime StartAt { get; set; }
    public DateTime EndAt { get; set; }
    public string AssignedTo { get; set; } = "";
    public string Status { get; set; } = "Scheduled";
    public string Recurrence { get; set; } = "None";
    public string Notes { get; set; } = "";
    public bool ReadyToBill { get; set; }
}

/// <summary>
/// An open job that has no active schedule entry yet.
/// </summary>
public sealed class UnscheduledJobRow
{
    public string Id { get; set; } = "";
    public string JobNo { get; set; } = "";
    public DateTime Date { get; set; }
    public string Customer { get; set; } = "";
    public string ServiceAddress { get; set; } = "";
    public string Status { get; set; } = "";
}

/// <summary>
/// One item line on a counter cash sale, carrying the accounts and cost copied from the saved
/// product/service; Amount is quantity times price.
/// </summary>
public sealed class CashSaleLineRow
{
    public string ItemCode { get; set; } = "";
    public string Description { get; set; } = "";
    public string Unit { get; set; } = "Each";
    public double Qty { get; set; }
    public double Rate { get; set; }
    public bool Taxable { get; set; }
    public string RevenueGL { get; set; } = "";
    public double CostEach { get; set; }
    public string InventoryGL { get; set; } = "1220";
    public string CogsGL { get; set; } = "5000";
    public bool TrackInventory { get; set; }

    public double Amount => Qty * Rate;
}

/// <summary>
/// One completed cash sale in the history list.
/// </summary>
public sealed class CashSaleHistoryRow
{
    public string Id { get; set; } = "";
    public string ReceiptNo { get; set; } = "";
    public DateTime Date { get; set; }
    public string Customer { get; set; } = "";
    public string Method { get; set; } = "";
    public double Total { get; set; }
    public string Status { get; set; } = "";
}

/// <summary>
/// One product or service in the Products &amp; Services list, with its accounts and inventory
/// settings.
/// </summary>
public sealed class ProductServiceRow
{
    public string Id { get; set; } = "";
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string ItemType { get; set; } = "";
    public string Unit { get; set; } = "";
    public double Rate { get; set; }
    public double Cost { get; set; }
    public string RevenueGL { get; set; } = "";
    public string InventoryGL { get; set; } = "";
    public string CogsGL { get; set; } = "";
    public double QtyOnHand { get; set; }
    public double ReorderPoint { get; set; }
    public bool TrackInventory { get; set; }
    public bool Taxable { get; set; }
    public string Description { get; set; } = "";
    public bool Active { get; set; }
}

/// <summary>
/// One service item in the Service Items list.
/// </summary>
public sealed class ServiceItemRow
{
    public string Id { get; set; } = "";
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "";
    public double Rate { get; set; }
    public string RevenueGL { get; set; } = "";
    public string Description { get; set; } = "";
    public bool Active { get; set; }
}

/// <summary>
/// One tracked inventory item with its quantity on hand; InventoryValue is quantity times unit
/// cost.
/// </summary>
public sealed class InventoryRow
{
    public string Id { get; set; } = "";
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "";
    public double QtyOnHand { get; set; }
    public double ReorderPoint { get; set; }
    public double Cost { get; set; }
    public double Rate { get; set; }
    public string InventoryGL { get; set; } = "";
    public string CogsGL { get; set; } = "";

    public double InventoryValue => QtyOnHand * Cost;
}
