/*
 * Wraps every call to the auth server: a request gets a cached bearer token, goes out through one
 * shared HttpClient under a 15-second budget, and comes back as a parsed JSON document or as an
 * AuthServerException. Transport failures become exceptions with status 0 and code OFFLINE or
 * TIMEOUT, and FromBody turns non-2xx answers into exceptions built from the server's error body.
 * The cached token is shared state: GetTokenAsync fills it under a one-permit semaphore, a 401
 * clears it for a single retry, and LogoutAsync or a signed-out session clears it. Callers own the
 * returned JsonDocument and must dispose it.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

using Serenity.Launcher.Infrastructure;
using Serenity.Launcher.Models;
using Serenity.Launcher.Services.Contracts;

namespace Serenity.Launcher.Services.AuthServer;

/// <summary>
/// A non-2xx answer from the auth server, carrying its stable <paramref name="code"/> (the API contract's
/// machine key) alongside the human-readable message.
/// </summary>
public sealed class AuthServerException(int status, string code, string message, DateTimeOffset? nextSelfResetAt = null) : Exception(message)
{
    /// <summary>
    /// HTTP status code of the answer, or 0 when no response was received.
    /// </summary>
    public int Status { get; } = status;

    public string Code { get; } = code;     // ACCOUNT_BANNED, KEY_NOT_FOUND, RESET_COOLDOWN, ...

    /// <summary>When the 7-day PC-lock reset unlocks again (only set for <c>RESET_COOLDOWN</c>).</summary>
    public DateTimeOffset? NextSelfResetAt { get; } = nextSelfResetAt;

    /// <summary>True when nothing reached the server's app layer: no connection, or it didn't answer in time.</summary>
    public bool IsTransport => Code is "OFFLINE" or "TIMEOUT";

    /// <summary>
    /// Builds the exception from a failed response body, so callers see the server's code and
    /// message instead of a bare status.
    /// </summary>
    public static AuthServerException FromBody(int status, string body)
    {
        // {"error":{"code":"...","message":"...","nextSelfResetAt"?:"..."}} - malformed body gets a generic
        // message rather than the deserializer's internals.
        try
        {
            using var doc = JsonDocument.Parse(body);
            var error = doc.RootElement.GetProperty("error");
            // A missing or null code falls back to "ERROR", so Code is never null.
            var code = error.TryGetProperty("code", out var c) ? c.GetString() ?? "ERROR" : "ERROR";
            var message = error.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "";
            // The reset time is read only when it is present as a JSON string; any other kind
            // leaves it null.
            DateTimeOffset? next = error.TryGetProperty("nextSelfResetAt", out var r) && r.ValueKind == JsonValueKind.String
                ? r.GetDateTimeOffset() : null;
            // A blank message is replaced, so the UI never shows empty text.
            return new AuthServerException(status, code,
                string.IsNullOrWhiteSpace(message) ? "Something went wrong. Please try again." : message, next);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // Reached when the body is not JSON, has no "error" property, or that property is not
            // an object; the status is kept, but the code and message are generic.
            return new AuthServerException(status, "ERROR", "Something went wrong. Please try again.");
        }
    }
}

/// <summary>
/// Plumbing the auth-server services share: one <see cref="HttpClient"/> and a single cached
/// launcher token from <see cref="ILauncherTokenSource"/>.
/// </summary>
public sealed class AuthServerApi : IDisposable
{
    // Whole-request budget.
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Web defaults serialize request bodies with camelCase property names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly ILauncherTokenSource _tokens;
    private readonly ILogService _log;
    private readonly HttpClient _http;
    /// <summary>
    /// One permit, so concurrent callers queue and at most one token fetch runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _tokenGate = new(1, 1);
    /// <summary>
    /// Read without the lock on the fast path; it is only replaced inside the gate or cleared to
    /// null.
    /// </summary>
    private LauncherToken? _token;

    public AuthServerApi(ILauncherTokenSource tokens, IAuthService auth, ILogService log)
    {
        _tokens = tokens;
        _log = log;
        // With cookies off, no state carries between requests beyond the bearer header, and
        // redirects come back as non-2xx answers instead of being followed. The client-wide
        // timeout is infinite because SendAsync enforces RequestTimeout per request.
        _http = new HttpClient(new SocketsHttpHandler { UseCookies = false, AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };
        _http.DefaultRequestHeaders.UserAgent.Add(new System.Net.Http.Headers.ProductInfoHeaderValue("SerenityLauncher", AppInfo.Version));
        _http.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

        // Dropping the session drops the token too.
        auth.SessionChanged += (_, _) => { if (auth.CurrentAccount is null) _token = null; };
    }

    public Task<JsonDocument> GetAsync(string path, CancellationToken ct)
        => SendAsync(HttpMethod.Get, path, body: null, ct);

    /// <summary>
    /// A null body becomes an empty object, so every POST sends "{}" as JSON; GET passes no body
    /// and sends no content.
    /// </summary>
    public Task<JsonDocument> PostAsync(string path, object? body, CancellationToken ct)
        => SendAsync(HttpMethod.Post, path, body ?? new { }, ct);

    /// <summary>Best-effort server-side token revoke; the token's expiry is the backstop.</summary>
    public async Task LogoutAsync()
    {
        // The token is taken and cleared first, so later requests mint a new token even if the
        // revoke call fails.
        var token = _token;
        _token = null;
        // An already expired token needs no revoke, so no request is made.
        if (token is null || token.ExpiresAt <= DateTimeOffset.UtcNow) return;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(token.AuthServer, "v1/me/logout"));
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token.Token);
            req.Content = JsonContent.Create(new { });
            // LogoutAsync takes no caller token, so it has its own 5-second limit, separate from
            // RequestTimeout.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // The response status is not inspected; any answer ends the call.
            using var response = await _http.SendAsync(req, cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Failures are only logged, never rethrown.
            _log.Error("Auth server logout failed (token expires on its own).", ex);
        }
    }

    private async Task<JsonDocument> SendAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        // Runs at most twice: attempt 0 uses the cached token, and attempt 1 runs only after a 401
        // on attempt 0.
        for (var attempt = 0; ; attempt++)
        {
            // On the retry, forceRefresh skips the cache, so a new token is fetched even if the
            // old one still looks valid.
            var token = await GetTokenAsync(forceRefresh: attempt > 0, ct).ConfigureAwait(false);
            // The leading slash is trimmed because a rooted path would resolve against the host
            // root and drop any path in the AuthServer base URI.
            using var req = new HttpRequestMessage(method, new Uri(token.AuthServer, path.TrimStart('/')));
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token.Token);
            if (body is not null) req.Content = JsonContent.Create(body, options: Json);

            // Linked to the caller's token, so either the caller or the 15-second budget can
            // cancel the request.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(RequestTimeout);
            HttpResponseMessage response;
            try
            {
                response = await _http.SendAsync(req, timeout.Token).ConfigureAwait(false);
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new AuthServerException(0, "TIMEOUT", "Licensing took too long to respond. Nothing was changed — try again.");
            }
            catch (HttpRequestException ex)
            {
                _log.Error($"Auth server request {method} {path} failed.", ex);
                // Status 0 with OFFLINE marks that no response arrived; IsTransport keys off this
                // code.
                throw new AuthServerException(0, "OFFLINE", "Can't reach the licensing server. Check your connection and try again.");
            }
            using (response)
            {
                // Reading the body counts against the same budget as sending.
                var raw = await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                    return JsonDocument.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw);

                var ex = AuthServerException.FromBody((int)response.StatusCode, raw);
                _log.Info($"Auth server {method} {path} -> {(int)response.StatusCode} {ex.Code}");
                // Example: a revoked token gives a 401 on attempt 0, so the cache is cleared and
                // the loop runs again with a fresh token. A second 401 on attempt 1 is thrown like
                // any other error.
                if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
                {
                    _token = null;   // expired or revoked: mint one fresh and try once more
                    continue;
                }
                throw ex;
            }
        }
    }

    private async Task<LauncherToken> GetTokenAsync(bool forceRefresh, CancellationToken ct)
    {
        var token = _token;
        // Fast path without the lock. A token within 60 seconds of expiry counts as stale, so one
        // expiring in 45 seconds is refreshed before use.
        if (!forceRefresh && token is not null && token.ExpiresAt > DateTimeOffset.UtcNow.AddSeconds(60)) return token;

        await _tokenGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            token = _token;
            // Checked again under the lock, so callers that waited reuse the token the first
            // caller fetched; forceRefresh always fetches.
            if (!forceRefresh && token is not null && token.ExpiresAt > DateTimeOffset.UtcNow.AddSeconds(60)) return token;
            // Stores and returns the new token in one step; if the fetch throws, the previous
            // value stays.
            return _token = await _tokens.GetLauncherTokenAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _tokenGate.Release();
        }
    }

    public void Dispose()
    {
        _http.Dispose();
        _tokenGate.Dispose();
    }
}
