/*
 * Ties an Employee Center person to a trucking driver type, qualification status and license and
 * medical expiry data, and decides whether that person may drive. Each public method opens its own
 * connection, except RequireEligible, which runs on the caller's connection and transaction. Each
 * method except RequireEligible first passes a permission code and a reason to
 * PermissionService.Demand, and Save also calls LicenseService before writing. Every path that
 * builds a profile row runs it through Eligibility. Employment type is re-read from Employees each
 * time, so a later change there can make a saved profile ineligible.
 */
namespace IxvoLor.App.Services;
public static class TruckingDriverProfileService
{
    /// <summary>
    /// Lists people whose status is Active or Ready to Start, whether or not they already have a
    /// driver profile.
    /// </summary>
    public static IReadOnlyList<TruckingChoice> People()
    {
        PermissionService.Demand(PermissionService.Code("Employees", "View"), "view Employee Center people for trucking driver profiles");
        using var connection = Data.Database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Id,TRIM(FirstName||' '||LastName),EmploymentType FROM Employees WHERE Status IN ('Active','Ready to Start') ORDER BY LastName,FirstName";
        using var reader = command.ExecuteReader();
        var rows = new List<TruckingChoice>();
        while (reader.Read()) rows.Add(new TruckingChoice(reader.GetString(0), reader.GetString(1) + " — " + reader.GetString(2)));
        return rows;
    }

    /// <summary>
    /// Requires view rights on both employees and training. The inner join drops any profile whose
    /// employee row is gone. There is no status filter, so profiles of inactive employees are still
    /// listed. Eligible is judged against today's date from profile fields and employment type
    /// only, not employee status.
    /// </summary>
    public static IReadOnlyList<TruckingDriverProfileRow> Profiles()
    {
        PermissionService.Demand(PermissionService.Code("Employees", "View"), "view trucking driver identities");
        PermissionService.Demand(PermissionService.Code("EmployeeTraining", "View"), "view trucking driver qualifications");
        using var connection = Data.Database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT p.PersonId,TRIM(e.FirstName||' '||e.LastName),e.EmploymentType,p.DriverType,p.QualificationStatus,COALESCE(p.LicenseNo,''),COALESCE(p.LicenseState,''),COALESCE(p.LicenseClass,''),COALESCE(p.LicenseExpires,''),COALESCE(p.MedicalExpires,''),p.Active,COALESCE(p.Notes,'') FROM TruckingDriverProfiles p JOIN Employees e ON e.Id=p.PersonId ORDER BY e.LastName,e.FirstName";
        using var reader = command.ExecuteReader(); var rows = new List<TruckingDriverProfileRow>();
        while (reader.Read()) { var row = new TruckingDriverProfileRow { PersonId=reader.GetString(0),PersonName=reader.GetString(1),EmploymentType=reader.GetString(2),DriverType=reader.GetString(3),QualificationStatus=reader.GetString(4),LicenseNo=reader.GetString(5),LicenseState=reader.GetString(6),LicenseClass=reader.GetString(7),LicenseExpires=reader.GetString(8),MedicalExpires=reader.GetString(9),Active=reader.GetInt32(10)!=0,Notes=reader.GetString(11)}; var result=Eligibility(row,DateTime.Today); row.Eligible=result.eligible; row.EligibilityReason=result.reason; rows.Add(row); }
        return rows;
    }

    /// <summary>
    /// Save accepts only these values, and Eligibility rejects a stored driver type outside
    /// DriverTypes. Only "Qualified", in any letter case, passes the eligibility check.
    /// </summary>
    public static readonly string[] DriverTypes = ["Employee Driver","Contractor Driver","Owner-Operator"];
    public static readonly string[] QualificationStatuses = ["Qualified","Pending","Suspended","Expired","Disqualified"];

