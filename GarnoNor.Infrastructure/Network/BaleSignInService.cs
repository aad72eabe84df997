using GarnoNor.Core.Interfaces;
using GarnoNor.Core.Models;

namespace GarnoNor.Infrastructure.Network;

/// <summary>
/// Sign-in through Bale: start, let the user approve at the start URL, poll until the approval
/// arrives, then take the session and use its token for the API.
/// </summary>
public sealed class BaleSignInService(IApiService api)
{
    /// <summary>
    /// Null when the request expired before it was approved.
    /// </summary>
    public async Task<StoredSession?> SignInAsync(Func<string, Task> openStartUrl, TimeSpan pollInterval, CancellationToken cancellationToken = default)
    {
        var start = await api.PostAsync<BaleStartResponse>("auth/bale/start", null, cancellationToken);
        if (!start.Ok || string.IsNullOrWhiteSpace(start.StartUrl) || string.IsNullOrWhiteSpace(start.PollToken))
        {
            throw new InvalidOperationException(start.Message ?? "ورود با بله آغاز نشد.");
        }

        await openStartUrl(start.StartUrl);
        var deadline = DateTimeOffset.UtcNow.AddSeconds(start.ExpiresIn ?? 300);
        while (DateTimeOffset.UtcNow < deadline)
        {
            var poll = await api.PostAsync<BalePollResponse>("auth/bale/poll", new { pollToken = start.PollToken }, cancellationToken);
            if (poll.Complete)
            {
                var session = await api.PostAsync<StoredSession>("auth/bale/session", new { pollToken = start.PollToken }, cancellationToken);
                api.SetAuthToken(session.Token);
                return session;
            }

            if (poll.Status == "expired") return null;
            await Task.Delay(pollInterval, cancellationToken);
        }

        return null;
    }
}
