using CommunityToolkit.Mvvm.ComponentModel;
using WELBETOR.UniversalInstaller.Core.Models;
using WELBETOR.UniversalInstaller.Core.Services;
using WELBETOR.UniversalInstaller.Localization;

namespace WELBETOR.UniversalInstaller.ViewModels;

public sealed partial class ComponentViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _isInstalled;

    [ObservableProperty]
    private bool _isInstalling;

    [ObservableProperty]
    private string? _installedVersion;

    public Component Model { get; }

    public ComponentViewModel(Component model, bool selected)
    {
        Model = model;
        // Assigns the backing field directly, so constructing the view model raises no change
        // notification and runs no OnIsSelectedChanged hook.
        _isSelected = selected;
    }

    public string Id => Model.Id;
    public string DisplayName => Model.DisplayName;

    // A localized "ComponentDescription_<id>" string, when present, replaces
    // the catalog's description.
    public string Description =>
        L10n.TryGet("ComponentDescription_" + Model.Id) ?? Model.Description;

    public string Version => Model.Version;
    public string TypeLabel => Model.Type;
    public bool IsRequired => Model.Required;

    /// <summary>
    /// Two-letter tile glyph for the component card UI. Ids not listed here
    /// fall back to their first two characters, uppercased.
    /// </summary>
    public string TileText => Model.Id switch
    {
        "Core3D" => "3D",
        "Viewer" => "VW",
        "MetallPRO" => "MP",
        "PointCloud" => "PC",
        "Flexijet" => "FJ",
        "Statik" => "FE",
        "Prerequisites" => "PR",
        "LicenseManager" => "LM",
        _ => Model.Id.Length > 2 ? Model.Id[..2].ToUpperInvariant() : Model.Id.ToUpperInvariant(),
    };

    /// <summary>
    /// Example: version "2.1" with a size of 1,572,864 bytes gives "2.1 · 2 MB".
    /// </summary>
    public string MetaText => Version + " · " + FormatSize(Model.Size);

    /// <summary>
    /// Whether a version is known for a component that is not reported as
    /// installed; drives the Installed/Update/Install card action.
    /// </summary>
    public bool NeedsUpdate => !IsInstalled && !string.IsNullOrEmpty(InstalledVersion);

    /// <summary>
    /// Whether the card's toggle behaves as a checkbox: required components
    /// always install, already-installed ones show as Installed, and the one
    /// being installed right now shows "Installing…" rather than a toggle.
    /// </summary>
    public bool IsAvailableToToggle => !IsRequired && !IsInstalled && !IsInstalling;

    /// <summary>
    /// The card's action phrasing (Install/Update/Installed/Installing…),
    /// chosen by ComponentPicker.CardAction.
    /// </summary>
    public string InstallToggleText => CardText(ComponentPicker.CardAction(IsInstalling, IsInstalled, NeedsUpdate));

    private static string CardText(ComponentCardAction action) => action switch
    {
        ComponentCardAction.Installing => L10n.Get("StatusInstalling"),
        ComponentCardAction.AlreadyInstalled => L10n.Get("InstalledAction"),
        ComponentCardAction.Update => L10n.Get("UpdateAction"),
        _ => L10n.Get("InstallAction"),
    };

    public string StatusText
    {
        get
        {
            if (IsInstalling)
            {
                return L10n.Get("StatusInstalling");
            }

            if (IsInstalled)
            {
                return L10n.Format("StatusInstalled", InstalledVersion ?? Version);
            }

            if (NeedsUpdate)
            {
                // The null-forgiving operator holds because NeedsUpdate already requires
                // InstalledVersion to be non-empty.
                return L10n.Format("StatusUpdateAvailable", InstalledVersion!, Version);
            }

            return IsRequired ? L10n.Get("StatusRequired") : "";
        }
    }

    /// <summary>
    /// Call after the UI language changes; it raises only the properties whose text comes from
    /// L10n.
    /// </summary>
    public void RefreshLocalizedText()
    {
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(InstallToggleText));
    }

    /// <summary>
    /// Uses binary units and picks the largest unit the size reaches. Example: 1536 gives "1.5 KB",
    /// 1,572,864 gives "2 MB" with no decimal, and 1,610,612,736 gives "1.5 GB". Values under 1024,
    /// including zero and negatives, are printed as bytes.
    /// </summary>
    internal static string FormatSize(long bytes)
    {
        if (bytes >= 1024L * 1024 * 1024)
        {
            return $"{bytes / (1024.0 * 1024 * 1024):0.#} GB";
        }

        if (bytes >= 1024L * 1024)
        {
            return $"{bytes / (1024.0 * 1024):0} MB";
        }

        if (bytes >= 1024L)
        {
            return $"{bytes / 1024.0:0.#} KB";
        }

        return $"{bytes} B";
    }

    partial void OnIsInstalledChanged(bool value)
    {
        // Once a component becomes installed it is deselected, so it is never queued again;
        // becoming uninstalled leaves the selection as it was.
        if (value)
        {
            IsSelected = false;
        }

        // StatusText, NeedsUpdate, IsAvailableToToggle and InstallToggleText are computed from
        // IsInstalled, so each one must be raised here or the bound card keeps showing stale
        // values.
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(NeedsUpdate));
        OnPropertyChanged(nameof(IsAvailableToToggle));
        OnPropertyChanged(nameof(InstallToggleText));
    }

    partial void OnIsInstallingChanged(bool value)
    {
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(IsAvailableToToggle));
        OnPropertyChanged(nameof(InstallToggleText));
    }

    /// <summary>
    /// InstalledVersion affects StatusText, NeedsUpdate and the card text, but not
    /// IsAvailableToToggle, so that property is not raised here.
    /// </summary>
    partial void OnInstalledVersionChanged(string? value)
    {
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(NeedsUpdate));
        OnPropertyChanged(nameof(InstallToggleText));
    }
}
