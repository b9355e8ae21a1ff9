/*
 * Immutable pair of a product code and its display name.
 */
namespace IxvoLor.App.Services;

public sealed record SquareCheckoutTarget(string ProductCode, string DisplayName);
