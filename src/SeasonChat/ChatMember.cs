/*
 * Plain immutable records of a chat member and a chat message.
 */
namespace BrineVel.App.SeasonChat;

internal sealed record ChatMember(string UserId, string Name);

internal sealed record ChatMessage(string Id, string AuthorId, string Text, DateTimeOffset At);
