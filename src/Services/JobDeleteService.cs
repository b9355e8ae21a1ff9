/*
 * Two immutable records that compare by value, pairing a string with a count or another string.
 */
namespace IxvoLor.App.Services;

public sealed record JobDeleteBlocker(string Area, int Count);
public sealed record JobDeleteResult(string JobNo, string Customer);
