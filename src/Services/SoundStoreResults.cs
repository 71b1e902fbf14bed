/*
 * Two immutable records each pair a success flag and optional error message with an API key or
 * sound packs.
 */
using SelsaRa.App.Models;

namespace SelsaRa.App.Services;

public sealed record SoundStoreLoginResult(
    bool Success,
    string? ApiKey,
    string? ErrorMessage);

/// <summary>
/// CredentialRejected is false unless a caller passes it explicitly.
/// </summary>
public sealed record SoundStoreCollectionResult(
    bool Success,
    IReadOnlyList<SoundPack> Packs,
    string? ErrorMessage,
    bool CredentialRejected = false);
