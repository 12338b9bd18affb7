/*
 * Loads EULA text from an embedded resource, normalizes line endings and trailing whitespace, and
 * hashes the result so acceptance can be bound to the exact wording. Load checks the given
 * assembly first, then this library's, then the entry assembly, and returns the first match.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Security.Cryptography;

namespace WELBETOR.UniversalInstaller.Core.Services;

public sealed class EulaDocument
{
    private EulaDocument(string language, string text, string sha256)
    {
        Language = language;
        Text = text;
        Sha256 = sha256;
        // Lines drops empty entries, so blank lines between paragraphs are absent from Lines but
        // kept in Text.
        Lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }

    public string Language { get; }

    public string Text { get; }

    /// <summary>Lower-case hex SHA-256 of the normalized text.</summary>
    public string Sha256 { get; }
    public System.Collections.Generic.IReadOnlyList<string> Lines { get; }

    public static EulaDocument Load(string resourceName, string language, Assembly? assembly = null)
    {
        // Order matters: a resource in the caller's assembly wins over one with the same name in
        // this library or the entry assembly.
        var assemblies = new System.Collections.Generic.List<Assembly>();
        if (assembly is not null)
            assemblies.Add(assembly);
        var core = typeof(EulaDocument).Assembly;
        assemblies.Add(core);
        var entry = Assembly.GetEntryAssembly();
        if (entry is not null && !assemblies.Contains(entry))
            assemblies.Add(entry);

        foreach (var a in assemblies)
        {
            using var stream = a.GetManifestResourceStream(resourceName);
            if (stream is null)
                continue;
            // Byte-order-mark detection lets UTF-16 resources load; without a mark the bytes are
            // read as UTF-8.
            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            var text = Normalize(reader.ReadToEnd());
            // A resource holding only whitespace and newlines normalizes to empty and is rejected.
            if (text.Length == 0)
                throw new InvalidOperationException($"Embedded EULA '{resourceName}' is empty.");
            return new EulaDocument(language, text, ComputeHash(text));
        }

        throw new InvalidOperationException(
            $"Embedded EULA '{resourceName}' not found in: {string.Join(", ", assemblies.Select(a => a.GetName().Name))}");
    }

    private static string Normalize(string raw)
    {
        // Example: "A\r\nB \r\n\r\n" becomes "A\nB\n", so CRLF and LF copies of the same text hash
        // alike.
        var normalized = raw.Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd('\n', ' ', '\t');
        return normalized.Length == 0 ? string.Empty : normalized + '\n';
    }

    /// <summary>
    /// Hashes the UTF-8 bytes of the normalized text and returns lower-case hex.
    /// </summary>
    private static string ComputeHash(string text) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
