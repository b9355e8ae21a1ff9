using System;
using System.Collections.Generic;

namespace IxvoLor.App.Services;

/// <summary>
/// Data for a printed business check and its attached remittance stub.
/// </summary>
public sealed record BusinessCheckModel(
    string SourceId,
    string SourceArea,
    string CheckNumber,
    DateTime CheckDate,
    string Payee,
    string Address1,
    string CityStateZip,
    double Amount,
    string Memo,
    string PaidFromDisplay,
    IReadOnlyList<BusinessCheckRemittanceLine> RemittanceLines,
    string StubHeading = "DOCUMENT",
    string StubTitle = "REMITTANCE");
