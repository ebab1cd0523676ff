/*
 * Signs in to the account server and then reads and writes season progress over one HttpClient.
 * SignInAsync posts the name and password to sign-in, stores the returned token as the client's
 * default header and publishes the profile in Snapshot. The progress calls share that client, so
 * they carry the token only after a sign-in has succeeded. A refused sign-in throws
 * InvalidOperationException, an empty reply throws InvalidDataException, and a failed write throws
 * through EnsureSuccessStatusCode.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using BrineVel.App.SeasonChat;

namespace BrineVel.Auth;

internal sealed record ProductAccountProfile(string UserId, string UserName);

/// <summary>
/// Starts unauthenticated with a null Profile; only SignInAsync sets IsAuthenticated to true, and
/// it always sets a profile with it.
/// </summary>
internal sealed record ProductAccountSnapshot(bool IsAuthenticated, ProductAccountProfile? Profile);

/// <summary>
/// The account server's client. After SignInAsync every request carries the session's bearer
/// token; progress is asked for by catalog id and this client's catalog revision:
/// users/{userId}/season-progress/season-tasks?catalogRevision=1.
/// </summary>
internal sealed class ProductAccountSession : IDisposable
{
    private sealed record Setting(Uri BaseAddress);
    private sealed record SignInReply(string Token, string UserId, string UserName);

    private readonly HttpClient _http;

    internal ProductAccountSession(Uri baseAddress) => _http = new() { BaseAddress = baseAddress };

    /// <summary>
    /// Reads account.json beside the executable: {"BaseAddress": "http://127.0.0.1:5080/"}.
    /// </summary>
    internal static Uri ConfiguredBaseAddress()
        => JsonSerializer.Deserialize<Setting>(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "account.json")))
            ?.BaseAddress ?? throw new InvalidDataException("account.json 未写明账号服务地址。");

    internal ProductAccountSnapshot Snapshot { get; private set; } = new(false, null);

    internal async Task SignInAsync(string userName, string password, CancellationToken token)
    {
        using HttpResponseMessage response = await _http.PostAsJsonAsync(
            "sign-in", new { UserName = userName, Password = password }, token);
        // Any non-success status gets the wrong-credentials message; the header and Snapshot keep
        // their earlier values.
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException("登录失败：用户名或密码不正确。");
        SignInReply reply = await response.Content.ReadFromJsonAsync<SignInReply>(token)
            ?? throw new InvalidDataException("登录响应为空。");
        // A later sign-in overwrites this header, so every request after it uses the newest token.
        _http.DefaultRequestHeaders.Authorization = new("Bearer", reply.Token);
        // Snapshot is updated only after the token is in place, so a caller that sees
        // IsAuthenticated can already make authorized calls.
        Snapshot = new(true, new(reply.UserId, reply.UserName));
    }

    /// <summary>
    /// A non-success status throws from GetFromJsonAsync; the query always adds
    /// SeasonTaskCatalog.CatalogRevision, whatever catalog id is asked for.
    /// </summary>
    internal async Task<SeasonProgressSnapshot> GetSeasonProgressAsync(string userId, string catalogId, CancellationToken token)
        => await _http.GetFromJsonAsync<SeasonProgressSnapshot>(
            $"users/{userId}/season-progress/{catalogId}?catalogRevision={SeasonTaskCatalog.CatalogRevision}", token)
            ?? throw new InvalidDataException("进度响应为空。");

    /// <summary>
    /// The write names its own catalog id and revision.
    /// </summary>
    internal async Task<SeasonProgressResult> WriteSeasonProgressAsync(string userId, SeasonProgressWrite write, CancellationToken token)
    {
        using HttpResponseMessage response = await _http.PostAsJsonAsync($"users/{userId}/season-progress", write, token);
        // Throws HttpRequestException on a failed status before the body is read.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<SeasonProgressResult>(token)
            ?? throw new InvalidDataException("进度响应为空。");
    }

    /// <summary>
    /// The client goes with the session, so no call works after this.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
