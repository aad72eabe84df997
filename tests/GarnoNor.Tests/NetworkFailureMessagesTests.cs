/*
 * Checks that NetworkFailureMessages.ToUserMessage picks a distinct message for each failure kind,
 * passes server and page messages through, and returns the fallback otherwise. One test provokes a
 * real refused connection by pointing the process-wide default proxy at a just-freed loopback
 * port.
 */
using System.Net;
using System.Net.Sockets;
using GarnoNor.Core.Exceptions;
using GarnoNor.Core.Utilities;

namespace GarnoNor.Tests;

[Collection(nameof(NetworkFailureMessagesTests))]
public class NetworkFailureMessagesTests
{
    private const string Fallback = "fallback";

    /// <summary>
    /// Only the start of each message is checked. A TaskCanceledException wrapping TimeoutException
    /// counts as a timeout, while one without an inner exception is expected to get the fallback.
    /// </summary>
    public static TheoryData<Exception, string> Failures => new()
    {
        { new HttpRequestException(HttpRequestError.NameResolutionError, "dns", new SocketException((int)SocketError.HostNotFound)), "نشانی سرور پیدا نشد" },
        { new HttpRequestException("down", new SocketException((int)SocketError.NetworkUnreachable)), "اتصال اینترنت برقرار نیست" },
        { new HttpRequestException(HttpRequestError.ProxyTunnelError, "proxy"), "پراکسی یا VPN" },
        { new TaskCanceledException("timeout", new TimeoutException()), "پاسخ سرور بیش از حد طول کشید" },
        { new HttpRequestException("reset", new SocketException((int)SocketError.ConnectionReset)), "ارتباط با سرور برقرار نشد" },
        { new ApiException("پیام سرور", 422), "پیام سرور" },
        { new InvalidOperationException("پیام صفحه"), "پیام صفحه" },
        { new TaskCanceledException("user cancelled"), Fallback },
        { new FormatException("bad"), Fallback },
    };

    [Theory]
    [MemberData(nameof(Failures))]
    public void EachFailureGetsItsOwnMessage(Exception exception, string expectedStart)
    {
        Assert.StartsWith(expectedStart, NetworkFailureMessages.ToUserMessage(exception, Fallback));
    }

    [Fact]
    public async Task RefusedLoopbackProxyIsReportedAsLocalProxy()
    {
        // Kept so the finally block restores the process-wide proxy for later tests.
        var previous = HttpClient.DefaultProxy;
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 lets the OS choose a free port; stopping the listener right after leaves nothing
        // accepting there, so connecting to the proxy is refused.
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{port}");
        try
        {
            using var client = new HttpClient();
            // The request goes through the refused proxy, so it fails before reaching the reserved
            // .invalid host.
            var exception = await Assert.ThrowsAsync<HttpRequestException>(() => client.GetAsync("http://hub.invalid/"));
            Assert.StartsWith("پراکسی یا VPN", NetworkFailureMessages.ToUserMessage(exception, Fallback));
        }
        finally
        {
            HttpClient.DefaultProxy = previous;
        }
    }
}

/// <summary>The proxy test changes HttpClient.DefaultProxy for the process, so it runs alone.</summary>
[CollectionDefinition(nameof(NetworkFailureMessagesTests), DisableParallelization = true)]
public class GlobalProxyCollection;
