/*
 * Checks ProcessRunner's result codes, stream capture and argument quoting, plus the NmProcess
 * wrapper over it, by running sh and sleep.
 */
using App;

namespace DorteTia.Tests;

public class ProcessRunnerTests
{
    [Fact]
    public async Task RunAsync_ReturnsExitCodeAndBothStreams()
    {
        var result = await ProcessRunner.RunAsync("sh", "-c \"echo out; echo err >&2; exit 3\"", 10000);
        Assert.Equal(3, result.GetExitCode());
        Assert.False(result.IsSuccess());
        // The captured streams come back without the trailing newline that echo writes.
        Assert.Equal("out", result.GetOutput());
        Assert.Equal("err", result.GetError());
    }

    [Fact]
    public async Task RunAsync_TimeoutAndFailedStart_HaveTheirOwnCodes()
    {
        var timedOut = await ProcessRunner.RunAsync("sleep", "5", 200);
        // A process killed at the 200 ms timeout reports -2, and a program that cannot start
        // reports -1, so neither can be mistaken for a real exit code.
        Assert.Equal(-2, timedOut.GetExitCode());
        var missing = await ProcessRunner.RunAsync("no-such-program-dt", "", 1000);
        Assert.Equal(-1, missing.GetExitCode());
    }

    [Fact]
    public void QuoteArgument_DoublesEmbeddedQuotes()
    {
        // The whole value is wrapped in single quotes and each embedded single quote is doubled.
        Assert.Equal("'it''s'", ProcessRunner.QuoteArgument("it's"));
    }

    [Fact]
    public async Task NmProcess_HandsOnToProcessRunner()
    {
        // The first echo writes an empty line to stdout, so FirstLine is expected to skip it and
        // take "second" from stderr.
        var run = await NmProcess.RunAsync("sh", "-c \"echo; echo second >&2; exit 1\"", 10000);
        Assert.False(run.Succeeded);
        Assert.Equal("second", run.FirstLine);
    }
}
