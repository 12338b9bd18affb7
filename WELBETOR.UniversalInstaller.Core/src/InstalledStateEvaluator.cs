namespace WELBETOR.UniversalInstaller.Core.Services;

using WELBETOR.UniversalInstaller.Core.Models;

/// <summary>
/// Turns what a probe found into an <see cref="InstalledState"/>, with one rule for MSI, registry
/// and file probes, so the platform code only gathers facts.
/// </summary>
public static class InstalledStateEvaluator
{
    /// <param name="product">Null when no product was found.</param>
    public static InstalledState EvaluateMsi(InstalledCheck check, MsiProductInfo? product)
        => Evaluate(check, product is not null, product?.Version);

    /// <param name="value">The registry value, or null when neither key nor value exists.</param>
    public static InstalledState EvaluateRegistry(InstalledCheck check, string? value)
        => Evaluate(check, value is not null, value);

    /// <param name="expandedPath">The probed path after expansion; the rule needs only whether it exists.</param>
    public static InstalledState EvaluateFile(InstalledCheck check, bool exists, string? version, string expandedPath)
        => Evaluate(check, exists, version);

    /// <summary>
    /// A present install below MinVersion is not installed but keeps its version, so the window
    /// offers it as an update. A version that does not parse never counts as lower.
    /// </summary>
    private static InstalledState Evaluate(InstalledCheck check, bool present, string? version)
    {
        if (!present)
        {
            return new InstalledState { IsInstalled = false };
        }

        var belowMinimum = !string.IsNullOrWhiteSpace(check.MinVersion)
                           && Version.TryParse(version, out var found)
                           && Version.TryParse(check.MinVersion, out var minimum)
                           && found < minimum;
        return new InstalledState { IsInstalled = !belowMinimum, Version = version };
    }
}
