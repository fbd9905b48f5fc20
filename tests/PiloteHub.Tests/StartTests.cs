/*
 * Drives the engine as its interface does: the program started, JSON lines in, replies read.
 */
using Xunit;

namespace PiloteHub.Tests;

public class StartTests
{
    [Fact]
    public void HelloGarbageUnknownSettingsAndExit()
    {
        string data;
        using (var p = new EngineProcess())
        {
            data = p.Data;
            // The engine sends hello unprompted, before any command.
            Assert.Equal("hello", p.Next().GetProperty("type").GetString());
            p.Send("garbage {");
            // Call reads up to the result with id 2, so any reply to the garbage line is skipped
            // over and only kept in Messages.
            var r = p.Call(2, "nope");
            Assert.False(r.GetProperty("ok").GetBoolean());
            Assert.Contains("nope", r.GetProperty("error").GetString());
            Assert.True(p.Ask(1, "settings.save", """{"includeUpdates":true}""").GetProperty("includeUpdates").GetBoolean());
            // exit needs no id; the process must then end with code 0.
            p.Send("""{"cmd":"exit"}""");
            Assert.True(p.Process.WaitForExit(20000));
            Assert.Equal(0, p.Process.ExitCode);
        }

        using var q = new EngineProcess(data);
        // A new engine on the same data folder sees the saved setting, so settings.save writes to
        // disk.
        Assert.True(q.Ask(3, "init").GetProperty("settings").GetProperty("includeUpdates").GetBoolean());
    }
}
