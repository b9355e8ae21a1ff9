namespace IxvoLor.App.Services;

/// <summary>
/// Listener endpoint a Primary Host publishes in the LAN topology: the address and TCP port clients
/// connect to and the SHA-256 fingerprint (lower-case hex) of the host's TLS certificate they pin.
/// </summary>
public sealed class LanTransportAdvertisement
{
    public string Address { get; init; } = "";
    public int Port { get; init; }
    public string CertificateSha256 { get; init; } = "";
}

/// <summary>
/// Host-side transport identity saved as identity.json: the listener port and the thumbprint of the
/// self-signed certificate kept in the current user's certificate store. A port outside 1024 to
/// 65535 (including the 0 of a new document) is replaced by the default port when loaded.
/// </summary>
public sealed class LanTransportIdentityDocument
{
    public int Port { get; set; }
    public string CertificateThumbprint { get; set; } = "";
}

/// <summary>
/// Outcome of a secure connection test against the Primary Host; HostName and Version are filled
/// only when the host answered the ping.
/// </summary>
public sealed class LanTransportProbeResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = "";
    public string HostName { get; init; } = "";
    public string Version { get; init; } = "";
}

/// <summary>
/// Company, user and permission facts the Primary Host returns to an authorized LAN desktop, so the
/// client knows which data it may request.
/// </summary>
public sealed class LanDesktopSessionContext
{
    public string CompanyId { get; init; } = "";
    public string CompanyName { get; init; } = "";
    public string BusinessProfile { get; init; } = "";
    public string DeviceId { get; init; } = "";
    public string UserId { get; init; } = "";
    public string Username { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Role { get; init; } = "";
    public bool CanViewCustomers { get; init; }
    public bool CanViewVendors { get; init; }
    public bool CanViewProducts { get; init; }
    public bool CanViewJobs { get; init; }
    public bool CanViewAr { get; init; }
    public bool CanViewAp { get; init; }
    public string HostName { get; init; } = "";
    public string Version { get; init; } = "";
}

/// <summary>
/// Customer directory row sent to LAN desktops; VersionToken is the value a client must send back
/// when it edits the customer.
/// </summary>
public sealed class LanDesktopCustomerRecord
{
    public string RecordId { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string ContactName { get; init; } = "";
    public string Phone { get; init; } = "";
    public string Email { get; init; } = "";
    public string City { get; init; } = "";
    public string State { get; init; } = "";
    public bool IsActive { get; init; }
    public string VersionToken { get; init; } = "";
}

/// <summary>
/// Vendor directory row sent to LAN desktops.
/// </summary>
public sealed class LanDesktopVendorRecord
{
    public string RecordId { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string ContactName { get; init; } = "";
    public string Phone { get; init; } = "";
    public string Email { get; init; } = "";
    public string City { get; init; } = "";
    public string State { get; init; } = "";
    public string Terms { get; init; } = "";
    public bool IsActive { get; init; }
}

/// <summary>
/// Product or service item sent to LAN desktops; Rate is exact from the item's minor-unit rate.
/// </summary>
public sealed class LanDesktopServiceItemRecord
{
    public string RecordId { get; init; } = "";
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public string ItemType { get; init; } = "";
    public string Unit { get; init; } = "";
    public decimal Rate { get; init; }
    public string Description { get; init; } = "";
    public bool Taxable { get; init; }
    public bool TrackInventory { get; init; }
    public double QtyOnHand { get; init; }
    public bool IsActive { get; init; }
}

/// <summary>
/// Job row sent to LAN desktops; dates are the stored ISO text.
/// </summary>
public sealed class LanDesktopJobRecord
{
    public string RecordId { get; init; } = "";
    public string JobNo { get; init; } = "";
    public string CustomerName { get; init; } = "";
    public string Date { get; init; } = "";
    public string FinishDate { get; init; } = "";
    public string PO { get; init; } = "";
    public string Status { get; init; } = "";
    public decimal ContractAmount { get; init; }
}

/// <summary>
/// Posted customer invoice with an open balance, as listed in the LAN A/R work queue.
/// </summary>
public sealed class LanDesktopArWorkItem
{
    public string RecordId { get; init; } = "";
    public string InvoiceNo { get; init; } = "";
    public string CustomerName { get; init; } = "";
    public string JobNo { get; init; } = "";
    public string Date { get; init; } = "";
    public string DueDate { get; init; } = "";
    public decimal Amount { get; init; }
    public decimal Paid { get; init; }
    public decimal Balance { get; init; }
}

/// <summary>
/// Posted vendor bill with an open balance, as listed in the LAN A/P work queue.
/// </summary>
public sealed class LanDesktopApWorkItem
{
    public string RecordId { get; init; } = "";
    public string BillNo { get; init; } = "";
    public string VendorName { get; init; } = "";
    public string JobNo { get; init; } = "";
    public string Date { get; init; } = "";
    public string DueDate { get; init; } = "";
    public decimal Amount { get; init; }
    public decimal Paid { get; init; }
    public decimal Balance { get; init; }
}
