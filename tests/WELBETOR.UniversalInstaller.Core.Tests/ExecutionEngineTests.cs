/*
 * Runs ExecutionEngine with the default executors on shell scripts posing as "exe" payloads, so
 * these tests need a Unix system. Each script leaves a marker file to prove it ran, prints its
 * first argument, and exits with a chosen code. The tests show that the type matches regardless of
 * case, how exit codes map to success and reboot, and that an unknown type launches nothing.
 */
using WELBETOR.UniversalInstaller.Core.Models;
using WELBETOR.UniversalInstaller.Core.Services;

namespace WELBETOR.UniversalInstaller.Core.Tests;

public sealed class ExecutionEngineTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("execution-tests").FullName;
    private readonly ExecutionEngine _engine = new(DefaultExecutors.Create());

    /// <summary>An "exe" payload: a shell script that leaves a marker, echoes its arguments and exits with the code given.</summary>
    private PlannedComponent Script(int exitCode, string type = "exe")
    {
        var path = Path.Combine(_directory, $"setup-{exitCode}-{type}.sh");
        // $0 is the script's own path, so the marker lands beside it as "<path>.ran". $1 is the
        // first argument, which comes from Arguments "/quiet".
        File.WriteAllText(path, $"#!/bin/sh\ntouch \"$0.ran\"\necho \"installing $1\"\nexit {exitCode}\n");
        // The execute bit is needed for the script to be launched directly.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return new PlannedComponent
        {
            Component = new Component { Id = "Viewer", Type = type, Arguments = "/quiet" },
            LocalPayloadPath = path,
        };
    }

    private Task<ExecutionResult> Run(PlannedComponent planned) => _engine.ExecuteAsync(planned, new Progress<string?>());

    [Fact]
    public async Task Exe_ExitZeroSucceedsWithItsOutput()
    {
        var result = await Run(Script(0, type: "EXE"));

        Assert.True(result.Success);
        Assert.False(result.RebootRequired);
        Assert.Equal("installing /quiet", result.Output.Trim());
    }

    [Fact]
    public async Task Exe_ExitCodesDecideSuccessAndReboot()
    {
        var failed = await Run(Script(2));
        Assert.False(failed.Success);
        Assert.Equal(2, failed.ExitCode);

        // A Linux process exits with eight bits, so Windows' 3010 and 1641 go to the rule itself.
        var reboot = ExecutionEngine.FromExitCode(3010, "", "");
        Assert.True(reboot.Success);
        Assert.True(reboot.RebootRequired);
        Assert.True(ExecutionEngine.FromExitCode(1641, "", "").RebootRequired);
        Assert.False(ExecutionEngine.FromExitCode(1603, "", "").Success);
    }

    [Fact]
    public async Task UnknownType_FailsWithoutRunningAnything()
    {
        var planned = Script(0, type: "zip");

        var result = await Run(planned);

        Assert.False(result.Success);
        Assert.Contains("zip", result.Error);
        // No marker file means the script was never started.
        Assert.False(File.Exists(planned.LocalPayloadPath + ".ran"));
    }

    public void Dispose() => Directory.Delete(_directory, recursive: true);
}
