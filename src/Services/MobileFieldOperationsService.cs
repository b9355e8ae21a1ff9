/*
 * Applies Mobile device writes to a company's SQLite database on Desktop: quick-added customers,
 * field estimates with their lines, quotes and draft invoices with sales tax, records of customer
 * document handoffs, and estimate photos kept on disk with an attachment row. Each public entry
 * point first authorizes the device, user, company and permissions, checks that the license allows
 * writing, opens the company database read-write and demands the exact schema version. Its
 * database writes then run in one transaction that ends with an audit event. Record Ids are
 * derived by hashing the client's mutation or photo Id, so a retried sync of an estimate, sales
 * document or photo updates the same row rather than adding another.
 */
using IxvoLor.App.Data.Models;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Models;

namespace IxvoLor.App.Services;

/// <summary>
/// Stateless static service. Each public method opens and disposes its own connection and keeps no
/// data between calls.
/// </summary>
public static class MobileFieldOperationsService
{
    /// <summary>
    /// Compared as an exact ordinal string with SchemaInfo's SchemaVersion in EnsureCurrentSchema.
    /// Any other value, including a higher one, blocks every Mobile write until the two match.
    /// </summary>
    private const string RequiredSchemaVersion = "39";

    /// <summary>
    /// Returns an existing active Customer or Both contact with the same name, ignoring case, with
    /// Created false instead of creating one. Otherwise it inserts a new active Customer and audits
    /// it. Only the name is required; every other field is trimmed, cut to its column limit, and
    /// stored as empty text when missing.
    /// </summary>
    public static MobileQuickAddCustomerResult QuickAddCustomer(
        string deviceId,
        string deviceCredential,
        string companyId,
        MobileQuickAddCustomerRequest request)
    {
        var context = Authorize(
            deviceId, deviceCredential, companyId,
            PermissionService.Code("AR", "Create"),
            "Mobile.QuickAddCustomers",
            "quick-add a customer",
            out var company);
        // The license check comes after authorization, so permission errors take precedence over
        // license errors.
        EnsureLicensedWrite("adding a Mobile customer");

        // A null body is treated as an empty request, so it fails on the missing name below rather
        // than with a null reference.
        request ??= new MobileQuickAddCustomerRequest();
        var name = Clean(request.Name, 180);
        // Clean turns line breaks into spaces and trims, so a name of only spaces or newlines
        // counts as empty.
        if (name.Length == 0) throw new MobileRequestException("customer_required", 400, "Customer name is required.");

        using var c = OpenCompanyWrite(company);
        EnsureCurrentSchema(c);

        using (var existing = c.CreateCommand())
        {
            // NOCASE makes 'acme' match 'ACME'; SQLite's NOCASE folds only ASCII letters. This
            // lookup runs before the transaction below is opened.
            existing.CommandText = "SELECT Id,COALESCE(Type,'Customer'),COALESCE(Active,1) FROM Contacts WHERE Name=$n COLLATE NOCASE LIMIT 1";
            Add(existing, "$n", name);
            using var r = existing.ExecuteReader();
            if (r.Read())
            {
                var id = r.GetString(0);
                var type = r.GetString(1);
                var active = r.GetInt32(2) != 0;
                // Three outcomes: an active Customer or Both contact is reused, an active Vendor
                // is a conflict for Desktop to resolve, and every other match, such as an inactive
                // contact, is reported as archived so no duplicate name is created.
                if (active && (type.Equals("Customer", StringComparison.OrdinalIgnoreCase) ||
                               type.Equals("Both", StringComparison.OrdinalIgnoreCase)))
                    return new MobileQuickAddCustomerResult { CustomerId = id, CustomerName = name, Created = false };
                if (active && type.Equals("Vendor", StringComparison.OrdinalIgnoreCase))
                    throw new MobileRequestException("customer_conflict", 409, "That name already exists as a Vendor. Review it on Desktop before changing it to Both.");
                throw new MobileRequestException("customer_archived", 409, "That customer name already exists as an archived contact. Restore it on Desktop instead of creating a duplicate.");
            }
        }

        // The new Id is a fresh GUID that is not derived from any client Id. A repeated quick add
        // depends on the name lookup above to return the row created by the first call.
        var id2 = Guid.NewGuid().ToString();
        using var tx = c.BeginTransaction();
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = """
                INSERT INTO Contacts(Id,Name,Type,Contact,Phone,Email,Address1,City,State,Zip,Active)
                VALUES($id,$name,'Customer',$contact,$phone,$email,$a1,$city,$state,$zip,1)
                """;
            Add(cmd, "$id", id2);
            Add(cmd, "$name", name);
            Add(cmd, "$contact", Clean(request.ContactName, 180));
            Add(cmd, "$phone", Clean(request.Phone, 80));
            Add(cmd, "$email", Clean(request.Email, 180));
            Add(cmd, "$a1", Clean(request.Address1, 240));
            Add(cmd, "$city", Clean(request.City, 120));
            Add(cmd, "$state", Clean(request.State, 40));
            Add(cmd, "$zip", Clean(request.Zip, 30));
            // Exactly one row must be inserted. The throw leaves the transaction uncommitted, and
            // disposing it rolls the insert back.
            if (cmd.ExecuteNonQuery() != 1)
                throw new InvalidOperationException("The Mobile quick-add customer was not saved exactly once.");
        }

