/*
 * Pure decision rules for the component picker, built only from flags and counts the caller passes
 * in: which cards start selected, which action a card or the footer offers, and which summary line
 * applies.
 */
namespace WELBETOR.UniversalInstaller.Core.Services;

using WELBETOR.UniversalInstaller.Core.Models;

public static class ComponentPicker
{
    public static bool StartsSelected(bool required, bool isInstalled) => required && !isInstalled;

    /// <summary>
    /// Precedence is installing, then installed, then update; for example, a component that is
    /// installed but also has needsUpdate set still yields AlreadyInstalled.
    /// </summary>
    public static ComponentCardAction CardAction(bool isInstalling, bool isInstalled, bool needsUpdate)
    {
        if (isInstalling)
        {
            return ComponentCardAction.Installing;
        }

        if (isInstalled)
        {
            return ComponentCardAction.AlreadyInstalled;
        }

        return needsUpdate ? ComponentCardAction.Update : ComponentCardAction.Install;
    }

    public static ComponentCardAction FooterAction(int pendingInstalls, int pendingUpdates,
        int componentCount, int currentCount)
    {
        if (pendingInstalls > 0)
        {
            return ComponentCardAction.Install;
        }

        if (pendingUpdates > 0)
        {
            return ComponentCardAction.Update;
        }

        // With nothing pending, AlreadyInstalled needs every component to be current; an empty
        // list (0 of 0) falls back to Install.
        return componentCount > 0 && currentCount == componentCount
            ? ComponentCardAction.AlreadyInstalled
            : ComponentCardAction.Install;
    }

    public static PickerSummary Summary(int pendingCount, int componentCount, int currentCount)
    {
        if (pendingCount > 0)
        {
            return PickerSummary.Selected;
        }

        // The same empty-list rule applies here: 0 of 0 components gives None, not AllCurrent.
        return componentCount > 0 && currentCount == componentCount
            ? PickerSummary.AllCurrent
            : PickerSummary.None;
    }
}
