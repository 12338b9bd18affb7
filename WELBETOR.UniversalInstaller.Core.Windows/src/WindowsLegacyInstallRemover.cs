/*
 * Removes older installs that a component replaces. RemoveAsync picks a path from the entry's
 * type, ignoring case. An upgrade code or product code becomes a list of installed MSI products,
 * and each is uninstalled in turn with msiexec. A registry entry is looked up under the same keys
 * that detection uses, and its own uninstall command is run through cmd. Every command goes
 * through RunAsync, which logs it and turns a failed run into an error string. The three result
 * shapes are: nothing found, found but failed, and found and removed.
 */
using System.Diagnostics;
using WELBETOR.UniversalInstaller.Core.Models;
using WELBETOR.UniversalInstaller.Core.Services;
using WELBETOR.UniversalInstaller.Core.Windows.Native;

namespace WELBETOR.UniversalInstaller.Core.Windows.Services;

/// <summary>
/// Removes installs that a component supersedes: MSI products by upgrade or product code, and
/// registry uninstall entries by their own uninstall command. Off Windows it finds nothing.
/// </summary>
public sealed class WindowsLegacyInstallRemover(Action<string> log) : ILegacyInstallRemover
{
    private readonly Action<string> _log = log;

    public Task<LegacyRemovalResult> RemoveAsync(Component component, LegacyInstall entry)
    {
        // Returning NotFound rather than failing lets callers treat a non-Windows run as having
        // nothing to remove.
        if (!OperatingSystem.IsWindows())
            return Task.FromResult(NotFound());

        switch (entry.Type.ToLowerInvariant())
        {
            case "upgradecode":
                // An upgrade code can match several installed products, or none. An empty list
                // reaches RemoveMsiAsync and becomes NotFound there.
                return RemoveMsiAsync(component, entry, MsiInterop.EnumerateRelatedProducts(entry.Value));
            case "productcode":
                return RemoveMsiAsync(component, entry,
                    MsiInterop.IsProductInstalled(entry.Value) ? new[] { entry.Value } : Array.Empty<string>());
            case "registry":
                return RemoveRegistryEntryAsync(component, entry);
            default:
                _log($"Legacy removal: unknown type '{entry.Type}' for '{component.Id}' - nothing to remove.");
                return Task.FromResult(NotFound());
        }
    }

    private async Task<LegacyRemovalResult> RemoveMsiAsync(Component component, LegacyInstall entry,
        IReadOnlyList<string> productCodes)
    {
        // FoundLegacyInstall is false here, so the caller does not report a removal.
        if (productCodes.Count == 0) return NotFound();

        var names = new List<string>();
        foreach (var productCode in productCodes)
        {
            var name = MsiInterop.GetProductInfo(productCode, "ProductName");
            // Blank names are skipped and duplicates are kept once. If no product has a name,
            // Describe falls back to the catalog's display name.
            if (!string.IsNullOrWhiteSpace(name) && !names.Contains(name)) names.Add(name);

            // /qn runs with no UI and /norestart suppresses any reboot. The first failure returns
            // at once, and products already removed stay removed. The description lists the names
            // gathered so far, including the product that failed.
            var failure = await RunAsync(component, new ProcessStartInfo("msiexec", $"/x {productCode} /qn /norestart"));
            if (failure is not null) return Failed(Describe(names, entry), failure);
        }

        return new LegacyRemovalResult { FoundLegacyInstall = true, Removed = true, Description = Describe(names, entry) };
    }

    private async Task<LegacyRemovalResult> RemoveRegistryEntryAsync(Component component, LegacyInstall entry)
    {
        // The same hive and WOW6432Node candidates as detection, so what is detected is what is
        // removed.
        var probe = new InstalledCheck { Root = entry.Root, Key = entry.Key };
        // Only the first candidate key that opens is used: the loop returns after it whether the
        // uninstall succeeds or fails.
        foreach (var (hive, subKey) in WindowsInstalledStateDetector.RegistryCandidates(probe))
        {
            using var key = hive.OpenSubKey(subKey);
            if (key is null) continue;

            var name = key.GetValue("DisplayName") as string;
            var description = string.IsNullOrWhiteSpace(name) ? entry.DisplayName : name;
            var command = key.GetValue("QuietUninstallString") as string;
            // The quiet command is preferred, and the plain uninstall string is used only when the
            // quiet one is missing or blank.
            if (string.IsNullOrWhiteSpace(command)) command = key.GetValue("UninstallString") as string;
            if (string.IsNullOrWhiteSpace(command))
                return Failed(description, $"'{subKey}' has no uninstall command.");

            // The uninstall string is a whole command line with its own quoting, so cmd parses it.
            var failure = await RunAsync(component, new ProcessStartInfo("cmd.exe", $"/d /s /c \"{command}\""));
            return failure is null
                ? new LegacyRemovalResult { FoundLegacyInstall = true, Removed = true, Description = description }
                : Failed(description, failure);
        }

        // Reached only when none of the candidate keys exists.
        return NotFound();
    }

    /// <returns>Null when the uninstall succeeded, else why it failed.</returns>
    private async Task<string?> RunAsync(Component component, ProcessStartInfo startInfo)
    {
        _log($"Legacy removal for '{component.Id}': {startInfo.FileName} {startInfo.Arguments}");
        var result = await ExecutionEngine.RunAsync(startInfo);
        // TrimEnd drops the trailing space when Error is empty. For example, exit code 1603 with
        // no error text gives "exit code 1603:".
        return result.Success ? null : $"exit code {result.ExitCode}: {result.Error}".TrimEnd();
    }

    /// <summary>
    /// Two names "A" and "B" give "A, B".
    /// </summary>
    private static string Describe(List<string> names, LegacyInstall entry) =>
        names.Count > 0 ? string.Join(", ", names) : entry.DisplayName;

    private static LegacyRemovalResult NotFound() => new() { FoundLegacyInstall = false };

    private static LegacyRemovalResult Failed(string description, string error) =>
        new() { FoundLegacyInstall = true, Removed = false, Description = description, Error = error };
}
