/*
 * Holds application-wide constants and small choice enums: the version string, an embedded PEM
 * public key, maintenance state, invoice payment handling, statement format and cash sale
 * correction type.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace IxvoLor.App.Services;

public static class AppVersion
{
    /// <summary>
    /// As a const, this value is inlined into referencing code at compile time.
    /// </summary>
    public const string Current = "1.3.0-rc38-qb1r";
}
public enum IxvoLorMaintenanceState { Current, GracePeriod, ReadOnly }
public static class CustomerSigningPublicKey
{
    /// <summary>
    /// The PEM text is kept verbatim in a raw string literal. Its BEGIN and END lines and line
    /// breaks are part of the format.
    /// </summary>
    public const string Pem = """
-----BEGIN PUBLIC KEY-----
MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAp8/SmEa4ihg8sbJLStfx
bceB/Qu+8e96Kb43WF4NASWMOdHEj5CiRXnqAcQeRGXUhsdg0pXJac6aP7BLDBCG
eBQceq0C/ivVfTpMOpqlDALohACG+6Zkw+oH5IwMAxKqHrepwAtysZbLi1VHOpRP
tAfWSt57zBMFcvKp5nPnkj2Ra3bOnaLuHS+O5EJqTMLG5VLtbt8cV1bRz9piOrKS
grlRzcd8FIcH9pC99+kBragoy7IazOhj20w9uD9u/2S6BF//uYiTHlWlZvZm5y/0
M/BkzMd+avhSVaTBKIhsphk0NzUQ/F7c/2mWsHxSQ+KLqc9mC4htm7iTSRFQE/S0
09yvbEiCjEuOXCGoSHRyIkk0CHj1H4HypG/owy4v48UjhSmVT0X+uPv8H7VjIICu
/6ylX9acXC/QhSUpTT7sWvRcqIoEq/53eRJUfNx3c6cdQRVmURID1mWp1c7nMVAc
upDD6HEbsXHbK9hqbvt+sH/sc7unByh0CZkaZ7gkUt1RAgMBAAE=
-----END PUBLIC KEY-----
""";
}
public enum InvoicePaymentDisposition { KeepAsCustomerCredit, ReversePayments }
public enum CustomerStatementFormat { OpenBalancesOnly, FullHistory }
public enum CashSaleCorrectionType { Void, Refund }
