/*
 * Connects a Gmail account for collections email through a desktop OAuth flow with PKCE and a
 * loopback redirect, then sends statement PDFs through the Gmail API. ConnectAsync opens the
 * browser, receives the authorization code on a local HTTP listener, exchanges it at the token
 * endpoint, checks the granted scope and the account email, and stores only the refresh token.
 * SendAsync later trades that refresh token for an access token, rechecks the send scope and the
 * account identity, builds a multipart MIME message and posts it base64url-encoded. After its
 * argument checks, SendAsync reports most outcomes as a SendResult status string instead of an
 * exception, with Gmail rejections sorted by ClassifyGmailFailure.
 */
using IxvoLor.App.Data;
using System.Collections.Specialized;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace IxvoLor.App.Services;
public static class GmailCollectionsService
{
    /// <summary>
    /// The openid and email scopes are requested alongside gmail.send so the userinfo endpoint can
    /// return the account email for the sender match; TokenUrl serves both the code exchange and
    /// the refresh.
    /// </summary>
    private const string Scope = "https://www.googleapis.com/auth/gmail.send openid email"; private const string TokenUrl = "https://oauth2.googleapis.com/token";
    internal const string SendScopeUrl = "https://www.googleapis.com/auth/gmail.send";
    internal const string PermissionMissingText = "This Gmail connection does not have permission to send email. Click Disconnect, then Connect Gmail again, and keep every permission box checked, including 'Send email on your behalf'. No message was sent.";
    internal const string ScopeUnverifiedText = "Google did not return the granted permissions during token refresh. IxvoLor cannot verify permission to send, so no email was attempted. Reconnect Gmail and verify that 'Send email on your behalf' was approved. If this continues, contact IxvoLor support; do not retry the batch blindly.";
    /// <summary>
    /// One shared client serves the token, userinfo and send calls; its 25-second timeout surfaces
    /// as TaskCanceledException, which SendAsync reports as offline before submission or as unknown
    /// during it.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };
    /// <summary>
    /// Trims first, then rejects null, under 25 or over 300 characters, or a value without the
    /// ordinal, case-sensitive Google suffix; the trimmed value is what callers use.
    /// </summary>
    internal static string ValidateClientId(string id) { id = (id ?? "").Trim(); if (id.Length < 25 || id.Length > 300 || !id.EndsWith(".apps.googleusercontent.com", StringComparison.Ordinal)) throw new ArgumentException("Enter the Google Desktop OAuth client ID from Google Cloud (ending in .apps.googleusercontent.com)."); return id; }
    /// <summary>
    /// Read from settings on every access, so an empty or malformed stored value throws
    /// ArgumentException at the moment a send refreshes its token.
    /// </summary>
    private static string ClientId => ValidateClientId(SettingsService.Get("CollectionsGoogleClientId", ""));
    /// <summary>
    /// True only means a non-blank refresh token is stored for this sender; it does not check the
    /// scope or whether Google still accepts the token.
    /// </summary>
    public static bool Connected(string sender) => !string.IsNullOrWhiteSpace(CollectionsEmailCredentialService.ReadGoogleRefreshToken(sender));

