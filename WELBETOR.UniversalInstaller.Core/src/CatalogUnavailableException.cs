/*
 * Exception for a catalog that could not be loaded; it keeps the source and the reason as separate
 * properties, while the message joins both and any inner exception is passed on.
 */
using System;

namespace WELBETOR.UniversalInstaller.Core.Services;

public sealed class CatalogUnavailableException : InvalidOperationException
{
    public CatalogUnavailableException(string catalogSource, string reason, Exception? innerException = null)
        : base($"Catalog could not be loaded from '{catalogSource}': {reason}", innerException)
    {
        CatalogSource = catalogSource;
        Reason = reason;
    }

    public string CatalogSource { get; }

    public string Reason { get; }
}
