using System.Collections.Generic;

namespace IxvoLor.App.Services;

/// <summary>
/// Basic customer sent from the phone when field work starts before the customer exists on Desktop.
/// </summary>
public sealed class MobileQuickAddCustomerRequest
{
    public string Name { get; set; } = "";
    public string ContactName { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public string Address1 { get; set; } = "";
    public string City { get; set; } = "";
    public string State { get; set; } = "";
    public string Zip { get; set; } = "";
}

/// <summary>
/// Created is false when an active customer with the same name already existed and was reused.
/// </summary>
public sealed class MobileQuickAddCustomerResult
{
    public string CustomerId { get; init; } = "";
    public string CustomerName { get; init; } = "";
    public bool Created { get; init; }
}

/// <summary>
/// A field estimate built on the phone; ClientMutationId keeps re-syncs of the same estimate idempotent.
/// </summary>
public sealed class MobileFieldEstimateRequest
{
    public string ClientMutationId { get; set; } = "";
    public string Customer { get; set; } = "";
    public string Project { get; set; } = "";
    public string EstimateType { get; set; } = "";
    public string? Date { get; set; }
    public double MarkupPercent { get; set; }
    public List<MobileFieldEstimateLineRequest>? Lines { get; set; }
}

/// <summary>
/// One cost line of a field estimate; Category decides which Desktop cost column carries the rate.
/// </summary>
public sealed class MobileFieldEstimateLineRequest
{
    public string Category { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public double Quantity { get; set; }
    public string Unit { get; set; } = "";
    public double Rate { get; set; }
}

/// <summary>
/// The Desktop estimate a field estimate was saved as, with the job number it will convert to.
/// </summary>
public sealed class MobileFieldEstimateResult
{
    public string DesktopEstimateId { get; init; } = "";
    public string EstimateNo { get; init; } = "";
    public string FutureJobNo { get; init; } = "";
    public double TotalCost { get; init; }
    public double TotalSell { get; init; }
}

/// <summary>
/// A Quote or draft Invoice from the phone; SourceQuoteClientMutationId links an invoice to the Mobile quote it came from.
/// </summary>
public sealed class MobileSalesDocumentRequest
{
    public string ClientMutationId { get; set; } = "";
    public string DocumentType { get; set; } = "";
    public string Customer { get; set; } = "";
    public string? Date { get; set; }
    public string? DueDate { get; set; }
    public string JobNo { get; set; } = "";
    public string Notes { get; set; } = "";
    public string? SourceQuoteClientMutationId { get; set; }
    public List<MobileSalesDocumentLineRequest>? Lines { get; set; }
}

/// <summary>
/// One line of a Mobile sales document; taxability and the default revenue account come from ItemCode.
/// </summary>
public sealed class MobileSalesDocumentLineRequest
{
    public string ItemCode { get; set; } = "";
    public string Description { get; set; } = "";
    public double Quantity { get; set; }
    public string Unit { get; set; } = "";
    public double Rate { get; set; }
    public string RevenueGL { get; set; } = "";
}

/// <summary>
/// The Desktop document a Mobile Quote or draft Invoice was saved as; Amount includes sales tax.
/// </summary>
public sealed class MobileSalesDocumentResult
{
    public string DesktopDocumentId { get; init; } = "";
    public string DocumentNo { get; init; } = "";
    public string DocumentType { get; init; } = "";
    public string Status { get; init; } = "";
    public double Amount { get; init; }
}

/// <summary>
/// Records that the phone handed a synced document to the customer by Email or Text.
/// </summary>
public sealed class MobileSentRecordRequest
{
    public string DocumentType { get; set; } = "";
    public string? DocumentId { get; set; }
    public string DocumentNo { get; set; } = "";
    public string Channel { get; set; } = "";
    public string Recipient { get; set; } = "";
}

/// <summary>
/// A field photo for a synced estimate, sent as Base64; Sha256 is optional and checked when given.
/// </summary>
public sealed class MobileEstimatePhotoRequest
{
    public string EstimateId { get; set; } = "";
    public string ClientPhotoId { get; set; } = "";
    public string FileName { get; set; } = "";
    public string MimeType { get; set; } = "";
    public string? Base64Data { get; set; }
    public string Sha256 { get; set; } = "";
    public string Note { get; set; } = "";
}

/// <summary>
/// The attachment the photo was stored under and the SHA-256 of the stored bytes.
/// </summary>
public sealed class MobileEstimatePhotoResult
{
    public string AttachmentId { get; init; } = "";
    public string Sha256 { get; init; } = "";
}
