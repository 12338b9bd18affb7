namespace WELBETOR.UniversalInstaller.Core.Models;

/// <summary>One installable product of the catalog and how to download, install and detect it.</summary>
public sealed class Component
{
    /// <summary>
    /// The core application's id; once it is installed the EULA is not asked again.
    /// </summary>
    public const string CoreApplicationId = "Core3D";

    private IReadOnlyList<LegacyInstall> _replaces = [];

    public string Id { get; set; } = "";

    public string DisplayName { get; set; } = "";

    public string Description { get; set; } = "";

    public string Version { get; set; } = "";

    /// <summary>"msi" or "exe"; picks the executor that runs the payload.</summary>
    public string Type { get; set; } = "";

    public bool Required { get; set; }

    /// <summary>Payload size in bytes.</summary>
    public long Size { get; set; }

    /// <summary>An absolute URL, or a path relative to the catalog's BaseUrl.</summary>
    public string Payload { get; set; } = "";

    public string Sha256 { get; set; } = "";

    /// <summary>Null when the catalog gives no probe; the component then never counts as installed.</summary>
    public InstalledCheck? InstalledCheck { get; set; }

    /// <summary>
    /// Earlier installs this component supersedes. A catalog's explicit null still yields an empty
    /// list, so callers can iterate without checks.
    /// </summary>
    public IReadOnlyList<LegacyInstall> Replaces
    {
        get => _replaces;
        set => _replaces = value ?? [];
    }

    /// <summary>Ids of the components this one needs installed first.</summary>
    public IReadOnlyList<string> Dependencies { get; set; } = [];

    /// <summary>The installer's switches, appended to its command line.</summary>
    public string Arguments { get; set; } = "";

    public bool IsCoreApplication() => string.Equals(Id, CoreApplicationId, StringComparison.Ordinal);
}

/// <summary>
/// The probe that tells whether a component is installed: "upgradecode", "productcode",
/// "registry" or "file".
/// </summary>
public sealed class InstalledCheck
{
    public string Type { get; set; } = "";

    /// <summary>"HKLM" or "HKCU", for registry probes.</summary>
    public string Root { get; set; } = "";

    public string Key { get; set; } = "";

    /// <summary>The MSI code, or the registry value name (empty reads the key's default value).</summary>
    public string Value { get; set; } = "";

    /// <summary>The file probe's path; environment variables are expanded.</summary>
    public string Path { get; set; } = "";

    /// <summary>The lowest version that counts as installed; empty accepts any.</summary>
    public string MinVersion { get; set; } = "";
}

/// <summary>
/// One entry of <see cref="Component.Replaces"/>: an older install, found by "upgradecode",
/// "productcode" or "registry", that is removed before the component installs.
/// </summary>
public sealed class LegacyInstall
{
    public string Type { get; set; } = "";

    public string Root { get; set; } = "";

    public string Key { get; set; } = "";

    public string Value { get; set; } = "";

    /// <summary>Shown when the install itself reports no name.</summary>
    public string DisplayName { get; set; } = "";
}

/// <summary>What Windows Installer reports for one installed product.</summary>
public sealed record MsiProductInfo(
    string ProductCode, string? UpgradeCode, string? Version, string? ProductName, string? InstallLocation);
