using Rhino;
using rhino_volumecontrol;
using Xunit;

// The commands read and write the console and share one session ID, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CommandTests
{
    public CommandTests()
    {
        new rhino_volumecontrolPlugin();
        RhinoDoc.ActiveDoc = RhinoDoc.Create(null);
        SharedContext.SessionId = "";
    }

    /// <summary>Runs one command as the example does, with the given standard input; returns what it printed.</summary>
    static (bool success, string output) Run(string command, string input = "")
    {
        var output = new StringWriter();
        Console.SetIn(new StringReader(input));
        Console.SetOut(output);
        bool success = RhinoApp.RunScript(command, true);
        return (success, output.ToString());
    }

    [Fact]
    public void SetSessionIdKeepsTheTypedId()
    {
        var (success, output) = Run("r3_set_session_id", "\nsession-1\n");

        Assert.True(success);
        Assert.Equal("session-1", SharedContext.SessionId);
        Assert.Contains("Session ID set to: session-1", output);
    }

    [Fact]
    public void SetSessionIdCancelsAtEndOfInput()
    {
        var (success, output) = Run("r3_set_session_id");

        Assert.False(success);
        Assert.False(SharedContext.IsSessionIdSet);
        Assert.Contains("Session ID input cancelled.", output);
    }
}
