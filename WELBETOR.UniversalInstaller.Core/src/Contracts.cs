namespace WELBETOR.UniversalInstaller.Core.Services;

using WELBETOR.UniversalInstaller.Core.Models;

/// <summary>Where the accepted EULA's hash is kept between runs.</summary>
public interface IEulaAcceptanceStore
{
    /// <summary>Null when nothing was ever accepted.</summary>
    string? ReadAcceptedHash();

    void RecordAccepted(string hash, DateTimeOffset acceptedUtc, string language);
}

/// <summary>Loads and verifies a catalog from a path or URL.</summary>
public interface ICatalogLoader
{
    Task<Catalog> LoadAsync(string source, CancellationToken cancellationToken = default);
}

/// <summary>Checks a detached signature over the catalog's exact bytes.</summary>
public interface ISignatureVerifier
{
    bool Verify(byte[] data, byte[] signature);
}

/// <summary>Brings a payload into the local cache with its hash checked.</summary>
public interface IDownloadManager
{
    /// <returns>The local path of the verified payload.</returns>
    Task<string> EnsurePayloadAsync(string payloadUrl, string sha256, long expectedSize,
        IProgress<double>? progress, CancellationToken cancellationToken = default);
}

/// <summary>Reads a component's installed state through its installed-check probe.</summary>
public interface IInstalledStateDetector
{
    Task<InstalledState> DetectAsync(Component component, CancellationToken cancellationToken = default);
}

/// <summary>
/// A component's state on this machine. A version with IsInstalled false is an older install that
/// the window offers as an update.
/// </summary>
public sealed class InstalledState
{
    public bool IsInstalled { get; init; }

    public string? Version { get; init; }
}

/// <summary>The action a component card or the footer offers.</summary>
public enum ComponentCardAction
{
    Install,
    Update,
    AlreadyInstalled,
    Installing,
}

/// <summary>Which summary line the picker shows.</summary>
public enum PickerSummary
{
    None,
    Selected,
    AllCurrent,
}
