/*
 * Bundles one contact's 1099 settings into an immutable positional record with value equality; all
 * fifteen fields are required, none defaulted.
 */
namespace IxvoLor.App.Services;

public sealed record Tax1099SaveRequest(
    string ContactId,
    string Address1,
    string City,
    string State,
    string Zip,
    bool Reportable,
    string Category,
    string Classification,
    string LegalName,
    string TaxId,
    bool W9OnFile,
    string DefaultPaymentMethod,
    string FormSuggestion,
    bool ReviewRequired,
    string ContactName);
