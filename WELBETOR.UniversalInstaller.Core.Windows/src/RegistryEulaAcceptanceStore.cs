/*
 * Persists and reads back EULA acceptance under a per-user (HKCU) registry key, and on non-Windows
 * hosts reads return null and writes do nothing. RecordAccepted creates the key if needed and
 * writes three string values. ReadAcceptedHash returns only the hash, or null when the key or
 * value is absent or is not a string.
 */
using System;
using WELBETOR.UniversalInstaller.Core.Services;
using Microsoft.Win32;

namespace WELBETOR.UniversalInstaller.Core.Windows.Services;

/// <summary>
/// Windows-side <see cref="IEulaAcceptanceStore"/>: keeps the accepted EULA hash, the
/// acceptance time and the language under a per-user registry key.
/// </summary>
public sealed class RegistryEulaAcceptanceStore : IEulaAcceptanceStore
{
    internal const string KeyPath = @"SOFTWARE\WELBETOR\Universal Installer";
    internal const string HashValueName = "EulaAcceptedHash";
    internal const string AcceptedUtcValueName = "EulaAcceptedUtc";
    internal const string LanguageValueName = "EulaAcceptedLanguage";

    public string? ReadAcceptedHash()
    {
        if (!OperatingSystem.IsWindows()) return null;
        using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
        return key?.GetValue(HashValueName) as string;
    }

    public void RecordAccepted(string hash, DateTimeOffset acceptedUtc, string language)
    {
        if (!OperatingSystem.IsWindows()) return;
        // CreateSubKey opens the key if it exists or creates it; a null result becomes an
        // exception rather than a silent skip.
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath)
                        ?? throw new InvalidOperationException($"Could not create HKCU\\{KeyPath}.");
        key.SetValue(HashValueName, hash, RegistryValueKind.String);
        // The time is shifted to UTC and written in round-trip "O" format, so an input offset of
        // +02:00 is moved back two hours and stored with a +00:00 suffix.
        key.SetValue(AcceptedUtcValueName, acceptedUtc.ToUniversalTime().ToString("O"), RegistryValueKind.String);
        key.SetValue(LanguageValueName, language, RegistryValueKind.String);
    }
}
