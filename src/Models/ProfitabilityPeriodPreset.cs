/*
 * Enumerates reporting period presets, from current month through previous year, plus Custom.
 */
namespace IxvoLor.App.Models;
public enum ProfitabilityPeriodPreset { CurrentMonth, Ytd, FiscalYtd, Last12Months, PreviousYear, Custom }
