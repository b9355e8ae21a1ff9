/*
 * Opens a draft email to one customer with a statement PDF in the user's Windows mail client.
 * Prepare validates the PDF and the recipient, then calls MAPISendMail with the file attached. On
 * a zero result the draft carries the attachment; on 1 the user cancelled. Any other result opens
 * a mailto link and an Explorer window with the PDF selected, so the user attaches it by hand.
 * TryMapi copies every string and struct to unmanaged memory, records each pointer and frees them
 * all afterwards.
 */
namespace IxvoLor.App.Services;

using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

/// <summary>Default-mailbox email service using MAPI direct attachment with a safe fallback.</summary>
public static class DefaultWindowsEmailService
{
    public enum DraftResult { AttachmentIncluded, ManualAttachmentRequired, Cancelled }

    /// <summary>
    /// Strings are passed as ANSI, which is why Alloc marshals them with StringToHGlobalAnsi.
    /// </summary>
    [DllImport("MAPI32.DLL", EntryPoint = "MAPISendMail", ExactSpelling = true, CharSet = CharSet.Ansi)]
    private static extern uint MapiSendMail(nint session, nint parent, ref MapiMessage message, uint flags, uint reserved);

    public static DraftResult Prepare(Window? owner, string recipient, string subject, string body, string pdfPath)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Windows email integration is required.");
        ValidateRequest(recipient, pdfPath);
        // Null subject or body becomes empty so that Alloc and the escaping in BuildMailtoUri
        // always get a string.
        subject ??= string.Empty; body ??= string.Empty;
        uint mapi = TryMapi(owner, recipient.Trim(), subject, body, Path.GetFullPath(pdfPath));
        if (mapi == 0) return DraftResult.AttachmentIncluded;
        if (mapi == 1) return DraftResult.Cancelled;

        // Results other than 0 and 1, including 26 from a missing or unloadable library, lead
        // here. A failure to start the mailto link propagates, while an Explorer failure is
        // ignored.
        Process.Start(new ProcessStartInfo(BuildMailtoUri(recipient, subject, body)) { UseShellExecute = true });
        try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + Path.GetFullPath(pdfPath) + "\"") { UseShellExecute = true }); } catch { }
        return DraftResult.ManualAttachmentRequired;
    }

    internal static void ValidateRequest(string recipient, string pdfPath)
    {
        // The file must exist and have a .pdf extension in any letter case; a missing or wrong
        // file raises the same FileNotFoundException.
        if (string.IsNullOrWhiteSpace(pdfPath) || !File.Exists(pdfPath) || !string.Equals(Path.GetExtension(pdfPath), ".pdf", StringComparison.OrdinalIgnoreCase))
            throw new FileNotFoundException("Generate the PDF before preparing an email.", pdfPath);
        if (string.IsNullOrWhiteSpace(recipient) || recipient.IndexOfAny(new[] { '\r', '\n', ';', ',' }) >= 0 || !CustomerStatementService.ValidRecipient(recipient.Trim()))
            throw new ArgumentException("A single valid customer email address is required.");
    }

    /// <summary>
    /// Every part is percent-encoded, so spaces, ampersands or line breaks in the subject or body
    /// cannot break the query string.
    /// </summary>
    internal static string BuildMailtoUri(string recipient, string subject, string body)
    {
        if (string.IsNullOrWhiteSpace(recipient) || !CustomerStatementService.ValidRecipient(recipient)) throw new ArgumentException("A single valid recipient is required.");
        // Deliberately no attachment parameter: the PDF can only be attached from the user's file explorer.
        return "mailto:" + Uri.EscapeDataString(recipient.Trim()) + "?subject=" + Uri.EscapeDataString(subject ?? "") + "&body=" + Uri.EscapeDataString(body ?? "");
    }

    private static uint TryMapi(Window? owner, string recipient, string subject, string body, string path)
    {
        // Every unmanaged pointer is recorded here. The finally block frees them in reverse order,
        // even when an exception is thrown before the send.
        var allocations = new List<nint>();
        try
        {
            // The address is prefixed with "SMTP:", while the display name is the bare address.
            var recip = new MapiRecipDesc { RecipClass = 1, Name = Alloc(recipient, allocations), Address = Alloc("SMTP:" + recipient, allocations) };
            var file = new MapiFileDesc { Position = -1, Path = Alloc(path, allocations), FileName = Alloc(Path.GetFileName(path), allocations) };
            // Recips and Files point to unmanaged copies of the structs, with counts of 1. Fields
            // left unset stay zero.
            var message = new MapiMessage { Subject = Alloc(subject, allocations), NoteText = Alloc(body, allocations), RecipCount = 1, Recips = AllocStruct(recip, allocations), FileCount = 1, Files = AllocStruct(file, allocations) };
            // Without an owner window, a zero handle is passed as the parent.
            nint parent = owner is null ? nint.Zero : new WindowInteropHelper(owner).Handle;
            // The call blocks until the user closes the dialog, and its result code is passed back
            // unchanged.
            return MapiSendMail(nint.Zero, parent, ref message, 0x9, 0); // dialogs + logon UI enabled
        }
        catch (DllNotFoundException) { return 26; }
        catch (EntryPointNotFoundException) { return 26; }
        catch (BadImageFormatException) { return 26; }
        finally { foreach (var ptr in allocations.AsEnumerable().Reverse()) Marshal.FreeHGlobal(ptr); }
    }

    private static nint Alloc(string text, List<nint> allocations) { var ptr = Marshal.StringToHGlobalAnsi(text); allocations.Add(ptr); return ptr; }
    /// <summary>
    /// StructureToPtr is given false because the memory was just allocated and holds no earlier
    /// structure to release.
    /// </summary>
    private static nint AllocStruct<T>(T value, List<nint> allocations) where T : struct { var ptr = Marshal.AllocHGlobal(Marshal.SizeOf<T>()); allocations.Add(ptr); Marshal.StructureToPtr(value, ptr, false); return ptr; }

    /// <summary>
    /// StructureToPtr copies the fields in declaration order, so reordering or retyping them
    /// changes the layout passed to the native call.
    /// </summary>
    private struct MapiFileDesc
    {
        public uint Reserved;
        public uint Flags;
        public int Position;
        public nint Path;
        public nint FileName;
        public nint FileType;
    }

    private struct MapiMessage
    {
        public uint Reserved;
        public nint Subject;
        public nint NoteText;
        public nint MessageType;
        public nint DateReceived;
        public nint ConversationID;
        public uint Flags;
        public nint Originator;
        public uint RecipCount;
        public nint Recips;
        public uint FileCount;
        public nint Files;
    }

    private struct MapiRecipDesc
    {
        public uint Reserved;
        public uint RecipClass;
        public nint Name;
        public nint Address;
        public uint EIDSize;
        public nint EntryID;
    }
}
