/*
 * Builds a Classic Outlook draft through COM late binding. It checks the sender and the request,
 * then starts Outlook by ProgID and finds the profile account whose SMTP address matches the
 * configured sender. It adds a mail item with the PDF attached to that account's Drafts folder,
 * saves it, and reads the saved fields back to confirm them. Only then does it show the draft for
 * the user to send. COM failures are rethrown as InvalidOperationException, and an unregistered
 * ProgID yields NotInstalled instead.
 */
using System;
using System.Runtime.InteropServices;

namespace IxvoLor.App.Services;

/// <summary>
/// User-approved Windows COM automation for an installed classic Outlook profile.
/// It intentionally creates and displays a human-reviewed draft/message with the requested PDF attached;
/// the final Send button remains owned by Outlook and is never clicked by this service.
/// </summary>
public static class ClassicOutlookDraftService
{
    internal static string RequirePreferredAccount(string preferred)
    {
        string trimmed = (preferred ?? string.Empty).Trim();
        if (!CustomerStatementService.ValidRecipient(trimmed) || trimmed.IndexOfAny(['\r', '\n', ';', ',']) >= 0)
        {
            throw new InvalidOperationException("Set a valid Collections / A/R sender in Company Email Settings before opening a Classic Outlook draft.");
        }
        return trimmed;
    }

    /// <summary>
    /// NotInstalled is returned only when the Outlook ProgID is not registered; every other failure
    /// throws.
    /// </summary>
    public enum DraftOutcome
    {
        SavedAndDisplayed,
        NotInstalled
    }

    public static DraftOutcome Prepare(string preferredSender, string recipient, string subject, string body, string pdfPath)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Classic Outlook draft creation requires Windows.");
        }

        // Both validations run before Outlook is started, so bad input never launches Outlook.
        string requestedSender = RequirePreferredAccount(preferredSender);
        DefaultWindowsEmailService.ValidateRequest(recipient, pdfPath);

        // A null result means no Outlook COM server is registered on this machine.
        Type? application = Type.GetTypeFromProgID("Outlook.Application");
        if (application is null)
        {
            return DraftOutcome.NotInstalled;
        }

        object outlook;
        try
        {
            outlook = Activator.CreateInstance(application)
                ?? throw new InvalidOperationException("Classic Outlook could not be started.");
        }
        catch (COMException ex)
        {
            throw new InvalidOperationException("Classic Outlook could not be opened. No IxvoLor email was sent. Check Outlook and retry only after verifying Drafts/Sent Items.", ex);
        }

        try
        {
            dynamic app = outlook;
            dynamic session = app.Session;
            dynamic accounts = session.Accounts;
            dynamic? account = null;
            // Outlook collections are 1-based, so the loop runs from 1 through Count inclusive.
            // The first account whose trimmed SMTP address matches case-insensitively wins.
            for (int index = 1; index <= accounts.Count; index++)
            {
                dynamic candidate = accounts[index];
                if (string.Equals(((string?)candidate.SmtpAddress ?? string.Empty).Trim(), requestedSender, StringComparison.OrdinalIgnoreCase))
                {
                    account = candidate;
                    break;
                }
            }
            if (account is null)
            {
                throw new InvalidOperationException("Classic Outlook does not have the configured Collections account (" + requestedSender + "). Add it to Outlook or select an authorized account in Company Settings. No draft was created.");
            }

            // Taking Drafts from the account's delivery store, rather than from the session
            // default, keeps the draft in the chosen account's mailbox.
            const int olFolderDrafts = 16;
            dynamic drafts = account.DeliveryStore.GetDefaultFolder(olFolderDrafts);
            if (drafts is null)
            {
                throw new InvalidOperationException("Outlook could not access the selected account's Drafts folder. No draft was prepared.");
            }
            dynamic mail = drafts.Items.Add("IPM.Note");
            mail.SendUsingAccount = account;
            mail.To = recipient.Trim();
            mail.Subject = subject ?? string.Empty;
            mail.Body = body ?? string.Empty;
            mail.Attachments.Add(System.IO.Path.GetFullPath(pdfPath));

            // Save before display. Drafts means mailbox semantics; Sent Items is never implied.
            mail.Save();
            // These values are read back after Save. A blank EntryID, any attachment count other
            // than one, or a changed recipient or sending address throws before Display.
            string entryId = (string?)mail.EntryID ?? string.Empty;
            int attachmentCount = (int)mail.Attachments.Count;
            string actualTo = (string?)mail.To ?? string.Empty;
            dynamic? sendingAccount = mail.SendUsingAccount;
            string actualSender = sendingAccount is null ? string.Empty : (string?)sendingAccount.SmtpAddress ?? string.Empty;
            if (string.IsNullOrWhiteSpace(entryId) || attachmentCount != 1 || !string.Equals(actualTo.Trim(), recipient.Trim(), StringComparison.OrdinalIgnoreCase)
                || !string.Equals(actualSender.Trim(), requestedSender, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Outlook did not confirm a saved draft, the expected recipient, its PDF, and the selected sending account. Check Drafts before retrying; nothing was sent by IxvoLor.");
            }

            // Visible review step. The user may edit, validate, and send; IxvoLor does not submit it.
            mail.Display(false);
            return DraftOutcome.SavedAndDisplayed;
        }
        catch (COMException ex)
        {
            // A COM failure at any step after Items.Add may leave a partially built draft behind.
            throw new InvalidOperationException("Classic Outlook draft creation failed. A partial draft may exist; check the selected account's Drafts and Sent Items before retrying. IxvoLor did not send this email.", ex);
        }
    }
}
