namespace WELBETOR.UniversalInstaller.Core.Models;

/// <summary>
/// The signed component catalog: what can be installed, grouped into categories.
/// </summary>
public sealed class Catalog
{
    public string CatalogVersion { get; set; } = "";

    /// <summary>
    /// Payloads that are not absolute URLs resolve against this, so one catalog can move between
    /// mirrors without rewriting every entry.
    /// </summary>
    public string BaseUrl { get; set; } = "";

    public IReadOnlyList<Category> Categories { get; set; } = [];
}

/// <summary>One tab of the picker: a named group of components.</summary>
public sealed class Category
{
    public string Id { get; set; } = "";

    public string DisplayName { get; set; } = "";

    public IReadOnlyList<Component> Components { get; set; } = [];
}