        // The audit row shares the transaction, so the contact and its audit event commit together
        // or not at all.
        WriteMobileAudit(c, tx, context, "ADD", "Mobile Customer", id2, $"{name} (Quick Add)");
        tx.Commit();
        return new MobileQuickAddCustomerResult { CustomerId = id2, CustomerName = name, Created = true };
    }

    /// <summary>
    /// Upserts an estimate keyed by the client mutation Id, replaces all of its lines, advances the
    /// estimate counter and audits, all in one transaction. A retry with the same ClientMutationId
    /// keeps the first estimate number and overwrites the draft's date, customer, project, type and
    /// totals. An estimate already Accepted or Converted on Desktop is refused. The result carries
    /// the job number the estimate would become.
    /// </summary>
    public static MobileFieldEstimateResult SaveFieldEstimate(
        string deviceId,
        string deviceCredential,
        string companyId,
        MobileFieldEstimateRequest request)
    {
        var context = Authorize(
            deviceId, deviceCredential, companyId,
            PermissionService.Code("Jobs", "Edit"),
            "Mobile.EditFieldEstimates",
            "save a field estimate",
            out var company);
        // Beyond Authorize, the company's business type may demand an extra workflow permission.
        DemandWorkflowPermission(context, company, "save a field estimate");
        EnsureLicensedWrite("saving a Mobile field estimate");

        request ??= new MobileFieldEstimateRequest();
        ValidateMutationId(request.ClientMutationId);
        // Returns the customer name as stored in Contacts, so the estimate keeps Desktop's
        // spelling and casing rather than the device's.
        var customer = RequireActiveCustomer(company, request.Customer);

        // Null lines are dropped and only the first 250 remaining lines are kept; any further
        // lines are ignored without an error.
        var lines = (request.Lines ?? [])
            .Where(x => x != null)
            .Take(250)
            .ToList();
        if (lines.Count == 0)
            throw new MobileRequestException("validation_error", 400, "Add at least one estimate line before syncing to Desktop.");

        // Markup is a percent clamped to 0..10000; NaN or infinity becomes 0.
        var markup = ClampNonNegative(request.MarkupPercent, 10000);
        // Total cost is the sum of quantity times rate over every line, whatever its category, and
        // sell adds the markup to that sum. For example, lines costing 600 and 400 with 15% markup
        // give cost 1000.00 and sell 1000 × 1.15 = 1150.00.
        var totalCost = RoundMoney(lines.Sum(LineCost));
        var totalSell = RoundMoney(totalCost * (1 + markup / 100));
        // RoundMoney yields at most two decimals and never a negative, so this test rejects
        // exactly a 0.00 sell total, as when every quantity is zero.
        if (totalSell <= 0.004)
            throw new MobileRequestException("validation_error", 400, "Estimate total must be greater than $0.00.");

        using var c = OpenCompanyWrite(company);
        EnsureCurrentSchema(c);

        using var tx = c.BeginTransaction();
        // The same mutation Id always gives the same row Id, so this lookup finds an earlier sync
        // of this estimate and reuses its number. Only a first sync draws a new number.
        var deviceEstimateId = StableRecordId("mobest", request.ClientMutationId);
        var existingNumber = ScalarText(c, tx, "SELECT EstimateNo FROM Estimates WHERE Id=$id", ("$id", deviceEstimateId));
        var number = string.IsNullOrWhiteSpace(existingNumber) ? NextMatchedEstimateNumber(c, tx) : existingNumber;
        // The future job shares the estimate's numeral: E-1042 gives J-1042.
        var jobNo = PreferredJobNumber(number);
        // Local time in the invariant sortable pattern, used for both CreatedAt and UpdatedAt. On
        // conflict only UpdatedAt takes the new value.
        var now = DateTime.Now.ToString("s", CultureInfo.InvariantCulture);
        var date = ParseDateOrToday(request.Date);
        var type = NormalizeEstimateType(request.EstimateType, company.BusinessType);

        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            // On conflict, EstimateNo, JobNo, QuoteNo and CreatedAt keep their stored values.
            // Status stays Accepted or Converted if it already is one, and otherwise resets to
            // Draft.
            cmd.CommandText = """
                INSERT INTO Estimates(Id,EstimateNo,Date,Customer,Project,EstimateType,Status,JobNo,QuoteNo,TotalCost,TotalSell,CreatedAt,UpdatedAt)
                VALUES($id,$no,$date,$customer,$project,$type,'Draft','','',$cost,$sell,$now,$now)
                ON CONFLICT(Id) DO UPDATE SET Date=excluded.Date,Customer=excluded.Customer,Project=excluded.Project,EstimateType=excluded.EstimateType,
                Status=CASE WHEN Estimates.Status IN ('Converted','Accepted') THEN Estimates.Status ELSE 'Draft' END,
                TotalCost=excluded.TotalCost,TotalSell=excluded.TotalSell,UpdatedAt=excluded.UpdatedAt
                """;
            Add(cmd, "$id", deviceEstimateId);
            Add(cmd, "$no", number);
            Add(cmd, "$date", date);
            Add(cmd, "$customer", customer);
            Add(cmd, "$project", Clean(request.Project, 200));
            Add(cmd, "$type", type);
            Add(cmd, "$cost", totalCost);
            Add(cmd, "$sell", totalSell);
            Add(cmd, "$now", now);
            cmd.ExecuteNonQuery();
        }

        // The upsert has already run, so the locked status is read back from the row. Throwing
        // here leaves the transaction uncommitted, and the upsert is rolled back when tx is
        // disposed, so this method leaves an Accepted or Converted estimate unchanged.
        var currentStatus = ScalarText(c, tx, "SELECT Status FROM Estimates WHERE Id=$id", ("$id", deviceEstimateId));
        if (currentStatus is "Converted" or "Accepted")
            throw new MobileRequestException("document_locked", 409, "This estimate is already accepted or converted on Desktop and cannot be overwritten from Mobile.");

        // Lines are replaced wholesale. Every stored line is deleted and the current set is
        // reinserted, numbered from 1, so a retry with fewer lines removes the extras.
        using (var del = c.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "DELETE FROM EstimateLines WHERE EstimateId=$id";
            Add(del, "$id", deviceEstimateId);
            del.ExecuteNonQuery();
        }

        var lineNo = 0;
        foreach (var line in lines)
        {
            lineNo++;
            // Unknown or blank categories become Other.
            var cat = NormalizeCostCategory(line.Category);
            var qty = ClampNonNegative(line.Quantity, 1_000_000);
            var rate = ClampNonNegative(line.Rate, 1_000_000_000);
            // The rate goes into the unit-cost column of its category and zero into the others.
            // Subcontractor rates are written to OtherUnitCost, the same column as Other, and
            // SubcontractorUnitCost is written as 0 for every line.
            var material = cat == "Material" ? rate : 0;
            var labor = cat == "Labor" ? rate : 0;
            var equipment = cat == "Equipment" ? rate : 0;
            var other = cat is "Other" or "Subcontractor" ? rate : 0;

            using var item = c.CreateCommand();
            item.Transaction = tx;
            item.CommandText = """
                INSERT INTO EstimateLines(EstimateId,LineNo,Included,Category,WorkType,ItemName,Description,Quantity,Unit,
                MaterialUnitCost,LaborUnitCost,EquipmentUnitCost,SubcontractorUnitCost,OtherUnitCost,WastePercent,MarkupPercent,SovCategory,
                MaterialDetailJson,LaborDetailJson,EquipmentDetailJson,LaborBurdenPercent)
                VALUES($id,$ln,1,$cat,$work,$name,$desc,$qty,$unit,$mat,$labor,$equip,0,$other,0,$markup,'Other','','','',0)
                """;
            Add(item, "$id", deviceEstimateId);
            Add(item, "$ln", lineNo);
            Add(item, "$cat", cat);
            // Each line's WorkType is the estimate type.
            Add(item, "$work", type);
            // A blank line name falls back to the category name, such as Labor.
            Add(item, "$name", Clean(line.Name, 180, cat));
            Add(item, "$desc", Clean(line.Description, 1000));
            Add(item, "$qty", qty);
            Add(item, "$unit", Clean(line.Unit, 24, "ea"));
            Add(item, "$mat", material);
            Add(item, "$labor", labor);
            Add(item, "$equip", equipment);
            Add(item, "$other", other);
            Add(item, "$markup", markup);
            item.ExecuteNonQuery();
        }

        // Raises NextEstimateNumber past this estimate's numeral but never lowers it. On a retry
        // the counter is usually already higher, so nothing is written.
        AdvanceCounter(c, tx, "NextEstimateNumber", NumericSuffix(number) + 1);
        // The audit key is the estimate number; the details include the client mutation Id, cut to
        // 80 characters.
        WriteMobileAudit(c, tx, context, "ADD/EDIT", "Mobile Estimate", number, $"{customer}; {type}; cost {totalCost:C2}; sell {totalSell:C2}; client {Clean(request.ClientMutationId, 80)}");
        tx.Commit();
        // The operational log is written only after commit, so a rolled-back save leaves no synced
        // entry.
        MobileSyncService.WriteOperationalLog($"Mobile field estimate synced; device {context.DeviceId}; user {context.User.Username}; company {company.Id}; estimate {number}.");
        return new MobileFieldEstimateResult
        {
            DesktopEstimateId = deviceEstimateId,
            EstimateNo = number,
            FutureJobNo = jobNo,
            TotalCost = totalCost,
            TotalSell = totalSell
        };
    }

    /// <summary>
    /// Upserts a Mobile quote or draft invoice with its lines and sales tax, keyed by the client
    /// mutation Id. It refuses documents already posted or converted, reuses the stored number on
    /// retry, can link an invoice to its source Mobile quote, and posts no accounting. The document
    /// type is normalized before authorization because it selects the Mobile permission to demand.
    /// </summary>
    public static MobileSalesDocumentResult SaveSalesDocument(
        string deviceId,
        string deviceCredential,
        string companyId,
        MobileSalesDocumentRequest request)
    {
        request ??= new MobileSalesDocumentRequest();
        var documentType = NormalizeDocumentType(request.DocumentType);
        var permission = PermissionService.Code("AR", "Create");
        // Quotes need Mobile.CreateQuotes and invoices need Mobile.CreateDraftInvoices; both also
        // need the Desktop AR Create permission.
        var mobilePermission = documentType == "Quote" ? "Mobile.CreateQuotes" : "Mobile.CreateDraftInvoices";
        var context = Authorize(
            deviceId, deviceCredential, companyId,
            permission,
            mobilePermission,
            $"save a Mobile {documentType.ToLowerInvariant()}",
            out var company);
        DemandWorkflowPermission(context, company, $"save a Mobile {documentType.ToLowerInvariant()}");
        EnsureLicensedWrite($"saving a Mobile {documentType.ToLowerInvariant()}");
        ValidateMutationId(request.ClientMutationId);
        var customer = RequireActiveCustomer(company, request.Customer);
        var lines = (request.Lines ?? []).Where(x => x != null).Take(250).ToList();
        if (lines.Count == 0)
            throw new MobileRequestException("validation_error", 400, $"Add at least one {documentType.ToLowerInvariant()} line before syncing to Desktop.");

        // The pre-tax total sums quantity × rate over the lines and rounds once. It is checked
        // before the database is opened, so an all-zero document fails before any connection is
        // made.
        var total = RoundMoney(lines.Sum(x => ClampNonNegative(x.Quantity, 1_000_000) * ClampNonNegative(x.Rate, 1_000_000_000)));
        if (total <= 0.004) throw new MobileRequestException("validation_error", 400, $"{documentType} total must be greater than $0.00.");

        using var c = OpenCompanyWrite(company);
        EnsureCurrentSchema(c);

        using var tx = c.BeginTransaction();
        // Adds TaxRate, SalesTax, SalesTaxMinor and InvoiceLines.Taxable when they are absent,
        // inside this transaction, so the statements below can name them.
        EnsureSalesTaxColumns(c, tx);
        // Tax applies only when CollectSalesTax is exactly the text 1; otherwise the rate is
        // forced to 0. A missing or unparsable SalesTaxRate also parses to 0.
        var taxEnabled = ScalarText(c, tx, "SELECT Value FROM Settings WHERE Key='CollectSalesTax'") == "1";
        _ = double.TryParse(ScalarText(c, tx, "SELECT Value FROM Settings WHERE Key='SalesTaxRate'"), NumberStyles.Any, CultureInfo.InvariantCulture, out var taxRate);
        if (!taxEnabled) taxRate = 0;
        long taxableMinor = 0;
        // Only lines whose item code matches a ServiceItems row with Taxable = 1, ignoring case,
        // add to the taxable subtotal, so a blank or unknown code is untaxed. Each taxable line
        // amount is rounded to two decimals before it is added.
        foreach (var line in lines)
        {
            var itemCode = Clean(line.ItemCode, 40);
            using var taxability = c.CreateCommand();
            taxability.Transaction = tx;
            taxability.CommandText = "SELECT COALESCE(Taxable,0) FROM ServiceItems WHERE upper(Code)=upper($code) LIMIT 1";
            Add(taxability, "$code", itemCode);
            if (Convert.ToInt32(taxability.ExecuteScalar() ?? 0) == 1)
                taxableMinor += MoneyMath.ToMinor(RoundMoney(
                    ClampNonNegative(line.Quantity, 1_000_000) * ClampNonNegative(line.Rate, 1_000_000_000)));
        }
        // Tax is the taxable subtotal times the rate over 100, with a negative rate counted as 0.
        // For example, taxable lines of 100.00 at rate 8.25 give 8.25 tax, and a pre-tax total of
        // 150.00 becomes 158.25.
        var salesTaxMinor = MoneyMath.ToMinor(
            MoneyMath.FromMinor(taxableMinor) * Convert.ToDecimal(Math.Max(0, taxRate)) / 100m);
        // checked makes an overflow of the combined amount throw instead of wrapping.
        total = Convert.ToDouble(MoneyMath.FromMinor(checked(MoneyMath.ToMinor(total) + salesTaxMinor)));
        var salesTax = Convert.ToDouble(MoneyMath.FromMinor(salesTaxMinor));
        // Quote and invoice Ids use different prefixes, so one mutation Id yields different rows
        // for the two kinds.
        var desktopId = StableRecordId(documentType == "Quote" ? "mobquote" : "mobinv", request.ClientMutationId);
        // Only an invoice can name a source quote. The quote's Id is rebuilt with the mobquote
        // prefix, matching the Id that quote received when it was synced.
        var sourceQuoteId = documentType == "Invoice" &&
                            !string.IsNullOrWhiteSpace(request.SourceQuoteClientMutationId)
            ? StableRecordId("mobquote", request.SourceQuoteClientMutationId!)
            : "";
        // Checked before any write: the quote must exist as a Quote, must not be Void or Reversed,
        // and must not be linked to a different invoice.
        if (sourceQuoteId.Length > 0)
            EnsureMobileQuoteConversionAvailable(c, tx, sourceQuoteId, desktopId);
        var existing = ReadExistingDocument(c, tx, desktopId);
        // A retried save must keep its type. It may not touch a document that has a posted entry,
        // is Converted, or already points to a converted invoice.
        if (existing.Exists)
        {
            if (!string.Equals(existing.Type, documentType, StringComparison.OrdinalIgnoreCase))
                throw new MobileRequestException("document_conflict", 409, "That Mobile document ID is already used by another document type.");
            if (!string.IsNullOrWhiteSpace(existing.PostedEntryId) ||
                string.Equals(existing.Status, "Converted", StringComparison.OrdinalIgnoreCase) ||
                !string.IsNullOrWhiteSpace(existing.ConvertedInvoiceId))
                throw new MobileRequestException("document_locked", 409, $"{documentType} {existing.Number} is locked on Desktop and cannot be changed from Mobile.");
        }

        // Retries reuse the stored number. New documents draw the next free Q-n for quotes or the
        // bare n for invoices.
        var number = existing.Exists ? existing.Number : NextDocumentNumber(c, tx, documentType);
        var date = ParseDateOrToday(request.Date);
        // The due date defaults to 30 days after the document date when DueDate is missing or
        // unparsable.
        var due = ParseDate(request.DueDate, DateTime.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture).AddDays(30)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var jobNo = Clean(request.JobNo, 80);
        // A job, when given, must exist and belong to this customer or to no customer.
        ValidateJob(c, tx, jobNo, customer);
        var businessType = BusinessProfileService.Normalize(ScalarText(c, tx, "SELECT Value FROM Settings WHERE Key='BusinessType'"));
        // The business type here comes from the company's Settings table, not from the registry
        // entry used for workflow permissions. Construction & Trades invoices also pass the
        // contract billing guard before anything is written; the guard gets an Id only for an
        // existing document and null otherwise.
        if (documentType == "Invoice" && businessType == "Construction & Trades")
        {
            var invoiceLines = lines.Select((x, i) => new InvoiceLineRow
            {
                LineNo = i + 1,
                ItemCode = Clean(x.ItemCode, 40),
                Description = Clean(x.Description, 1000, "Field service"),
                Qty = ClampNonNegative(x.Quantity, 1_000_000),
                Rate = ClampNonNegative(x.Rate, 1_000_000_000),
                RevenueGL = Clean(x.RevenueGL, 40)
            }).ToList();
            var mutation = new SalesDocumentMutationRequest(
                existing.Exists ? desktopId : null, "Invoice", number,
                DateTime.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture),
                DateTime.ParseExact(due, "yyyy-MM-dd", CultureInfo.InvariantCulture),
                customer, jobNo, "", "Net 30", "", "", "", "", null, null, "", "", 0,
                Clean(request.Notes, 4000), 0, invoiceLines, sourceQuoteId, "", false);
            ConstructionContractBillingGuard.Validate(c, tx, mutation, true);
        }
        var saved = DateTime.Now.ToString("s", CultureInfo.InvariantCulture);
        // Quotes are stored with status Quote and invoices with Draft. The upsert rewrites Status,
        // so a retried save resets it to one of these values.
        var status = documentType == "Quote" ? "Quote" : "Draft";

        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            // On conflict, InvoiceNo, DocumentType, PO, CreatedAt, and the service and driver
            // fields keep their stored values.
            cmd.CommandText = """
                INSERT INTO Invoices(Id,InvoiceNo,Date,DueDate,Customer,Job,PO,Amount,Terms,Status,DocumentType,Pickup,DropOff,PilotDriver,TruckDriver,ServiceStartDate,ServiceFinishDate,StartTime,FinishTime,Mileage,Notes,TaxRate,SalesTax,SalesTaxMinor,CreatedAt,UpdatedAt)
                VALUES($id,$no,$date,$due,$cust,$job,'',$amount,'Net 30',$status,$type,'','','','',$date,$date,'','',0,$notes,$taxRate,$salesTax,$salesTaxMinor,$now,$now)
                ON CONFLICT(Id) DO UPDATE SET Date=excluded.Date,DueDate=excluded.DueDate,Customer=excluded.Customer,Job=excluded.Job,Amount=excluded.Amount,
                Terms=excluded.Terms,Status=excluded.Status,Notes=excluded.Notes,TaxRate=excluded.TaxRate,SalesTax=excluded.SalesTax,SalesTaxMinor=excluded.SalesTaxMinor,UpdatedAt=excluded.UpdatedAt
                """;
            Add(cmd, "$id", desktopId);
            Add(cmd, "$no", number);
            Add(cmd, "$date", date);
            Add(cmd, "$due", due);
            Add(cmd, "$cust", customer);
            Add(cmd, "$job", jobNo);
            // Amount includes sales tax.
            Add(cmd, "$amount", total);
            Add(cmd, "$status", status);
            Add(cmd, "$type", documentType);
            Add(cmd, "$notes", Clean(request.Notes, 4000));
            Add(cmd, "$taxRate", taxRate);
            Add(cmd, "$salesTax", salesTax);
            Add(cmd, "$salesTaxMinor", salesTaxMinor);
            Add(cmd, "$now", saved);
            cmd.ExecuteNonQuery();
        }

        // As with estimates, lines are deleted and reinserted, so the stored set reflects the
        // latest sync.
        using (var delete = c.CreateCommand())
        {
            delete.Transaction = tx;
            delete.CommandText = "DELETE FROM InvoiceLines WHERE InvoiceId=$id";
            Add(delete, "$id", desktopId);
            delete.ExecuteNonQuery();
        }

        var lineNo = 0;
        foreach (var line in lines)
        {
            lineNo++;
            var qty = ClampNonNegative(line.Quantity, 1_000_000);
            var rate = ClampNonNegative(line.Rate, 1_000_000_000);
            var itemCode = Clean(line.ItemCode, 40);
            // Receives the raw item code and GL, so an explicit GL is validated first and only a
            // blank one falls back to the item's linked account.
            var revenueGl = NormalizeRevenueGl(c, tx, line.ItemCode, line.RevenueGL);
            using var taxability = c.CreateCommand();
            taxability.Transaction = tx;
            taxability.CommandText = "SELECT COALESCE(Taxable,0) FROM ServiceItems WHERE upper(Code)=upper($code) LIMIT 1";
            Add(taxability, "$code", itemCode);
            // Taxability is looked up again for each line with the same query as the tax loop
            // above, so each line's flag agrees with the tax total.
            var lineTaxable = Convert.ToInt32(taxability.ExecuteScalar() ?? 0) == 1;
            using var item = c.CreateCommand();
            item.Transaction = tx;
            item.CommandText = """
                INSERT INTO InvoiceLines(InvoiceId,LineNo,ItemCode,Description,Qty,Unit,Rate,RevenueGL,Amount,CostLineId,Taxable)
                VALUES($id,$ln,$code,$desc,$qty,$unit,$rate,$gl,$amount,'',$taxable)
                """;
            Add(item, "$id", desktopId);
            Add(item, "$ln", lineNo);
            Add(item, "$code", itemCode);
            Add(item, "$desc", Clean(line.Description, 1000, "Field service"));
            Add(item, "$qty", qty);
            Add(item, "$unit", Clean(line.Unit, 24, "ea"));
            Add(item, "$rate", rate);
            Add(item, "$gl", revenueGl);
            // Each line rounds its own product to two decimals, while the header Amount rounded
            // the summed products once.
            Add(item, "$amount", RoundMoney(qty * rate));
            Add(item, "$taxable", lineTaxable ? 1 : 0);
            item.ExecuteNonQuery();
        }

        // The counter advances only for a newly numbered document.
        if (!existing.Exists)
            AdvanceCounter(c, tx, documentType == "Quote" ? "NextQuoteNumber" : "NextInvoiceNumber", NumericSuffix(number) + 1);
        // Linking runs after the invoice and its lines exist, still inside the transaction, so the
        // quote is marked converted only if the invoice commits.
        if (sourceQuoteId.Length > 0)
            CompleteMobileQuoteConversion(c, tx, sourceQuoteId, desktopId, number);

        // The audit action is EDIT for a retry and ADD for a first save, and the details note that
        // no accounting was posted.
        WriteMobileAudit(c, tx, context, existing.Exists ? "EDIT" : "ADD", $"Mobile {documentType}", number, $"{customer}; {total:C2}; {status}; no accounting posted");
        tx.Commit();
        MobileSyncService.WriteOperationalLog($"Mobile {documentType.ToLowerInvariant()} saved; device {context.DeviceId}; user {context.User.Username}; company {company.Id}; document {number}; draft/non-posting.");
        return new MobileSalesDocumentResult
        {
            DesktopDocumentId = desktopId,
            DocumentNo = number,
            DocumentType = documentType,
            Status = status,
            Amount = total
        };
    }

    /// <summary>
    /// Records, as an audit event only, that an existing estimate, quote or invoice was handed off
    /// by Email or Text; no document row changes. It does not require Mobile.SyncFieldChanges, but
    /// it refuses Read Only users and requires a license that allows writing.
    /// </summary>
    public static void RecordSent(
        string deviceId,
        string deviceCredential,
        string companyId,
        MobileSentRecordRequest request)
    {
        request ??= new MobileSentRecordRequest();
        // The type is validated ignoring case but kept in the caller's casing for the permission
        // choice, the lookup and the audit area.
        var type = Clean(request.DocumentType, 40);
        if (!type.Equals("Estimate", StringComparison.OrdinalIgnoreCase) &&
            !type.Equals("Quote", StringComparison.OrdinalIgnoreCase) &&
            !type.Equals("Invoice", StringComparison.OrdinalIgnoreCase))
            throw new MobileRequestException("validation_error", 400, "Customer document type must be Estimate, Quote or Invoice.");
        var permission = type.Equals("Estimate", StringComparison.OrdinalIgnoreCase)
            ? PermissionService.Code("Jobs", "Edit")
            : PermissionService.Code("AR", "Edit");
        var context = Authorize(deviceId, deviceCredential, companyId,
            permission, "Mobile.SendCustomerDocuments",
            "record a customer document handoff", out var company, false);
        DemandWorkflowPermission(context, company, "record a customer document handoff");
        if (context.User.Role == "Read Only")
            throw new MobileAuthorizationException("read_only_user", 403,
                "Read Only users cannot send or record customer document handoffs from Mobile.");
        EnsureLicensedWrite("recording a Mobile customer document handoff");
        // An empty channel becomes Share, which then fails the Email/Text check, so the request
        // must always name a channel.
        var channel = Clean(request.Channel, 20, "Share");
        if (!channel.Equals("Email", StringComparison.OrdinalIgnoreCase) &&
            !channel.Equals("Text", StringComparison.OrdinalIgnoreCase))
            throw new MobileRequestException("validation_error", 400, "Send channel must be Email or Text.");
        using var c = OpenCompanyWrite(company);
        EnsureCurrentSchema(c);
        using var tx = c.BeginTransaction();
        // Either the Id or the number may identify the document; at least one must be present and
        // match a row.
        RequireCustomerDocumentExists(c, tx, type, request.DocumentId, request.DocumentNo);
        // The record key is the document number, or the Id when no number was sent.
        WriteMobileAudit(c, tx, context, "SEND", $"Mobile {type}",
            Clean(request.DocumentNo, 80, request.DocumentId ?? ""),
            $"Handed off to {channel}; recipient {Clean(request.Recipient, 120)}; document id {Clean(request.DocumentId, 100)}");
        tx.Commit();
    }

    /// <summary>
    /// Stores a field-estimate photo on disk and upserts its Attachments row for an estimate that
    /// has already been synced. The photo is decoded, checked for size and type, hash-verified,
    /// written to a staging file and read back. It is then moved over the target, with any earlier
    /// file backed up so a failed database write can restore it. Re-sending the same ClientPhotoId
    /// for the same estimate replaces the file and updates the same attachment.
    /// </summary>
    public static MobileEstimatePhotoResult SaveEstimatePhoto(
        string deviceId,
        string deviceCredential,
        string companyId,
        MobileEstimatePhotoRequest request)
    {
        request ??= new MobileEstimatePhotoRequest();
        var context = Authorize(
            deviceId,
            deviceCredential,
            companyId,
            PermissionService.Code("Jobs", "Edit"),
            "Mobile.UploadAttachments",
            "sync a field-estimate photo",
            out var company);
        DemandWorkflowPermission(context, company, "sync a field-estimate photo");
        if (context.User.Role == "Read Only")
            throw new MobileAuthorizationException(
                "read_only_user",
                403,
                "Read Only users cannot upload field-estimate photos from Mobile.");
        EnsureLicensedWrite("saving a Mobile field-estimate photo");

        var estimateId = Clean(request.EstimateId, 120);
        var clientPhotoId = Clean(request.ClientPhotoId, 120);
        if (estimateId.Length == 0 || clientPhotoId.Length == 0)
            throw new MobileRequestException(
                "validation_error",
                400,
                "EstimateId and ClientPhotoId are required.");

        using var c = OpenCompanyWrite(company);
        EnsureCurrentSchema(c);
        // Runs outside any transaction. The estimate must already exist, so photos can only follow
        // their estimate's sync.
        using (var exists = c.CreateCommand())
        {
            exists.CommandText = "SELECT COUNT(*) FROM Estimates WHERE Id=$id";
            Add(exists, "$id", estimateId);
            if (Convert.ToInt32(exists.ExecuteScalar() ?? 0) != 1)
                throw new MobileRequestException(
                    "estimate_not_found",
                    404,
                    "Sync the field estimate before syncing its photos.");
        }

        byte[] bytes;
        try
        {
            // A missing Base64Data decodes to an empty array, which the size check below rejects.
            bytes = Convert.FromBase64String(request.Base64Data ?? "");
        }
        catch (FormatException)
        {
            throw new MobileRequestException("validation_error", 400, "Photo data is not valid Base64.");
        }
        // The limit is 4 × 1024 × 1024 = 4,194,304 bytes of decoded data.
        if (bytes.Length == 0 || bytes.Length > 4 * 1024 * 1024)
            throw new MobileRequestException("photo_too_large", 413, "Field-estimate photos must be 4 MB or smaller after camera compression.");

        var mime = Clean(request.MimeType, 80).ToLowerInvariant();
        // The extension is chosen from the declared MIME type alone; the bytes themselves are not
        // inspected.
        var extension = mime switch
        {
            "image/jpeg" or "image/jpg" => ".jpg",
            "image/png" => ".png",
            "image/webp" => ".webp",
            _ => throw new MobileRequestException(
                "validation_error",
                400,
                "Only JPEG, PNG, and WEBP field photos are supported.")
        };
        // Lowercase hex SHA-256 of the decoded bytes. When the client sends a hash it must match,
        // ignoring case; when it sends none, the comparison is skipped.
        var computed = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        if (!string.IsNullOrWhiteSpace(request.Sha256) &&
            !computed.Equals(Clean(request.Sha256, 80), StringComparison.OrdinalIgnoreCase))
            throw new MobileRequestException(
                "photo_hash_mismatch",
                409,
                "Field photo hash verification failed.");

        // Company, estimate and client photo Id together key the attachment, so the same photo Id
        // under another estimate gets a different row.
        var attachmentId = StableRecordId("mobphoto", $"{company.Id}|{estimateId}|{clientPhotoId}");
        // The file goes to FilesDirectory/MobileEstimatePhotos/<estimate>/<photo><extension>, with
        // both names passed through SafePathSegment.
        var directory = Path.Combine(
            AppPaths.FilesDirectory,
            "MobileEstimatePhotos",
            SafePathSegment(estimateId));
        Directory.CreateDirectory(directory);
        var target = Path.Combine(directory, SafePathSegment(clientPhotoId) + extension);
        // The staging and backup names carry fresh GUIDs, so concurrent uploads of the same photo
        // do not share temporary files.
        var stagedTarget = target + ".tmp-" + Guid.NewGuid().ToString("N");
        var backupTarget = target + ".bak-" + Guid.NewGuid().ToString("N");
        File.WriteAllBytes(stagedTarget, bytes);
        var stagedBytes = File.ReadAllBytes(stagedTarget);
        // The staged file is read back and its hash is compared in fixed time with the hash of the
        // decoded bytes. On a mismatch the staging file is removed and the target is left
        // untouched.
        if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(stagedBytes), SHA256.HashData(bytes)))
        {
            TryDeleteFile(stagedTarget);
            throw new IOException("Field photo staging verification failed.");
        }
        // An existing photo is copied rather than moved, so the target stays in place until the
        // staged file overwrites it.
        var previousTargetExists = File.Exists(target);
        if (previousTargetExists)
            File.Copy(target, backupTarget, true);
        try
        {
            // The move overwrites the target before the database row is written. If the
            // transaction fails, the catch below undoes the file change.
            File.Move(stagedTarget, target, true);
            using var tx = c.BeginTransaction();
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = """
                    INSERT INTO Attachments(Id,EntityType,EntityId,OriginalName,StoredPath,DocumentDate,Description)
                    VALUES($id,'Estimate',$entity,$name,$path,$date,$desc)
                    ON CONFLICT(Id) DO UPDATE SET OriginalName=excluded.OriginalName,StoredPath=excluded.StoredPath,DocumentDate=excluded.DocumentDate,Description=excluded.Description
                    """;
                Add(cmd, "$id", attachmentId);
                Add(cmd, "$entity", estimateId);
                Add(cmd, "$name", Clean(request.FileName, 180, clientPhotoId + extension));
                Add(cmd, "$path", target);
                Add(cmd, "$date", DateTime.Today.ToString("yyyy-MM-dd"));
                Add(cmd, "$desc", Clean(request.Note, 1000));
                cmd.ExecuteNonQuery();

                WriteMobileAudit(c, tx, context, "ADD/EDIT", "Mobile Estimate Photo", attachmentId, $"Estimate {estimateId}; SHA-256 {computed}; {bytes.Length} bytes");
                tx.Commit();
                // The backup is removed only after commit; a failure to delete it is ignored.
                TryDeleteFile(backupTarget);
            }
        }
        catch
        {
            // Undo on failure: delete the new file, restore the backup if there was an earlier
            // photo, remove any staging leftover, then rethrow the original error.
            TryDeleteFile(target);
            if (previousTargetExists && File.Exists(backupTarget))
                File.Move(backupTarget, target, true);
            TryDeleteFile(stagedTarget);
            throw;
        }
        finally
        {
            // Clears the decoded photo buffer whether the save succeeded or failed.
            CryptographicOperations.ZeroMemory(bytes);
        }

        MobileSyncService.WriteOperationalLog($"Mobile field-estimate photo synced; device {context.DeviceId}; user {context.User.Username}; company {company.Id}; estimate {estimateId}; attachment {attachmentId}.");
        return new MobileEstimatePhotoResult { AttachmentId = attachmentId, Sha256 = computed };
    }

    /// <summary>
    /// Keeps only letters, digits, '-', '.' and '_', so 'site 4/front' becomes 'site4front'. An
    /// empty result becomes 'item', and longer results are cut to 120 characters.
    /// </summary>
    private static string SafePathSegment(string? value)
    {
        var safe = new string((value ?? "").Where(ch =>
            char.IsLetterOrDigit(ch) || ch is '-' or '.' or '_').ToArray());
        return string.IsNullOrWhiteSpace(safe) ? "item" : safe[..Math.Min(safe.Length, 120)];
    }

    /// <summary>
    /// Best-effort delete. Any exception is swallowed, so cleanup cannot replace the error already
    /// being handled.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>
    /// Deterministic Id: SHA-256 of the UTF-8 mutation Id, with the first 12 bytes written after
    /// the prefix as 24 lowercase hex characters, such as 'mobest-' followed by 24 hex digits. The
    /// same input always yields the same Id, which lets retries upsert one row.
    /// </summary>
    internal static string StableRecordId(string prefix, string clientMutationId)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(clientMutationId ?? ""));
        return prefix + "-" + Convert.ToHexString(hash[..12]).ToLowerInvariant();
    }

    /// <summary>
    /// Uses the digits of the estimate number, so E-1042 gives J-1042, and a number without digits
    /// gives J-1001.
    /// </summary>
    internal static string PreferredJobNumber(string estimateNo) =>
        "J-" + NumericSuffix(estimateNo).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Checks run in this order: the device credential (with allowReadOnlyDevice set to true), the
    /// company for this context, the named Mobile permission, Mobile.SyncFieldChanges unless it is
    /// turned off, and finally the Desktop business permission. A denial of that last permission is
    /// also written to the operational log. Returns the context and hands back the company registry
    /// entry for the caller's later checks.
    /// </summary>
    private static MobileAuthorizedContext Authorize(
        string deviceId,
        string? credential,
        string companyId,
        string desktopPermission,
        string mobilePermission,
        string operation,
        out CompanyRegistryItem company,
        bool requireSyncPermission = true)
    {
        var context = MobileSyncService.RequireAuthorizedMobileContext(deviceId, credential, allowReadOnlyDevice: true);
        company = MobileReadOnlySyncService.DemandAuthorizedCompany(context, companyId, null, operation);
        MobileReadOnlySyncService.DemandMobilePermission(context, companyId, mobilePermission, operation);
        if (requireSyncPermission)
            MobileReadOnlySyncService.DemandMobilePermission(context, companyId, "Mobile.SyncFieldChanges", operation);
        if (!MobileReadOnlySyncService.HasPermission(context.User, companyId, desktopPermission))
        {
            MobileSyncService.WriteOperationalLog($"Mobile write permission denied; device {context.DeviceId}; user {context.User.Username}; company {companyId}; operation {operation}; permission {desktopPermission}.");
            throw new MobileAuthorizationException("permission_denied", 403,
                "The assigned IxvoLor user does not have the required Desktop business permission for this Mobile action.");
        }
        return context;
    }

    /// <summary>
    /// Maps the normalized business type to an extra Mobile permission; business types not listed
    /// here demand none.
    /// </summary>
    private static void DemandWorkflowPermission(
        MobileAuthorizedContext context,
        CompanyRegistryItem company,
        string operation)
    {
        var permission = BusinessProfileService.Normalize(company.BusinessType) switch
        {
            "Pilot / Escort Services" => "Mobile.UsePilotWorkflow",
            "Trucking / Transport" => "Mobile.UseTruckingWorkflow",
            "Construction & Trades" => "Mobile.UseConstructionEstimator",
            "Cleaning / Janitorial" => "Mobile.UseJanitorialEstimator",
            _ => ""
        };
        if (permission.Length > 0)
            MobileReadOnlySyncService.DemandMobilePermission(context, company.Id, permission, operation);
    }

    /// <summary>
    /// A read-only license is reported with its own code, license_read_only, before the general
    /// write check runs.
    /// </summary>
    private static void EnsureLicensedWrite(string operation)
    {
        if (LicenseService.IsReadOnly)
            throw new MobileRequestException("license_read_only", 403,
                "IxvoLor Desktop is read-only. A current license is required before Mobile can save changes.");
        LicenseService.EnsureWriteAllowed(operation);
    }

    /// <summary>
    /// Opens the company database read-write without creating it and without pooling; the caller
    /// owns and disposes the connection. busy_timeout makes SQLite wait up to 5000 ms for a lock
    /// held by another connection before failing, foreign keys are enforced, and the journal is set
    /// to WAL.
    /// </summary>
    private static SqliteConnection OpenCompanyWrite(CompanyRegistryItem company)
    {
        if (string.IsNullOrWhiteSpace(company.DatabasePath) || !File.Exists(company.DatabasePath))
            throw new MobileRequestException("company_unavailable", 503, "The requested company data is unavailable.");

        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = company.DatabasePath,
            Mode = SqliteOpenMode.ReadWrite,
            Pooling = false
        }.ToString());
        connection.Open();
        using var pragma = connection.CreateCommand();
        pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000; PRAGMA query_only=OFF;";
        pragma.ExecuteNonQuery();
        return connection;
    }

    /// <summary>
    /// A missing version row reads as empty and fails the comparison, leaving 'found' blank in the
    /// message.
    /// </summary>
    private static void EnsureCurrentSchema(SqliteConnection c)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT Value FROM SchemaInfo WHERE Key='SchemaVersion' LIMIT 1";
        var actual = cmd.ExecuteScalar()?.ToString() ?? "";
        if (!string.Equals(actual, RequiredSchemaVersion, StringComparison.Ordinal))
            throw new MobileRequestException(
                "schema_mismatch",
                409,
                $"This company must be opened and upgraded by IxvoLor Desktop before Mobile field changes can sync. Expected schema {RequiredSchemaVersion}; found {actual}.");
    }

    /// <summary>
    /// Uses its own short-lived connection before the caller opens its transaction. The name
    /// matches ignoring case, a NULL Active counts as active, and the name as stored is returned.
    /// </summary>
    private static string RequireActiveCustomer(CompanyRegistryItem company, string? name)
    {
        var n = Clean(name, 180);
        if (n.Length == 0) throw new MobileRequestException("customer_required", 400, "Choose an existing IxvoLor customer before syncing.");
        using var c = OpenCompanyWrite(company);
        EnsureCurrentSchema(c);
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
            SELECT Name FROM Contacts WHERE Name=$n COLLATE NOCASE
            AND COALESCE(Active,1)=1 AND Type IN ('Customer','Both') LIMIT 1
            """;
        Add(cmd, "$n", n);
        var active = cmd.ExecuteScalar()?.ToString();
        if (active is null)
            throw new MobileRequestException("customer_not_found", 409,
                "That customer does not exist as an active IxvoLor customer. Add the customer on Desktop, refresh Mobile, and try again.");
        return active;
    }

    /// <summary>
    /// Starts from NextEstimateNumber, or from 1001 when the setting is missing, unparsable or
    /// below 1. It then climbs until no estimate uses E-n or EST-n and no job uses J-n. For
    /// example, with the setting at 1040, an existing EST-1040, a job J-1041 and nothing using
    /// 1042, it returns E-1042.
    /// </summary>
    private static string NextMatchedEstimateNumber(SqliteConnection c, SqliteTransaction tx)
    {
        if (!int.TryParse(ScalarText(c, tx, "SELECT Value FROM Settings WHERE Key='NextEstimateNumber'"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) || number < 1)
            number = 1001;
        while (Exists(c, tx, "SELECT COUNT(*) FROM Estimates WHERE EstimateNo COLLATE NOCASE IN ($e,$legacy)",
                   ("$e", $"E-{number}"), ("$legacy", $"EST-{number}")) ||
               Exists(c, tx, "SELECT COUNT(*) FROM Jobs WHERE JobNo=$j COLLATE NOCASE",
                   ("$j", $"J-{number}")))
            number++;
        return $"E-{number}";
    }

    /// <summary>
    /// Starts from the counter for the type, or 1001, and skips numbers already in Invoices; quotes
    /// are Q-n and invoices the bare number. Both kinds share the Invoices table, but a quote
    /// Q-1001 does not block invoice 1001.
    /// </summary>
    private static string NextDocumentNumber(SqliteConnection c, SqliteTransaction tx, string type)
    {
        var key = type == "Quote" ? "NextQuoteNumber" : "NextInvoiceNumber";
        if (!int.TryParse(ScalarText(c, tx, "SELECT Value FROM Settings WHERE Key=$k", ("$k", key)), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) || number < 1)
            number = 1001;
        while (Exists(c, tx, "SELECT COUNT(*) FROM Invoices WHERE InvoiceNo=$no COLLATE NOCASE",
                   ("$no", type == "Quote" ? $"Q-{number}" : number.ToString(CultureInfo.InvariantCulture))))
            number++;
        return type == "Quote" ? $"Q-{number}" : number.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Only raises the counter: nothing happens when desired is below 1 or not above the stored
    /// value. An unparsable stored value counts as 1001, so a desired value of 1001 or less then
    /// writes nothing. The upsert creates the Settings row when it is missing.
    /// </summary>
    private static void AdvanceCounter(SqliteConnection c, SqliteTransaction tx, string key, int desired)
    {
        if (desired < 1) return;
        var raw = ScalarText(c, tx, "SELECT Value FROM Settings WHERE Key=$k", ("$k", key));
        if (!int.TryParse(raw, out var current)) current = 1001;
        if (current >= desired) return;
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO Settings(Key,Value) VALUES($k,$v) ON CONFLICT(Key) DO UPDATE SET Value=excluded.Value";
        Add(cmd, "$k", key);
        Add(cmd, "$v", desired.ToString(CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads an Invoices row by Id inside the transaction. A missing row gives Exists false and
    /// empty strings, and a NULL DocumentType reads as Invoice.
    /// </summary>
    private static (bool Exists, string Number, string Type, string Status, string PostedEntryId, string ConvertedInvoiceId) ReadExistingDocument(
        SqliteConnection c, SqliteTransaction tx, string id)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT InvoiceNo,COALESCE(DocumentType,'Invoice'),COALESCE(Status,''),COALESCE(PostedEntryId,''),COALESCE(ConvertedInvoiceId,'') FROM Invoices WHERE Id=$id";
        Add(cmd, "$id", id);
        using var r = cmd.ExecuteReader();
        return r.Read() ? (true, r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4)) : (false, "", "", "", "", "");
    }

    /// <summary>
    /// A blank job is allowed. A job with no customer accepts any customer; otherwise the names
    /// must match, ignoring case.
    /// </summary>
    private static void ValidateJob(SqliteConnection c, SqliteTransaction tx, string jobNo, string customer)
    {
        if (string.IsNullOrWhiteSpace(jobNo)) return;
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT COALESCE(Customer,'') FROM Jobs WHERE JobNo=$j COLLATE NOCASE";
        Add(cmd, "$j", jobNo);
        var existingCustomer = cmd.ExecuteScalar()?.ToString();
        if (existingCustomer is null)
            throw new MobileRequestException("job_not_found", 409, "The selected Job no longer exists on Desktop. Refresh Mobile and try again.");
        if (!string.IsNullOrWhiteSpace(existingCustomer) && !string.Equals(existingCustomer, customer, StringComparison.OrdinalIgnoreCase))
            throw new MobileRequestException("job_customer_mismatch", 409, "The selected Job belongs to another customer.");
    }

    /// <summary>
    /// An explicit account, cut to 20 characters, must be an active Revenue or Other Income
    /// account, or the save fails. Without one, the item's linked revenue account is used when both
    /// the item and the account are active and the account is of those types; otherwise the line
    /// gets an empty GL.
    /// </summary>
    private static string NormalizeRevenueGl(SqliteConnection c, SqliteTransaction tx, string? itemCode, string? requested)
    {
        var account = Clean(requested, 20);
        if (account.Length > 0)
        {
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
                SELECT Number FROM Accounts WHERE Number=$n AND Active=1
                AND Type IN ('Revenue','Other Income') LIMIT 1
                """;
            Add(cmd, "$n", account);
            return cmd.ExecuteScalar() == null
                ? throw new MobileRequestException("revenue_account_invalid", 409, $"Revenue account {account} is not an active Revenue/Other Income account on Desktop.")
                : account;
        }

        var code = Clean(itemCode, 40);
        if (code.Length > 0)
        {
            using var item = c.CreateCommand();
            item.Transaction = tx;
            item.CommandText = """
                SELECT si.RevenueGL FROM ServiceItems si
                JOIN Accounts a ON a.Number=si.RevenueGL
                WHERE si.Code=$code COLLATE NOCASE AND si.Active=1 AND a.Active=1
                AND a.Type IN ('Revenue','Other Income') LIMIT 1
                """;
            Add(item, "$code", code);
            var linked = item.ExecuteScalar()?.ToString();
            if (!string.IsNullOrWhiteSpace(linked)) return linked;
        }
        return "";
    }

    /// <summary>
    /// Guards the quote-to-invoice link before any write. Linking a quote again to the same invoice
    /// passes, which keeps retries working.
    /// </summary>
    private static void EnsureMobileQuoteConversionAvailable(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string quoteId,
        string draftInvoiceId)
    {
        var quote = ReadExistingDocument(connection, transaction, quoteId);
        if (!quote.Exists ||
            !string.Equals(quote.Type, "Quote", StringComparison.OrdinalIgnoreCase))
            throw new MobileRequestException(
                "source_quote_required",
                409,
                "Sync the source Mobile Quote to Desktop before syncing its Draft Invoice.");
        if (!string.IsNullOrWhiteSpace(quote.ConvertedInvoiceId) &&
            !string.Equals(quote.ConvertedInvoiceId, draftInvoiceId, StringComparison.OrdinalIgnoreCase))
            throw new MobileRequestException(
                "quote_already_converted",
                409,
                $"Quote {quote.Number} is already linked to another Invoice on Desktop.");
        if (quote.Status is "Void" or "Reversed")
            throw new MobileRequestException(
                "document_locked",
                409,
                $"Quote {quote.Number} cannot be converted because it is {quote.Status}.");
    }

    /// <summary>
    /// Skips the call when the quote already points to this invoice, so a retried invoice save does
    /// not convert the quote twice.
    /// </summary>
    private static void CompleteMobileQuoteConversion(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string quoteId,
        string draftInvoiceId,
        string draftInvoiceNumber)
    {
        var quote = ReadExistingDocument(connection, transaction, quoteId);
        if (string.Equals(quote.ConvertedInvoiceId, draftInvoiceId, StringComparison.OrdinalIgnoreCase))
            return;
        SalesQuoteConversionService.CompleteConversion(
            connection,
            transaction,
            quoteId,
            draftInvoiceId,
            draftInvoiceNumber);
    }

    /// <summary>
    /// Records the OS user and computer name of the machine running this code, with the Mobile user
    /// tagged 'via Mobile' and a local timestamp to milliseconds. It runs in the caller's
    /// transaction and must insert exactly one row.
    /// </summary>
    private static void WriteMobileAudit(SqliteConnection c, SqliteTransaction tx, MobileAuthorizedContext context, string action, string area, string recordKey, string details)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            INSERT INTO AuditEvents(Id,Timestamp,WindowsUser,AppUser,AppUserId,Computer,Version,Action,Area,RecordKey,Details)
            VALUES($id,$ts,$wu,$au,$uid,$pc,$v,$a,$area,$key,$details)
            """;
        Add(cmd, "$id", Guid.NewGuid().ToString());
        Add(cmd, "$ts", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
        Add(cmd, "$wu", Environment.UserName);
        Add(cmd, "$au", $"{context.User.Username} via Mobile");
        Add(cmd, "$uid", context.User.Id);
        Add(cmd, "$pc", Environment.MachineName);
        Add(cmd, "$v", AppVersion.Current);
        Add(cmd, "$a", action);
        Add(cmd, "$area", area);
        Add(cmd, "$key", recordKey);
        Add(cmd, "$details", details);
        if (cmd.ExecuteNonQuery() != 1)
            throw new InvalidOperationException("The Mobile audit event was not saved exactly once.");
    }

    /// <summary>
    /// The $id&lt;&gt;'' and $no&lt;&gt;'' guards stop an empty value from matching rows with an
    /// empty Id or number. Invoices with a NULL or empty DocumentType count as Invoice, so a Quote
    /// request never matches them.
    /// </summary>
    private static void RequireCustomerDocumentExists(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string type,
        string? documentId,
        string? documentNo)
    {
        var id = Clean(documentId, 100);
        var no = Clean(documentNo, 80);
        if (id.Length == 0 && no.Length == 0)
            throw new MobileRequestException("document_required", 400,
                "A synced IxvoLor document is required before a send handoff can be recorded.");

        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        if (type.Equals("Estimate", StringComparison.OrdinalIgnoreCase))
        {
            cmd.CommandText = "SELECT COUNT(*) FROM Estimates WHERE ($id<>'' AND Id=$id) OR ($no<>'' AND EstimateNo=$no COLLATE NOCASE)";
        }
        else
        {
            cmd.CommandText = "SELECT COUNT(*) FROM Invoices WHERE COALESCE(NULLIF(DocumentType,''),'Invoice')=$type COLLATE NOCASE AND (($id<>'' AND Id=$id) OR ($no<>'' AND InvoiceNo=$no COLLATE NOCASE))";
            Add(cmd, "$type", type);
        }
        Add(cmd, "$id", id);
        Add(cmd, "$no", no);
        if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) < 1)
            throw new MobileRequestException("document_not_found", 409,
                "That synced customer document no longer exists on Desktop. Refresh Mobile before recording the send handoff.");
    }

    /// <summary>
    /// Matches ignoring case and returns the canonical Quote or Invoice, which later code compares
    /// with ==.
    /// </summary>
    private static string NormalizeDocumentType(string? value)
    {
        var t = Clean(value, 20);
        if (t.Equals("Quote", StringComparison.OrdinalIgnoreCase)) return "Quote";
        if (t.Equals("Invoice", StringComparison.OrdinalIgnoreCase)) return "Invoice";
        throw new MobileRequestException("validation_error", 400, "Mobile sales document type must be Quote or Invoice.");
    }

    /// <summary>
    /// A supplied type is kept as given, up to 80 characters. A blank one defaults to Cleaning for
    /// janitorial companies and to Construction otherwise.
    /// </summary>
    private static string NormalizeEstimateType(string? value, string businessType)
    {
        var t = Clean(value, 80);
        if (t.Length > 0) return t;
        return BusinessProfileService.Normalize(businessType) == "Cleaning / Janitorial" ? "Cleaning" : "Construction";
    }

    private static string NormalizeCostCategory(string? value)
    {
        var v = Clean(value, 30);
        if (v.Equals("Labor", StringComparison.OrdinalIgnoreCase)) return "Labor";
        if (v.Equals("Material", StringComparison.OrdinalIgnoreCase)) return "Material";
        if (v.Equals("Equipment", StringComparison.OrdinalIgnoreCase)) return "Equipment";
        if (v.Equals("Subcontractor", StringComparison.OrdinalIgnoreCase)) return "Subcontractor";
        return "Other";
    }

    /// <summary>
    /// Cost of one estimate line: quantity clamped to 0..1,000,000 times rate clamped to
    /// 0..1,000,000,000.
    /// </summary>
    private static double LineCost(MobileFieldEstimateLineRequest line) =>
        ClampNonNegative(line.Quantity, 1_000_000) * ClampNonNegative(line.Rate, 1_000_000_000);

    /// <summary>
    /// Negative values become 0, then the value is rounded to two places with halves away from
    /// zero, so 0.125 becomes 0.13.
    /// </summary>
    private static double RoundMoney(double value) => Math.Round(Math.Max(0, value), 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// NaN and infinities become 0; finite values are clamped to 0..max.
    /// </summary>
    private static double ClampNonNegative(double value, double max) => double.IsFinite(value) ? Math.Clamp(value, 0, max) : 0;
    private static string ParseDateOrToday(string? raw) => ParseDate(raw, DateTime.Today).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// Parses with the invariant culture, keeps only the date part, and uses the fallback's date
    /// when parsing fails.
    /// </summary>
    private static DateTime ParseDate(string? raw, DateTime fallback) => DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var d) ? d.Date : fallback.Date;
    /// <summary>
    /// Joins every digit in the string, so E-1042 gives 1042 and Q-12-3 gives 123. No digits, zero,
    /// or a value too large for int gives 1001.
    /// </summary>
    private static int NumericSuffix(string number)
    {
        var digits = new string((number ?? "").Where(char.IsDigit).ToArray());
        return int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n > 0 ? n : 1001;
    }

    /// <summary>
    /// Blank Ids and Ids longer than 160 characters are rejected before StableRecordId hashes them.
    /// </summary>
    private static void ValidateMutationId(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 160)
            throw new MobileRequestException("mutation_id_required", 400, "Mobile document ID is missing or invalid.");
    }

    /// <summary>
    /// Line breaks become spaces and the value is trimmed. An empty result takes the fallback, and
    /// the result, fallback included, is cut to max characters.
    /// </summary>
    private static string Clean(string? value, int max, string fallback = "")
    {
        var v = (value ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        if (v.Length == 0) v = fallback;
        return v.Length <= max ? v : v[..max];
    }

    private static void EnsureSalesTaxColumns(SqliteConnection connection, SqliteTransaction transaction)
    {
        EnsureColumn(connection, transaction, "Invoices", "TaxRate", "REAL NOT NULL DEFAULT 0");
        EnsureColumn(connection, transaction, "Invoices", "SalesTax", "REAL NOT NULL DEFAULT 0");
        EnsureColumn(connection, transaction, "Invoices", "SalesTaxMinor", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(connection, transaction, "InvoiceLines", "Taxable", "INTEGER NOT NULL DEFAULT 0");
    }

    /// <summary>
    /// The column name is read from the second field of table_info and compared ignoring case.
    /// Table, column and definition are spliced into the SQL text, and every call in this class
    /// passes fixed text.
    /// </summary>
    private static void EnsureColumn(SqliteConnection connection, SqliteTransaction transaction, string table, string column, string definition)
    {
        using var pragma = connection.CreateCommand();
        pragma.Transaction = transaction;
        pragma.CommandText = $"PRAGMA table_info({table})";
        using (var reader = pragma.ExecuteReader())
            while (reader.Read())
                if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase)) return;

        using var add = connection.CreateCommand();
        add.Transaction = transaction;
        add.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition}";
        add.ExecuteNonQuery();
    }

    /// <summary>
    /// Null values are stored as empty strings, never as database NULL.
    /// </summary>
    private static void Add(SqliteCommand cmd, string name, object? value) => cmd.Parameters.AddWithValue(name, value ?? "");

    /// <summary>
    /// Returns the first column of the first row as text, or an empty string when there is no row
    /// or the value is NULL.
    /// </summary>
    private static string ScalarText(SqliteConnection c, SqliteTransaction tx, string sql, params (string Name, object? Value)[] args)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        foreach (var a in args) Add(cmd, a.Name, a.Value);
        return cmd.ExecuteScalar()?.ToString() ?? "";
    }

    /// <summary>
    /// True when the first column, a COUNT in every call here, is above zero.
    /// </summary>
    private static bool Exists(SqliteConnection c, SqliteTransaction tx, string sql, params (string Name, object? Value)[] args)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        foreach (var a in args) Add(cmd, a.Name, a.Value);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0;
    }
}
