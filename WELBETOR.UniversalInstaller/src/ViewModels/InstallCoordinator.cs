using System.IO;
using WELBETOR.UniversalInstaller.Core.Models;
using WELBETOR.UniversalInstaller.Core.Services;
using WELBETOR.UniversalInstaller.Core.Windows.Services;
using WELBETOR.UniversalInstaller.Localization;

namespace WELBETOR.UniversalInstaller.ViewModels;

/// <summary>
/// Orchestrates catalog loading, dependency-aware planning, downloading and
/// execution for the selected components.
/// </summary>
public sealed class InstallCoordinator
{
    private readonly StartupOptions _options;
    private readonly IInstalledStateDetector _detector;
    private readonly ILegacyInstallRemover _legacyRemover;
    private readonly ISelectionEngine _selection;
    private readonly ExecutionEngine _execution;
    private Catalog? _catalog;

    public InstallCoordinator(StartupOptions options)
    {
        _options = options;
        // The probe detector answers "not installed" by itself off Windows.
        _detector = new WindowsInstalledStateDetector();
        _legacyRemover = OperatingSystem.IsWindows()
            ? new WindowsLegacyInstallRemover(msg => App.Log(msg))
            : new NullLegacyInstallRemover();
        _selection = new SelectionEngine();
        _execution = new ExecutionEngine(DefaultExecutors.Create());
    }

    public async Task<Catalog> LoadCatalogAsync(IProgress<string?>? status = null)
    {
        // The catalog loads once and is then reused for the lifetime of this coordinator; a failed
        // load leaves the field null, so the next call tries again.
        if (_catalog is not null)
        {
            return _catalog;
        }

        // Pinning embeds the catalog signer's public key, so an explicitly
        // supplied catalog (e.g. for testing against a beta feed) must be
        // signed with the matching private key.
        var verifier = new EmbeddedSignatureVerifier(EmbeddedCatalogKey.PublicKeyXml);
        var source = string.IsNullOrEmpty(_options.CatalogUrl)
            ? EmbeddedCatalogKey.DefaultCatalogUrl
            : _options.CatalogUrl;
        // The client is disposed when this method returns, so the loader must not be kept beyond
        // this call.
        using var httpClient = HttpTransport.CreateClient();
        // Only an absolute http(s) URL goes over the network; a local path, relative or absolute, or a
        // file URI is read from disk, with its ".sig" beside it.
        var isOnline = Uri.TryCreate(source, UriKind.Absolute, out var sourceUri)
            && (sourceUri.Scheme == Uri.UriSchemeHttp || sourceUri.Scheme == Uri.UriSchemeHttps);
        if (sourceUri is { IsFile: true })
        {
            source = sourceUri.LocalPath;
        }

        ICatalogLoader loader = isOnline
            ? new OnlineCatalogLoader(httpClient, verifier, true)
            : new FileCatalogLoader(verifier, true);

        status?.Report(L10n.Format("StatusLoadingCatalog", source));
        App.Log($"Catalog: loading from '{source}'");
        try
        {
            // The 15-second limit covers the whole load, including signature verification, and any
            // timeout shows up in the catch below as a load failure.
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            _catalog = await loader.LoadAsync(source, timeoutCts.Token);

            App.Log($"Catalog: loaded from '{source}' (version {_catalog.CatalogVersion})");
            return _catalog;
        }
        catch (Exception ex)
        {
            App.Log($"Catalog: source '{source}' failed: {ex.Message}");
            // Every failure, including cancellation and signature rejection, is wrapped in
            // CatalogUnavailableException carrying the source, so callers only need to handle that
            // one type.
            throw new CatalogUnavailableException(source, ex.Message, ex);
        }
    }

    /// <summary>
    /// Never blocks the caller longer than five seconds and never lets a
    /// scan failure or timeout escape as an exception: a component whose
    /// installed state can't be determined is simply treated as "not
    /// installed", so the caller keeps offering it.
    /// </summary>
    public async Task<InstalledState> DetectInstalledAsync(Component component)
    {
        try
        {
            // WaitAsync only stops waiting; a detector that hangs keeps running in the background
            // after the timeout.
            return await Task.Run(() => _detector.DetectAsync(component)).WaitAsync(TimeSpan.FromSeconds(5));
        }
        catch (TimeoutException)
        {
            App.Log($"Detection timed out for '{component.Id}' - treating as not installed");
            return new InstalledState { IsInstalled = false };
        }
        catch (Exception ex)
        {
            App.Log($"Detection failed for '{component.Id}': {ex.Message}");
            return new InstalledState { IsInstalled = false };
        }
    }

