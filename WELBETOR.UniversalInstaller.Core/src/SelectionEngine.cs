namespace WELBETOR.UniversalInstaller.Core.Services;

using WELBETOR.UniversalInstaller.Core.Models;

/// <summary>Turns the user's picks into the ordered list of components to install.</summary>
public interface ISelectionEngine
{
    SelectionResult ResolveSelection(Catalog catalog, IReadOnlySet<string> selectedIds);
}

/// <summary>The components to install, dependencies first, and the dependency ids the catalog lacks.</summary>
public sealed class SelectionResult
{
    public IReadOnlyList<Component> OrderedComponents { get; init; } = [];

    public IReadOnlyList<string> MissingDependencies { get; init; } = [];
}

/// <summary>
/// Adds every selected component's dependencies, transitively and across all categories, and
/// orders each dependency before the component that needs it; otherwise the catalog's order holds.
/// </summary>
public sealed class SelectionEngine : ISelectionEngine
{
    public SelectionResult ResolveSelection(Catalog catalog, IReadOnlySet<string> selectedIds)
    {
        var all = catalog.Categories.SelectMany(category => category.Components).ToList();
        var byId = new Dictionary<string, Component>(StringComparer.Ordinal);
        foreach (var component in all)
        {
            byId.TryAdd(component.Id, component);
        }

        var ordered = new List<Component>();
        var missing = new List<string>();
        // A component is marked when its visit starts, so a dependency cycle ends instead of
        // recursing forever.
        var visited = new HashSet<string>(StringComparer.Ordinal);

        void Visit(Component component)
        {
            if (!visited.Add(component.Id))
            {
                return;
            }

            foreach (var dependencyId in component.Dependencies)
            {
                if (byId.TryGetValue(dependencyId, out var dependency))
                {
                    Visit(dependency);
                }
                else if (!missing.Contains(dependencyId))
                {
                    missing.Add(dependencyId);
                }
            }

            ordered.Add(component);
        }

        foreach (var component in all.Where(component => selectedIds.Contains(component.Id)))
        {
            Visit(component);
        }

        return new SelectionResult { OrderedComponents = ordered, MissingDependencies = missing };
    }
}

/// <summary>One component of the install plan and what is known of it on this machine.</summary>
public sealed class PlannedComponent
{
    public required Component Component { get; init; }

    /// <summary>Set once the payload is downloaded and verified.</summary>
    public string LocalPayloadPath { get; set; } = "";

    /// <summary>Planned only so the installs it supersedes are removed.</summary>
    public bool AlreadyInstalled { get; init; }

    public string? DetectedVersion { get; init; }
}
