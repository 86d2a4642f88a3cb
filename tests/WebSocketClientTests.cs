using System.Net;
using System.Net.Security;
using Xunit;

/// <summary>
/// Compiled into the 001 and 002 test projects, each against its own part's NetComponent.WebSocketClient.
/// </summary>
public class WebSocketClientTests
{
    [Fact]
    public void AWebSocketConnectLeavesTheProcessCertificateCheckAsItIs()
    {
        RemoteCertificateValidationCallback check = (sender, certificate, chain, errors) => errors == SslPolicyErrors.None;
        ServicePointManager.ServerCertificateValidationCallback = check;
        // Nothing listens on port 1 of this machine, so the connect fails.
        Assert.False(new NetComponent.WebSocketClient(1).connect());
        Assert.Same(check, ServicePointManager.ServerCertificateValidationCallback);
        ServicePointManager.ServerCertificateValidationCallback = null;
    }
}
