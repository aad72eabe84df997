using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace GarnoNor.Core.Utilities;

/// <summary>
/// The kinds of network failure, used to tell the user why a request failed.
/// </summary>
public enum NetworkFailureKind
{
    Offline,
    Dns,
    LocalProxyUnavailable,
    Timeout,
    Connection
}
