/*
 * Tests pure decision rules with no I/O: which picker cards start selected and what they show, the
 * footer and summary states, the minimum-version rule shared by the MSI, registry and file probes,
 * and dependency ordering in SelectionEngine.
 */
using WELBETOR.UniversalInstaller.Core.Models;
using WELBETOR.UniversalInstaller.Core.Services;

namespace WELBETOR.UniversalInstaller.Core.Tests;

public sealed class RuleTests
{
    [Fact]
    public void Picker_StartsOnlyMissingRequiredAndRanksActions()
    {
        // Only a component that is required and not yet installed starts selected.
        Assert.True(ComponentPicker.StartsSelected(required: true, isInstalled: false));
        Assert.False(ComponentPicker.StartsSelected(required: true, isInstalled: true));
        Assert.False(ComponentPicker.StartsSelected(required: false, isInstalled: false));

        // The first true argument decides, in the order Installing, AlreadyInstalled, Update. When
        // all three are false, the result is Install.
        Assert.Equal(ComponentCardAction.Installing, ComponentPicker.CardAction(true, true, true));
        Assert.Equal(ComponentCardAction.AlreadyInstalled, ComponentPicker.CardAction(false, true, true));
        Assert.Equal(ComponentCardAction.Update, ComponentPicker.CardAction(false, false, true));
        Assert.Equal(ComponentCardAction.Install, ComponentPicker.CardAction(false, false, false));
    }

    [Fact]
    public void Picker_FooterAndSummaryNeverCallAnEmptyCatalogCurrent()
    {
        // A nonzero first count gives Install and a nonzero second count gives Update. Equal
        // nonzero third and fourth counts give AlreadyInstalled. All zeros give Install, so an
        // empty catalog is never called current.
        Assert.Equal(ComponentCardAction.Install, ComponentPicker.FooterAction(1, 1, 3, 0));
        Assert.Equal(ComponentCardAction.Update, ComponentPicker.FooterAction(0, 1, 3, 0));
        Assert.Equal(ComponentCardAction.AlreadyInstalled, ComponentPicker.FooterAction(0, 0, 3, 3));
        Assert.Equal(ComponentCardAction.Install, ComponentPicker.FooterAction(0, 0, 0, 0));

        // A nonzero first count gives Selected. Equal nonzero second and third counts give
        // AllCurrent, and anything else gives None, including all zeros.
        Assert.Equal(PickerSummary.Selected, ComponentPicker.Summary(1, 3, 3));
        Assert.Equal(PickerSummary.AllCurrent, ComponentPicker.Summary(0, 3, 3));
        Assert.Equal(PickerSummary.None, ComponentPicker.Summary(0, 3, 2));
        Assert.Equal(PickerSummary.None, ComponentPicker.Summary(0, 0, 0));
    }

    [Fact]
    public void Evaluator_AppliesOneMinVersionRuleToEveryProbe()
    {
        var check = new InstalledCheck { MinVersion = "2.0" };

        // A probe that found nothing is reported as not installed and carries no version.
        var absent = InstalledStateEvaluator.EvaluateMsi(check, null);
        Assert.False(absent.IsInstalled);
        Assert.Null(absent.Version);
        Assert.False(InstalledStateEvaluator.EvaluateRegistry(check, null).IsInstalled);
        Assert.False(InstalledStateEvaluator.EvaluateFile(check, false, null, "/x").IsInstalled);

        // Version 2.0.1 is at least 2.0, so the product counts as installed.
        var current = InstalledStateEvaluator.EvaluateMsi(check, new MsiProductInfo("{P}", null, "2.0.1", "X", null));
        Assert.True(current.IsInstalled);
        Assert.Equal("2.0.1", current.Version);

        // Version 1.9 is below the minimum, so the product counts as missing, yet the found
        // version is still reported.
        var older = InstalledStateEvaluator.EvaluateRegistry(check, "1.9");
        Assert.False(older.IsInstalled);
        Assert.Equal("1.9", older.Version);

        // A version that does not parse counts as installed, and a check with no MinVersion
        // accepts any version.
        Assert.True(InstalledStateEvaluator.EvaluateFile(check, true, "not-a-version", "/x").IsInstalled);
        Assert.True(InstalledStateEvaluator.EvaluateRegistry(new InstalledCheck(), "0.1").IsInstalled);
    }

    /// <summary>
    /// The first component goes into category "a" and the rest into "b", so resolution has to look
    /// across categories.
    /// </summary>
    private static Catalog CatalogOf(params Component[] components) => new()
    {
        Categories =
        [
            new Category { Id = "a", Components = components[..1] },
            new Category { Id = "b", Components = components[1..] },
        ],
    };

    private static Component Part(string id, params string[] dependencies) => new() { Id = id, Dependencies = dependencies };

    [Fact]
    public void Selection_AddsDependenciesTransitivelyBeforeTheirDependents()
    {
        // App needs Runtime, which needs Base, while Other stands alone.
        var catalog = CatalogOf(Part("App", "Runtime"), Part("Other"), Part("Runtime", "Base"), Part("Base"));

        var result = new SelectionEngine().ResolveSelection(catalog, new HashSet<string> { "App", "Other" });

        // Each dependency comes before the component that needs it, and Other follows the App
        // chain.
        Assert.Equal(["Base", "Runtime", "App", "Other"], result.OrderedComponents.Select(c => c.Id));
        Assert.Empty(result.MissingDependencies);
    }

    [Fact]
    public void Selection_ListsMissingIdsOnceAndEndsOnCycles()
    {
        // A and B depend on each other and both name the absent "Gone".
        var catalog = CatalogOf(Part("A", "B", "Gone"), Part("B", "A", "Gone"));

        var result = new SelectionEngine().ResolveSelection(catalog, new HashSet<string> { "A", "B" });

        // The mutual dependency does not loop forever, and "Gone" is listed once although two
        // components name it.
        Assert.Equal(["B", "A"], result.OrderedComponents.Select(c => c.Id));
        Assert.Equal(["Gone"], result.MissingDependencies);
    }
}