    /// <summary>
    /// Sender, client ID, the Settings Edit permission, the license write check and the Windows
    /// check all run before the browser opens, and the token is saved only at the very end, so any
    /// throw leaves nothing stored.
    /// </summary>
    public static async Task ConnectAsync(string sender, string clientId) {
        if (!CustomerStatementService.ValidRecipient(sender)) throw new ArgumentException("Configure a valid Collections sender first.");
        clientId = ValidateClientId(clientId); PermissionService.Demand(PermissionService.Code("Settings", "Edit"), "connect Collections Gmail account");
        LicenseService.EnsureWriteAllowed("connecting Collections Gmail account");
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        // Binding to port 0 lets the OS pick a free loopback port; the listener is stopped so
        // HttpListener can take that same port for the redirect URI.
        using var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); var port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
        var redirect = $"http://127.0.0.1:{port}/";
        // PKCE: the verifier is 32 random bytes in base64url (43 characters), the challenge is the
        // base64url SHA-256 of it, and only the challenge leaves now; the verifier goes in the
        // later code exchange.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32)); var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        // The random state is echoed back by Google and compared ordinally below, so a callback
        // that did not come from this flow is rejected.
        var state = Base64Url(RandomNumberGenerator.GetBytes(32));
        using var http = new HttpListener(); http.Prefixes.Add(redirect); http.Start();
        // Offline access with a forced consent prompt is what makes Google return a refresh token,
        // which is checked for after the exchange; the login hint preselects the sender account.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://accounts.google.com/o/oauth2/v2/auth?" + Form(new Dictionary<string,string>{["client_id"]=clientId,["redirect_uri"]=redirect,["response_type"]="code",["scope"]=Scope,["code_challenge"]=challenge,["code_challenge_method"]="S256",["state"]=state,["access_type"]="offline",["prompt"]="consent",["login_hint"]=sender})){UseShellExecute=true});
        using var wait = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        // Only the first request to the listener is handled; if none arrives within three minutes
        // the wait throws and the exception leaves the method with nothing saved.
        var context = await http.GetContextAsync().WaitAsync(wait.Token);
        NameValueCollection q = context.Request.QueryString;
        var ok = string.Equals(q["state"], state, StringComparison.Ordinal); var code = q["code"]; var error = q["error"];
        // The browser only ever sees one of two fixed messages, so no query value is echoed into
        // the page.
        var msg = ok && string.IsNullOrWhiteSpace(error) && !string.IsNullOrWhiteSpace(code) ? "Authorization received. Return to IxvoLor." : "Authorization failed or was cancelled. Return to IxvoLor.";
        var bytes = Encoding.UTF8.GetBytes("<html><body>" + msg + "</body></html>"); context.Response.ContentType = "text/html"; context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes); context.Response.Close(); http.Stop();
        // The failure check comes after the response is written so the browser tab always gets a
        // page before the exception is thrown.
        if (!ok || !string.IsNullOrEmpty(error) || string.IsNullOrEmpty(code)) throw new InvalidOperationException("Google authorization was cancelled or failed. No account connected.");
        // The redirect URI must be the exact string sent in the authorization request or Google
        // refuses the code.
        var fields = new Dictionary<string, string> { ["client_id"] = clientId, ["grant_type"] = "authorization_code", ["code"] = code, ["code_verifier"] = verifier, ["redirect_uri"] = redirect };
        AddDesktopClientSecret(fields, sender, clientId);
        using var token = await TokenRequestAsync(fields);
        var t = token.RootElement;
        // Scope is checked before the identity so an account whose user unticked the send
        // permission is refused without storing anything.
        if (!GrantedSend(t.TryGetProperty("scope", out var actualScope) && actualScope.ValueKind == JsonValueKind.String ? actualScope.GetString() : null))
            throw new InvalidOperationException("Google did not grant permission to send email, so this connection could not send statements. Nothing was saved. Click Connect Gmail again and keep every permission box checked, including 'Send email on your behalf'.");
        string access = t.GetProperty("access_token").GetString() ?? throw new InvalidOperationException("Google did not provide access token.");
        // A refresh token is mandatory because it is the only credential kept; SendAsync derives
        // every access token from it.
        if (!(t.TryGetProperty("refresh_token", out var refreshProperty) && !string.IsNullOrWhiteSpace(refreshProperty.GetString()??"")))
            throw new InvalidOperationException("Google did not grant offline access. Reconnect and consent again.");
        var email = await AccountEmailAsync(access);
        // Compared case-insensitively, so a different Google account signing in is refused and its
        // token is discarded.
        if (!string.Equals(email, sender, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Google account mismatch. Connected identity " + email + " is not the configured Collections sender. Nothing was saved.");
        CollectionsEmailCredentialService.SaveGoogleRefreshToken(sender, refreshProperty.GetString() ?? "");
    }
    /// <summary>
    /// The client secret is optional and added only when a non-blank one is stored for this sender
    /// and client ID.
    /// </summary>
    private static void AddDesktopClientSecret(Dictionary<string,string> fields,string sender,string clientId){ var secret=CollectionsEmailCredentialService.ReadGoogleClientSecret(sender,clientId); if(!string.IsNullOrWhiteSpace(secret)) fields["client_secret"]=secret; }
    internal static string SafeOAuthFailure(int status,string responseBody)
    {
        string error="unknown_error"; string note="";
        try{using var doc=JsonDocument.Parse(responseBody);var r=doc.RootElement;if(r.ValueKind==JsonValueKind.Object){if(r.TryGetProperty("error",out var err)&&err.ValueKind==JsonValueKind.String){var v=err.GetString()??"";if(v is "invalid_request" or "invalid_client" or "invalid_grant" or "access_denied" or "unauthorized_client" or "unsupported_grant_type" or "temporarily_unavailable") error=v;} if(r.TryGetProperty("error_description",out var d)&&d.ValueKind==JsonValueKind.String){var desc=d.GetString()??"";if(desc.Contains("client_secret",StringComparison.OrdinalIgnoreCase))note=" Google reports a desktop client-secret problem; verify the value saved in Email Settings.";else if(desc.Contains("redirect_uri",StringComparison.OrdinalIgnoreCase))note=" Google reports a redirect URI problem.";else if(desc.Contains("code_verifier",StringComparison.OrdinalIgnoreCase))note=" Google reports a PKCE verifier problem.";}}
        }catch(JsonException){}
        return $"Google OAuth token request rejected (HTTP {status}; {error}).{note} No credentials or authorization codes were logged.";
    }

    /// <summary>
    /// Non-success statuses throw InvalidOperationException with the filtered message; network
    /// failures propagate as HttpRequestException or TaskCanceledException, and the caller must
    /// dispose the returned document.
    /// </summary>
    private static async Task<JsonDocument> TokenRequestAsync(Dictionary<string,string> fields) { using var body = new FormUrlEncodedContent(fields); using var response = await Http.PostAsync(TokenUrl, body); var content = await response.Content.ReadAsStringAsync(); if(!response.IsSuccessStatusCode) throw new InvalidOperationException(SafeOAuthFailure((int)response.StatusCode,content)); return JsonDocument.Parse(content); }
    /// <summary>
    /// An email_verified value of false is refused, but an absent field is accepted; a null email
    /// becomes empty, which never matches a valid sender.
    /// </summary>
    private static async Task<string> AccountEmailAsync(string accessToken) { using var req = new HttpRequestMessage(HttpMethod.Get, "https://openidconnect.googleapis.com/v1/userinfo"); req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken); using var r = await Http.SendAsync(req); if(!r.IsSuccessStatusCode) throw new InvalidOperationException("Unable to verify Google account identity."); using var d = JsonDocument.Parse(await r.Content.ReadAsStringAsync()); var root = d.RootElement; if(root.TryGetProperty("email_verified", out var verified) && verified.ValueKind == JsonValueKind.False) throw new InvalidOperationException("Google has not verified the account email."); return root.GetProperty("email").GetString() ?? ""; }

    /// <summary>
    /// ProviderMessageId is set only for SUBMITTED; every other status carries null.
    /// </summary>
    public sealed record SendResult(string Status,string Detail,string? ProviderMessageId);
    /// <summary>
    /// Checks run cheapest first: permission, read-only license, addresses and the PDF file all
    /// fail by exception before any network call.
    /// </summary>
    public static async Task<SendResult> SendAsync(string sender,string recipient,string subject,string body,string pdfPath) {
        PermissionService.Demand(PermissionService.Code("AR", "Edit"), "send customer statements via Gmail");
        if (IxvoLor.App.Data.Database.LicenseReadOnly) throw new InvalidOperationException("Read-only company cannot send customer messages.");
        if(!CustomerStatementService.ValidRecipient(recipient) || !CustomerStatementService.ValidRecipient(sender)) throw new ArgumentException("A valid single recipient and sender are required.");
        if(!File.Exists(pdfPath) || !string.Equals(Path.GetExtension(pdfPath),".pdf",StringComparison.OrdinalIgnoreCase)) throw new FileNotFoundException("Statement PDF not found.",pdfPath);
        // The 15,000,000-byte cap is checked before the file is read into memory for the MIME
        // body.
        if(new FileInfo(pdfPath).Length > 15_000_000) throw new InvalidOperationException("PDF exceeds safe Gmail API attachment limit.");
        var refresh = CollectionsEmailCredentialService.ReadGoogleRefreshToken(sender);
        // A missing token short-circuits to NOT CONNECTED with no network traffic.
        if(string.IsNullOrEmpty(refresh)) return new SendResult("NOT CONNECTED","Connect Gmail under Company Email Settings first.",null);
        string access; string? grantedAtSend=null;
        // The InvalidOperationException catch below covers both a rejected refresh, from
        // TokenRequestAsync, and a response without an access token.
        try{var tokenClientId=ClientId;var refreshFields=new Dictionary<string,string>{["client_id"]=tokenClientId,["grant_type"]="refresh_token",["refresh_token"]=refresh};AddDesktopClientSecret(refreshFields,sender,tokenClientId);using var doc=await TokenRequestAsync(refreshFields);var tokenRoot=doc.RootElement;access=(tokenRoot.GetProperty("access_token").GetString()??throw new InvalidOperationException("Missing Google access token."));
            if(tokenRoot.TryGetProperty("scope",out var actualScope)&&actualScope.ValueKind==JsonValueKind.String)grantedAtSend=actualScope.GetString();}
        catch(HttpRequestException)
        {return new SendResult("NOT SENT (OFFLINE)","Could not reach Google during authorization refresh. No send request was attempted; check the internet connection.",null);}
        catch(TaskCanceledException)
        {return new SendResult("NOT SENT (OFFLINE)","Google authorization refresh timed out before submission. No message was attempted.",null);}
        catch(InvalidOperationException)
        {return new SendResult("AUTH FAILED","Google authorization refresh failed; review the Gmail connection under Settings. No send attempted.",null);}
        // A refresh response without a scope field is treated as unverified rather than assumed to
        // grant send.
        if(string.IsNullOrWhiteSpace(grantedAtSend)) return new SendResult("SCOPE UNVERIFIED",ScopeUnverifiedText,null);
        if(!GrantedSend(grantedAtSend)) return new SendResult("PERMISSION MISSING",PermissionMissingText,null);
        string email;
        // Identity is rechecked on every send because the stored token could belong to an account
        // other than the current sender setting.
        try{email=await AccountEmailAsync(access);}
        catch(HttpRequestException){return new SendResult("NOT SENT (OFFLINE)","Could not verify Gmail account identity before submission. No message was attempted.",null);}
        catch(TaskCanceledException){return new SendResult("NOT SENT (OFFLINE)","Gmail identity verification timed out before submission. No message was attempted.",null);}
        if(!string.Equals(email,sender,StringComparison.OrdinalIgnoreCase)) return new SendResult("ACCOUNT MISMATCH","Connected account does not match Collections sender. No send attempted.",null);
        // The MIME message is built only after every check has passed, so a refused send never
        // reads the PDF.
        var mime = BuildMime(sender,recipient,subject,body,Path.GetFileName(pdfPath),await File.ReadAllBytesAsync(pdfPath));
        // The Gmail API takes the complete message as base64url in the raw field.
        using var req = new HttpRequestMessage(HttpMethod.Post,"https://gmail.googleapis.com/gmail/v1/users/me/messages/send"); req.Headers.Authorization = new AuthenticationHeaderValue("Bearer",access); req.Content=new StringContent(JsonSerializer.Serialize(new{raw=Base64Url(mime)}),Encoding.UTF8,"application/json");
        try {
            using var response = await Http.SendAsync(req);
            // A success status without an id is reported as UNKNOWN because the message may still
            // have been sent.
            if(!response.IsSuccessStatusCode){int httpStatus=(int)response.StatusCode;var (status,detail)=ClassifyGmailFailure(httpStatus, await response.Content.ReadAsStringAsync());return new SendResult(status,detail,null);}            using var doc=JsonDocument.Parse(await response.Content.ReadAsStringAsync());var id=doc.RootElement.TryGetProperty("id",out var idElement)?idElement.GetString():null;if(string.IsNullOrEmpty(id))return new SendResult("UNKNOWN","Gmail returned success but no message ID. Check Sent before retrying.",null);return new SendResult("SUBMITTED","Accepted by Gmail API; inbox delivery is not guaranteed.",id);
        }
        catch(Exception ex) when(ex is HttpRequestException or TaskCanceledException){return new SendResult("UNKNOWN","Connection ended during submission. Check Sent before retrying; duplicate risk.",null);}
    }
    internal static bool GrantedSend(string? scopes) => (scopes ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains(SendScopeUrl, StringComparer.Ordinal);
    /// <summary>
    /// Accepts 2 to 64 ASCII letters, digits or underscores, otherwise null, so only code-like
    /// values reach user messages; "insufficientPermissions" passes, "bad request" does not.
    /// </summary>
    private static string? SafeToken(string? value)=>value is{Length:>=2 and <=64}&&value.All(c=>char.IsAsciiLetterOrDigit(c)||c=='_')?value:null;
    /// <summary>
    /// Takes the error status and the first acceptable reason from the error object, with the
    /// reason preferred, then applies the checks in order: 5xx and 408 are UNKNOWN even with a
    /// permission reason, and the reason checks run before 401. For example, HTTP 403 with reason
    /// insufficientPermissions lowercases to insufficientpermissions and yields PERMISSION MISSING.
    /// </summary>
    internal static (string Status, string Detail) ClassifyGmailFailure(int status, string? body)
    {
        string? apiStatus=null,reason=null;
        try{using var d=JsonDocument.Parse(body??"");var r=d.RootElement;if(r.ValueKind==JsonValueKind.Object&&r.TryGetProperty("error",out var e)&&e.ValueKind==JsonValueKind.Object)
            {if(e.TryGetProperty("status",out var st)&&st.ValueKind==JsonValueKind.String)apiStatus=SafeToken(st.GetString());
                // The errors array is searched before details, and once a reason is found the
                // details array is skipped.
                foreach(var property in new[]{"errors","details"})if(reason==null&&e.TryGetProperty(property,out var arr)&&arr.ValueKind==JsonValueKind.Array)foreach(var item in arr.EnumerateArray())if(item.ValueKind==JsonValueKind.Object&&item.TryGetProperty("reason",out var re)&&re.ValueKind==JsonValueKind.String){reason=SafeToken(re.GetString());if(reason!=null)break;}}}catch(JsonException){}
        // Lowercasing lets the camel-case reason values and the upper-case status values match the
        // same lowercase lists below.
        var code=(reason??apiStatus??"").ToLowerInvariant();
        if(status>=500||status==408)return("UNKNOWN",$"Gmail returned HTTP {status} during submission. Check Gmail Sent before retrying; duplicate risk.");
        if(code is "insufficientpermissions" or "access_token_scope_insufficient")return("PERMISSION MISSING",PermissionMissingText);
        if(code is "accessnotconfigured" or "service_disabled")return("SETUP REQUIRED","The Gmail API is not enabled for the Google Cloud project that owns this OAuth client. No message was sent.");
        if(status==429||code is "ratelimitexceeded" or "userratelimitexceeded" or "dailylimitexceeded" or "quotaexceeded" or "resource_exhausted")return("RATE LIMITED","Google's sending limit was reached. Wait, then check Gmail Sent before retrying.");
        if(status==401)return("AUTH FAILED","Gmail authorization was refused; reconnect under Settings. No message was sent.");
        // For HTTP 400 with reason failedPrecondition and status FAILED_PRECONDITION the detail
        // reads "(HTTP 400; failedPrecondition; FAILED_PRECONDITION)"; the status is omitted when
        // it equals the reason.
        var suffix=(reason==null?"":"; "+reason)+(apiStatus!=null&&apiStatus!=reason?"; "+apiStatus:"");
        return("REJECTED",$"Gmail API rejected the message (HTTP {status}{suffix}). Review Gmail before retrying.");
    }
    /// <summary>
    /// The subject loses CR and LF, then becomes a UTF-8 base64 encoded word; the filename keeps
    /// only printable ASCII without quotes or backslashes, falling back to Statement.pdf; the body
    /// and PDF are base64 with line breaks, and the boundary is random. The final replacements turn
    /// every bare LF into CRLF, then collapse the CR-CR-LF this makes of existing CRLFs back to
    /// CRLF.
    /// </summary>
    internal static byte[] BuildMime(string sender,string recipient,string subject,string body,string filename,byte[] pdf) { if(!CustomerStatementService.ValidRecipient(sender)||!CustomerStatementService.ValidRecipient(recipient))throw new ArgumentException("Invalid email address."); var boundary="pb-"+Guid.NewGuid().ToString("N"); var safeName=string.Concat(Path.GetFileName(filename).Where(c=>c>=32&&c<127&&c!='"'&&c!='\\')); if(string.IsNullOrEmpty(safeName))safeName="Statement.pdf"; var encSubject=Convert.ToBase64String(Encoding.UTF8.GetBytes(subject.Replace('\r',' ').Replace('\n',' '))); var head="From: <"+sender+">\r\n"+"To: <"+recipient+">\r\n" +"Subject: =?UTF-8?B?"+encSubject+"?=\r\n" +"MIME-Version: 1.0\r\n"+"Content-Type: multipart/mixed; boundary=\""+boundary+"\"\r\n\r\n"; var data=head+"--"+boundary+"\r\nContent-Type: text/plain; charset=UTF-8\r\nContent-Transfer-Encoding: base64\r\n\r\n"+Convert.ToBase64String(Encoding.UTF8.GetBytes(body),Base64FormattingOptions.InsertLineBreaks)+"\r\n"+"--"+boundary+"\r\nContent-Type: application/pdf; name=\""+safeName+"\"\r\nContent-Disposition: attachment; filename=\""+safeName+"\"\r\nContent-Transfer-Encoding: base64\r\n\r\n"+Convert.ToBase64String(pdf,Base64FormattingOptions.InsertLineBreaks)+"\r\n--"+boundary+"--\r\n"; return Encoding.UTF8.GetBytes(data.Replace("\n","\r\n").Replace("\r\r\n","\r\n")); }
    /// <summary>
    /// Standard base64 with padding dropped and + and / swapped for - and _; 32 bytes give 44
    /// characters with one '=', so 43.
    /// </summary>
    private static string Base64Url(byte[] data)=>Convert.ToBase64String(data).TrimEnd('=').Replace('+','-').Replace('/','_');
    /// <summary>
    /// Percent-encodes each key and value with Uri.EscapeDataString and joins the pairs with
    /// '&amp;' for the authorization URL query.
    /// </summary>
    private static string Form(IDictionary<string,string> data)=>string.Join("&",data.Select(kv=>Uri.EscapeDataString(kv.Key)+"="+Uri.EscapeDataString(kv.Value)));
}
