namespace BrineVel.App;

/// <summary>
/// What a gate holds: the value, when it was last seen, whether it was seen again at a later time,
/// and whether it is only held while observations are missing.
/// </summary>
internal sealed record MapEvidence<T>(T Value, DateTimeOffset EvidenceAt, bool Confirmed, bool Holding = false);

/// <summary>
/// Holds the last value seen for <c>hold</c> while observations are missing: seen at 0 ms, missing
/// at 500 ms gives Holding with EvidenceAt 0; missing past the hold gives null. A value seen again at
/// a later time is Confirmed; a different value replaces it and starts unconfirmed, unless
/// <c>confirmFirstSighting</c> confirms every first sighting.
/// </summary>
internal sealed class MapEvidenceGate<T>(TimeSpan hold, bool confirmFirstSighting) where T : class
{
    internal MapEvidence<T>? Current { get; private set; }

    internal MapEvidence<T>? Observe(T? value, DateTimeOffset at)
    {
        if (value is null)
        {
            if (Current is { } held && at - held.EvidenceAt <= hold) return held with { Holding = true };
            return Current = null;
        }
        return Current = Current is { } seen && Equals(seen.Value, value)
            ? new(value, at, seen.Confirmed || at > seen.EvidenceAt)
            : new(value, at, confirmFirstSighting);
    }

    internal void Reset() => Current = null;
}
