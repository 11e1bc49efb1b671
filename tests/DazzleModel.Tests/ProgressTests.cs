/*
 * Covers the two shared progress objects and the dispatcher wrapper. The null progress ignores
 * Cancel and Retry and writes itself into a dump. The dummy progress reports on the dispatcher, so
 * the test pumps a frame until it finishes. The wrapper keeps the dispatcher of the thread that
 * first read it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Threading;
using System.Xml;
using Dazzle.Model;
using Xunit;

public class ProgressTests
{
    [Fact]
    public void NullProgressIsSharedInertAndDumpsItself()
    {
        var progress = NullProgressInfo.Singleton;
        Assert.Same(progress, NullProgressInfo.Singleton);
        progress.Cancel();
        progress.Retry();
        Assert.False(progress.InProgress);
        Assert.Equal(JobType.None, progress.Job);

        var doc = new XmlDocument();
        doc.LoadXml("<Dump/>");
        // Appends one element whose attributes are Job, Percentage, InProgress and ErrorType.
        progress.DbDumpChild(doc.DocumentElement, "");
        Assert.Equal("<Dump><NullProgressInfo Job=\"None\" Percentage=\"0\" InProgress=\"False\" ErrorType=\"None\" /></Dump>",
            doc.OuterXml);
    }

    [Fact]
    public void DummyProgressRunsFromOneToAHundredOnTheDispatcher()
    {
        var progress = DummyProgressInfo.Singleton;
        var percentages = new List<double>();
        var inProgress = new List<bool>();
        // The frame pumps until InProgress turns false, or until the 10-second timer stops it, so
        // the test cannot hang.
        var frame = new DispatcherFrame();
        progress.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == "Percentage")
                percentages.Add(progress.Percentage);
            else
            {
                inProgress.Add(progress.InProgress);
                if (!progress.InProgress)
                    frame.Continue = false;
            }
        };
        var timeout = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        timeout.Tick += (s, e) => frame.Continue = false;
        timeout.Start();

        // Changes arrive on this thread's dispatcher, so nothing is recorded until PushFrame runs
        // the frame.
        progress.Run();
        Dispatcher.PushFrame(frame);
        timeout.Stop();

        Assert.Equal(new[] { true, false }, inProgress);
        // Twenty-one notifications with 1 first and 96 second to last fit steps of 5 from 1 to 96,
        // followed by 100.
        Assert.Equal(1, percentages[0]);
        Assert.Equal(96, percentages[percentages.Count - 2]);
        Assert.Equal(100, progress.Percentage);
        Assert.Equal(21, percentages.Count);
        Assert.Equal(JobType.Install, progress.Job);
    }

    [Fact]
    public void CurrentDispatcherWrapperKeepsTheDispatcherOfItsFirstThread()
    {
        IDispatcher wrapper = null;
        var ready = new ManualResetEvent(false);
        var done = new ManualResetEvent(false);
        bool accessOnOwnThread = false;
        // The wrapper is first read on a new thread, so it binds there; that thread waits on done
        // to stay alive while the checks run.
        var uiThread = new Thread(() =>
        {
            wrapper = CurrentDispatcherWrapper.Instance;
            accessOnOwnThread = wrapper.CheckAccess();
            ready.Set();
            done.WaitOne();
        });
        uiThread.Start();
        ready.WaitOne();

        Assert.Same(uiThread, wrapper.Thread);
        Assert.False(wrapper.CheckAccess());
        // Invoke is left out: Mono's Dispatcher does not implement Invoke(Delegate, ...).
        Assert.Same(uiThread, wrapper.DispatcherObject.Thread);

        Assert.True(accessOnOwnThread);
        done.Set();
        Assert.True(uiThread.Join(5000));
    }
}
