using GarnoNor.Core.Configuration;
using GarnoNor.Core.Models;
using GarnoNor.HubStub;
using GarnoNor.Infrastructure.Network;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace GarnoNor.Tests;

/// <summary>
/// The stand-in hub on a free loopback port, and a temporary folder, for one test class.
/// </summary>
public sealed class StubFixture : IAsyncLifetime
{
    private WebApplication? app;

    public string BaseUrl { get; private set; } = string.Empty;
    public HubState State { get; private set; } = null!;
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "garnonor-tests-" + Guid.NewGuid().ToString("N"));

    public AppOptions AppOptions => new()
    {
        DatabasePath = Path.Combine(Folder, "garnonor.db"),
        LogsPath = Path.Combine(Folder, "Logs"),
        DownloadsPath = Path.Combine(Folder, "Downloads")
    };

    public async Task InitializeAsync()
    {
        app = HubStubServer.Build(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        BaseUrl = app.Urls.First() + "/api/v1/";
        State = app.Services.GetRequiredService<HubState>();
        Directory.CreateDirectory(Folder);
    }

    public ApiService NewApi() => new(new ApiOptions { BaseUrl = BaseUrl, TimeoutSeconds = 10, RetryCount = 1 });

    /// <summary>
    /// The Bale flow as the program runs it; the approve page is opened as a browser would.
    /// </summary>
    public async Task<StoredSession> SignInAsync(ApiService api)
    {
        using var browser = new HttpClient();
        var session = await new BaleSignInService(api).SignInAsync(
            async url => (await browser.GetAsync(url)).EnsureSuccessStatusCode(),
            TimeSpan.FromMilliseconds(50));
        return session!;
    }

    public async Task DisposeAsync()
    {
        if (app is not null) await app.DisposeAsync();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
