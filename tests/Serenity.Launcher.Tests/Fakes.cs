/*
 * Test doubles for the launcher: a loopback HTTP server whose replies each test scripts, plus log,
 * toast and browser services that do nothing or only record. It also holds shared JSON fixtures.
 * The server runs its accept loop on a background task and serves each request on its own task. It
 * records every request in a thread-safe queue before asking Answer for the reply, so tests can
 * check both what was sent and in what order.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using Serenity.Launcher.Services.Contracts;

namespace Serenity.Launcher.Tests;

/// <summary>
/// A loopback HTTP server standing in for the account and licensing servers. Each request is logged as
/// "METHOD path Bearer token body" and answered by <see cref="Answer"/>; status 0 never answers.
/// </summary>
public sealed class FakeServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public FakeServer()
    {
        // Binding to port 0 makes the system pick a free port. The listener is then released so
        // that HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Uri = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
        probe.Stop();
        // HttpListener prefixes must end in a slash, which the built Uri supplies.
        _listener.Prefixes.Add(Uri.AbsoluteUri);
        _listener.Start();
        // The loop is not awaited, so the constructor returns once listening has started.
        _ = Task.Run(ListenAsync);
    }

    public Uri Uri { get; }

    public ConcurrentQueue<string> Log { get; } = new();

    /// <summary>
    /// The default reply refuses every request with 403 until a test sets its own.
    /// </summary>
    public Func<string, (int Status, string Body)> Answer { get; set; } = _ => (403, "{}");

    public int Count(string prefix) => Log.Count(l => l.StartsWith(prefix));

    private async Task ListenAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose closes the listener, and that ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            // Serving on a separate task means a request left unanswered under status 0 does not
            // hold up later ones.
            _ = Task.Run(() => ServeAsync(context));
        }
    }

    private async Task ServeAsync(HttpListenerContext context)
    {
        var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
        // The Authorization value already reads "Bearer s1", giving for example "POST
        // v1/auth/logout Bearer s1 " followed by the body. Without the header, that slot is empty.
        var line = $"{context.Request.HttpMethod} {context.Request.Url!.AbsolutePath.TrimStart('/')} {context.Request.Headers["Authorization"]} {body}";
        Log.Enqueue(line);
        var (status, text) = Answer(line);
        // Returning here leaves the response open, so the client never gets a reply.
        if (status == 0) return;
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        var bytes = Encoding.UTF8.GetBytes(text);
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    public void Dispose() => _listener.Close();
}

public sealed class NullLog : ILogService
{
    public string LogDirectory => "";

    public void Info(string message) { }

    public void Error(string message, Exception? ex = null) { }
}

public sealed class Toasts : IToastService
{
    /// <summary>
    /// Records each toast so tests can check that none or some were shown.
    /// </summary>
    public List<(string Title, string? Message, ToastKind Kind)> Shown { get; } = new();

    public void Show(string title, string? message = null, ToastKind kind = ToastKind.Info) => Shown.Add((title, message, kind));
}

public sealed class Browser : IBrowserService
{
    public void OpenWebsite(string path) { }
}

internal static class TestData
{
    /// <summary>Keeps the launcher's files (the remembered session) in a scratch folder.</summary>
    [ModuleInitializer]
    internal static void UseScratchAppData()
        => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("serenity-launcher-").FullName);

    /// <summary>
    /// Account JSON reused by the fake replies. The tests see displayUsername as Handle "Mira" and
    /// username as Username "mira".
    /// </summary>
    public const string Account =
        """{"id":"a1","username":"mira","displayUsername":"Mira","uid":42,"email":"mira@example.com","emailVerified":true}""";

    /// <summary>
    /// The triple dollar signs keep the JSON's single and double braces literal, so only the
    /// triple-brace holes are interpolated.
    /// </summary>
    public static string Error(string code, string message) => $$$"""{"error":{"code":"{{{code}}}","message":"{{{message}}}"}}""";

    /// <summary>
    /// Licence status and product availability can be varied, while the other fields stay fixed for
    /// the mapping tests.
    /// </summary>
    public static string License(string status = "ACTIVE", string product = "AVAILABLE") => $$"""
        {"id":"L1","product":{"slug":"aurora","name":"Aurora","status":"{{product}}"},"plan":{"label":"30 days"},
         "keyHint":"ABCD","status":"{{status}}","lifetime":false,"redeemedAt":"2026-01-01T00:00:00Z",
         "expiresAt":"2026-01-31T00:00:00Z","canActivate":true,"pcLocked":false,"nextSelfResetAt":"2026-01-08T00:00:00Z"}
        """;
}
