/*
 * Runs the update check and the startup gate once against a FakeServer answering one release
 * record, then against a port nothing listens on. Both must return quietly. A message box here
 * would throw, and Environment.Exit would end the test run.
 */
using CallHook.Approval;

namespace Program.Tests;

/// A message box cannot be shown here: a check that wrongly tried one would throw out of the call.
public class ApprovalTests
{
    private const string SameVersion = """{"latest": "1.0.0", "minimum": "1.0.0", "url": "http://example.com/download"}""";

    [Fact]
    public async Task Background_check_is_silent_when_up_to_date_or_unanswered()
    {
        using (var server = new FakeServer(_ => (200, SameVersion)))
        {
            await UpdateChecker.CheckCoreAsync(null, background: true);
            // The record is fetched exactly once per check.
            Assert.Equal(1, server.Requests);
        }
        FakeServer.PointAt(FakeServer.Unreachable());
        await UpdateChecker.CheckCoreAsync(null, background: true);
    }

    [Fact]
    public void Startup_goes_on_for_an_approved_version_or_no_server()
    {
        using (var server = new FakeServer(_ => (200, SameVersion)))
        {
            ReleaseGate.EnforceAtStartup("Program");
            Assert.Equal(1, server.Requests);
        }
        FakeServer.PointAt(FakeServer.Unreachable());
        // An unreachable server must make EnforceAtStartup return rather than exit.
        ReleaseGate.EnforceAtStartup("Program");
    }
}
