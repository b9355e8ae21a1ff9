/*
 * Builds customer account statements from the SQLite ledger, exports them as PDFs and emails them
 * in batches over SMTP. Build checks the caller's permission and opens the database;
 * BuildFromConnection looks up the customer's email, reads posted invoices with the payments
 * applied up to the as-of date, and keeps either every line or only open ones. SendSelected checks
 * the whole batch first, then handles one statement at a time: it rebuilds the statement, compares
 * it with the previewed one, claims a send key, writes the PDF and sends it. The batch stops at
 * the first blocked claim or exception.
 */
using System.Data.Common;
using System.IO;
using System.Net;
using System.Net.Mail;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;
namespace IxvoLor.App.Services;
/// <summary>
/// Each total is the sum of the same field over Lines, in minor units. The default format here is
/// FullHistory, while Build defaults to OpenBalancesOnly.
/// </summary>
public sealed record CustomerStatement(string Customer,string Email,System.DateTime AsOf,IReadOnlyList<StatementLine> Lines,CustomerStatementFormat Format=CustomerStatementFormat.FullHistory)
{
 public long OriginalMinor=>Lines.Sum(x=>x.OriginalMinor);
 public long AppliedMinor=>Lines.Sum(x=>x.AppliedMinor);
 public long BalanceMinor=>Lines.Sum(x=>x.BalanceMinor);
}
public sealed record StatementMailResult(string Customer,string Recipient,string Status,string Detail);
public static class CustomerStatementService
{
 /// <summary>
 /// The permission check runs before the customer name is validated. The connection is disposed
 /// when the built statement is returned.
 /// </summary>
 public static CustomerStatement Build(string customer,System.DateTime asOf,CustomerStatementFormat format=CustomerStatementFormat.OpenBalancesOnly)
 {PermissionService.Demand(PermissionService.Code("AR","View"),"view customer statements");if(string.IsNullOrWhiteSpace(customer))throw new System.ArgumentException("Select a customer.");using var db=Database.Open(); return BuildFromConnection(db,customer,asOf,format);}

