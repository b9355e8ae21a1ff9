using System;
using System.Windows;

namespace IxvoLor.App.Services;

/// <summary>
/// Separates posted accounting truth from optional follow-up work.
/// Anything after the database transaction commits (sync, job analytics,
/// calendar, audit, re-rate, UI refresh) must not be reported as a failed save
/// or support must remove a duplicate row.
/// </summary>
public static class PostCommitSafetyService
{
    /// <summary>
    /// Only code that runs after the commit belongs in followUp; failures inside it are never to be
    /// treated as a failed save.
    /// </summary>
    public static void Run(string operation, Action followUp)
    {
        try
        {
            followUp();
        }
        catch (PostCommitFollowUpException)
        {
            // Rethrows as-is so a follow-up already wrapped by an inner Run is not wrapped twice,
            // which would bury its message.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure is wrapped so callers can tell a committed save from a failed one;
            // the operation name and cause travel with it.
            throw new PostCommitFollowUpException(operation, ex);
        }
    }

    /// <summary>
    /// True when the failure happened after a committed post/delete.
    /// Callers must not roll back, restore bills, or tell the user the transaction failed.
    /// </summary>
    public static bool IsCommittedFollowUpFailure(Exception ex) => ex is PostCommitFollowUpException;

    public static string UserMessage(Exception ex) =>
        ex is PostCommitFollowUpException outer ? outer.Message : ex.Message;

    /// <summary>
    /// Shows an accurate warning when accounting saved but a follow-up folded into
    /// the same catch failed; otherwise falls back to the normal error message.
    /// </summary>
    public static void Show(Exception ex, string normalTitle, MessageBoxImage normalIcon = MessageBoxImage.Error)
    {
        // A wrapped failure gets a warning icon and fixed title, since the accounting data was
        // saved.
        if (ex is PostCommitFollowUpException outer)
        {
            MessageBox.Show(outer.Message, "Transaction Posted — Follow-up Problem", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        MessageBox.Show(ex.Message, normalTitle, MessageBoxButton.OK, normalIcon);
    }
}
