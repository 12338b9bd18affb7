namespace WELBETOR.UniversalInstaller.Core.Services;

using WELBETOR.UniversalInstaller.Core.Models;

/// <summary>Removes an older install that a component supersedes.</summary>
public interface ILegacyInstallRemover
{
    Task<LegacyRemovalResult> RemoveAsync(Component component, LegacyInstall entry);
}

/// <summary>
/// What a removal found and did. Nothing found is not an error; found but not removed is, and
/// Error says why.
/// </summary>
public sealed class LegacyRemovalResult
{
    public bool FoundLegacyInstall { get; init; }

    public bool Removed { get; init; }

    /// <summary>The removed product's own name, when it reports one.</summary>
    public string? Description { get; init; }

    public string? Error { get; init; }
}

/// <summary>The remover off Windows, where no earlier install can be found.</summary>
public sealed class NullLegacyInstallRemover : ILegacyInstallRemover
{
    public Task<LegacyRemovalResult> RemoveAsync(Component component, LegacyInstall entry)
        => Task.FromResult(new LegacyRemovalResult { FoundLegacyInstall = false });
}
