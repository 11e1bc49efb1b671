/*
 * Configures tracing from a file that lists the enabled kinds, then checks what Tracer.Misc writes
 * to the log named after the module. Only the configured kinds and errors are written, and a
 * block's Enter and Exit lines bracket whatever is traced inside it.
 */
using System.IO;
using Dazzle.DB;
using Xunit;

public class TracerTests
{
    [Fact]
    public void InitWritesTheModuleLogWithTheConfiguredKinds()
    {
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "log.conf"), "Warning, DebugDetails");
        TraceModule.Init(dir, "log.conf", "Tests", new string[0], null);
        try
        {
            Tracer.Misc.Trace("plain info {0}", 1);
            Tracer.Misc.Trace(TraceKind.Warning, "a warning {0}", 2);
            Assert.True(Tracer.Misc.IsEnabled(TraceKind.DebugDetails));
            using (Tracer.Misc.Block(TraceKind.Warning, "block {0}", "b"))
                Tracer.Misc.Error("an error {0}", "always");
            string log = File.ReadAllText(Path.Combine(dir, "Tests.log"));
            // Trace without a kind is not among the configured kinds, so the test expects nothing
            // to be written for it.
            Assert.DoesNotContain("plain info", log);
            Assert.Contains("[Misc] Warning: a warning 2", log);
            Assert.Contains("[Misc] Error: an error always", log);
            // The IndexOf comparisons prove order: the error traced inside the using must fall
            // between the Enter line, which comes from creating the block, and the Exit line,
            // which comes from disposing it.
            Assert.True(log.IndexOf("Enter: block b") < log.IndexOf("an error") && log.IndexOf("an error") < log.IndexOf("Exit: block b"));
        }
        finally
        {
            // Back to the default kinds for the other tests.
            TraceModule.Init(dir, "none.conf", "Tests", new string[0], null);
        }
    }
}
