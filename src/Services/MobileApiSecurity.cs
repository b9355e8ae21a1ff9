/*
 * Declares two immutable records: one pairs a permission area key with its display name, the other
 * describes a mobile permission and whether it is a mutation.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace IxvoLor.App.Services;

public sealed record PermissionAreaDefinition(string Key, string DisplayName);

public sealed record MobilePermissionDefinition(string Code, string DisplayName, string Description, bool IsMutation);
