/*
 * Keeps user accounts, salted PBKDF2 password verifiers, lockout counters, per-company access
 * rows, per-company permission overrides, functional roles and a security event log in one SQLite
 * file. Most operations open their own connection through Open and call Initialize first, so the
 * schema exists before any query runs. Write operations group their changes in one transaction
 * that ends with a SecurityEvents row, so a change and its audit record commit or roll back
 * together. Administrator-only operations start with DemandAdmin, which reads PermissionService
 * and SessionService. The company audit is written through TryCompanyAudit after the commit, and
 * its failures fall back to the security log, then a text file, then Trace.
 */
using System.Data;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Services;

/// <summary>
/// User authentication and role authorization stored in security.db.
/// Passwords are never stored or logged; only salted PBKDF2-SHA256 hashes are kept.
/// </summary>
public static class UserSecurityService
{
    /// <summary>
    /// Role names are stored exactly as written in Users.Role and UserFunctionalRoles.Role. Many
    /// checks compare them with ordinal equality, such as role == AdministratorRole, so spelling
    /// and case must match.
    /// </summary>
    public const string AdministratorRole = "Administrator";
    public const string ControllerRole = "Controller";
    public const string ManagerRole = "Manager";
    public const string AccountsPayableRole = "A/P Clerk";
    public const string AccountsReceivableRole = "A/R Clerk";
    public const string StandardUserRole = "Standard User";
    public const string ReadOnlyRole = "Read Only";
    /// <summary>
    /// ValidateRole accepts only values in this array. LINQ Contains uses the default string
    /// comparer, so "manager" is rejected and "Manager" is accepted.
    /// </summary>
    public static readonly string[] Roles = { AdministratorRole, ControllerRole, ManagerRole, AccountsPayableRole, AccountsReceivableRole, StandardUserRole, ReadOnlyRole };
    /// <summary>
    /// This work factor is used for every new hash. Each user row stores its own count, so older
    /// hashes still verify at their stored value. Authenticate rehashes any row below this number
    /// after a correct password.
    /// </summary>
    private const int Iterations = 600_000;
    /// <summary>
    /// This tag is written with every new hash. Rows tagged "PBKDF2-SHA256-v1" still verify,
    /// because both tags go through the same HashPassword derivation, and they are retagged on the
    /// next successful sign-in.
    /// </summary>
    internal const string CurrentPasswordAlgorithm = "PBKDF2-SHA256-v2";
    /// <summary>
    /// A failed password raises FailedAttempts by one. When the new count reaches this value,
    /// LockedUntil is set. For example, a stored 4 followed by a wrong password gives 5, which is
    /// at least 5, so the account locks.
    /// </summary>
    private const int LockoutAttempts = 5;
    /// <summary>
    /// Authenticate's lockout messages spell out "15 minutes" as literal text, so they do not
    /// follow this value.
    /// </summary>
    private static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Accepts 3 to 40 characters drawn from letters, digits, period, underscore and hyphen. For
    /// example, "j.doe" matches, while "jo" (too short) and "john doe" (contains a space) do not.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex UsernamePattern = new("^[A-Za-z0-9._-]{3,40}$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// When this is set, SecurityDatabaseFile returns it instead of the path under the Security
    /// folder. WriteSecurityFallback still writes under SecurityDirectory.
    /// </summary>
    internal static string? TestSecurityDatabaseFileOverride { get; set; }

    /// <summary>
    /// This folder sits under CompanyManagerService.Root. It holds security.db unless the override
    /// is set, and it always holds the fallback log written by WriteSecurityFallback.
    /// </summary>
    public static string SecurityDirectory => Path.Combine(CompanyManagerService.Root, "Security");
    public static string SecurityDatabaseFile => TestSecurityDatabaseFileOverride ?? Path.Combine(SecurityDirectory, "security.db");

