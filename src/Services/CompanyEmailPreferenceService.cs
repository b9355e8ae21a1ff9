using System.Globalization;
using IxvoLor.App.Data;

namespace IxvoLor.App.Services;

/// <summary>
/// The company's email addresses and how A/R statements are sent. Engine is one of DefaultApp,
/// SMTP, GmailAPI or MicrosoftGraph; Host, Port and Username are the SMTP server settings.
/// </summary>
public sealed record CompanyEmailPreferences(
    string General,
    string Collections,
    string Payables,
    string Engine,
    string Host,
    int Port,
    string Username);

/// <summary>
/// Email signatures and the A/R statement subject and message; the statement texts may use
/// {customer}, {company}, {date} and {signature}.
/// </summary>
public sealed record CompanyEmailTemplates(
    string StatementSubject,
    string StatementMessage,
    string AccountsReceivableSignature,
    string AccountsPayableSignature,
    string CompanySignature);

/// <summary>
/// Company email preferences and templates, stored in the company's Settings table. Secrets are
/// not kept here; they go through CollectionsEmailCredentialService.
/// </summary>
public static class CompanyEmailPreferenceService
{
    private const string GeneralKey = "EmailGeneral";
    private const string CollectionsKey = "EmailCollections";
    private const string PayablesKey = "EmailPayables";
    private const string EngineKey = "CollectionsEmailEngine";
    private const string SmtpHostKey = "CollectionsSmtpHost";
    private const string SmtpPortKey = "CollectionsSmtpPort";
    private const string SmtpUserKey = "CollectionsSmtpUser";
    private const string GoogleClientIdKey = "CollectionsGoogleClientId";
    private const string MicrosoftClientIdKey = "CollectionsMicrosoftClientId";
    private const string StatementSubjectKey = "EmailStatementSubject";
    private const string StatementMessageKey = "EmailStatementMessage";
    private const string ArSignatureKey = "EmailSignatureAR";
    private const string ApSignatureKey = "EmailSignatureAP";
    private const string CompanySignatureKey = "EmailSignatureCompany";

    private const string DefaultStatementSubject = "Statement from {company} as of {date}";
    private const string DefaultStatementMessage = "Hello {customer},\n\nPlease find attached your account statement as of {date}. Let us know if you have any questions about your balance.";
    private const string DefaultArSignature = "Accounts Receivable\n{company}";
    private const string DefaultApSignature = "Accounts Payable\n{company}";
    private const string DefaultCompanySignature = "{company}";

    /// <summary>
    /// A missing or unreadable port loads as 587, the SMTP submission port; a missing engine loads
    /// as DefaultApp.
    /// </summary>
    public static CompanyEmailPreferences Load()
    {
        if (!int.TryParse(SettingsService.Get(SmtpPortKey, "587"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var port)) port = 587;
        return new CompanyEmailPreferences(
            SettingsService.Get(GeneralKey, ""),
            SettingsService.Get(CollectionsKey, ""),
            SettingsService.Get(PayablesKey, ""),
            SettingsService.Get(EngineKey, "DefaultApp"),
            SettingsService.Get(SmtpHostKey, ""),
            port,
            SettingsService.Get(SmtpUserKey, ""));
    }

    /// <summary>
    /// The preferences as they stand when a statement email is prepared or sent.
    /// </summary>
    public static CompanyEmailPreferences LoadForEmail() => Load();

    /// <summary>
    /// All values are written in one transaction. The client ID is stored as the Microsoft ID for
    /// the MicrosoftGraph engine and as the Google ID otherwise.
    /// </summary>
    public static void Save(string general, string collections, string payables, string engine, string host, int port, string username, string clientId)
    {
        using var c = Database.Open();
        using var tx = c.BeginTransaction();
        SettingsService.Set(c, tx, GeneralKey, (general ?? "").Trim());
        SettingsService.Set(c, tx, CollectionsKey, (collections ?? "").Trim());
        SettingsService.Set(c, tx, PayablesKey, (payables ?? "").Trim());
        SettingsService.Set(c, tx, EngineKey, engine);
        SettingsService.Set(c, tx, SmtpHostKey, (host ?? "").Trim());
        SettingsService.Set(c, tx, SmtpPortKey, port.ToString(CultureInfo.InvariantCulture));
        SettingsService.Set(c, tx, SmtpUserKey, (username ?? "").Trim());
        SettingsService.Set(c, tx, engine == "MicrosoftGraph" ? MicrosoftClientIdKey : GoogleClientIdKey, (clientId ?? "").Trim());
        tx.Commit();
    }

    public static CompanyEmailTemplates LoadTemplates() => new(
        SettingsService.Get(StatementSubjectKey, DefaultStatementSubject),
        SettingsService.Get(StatementMessageKey, DefaultStatementMessage),
        SettingsService.Get(ArSignatureKey, DefaultArSignature),
        SettingsService.Get(ApSignatureKey, DefaultApSignature),
        SettingsService.Get(CompanySignatureKey, DefaultCompanySignature));

    public static void SaveTemplates(string statementSubject, string statementMessage, string accountsReceivableSignature, string accountsPayableSignature, string companySignature)
    {
        using var c = Database.Open();
        using var tx = c.BeginTransaction();
        SettingsService.Set(c, tx, StatementSubjectKey, statementSubject ?? "");
        SettingsService.Set(c, tx, StatementMessageKey, statementMessage ?? "");
        SettingsService.Set(c, tx, ArSignatureKey, accountsReceivableSignature ?? "");
        SettingsService.Set(c, tx, ApSignatureKey, accountsPayableSignature ?? "");
        SettingsService.Set(c, tx, CompanySignatureKey, companySignature ?? "");
        tx.Commit();
    }
}
