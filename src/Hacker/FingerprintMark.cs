namespace BrineVel.App.Hacker;

/// <summary>
/// A numbered marker of the fingerprint puzzle: its centre and size in capture pixels.
/// </summary>
internal sealed record FingerprintMark(int Number, double X, double Y, double Size);
