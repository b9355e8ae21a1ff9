/*
 * Declares two immutable records: one carries a cash sale's date, payment details, tax rate,
 * amount received and line rows; the other carries the sale's identifiers and money totals.
 */
using System;

using System.Collections.Generic;


using System.Text.Json;

using Microsoft.Data.Sqlite;


using IxvoLor.App.Models;



namespace IxvoLor.App.Services;



public sealed record CashSaleCompleteRequest(
    DateTime Date,
    string Method,
    string Customer,
    string PaymentGL,
    double TaxRate,
    double AmountReceived,
    IReadOnlyList<CashSaleLineRow> Lines);

/// <summary>
/// As positional records, both types have init-only properties and compare equal when every field
/// matches.
/// </summary>
public sealed record CashSaleCompleteResult(
    string SaleId,
    string ReceiptNo,

    double Total,
    double AmountReceived,
    double ChangeDue);
