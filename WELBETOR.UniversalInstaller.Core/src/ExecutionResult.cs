/*
 * Mutable holder for an execution's outcome: success flag, exit code, output and error text, and
 * whether a reboot is needed.
 */
namespace WELBETOR.UniversalInstaller.Core.Services;

using WELBETOR.UniversalInstaller.Core.Models;

public sealed class ExecutionResult
{
    public bool Success { get; set; }

    public int ExitCode { get; set; }

    public string Output { get; set; }

    public string Error { get; set; }

    public bool RebootRequired { get; set; }
}
