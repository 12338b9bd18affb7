/*
 * Decides whether a component is installed by routing its installed-check type (upgrade code,
 * product code, registry or file) to a probe, then passing the raw findings to
 * InstalledStateEvaluator for the verdict. A missing check, an unknown type or a non-Windows host
 * yields not-installed. All work is synchronous: DetectAsync returns an already-completed task and
 * ignores the cancellation token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WELBETOR.UniversalInstaller.Core.Models;
using WELBETOR.UniversalInstaller.Core.Services;
using WELBETOR.UniversalInstaller.Core.Windows.Native;
using Microsoft.Win32;

namespace WELBETOR.UniversalInstaller.Core.Windows.Services;

/// <summary>
/// Detects whether a component is already installed on this machine
/// by interpreting the component's installed-check probe (registry / msi / file).
/// </summary>
public sealed class WindowsInstalledStateDetector : IInstalledStateDetector
{
    public Task<InstalledState> DetectAsync(Component component, CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows())
            return Task.FromResult(new InstalledState { IsInstalled = false });

        var check = component.InstalledCheck;
        if (check is null) return Task.FromResult(new InstalledState { IsInstalled = false });

        return Task.FromResult(Detect(component, check));
    }

    private static InstalledState Detect(Component component, InstalledCheck check)
    {
        // Type matching ignores case, so "UpgradeCode" and "upgradecode" both take the
        // upgrade-code path.
        switch (check.Type.ToLowerInvariant())
        {
            case "upgradecode":
                return DetectMsi(check, preferUpgradeCode: true);
            case "productcode":
                return DetectMsi(check, preferUpgradeCode: false);
            case "registry":
                return DetectRegistry(check);
            case "file":
                return DetectFile(check);
            default:
                return new InstalledState { IsInstalled = false };
        }
    }

    private static InstalledState DetectMsi(InstalledCheck check, bool preferUpgradeCode)
    {
        // An upgrade code can map to several related products, while a product code yields at most
        // itself, and only when MSI reports it installed.
        IReadOnlyList<string> productCodes = preferUpgradeCode
            ? MsiInterop.EnumerateRelatedProducts(check.Value)
            : MsiInterop.IsProductInstalled(check.Value) ? new[] { check.Value } : Array.Empty<string>();

        foreach (var productCode in productCodes)
        {
            var info = new MsiProductInfo(
                productCode,
                preferUpgradeCode ? check.Value : MsiInterop.GetProductInfo(productCode, "UpgradeCode"),
                MsiInterop.GetProductInfo(productCode, "VersionString"),
                MsiInterop.GetProductInfo(productCode, "ProductName"),
                MsiInterop.GetProductInfo(productCode, "InstallLocation"));

            var state = InstalledStateEvaluator.EvaluateMsi(check, info);
            // The first product that the evaluator marks installed or gives a version decides the
            // result, and later related products are not examined.
            if (state.IsInstalled || state.Version is not null) return state;
        }

        return new InstalledState { IsInstalled = false };
    }

    private static InstalledState DetectRegistry(InstalledCheck check)
    {
        foreach (var (hive, subKey) in RegistryCandidates(check))
        {
            using var key = hive.OpenSubKey(subKey);
            if (key is null) continue;

            // An empty value name reads the key's default value, and any value found is turned
            // into a string before evaluation.
            var value = string.IsNullOrEmpty(check.Value) ? key.GetValue(null)?.ToString() : key.GetValue(check.Value)?.ToString();
            // The first candidate key that holds the value decides the result; if none does, the
            // evaluator receives null.
            if (value is not null)
                return InstalledStateEvaluator.EvaluateRegistry(check, value);
        }

        return InstalledStateEvaluator.EvaluateRegistry(check, null);
    }

    /// <summary>
    /// Yields keys in priority order: the named hive, then the other hive, then for HKLM the
    /// 32/64-bit mirror path; any root other than HKCU counts as HKLM. Example: HKLM with
    /// SOFTWARE\Foo yields HKLM SOFTWARE\Foo, HKCU SOFTWARE\Foo, then HKLM
    /// SOFTWARE\WOW6432Node\Foo.
    /// </summary>
    internal static IEnumerable<(RegistryKey hive, string subKey)> RegistryCandidates(InstalledCheck check)
    {
        var isHkcu = check.Root.Equals("HKCU", StringComparison.OrdinalIgnoreCase);
        var primary = isHkcu ? Registry.CurrentUser : Registry.LocalMachine;
        var swapped = isHkcu ? Registry.LocalMachine : Registry.CurrentUser;

        yield return (primary, check.Key);
        yield return (swapped, check.Key);

        if (!isHkcu && check.Key.StartsWith(@"SOFTWARE\", StringComparison.OrdinalIgnoreCase))
        {
            // Slicing after "SOFTWARE" keeps the leading backslash, so the two pieces join into a
            // valid path.
            yield return (primary, @"SOFTWARE\WOW6432Node" + check.Key[@"SOFTWARE".Length..]);
        }

        if (!isHkcu && check.Key.StartsWith(@"SOFTWARE\WOW6432Node\", StringComparison.OrdinalIgnoreCase))
        {
            yield return (primary, @"SOFTWARE" + check.Key[@"SOFTWARE\WOW6432Node".Length..]);
        }
    }

    private static InstalledState DetectFile(InstalledCheck check)
    {
        // Variables such as %ProgramFiles% are expanded before the existence test, and the
        // expanded path is what the evaluator receives.
        var expanded = Environment.ExpandEnvironmentVariables(check.Path);
        var exists = File.Exists(expanded);

        string? version = null;
        if (exists)
        {
            try
            {
                // Any failure while reading the version is swallowed, so a file that exists still
                // counts as found with a null version.
                var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(expanded);
                version = info.FileVersion;
            }
            catch
            {
                // non-fatal; leave version null
            }
        }

        return InstalledStateEvaluator.EvaluateFile(check, exists, version, expanded);
    }
}
