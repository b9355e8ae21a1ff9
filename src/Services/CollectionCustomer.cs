namespace IxvoLor.App.Services;

/// <summary>
/// A customer with open posted invoices as the collections list shows it: contact details and the
/// unpaid balance in minor units (cents) split into aging buckets by days past due (under 30,
/// 30-60, 61-90, 91-120, over 120).
/// </summary>
public sealed record CollectionCustomer(
    string Name,
    string Contact,
    string Phone,
    string Email,
    long Under30Minor,
    long Days30To60Minor,
    long Days61To90Minor,
    long Days91To120Minor,
    long Over120Minor)
{
    public long BalanceMinor => checked(Under30Minor + Days30To60Minor + Days61To90Minor + Days91To120Minor + Over120Minor);
    public string BalanceDisplay => MoneyMath.FromMinor(BalanceMinor).ToString("C2");
}
