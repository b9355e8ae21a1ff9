using IxvoLor.App.Data;
using System.Collections.Specialized;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace IxvoLor.App.Services;
/// <summary>
/// Microsoft 365 / Outlook.com counterpart of GmailCollectionsService: connects the A/R sender's
/// mailbox through Microsoft identity platform OAuth (public client, PKCE, loopback redirect) and
/// submits customer statements through Microsoft Graph sendMail. The refresh token is kept per
/// Windows user by CollectionsEmailCredentialService.
/// </summary>
public static class MicrosoftCollectionsService
{
    private const string AuthorizeUrl = "https://login.microsoftonline.com/common/oauth2/v2.0/authorize"; private const string TokenUrl = "https://login.microsoftonline.com/common/oauth2/v2.0/token";
    internal const string SendScopeUrl = "https://graph.microsoft.com/Mail.Send";
    private const string Scope = "offline_access openid email https://graph.microsoft.com/User.Read " + SendScopeUrl;
    internal const string PermissionMissingText = "This Microsoft connection does not have permission to send email (Mail.Send). Click Disconnect, then Connect Microsoft again and accept every requested permission. If your organization requires administrator consent, ask your Microsoft 365 administrator to approve the app. No message was sent.";
    internal const string ScopeUnverifiedText = "Microsoft did not return the granted permissions during token refresh. IxvoLor cannot verify permission to send, so no email was attempted. Reconnect Microsoft and verify that sending mail was approved. If this continues, contact IxvoLor support; do not retry the batch blindly.";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };
    /// <summary>
    /// The Microsoft Entra application (client) ID is a GUID; it is returned in its standard
    /// lower-case form.
    /// </summary>
    internal static string ValidateClientId(string id) { id = (id ?? "").Trim(); if (!Guid.TryParseExact(id, "D", out var guid) || guid == Guid.Empty) throw new ArgumentException("Enter the Microsoft public client (application) ID from the Microsoft Entra app registration (a GUID such as 00000000-0000-0000-0000-000000000000)."); return guid.ToString("D"); }
    private static string ClientId => ValidateClientId(SettingsService.Get("CollectionsMicrosoftClientId", ""));
    public static bool Connected(string sender) => !string.IsNullOrWhiteSpace(CollectionsEmailCredentialService.ReadMicrosoftRefreshToken(sender));

    public static async Task ConnectAsync(string sender, string clientId) {
        if (!CustomerStatementService.ValidRecipient(sender)) throw new ArgumentException("Configure a valid Collections sender first.");
        clientId = ValidateClientId(clientId); PermissionService.Demand(PermissionService.Code("Settings", "Edit"), "connect Collections Microsoft account");
        LicenseService.EnsureWriteAllowed("connecting Collections Microsoft account");
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        // Microsoft accepts any port on a registered http://localhost redirect for public clients.
        // The port is picked by binding to port 0 and then freed so HttpListener can claim it;
        // another process could take it in between, which makes http.Start fail.
        using var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); var port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
        var redirect = $"http://localhost:{port}/";
        // PKCE S256: the challenge is the unpadded base64url SHA-256 of the verifier's ASCII
        // bytes, and the verifier is sent only later in the token exchange.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32)); var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        // The random state ties the single loopback callback to this request; a mismatch is
        // treated as failure below.
        var state = Base64Url(RandomNumberGenerator.GetBytes(32));
        using var http = new HttpListener(); http.Prefixes.Add(redirect); http.Start();
        // offline_access in the scope asks Microsoft for a refresh token, which is checked for
        // below; select_account lets the user pick the mailbox matching the sender.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(AuthorizeUrl + "?" + Form(new Dictionary<string,string>{["client_id"]=clientId,["redirect_uri"]=redirect,["response_type"]="code",["response_mode"]="query",["scope"]=Scope,["code_challenge"]=challenge,["code_challenge_method"]="S256",["state"]=state,["prompt"]="select_account",["login_hint"]=sender})){UseShellExecute=true});
        using var wait = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        // Only the first request to the loopback listener is handled; after three minutes the wait
        // is cancelled and an exception ends the connect.
        var context = await http.GetContextAsync().WaitAsync(wait.Token);
        NameValueCollection q = context.Request.QueryString;
        var ok = string.Equals(q["state"], state, StringComparison.Ordinal); var code = q["code"]; var error = q["error"];
        var msg = ok && string.IsNullOrWhiteSpace(error) && !string.IsNullOrWhiteSpace(code) ? "Authorization received. Return to IxvoLor." : "Authorization failed or was cancelled. Return to IxvoLor.";
        // The browser gets a fixed message built from constants only, and no query value is echoed
        // back.
        var bytes = Encoding.UTF8.GetBytes("<html><body>" + msg + "</body></html>"); context.Response.ContentType = "text/html"; context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes); context.Response.Close(); http.Stop();
        if (!ok || !string.IsNullOrEmpty(error) || string.IsNullOrEmpty(code)) throw new InvalidOperationException("Microsoft authorization was cancelled or failed. No account connected.");
        // A public client sends no secret; the PKCE verifier proves this app started the request.
        var fields = new Dictionary<string, string> { ["client_id"] = clientId, ["grant_type"] = "authorization_code", ["code"] = code, ["code_verifier"] = verifier, ["redirect_uri"] = redirect, ["scope"] = Scope };
        using var token = await TokenRequestAsync(fields);
        var t = token.RootElement;
        // The granted scope is checked before anything is saved, because consent can be given
        // without the send permission.
        if (!GrantedSend(t.TryGetProperty("scope", out var actualScope) && actualScope.ValueKind == JsonValueKind.String ? actualScope.GetString() : null))
            throw new InvalidOperationException("Microsoft did not grant permission to send email (Mail.Send), so this connection could not send statements. Nothing was saved. Click Connect Microsoft again and accept every requested permission.");
        string access = t.GetProperty("access_token").GetString() ?? throw new InvalidOperationException("Microsoft did not provide an access token.");
        if (!(t.TryGetProperty("refresh_token", out var refreshProperty) && !string.IsNullOrWhiteSpace(refreshProperty.GetString()??"")))
            throw new InvalidOperationException("Microsoft did not grant offline access. Reconnect and consent again.");
        // The identity comes from Microsoft Graph with the new access token; the token is saved
        // only when the mailbox matches the sender, ignoring case.
        var identity = await AccountIdentityAsync(access);
        if (!IdentityMatches(identity, sender)) throw new InvalidOperationException("Microsoft account mismatch. Connected identity " + (identity.Mail ?? identity.UserPrincipalName ?? "") + " is not the configured Collections sender. Nothing was saved.");
        CollectionsEmailCredentialService.SaveMicrosoftRefreshToken(sender, refreshProperty.GetString() ?? "");
    }

    /// <summary>
    /// The message is built from a fixed list of OAuth error codes and fixed notes, so no text from
    /// the response body reaches the message.
    /// </summary>
    internal static string SafeOAuthFailure(int status,string responseBody)
    {
        string error="unknown_error"; string note="";
        // A body that is not JSON leaves error as "unknown_error" with no note.
        try{using var doc=JsonDocument.Parse(responseBody);var r=doc.RootElement;if(r.ValueKind==JsonValueKind.Object){if(r.TryGetProperty("error",out var err)&&err.ValueKind==JsonValueKind.String){var v=err.GetString()??"";if(v is "invalid_request" or "invalid_client" or "invalid_grant" or "invalid_scope" or "access_denied" or "unauthorized_client" or "unsupported_grant_type" or "interaction_required" or "consent_required" or "temporarily_unavailable") error=v;} if(r.TryGetProperty("error_description",out var d)&&d.ValueKind==JsonValueKind.String){var desc=d.GetString()??"";if(desc.Contains("AADSTS7000218",StringComparison.OrdinalIgnoreCase)||desc.Contains("client_secret",StringComparison.OrdinalIgnoreCase))note=" Microsoft expects a client secret; enable 'Allow public client flows' on the app registration.";else if(desc.Contains("AADSTS50011",StringComparison.OrdinalIgnoreCase)||desc.Contains("redirect_uri",StringComparison.OrdinalIgnoreCase))note=" Microsoft reports a redirect URI problem; add http://localhost as a Mobile and desktop redirect URI.";else if(desc.Contains("AADSTS65001",StringComparison.OrdinalIgnoreCase)||desc.Contains("consent",StringComparison.OrdinalIgnoreCase))note=" Microsoft reports that consent is missing; an administrator may need to approve the app.";else if(desc.Contains("code_verifier",StringComparison.OrdinalIgnoreCase))note=" Microsoft reports a PKCE verifier problem.";}}
        }catch(JsonException){}
        return $"Microsoft OAuth token request rejected (HTTP {status}; {error}).{note} No credentials or authorization codes were logged.";
    }

    /// <summary>
    /// Non-success responses become InvalidOperationException, which SendAsync reports as AUTH
    /// FAILED. The caller disposes the returned document.
    /// </summary>
    private static async Task<JsonDocument> TokenRequestAsync(Dictionary<string,string> fields) { using var body = new FormUrlEncodedContent(fields); using var response = await Http.PostAsync(TokenUrl, body); var content = await response.Content.ReadAsStringAsync(); if(!response.IsSuccessStatusCode) throw new InvalidOperationException(SafeOAuthFailure((int)response.StatusCode,content)); return JsonDocument.Parse(content); }

    private sealed record AccountIdentity(string? Mail, string? UserPrincipalName);
    private static async Task<AccountIdentity> AccountIdentityAsync(string accessToken) { using var req = new HttpRequestMessage(HttpMethod.Get, "https://graph.microsoft.com/v1.0/me?$select=mail,userPrincipalName"); req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken); using var r = await Http.SendAsync(req); if(!r.IsSuccessStatusCode) throw new InvalidOperationException("Unable to verify Microsoft account identity."); using var d = JsonDocument.Parse(await r.Content.ReadAsStringAsync()); var root = d.RootElement; return new AccountIdentity(root.TryGetProperty("mail", out var mail) && mail.ValueKind == JsonValueKind.String ? mail.GetString() : null, root.TryGetProperty("userPrincipalName", out var upn) && upn.ValueKind == JsonValueKind.String ? upn.GetString() : null); }
    /// <summary>
    /// A work mailbox may have a primary address that differs from the sign-in name, so either one
    /// matching the sender, ignoring case, counts.
    /// </summary>
    private static bool IdentityMatches(AccountIdentity identity, string sender) => string.Equals(identity.Mail, sender, StringComparison.OrdinalIgnoreCase) || string.Equals(identity.UserPrincipalName, sender, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Status is one of the fixed uppercase labels below. ProviderMessageId is set only for
    /// SUBMITTED; Graph accepts sendMail without returning a message ID, so it is the request ID of
    /// the accepted submission.
    /// </summary>
    public sealed record SendResult(string Status,string Detail,string? ProviderMessageId);
    public static async Task<SendResult> SendAsync(string sender,string recipient,string subject,string body,string pdfPath) {
        PermissionService.Demand(PermissionService.Code("AR", "Edit"), "send customer statements via Microsoft");
        if (Database.LicenseReadOnly) throw new InvalidOperationException("Read-only company cannot send customer messages.");
        if(!CustomerStatementService.ValidRecipient(recipient) || !CustomerStatementService.ValidRecipient(sender)) throw new ArgumentException("A valid single recipient and sender are required.");
        if(!File.Exists(pdfPath) || !string.Equals(Path.GetExtension(pdfPath),".pdf",StringComparison.OrdinalIgnoreCase)) throw new FileNotFoundException("Statement PDF not found.",pdfPath);
        // Graph sendMail takes attachments inline in a request of at most 4 MB. Base64 inflates the
        // file by about a third, so 3,000,000 bytes becomes about 4,000,000 bytes of JSON.
        if(new FileInfo(pdfPath).Length > 3_000_000) throw new InvalidOperationException("PDF exceeds safe Microsoft Graph attachment limit.");
        var refresh = CollectionsEmailCredentialService.ReadMicrosoftRefreshToken(sender);
        if(string.IsNullOrEmpty(refresh)) return new SendResult("NOT CONNECTED","Connect Microsoft under Company Email Settings first.",null);
        string access; string? grantedAtSend=null; string? rotatedRefresh=null;
        // The scope in the refresh response is the only proof the send permission still holds, so
        // it is captured for the checks below.
        try{var refreshFields=new Dictionary<string,string>{["client_id"]=ClientId,["grant_type"]="refresh_token",["refresh_token"]=refresh,["scope"]=Scope};using var doc=await TokenRequestAsync(refreshFields);var tokenRoot=doc.RootElement;access=(tokenRoot.GetProperty("access_token").GetString()??throw new InvalidOperationException("Missing Microsoft access token."));
            if(tokenRoot.TryGetProperty("scope",out var actualScope)&&actualScope.ValueKind==JsonValueKind.String)grantedAtSend=actualScope.GetString();
            if(tokenRoot.TryGetProperty("refresh_token",out var newRefresh)&&newRefresh.ValueKind==JsonValueKind.String)rotatedRefresh=newRefresh.GetString();}
        catch(HttpRequestException)
        {return new SendResult("NOT SENT (OFFLINE)","Could not reach Microsoft during authorization refresh. No send request was attempted; check the internet connection.",null);}
        catch(TaskCanceledException)
        {return new SendResult("NOT SENT (OFFLINE)","Microsoft authorization refresh timed out before submission. No message was attempted.",null);}
        catch(InvalidOperationException)
        {return new SendResult("AUTH FAILED","Microsoft authorization refresh failed; review the Microsoft connection under Settings. No send attempted.",null);}
        // Microsoft rotates refresh tokens, so the newest one replaces the stored one.
        if(!string.IsNullOrWhiteSpace(rotatedRefresh)) CollectionsEmailCredentialService.SaveMicrosoftRefreshToken(sender, rotatedRefresh);
        // A refresh response without a scope is not taken as permission; no send is attempted.
        if(string.IsNullOrWhiteSpace(grantedAtSend)) return new SendResult("SCOPE UNVERIFIED",ScopeUnverifiedText,null);
        if(!GrantedSend(grantedAtSend)) return new SendResult("PERMISSION MISSING",PermissionMissingText,null);
        AccountIdentity identity;
        try{identity=await AccountIdentityAsync(access);}
        catch(HttpRequestException){return new SendResult("NOT SENT (OFFLINE)","Could not verify Microsoft account identity before submission. No message was attempted.",null);}
        catch(TaskCanceledException){return new SendResult("NOT SENT (OFFLINE)","Microsoft identity verification timed out before submission. No message was attempted.",null);}
        catch(InvalidOperationException){return new SendResult("AUTH FAILED","Microsoft account identity could not be verified; review the Microsoft connection under Settings. No send attempted.",null);}
        // The identity is checked again on every send, so a token for a different account never
        // sends as this sender.
        if(!IdentityMatches(identity,sender)) return new SendResult("ACCOUNT MISMATCH","Connected account does not match Collections sender. No send attempted.",null);
        var json = BuildSendMailJson(recipient,subject,body,Path.GetFileName(pdfPath),await File.ReadAllBytesAsync(pdfPath));
        var clientRequestId = Guid.NewGuid().ToString("D");
        using var req = new HttpRequestMessage(HttpMethod.Post,"https://graph.microsoft.com/v1.0/me/sendMail"); req.Headers.Authorization = new AuthenticationHeaderValue("Bearer",access); req.Headers.Add("client-request-id",clientRequestId); req.Content=new StringContent(json,Encoding.UTF8,"application/json");
        try {
            using var response = await Http.SendAsync(req);
            // Only this request can have reached Microsoft, so any doubt from here on is UNKNOWN
            // rather than NOT SENT.
            if(!response.IsSuccessStatusCode){int httpStatus=(int)response.StatusCode;var (status,detail)=ClassifyGraphFailure(httpStatus, await response.Content.ReadAsStringAsync());return new SendResult(status,detail,null);}
            var requestId=response.Headers.TryGetValues("request-id",out var values)?values.FirstOrDefault():null;
            return new SendResult("SUBMITTED","Accepted by Microsoft Graph; inbox delivery is not guaranteed.",SafeRequestId(requestId)??clientRequestId);
        }
        catch(Exception ex) when(ex is HttpRequestException or TaskCanceledException){return new SendResult("UNKNOWN","Connection ended during submission. Check Sent Items before retrying; duplicate risk.",null);}
    }
    /// <summary>
    /// The scope list is split on spaces and matched whole, ignoring case as Microsoft does; the
    /// short form Mail.Send and the full Graph URL both count.
    /// </summary>
    internal static bool GrantedSend(string? scopes) => (scopes ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(s => string.Equals(s, SendScopeUrl, StringComparison.OrdinalIgnoreCase) || string.Equals(s, "Mail.Send", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Only short tokens of ASCII letters, digits and underscores may appear in user-facing text;
    /// anything else becomes null.
    /// </summary>
    private static string? SafeToken(string? value)=>value is{Length:>=2 and <=64}&&value.All(c=>char.IsAsciiLetterOrDigit(c)||c=='_')?value:null;
    private static string? SafeRequestId(string? value)=>Guid.TryParse(value,out var id)?id.ToString("D"):null;
    internal static (string Status, string Detail) ClassifyGraphFailure(int status, string? body)
    {
        string? code=null;
        try{using var d=JsonDocument.Parse(body??"");var r=d.RootElement;if(r.ValueKind==JsonValueKind.Object&&r.TryGetProperty("error",out var e)&&e.ValueKind==JsonValueKind.Object&&e.TryGetProperty("code",out var c)&&c.ValueKind==JsonValueKind.String)code=SafeToken(c.GetString());}catch(JsonException){}
        var lower=(code??"").ToLowerInvariant();
        // Server errors and timeouts come first because the message may still have been accepted,
        // and retrying could send it twice.
        if(status>=500||status==408)return("UNKNOWN",$"Microsoft Graph returned HTTP {status} during submission. Check Sent Items before retrying; duplicate risk.");
        if(status==403&&lower is "erroraccessdenied" or "accessdenied" or "authorization_requestdenied")return("PERMISSION MISSING",PermissionMissingText);
        if(lower is "mailboxnotenabledforrestapi" or "mailboxnotfound" or "resourcenotfound" or "errorinvalidlicense")return("SETUP REQUIRED","This Microsoft account has no Exchange Online mailbox that Microsoft Graph can send from. No message was sent.");
        if(status==429||lower is "applicationthrottled" or "errorexceededmessagelimit" or "toomanyrequests" or "errorquotaexceeded")return("RATE LIMITED","Microsoft's sending limit was reached. Wait, then check Sent Items before retrying.");
        if(status==401)return("AUTH FAILED","Microsoft Graph authorization was refused; reconnect under Settings. No message was sent.");
        var suffix=code==null?"":"; "+code;
        return("REJECTED",$"Microsoft Graph rejected the message (HTTP {status}{suffix}). Review Sent Items before retrying.");
    }
    /// <summary>
    /// Graph sendMail body: a plain-text message to the single recipient with the PDF as a file
    /// attachment, saved to the sender's Sent Items. CR and LF are removed from the subject, and the
    /// file name is cut to printable ASCII without quotes or backslashes, falling back to
    /// Statement.pdf.
    /// </summary>
    internal static string BuildSendMailJson(string recipient,string subject,string body,string filename,byte[] pdf)
    {
        if(!CustomerStatementService.ValidRecipient(recipient))throw new ArgumentException("Invalid email address.");
        var safeName=string.Concat(Path.GetFileName(filename).Where(c=>c>=32&&c<127&&c!='"'&&c!='\\')); if(string.IsNullOrEmpty(safeName))safeName="Statement.pdf";
        var attachment=new Dictionary<string,object>{["@odata.type"]="#microsoft.graph.fileAttachment",["name"]=safeName,["contentType"]="application/pdf",["contentBytes"]=Convert.ToBase64String(pdf)};
        var message=new Dictionary<string,object>{["subject"]=subject.Replace('\r',' ').Replace('\n',' '),["body"]=new Dictionary<string,object>{["contentType"]="Text",["content"]=body},["toRecipients"]=new object[]{new Dictionary<string,object>{["emailAddress"]=new Dictionary<string,object>{["address"]=recipient}}},["attachments"]=new object[]{attachment}};
        return JsonSerializer.Serialize(new Dictionary<string,object>{["message"]=message,["saveToSentItems"]=true});
    }
    /// <summary>
    /// Base64url without padding, as used by PKCE.
    /// </summary>
    private static string Base64Url(byte[] data)=>Convert.ToBase64String(data).TrimEnd('=').Replace('+','-').Replace('/','_');
    private static string Form(IDictionary<string,string> data)=>string.Join("&",data.Select(kv=>Uri.EscapeDataString(kv.Key)+"="+Uri.EscapeDataString(kv.Value)));
}
