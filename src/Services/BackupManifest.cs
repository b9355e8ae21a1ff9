/*
 * Plain data shapes for a backup manifest: header fields recording when, where and by whom a
 * backup was made and which components it includes, plus one entry per stored file with its path,
 * byte length and SHA-256 text.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using IxvoLor.App.Data;

namespace IxvoLor.App.Services;

public sealed class BackupManifestEntry
{
    public string Path { get; set; } = "";
    public long Length { get; set; }
    public string Sha256 { get; set; } = "";
}

public sealed class BackupManifest
{
    /// <summary>
    /// No initializer is set, so this defaults to 0, while Product defaults to IxvoLor.
    /// </summary>
    public int FormatVersion { get; set; }
    public string Product { get; set; } = "IxvoLor";
    public string AppVersion { get; set; } = "";
    public string SchemaVersion { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public string Company { get; set; } = "";
    public string Computer { get; set; } = "";
    public string WindowsUser { get; set; } = "";
    public List<string> Components { get; set; } = new();
    public List<BackupManifestEntry> Entries { get; set; } = new();
}
