/*
 * Wraps an error raised after a transaction has already been committed. Its message tells the user
 * not to repeat the transaction and to verify the saved record, and the original error is kept as
 * InnerException.
 */
namespace IxvoLor.App.Services;

public sealed class PostCommitFollowUpException : Exception
{
    public string Operation { get; }

    public PostCommitFollowUpException(string operation, Exception innerException)
        : base(BuildMessage(operation, innerException), innerException)
    {
        // A blank operation becomes "The transaction", the same wording that BuildMessage puts
        // into the message.
        Operation = string.IsNullOrWhiteSpace(operation) ? "The transaction" : operation.Trim();
    }

    private static string BuildMessage(string operation, Exception innerException)
    {
        var safeOperation = string.IsNullOrWhiteSpace(operation)
            ? "The transaction"
            : operation.Trim();

        return $"{safeOperation} was committed successfully, but IxvoLor could not complete a follow-up action. " +
               $"Do not repeat or repost the transaction. Refresh the screen and verify the posted record before taking another action.\n\n" +
               $"Follow-up error: {innerException.Message}";
    }
}