    /// <summary>
    /// Creates the database folder if needed and returns an open connection that the caller must
    /// dispose. busy_timeout makes a statement wait up to 5000 ms on a locked database instead of
    /// failing at once. Foreign keys must be on for each connection, or the ON DELETE CASCADE rules
    /// in the child tables do not fire.
    /// </summary>
    private static SqliteConnection Open()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SecurityDatabaseFile)!);
        var connection = new SqliteConnection($"Data Source={SecurityDatabaseFile};Cache=Shared;Foreign Keys=True");
        connection.Open();
        using (var pragma = connection.CreateCommand()) { pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;"; pragma.ExecuteNonQuery(); }
        return connection;
    }

    /// <summary>
    /// Safe to call repeatedly: every statement uses IF NOT EXISTS, and the AutoLockMinutes seed
    /// uses DO NOTHING, so a stored value is never overwritten. Many public members call this
    /// before each query.
    /// </summary>
    public static void Initialize()
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
CREATE TABLE IF NOT EXISTS Users(
    Id TEXT PRIMARY KEY,
    Username TEXT NOT NULL COLLATE NOCASE UNIQUE,
    DisplayName TEXT,
    PasswordHash TEXT NOT NULL,
    PasswordSalt TEXT NOT NULL,
    PasswordIterations INTEGER NOT NULL,
    Role TEXT NOT NULL,
    IsActive INTEGER NOT NULL DEFAULT 1,
    FailedAttempts INTEGER NOT NULL DEFAULT 0,
    LockedUntil TEXT,
    LastLoginAt TEXT,
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS IX_Users_Username ON Users(Username COLLATE NOCASE);
CREATE TABLE IF NOT EXISTS SecurityEvents(
    Id TEXT PRIMARY KEY, Timestamp TEXT NOT NULL, UserId TEXT, UsernameAttempt TEXT,
    Action TEXT NOT NULL, Details TEXT, WindowsUser TEXT, Computer TEXT, Version TEXT);
CREATE INDEX IF NOT EXISTS IX_SecurityEvents_Timestamp ON SecurityEvents(Timestamp);
CREATE TABLE IF NOT EXISTS SecuritySettings(Key TEXT PRIMARY KEY, Value TEXT);
INSERT INTO SecuritySettings(Key,Value) VALUES('AutoLockMinutes','0') ON CONFLICT(Key) DO NOTHING;
CREATE TABLE IF NOT EXISTS UserCompanyAccess(
    UserId TEXT NOT NULL, CompanyId TEXT NOT NULL, HasAccess INTEGER NOT NULL DEFAULT 1, UpdatedAt TEXT NOT NULL,
    PRIMARY KEY(UserId,CompanyId), FOREIGN KEY(UserId) REFERENCES Users(Id) ON DELETE CASCADE);
CREATE INDEX IF NOT EXISTS IX_UserCompanyAccess_User ON UserCompanyAccess(UserId);
CREATE TABLE IF NOT EXISTS UserPermissionGrants(
    UserId TEXT NOT NULL, CompanyId TEXT NOT NULL, PermissionCode TEXT NOT NULL, Allowed INTEGER NOT NULL, UpdatedAt TEXT NOT NULL,
    PRIMARY KEY(UserId,CompanyId,PermissionCode), FOREIGN KEY(UserId) REFERENCES Users(Id) ON DELETE CASCADE);
CREATE INDEX IF NOT EXISTS IX_UserPermissionGrants_UserCompany ON UserPermissionGrants(UserId,CompanyId);
CREATE TABLE IF NOT EXISTS UserFunctionalRoles(
    UserId TEXT NOT NULL, Role TEXT NOT NULL, UpdatedAt TEXT NOT NULL,
    PRIMARY KEY(UserId,Role), FOREIGN KEY(UserId) REFERENCES Users(Id) ON DELETE CASCADE);
CREATE INDEX IF NOT EXISTS IX_UserFunctionalRoles_User ON UserFunctionalRoles(UserId);
""";
        cmd.ExecuteNonQuery();
        // PasswordAlgorithm is added after table creation so older files gain the column. Existing
        // rows take the 'PBKDF2-SHA256-v1' default, and Verify and the rehash in Authenticate rely
        // on that tag. EnsureSecurityColumn checks for the column first because ALTER TABLE fails
        // if it already exists.
        EnsureSecurityColumn(connection, "Users", "PasswordAlgorithm", "TEXT NOT NULL DEFAULT 'PBKDF2-SHA256-v1'");
    }

    /// <summary>
    /// Returns the stored value, or the fallback when no row has the key. A row whose Value is NULL
    /// returns "" rather than the fallback, because DBNull converts to an empty string.
    /// </summary>
    internal static string GetSecuritySetting(string key, string fallback = "")
    {
        Initialize();
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT Value FROM SecuritySettings WHERE Key=$k LIMIT 1";
        cmd.Parameters.AddWithValue("$k", key);
        return cmd.ExecuteScalar()?.ToString() ?? fallback;
    }

    /// <summary>
    /// Inserts the key or overwrites its value, and stores a null value as "". This method neither
    /// checks administrator rights nor writes a SecurityEvents row.
    /// </summary>
    internal static void SetSecuritySetting(string key, string value)
    {
        Initialize();
        using var connection = Open();
        using var tx = connection.BeginTransaction();
        using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO SecuritySettings(Key,Value) VALUES($k,$v) ON CONFLICT(Key) DO UPDATE SET Value=excluded.Value";
        cmd.Parameters.AddWithValue("$k", key);
        cmd.Parameters.AddWithValue("$v", value ?? "");
        cmd.ExecuteNonQuery();
        tx.Commit();
    }

    /// <summary>
    /// All keys are written in one transaction. If any insert throws, the transaction is disposed
    /// without a commit and none of the values are kept. An empty dictionary returns before the
    /// database is touched.
    /// </summary>
    internal static void SetSecuritySettings(IReadOnlyDictionary<string, string> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        if (values.Count == 0) return;
        Initialize();
        using var connection = Open();
        using var tx = connection.BeginTransaction();
        foreach (var value in values)
        {
            using var cmd = connection.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO SecuritySettings(Key,Value) VALUES($k,$v) ON CONFLICT(Key) DO UPDATE SET Value=excluded.Value";
            cmd.Parameters.AddWithValue("$k", value.Key);
            cmd.Parameters.AddWithValue("$v", value.Value ?? "");
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// EXISTS yields 0 or 1. CreateInitialAdministrator uses this to allow the setup account only
    /// while the Users table is empty.
    /// </summary>
    public static bool HasUsers
    {
        get
        {
            Initialize();
            using var connection = Open();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT EXISTS(SELECT 1 FROM Users)";
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
    }

    /// <summary>
    /// Lists the users that can see the active company, after the same administrator check as
    /// GetUsersForCompany.
    /// </summary>
    public static IReadOnlyList<IxvoLorUser> GetUsers() { DemandAdmin(); return GetUsersForCompany(CompanyManagerService.ActiveCompanyId); }
    /// <summary>
    /// A blank companyId lists every user. Otherwise a user is listed if they are an Administrator,
    /// have a HasAccess=1 row for that company, or have no access rows at all, which is the same
    /// rule UserCanAccessCompany applies. For example, a user whose only row grants company B is
    /// left out when listing company A.
    /// </summary>
    public static IReadOnlyList<IxvoLorUser> GetUsersForCompany(string companyId)
    {
        DemandAdmin();
        Initialize();
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        if (string.IsNullOrWhiteSpace(companyId))
            cmd.CommandText = "SELECT Id,Username,COALESCE(DisplayName,''),Role,IsActive,LastLoginAt,FailedAttempts,LockedUntil FROM Users ORDER BY Username COLLATE NOCASE";
        else
        {
            cmd.CommandText = """
SELECT u.Id,u.Username,COALESCE(u.DisplayName,''),u.Role,u.IsActive,u.LastLoginAt,u.FailedAttempts,u.LockedUntil
FROM Users u
WHERE u.Role=$admin
   OR EXISTS(SELECT 1 FROM UserCompanyAccess a WHERE a.UserId=u.Id AND a.CompanyId=$cid AND a.HasAccess=1)
   OR NOT EXISTS(SELECT 1 FROM UserCompanyAccess anyAccess WHERE anyAccess.UserId=u.Id)
ORDER BY u.Username COLLATE NOCASE
""";
            cmd.Parameters.AddWithValue("$admin", AdministratorRole);
            cmd.Parameters.AddWithValue("$cid", companyId);
        }
        // All rows are buffered into the list and the reader is closed before the per-user
        // functional-role queries run on the same connection.
        using var r = cmd.ExecuteReader(); var users = new List<IxvoLorUser>();
        while (r.Read()) users.Add(new IxvoLorUser { Id=r.GetString(0), Username=r.GetString(1), DisplayName=r.GetString(2), Role=r.GetString(3), IsActive=r.GetInt32(4)==1, LastLoginAt=ParseDate(r.IsDBNull(5)?null:r.GetString(5)), FailedAttempts=r.GetInt32(6), LockedUntil=ParseDate(r.IsDBNull(7)?null:r.GetString(7)) });
        r.Close();
        // Runs one extra query per listed user to attach their functional roles.
        foreach (var user in users) user.FunctionalRoles = ReadFunctionalRoles(connection, user.Id).ToList();
        return users;
    }

    /// <summary>
    /// This path has no DemandAdmin, because no account exists to sign in with yet; the HasUsers
    /// check is the only gate. The event logs the new username as the actor with a null user id. No
    /// seat check is made, and no company rows or functional roles are added.
    /// </summary>
    public static void CreateInitialAdministrator(string username, string displayName, string password, string confirmPassword)
    {
        Initialize();
        if (HasUsers) throw new InvalidOperationException("IxvoLor already has a user account. Sign in with an Administrator account to manage users.");
        ValidateUsername(username);
        ValidatePassword(password, confirmPassword);
        CreateUserCore(username, displayName, password, AdministratorRole, true, null, username, "CREATE_INITIAL_ADMIN", "Initial IxvoLor Administrator account created.", null, Array.Empty<string>());
    }

    /// <summary>
    /// Checks run in this order: admin rights, username, password, role, then a seat check, which
    /// applies only when the account is created active. The new row and its security event commit
    /// together. The company audit runs afterward and cannot undo the creation.
    /// </summary>
    public static void CreateUser(string username, string displayName, string password, string confirmPassword, string role, bool active, IEnumerable<string>? functionalRoles = null)
    {
        DemandAdmin();
        ValidateUsername(username);
        ValidatePassword(password, confirmPassword);
        ValidateRole(role);
        if (active) EnsureNamedUserSeatAvailable();
        var normalizedFunctionalRoles = NormalizeFunctionalRoles(role, functionalRoles);
        // A non-Administrator gets one access row for the active company. Because the user then
        // has access rows, they can reach only that company until more rows are added.
        // Administrators get no rows.
        var companyId = role == AdministratorRole ? null : CompanyManagerService.ActiveCompanyId;
        CreateUserCore(username, displayName, password, role, active, SessionService.Current?.Id, SessionService.Current?.Username, "CREATE_USER", $"Target user {username.Trim()}; role {role}; functions {FormatFunctionalRoles(normalizedFunctionalRoles)}; active {active}.", companyId, normalizedFunctionalRoles);
        TryCompanyAudit("CREATE", "Users & Security", username, $"User created; role {role}; functions {FormatFunctionalRoles(normalizedFunctionalRoles)}; active {active}");
    }

    /// <summary>
    /// The hash is derived before the connection opens, which keeps the 600,000-iteration PBKDF2
    /// work outside the transaction. The user, access row, functional roles and event all share one
    /// transaction. Any exception before Commit leaves nothing written. Returns the new id.
    /// </summary>
    private static string CreateUserCore(string username, string displayName, string password, string role, bool active, string? auditUserId, string? auditUsername, string auditAction, string auditDetails, string? initialCompanyId, IReadOnlyList<string> functionalRoles)
    {
        // Each hash gets a fresh 32-byte random salt, stored Base64-encoded next to the hash.
        var salt = RandomNumberGenerator.GetBytes(32);
        var hash = HashPassword(password, salt, Iterations);
        using var connection = Open();
        using var tx = connection.BeginTransaction();
        using var cmd = connection.CreateCommand();
        cmd.Transaction=tx;
        var id=Guid.NewGuid().ToString();
        cmd.CommandText = """
INSERT INTO Users(Id,Username,DisplayName,PasswordHash,PasswordSalt,PasswordIterations,PasswordAlgorithm,Role,IsActive,CreatedAt,UpdatedAt)
VALUES($id,$u,$d,$h,$s,$i,$alg,$r,$a,$now,$now)
""";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$u", username.Trim());
        cmd.Parameters.AddWithValue("$d", displayName.Trim());
        cmd.Parameters.AddWithValue("$h", Convert.ToBase64String(hash));
        cmd.Parameters.AddWithValue("$s", Convert.ToBase64String(salt));
        cmd.Parameters.AddWithValue("$i", Iterations);
        cmd.Parameters.AddWithValue("$alg", CurrentPasswordAlgorithm);
        cmd.Parameters.AddWithValue("$r", role);
        cmd.Parameters.AddWithValue("$a", active ? 1 : 0);
        cmd.Parameters.AddWithValue("$now", Now());
        // 19 is SQLite's constraint-violation code. Because Username is UNIQUE with NOCASE, adding
        // "Bob" when "bob" exists lands here and is reported as a duplicate username.
        try { cmd.ExecuteNonQuery(); }
        catch (SqliteException exception) when (exception.SqliteErrorCode == 19) { throw new InvalidOperationException("That username is already in use."); }
        if (!string.IsNullOrWhiteSpace(initialCompanyId)) UpsertCompanyAccess(connection, tx, id, initialCompanyId, true);
        ReplaceFunctionalRoles(connection, tx, id, functionalRoles);
        InsertSecurityEvent(connection,tx,auditUserId,auditUsername,auditAction,auditDetails);
        tx.Commit();
        return id;
    }

    /// <summary>
    /// All checks run before the transaction opens, so a rejected edit writes nothing. Inside the
    /// transaction the row is updated, permission grants are cleared if the role or functions
    /// changed, functional roles are replaced, the password is optionally reset, and an event is
    /// written. The session is refreshed after the commit.
    /// </summary>
    public static void UpdateUser(string id, string displayName, string role, bool active, string? newPassword = null, string? confirmPassword = null, IEnumerable<string>? functionalRoles = null)
    {
        DemandAdmin();
        ValidateRole(role);
        // When functionalRoles is null, the user's current functions are kept. They are still
        // normalized against the new role, so a change to Administrator drops them.
        var normalizedFunctionalRoles = NormalizeFunctionalRoles(role, functionalRoles ?? GetFunctionalRoles(id));
        using var connection = Open();
        var existing = ReadUserRecord(connection, id) ?? throw new InvalidOperationException("The selected user no longer exists.");
        var oldFunctions = ReadFunctionalRoles(connection, id);
        // The old and new lists are sorted and compared ignoring case, so ["a/r clerk"] against
        // ["A/R Clerk"] counts as unchanged.
        var functionsChanged = !oldFunctions.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .SequenceEqual(normalizedFunctionalRoles.OrderBy(x => x, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
        if (existing.Id == SessionService.Current?.Id && !active) throw new InvalidOperationException("You cannot deactivate the account you are currently using.");
        if (existing.Id == SessionService.Current?.Id && role != existing.Role) throw new InvalidOperationException("You cannot change your own role while signed in. Another Administrator can change it after you sign out.");
        // Deactivating or demoting an Administrator is refused while at most one active
        // Administrator exists. With two active Administrators the count is 2, and the edit goes
        // through.
        if (existing.Role == AdministratorRole && (!active || role != AdministratorRole) && ActiveAdministratorCount(connection) <= 1) throw new InvalidOperationException("IxvoLor must always have at least one active Administrator account.");
        // A seat is checked only when an inactive account becomes active, and the check uses the
        // already-open connection.
        if (!existing.IsActive && active) EnsureNamedUserSeatAvailable(connection);
        // A blank newPassword keeps the current password. A null confirmPassword is treated as "",
        // so any given password then fails the match check.
        if (!string.IsNullOrWhiteSpace(newPassword)) ValidatePassword(newPassword, confirmPassword ?? "");
        using var tx = connection.BeginTransaction();
        using(var cmd=connection.CreateCommand()){ cmd.Transaction=tx; cmd.CommandText="UPDATE Users SET DisplayName=$d,Role=$r,IsActive=$a,UpdatedAt=$now WHERE Id=$id"; cmd.Parameters.AddWithValue("$d",displayName.Trim()); cmd.Parameters.AddWithValue("$r",role); cmd.Parameters.AddWithValue("$a",active?1:0); cmd.Parameters.AddWithValue("$now",Now()); cmd.Parameters.AddWithValue("$id",id); cmd.ExecuteNonQuery(); }
        // Deletes overrides for every company, not just the active one. The stored overrides were
        // defined relative to the old combined role defaults.
        if (!string.Equals(existing.Role,role,StringComparison.Ordinal)||functionsChanged) using(var cmd=connection.CreateCommand()){ cmd.Transaction=tx; cmd.CommandText="DELETE FROM UserPermissionGrants WHERE UserId=$id"; cmd.Parameters.AddWithValue("$id",id); cmd.ExecuteNonQuery(); }
        ReplaceFunctionalRoles(connection,tx,id,normalizedFunctionalRoles);
        if (!string.IsNullOrWhiteSpace(newPassword))
        {
            var salt = RandomNumberGenerator.GetBytes(32);
            var hash = HashPassword(newPassword, salt, Iterations);
            using var cmd = connection.CreateCommand();
            cmd.Transaction=tx;
            // Resetting the password also clears FailedAttempts and LockedUntil, so an
            // administrator reset unlocks the account.
            cmd.CommandText = "UPDATE Users SET PasswordHash=$h,PasswordSalt=$s,PasswordIterations=$i,PasswordAlgorithm=$alg,FailedAttempts=0,LockedUntil=NULL,UpdatedAt=$now WHERE Id=$id";
            cmd.Parameters.AddWithValue("$h", Convert.ToBase64String(hash)); cmd.Parameters.AddWithValue("$s", Convert.ToBase64String(salt)); cmd.Parameters.AddWithValue("$i", Iterations); cmd.Parameters.AddWithValue("$alg", CurrentPasswordAlgorithm); cmd.Parameters.AddWithValue("$now", Now()); cmd.Parameters.AddWithValue("$id", id); cmd.ExecuteNonQuery();
        }
        InsertSecurityEvent(connection,tx,SessionService.Current?.Id,SessionService.Current?.Username,"UPDATE_USER",$"Target user {existing.Username}; role {role}; functions {FormatFunctionalRoles(normalizedFunctionalRoles)}; active {active}; password reset {!string.IsNullOrWhiteSpace(newPassword)}.");
        tx.Commit();
        // Refreshes the live session when the editor changed their own account. The role cannot
        // differ here because of the earlier check, and the session's existing Password value is
        // carried over.
        if (existing.Id == SessionService.Current?.Id) SessionService.SignIn(new SessionUser { Id=existing.Id, Username=existing.Username, DisplayName=displayName.Trim(), Role=role, Password=SessionService.Current?.Password ?? "" });
        TryCompanyAudit("EDIT","Users & Security",existing.Username,$"Role {role}; functions {FormatFunctionalRoles(normalizedFunctionalRoles)}; active {active}; password reset {!string.IsNullOrWhiteSpace(newPassword)}");
    }

    /// <summary>
    /// The new password is validated before the current one is checked. A wrong current password
    /// throws without raising FailedAttempts or checking LockedUntil. The reset also clears any
    /// lockout.
    /// </summary>
    public static void ChangeOwnPassword(string currentPassword, string newPassword, string confirmPassword)
    {
        var session = SessionService.Current ?? throw new InvalidOperationException("Sign in first.");
        ValidatePassword(newPassword, confirmPassword);
        using var connection = Open();
        var user = ReadUserRecord(connection, session.Id) ?? throw new InvalidOperationException("Your user account could not be found.");
        if (!Verify(user, currentPassword)) throw new InvalidOperationException("The current password is incorrect.");
        var salt = RandomNumberGenerator.GetBytes(32); var hash = HashPassword(newPassword, salt, Iterations);
        using var tx = connection.BeginTransaction();
        using var cmd = connection.CreateCommand(); cmd.Transaction=tx;
        cmd.CommandText="UPDATE Users SET PasswordHash=$h,PasswordSalt=$s,PasswordIterations=$i,PasswordAlgorithm=$alg,FailedAttempts=0,LockedUntil=NULL,UpdatedAt=$now WHERE Id=$id";
        cmd.Parameters.AddWithValue("$h",Convert.ToBase64String(hash)); cmd.Parameters.AddWithValue("$s",Convert.ToBase64String(salt)); cmd.Parameters.AddWithValue("$i",Iterations); cmd.Parameters.AddWithValue("$alg",CurrentPasswordAlgorithm); cmd.Parameters.AddWithValue("$now",Now()); cmd.Parameters.AddWithValue("$id",session.Id); cmd.ExecuteNonQuery();
        InsertSecurityEvent(connection,tx,session.Id,session.Username,"CHANGE_PASSWORD","User changed own password.");
        tx.Commit(); TryCompanyAudit("SECURITY","Users & Security",session.Username,"Password changed by user");
    }

    /// <summary>
    /// Checks run in this order: blank input, unknown username, inactive account, active lock, then
    /// password, so a locked account refuses even the correct password. An unknown username and a
    /// wrong password return the same message. On success, the entered password is returned in
    /// SessionUser.Password.
    /// </summary>
    public static AuthenticationResult Authenticate(string username, string password)
    {
        Initialize();
        username = username.Trim();
        if (string.IsNullOrWhiteSpace(username)||string.IsNullOrWhiteSpace(password)) return new AuthenticationResult{Message="Enter your username and password."};
        using var connection=Open();
        var user=ReadUserRecordByUsername(connection,username);
        if(user is null){SecurityLogBestEffort(null,username,"LOGIN_FAILED","Unknown username.");return new AuthenticationResult{Message="The username or password is incorrect."};}
        if(!user.IsActive){SecurityLogBestEffort(user.Id,user.Username,"LOGIN_BLOCKED","Inactive account.");return new AuthenticationResult{Message="This IxvoLor user account is inactive. Contact an Administrator."};}
        // Lock times are stored as local "yyyy-MM-dd HH:mm:ss" text and read back with
        // DateTime.TryParse, so this comparison uses local wall-clock time.
        var now=DateTime.Now;
        if(user.LockedUntil is {} locked && locked>now){SecurityLogBestEffort(user.Id,user.Username,"LOGIN_BLOCKED",$"Account locked until {user.LockedUntil:O}.");return new AuthenticationResult{Message=$"This account is temporarily locked. Try again after {user.LockedUntil:h:mm tt}."};}
        if(!Verify(user,password))
        {
            var failures=user.FailedAttempts+1;
            // A successful sign-in is the only thing in this method that resets FailedAttempts.
            // After a lock expires the count is still 5, so the next wrong password gives 6, which
            // is at least 5, and the account locks again at once.
            var lockUntil=failures>=LockoutAttempts?now.Add(LockoutDuration):(DateTime?)null;
            using var tx=connection.BeginTransaction();
            // When no lock is set, LockedUntil is written as NULL, which also clears any expired
            // lock.
            using(var upd=connection.CreateCommand()){upd.Transaction=tx;upd.CommandText="UPDATE Users SET FailedAttempts=$f,LockedUntil=$l,UpdatedAt=$now WHERE Id=$id";upd.Parameters.AddWithValue("$f",failures);upd.Parameters.AddWithValue("$l",lockUntil?.ToString("yyyy-MM-dd HH:mm:ss")??(object)DBNull.Value);upd.Parameters.AddWithValue("$now",Now());upd.Parameters.AddWithValue("$id",user.Id);upd.ExecuteNonQuery();}
            InsertSecurityEvent(connection,tx,user.Id,user.Username,"LOGIN_FAILED",lockUntil is null?$"Failed password; attempt {failures} of {LockoutAttempts}.":"Failed password; account locked for 15 minutes.");
            tx.Commit();return new AuthenticationResult{Message=lockUntil is null?"The username or password is incorrect.":"Too many failed attempts. This account is locked for 15 minutes."};
        }
        using(var tx=connection.BeginTransaction())
        {
            // Rehashing is possible only here, because the plaintext password is known. It runs
            // for rows below the current iteration count or tagged with another algorithm, and the
            // new verifier commits in the same transaction as the login reset.
            if(user.Iterations<Iterations || !string.Equals(user.Algorithm, CurrentPasswordAlgorithm, StringComparison.Ordinal))
            {
                var salt=RandomNumberGenerator.GetBytes(32);var hash=HashPassword(password,salt,Iterations);
                using var rehash=connection.CreateCommand();rehash.Transaction=tx;rehash.CommandText="UPDATE Users SET PasswordHash=$h,PasswordSalt=$s,PasswordIterations=$i,PasswordAlgorithm=$alg,UpdatedAt=$now WHERE Id=$id";rehash.Parameters.AddWithValue("$h",Convert.ToBase64String(hash));rehash.Parameters.AddWithValue("$s",Convert.ToBase64String(salt));rehash.Parameters.AddWithValue("$i",Iterations);rehash.Parameters.AddWithValue("$alg",CurrentPasswordAlgorithm);rehash.Parameters.AddWithValue("$now",Now());rehash.Parameters.AddWithValue("$id",user.Id);rehash.ExecuteNonQuery();
                InsertSecurityEvent(connection,tx,user.Id,user.Username,"PASSWORD_REHASH",$"Password verifier upgraded to {CurrentPasswordAlgorithm} with {Iterations} iterations after successful authentication.");
            }
            using var c=connection.CreateCommand();c.Transaction=tx;c.CommandText="UPDATE Users SET FailedAttempts=0,LockedUntil=NULL,LastLoginAt=$now,UpdatedAt=$now WHERE Id=$id";c.Parameters.AddWithValue("$now",Now());c.Parameters.AddWithValue("$id",user.Id);c.ExecuteNonQuery();
            InsertSecurityEvent(connection,tx,user.Id,user.Username,"LOGIN_SUCCESS","Role "+user.Role+".");
            tx.Commit();
        }
        var result=new SessionUser{Id=user.Id,Username=user.Username,DisplayName=user.DisplayName,Role=user.Role,Password=password};
        return new AuthenticationResult{Success=true,Message="Signed in.",User=result};
    }

    public static int AutoLockMinutes
    {
        // Returns the stored value only if it parses as an integer between 0 and 240; anything
        // else gives 0. For example, "300" and "abc" both return 0.
        get { Initialize(); using var connection=Open(); using var c=connection.CreateCommand(); c.CommandText="SELECT Value FROM SecuritySettings WHERE Key='AutoLockMinutes'"; return int.TryParse(c.ExecuteScalar()?.ToString(), out var v) && v is >=0 and <=240 ? v : 0; }
        // Rejects values outside 0 to 240. The setting and its SECURITY_SETTING event commit
        // together. This setter does not call Initialize, so the table must already exist.
        set { DemandAdmin(); if (value < 0 || value > 240) throw new InvalidOperationException("Auto-lock must be between 0 and 240 minutes. Use 0 to turn it off."); using var connection=Open(); using var tx=connection.BeginTransaction(); using var c=connection.CreateCommand(); c.Transaction=tx; c.CommandText="INSERT INTO SecuritySettings(Key,Value) VALUES('AutoLockMinutes',$v) ON CONFLICT(Key) DO UPDATE SET Value=$v"; c.Parameters.AddWithValue("$v", value.ToString()); c.ExecuteNonQuery(); InsertSecurityEvent(connection,tx,SessionService.Current?.Id,SessionService.Current?.Username,"SECURITY_SETTING",$"Auto-lock set to {value} minutes."); tx.Commit(); }
    }

    /// <summary>
    /// Looks up the user by id without checking a password, activity or lockout; those fields are
    /// returned for the caller to judge. A new IxvoLorUser is built rather than returning the
    /// UserRecord, which as a subclass would carry Hash and Salt.
    /// </summary>
    internal static IxvoLorUser? GetUserForMobileAuthorization(string userId)
    {
        if (string.IsNullOrWhiteSpace(userId)) return null;
        Initialize(); using var connection=Open();
        return ReadUserRecord(connection,userId) is {} r ? new IxvoLorUser { Id=r.Id, Username=r.Username, DisplayName=r.DisplayName, Role=r.Role, FunctionalRoles=ReadFunctionalRoles(connection,r.Id).ToList(), IsActive=r.IsActive, LastLoginAt=r.LastLoginAt, FailedAttempts=r.FailedAttempts, LockedUntil=r.LockedUntil } : null;
    }

    /// <summary>
    /// The lookup ignores case and surrounding spaces in the username. A password that does not
    /// match the user's stored hash gives null, as an unknown username does.
    /// </summary>
    internal static IxvoLorUser? GetUserForDesktopLanAuthorization(string username, string password)
    {
        // Reads the user's roles fresh on every request so a role change, deactivation or
        // unlock takes effect immediately.
        if (string.IsNullOrWhiteSpace(username)) return null;
        // Unlike Authenticate, a wrong password here writes nothing: no failure count, no lockout
        // and no security event.
        Initialize(); using var connection=Open();
        return ReadUserRecordByUsername(connection,username.Trim()) is {} r && Verify(r,password) ? new IxvoLorUser { Id=r.Id, Username=r.Username, DisplayName=r.DisplayName, Role=r.Role, FunctionalRoles=ReadFunctionalRoles(connection,r.Id).ToList(), IsActive=r.IsActive, LastLoginAt=r.LastLoginAt, FailedAttempts=r.FailedAttempts, LockedUntil=r.LockedUntil } : null;
    }

    /// <summary>
    /// A user with no access rows at all may open any company. Once a user has rows, a company
    /// without a row returns false, because ExecuteScalar gives null, which becomes 0. The user's
    /// role is not consulted here.
    /// </summary>
    public static bool UserCanAccessCompany(string userId, string companyId)
    {
        Initialize(); using var connection=Open();
        using(var any=connection.CreateCommand()){any.CommandText="SELECT COUNT(*) FROM UserCompanyAccess WHERE UserId=$uid";any.Parameters.AddWithValue("$uid",userId);if(Convert.ToInt32(any.ExecuteScalar()??0)==0)return true;}
        using var c=connection.CreateCommand();
        c.CommandText="SELECT HasAccess FROM UserCompanyAccess WHERE UserId=$uid AND CompanyId=$cid";
        c.Parameters.AddWithValue("$uid",userId); c.Parameters.AddWithValue("$cid",companyId);
        return Convert.ToInt32(c.ExecuteScalar()??0)==1;
    }

    /// <summary>
    /// Returns null when no override row exists, which means the role default applies. Otherwise
    /// returns the stored Allowed flag.
    /// </summary>
    public static bool? GetPermissionOverride(string userId, string companyId, string permissionCode)
    {
        Initialize();
        using var connection=Open();
        using var c=connection.CreateCommand();
        c.CommandText="SELECT Allowed FROM UserPermissionGrants WHERE UserId=$uid AND CompanyId=$cid AND PermissionCode=$p";
        c.Parameters.AddWithValue("$uid",userId); c.Parameters.AddWithValue("$cid",companyId); c.Parameters.AddWithValue("$p",permissionCode);
        var value=c.ExecuteScalar();
        return value==null||value==DBNull.Value?null:Convert.ToInt32(value)==1;
    }

    /// <summary>
    /// effectivePermissions holds the wanted effective values. Only those that differ from the
    /// combined role default are stored as overrides. For example, if the default is Deny and the
    /// dictionary says Deny, no row is kept, which removes any earlier override. Codes missing from
    /// the dictionary keep their previous effective value.
    /// </summary>
    public static void SaveCompanyPermissions(string userId,string companyId,bool hasCompanyAccess,IReadOnlyDictionary<string,bool> effectivePermissions)
    {
        // Users & Permissions stays open to Administrators only.
        DemandAdmin();
        using var connection=Open();
        var user=ReadUserRecord(connection,userId) ?? throw new InvalidOperationException("The selected user no longer exists.");
        if(user.Role==AdministratorRole) throw new InvalidOperationException("Administrator accounts always have full company and system access. Their permissions cannot be restricted.");
        var functionalRoles=ReadFunctionalRoles(connection,user.Id);
        using var tx=connection.BeginTransaction();
        var oldOverrides=new Dictionary<string,bool>(StringComparer.OrdinalIgnoreCase);
        // Earlier overrides are read before the delete, so both the change list and any codes
        // missing from the dictionary can fall back on them.
        using(var read=connection.CreateCommand()){read.Transaction=tx;read.CommandText="SELECT PermissionCode,Allowed FROM UserPermissionGrants WHERE UserId=$uid AND CompanyId=$cid";read.Parameters.AddWithValue("$uid",userId);read.Parameters.AddWithValue("$cid",companyId);using var r=read.ExecuteReader();while(r.Read())oldOverrides[r.GetString(0)]=r.GetInt32(1)==1;}
        var changes=new List<string>();
        foreach(var permission in PermissionService.CompanyPermissionCodes)
        {
            // The old effective value is the stored override if one exists, else the default
            // computed from the primary role plus the functional roles.
            var oldEffective=oldOverrides.TryGetValue(permission,out var oldAllowed)?oldAllowed:PermissionService.RoleDefaultAcrossRoles(user.Role,functionalRoles,permission);
            var newEffective=effectivePermissions.TryGetValue(permission,out var nextAllowed)?nextAllowed:oldEffective;
            // Each change is recorded as text such as "CODE:Allow→Deny" for both audit logs.
            if(oldEffective!=newEffective)changes.Add($"{permission}:{(oldEffective?"Allow":"Deny")}→{(newEffective?"Allow":"Deny")}");
        }
        // Must run before the upsert. A user with no rows can reach every company, and a single
        // new row would otherwise restrict them to this one company.
        SeedLegacyCompanyAccessRowsIfNeeded(connection,tx,userId);
        UpsertCompanyAccess(connection,tx,userId,companyId,hasCompanyAccess);
        // Overrides for this company are cleared and then rebuilt, so rows for codes that now
        // match the default disappear.
        using(var clear=connection.CreateCommand()){clear.Transaction=tx;clear.CommandText="DELETE FROM UserPermissionGrants WHERE UserId=$uid AND CompanyId=$cid";clear.Parameters.AddWithValue("$uid",userId);clear.Parameters.AddWithValue("$cid",companyId);clear.ExecuteNonQuery();}
        foreach(var permission in PermissionService.CompanyPermissionCodes)
        {
            var roleDefault=PermissionService.RoleDefaultAcrossRoles(user.Role,functionalRoles,permission);
            var effective=effectivePermissions.TryGetValue(permission,out var allowed) ? allowed: oldOverrides.TryGetValue(permission, out var oldValue) ? oldValue : roleDefault;
            if(effective!=roleDefault)
            {
                using var write=connection.CreateCommand();write.Transaction=tx;
                write.CommandText="INSERT INTO UserPermissionGrants(UserId,CompanyId,PermissionCode,Allowed,UpdatedAt) VALUES($uid,$cid,$p,$a,$now)";
                write.Parameters.AddWithValue("$uid",userId);write.Parameters.AddWithValue("$cid",companyId);write.Parameters.AddWithValue("$p",permission);write.Parameters.AddWithValue("$a",effective?1:0);write.Parameters.AddWithValue("$now",Now());write.ExecuteNonQuery();
            }
        }
        // Wording for the audit details when nothing differs between the old and new effective
        // values.
        var details=changes.Count==0?"no permission checkbox changes":string.Join(", ",changes);
        InsertSecurityEvent(connection,tx,SessionService.Current?.Id,SessionService.Current?.Username,"UPDATE_PERMISSIONS",$"Target user {user.Username}; company {companyId}; company access {hasCompanyAccess}; {details}.");
        tx.Commit();
        TryCompanyAudit("SECURITY","Users & Permissions",user.Username,$"Company {companyId}; access {hasCompanyAccess}; {details}");
    }

    /// <summary>
    /// Administrators return silently with nothing written. For others, every override for the
    /// company is removed and the access flag is set, and the event names the combined roles now in
    /// force. No company audit call is made.
    /// </summary>
    public static void ResetCompanyPermissionsToRole(string userId,string companyId,bool hasCompanyAccess)
    {
        DemandAdmin();
        using var connection=Open();
        var user=ReadUserRecord(connection,userId) ?? throw new InvalidOperationException("The selected user no longer exists.");
        if(user.Role==AdministratorRole)return;
        var functionalRoles=ReadFunctionalRoles(connection,user.Id);
        using var tx=connection.BeginTransaction();
        SeedLegacyCompanyAccessRowsIfNeeded(connection,tx,userId);
        UpsertCompanyAccess(connection,tx,userId,companyId,hasCompanyAccess);
        using var clear=connection.CreateCommand();clear.Transaction=tx;clear.CommandText="DELETE FROM UserPermissionGrants WHERE UserId=$uid AND CompanyId=$cid";clear.Parameters.AddWithValue("$uid",userId);clear.Parameters.AddWithValue("$cid",companyId);clear.ExecuteNonQuery();
        InsertSecurityEvent(connection,tx,SessionService.Current?.Id,SessionService.Current?.Username,"RESET_PERMISSIONS",$"Target user {user.Username}; company {companyId}; reset to combined role defaults ({user.Role} + {FormatFunctionalRoles(functionalRoles)}); company access {hasCompanyAccess}.");
        tx.Commit();
    }

    public static void SetCompanyAccess(string userId,string companyId,bool hasAccess)
    {
        DemandAdmin();
        SetCompanyAccessCore(userId,companyId,hasAccess);
    }

    /// <summary>
    /// Seeding runs first for the same reason as in SaveCompanyPermissions. The event records the
    /// user id, not the username.
    /// </summary>
    private static void SetCompanyAccessCore(string userId,string companyId,bool hasAccess)
    {
        using var connection=Open(); using var tx=connection.BeginTransaction();
        SeedLegacyCompanyAccessRowsIfNeeded(connection,tx,userId);
        UpsertCompanyAccess(connection,tx,userId,companyId,hasAccess); InsertSecurityEvent(connection,tx,SessionService.Current?.Id,SessionService.Current?.Username,"COMPANY_ACCESS",$"User {userId}; company {companyId}; access {hasAccess}."); tx.Commit();
    }

    /// <summary>
    /// Runs only for a user with no access rows, giving them access to every listed company. For
    /// example, with companies A, B and C, revoking B from an unrestricted user seeds A, B and C as
    /// true, and the following upsert sets B to false, leaving A and C reachable.
    /// </summary>
    private static void SeedLegacyCompanyAccessRowsIfNeeded(SqliteConnection c,SqliteTransaction tx,string userId)
    {
        using var count=c.CreateCommand();count.Transaction=tx;count.CommandText="SELECT COUNT(*) FROM UserCompanyAccess WHERE UserId=$uid";count.Parameters.AddWithValue("$uid",userId);
        if(Convert.ToInt32(count.ExecuteScalar()??0)>0)return;
        foreach(var company in CompanyManagerService.Companies)UpsertCompanyAccess(c,tx,userId,company.Id,true);
    }
    /// <summary>
    /// Inserts the row, or updates HasAccess and UpdatedAt when a row for this user and company
    /// already exists.
    /// </summary>
    private static void UpsertCompanyAccess(SqliteConnection c,SqliteTransaction tx,string userId,string companyId,bool hasAccess)
    {
        using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="INSERT INTO UserCompanyAccess(UserId,CompanyId,HasAccess,UpdatedAt)\nVALUES($uid,$cid,$a,$now)\nON CONFLICT(UserId,CompanyId) DO UPDATE SET HasAccess=excluded.HasAccess,UpdatedAt=excluded.UpdatedAt";cmd.Parameters.AddWithValue("$uid",userId);cmd.Parameters.AddWithValue("$cid",companyId);cmd.Parameters.AddWithValue("$a",hasAccess?1:0);cmd.Parameters.AddWithValue("$now",Now());cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// A blank id returns an empty list without touching the database.
    /// </summary>
    public static IReadOnlyList<string> GetFunctionalRoles(string userId)
    {
        if (string.IsNullOrWhiteSpace(userId)) return Array.Empty<string>();
        Initialize(); using var connection=Open(); return ReadFunctionalRoles(connection,userId);
    }
    /// <summary>
    /// Roles come back sorted ignoring case, which lets UpdateUser compare the list against the
    /// normalized one.
    /// </summary>
    private static IReadOnlyList<string> ReadFunctionalRoles(SqliteConnection c,string userId)
    {
        using var cmd=c.CreateCommand();cmd.CommandText="SELECT Role FROM UserFunctionalRoles WHERE UserId=$uid ORDER BY Role COLLATE NOCASE";cmd.Parameters.AddWithValue("$uid",userId);using var r=cmd.ExecuteReader();var roles=new List<string>();while(r.Read())roles.Add(r.GetString(0));return roles;
    }
    /// <summary>
    /// Administrators get no functional roles. Only A/P Clerk and A/R Clerk are kept, minus any
    /// that equal the primary role, with duplicates removed ignoring case and the result sorted.
    /// For example, primary "A/P Clerk" with ["a/r clerk", "A/R Clerk", "A/P Clerk", "Manager"]
    /// gives ["a/r clerk"], because Distinct keeps the first spelling.
    /// </summary>
    private static IReadOnlyList<string> NormalizeFunctionalRoles(string primaryRole,IEnumerable<string>? functionalRoles)
    {
        if(primaryRole==AdministratorRole)return Array.Empty<string>();
        var allowed=new HashSet<string>(new[]{AccountsPayableRole,AccountsReceivableRole},StringComparer.OrdinalIgnoreCase);
        return (functionalRoles??Array.Empty<string>()).Where(x=>!string.IsNullOrWhiteSpace(x)&&allowed.Contains(x)&&!string.Equals(x,primaryRole,StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x=>x,StringComparer.OrdinalIgnoreCase).ToArray();
    }
    /// <summary>
    /// Returns "none" for an empty list, otherwise the roles joined with " + ", as in "A/P Clerk +
    /// A/R Clerk".
    /// </summary>
    private static string FormatFunctionalRoles(IEnumerable<string>roles){var items=roles.ToArray();return items.Length==0?"none":string.Join(" + ",items);}
    /// <summary>
    /// Deletes and re-inserts inside the caller's transaction, so a failure part way leaves the
    /// earlier roles intact after rollback.
    /// </summary>
    private static void ReplaceFunctionalRoles(SqliteConnection c,SqliteTransaction tx,string userId,IEnumerable<string>roles)
    {
        using(var clear=c.CreateCommand()){clear.Transaction=tx;clear.CommandText="DELETE FROM UserFunctionalRoles WHERE UserId=$uid";clear.Parameters.AddWithValue("$uid",userId);clear.ExecuteNonQuery();}
        foreach(var role in roles){using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="INSERT INTO UserFunctionalRoles(UserId,Role,UpdatedAt) VALUES($uid,$role,$now)";cmd.Parameters.AddWithValue("$uid",userId);cmd.Parameters.AddWithValue("$role",role);cmd.Parameters.AddWithValue("$now",Now());cmd.ExecuteNonQuery();}
    }
    /// <summary>
    /// Failures in either log are caught, so recording a denial does not replace the caller's own
    /// exception.
    /// </summary>
    public static void RecordPermissionDenied(string permissionCode,string companyId,string operation)
    {
        var session=SessionService.Current;
        SecurityLogBestEffort(session?.Id,session?.Username,"PERMISSION_DENIED",$"Permission {permissionCode}; company {companyId}; attempted {operation}.");
        TryCompanyAudit("DENIED","Security",permissionCode,$"{session?.Username ?? "Unknown user"} attempted {operation}; company {companyId}");
    }

    /// <summary>
    /// A NULL algorithm column reads as 'PBKDF2-SHA256-v1'. The column order must match Map.
    /// </summary>
    private static UserRecord? ReadUserRecord(SqliteConnection c,string id){using var cmd=c.CreateCommand();cmd.CommandText="SELECT Id,Username,COALESCE(DisplayName,''),PasswordHash,PasswordSalt,PasswordIterations,COALESCE(PasswordAlgorithm,'PBKDF2-SHA256-v1'),Role,IsActive,FailedAttempts,LockedUntil,LastLoginAt FROM Users WHERE Id=$id";cmd.Parameters.AddWithValue("$id",id);using var r=cmd.ExecuteReader();return r.Read()?Map(r):null;}
    /// <summary>
    /// The lookup ignores case, which matches the NOCASE unique index on Username.
    /// </summary>
    private static UserRecord? ReadUserRecordByUsername(SqliteConnection c,string username){using var cmd=c.CreateCommand();cmd.CommandText="SELECT Id,Username,COALESCE(DisplayName,''),PasswordHash,PasswordSalt,PasswordIterations,COALESCE(PasswordAlgorithm,'PBKDF2-SHA256-v1'),Role,IsActive,FailedAttempts,LockedUntil,LastLoginAt FROM Users WHERE Username=$u COLLATE NOCASE";cmd.Parameters.AddWithValue("$u",username);using var r=cmd.ExecuteReader();return r.Read()?Map(r):null;}
    private static UserRecord Map(SqliteDataReader r)=>new(){Id=r.GetString(0),Username=r.GetString(1),DisplayName=r.GetString(2),Hash=r.GetString(3),Salt=r.GetString(4),Iterations=r.GetInt32(5),Algorithm=r.GetString(6),Role=r.GetString(7),IsActive=r.GetInt32(8)==1,FailedAttempts=r.GetInt32(9),LockedUntil=ParseDate(r.IsDBNull(10)?null:r.GetString(10)),LastLoginAt=ParseDate(r.IsDBNull(11)?null:r.GetString(11))};
    /// <summary>
    /// Returns false for an unknown algorithm tag or an iteration count outside 100,000 to
    /// 5,000,000, which caps the work a stored row can demand. Malformed Base64 and any other
    /// exception also return false. FixedTimeEquals compares without exiting early on the first
    /// differing byte.
    /// </summary>
    private static bool Verify(UserRecord record,string password){try{if (!string.Equals(record.Algorithm, "PBKDF2-SHA256-v1", StringComparison.Ordinal) && !string.Equals(record.Algorithm, CurrentPasswordAlgorithm, StringComparison.Ordinal)) return false; if (record.Iterations < 100_000 || record.Iterations > 5_000_000) return false; var salt=Convert.FromBase64String(record.Salt); var hash=Convert.FromBase64String(record.Hash); return CryptographicOperations.FixedTimeEquals(HashPassword(password,salt,record.Iterations),hash);}catch{return false;}}
    /// <summary>
    /// PBKDF2 with HMAC-SHA256 and a 32-byte output. This overload encodes the password as UTF-8
    /// before hashing.
    /// </summary>
    private static byte[] HashPassword(string password,byte[] salt,int iterations) => Rfc2898DeriveBytes.Pbkdf2(password,salt,iterations,HashAlgorithmName.SHA256,32);

    /// <summary>
    /// The name is trimmed before the check, and null is treated as empty, which fails the pattern.
    /// </summary>
    private static void ValidateUsername(string username){ var u=(username ?? string.Empty).Trim(); if(!UsernamePattern.IsMatch(u)) throw new InvalidOperationException("Username '"+u+"' is not valid. Use 3–40 characters: letters, numbers, period (.), underscore (_), or hyphen (-). Do not use spaces or #."); }
    /// <summary>
    /// The match is checked first. Length is counted in UTF-16 characters and must be from 8 to
    /// 128.
    /// </summary>
    private static void ValidatePassword(string password,string confirm){if(password!=confirm)throw new InvalidOperationException("The password and confirmation do not match.");if(password.Length<8)throw new InvalidOperationException("Password must be at least 8 characters.");if(password.Length>128)throw new InvalidOperationException("Password cannot exceed 128 characters.");}
    private static void ValidateRole(string role){if(!Roles.Contains(role))throw new InvalidOperationException("Select a valid IxvoLor role.");}
    public static int ActiveNamedUserCount() => ActiveNamedUserCountForCompany(CompanyManagerService.ActiveCompanyId);
    public static int ActiveNamedUserCountForCompany(string companyId)
    {
        Initialize();
        using var connection=Open();
        return ActiveNamedUserCount(connection,companyId);
    }
    /// <summary>The active named-user cap set by the license.</summary>
    public static int NamedUserLimit => LicenseService.GetNamedUserLimit();
    /// <summary>
    /// Uses the same visibility rule as GetUsersForCompany but counts only active users. A blank
    /// company counts every active user, so seats are measured per company.
    /// </summary>
    private static int ActiveNamedUserCount(SqliteConnection c,string? companyId=null)
    {
        using var cmd=c.CreateCommand();
        if(string.IsNullOrWhiteSpace(companyId))cmd.CommandText="SELECT COUNT(*) FROM Users WHERE IsActive=1";
        else
        {
            cmd.CommandText="""
SELECT COUNT(*) FROM Users u
WHERE u.IsActive=1
  AND (u.Role=$admin
       OR EXISTS(SELECT 1 FROM UserCompanyAccess a WHERE a.UserId=u.Id AND a.CompanyId=$cid AND a.HasAccess=1)
       OR NOT EXISTS(SELECT 1 FROM UserCompanyAccess anyAccess WHERE anyAccess.UserId=u.Id))
""";
            cmd.Parameters.AddWithValue("$admin",AdministratorRole);
            cmd.Parameters.AddWithValue("$cid",companyId);
        }
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
    }
    /// <summary>
    /// A limit of int.MaxValue means no cap. With a limit of 5 and 5 active users visible in the
    /// active company, activating another one throws. A caller's open connection is reused when
    /// given.
    /// </summary>
    private static void EnsureNamedUserSeatAvailable(SqliteConnection? existingConnection=null)
    {
        var limit=LicenseService.GetNamedUserLimit();
        if(limit==int.MaxValue)return;
        if(existingConnection!=null)
        {
            if(ActiveNamedUserCount(existingConnection,CompanyManagerService.ActiveCompanyId)>=limit) throw new InvalidOperationException($"This IxvoLor license allows {limit} active named users. Deactivate an existing user before activating another user.");
            return;
        }
        Initialize();
        using var connection=Open();
        if(ActiveNamedUserCount(connection,CompanyManagerService.ActiveCompanyId)>=limit) throw new InvalidOperationException($"This IxvoLor license allows {limit} active named users. Deactivate an existing user before activating another user.");
    }
    /// <summary>
    /// Counts active Administrators across all companies, because Administrators do not depend on
    /// access rows.
    /// </summary>
    private static int ActiveAdministratorCount(SqliteConnection c){using var cmd=c.CreateCommand();cmd.CommandText="SELECT COUNT(*) FROM Users WHERE Role=$r AND IsActive=1";cmd.Parameters.AddWithValue("$r",AdministratorRole);return Convert.ToInt32(cmd.ExecuteScalar()??0);}
    private static void EnsureSecurityColumn(SqliteConnection c,string table,string column,string definition){using var scan=c.CreateCommand();scan.CommandText="PRAGMA table_info(["+table+"])";using var r=scan.ExecuteReader();while(r.Read()) if(string.Equals(r.GetString(1),column,StringComparison.OrdinalIgnoreCase)) return;r.Close();using var alter=c.CreateCommand();alter.CommandText=$"ALTER TABLE [{table}] ADD COLUMN [{column}] {definition}";alter.ExecuteNonQuery();}
    /// <summary>
    /// Returns null for a null or unparseable value. Parsing uses the current culture.
    /// </summary>
    private static DateTime? ParseDate(string? value) => DateTime.TryParse(value,out var d)?d:null;
    /// <summary>
    /// Local time at one-second precision. Text in this format sorts in time order.
    /// </summary>
    private static string Now()=>DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
    /// <summary>
    /// A denial is logged only when someone is signed in; the exception is thrown either way.
    /// </summary>
    private static void DemandAdmin() { if (PermissionService.IsAdministrator) return; if (SessionService.IsAuthenticated) RecordPermissionDenied("Security.ManageUsers", SafeActiveCompanyId(), "manage Users & Permissions"); throw new UnauthorizedAccessException("Administrator access is required for Users & Permissions."); }
    /// <summary>
    /// Falls back to "" if looking up the active company throws, so the denial log still gets
    /// written.
    /// </summary>
    private static string SafeActiveCompanyId() { try { return CompanyManagerService.ActiveCompanyId; } catch { return ""; } }
    /// <summary>
    /// Joins the caller's transaction, or runs alone when tx is null. It throws unless exactly one
    /// row was inserted, which inside a transaction makes the whole change roll back without its
    /// audit record.
    /// </summary>
    private static void InsertSecurityEvent(SqliteConnection c,SqliteTransaction? tx,string? userId,string? username,string action,string details)
    { using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="INSERT INTO SecurityEvents(Id,Timestamp,UserId,UsernameAttempt,Action,Details,WindowsUser,Computer,Version)\nVALUES($id,$ts,$uid,$u,$a,$d,$wu,$pc,$v)"; cmd.Parameters.AddWithValue("$id",Guid.NewGuid().ToString());cmd.Parameters.AddWithValue("$ts",Now());cmd.Parameters.AddWithValue("$uid",(object?)userId??DBNull.Value);cmd.Parameters.AddWithValue("$u",(object?)username??DBNull.Value);cmd.Parameters.AddWithValue("$a",action);cmd.Parameters.AddWithValue("$d",details);cmd.Parameters.AddWithValue("$wu",Environment.UserName);cmd.Parameters.AddWithValue("$pc",Environment.MachineName);cmd.Parameters.AddWithValue("$v",AppInfo.FullVersion);if(cmd.ExecuteNonQuery()!=1)throw new InvalidOperationException("IxvoLor could not record the required security audit event."); }
    /// <summary>
    /// Uses its own connection and no transaction, so the event is kept even when nothing else is
    /// written. Any failure goes to the fallback file instead of the caller.
    /// </summary>
    private static void SecurityLogBestEffort(string? userId,string? username,string action,string details){try{using var connection=Open();InsertSecurityEvent(connection,null,userId,username,action,details);}catch(Exception ex){WriteSecurityFallback(action,username,details,ex);}}
    /// <summary>
    /// Called after the security transaction has committed. A failure here cannot undo the change
    /// and is recorded as COMPANY_AUDIT_FAILED instead.
    /// </summary>
    private static void TryCompanyAudit(string action, string area, string key, string details) { try { AuditService.Log(action, area, key, details); } catch (Exception ex) { SecurityLogBestEffort(SessionService.Current?.Id, SessionService.Current?.Username, "COMPANY_AUDIT_FAILED", $"{action} {area} {key}: {details}; company audit error: {ex.Message}"); } }
    /// <summary>
    /// Appends one tab-separated line to security-events-fallback.log. If that also fails, both
    /// error messages go to Trace.
    /// </summary>
    private static void WriteSecurityFallback(string action,string? username,string details,Exception ex){try{Directory.CreateDirectory(SecurityDirectory);var line=$"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}\t{Environment.UserName}\t{Environment.MachineName}\t{username ?? ""}\t{action}\t{details}\tERROR: {ex.Message}{Environment.NewLine}";File.AppendAllText(Path.Combine(SecurityDirectory,"security-events-fallback.log"),line);}catch(Exception fallbackException){System.Diagnostics.Trace.TraceError($"IxvoLor security audit failure: {action}; primary={ex.Message}; fallback={fallbackException.Message}");}}
    /// <summary>
    /// Adds the verifier fields to IxvoLorUser for use inside this class only; public methods copy
    /// records into plain IxvoLorUser objects. Algorithm defaults to the older tag.
    /// </summary>
    private sealed class UserRecord:IxvoLorUser{public int Iterations{get;set;}public string Hash{get;set;}="";public string Salt{get;set;}="";public string Algorithm{get;set;}="PBKDF2-SHA256-v1";} }
