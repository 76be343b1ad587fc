/*
 * Hosts the package server in-process through WebApplicationFactory, points its storage setting at
 * a fresh temp folder, and registers itself as a logger provider so that formatted log messages
 * collect in Log. Login posts credentials and returns the tokens, and Client builds an HttpClient
 * that sends a token as a Bearer header. Tests use Log to recover confirmation keys that the API
 * does not return. Because test classes share one instance through IClassFixture, both the log and
 * the server state persist across that class's tests.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Logging;
using Selvaria.Idm.Shared.Models;

namespace IotControl.Tests;

/// <summary>
/// The package server stand-in hosted in-process, its binaries in a temp folder and its log kept.
/// </summary>
public class ServerFixture : WebApplicationFactory<Program>, ILoggerProvider, ILogger
{
    /// <summary>
    /// A concurrent queue is used because log calls can arrive from server request threads while a
    /// test reads the queue.
    /// </summary>
    public ConcurrentQueue<string> Log { get; } = new();
    /// <summary>
    /// The Guid keeps each fixture's storage folder unique.
    /// </summary>
    public string Storage { get; } = Path.Combine(Path.GetTempPath(), "iotpkg-" + Guid.NewGuid());

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("Storage:Folder", Storage);
        builder.ConfigureLogging(l => l.AddProvider(this));
    }

    public async Task<TokensModel> Login(string user, string password)
    {
        var response = await CreateClient().PostAsJsonAsync("api/user/login", new ApiRequestLogin { UserName = user, Password = password });
        response.EnsureSuccessStatusCode();
        // EnsureSuccessStatusCode has already thrown on failure, so a body is expected here.
        return (await response.Content.ReadFromJsonAsync<TokensModel>())!;
    }

    public HttpClient Client(Guid token)
    {
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.ToString());
        return client;
    }

    /// <summary>
    /// Every category gets this same logger, and IsEnabled accepts every level, so all messages
    /// reach one queue.
    /// </summary>
    ILogger ILoggerProvider.CreateLogger(string categoryName) => this;
    IDisposable? ILogger.BeginScope<TState>(TState state) => null;
    bool ILogger.IsEnabled(LogLevel logLevel) => true;
    void ILogger.Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        => Log.Enqueue(formatter(state, exception));
}