    /// <summary>
    /// Upserts one profile per PersonId. Field validation throws before any connection is opened.
    /// </summary>
    public static void Save(TruckingDriverProfileRow row)
    {
        PermissionService.Demand(PermissionService.Code("Employees", "View"), "view the person before changing a trucking driver profile");
        PermissionService.Demand(PermissionService.Code("EmployeeTraining", "Edit"), "change trucking driver qualifications");
        LicenseService.EnsureWriteAllowed("saving a trucking driver profile");
        if (string.IsNullOrWhiteSpace(row.PersonId)) throw new InvalidOperationException("Select an Employee Center person.");
        if (!DriverTypes.Contains(row.DriverType)) throw new InvalidOperationException("Select a valid driver type.");
        if (!QualificationStatuses.Contains(row.QualificationStatus)) throw new InvalidOperationException("Select a valid qualification status.");
        using var connection = Data.Database.Open(); using var transaction = connection.BeginTransaction();
        // Read inside the transaction so the rule is checked against the same Employees row the
        // write sees. "Contractor / Non-Employee", in any case, permits only Contractor Driver or
        // Owner-Operator. Any other employment type permits only Employee Driver.
        using var check=connection.CreateCommand(); check.Transaction=transaction; check.CommandText="SELECT EmploymentType FROM Employees WHERE Id=$id"; check.Parameters.AddWithValue("$id",row.PersonId); var employment=check.ExecuteScalar()?.ToString() ?? throw new InvalidOperationException("The Employee Center person no longer exists."); var contractor=employment.Equals("Contractor / Non-Employee",StringComparison.OrdinalIgnoreCase); if (row.DriverType=="Employee Driver" && contractor) throw new InvalidOperationException("A Contractor / Non-Employee must be classified as Contractor Driver or Owner-Operator."); if (row.DriverType!="Employee Driver" && !contractor) throw new InvalidOperationException("Contractor Driver and Owner-Operator classifications require an Employee Center Contractor / Non-Employee record.");
        // Local time with milliseconds. The actor falls back to "System" when there is no current
        // session.
        var now=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"); var actor=SessionService.Current?.Username ?? "System";
        // On conflict, CreatedAt and CreatedBy keep their first values, and only the listed
        // columns plus UpdatedAt and UpdatedBy change.
        using var command=connection.CreateCommand(); command.Transaction=transaction; command.CommandText="INSERT INTO TruckingDriverProfiles(PersonId,DriverType,QualificationStatus,LicenseNo,LicenseState,LicenseClass,LicenseExpires,MedicalExpires,Active,Notes,CreatedAt,CreatedBy,UpdatedAt,UpdatedBy) VALUES($id,$type,$status,$no,$state,$class,$lexp,$mexp,$active,$notes,$now,$actor,$now,$actor) ON CONFLICT(PersonId) DO UPDATE SET DriverType=excluded.DriverType,QualificationStatus=excluded.QualificationStatus,LicenseNo=excluded.LicenseNo,LicenseState=excluded.LicenseState,LicenseClass=excluded.LicenseClass,LicenseExpires=excluded.LicenseExpires,MedicalExpires=excluded.MedicalExpires,Active=excluded.Active,Notes=excluded.Notes,UpdatedAt=excluded.UpdatedAt,UpdatedBy=excluded.UpdatedBy";
        // License fields are trimmed and null becomes an empty string. The state is also
        // upper-cased, so " tx " is stored as "TX". Notes are kept as given. Expiry text is not
        // checked for format here; an unparseable value later counts as not expired. Active is
        // stored as 0 only when it is false, otherwise as 1.
        command.Parameters.AddWithValue("$id",row.PersonId);command.Parameters.AddWithValue("$type",row.DriverType);command.Parameters.AddWithValue("$status",row.QualificationStatus);command.Parameters.AddWithValue("$no",row.LicenseNo?.Trim()??"");command.Parameters.AddWithValue("$state",row.LicenseState?.Trim().ToUpperInvariant()??"");command.Parameters.AddWithValue("$class",row.LicenseClass?.Trim()??"");command.Parameters.AddWithValue("$lexp",row.LicenseExpires?.Trim()??"");command.Parameters.AddWithValue("$mexp",row.MedicalExpires?.Trim()??"");command.Parameters.AddWithValue("$active",row.Active==false?0:1);command.Parameters.AddWithValue("$notes",row.Notes??"");command.Parameters.AddWithValue("$now",now);command.Parameters.AddWithValue("$actor",actor);command.ExecuteNonQuery();
        // The audit entry uses the same transaction and is written before Commit. If anything
        // throws earlier, the transaction is disposed uncommitted, and neither the profile nor the
        // audit row is kept.
        AuditService.Log(connection,transaction,"UPSERT","Trucking Driver Profile",row.PersonId,$"{row.DriverType}; {row.QualificationStatus}; Active={row.Active}");transaction.Commit();
    }

