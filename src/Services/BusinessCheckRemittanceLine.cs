/*
 * Holds one remittance entry: document number, date and amount.
 */
namespace IxvoLor.App.Services;

public sealed record BusinessCheckRemittanceLine(string DocumentNo, DateTime DocumentDate, double Amount);
