/*
 * Tests loading the license agreement from resources embedded in the test assembly, and the rule
 * for when it must be accepted. Loading turns CRLF into LF before hashing, so the same text gives
 * the same hash whatever its line endings, and a missing resource throws. The acceptance test
 * shows that a recorded hash matches regardless of case, that recording a different text requires
 * acceptance again, and that an installed core application skips the prompt.
 */
using WELBETOR.UniversalInstaller.Core.Services;

namespace WELBETOR.UniversalInstaller.Core.Tests;

public sealed class EulaTests
{
    /// <summary>The name EulaGate.GermanResourceName gives the shipped agreement.</summary>
    private const string GermanResourceName = "WELBETOR.UniversalInstaller.eula.de.txt";

    private static EulaDocument Load(string name) => EulaDocument.Load(name, "de", typeof(EulaTests).Assembly);

    [Fact]
    public void ShippedAgreement_LoadsWithTitleAndHash()
    {
        var document = Load(GermanResourceName);

        Assert.Equal("de", document.Language);
        Assert.StartsWith("Lizenzvereinbarung", document.Lines[0]);
        Assert.Matches("^[0-9a-f]{64}$", document.Sha256);
        Assert.EndsWith("\n", document.Text);
        Assert.DoesNotContain("\r", document.Text);
    }

    [Fact]
    public void Load_NormalizesLineEndingsBeforeHashing()
    {
        var crlf = Load("eula-crlf.txt");
        var lf = Load("eula-lf.txt");

        Assert.Equal("A\nB\n", crlf.Text);
        Assert.Equal(lf.Sha256, crlf.Sha256);
        Assert.Throws<InvalidOperationException>(() => Load("no-such-eula.txt"));
    }

    [Fact]
    public void Acceptance_FollowsTheRecordedTextUntilTheCoreIsInstalled()
    {
        var agreement = Load(GermanResourceName);
        var other = Load("eula-lf.txt");
        var store = new InMemoryEulaAcceptanceStore();
        Assert.True(EulaAcceptance.IsRequired(agreement, store, coreApplicationInstalled: false));

        // The hash is recorded in uppercase, yet it still counts as accepted for the lowercase
        // document hash.
        store.RecordAccepted(agreement.Sha256.ToUpperInvariant(), DateTimeOffset.UtcNow, "de");
        Assert.False(EulaAcceptance.IsRequired(agreement, store, coreApplicationInstalled: false));

        // Recording a different document replaces the earlier acceptance, so the German text needs
        // accepting again.
        EulaAcceptance.Record(other, store);
        Assert.True(EulaAcceptance.IsRequired(agreement, store, coreApplicationInstalled: false));
        // When the core application is installed, acceptance is not required even though the
        // recorded text differs.
        Assert.False(EulaAcceptance.IsRequired(agreement, store, coreApplicationInstalled: true));
    }
}
