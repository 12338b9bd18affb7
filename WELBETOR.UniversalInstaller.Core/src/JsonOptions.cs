/*
 * Holds the single serializer options instance that both catalog loaders share.
 */
using System.Security.Cryptography;

namespace WELBETOR.UniversalInstaller.Core.Services;

using WELBETOR.UniversalInstaller.Core.Models;

/// <summary>Shared JSON options for catalog loading.</summary>
internal static class JsonOptions
{
    /// <summary>
    /// Web defaults apply camelCase naming; comments and trailing commas in catalog JSON are
    /// accepted rather than rejected.
    /// </summary>
    public static readonly System.Text.Json.JsonSerializerOptions Default = new(System.Text.Json.JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true,
        ReadCommentHandling = System.Text.Json.JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };
}
