/*
 * Ties EULA acceptance to the exact text by comparing the document's hash with the hash last
 * recorded in a store, and records new acceptances with time and language; the in-memory store
 * keeps only the latest acceptance.
 */
using System;

namespace WELBETOR.UniversalInstaller.Core.Services;

public sealed class InMemoryEulaAcceptanceStore : IEulaAcceptanceStore
{
    public string? AcceptedHash { get; private set; }

    public DateTimeOffset? AcceptedUtc { get; private set; }

    public string? AcceptedLanguage { get; private set; }

    public string? ReadAcceptedHash() => AcceptedHash;

    public void RecordAccepted(string hash, DateTimeOffset acceptedUtc, string language)
    {
        AcceptedHash = hash;
        AcceptedUtc = acceptedUtc;
        AcceptedLanguage = language;
    }
}

/// <summary>Decides whether the EULA must be accepted before installing and records the acceptance.</summary>
public static class EulaAcceptance
{
    public static bool IsAccepted(EulaDocument document, IEulaAcceptanceStore store)
    {
        var accepted = store.ReadAcceptedHash();
        // Comparison ignores case; a null or blank stored hash means not accepted, and any change
        // to the text changes the hash, so acceptance is needed again.
        return !string.IsNullOrWhiteSpace(accepted)
               && accepted.Equals(document.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// When the core application is already installed, no prompt is needed, whatever is stored.
    /// </summary>
    public static bool IsRequired(EulaDocument document, IEulaAcceptanceStore store, bool coreApplicationInstalled)
        => !coreApplicationInstalled && !IsAccepted(document, store);

    /// <summary>
    /// Uses the current UTC time when no time is given.
    /// </summary>
    public static void Record(EulaDocument document, IEulaAcceptanceStore store, DateTimeOffset? acceptedUtc = null)
        => store.RecordAccepted(document.Sha256, acceptedUtc ?? DateTimeOffset.UtcNow, document.Language);
}
