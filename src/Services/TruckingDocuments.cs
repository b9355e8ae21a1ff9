/*
 * Keeps one retained evidence file per Load for each of three document types (Rate Confirmation,
 * BOL, POD), copying the file under the files root and recording its relative path and SHA-256 in
 * TruckingLoadDocuments. Attach and Remove check the Jobs permission and write licensing, and
 * refuse once the Load has an InvoiceId. Database changes and audit entries commit in one
 * transaction, and replaced or removed files are deleted only after that commit. Every read
 * re-hashes the stored file, so a row is valid only while its file exists and still matches the
 * recorded hash.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;

namespace IxvoLor.App.Services;

/// <summary>
/// One evidence row as read back from TruckingLoadDocuments. StoredRelativePath is relative to the
/// files root and is resolved with Resolve. IsValid is not stored; it is computed on each read by
/// re-hashing the file.
/// </summary>
public sealed class TruckingLoadDocumentRow
{
    public string Id { get; init; } = "";
    public string LoadId { get; init; } = "";
    public string DocumentType { get; init; } = "";
    public string OriginalName { get; init; } = "";
    public string StoredRelativePath { get; init; } = "";
    /// <summary>
    /// Upper-case hex produced by Convert.ToHexString, 64 characters for SHA-256; comparisons
    /// ignore case.
    /// </summary>
    public string Sha256 { get; init; } = "";
    public DateTime UploadedAt { get; init; }
    public string UploadedBy { get; init; } = "";
    public bool IsValid { get; init; }
}

/// <summary>
/// v1.3 trucking evidence vault shared by Loads, Dispatches, and Invoice drafts.
/// Files remain in the selected company's Files\TruckingDocuments tree and are
/// identified by canonical DocumentType + SHA-256 + an immutable Invoice lock.
/// </summary>
public static class TruckingDocumentService
{
    public const string RateConfirmation = "Rate Confirmation";
    public const string Bol = "BOL";
    public const string Pod = "POD";
    // When null, AppPaths.FilesDirectory is used as the files root.
    internal static string? TestFilesDirectoryOverride
    {
        get;
        set;
    }
    /// <summary>
    /// Requires Jobs View, then reads with no transaction; the result is ordered by DocumentType
    /// and holds at most one row per type.
    /// </summary>
    public static IReadOnlyList<TruckingLoadDocumentRow> List(string loadId)
    {
        PermissionService.Demand(PermissionService.Code("Jobs","View"), "view trucking billing documents");
        using var c = Database.Open(); return Read(c,null,loadId);
    }
    /// <summary>
    /// Attach works in three stages: a lock check, a file copy made outside any transaction, and an
    /// upsert plus audit in one transaction. If the second stage fails, the catch deletes the
    /// copied file so no orphan is left.
    /// </summary>
    public static TruckingLoadDocumentRow Attach(string loadId, string documentType, string sourcePath)
    {
        PermissionService.Demand(PermissionService.Code("Jobs","Edit"), "attach trucking billing evidence"); LicenseService.EnsureWriteAllowed("attaching trucking billing evidence");
        documentType=NormalizeType(documentType);
        if(string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath)) throw new FileNotFoundException("The selected trucking document could not be found.",sourcePath);
        using(var c=Database.Open()){
            using var q=c.CreateCommand(); q.CommandText="SELECT COALESCE(InvoiceId,'') FROM TruckingLoads WHERE Id=$id";q.Parameters.AddWithValue("$id",loadId);
            // ExecuteScalar gives null only when no Load row exists; COALESCE turns a missing
            // InvoiceId into "", so a non-empty value means the Load is billed and locked.
            var invoice=q.ExecuteScalar()?.ToString(); if(invoice is null)throw new InvalidOperationException("Save the Load before attaching billing evidence.");
            if(!string.IsNullOrWhiteSpace(invoice))throw new InvalidOperationException("Billing evidence is locked because an Invoice Draft or posted Invoice is linked to this Load. Preserve the retained evidence with the billed Load.");
        }
        string root=FilesRoot(), dir=Path.Combine(root,"TruckingDocuments",Safe(loadId)); Directory.CreateDirectory(dir);
        string original=Path.GetFileName(sourcePath), ext=Path.GetExtension(original);
        // Safe keeps only letters, digits, '-', '.' and '_', so "scan 1" becomes "scan1"; a name
        // made only of dropped characters falls back to "document".
        string baseName=Safe(Path.GetFileNameWithoutExtension(original)); if(string.IsNullOrWhiteSpace(baseName))baseName="document";
        // The name combines a millisecond timestamp, the type and the base name, for example
        // "<timestamp>_BOL_scan1.PDF"; because overwrite is false, File.Copy throws if that name
        // already exists.
        string dest=Path.Combine(dir,$"{DateTime.Now:yyyyMMdd_HHmmss_fff}_{Safe(documentType)}_{baseName}{ext}");
        File.Copy(sourcePath,dest,false); string hash=Hash(dest); string rel=Path.GetRelativePath(root,dest);
        string? old=null;
        try{
            using var c=Database.Open(); using var tx=c.BeginTransaction();
            // The previous path is read before the upsert so its file can be removed once the new
            // row is committed; Convert.ToString turns a missing row into "".
            using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT StoredRelativePath FROM TruckingLoadDocuments WHERE LoadId=$load AND DocumentType=$type";q.Parameters.AddWithValue("$load",loadId);q.Parameters.AddWithValue("$type",documentType);old=Convert.ToString(q.ExecuteScalar());}
            // v1.2.95: immutable provenance for POD/BOL idempotency.  The row
            // records the exact file content attached to this Trucking Load.
            string id=Guid.NewGuid().ToString();
            string ts=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff",CultureInfo.InvariantCulture);
            string actor=SessionService.Current?.Username ?? Environment.UserName;
            // The unique pair (LoadId, DocumentType) turns a second attach of the same type into a
            // replacement that gets a new Id, hash and uploader, not a second row.
            using(var u=c.CreateCommand()){u.Transaction=tx;u.CommandText="""
INSERT INTO TruckingLoadDocuments(Id,LoadId,DocumentType,OriginalName,StoredRelativePath,Sha256,UploadedAt,UploadedBy)
VALUES($id,$load,$type,$name,$path,$hash,$at,$by)
ON CONFLICT(LoadId,DocumentType) DO UPDATE SET Id=excluded.Id,OriginalName=excluded.OriginalName,StoredRelativePath=excluded.StoredRelativePath,Sha256=excluded.Sha256,UploadedAt=excluded.UploadedAt,UploadedBy=excluded.UploadedBy
""";u.Parameters.AddWithValue("$id",id);u.Parameters.AddWithValue("$load",loadId);u.Parameters.AddWithValue("$type",documentType);u.Parameters.AddWithValue("$name",original);u.Parameters.AddWithValue("$path",rel);u.Parameters.AddWithValue("$hash",hash);u.Parameters.AddWithValue("$at",ts);u.Parameters.AddWithValue("$by",actor);u.ExecuteNonQuery();}
            AuditService.Log(c,tx,"ATTACH","Trucking Billing Document",loadId,$"{documentType}; {original}; SHA-256 {hash}");tx.Commit();
            // The old file is deleted only after Commit, so a rollback never loses the evidence
            // still referenced; the path comparison avoids deleting the file just written.
            if(!string.IsNullOrWhiteSpace(old)&&!string.Equals(old,rel,StringComparison.OrdinalIgnoreCase))TryDelete(Resolve(old));
            // UploadedAt is parsed back from the same invariant string that was stored, so the
            // returned row matches what a later Read produces.
            return new TruckingLoadDocumentRow{Id=id,LoadId=loadId,DocumentType=documentType,OriginalName=original,StoredRelativePath=rel,Sha256=hash,UploadedAt=DateTime.TryParse(ts,CultureInfo.InvariantCulture,DateTimeStyles.None,out var uploadedAt)?uploadedAt:DateTime.Now,UploadedBy=actor,IsValid=true};
        }catch{TryDelete(dest);throw;}
    }
    /// <summary>
    /// The lock check, lookup, delete and audit run in one transaction; the file is deleted only
    /// after commit. When no row exists, nothing is deleted on disk but the removal is still
    /// audited.
    /// </summary>
    public static void Remove(string loadId,string documentType)
    {
        PermissionService.Demand(PermissionService.Code("Jobs","Edit"),"remove trucking billing evidence");LicenseService.EnsureWriteAllowed("removing trucking billing evidence");documentType=NormalizeType(documentType);string? old=null;
        using(var c=Database.Open()){using var tx=c.BeginTransaction();using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT COALESCE(InvoiceId,'') FROM TruckingLoads WHERE Id=$load";q.Parameters.AddWithValue("$load",loadId);var invoice=q.ExecuteScalar()?.ToString();if(invoice is null)throw new InvalidOperationException("The trucking Load could not be found.");if(!string.IsNullOrWhiteSpace(invoice))throw new InvalidOperationException("Billing evidence is locked because an Invoice Draft or posted Invoice is linked to this Load. Preserve the retained evidence with the billed Load.");}using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT StoredRelativePath FROM TruckingLoadDocuments WHERE LoadId=$load AND DocumentType=$type";q.Parameters.AddWithValue("$load",loadId);q.Parameters.AddWithValue("$type",documentType);old=Convert.ToString(q.ExecuteScalar());}using(var d=c.CreateCommand()){d.Transaction=tx;d.CommandText="DELETE FROM TruckingLoadDocuments WHERE LoadId=$load AND DocumentType=$type";d.Parameters.AddWithValue("$load",loadId);d.Parameters.AddWithValue("$type",documentType);d.ExecuteNonQuery();}AuditService.Log(c,tx,"REMOVE","Trucking Billing Document",loadId,documentType);tx.Commit();}
        if(!string.IsNullOrWhiteSpace(old))TryDelete(Resolve(old));
    }
    /// <summary>
    /// Goes through List, so it needs View permission, and it returns a path only for a row whose
    /// file still matches its hash.
    /// </summary>
    public static string OpenPath(string loadId,string documentType)
    {
        var row=List(loadId).FirstOrDefault(x=>x.DocumentType==NormalizeType(documentType));
        if(row is null)throw new InvalidOperationException("No retained "+documentType+" is attached to this Load.");
        if(!row.IsValid)throw new InvalidOperationException("The retained "+documentType+" file is missing or its SHA-256 fingerprint no longer matches the saved evidence record.");
        return Resolve(row.StoredRelativePath);
    }
    /// <summary>
    /// Runs on the caller's connection and transaction so it can be checked inside a larger write.
    /// It returns false when there is no row, the file is missing, or the hash differs.
    /// </summary>
    internal static bool HasValidEvidence(SqliteConnection c,SqliteTransaction? tx,string loadId,string documentType)
    {
        using var q=c.CreateCommand(); q.Transaction=tx; q.CommandText="SELECT StoredRelativePath,Sha256 FROM TruckingLoadDocuments WHERE LoadId=$load AND DocumentType=$type";
        q.Parameters.AddWithValue("$load",loadId);q.Parameters.AddWithValue("$type",NormalizeType(documentType));
        using var r=q.ExecuteReader(); if(!r.Read())return false;
        string rel=r.GetString(0),hash=r.GetString(1); return Verify(Resolve(rel),hash);
    }
    internal static IReadOnlyList<TruckingLoadDocumentRow> Read(SqliteConnection c,SqliteTransaction? tx,string loadId)
    {
        var rows=new List<TruckingLoadDocumentRow>();
        using var q=c.CreateCommand(); q.Transaction=tx; q.CommandText="SELECT Id,LoadId,DocumentType,OriginalName,StoredRelativePath,Sha256,UploadedAt,COALESCE(UploadedBy,'') FROM TruckingLoadDocuments WHERE LoadId=$load ORDER BY DocumentType";q.Parameters.AddWithValue("$load",loadId);
        // Each row is re-hashed here, so the cost grows with file size and the number of attached
        // documents.
        using var r=q.ExecuteReader();while(r.Read()){string rel=r.GetString(4),hash=r.GetString(5);rows.Add(new TruckingLoadDocumentRow{Id=r.GetString(0),LoadId=r.GetString(1),DocumentType=r.GetString(2),OriginalName=r.GetString(3),StoredRelativePath=rel,Sha256=hash,UploadedAt=DateTime.TryParse(r.GetString(6),out var d)?d:DateTime.MinValue,UploadedBy=r.GetString(7),IsValid=Verify(Resolve(rel),hash)});}
        return rows;
    }
    /// <summary>
    /// Input is trimmed and upper-cased before matching, so " bill of lading " becomes "BOL"; any
    /// other text throws instead of creating a new type.
    /// </summary>
    private static string NormalizeType(string type)=>(type.Trim().ToUpperInvariant()) switch{"RATE CONFIRMATION" or "RATECONFIRMATION" or "RATE CONF" => RateConfirmation,"BOL" or "BILL OF LADING" => Bol,"PROOF OF DELIVERY" or "POD" => Pod,_=>throw new InvalidOperationException("Document type must be Rate Confirmation, BOL, or POD.")};
    // Files remain outside the SQLite database by design.
    private static string FilesRoot()=>TestFilesDirectoryOverride ?? AppPaths.FilesDirectory;
    /// <summary>
    /// Both paths are made absolute, and the result must start with the root plus a separator. A
    /// relative path such as "..\x.pdf", or a sibling folder that only shares the root's prefix,
    /// throws InvalidDataException.
    /// </summary>
    private static string Resolve(string relative){string root=Path.GetFullPath(FilesRoot());string path=Path.GetFullPath(Path.Combine(root,relative));if(!path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("The retained trucking-document path escapes the company Files directory.");return path;}
    private static string Hash(string path){using var stream=File.OpenRead(path);return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));}
    /// <summary>
    /// Reports false instead of throwing when the file is missing, the expected hash is blank, or
    /// reading fails.
    /// </summary>
    private static bool Verify(string path,string expected){if(!File.Exists(path)||string.IsNullOrWhiteSpace(expected))return false;try{return string.Equals(Hash(path),expected,StringComparison.OrdinalIgnoreCase);}catch{return false;}}
    /// <summary>
    /// Errors are swallowed, so a locked or already deleted file never undoes a committed database
    /// change.
    /// </summary>
    private static void TryDelete(string path){try{if(File.Exists(path))File.Delete(path);}catch{}}
    /// <summary>
    /// Also used on LoadId for the folder name, so "L/42 A" is stored under "L42A"; two IDs that
    /// differ only in dropped characters share a folder.
    /// </summary>
    private static string Safe(string value)=>new string((value??"").Where(ch=>!Path.GetInvalidFileNameChars().Contains(ch)&&(char.IsLetterOrDigit(ch)||ch=='-'||ch=='.'||ch=='_')).ToArray());
}

/// <summary>Explicit administrator eligibility profile for trucking drivers.</summary>
public sealed class TruckingDriverProfileRow
{
    public string PersonId { get; set; } = "";
    public string PersonName { get; set; } = "";
    public string EmploymentType { get; set; } = "";
    /// <summary>
    /// A newly constructed profile defaults to an active, qualified employee driver. Nothing in
    /// this class computes Eligible or EligibilityReason, so whoever fills the row must set them.
    /// </summary>
    public string DriverType { get; set; } = "Employee Driver";
    public string QualificationStatus { get; set; } = "Qualified";
    public string LicenseNo { get; set; } = "";
    public string LicenseState { get; set; } = "";
    public string LicenseClass { get; set; } = "";
    public string LicenseExpires { get; set; } = "";
    public string MedicalExpires { get; set; } = "";
    public bool Active { get; set; } = true;
    public string Notes { get; set; } = "";
    public bool Eligible { get; set; }
    public string EligibilityReason { get; set; } = "";
}
