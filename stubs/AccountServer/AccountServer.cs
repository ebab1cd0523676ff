// Stand-in for the account server: signs in any user name with a non-empty password and keeps each
// user's season-task progress in memory, by the same sync rules as the app's SeasonProgressState.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrineVel.Stubs;

public sealed record SignIn(string UserName, string Password);
public sealed record SignedIn(string Token, string UserId, string UserName);
public sealed record Goal(string TaskId, string GoalId);
public sealed record Change(string TaskId, string GoalId, bool Completed, bool Seen);
public sealed record Write(string OperationId, string CatalogId, int CatalogRevision, Change[] Changes);
public sealed record Snapshot(string UserId, string CatalogId, int CatalogRevision, int Revision, Goal[] Completed);
public sealed record Result(string OperationId, bool Accepted, Snapshot Snapshot);

/// <summary>
/// Listens on 127.0.0.1 at the port given, or a free one for port 0, until Dispose. Requests are
/// served one at a time, so the maps need no lock. A user's id is derived from the name's hash, so
/// it stays the same across sign-ins and restarts.
/// </summary>
public sealed class AccountServer : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, string> _users = [];                              // token -> user id
    private readonly Dictionary<(string, string, int), Snapshot> _progress = [];          // user, catalog, revision
    private readonly Dictionary<(string, string), Result> _answers = [];                  // user, operation id

    public Uri BaseAddress { get; }

    public AccountServer(int port)
    {
        if (port == 0)
        {
            TcpListener probe = new(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        BaseAddress = new($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseAddress.ToString());
        _listener.Start();
        _ = ServeAsync();
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; } // Dispose stopped the listener.
            using HttpListenerResponse response = context.Response;
            (int status, object? body) = (400, null);
            try { (status, body) = Handle(context.Request); } catch { } // A malformed request gets 400.
            response.StatusCode = status;
            if (body is not null) await response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(body, Json));
        }
    }

    /// <summary>
    /// POST sign-in; GET users/{id}/season-progress/{catalog}?catalogRevision=N; POST
    /// users/{id}/season-progress with a write. Progress routes need that user's bearer token.
    /// </summary>
    private (int, object?) Handle(HttpListenerRequest request)
    {
        string[] path = request.Url!.AbsolutePath.Trim('/').Split('/');
        if (request.HttpMethod == "POST" && path is ["sign-in"])
        {
            SignIn? body = JsonSerializer.Deserialize<SignIn>(request.InputStream, Json);
            if (string.IsNullOrEmpty(body?.UserName) || string.IsNullOrEmpty(body.Password)) return (401, null);
            string userId = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(body.UserName))).ToString("D"), token = Guid.NewGuid().ToString("N");
            _users[token] = userId;
            return (200, new SignedIn(token, userId, body.UserName));
        }
        if (path is not ["users", var user, "season-progress", ..]
            || _users.GetValueOrDefault(request.Headers["Authorization"]?.Replace("Bearer ", "") ?? "") != user) return (401, null);
        if (request.HttpMethod == "GET" && path is [_, _, _, var catalog])
            return (200, Current(user, catalog, int.Parse(request.QueryString["catalogRevision"] ?? "")));
        if (request.HttpMethod != "POST" || path.Length != 3) return (404, null);
        Write write = JsonSerializer.Deserialize<Write>(request.InputStream, Json)!;
        if (_answers.TryGetValue((user, write.OperationId), out Result? first)) return (200, first);
        // Applied whole while every goal still has the value the client saw, or already the new one.
        Snapshot now = Current(user, write.CatalogId, write.CatalogRevision);
        bool accepted = write.Changes.All(c => now.Completed.Contains(new(c.TaskId, c.GoalId)) is var done
            && (done == c.Seen || done == c.Completed));
        if (accepted) now = _progress[(user, write.CatalogId, write.CatalogRevision)] = now with
        {
            Revision = now.Revision + 1,
            Completed = [.. now.Completed.Where(g => !write.Changes.Any(c => c.TaskId == g.TaskId && c.GoalId == g.GoalId)),
                .. write.Changes.Where(c => c.Completed).Select(c => new Goal(c.TaskId, c.GoalId))],
        };
        return (200, _answers[(user, write.OperationId)] = new(write.OperationId, accepted, now));
    }

    private Snapshot Current(string user, string catalog, int revision)
        => _progress.GetValueOrDefault((user, catalog, revision)) ?? new(user, catalog, revision, 0, []);

    public void Dispose() => _listener.Close();
}
