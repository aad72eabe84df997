/*
 * Checks the network, content cache and log layers against the fixture. It covers paged public
 * data and an authenticated call after sign-in, and the mapping of an error status to
 * ApiException. It also covers the refresh, read, revalidate and remove cycle of the cache over a
 * local database, and the JSON line that ActivityLogService writes with the diagnostic context
 * attached.
 */
using System.Text.Json;
using GarnoNor.Core.Diagnostics;
using GarnoNor.Core.Exceptions;
using GarnoNor.Core.Models;
using GarnoNor.Infrastructure.Data;
using GarnoNor.Infrastructure.Diagnostics;
using GarnoNor.Infrastructure.Network;

namespace GarnoNor.Tests;

public class InfrastructureTests(StubFixture stub) : IClassFixture<StubFixture>
{
    [Fact]
    public async Task PageDataAndAnAuthenticatedCallAfterBaleSignIn()
    {
        var api = stub.NewApi();
        var articles = await api.GetAsync<ArticlePage>("articles?per_page=12&page=2");
        // Page 2 of 14 articles at 12 per page is the last page and holds ids 13 and 14.
        Assert.Equal((2, 2, 14), (articles.CurrentPage, articles.LastPage, articles.Total));
        Assert.Equal([13L, 14L], articles.Data.Select(a => a.Id));

        var session = await stub.SignInAsync(api);
        Assert.Equal(1, session.User.Id);
        var courses = await api.GetAsync<List<CourseSummary>>("my/courses");
        Assert.Contains(courses, course => course.IsOwned && course.Id == 2);
    }

    [Fact]
    public async Task FailureStatusBecomesApiException()
    {
        var api = stub.NewApi();
        var error = await Assert.ThrowsAsync<ApiException>(() => api.GetAsync<MessagePage>("messages?page=1"));
        // Without sign-in the messages endpoint answers 401, and the exception carries the status,
        // the error code and the server's message text.
        Assert.Equal((401, "unauthenticated"), (error.StatusCode, error.Code));
        Assert.Equal("ابتدا وارد حساب کاربری شوید.", error.Message);
    }

    [Fact]
    public async Task ContentIsRefreshedReadRevalidatedAndRemoved()
    {
        var database = new LocalDatabase(stub.AppOptions);
        await database.InitializeAsync();
        var cache = new ContentCacheService(stub.NewApi(), database);
        const string key = "public:course:2";
        // An unknown key reads as null before any refresh.
        Assert.Null(await cache.ReadAsync<CourseDetail>(key));

        var first = await cache.RefreshAsync<CourseDetail>(key, "courses/2");
        Assert.True(first.IsModified);
        Assert.Equal("دوره پیشرفته", (await cache.ReadAsync<CourseDetail>(key))!.Value.Title);

        // A second refresh of unchanged content reports IsModified as false and keeps the first
        // CachedAt, yet still returns the full value.
        var second = await cache.RefreshAsync<CourseDetail>(key, "courses/2");
        Assert.False(second.IsModified);
        Assert.Equal(first.CachedAt, second.CachedAt);
        Assert.Equal(2, second.Value.Sections.Count);

        await cache.RemoveAsync(key);
        Assert.Null(await cache.ReadAsync<CourseDetail>(key));
    }

    [Fact]
    public async Task LogEntryCarriesSessionOperationAndContext()
    {
        var log = new ActivityLogService(stub.AppOptions);
        using (DiagnosticContext.BeginOperation("playback", "lesson-7"))
        {
            await log.LogAsync("playback", "engine ready", new Dictionary<string, object?> { ["elapsed_ms"] = 12 });
        }

        // Each entry is one JSON line, and the last line is the one just written.
        using var entry = JsonDocument.Parse(File.ReadLines(log.LogFilePath).Last());
        var root = entry.RootElement;
        Assert.Equal(DiagnosticContext.SessionId, root.GetProperty("session_id").GetString());
        Assert.StartsWith("op_", root.GetProperty("operation_id").GetString());
        Assert.Equal("engine ready", root.GetProperty("message").GetString());
        Assert.Equal(12, root.GetProperty("context").GetProperty("elapsed_ms").GetInt32());
    }
}
