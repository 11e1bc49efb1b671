using Dazzle.Model;
using Microsoft.Win32;
using Moq;
using Xunit;

public class PassthroughTests
{
    [Fact]
    public void WithoutTheSessionIdTheClientIsNotPassthroughAndAllowsEverything()
    {
        using (var key = Registry.LocalMachine.CreateSubKey(@"Software\Obrotro\Ica\Session\0\Connection"))
            key.SetValue("PublishedName", "Desktop");
        try
        {
            using (var trace = new TraceCapture())
            {
                var helper = new PassthroughClientHelper();
                // The session id comes from kernel32, which this machine lacks: the helper's own
                // catch reports the failure and treats the client as not in a session.
                Assert.Contains("Failed to check if running in passthrough session.", trace.Text);
                Assert.False(helper.IsPassthroughClient);
                Assert.Null(helper.PublishedAppName);
                var resource = new Mock<IResource>();
                resource.Setup(r => r.RID).Returns("Store.Desktop");
                Assert.True(helper.IsConnectionToResourceAllowed(resource.Object));
                Assert.True(helper.IsAppLaunchAllowed("Desktop"));
            }
        }
        finally
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Obrotro\Ica", false);
        }
    }
}
