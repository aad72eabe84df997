/*
 * Sorts exceptions from network calls into a few failure kinds and maps each kind to a Persian
 * message. Classify checks for a time-out first. For HTTP and socket errors only, it then checks
 * name resolution, a down or unreachable network and a failed local proxy, in that order. Any
 * other HTTP or socket error counts as a general connection failure. Any other exception gets no
 * kind, so the caller's fallback applies.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace GarnoNor.Core.Utilities;

public enum NetworkFailureKind
{
    Offline,
    Dns,
    LocalProxyUnavailable,
    Timeout,
    Connection
}

/// <summary>
/// Turns a failure into the sentence the user sees. An ApiException or InvalidOperationException
/// already carries a message for the user; a network failure gets the sentence of its kind; anything
/// else gets the caller's fallback.
/// </summary>
public static class NetworkFailureMessages
{
    public static string ToUserMessage(Exception exception, string fallback)
    {
        if (exception is GarnoNor.Core.Exceptions.ApiException or InvalidOperationException)
        {
            return exception.Message;
        }

        return Classify(exception) switch
        {
            NetworkFailureKind.Offline => "اتصال اینترنت برقرار نیست. پس از اتصال به شبکه دوباره تلاش کنید.",
            NetworkFailureKind.Dns => "نشانی سرور پیدا نشد. تنظیمات DNS یا اتصال اینترنت را بررسی کنید.",
            NetworkFailureKind.LocalProxyUnavailable => "پراکسی یا VPN تنظیم‌شده روی این دستگاه پاسخ نمی‌دهد. آن را روشن یا غیرفعال کنید و دوباره تلاش کنید.",
            NetworkFailureKind.Timeout => "پاسخ سرور بیش از حد طول کشید. کمی بعد دوباره تلاش کنید.",
            NetworkFailureKind.Connection => "ارتباط با سرور برقرار نشد. اتصال اینترنت را بررسی و دوباره تلاش کنید.",
            _ => fallback
        };
    }

    private static NetworkFailureKind? Classify(Exception exception)
    {
        // HttpClient reports its own time-out as a cancellation wrapping a TimeoutException.
        if (exception is TimeoutException || exception is TaskCanceledException { InnerException: TimeoutException })
        {
            return NetworkFailureKind.Timeout;
        }

        if (exception is not (HttpRequestException or SocketException))
        {
            return null;
        }

        var request = exception as HttpRequestException;
        // The socket error may be the exception itself or nested inside an HttpRequestException,
        // so the inner chain is searched.
        var socket = exception as SocketException ?? FindInner<SocketException>(exception);
        // DNS is tested first so that a failed name lookup is not reported as a plain connection
        // failure. TryAgain and NoData are also results of name lookup.
        if (request?.HttpRequestError == HttpRequestError.NameResolutionError
            || socket?.SocketErrorCode is SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData)
        {
            return NetworkFailureKind.Dns;
        }

        if (socket?.SocketErrorCode is SocketError.NetworkDown or SocketError.NetworkUnreachable)
        {
            return NetworkFailureKind.Offline;
        }

        if (request?.HttpRequestError == HttpRequestError.ProxyTunnelError
            || (socket?.SocketErrorCode == SocketError.ConnectionRefused && UsesLoopbackProxy()))
        {
            return NetworkFailureKind.LocalProxyUnavailable;
        }

        return NetworkFailureKind.Connection;
    }

    private static bool UsesLoopbackProxy()
    {
        // Only the configured proxy is read here; nothing is sent to the probe address.
        var probe = new Uri("https://hub.invalid/");
        var proxy = HttpClient.DefaultProxy.GetProxy(probe);
        // GetProxy returns the destination itself when no proxy applies, so both that result and
        // null mean no proxy.
        return proxy is not null && proxy != probe && proxy.IsLoopback;
    }

    private static T? FindInner<T>(Exception exception) where T : Exception
    {
        for (var current = exception.InnerException; current is not null; current = current.InnerException)
        {
            if (current is T match)
            {
                return match;
            }
        }

        return null;
    }
}
