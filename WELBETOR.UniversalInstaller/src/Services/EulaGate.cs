using System;
using System.Windows;
using WELBETOR.UniversalInstaller.Core.Services; using WELBETOR.UniversalInstaller.Core.Windows.Services;
namespace WELBETOR.UniversalInstaller.Services;
/// <summary>Gate for the licence agreement. It shows the agreement when no acceptance is recorded for it, and it records the user's acceptance in the acceptance store.
/// The window is owned by the application's main window only when that window is loaded.</summary>
public sealed class EulaGate
{
    /// <summary>The embedded German agreement document.</summary>
    public const string GermanResourceName = "WELBETOR.UniversalInstaller.eula.de.txt";

    private readonly EulaDocument _document;
    private readonly IEulaAcceptanceStore _store;

    public EulaGate(EulaDocument document, IEulaAcceptanceStore store) { _document = document; _store = store; }

    public EulaDocument Document => _document;

    /// <summary>True when the current agreement already has a recorded acceptance.</summary>
    public bool IsAccepted => EulaAcceptance.IsAccepted(_document, _store);

    /// <summary>Default wiring: the German resource embedded in this assembly and the registry acceptance store.</summary>
    public static EulaGate CreateDefault() => new(EulaDocument.Load(GermanResourceName, "de", typeof(App).Assembly), new RegistryEulaAcceptanceStore());

    /// <summary>Shows the agreement for reading. A decline is not logged.</summary>
    public void ShowAgreement() => Show(reportDecline: false);

    /// <returns>True when the action may proceed: either no acceptance is required, or the user has just accepted the agreement. False when the user declined.</returns>
    public bool EnsureAccepted(bool coreApplicationInstalled)
    {
        // Whether acceptance is required depends on the store and on whether the core application
        // is installed, not only on IsAccepted.
        if (!EulaAcceptance.IsRequired(_document, _store, coreApplicationInstalled)) return true;
        App.Log("EULA: no acceptance recorded for this agreement - presenting it before installing.");
        return Show(reportDecline: true);
    }

    /// <returns>True once the user has accepted. False when the user declined or closed the window.</returns>
    private bool Show(bool reportDecline)
    {
        var parent = Application.Current?.MainWindow;
        // An owner that is not yet loaded is not used, and the dialog then opens without an owner.
        var window = new EulaWindow(_document) { Owner = parent is { IsLoaded: true } ? parent : null };
        // ShowDialog returns a nullable bool, so closing the window without a result counts the
        // same as declining.
        if (true != window.ShowDialog()) { if (reportDecline) App.Log("EULA: declined - nothing was downloaded or installed."); return false; }
        // A failure to record the acceptance is logged but does not block the action, so the
        // agreement may be shown again the next time.
        try { EulaAcceptance.Record(_document, _store); App.Log($"EULA: accepted (sha256 {_document.Sha256[..12]}..., language {_document.Language})."); }
        catch (Exception ex) { App.Log($"EULA: accepted, but recording it failed: {ex.Message}"); }
        return true;
    }
}
