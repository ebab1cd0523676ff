/*
 * Defines the season chat session contract: room members and participants, member profiles,
 * messages, mentions, joining, leaving and sending, with a Changed event for updates. The inert
 * implementation has no user or current room, returns empty lists and null profiles, never raises
 * Changed, and fails every send with its own status text.
 */
namespace BrineVel.App.SeasonChat;

internal sealed record ChatMention(ChatMessage Message, string AuthorName);

internal interface ISeasonChatSession : IDisposable
{
    bool Available { get; }
    string Status { get; }
    string UserId { get; }
    string? CurrentRoom { get; }
    event EventHandler Changed;
    IReadOnlyList<ChatMember> Members(string roomId);
    IReadOnlyList<ChatMember> Participants(string roomId);
    ChatMember? Profile(string userId);
    /// <summary>
    /// The default members derive the count from Members and answer profile loads synchronously
    /// from Profile; implementers can override either with a cheaper or remote lookup.
    /// </summary>
    int MemberCount(string roomId) => Members(roomId).Count;
    Task<ChatMember?> LoadProfileAsync(string userId, CancellationToken cancellationToken)
        => Task.FromResult(Profile(userId));
    IReadOnlyList<ChatMessage> Messages(string roomId);
    IReadOnlyList<ChatMention> Mentions { get; }
    void Join(string roomId);
    void Leave();
    Task SendAsync(string text, IReadOnlyCollection<string> mentionIds);
    void ReadMention(string messageId);
}

internal sealed class UnavailableSeasonChatSession : ISeasonChatSession
{
    public bool Available => false;
    public string Status => "聊天室服务尚未接通，当前仅可查看任务资料。";
    public string UserId => "";
    public string? CurrentRoom => null;
    /// <summary>
    /// Handlers are discarded on subscribe, so nothing is held and no event is raised.
    /// </summary>
    public event EventHandler? Changed { add { } remove { } }
    public IReadOnlyList<ChatMember> Members(string roomId) => [];
    public IReadOnlyList<ChatMember> Participants(string roomId) => [];
    public ChatMember? Profile(string userId) => null;
    public IReadOnlyList<ChatMessage> Messages(string roomId) => [];
    public IReadOnlyList<ChatMention> Mentions => [];
    public void Join(string roomId) { }
    public void Leave() { }
    public Task SendAsync(string text, IReadOnlyCollection<string> mentionIds)
        => Task.FromException(new InvalidOperationException(Status));
    public void ReadMention(string messageId) { }
    public void Dispose() { }
}
