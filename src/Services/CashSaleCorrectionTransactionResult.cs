/*
 * Values Apply returns; Correct builds the audit text from them.
 */
namespace IxvoLor.App.Services;
public sealed record CashSaleCorrectionTransactionResult(string ReceiptNo,string Customer,string Method,double Total,string CorrectionEntryId,double RestoredInventoryQty,bool InventoryReturnedToStock);
