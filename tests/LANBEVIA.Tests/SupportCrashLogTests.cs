/*
 * Throws and catches a real exception so that it carries a stack trace, records it with
 * CrashLogService, and checks that the log file names both the exception type and this test
 * method.
 */
using LANBEVIA.App.Services;

namespace LANBEVIA.Tests;

/// <summary>CrashLogService appends a failure to &lt;root&gt;/audit/crash-errors.log.</summary>
public sealed class SupportCrashLogTests
{
    [Fact]
    public async Task CrashLogIsWrittenOnAnError()
    {
        using var workspace = new TestWorkspace();
        var crashLog = new CrashLogService(workspace.Store.Paths);
        try { throw new InvalidOperationException("Printer queue failed"); }
        catch (InvalidOperationException error) { await crashLog.RecordAsync(error); }

        var text = await File.ReadAllTextAsync(crashLog.CrashLogPath);
        Assert.Contains("InvalidOperationException", text);
        Assert.Contains(nameof(CrashLogIsWrittenOnAnError), text);
    }
}
