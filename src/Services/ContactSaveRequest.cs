/*
 * Immutable record carrying one contact's fields for saving, including quick-pay settings and
 * address parts that default to empty.
 */
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;

namespace IxvoLor.App.Services;

public sealed record ContactSaveRequest(
    string Id, string Name, string Type, string Contact, string Phone,
    string Email, string Terms, bool QuickPayEnabled, double QuickPayPercent,
    string Address1 = "", string City = "", string State = "", string Zip = "");
