using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel; using WELBETOR.UniversalInstaller.Core.Models;
namespace WELBETOR.UniversalInstaller.ViewModels;
/// <summary>One tab of the sidebar. Activating it makes it the owner's selected category and deactivates all other tabs.</summary>
public sealed partial class CategoryViewModel : ObservableObject
{
    private readonly MainViewModel _owner;
    public string DisplayName { get; }
    public ObservableCollection<ComponentViewModel> Components { get; } = new();
    [ObservableProperty] private bool _isActive;
    public CategoryViewModel(MainViewModel owner, Category category) { _owner = owner; DisplayName = category.DisplayName; }
    /// <summary>
    /// Only activation is handled, so setting false does nothing further. Deactivating the others
    /// re-enters this handler with false, which returns at once, so the loop cannot recurse.
    /// </summary>
    partial void OnIsActiveChanged(bool value) { if (!value) return; _owner.SelectedCategory = this; foreach (var c in _owner.Categories) if (!ReferenceEquals(c,this)) c.IsActive = false; }
}