    /// <summary>
    /// Requires only employee view rights. Keeps Active or Ready to Start people whose profile
    /// passes Eligibility for serviceDate, labelled with name and driver type.
    /// </summary>
    public static IReadOnlyList<TruckingChoice> EligibleDrivers(DateTime serviceDate)
    {
        PermissionService.Demand(PermissionService.Code("Employees", "View"), "view the authorized trucking driver directory");
        using var connection=Data.Database.Open(); using var command=connection.CreateCommand(); command.CommandText="SELECT p.PersonId,TRIM(e.FirstName||' '||e.LastName),e.EmploymentType,p.DriverType,p.QualificationStatus,COALESCE(p.LicenseNo,''),COALESCE(p.LicenseState,''),COALESCE(p.LicenseClass,''),COALESCE(p.LicenseExpires,''),COALESCE(p.MedicalExpires,''),p.Active,COALESCE(p.Notes,'') FROM TruckingDriverProfiles p JOIN Employees e ON e.Id=p.PersonId WHERE e.Status IN ('Active','Ready to Start') ORDER BY e.LastName,e.FirstName"; using var reader=command.ExecuteReader(); var rows=new List<TruckingChoice>();
        while(reader.Read()){var row=new TruckingDriverProfileRow{PersonId=reader.GetString(0),PersonName=reader.GetString(1),EmploymentType=reader.GetString(2),DriverType=reader.GetString(3),QualificationStatus=reader.GetString(4),LicenseNo=reader.GetString(5),LicenseState=reader.GetString(6),LicenseClass=reader.GetString(7),LicenseExpires=reader.GetString(8),MedicalExpires=reader.GetString(9),Active=reader.GetInt32(10)!=0,Notes=reader.GetString(11)};if(Eligibility(row,serviceDate).eligible)rows.Add(new TruckingChoice(row.PersonId,row.PersonName+" — "+row.DriverType));}
        return rows;
    }

    /// <summary>
    /// Makes no permission demand of its own. The LEFT JOIN keeps employees without a profile, so a
    /// null DriverType (column 3) raises its own "not configured" message. An employee status other
    /// than Active or Ready to Start replaces even a passing result. On success it returns the name
    /// and driver type; otherwise it throws with the reason.
    /// </summary>
    public static (string name,string driverType) RequireEligible(Microsoft.Data.Sqlite.SqliteConnection c,Microsoft.Data.Sqlite.SqliteTransaction tx,string personId,DateTime serviceDate)
    {
        using var command=c.CreateCommand(); command.Transaction=tx; command.CommandText="SELECT TRIM(e.FirstName||' '||e.LastName),e.Status,e.EmploymentType,p.DriverType,p.QualificationStatus,COALESCE(p.LicenseExpires,''),COALESCE(p.MedicalExpires,''),p.Active FROM Employees e LEFT JOIN TruckingDriverProfiles p ON p.PersonId=e.Id WHERE e.Id=$id"; command.Parameters.AddWithValue("$id",personId); using var r=command.ExecuteReader(); if(!r.Read()) throw new InvalidOperationException("The selected driver no longer exists in Employee Center."); var name=r.GetString(0); var status=r.GetString(1); if(r.IsDBNull(3)) throw new InvalidOperationException(name+" is not configured as a Trucking Driver Profile and cannot be assigned to a Load."); var row=new TruckingDriverProfileRow{PersonId=personId,PersonName=name,EmploymentType=r.GetString(2),DriverType=r.GetString(3),QualificationStatus=r.GetString(4),LicenseExpires=r.GetString(5),MedicalExpires=r.GetString(6),Active=r.GetInt32(7)!=0}; var result=Eligibility(row,serviceDate); if(status!="Active"&&status!="Ready to Start") result=(false,"Employee Center status is "+status); if(!result.eligible) throw new InvalidOperationException(name+" is not eligible to drive this Load: "+result.reason+"."); return (name,row.DriverType);
    }

    /// <summary>
    /// Checks run in a fixed order, and the first failure's reason is returned: inactive,
    /// employment mismatch, unknown type, qualification status, license expiry, medical expiry. For
    /// example, an inactive profile marked Suspended reports "driver profile is inactive".
    /// </summary>
    private static (bool eligible, string reason) Eligibility(TruckingDriverProfileRow row,DateTime serviceDate)
    {
        if(!row.Active) return (false,"driver profile is inactive"); var isContractor=row.EmploymentType.Equals("Contractor / Non-Employee",StringComparison.OrdinalIgnoreCase); if(row.DriverType=="Employee Driver"&&isContractor) return(false,"driver type no longer matches Employee Center employment type"); if((row.DriverType=="Contractor Driver"||row.DriverType=="Owner-Operator")&&!isContractor) return(false,"driver type no longer matches Employee Center employment type"); if(!DriverTypes.Contains(row.DriverType)) return(false,"driver type is invalid");
        if(!row.QualificationStatus.Equals("Qualified",StringComparison.OrdinalIgnoreCase)) return (false,"qualification status is "+row.QualificationStatus);
        if(Expired(row.LicenseExpires,serviceDate)) return (false,"driver license is expired for the service date");
        if(Expired(row.MedicalExpires,serviceDate)) return (false,"medical qualification is expired for the service date");
        return (true,"Qualified");
    }

    /// <summary>
    /// True only when the value parses and its date is strictly before the service date. A license
    /// expiring on the service date itself still counts as valid. An empty or unparseable value
    /// never counts as expired. Parsing uses the current culture.
    /// </summary>
    private static bool Expired(string? value,DateTime date) => DateTime.TryParse(value,out var parsed)&&parsed.Date<date.Date;
}