    /// <summary>
    /// Removes every prior install named by this component's Replaces
    /// entries. Returns null on success, or ErrorLegacyRemovalFailed's text
    /// for the first entry whose removal failed.
    /// </summary>
    private async Task<string?> RemoveSupersededAsync(Component component, IProgress<string?> progress)
    {
        foreach (var entry in component.Replaces)
        {
            // Entries are handled in order, and the first failed removal stops the loop. Earlier
            // removals have already happened and are not undone.
            LegacyRemovalResult result = await _legacyRemover.RemoveAsync(component, entry);
            // A missing legacy install is not an error, and nothing is reported for it.
            if (!result.FoundLegacyInstall)
            {
                continue;
            }

            var description = string.IsNullOrWhiteSpace(result.Description) ? entry.DisplayName : result.Description;
            if (!result.Removed)
            {
                App.Log($"Legacy removal failed for '{component.Id}' ({entry.Type} '{entry.Key}{entry.Value}'): {result.Error}");
                return L10n.Format("ErrorLegacyRemovalFailed", component.DisplayName, description);
            }

            App.Log($"Removed superseded install for '{component.Id}': {description}");
            progress.Report(L10n.Format("StatusRemovedPrevious", description));
        }

        return null;
    }

    public async Task<InstallOutcome> InstallAsync(
        IReadOnlyList<Component> selected,
        IProgress<string?> progress,
        IProgress<double>? overallProgress = null,
        IProgress<string?>? activeComponentId = null,
        IProgress<bool>? installPhase = null)
    {
        var catalog = await LoadCatalogAsync();
        // Dependency resolution may add components the user didn't pick; they come back ordered
        // and are planned in that order.
        SelectionResult resolved = _selection.ResolveSelection(catalog, selected.Select(c => c.Id).ToHashSet());

        if (resolved.MissingDependencies.Count > 0)
        {
            return new InstallOutcome
            {
                Success = false,
                Error = L10n.Format("ErrorMissingDependencies", string.Join(", ", resolved.MissingDependencies)),
            };
        }

        var cacheDir = Path.Combine(Path.GetTempPath(), "welbetor-universal-installer");
        using var downloader = new DownloadManager(HttpTransport.CreateClient(), cacheDir, log: msg => App.Log(msg));

        var plan = new List<PlannedComponent>();
        foreach (var component in resolved.OrderedComponents)
        {
            // Detection runs one component after another, so in the worst case planning waits five
            // seconds for each component.
            InstalledState state = await DetectInstalledAsync(component);
            if (state.IsInstalled)
            {
                progress.Report(L10n.Format("StatusSkippingInstalled", component.DisplayName));
                // An installed component with Replaces entries is still
                // planned, so the installs it supersedes get removed.
                if (component.Replaces.Count > 0)
                {
                    plan.Add(new PlannedComponent { Component = component, LocalPayloadPath = "", AlreadyInstalled = true, DetectedVersion = state.Version });
                }

                continue;
            }

            plan.Add(new PlannedComponent { Component = component, LocalPayloadPath = "" });
        }

        // An empty plan means everything is already installed and nothing needs removing, so this
        // counts as success with the bar full.
        if (plan.Count == 0)
        {
            progress.Report(L10n.Get("StatusNothingToInstall"));
            overallProgress?.Report(1);
            return new InstallOutcome { Success = true };
        }

        var completed = new List<CompletedComponent>();
        for (var index = 0; index < plan.Count; index++)
        {
            PlannedComponent planned = plan[index];
            var component = planned.Component;

            activeComponentId?.Report(component.Id);

            if (planned.AlreadyInstalled)
            {
                // Already satisfied: there's nothing to install, but this
                // component may still supersede an older one that does need
                // removing.
                if (await RemoveSupersededAsync(component, progress) is not null)
                {
                    // A failed removal here is only reported as a warning.
                    progress.Report(L10n.Format("StatusLegacyRemovalFailedWarning", component.DisplayName));
                }

                overallProgress?.Report((index + 1d) / plan.Count);
                continue;
            }

            var payloadUrl = component.Payload;
            if (!Uri.TryCreate(payloadUrl, UriKind.Absolute, out _))
            {
                payloadUrl = new Uri(new Uri(catalog.BaseUrl), payloadUrl).ToString();
            }

            progress.Report(L10n.Format("StatusDownloading", component.DisplayName));
            installPhase?.Report(false);

            // The download fills the first half of this component's slice of
            // the overall progress bar.
            var componentSliceStart = (double)index / plan.Count;
            // Each component gets a 1/plan.Count share of the bar. Example: with 4 planned items,
            // item 1's download maps 0..1 onto 0.25..0.375, the install starts at 0.375, and
            // completion reports 0.5.
            var downloadShare = 0.5 / plan.Count;
            var downloadProgress = new Progress<double>(p => overallProgress?.Report(componentSliceStart + (p * downloadShare)));

            try
            {
                planned.LocalPayloadPath = await downloader.EnsurePayloadAsync(
                    payloadUrl,
                    component.Sha256,
                    expectedSize: component.Size,
                    progress: downloadProgress);
            }
            catch (PayloadDownloadException ex)
            {
                // Clearing the active id on every early return stops the UI from showing a
                // component as still installing.
                activeComponentId?.Report(null);
                progress.Report(L10n.Format("StatusDownloadFailed", component.DisplayName));
                App.Log($"Download failed for '{component.Id}' after {ex.Attempts} attempt(s): {ex}");
                return new InstallOutcome
                {
                    Success = false,
                    Error = L10n.Format("StatusDownloadFailedDirect", component.DisplayName, catalog.BaseUrl),
                    Completed = completed,
                };
            }
            catch (PayloadIntegrityException ex)
            {
                activeComponentId?.Report(null);
                progress.Report(L10n.Format("StatusDownloadFailed", component.DisplayName));
                App.Log($"Payload hash mismatch for '{component.Id}': {ex}");
                return new InstallOutcome
                {
                    Success = false,
                    Error = L10n.Format("ErrorPayloadHashMismatch", component.DisplayName, catalog.BaseUrl),
                    Completed = completed,
                };
            }

            // Superseded installs are removed once the payload is in hand; a
            // failed removal aborts the install.
            if (await RemoveSupersededAsync(component, progress) is { } removalError)
            {
                activeComponentId?.Report(null);
                return new InstallOutcome { Success = false, Error = removalError, Completed = completed };
            }

            progress.Report(L10n.Format("StatusInstallingNamed", component.DisplayName));
            installPhase?.Report(true);
            // Mark the halfway point of this component's slice as the
            // installer starts.
            overallProgress?.Report((index + 0.5) / plan.Count);
            ExecutionResult result = await _execution.ExecuteAsync(planned, progress);
            installPhase?.Report(false);
            if (!result.Success)
            {
                activeComponentId?.Report(null);
                return new InstallOutcome
                {
                    Success = false,
                    Error = L10n.Format("StatusComponentFailed", component.DisplayName, result.ExitCode),
                    Completed = completed,
                };
            }

            // Re-detect after a reported success, so an installer that exits
            // cleanly without actually installing is caught here.
            if (component.InstalledCheck is not null && !(await DetectInstalledAsync(component)).IsInstalled)
            {
                activeComponentId?.Report(null);
                App.Log($"Post-install verification failed for '{component.Id}': exit code {result.ExitCode} but the installed-check still reports not installed.");
                return new InstallOutcome
                {
                    Success = false,
                    Error = L10n.Format("ErrorInstallNotVerified", component.DisplayName),
                    Completed = completed,
                };
            }

            completed.Add(new CompletedComponent { Id = component.Id, DisplayName = component.DisplayName, Version = component.Version });
            overallProgress?.Report((index + 1d) / plan.Count);

            // Components after this one are not installed; Completed lists only those done so far,
            // including this one.
            if (result.RebootRequired)
            {
                activeComponentId?.Report(null);
                progress.Report(L10n.Get("StatusRebootRequired"));
                // Stop here with a successful outcome so the caller can ask
                // for a reboot before any remaining components.
                return new InstallOutcome { Success = true, RebootRequired = true, Completed = completed };
            }
        }

        activeComponentId?.Report(null);
        return new InstallOutcome { Success = true, Completed = completed };
    }
}

public sealed class InstallOutcome
{
    public bool Success { get; init; }
    public bool RebootRequired { get; init; }
    public string? Error { get; init; }
    public IReadOnlyList<CompletedComponent> Completed { get; init; } = Array.Empty<CompletedComponent>();
}

public sealed class CompletedComponent
{
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    public required string Version { get; init; }
}