 internal static CustomerStatement BuildFromConnection(Microsoft.Data.Sqlite.SqliteConnection db,string customer,System.DateTime asOf,CustomerStatementFormat format=CustomerStatementFormat.OpenBalancesOnly)
 {
  // Matches the name without regard to case, takes only customer-type contacts and treats a null
  // Active as active; LIMIT 1 takes one row if names repeat. A contact with no email yields '',
  // not null, so the throw on the next line fires only when no row matches.
  using var he=db.CreateCommand(); he.CommandText="SELECT COALESCE(Email,'') FROM Contacts WHERE Name=$name COLLATE NOCASE AND Type IN ('Customer','Both') AND COALESCE(Active,1)=1 LIMIT 1";he.Parameters.AddWithValue("$name",customer);
  var email=he.ExecuteScalar() as string ?? throw new System.InvalidOperationException("Customer is not an active customer record.");
  // The applied amount sums only those payment applications whose payment is dated on or before
  // the as-of date. A blank DocumentType counts as an invoice, and unposted or voided invoices are
  // left out.
  using var cmd=db.CreateCommand();cmd.CommandText="SELECT i.Id,i.InvoiceNo,i.Date,i.DueDate,i.AmountMinor,\nCOALESCE((SELECT SUM(pa.AmountMinor) FROM PaymentApplications pa\n JOIN CustomerPayments p ON p.Id=pa.PaymentId\n WHERE pa.InvoiceId=i.Id AND date(p.Date)<=date($asof)),0)\nFROM Invoices i WHERE i.Customer=$name COLLATE NOCASE\nAND COALESCE(NULLIF(i.DocumentType,''),'Invoice')='Invoice'\nAND COALESCE(i.PostedEntryId,'')<>''\nAND COALESCE(i.Status,'') NOT IN ('Void','Voided','Reversed')\nAND date(i.Date)<=date($asof)\nORDER BY date(i.Date),i.InvoiceNo";
  // Passing the date as yyyy-MM-dd in the invariant culture lets SQLite date() compare calendar
  // days, so the time of asOf has no effect.
  cmd.Parameters.AddWithValue("$name",customer);cmd.Parameters.AddWithValue("$asof",asOf.ToString("yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture));
  using var r=cmd.ExecuteReader();var lines=new List<StatementLine>();
  // One inconsistent invoice aborts the whole statement rather than skipping that invoice.
  // Example: original 10000 and applied 2500 give a balance of 7500; applied 12000 throws. The
  // checked subtraction throws on overflow.
  while(r.Read()){var original=r.GetInt64(4);var applied=r.GetInt64(5);if(applied<0||applied>original)throw new System.InvalidOperationException("Invoice "+r.GetString(1)+" has inconsistent payment applications. Statement not generated.");lines.Add(new StatementLine(r.GetString(0),r.GetString(1),r.GetString(2),r.GetString(3),original,applied,checked(original-applied)));}
  if(!System.Enum.IsDefined(format))throw new System.ArgumentOutOfRangeException(nameof(format));
  // Fully paid lines (balance 0) are dropped for OpenBalancesOnly; every other defined format
  // keeps all lines.
  var selected=format==CustomerStatementFormat.OpenBalancesOnly?lines.Where(l=>l.BalanceMinor>0).ToArray():lines.ToArray();
  // AsOf is truncated to the date, so a rebuild for the same day produces an equal value.
  return new(customer,email,asOf.Date,selected,format);
 }
 public static string ExportPdf(CustomerStatement statement,string path)
 {
  PermissionService.Demand(PermissionService.Code("AR","View"),"export a customer statement");
  if(statement.Lines.Count==0) throw new System.InvalidOperationException("No posted invoices exist for this customer as of the selected date.");
  // Creates the target folder, which the Statements subfolder from DefaultPath may need on first
  // use.
  var full=Path.GetFullPath(path);Directory.CreateDirectory(Path.GetDirectoryName(full)!);
  var company=SettingsService.Get("Company","IxvoLor Company");StatementPdfRenderer.Write(full,statement,company);
  // Only the file name is logged, not the full path.
  AuditService.Log("STATEMENT_PDF","Customer",statement.Customer,$"As of {statement.AsOf:yyyy-MM-dd}; format {statement.Format}; file {Path.GetFileName(full)}");
  return full;
 }
 /// <summary>
 /// Keeps at most the first 36 letters or digits of the name, so "Acme &amp; Co." becomes "AcmeCo",
 /// and falls back to "Customer". The GUID suffix keeps repeated exports for the same day from
 /// overwriting each other.
 /// </summary>
 public static string DefaultPath(string customer,System.DateTime date)
 {string safe=new string(customer.Where(char.IsLetterOrDigit).Take(36).ToArray()); if(safe.Length==0)safe="Customer";return Path.Combine(AppPaths.ReportsDirectory,"Statements",$"Statement_{safe}_{date:yyyyMMdd}_{System.Guid.NewGuid():N}.pdf");}
 public static bool EligibleForCollectionsEmail(CustomerStatement statement)=>statement.BalanceMinor>0&&statement.Lines.Count>0;
 /// <summary>
 /// Checks, in order: the server name has no whitespace, the port is between 1 and 65535, the port
 /// is not 465, and the sender address and username are valid.
 /// </summary>
 public static void ValidateSmtpTransport(string server,int port,string username,string fromEmail)
 {if(string.IsNullOrWhiteSpace(server)||server.Any(char.IsWhiteSpace)||port is<1 or>65535) throw new System.ArgumentException("A valid SMTP server and port are required.");if(port==465)throw new System.ArgumentException("Port 465 uses implicit TLS, which this SMTP engine does not support. Use port 587 with STARTTLS (when supported by your provider). No email sent.");
  if(!ValidRecipient(fromEmail)||string.IsNullOrWhiteSpace(username)) throw new System.ArgumentException("A valid SMTP sender address and username are required.");}
 public static bool ValidRecipient(string email)
 {
  // Rejecting separators and line breaks limits the input to a single address.
  if(string.IsNullOrWhiteSpace(email)||email.Contains(',')||email.Contains(';')||email.Contains('\r')||email.Contains('\n'))return false;
  try{var a=new System.Net.Mail.MailAddress(email);return string.Equals(a.Address,email.Trim(),System.StringComparison.OrdinalIgnoreCase)&&email.Contains('.');}catch(System.FormatException){return false;}
 }
 /// <summary>
 /// Every batch-wide check runs before any mail is sent, so a bad parameter or recipient sends
 /// nothing at all.
 /// </summary>
 public static IReadOnlyList<StatementMailResult> SendSelected(IReadOnlyList<CustomerStatement> statements,string server,int port,string username,string password,string fromEmail)
 {
  PermissionService.Demand(PermissionService.Code("AR","Edit"),"email customer statements");
  if(Database.LicenseReadOnly)throw new System.InvalidOperationException("Read-only mode cannot send customer statements.");
  if(statements.Count==0)throw new System.InvalidOperationException("Select customers first.");
  if(statements.Count>100)throw new System.InvalidOperationException("For safety, send at most 100 statements per batch.");
  ValidateSmtpTransport(server,port,username,fromEmail);
  if(string.IsNullOrWhiteSpace(password)) throw new System.ArgumentException("An SMTP password or app password is required.");
  if(statements.Select(s=>s.Customer).Distinct(System.StringComparer.OrdinalIgnoreCase).Count()!=statements.Count) throw new System.InvalidOperationException("Duplicate customers in batch; no mail sent.");
  if(statements.Any(s=>!ValidRecipient(s.Email))) throw new System.InvalidOperationException("At least one selected customer has no valid email address. No emails sent.");
  var results=new List<StatementMailResult>();
  foreach(var selected in statements)
  {
   try
   {
   // Rebuilds from the database with the same date and format, which demands View permission
   // again. It then compares email, format and each line against the preview, using the lines'
   // default equality.
   var verified=Build(selected.Customer,selected.AsOf,selected.Format);
   if(!string.Equals(verified.Email,selected.Email,System.StringComparison.OrdinalIgnoreCase)||verified.Format!=selected.Format||!verified.Lines.SequenceEqual(selected.Lines))
   {results.Add(new(selected.Customer,selected.Email,"SKIPPED","Customer balance or email changed; re-preview required."));continue;}
    if(!EligibleForCollectionsEmail(verified))
    {results.Add(new(verified.Customer,verified.Email,"SKIPPED","No positive A/R balance; no collections email sent."));continue;}
    // The key combines customer, date, format and recipient. A blocked claim ends the whole batch,
    // and later customers get no result entry.
    string idempotencyKey=StatementEmailAttemptService.AttemptKey(verified.Customer,verified.AsOf,verified.Format,verified.Email);
    // Claim the exact per-customer/date/format/recipient key before contacting SMTP.
    if(!StatementEmailAttemptService.TryClaim(idempotencyKey,verified.Customer,false))
     {results.Add(new(verified.Customer,verified.Email,"DUPLICATE BLOCKED","A previous statement send attempt exists. Check Sent Items and contact an Administrator before retrying."));break;}
    // Every send writes a fresh PDF, and ExportPdf logs its own audit entry for it.
    string path=ExportPdf(verified,DefaultPath(verified.Customer,verified.AsOf));
    using var message=new MailMessage{From=new MailAddress(fromEmail.Trim()),Subject=$"{SettingsService.Get("Company","IxvoLor Company")} Statement {verified.AsOf:MM/dd/yyyy}",Body=$"Hello,\r\n\r\nAttached is your customer statement as of {verified.AsOf:MM/dd/yyyy}.\r\nPlease contact us with questions.\r\n\r\nThank you."};
    message.To.Add(new MailAddress(verified.Email.Trim()));message.Attachments.Add(new Attachment(path,"application/pdf"));
    // EnableSsl on a port other than 465 means TLS is negotiated after connecting. The timeout is
    // 30 seconds.
    using var client=new SmtpClient(server.Trim(),port){EnableSsl=true,Credentials=new NetworkCredential(username,password),DeliveryMethod=SmtpDeliveryMethod.Network,Timeout=30000};
    client.Send(message);
    string detail="SMTP server accepted message; inbox delivery is not guaranteed.";
    // The message has already been accepted, so a failed audit write only adds a warning to the
    // detail and does not turn the result into a failure.
    try
    {AuditService.Log("STATEMENT_EMAIL_SUBMITTED","Customer",verified.Customer,$"Recipient {verified.Email}; date {verified.AsOf:yyyy-MM-dd}; format {verified.Format}; attachment {Path.GetFileName(path)}");}
    catch{detail+=" WARNING: audit logging failed; review delivery before retrying.";}
    results.Add(new(verified.Customer,verified.Email,"SUBMITTED",detail));
   }
   catch(System.Exception ex)
   {
    // Never automatically retry after SMTP begins, including failures reported by Send().
    // Keeping the prepared claim prevents duplicate collections emails; operators must
    // inspect the mail account and platform Sent Items before any unique retry.
    try{AuditService.Log("STATEMENT_EMAIL_ATTEMPT_ERROR","Customer",selected.Customer,$"Recipient {selected.Email}; {ex.GetType().Name}; submission not confirmed");}catch{}
    // Any exception, including one from Build or ExportPdf before SMTP is reached, is reported
    // this way and stops the batch. A claim already made is kept.
    results.Add(new(selected.Customer,selected.Email,"FAILED_OR_UNKNOWN",ex.GetType().Name+": "+ex.Message+" Review server/Sent Items before retrying; submission may be uncertain."));
    break;
   }
  }
  // Holds one entry per statement processed, up to and including the one that stopped the batch.
  return results;
 }
 static string Money(long cents)=>((decimal)cents/100m).ToString("C2");
}
