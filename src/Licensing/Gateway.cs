/*
 * Defines the JSON replies that System.Text.Json reads into typed objects: a user-product reply
 * that may carry an owner entitlement, and a health reply that may carry a signed request. Each
 * property is bound to an explicit camelCase name by JsonPropertyName, so renaming a C# property
 * leaves the wire format unchanged.
 */
using System.Text.Json.Serialization;
using Talnozo.Licensing.Cloud;
namespace Talnozo.Licensing;
/// <summary>
/// A record, so two replies with equal property values compare equal; Entitlement stays null when
/// the JSON has no "entitlement" object.
/// </summary>
public sealed record UserProductResponse
{
    [JsonPropertyName("ok")] public bool Ok { get; init; }
    [JsonPropertyName("entitlement")] public OwnerEntitlementResponse? Entitlement { get; init; }
    /// <summary>
    /// String properties start as "", so a field absent from the JSON reads as empty rather than
    /// null.
    /// </summary>
    [JsonPropertyName("entitlementReference")] public string EntitlementReference { get; init; } = "";
    [JsonPropertyName("status")] public string Status { get; init; } = "";
    [JsonPropertyName("result")] public string Result { get; init; } = "";
    [JsonPropertyName("reason")] public string Reason { get; init; } = "";
}
/// <summary>
/// A class rather than a record, so instances compare by reference.
/// </summary>
public sealed class OwnerEntitlementResponse
{
    [JsonPropertyName("status")] public string Status { get; init; } = "";
    /// <summary>
    /// Timestamps are kept as raw strings and never parsed here; they are null when the field is
    /// absent.
    /// </summary>
    [JsonPropertyName("effectiveTrialUntil")] public string? EffectiveTrialUntil { get; init; }
    [JsonPropertyName("trialExpiresAt")] public string? TrialExpiresAt { get; init; }
    /// <summary>
    /// Declared uint, so a negative number in the JSON makes System.Text.Json throw during
    /// deserialization instead of yielding a value.
    /// </summary>
    [JsonPropertyName("seatLimit")] public uint SeatLimit { get; init; }
    [JsonPropertyName("activeSeatCount")] public uint ActiveSeatCount { get; init; }
    [JsonPropertyName("latestGeneration")] public long LatestGeneration { get; init; }
    [JsonPropertyName("currentPaid")] public bool CurrentPaid { get; init; }
    [JsonPropertyName("currentTrial")] public bool CurrentTrial { get; init; }
    [JsonPropertyName("disabled")] public bool Disabled { get; init; }
    [JsonPropertyName("effectiveLicenseEnd")] public string? EffectiveLicenseEnd { get; init; }
    [JsonPropertyName("paidTrialCompatibilityEnd")] public string? PaidTrialCompatibilityEnd { get; init; }
    [JsonPropertyName("effectiveEnd")] public string? EffectiveEnd { get; init; }
    /// <summary>
    /// Unlike the nullable end dates above, an absent updatedAt becomes "".
    /// </summary>
    [JsonPropertyName("updatedAt")] public string UpdatedAt { get; init; } = "";
}
/// <summary>
/// Another reply record with value equality; Ok, Result and Reason repeat the field names used by
/// UserProductResponse.
/// </summary>
public sealed record CloudGatewayHealth
{
    [JsonPropertyName("ok")] public bool Ok { get; init; }
    [JsonPropertyName("owner")] public string Owner { get; init; } = "";
    [JsonPropertyName("service")] public string Service { get; init; } = "";
    [JsonPropertyName("product")] public string Product { get; init; } = "";
    [JsonPropertyName("version")] public string Version { get; init; } = "";
    [JsonPropertyName("minimumClientVersion")] public string MinimumClientVersion { get; init; } = "";
    [JsonPropertyName("provider")] public string Provider { get; init; } = "";
    [JsonPropertyName("providerCredentialAvailable")] public bool ProviderCredentialAvailable { get; init; }
    [JsonPropertyName("providerResult")] public string ProviderResult { get; init; } = "";
    [JsonPropertyName("providerReason")] public string ProviderReason { get; init; } = "";
    [JsonPropertyName("clientSignatureRequired")] public bool ClientSignatureRequired { get; init; }
    [JsonPropertyName("clientSignatureVerifier")]
    public string ClientSignatureVerifier { get; init; } = "";

    [JsonPropertyName("clientPublicKeyFingerprint")]
    public string ClientPublicKeyFingerprint { get; init; } = "";

    [JsonPropertyName("kid")] public string Kid { get; init; } = "";
    [JsonPropertyName("result")] public string Result { get; init; } = "";
    [JsonPropertyName("reason")] public string Reason { get; init; } = "";
    /// <summary>
    /// Null unless the reply includes a "request" object.
    /// </summary>
    [JsonPropertyName("request")] public SignedRequestResponse? Request { get; init; }
}
