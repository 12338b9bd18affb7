/*
 * Backs the installer's main window. LoadAsync reads the catalog and checks each component's
 * installed state on a background task, then builds one CategoryViewModel per category, each
 * holding ComponentViewModels. Any change to a component's selection or installed flag runs
 * RecalcSummary, which rebuilds the summary, the install button label and the cached pending
 * count. InstallAsync passes only selected components that are not installed to the coordinator,
 * after the EULA gate accepts, then detects installed states again and shows a result dialog.
 * Changing Language reapplies the localization and raises change notices for all translated text.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WELBETOR.UniversalInstaller.Core.Services;
using WELBETOR.UniversalInstaller.Localization;
using WELBETOR.UniversalInstaller.Services;

namespace WELBETOR.UniversalInstaller.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private readonly InstallCoordinator _coordinator;
    private readonly EulaGate _eulaGate;

    /// <summary>
    /// The toolkit generates the public property from this field and calls the matching partial
    /// OnXxxChanged method below after each change.
    /// </summary>
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private double _progress;
    /// <summary>True while the running step reports no usable percentage; the bar
    /// turns indeterminate and progress reports are ignored.</summary>
    [ObservableProperty] private bool _isProgressIndeterminate;
    [ObservableProperty] private string _status = "";
    /// <summary>idle | busy | success | error</summary>
    [ObservableProperty] private string _statusKind = "idle";
    [ObservableProperty] private string? _catalogVersion;
    [ObservableProperty] private CategoryViewModel? _selectedCategory;
    [ObservableProperty] private string _language;
    /// <summary>
    /// Cached by RecalcSummary and read by CanStartInstall, so the button state only updates after
    /// a recalculation.
    /// </summary>
    private int _pendingCount;

    public ObservableCollection<CategoryViewModel> Categories { get; } = new();
    public ObservableCollection<string> LogLines { get; } = new();

    /// <summary>
    /// Needs at least one component in any category, whatever its state; CanStartInstall
    /// additionally needs pending work.
    /// </summary>
    public bool CanInstall =>
        !IsBusy && !IsLoading && Categories.Any(c => c.Components.Count > 0);

    public bool CanInteract => !IsLoading;
    public string TitleText => L10n.Get("AppTitle");
    public string InstallButtonText { get; private set; }
    public bool CanStartInstall => !IsBusy && !IsLoading && _pendingCount > 0;
    public string SummaryText { get; private set; } = "";
    public string EulaLinkText => L10n.Get("EulaShowButton");

    private bool IsCoreApplicationInstalled =>
        Categories.SelectMany(c => c.Components)
                  .Any(c => c.Model.IsCoreApplication() && c.IsInstalled);

    public string CatalogVersionText =>
        CatalogVersion is { } version ? L10n.Format("CatalogLabel", version) : "";

    public MainViewModel(InstallCoordinator coordinator, EulaGate eulaGate, string? languageOverride = null)
    {
        _coordinator = coordinator;
        _eulaGate = eulaGate;
        // Setting the backing field directly skips the generated setter, so OnLanguageChanged and
        // L10n.ApplyLanguage do not run in the constructor.
        _language = languageOverride ?? "de";
        InstallButtonText = L10n.Get("InstallButton");
    }

    /// <summary>
    /// Each derived flag reads IsBusy, so bindings are told to re-read them here.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanInstall));
        OnPropertyChanged(nameof(CanStartInstall));
        OnPropertyChanged(nameof(CanInteract));
    }

    partial void OnIsLoadingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanInstall));
        OnPropertyChanged(nameof(CanStartInstall));
        OnPropertyChanged(nameof(CanInteract));
    }

    partial void OnCatalogVersionChanged(string? value)
    {
        OnPropertyChanged(nameof(CatalogVersionText));
    }

    partial void OnSelectedCategoryChanged(CategoryViewModel? value)
    {
        OnPropertyChanged(nameof(SelectedCategory));
    }

    partial void OnLanguageChanged(string value)
    {
        L10n.ApplyLanguage(value);
        RefreshLocalizedText();
    }

    public async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            Status = L10n.Get("StatusLoading");
            // Created before Task.Run so Progress<T> captures the caller's synchronization
            // context; reports made inside the background work are posted back there.
            var status = new Progress<string>(s => Status = s);
            var (catalog, entries) = await Task.Run(async () =>
            {
                var loadedCatalog = await _coordinator.LoadCatalogAsync(status);
                // Collects detection results off the UI thread, so view models are built only
                // after the background work finishes.
                var results = new List<(Core.Models.Category Cat, Core.Models.Component Comp, InstalledState State)>();
                foreach (var category in loadedCatalog.Categories)
                {
                    foreach (var component in category.Components)
                    {
                        ((IProgress<string>)status).Report(L10n.Format("StatusCheckingComponent", component.DisplayName));
                        App.Log($"Detection: checking '{component.Id}' ({component.DisplayName}) ...");
                        // Detection runs one component at a time, in catalog order.
                        var state = await _coordinator.DetectInstalledAsync(component);
                        App.Log($"Detection: '{component.Id}' -> installed={state.IsInstalled} version={state.Version ?? "?"}");
                        results.Add((category, component, state));
                    }
                }
                return (loadedCatalog, results);
            });

            CatalogVersion = catalog.CatalogVersion;
            foreach (var category in catalog.Categories)
            {
                var catVm = new CategoryViewModel(this, category);
                // Results are matched to categories by Id, so categories that share an Id would
                // each receive the components of all of them.
                foreach (var entry in entries.Where(e => e.Cat.Id == category.Id))
                {
                    var (_, comp, state) = entry;
                    // The initial selection is worked out from the required flag and the detected
                    // installed state.
                    var vm = new ComponentViewModel(comp, ComponentPicker.StartsSelected(comp.Required, state.IsInstalled))
                    {
                        IsInstalled = state.IsInstalled,
                        InstalledVersion = state.Version,
                    };
                    // Subscribing lets later selection or install-state changes trigger
                    // RecalcSummary.
                    vm.PropertyChanged += OnComponentPropertyChanged;
                    catVm.Components.Add(vm);
                }
                Categories.Add(catVm);
            }
            if (Categories.Count > 0)
            {
                // Marks the first category as active, so one category is active right after
                // loading.
                Categories[0].IsActive = true;
            }
            StatusKind = "idle";
            // Run once after loading because the components were added before any selection change
            // could fire.
            RecalcSummary();
        }
        catch (CatalogUnavailableException ex)
        {
            // This handler comes before the general one, so a missing catalog shows a message
            // naming its source.
            Status = L10n.Format("ErrorCatalogUnavailable", ex.CatalogSource);
            StatusKind = "error";
            Log(ex.ToString());
            App.Log($"Catalog unavailable ({ex.CatalogSource}): {ex.Reason}");
        }
        catch (Exception ex)
        {
            Status = L10n.Format("StatusFailedCatalog", ex.Message);
            StatusKind = "error";
            Log(ex.ToString());
            App.Log($"Catalog load failed: {ex}");
        }
        finally
        {
            // Runs on success or failure. After an error Categories may be empty, which keeps
            // CanInstall false.
            IsLoading = false;
        }
    }

    private void OnComponentPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Changes to any other component property are ignored.
        if (e.PropertyName is nameof(ComponentViewModel.IsSelected) or nameof(ComponentViewModel.IsInstalled))
        {
            RecalcSummary();
        }
    }

    private void RecalcSummary()
    {
        var all = Categories.SelectMany(c => c.Components).ToList();
        // Pending means selected and not yet installed. Example: 5 components, 3 selected, 1 of
        // those installed, gives 2 pending.
        var pending = all.Where(c => c.IsSelected && !c.IsInstalled).ToList();
        var updates = pending.Count(c => c.NeedsUpdate);
        var installedCount = all.Count(c => c.IsInstalled);
        var pendingCount = pending.Count;
        // Total size of the pending components, shown in the summary text.
        var pendingBytes = pending.Sum(c => c.Model.Size);
        var summary = ComponentPicker.Summary(pendingCount, all.Count, installedCount);
        SummaryText = summary switch
        {
            PickerSummary.Selected => L10n.Format("SummarySelected", pendingCount, ComponentViewModel.FormatSize(pendingBytes)),
            PickerSummary.AllCurrent => L10n.Get("SummaryAllInstalled"),
            _ => L10n.Get("SummaryNone"),
        };
        // New installs and updates are passed separately. Example: 3 pending with 1 needing an
        // update gives 2 new and 1 update.
        InstallButtonText = FooterText(ComponentPicker.FooterAction(pendingCount - updates, updates, all.Count, installedCount));
        _pendingCount = pendingCount;

        OnPropertyChanged(nameof(SummaryText));
        OnPropertyChanged(nameof(InstallButtonText));
        OnPropertyChanged(nameof(CanStartInstall));
        // The status line is only rewritten while idle and not busy, so error or success messages
        // stay until the state returns to idle.
        if (!IsBusy && StatusKind == "idle" && all.Count > 0)
        {
            Status = summary switch
            {
                PickerSummary.AllCurrent => "",
                _ => L10n.Get("StatusSelect"),
            };
        }
    }

    private static string FooterText(ComponentCardAction action) => action switch
    {
        ComponentCardAction.Update => L10n.Get("UpdateAction"),
        ComponentCardAction.AlreadyInstalled => L10n.Get("InstalledAction"),
        _ => L10n.Get("InstallButton"),
    };

    private void RefreshLocalizedText()
    {
        OnPropertyChanged(nameof(TitleText));
        OnPropertyChanged(nameof(EulaLinkText));
        OnPropertyChanged(nameof(CatalogVersionText));
        OnPropertyChanged(nameof(Status));
        // After a language switch, a loaded idle view goes back to "idle" so RecalcSummary can
        // rewrite the status line in the new language.
        if (!IsBusy && Categories.Count > 0)
        {
            StatusKind = "idle";
        }
        foreach (var category in Categories)
        {
            foreach (var comp in category.Components)
            {
                comp.RefreshLocalizedText();
            }
        }
        // Rebuilds the summary and button texts from the newly applied language.
        RecalcSummary();
    }

    [RelayCommand]
    private void ShowEula()
    {
        _eulaGate.ShowAgreement();
    }

    [RelayCommand]
    private async Task InstallAsync()
    {
        // Blocks a second run while an install is already under way.
        if (IsBusy)
        {
            return;
        }

        // Only pending work: items already in place aren't installed or updated.
        var selected = Categories.SelectMany(c => c.Components)
            .Where(c => c.IsSelected && !c.IsInstalled)
            .Select(c => c.Model)
            .ToList();
        // With nothing pending, the status says either that everything is installed or that
        // nothing was chosen, and the install does not start.
        if (selected.Count == 0)
        {
            var all = Categories.SelectMany(c => c.Components).ToList();
            var finished = all.Count > 0 && all.All(c => c.IsInstalled);
            Status = finished ? L10n.Get("SummaryAllInstalled") : L10n.Get("SummaryNone");
            StatusKind = "idle";
            return;
        }

        // The gate is told whether a core application component is already detected as installed.
        // If it declines, nothing is changed.
        if (!_eulaGate.EnsureAccepted(IsCoreApplicationInstalled))
        {
            Status = L10n.Get("EulaDeclinedStatus");
            StatusKind = "idle";
            return;
        }

        IsBusy = true;
        Progress = 0;
        IsProgressIndeterminate = false;
        StatusKind = "busy";
        LogLines.Clear();
        // Stays null if the coordinator throws, so the dialog in the catch block is built from the
        // exception alone.
        InstallOutcome? result = null;
        try
        {
            var status = new Progress<string>(ReportPhase);
            var progress = new Progress<double>(p =>
            {
                // Percentages are dropped while the bar is indeterminate. Values are clamped, so a
                // report of 1.3 shows as 1.0.
                if (!IsProgressIndeterminate)
                {
                    Progress = Math.Clamp(p, 0.0, 1.0);
                }
            });
            var current = new Progress<string>(SetActiveComponent);
            // The coordinator switches the bar between indeterminate and percentage modes through
            // this flag.
            var installPhase = new Progress<bool>(active => IsProgressIndeterminate = active);

            result = await _coordinator.InstallAsync(selected, status, progress, current, installPhase);

            // Refresh installed states to show what's now on disk.
            await RefreshInstalledStatesAsync();

            if (result.Success)
            {
                Progress = 1.0;
                IsProgressIndeterminate = false;
                // A required reboot replaces the per-component success message.
                Status = result.RebootRequired
                    ? L10n.Get("StatusRebootRequired")
                    : BuildSuccessStatus(result);
                StatusKind = "success";
                ShowOutcomeDialog(result, null);
            }
            else
            {
                IsProgressIndeterminate = false;
                Status = L10n.Format("StatusFailed", result.Error ?? "");
                StatusKind = "error";
                ShowOutcomeDialog(result, null);
            }
        }
        catch (Exception ex)
        {
            IsProgressIndeterminate = false;
            Status = L10n.Format("StatusFailed", ex.Message);
            StatusKind = "error";
            Log(ex.ToString());
            App.Log($"Install failed: {ex}");
            // Refreshes states after an exception too, since some components may already have been
            // installed.
            await RefreshInstalledStatesAsync();
            ShowOutcomeDialog(result, ex);
        }
        finally
        {
            // Passing null clears IsInstalling on every component.
            SetActiveComponent(null);
            IsProgressIndeterminate = false;
            IsBusy = false;
        }
    }

    private void ReportPhase(string message)
    {
        Status = message;
        Log(message);
        App.Log(message);
    }

    private void SetActiveComponent(string? componentId)
    {
        foreach (var category in Categories)
        {
            foreach (var comp in category.Components)
            {
                // Only the component with a matching Id is marked; every other one is cleared.
                comp.IsInstalling = componentId != null && comp.Id == componentId;
            }
        }
    }

    private string BuildSuccessStatus(InstallOutcome result)
    {
        // One finished item is named with its version, several are counted, and none falls back to
        // a generic message.
        if (result.Completed.Count == 1)
        {
            var item = result.Completed[0];
            return L10n.Format("StatusCompleteOne", item.DisplayName, item.Version);
        }
        if (result.Completed.Count > 1)
        {
            return L10n.Format("StatusCompleteMany", result.Completed.Count);
        }
        return L10n.Get("StatusComplete");
    }

    private void ShowOutcomeDialog(InstallOutcome? result, Exception? exception)
    {
        string title;
        string body;
        System.Windows.MessageBoxImage image;

        // An exception takes priority over whatever outcome was recorded.
        if (exception != null)
        {
            title = L10n.Get("OutcomeFailedTitle");
            body = L10n.Format("OutcomeFailedBody", exception.Message, App.LogFile);
            image = System.Windows.MessageBoxImage.Error;
        }
        else if (result is { Success: false })
        {
            title = L10n.Get("OutcomeFailedTitle");
            body = L10n.Format("OutcomeFailedBody", result.Error ?? "", App.LogFile);
            image = System.Windows.MessageBoxImage.Error;
        }
        else if (result is { RebootRequired: true })
        {
            title = L10n.Get("OutcomeRebootTitle");
            // The reboot dialog lists the same component lines as success, followed by a hint.
            body = BuildOutcomeBody(result) + "\n\n" + L10n.Get("OutcomeRebootHint");
            image = System.Windows.MessageBoxImage.Warning;
        }
        else
        {
            title = L10n.Get("OutcomeSuccessTitle");
            body = BuildOutcomeBody(result);
            image = System.Windows.MessageBoxImage.Information;
        }

        // The owner window is null when there is no current Application, and the box is then shown
        // without an owner.
        System.Windows.MessageBox.Show(
            System.Windows.Application.Current?.MainWindow,
            body,
            title,
            System.Windows.MessageBoxButton.OK,
            image);
    }

    private string BuildOutcomeBody(InstallOutcome? result)
    {
        // A missing outcome or an empty completed list gives only the generic completion text.
        if (result is null || result.Completed.Count == 0)
        {
            return L10n.Get("StatusComplete");
        }
        var componentLines = result.Completed.Select(c =>
        {
            // Prefers the version found by the latest detection and falls back to the version in
            // the outcome when the component is not found or has no version.
            var installedVersion = Categories.SelectMany(cat => cat.Components)
                .FirstOrDefault(x => x.Id == c.Id)?.InstalledVersion ?? c.Version;
            return L10n.Format("OutcomeComponentLine", c.DisplayName, installedVersion);
        });
        return L10n.Get("OutcomeSuccessIntro") + "\n\n" + string.Join("\n", componentLines);
    }

    /// <summary>
    /// Checks components one by one. Any failure is only logged, and RecalcSummary is skipped, so
    /// the summary keeps its earlier values.
    /// </summary>
    private async Task RefreshInstalledStatesAsync()
    {
        try
        {
            foreach (var category in Categories)
            {
                foreach (var vm in category.Components)
                {
                    var state = await _coordinator.DetectInstalledAsync(vm.Model);
                    vm.IsInstalled = state.IsInstalled;
                    vm.InstalledVersion = state.Version;
                }
            }
            RecalcSummary();
        }
        catch (Exception ex)
        {
            App.Log($"Installed-state refresh failed: {ex}");
        }
    }

    private void Log(string message)
    {
        // Each line is stamped with local time as hours, minutes and seconds.
        LogLines.Add($"[{DateTime.Now:HH:mm:ss}] {message}");
    }
}
