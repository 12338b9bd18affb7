using System.Diagnostics;
using System.Text;

namespace WELBETOR.UniversalInstaller.Core.Services;

/// <summary>How a component of one <see cref="Models.Component.Type"/> is started.</summary>
/// <param name="Type">The component type this executor serves, compared ignoring case.</param>
/// <param name="CreateStartInfo">Builds the installer's command line from the downloaded payload.</param>
public sealed record InstallerExecutor(string Type, Func<PlannedComponent, ProcessStartInfo> CreateStartInfo);

/// <summary>The executors the installer ships with, one per component type.</summary>
public static class DefaultExecutors
{
    public static IReadOnlyList<InstallerExecutor> Create() =>
    [
        new("msi", planned => new ProcessStartInfo(
            "msiexec", $"/i \"{planned.LocalPayloadPath}\" /qn /norestart {planned.Component.Arguments}".TrimEnd())),
        new("exe", planned => new ProcessStartInfo(planned.LocalPayloadPath, planned.Component.Arguments)),
    ];
}

/// <summary>Runs a planned component's installer with the executor of its type and reads its exit code.</summary>
public sealed class ExecutionEngine(IEnumerable<InstallerExecutor> executors)
{
    /// <summary>Exit codes of Windows Installer and most setup programs that mean "done, reboot needed".</summary>
    private const int ErrorSuccessRebootRequired = 3010;
    private const int ErrorSuccessRebootInitiated = 1641;

    private readonly IReadOnlyList<InstallerExecutor> _executors = executors.ToList();

    /// <summary>An unknown type fails before anything is started.</summary>
    public Task<ExecutionResult> ExecuteAsync(PlannedComponent planned, IProgress<string?> progress)
    {
        var executor = _executors.FirstOrDefault(candidate =>
            string.Equals(candidate.Type, planned.Component.Type, StringComparison.OrdinalIgnoreCase));
        if (executor is null)
        {
            return Task.FromResult(new ExecutionResult
            {
                Success = false,
                ExitCode = -1,
                Output = "",
                Error = $"No installer executor for type '{planned.Component.Type}' of component '{planned.Component.Id}'.",
            });
        }

        return RunAsync(executor.CreateStartInfo(planned), progress);
    }

    /// <summary>
    /// Runs one process to its end and captures what it writes; each output line is also reported
    /// to progress. Also used for uninstall commands, which follow the same exit codes.
    /// </summary>
    public static async Task<ExecutionResult> RunAsync(ProcessStartInfo startInfo, IProgress<string?>? progress = null)
    {
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;

        var output = new StringBuilder();
        var error = new StringBuilder();
        using var process = new Process { StartInfo = startInfo };
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            lock (output) output.AppendLine(e.Data);
            progress?.Report(e.Data);
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            lock (error) error.AppendLine(e.Data);
        };

        try
        {
            process.Start();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return new ExecutionResult { Success = false, ExitCode = -1, Output = "", Error = $"Could not start '{startInfo.FileName}': {ex.Message}" };
        }

        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Returns only once the redirected streams are drained as well, so no late line is lost.
        await process.WaitForExitAsync();

        return FromExitCode(process.ExitCode, output.ToString(), error.ToString());
    }

    /// <summary>
    /// 0 is success; 3010 and 1641 are success with a reboot needed; anything else fails. Apart
    /// from the process so the rule can be checked where exit codes have only eight bits.
    /// </summary>
    internal static ExecutionResult FromExitCode(int exitCode, string output, string error)
    {
        var rebootRequired = exitCode is ErrorSuccessRebootRequired or ErrorSuccessRebootInitiated;
        return new ExecutionResult
        {
            Success = exitCode == 0 || rebootRequired,
            ExitCode = exitCode,
            RebootRequired = rebootRequired,
            Output = output,
            Error = error,
        };
    }
}
