/*
 * Adds itself to the trace listeners when built and appends every traced message to one buffer
 * until disposed, which removes it again so later traces stop reaching it.
 */
using System.Diagnostics;
using System.Text;

/// <summary>
/// Collects what the code traces, from any thread, while it is alive.
/// </summary>
sealed class TraceCapture : TraceListener
{
    /// <summary>
    /// Also serves as the lock that Write, WriteLine and Text share, so appends from several
    /// threads don't interleave.
    /// </summary>
    readonly StringBuilder text = new StringBuilder();

    public TraceCapture()
    {
        Trace.Listeners.Add(this);
    }

    public string Text
    {
        get { lock (text) return text.ToString(); }
    }

    public override void Write(string message)
    {
        lock (text)
            text.Append(message);
    }

    public override void WriteLine(string message)
    {
        lock (text)
            text.AppendLine(message);
    }

    protected override void Dispose(bool disposing)
    {
        Trace.Listeners.Remove(this);
        base.Dispose(disposing);
    }
}
