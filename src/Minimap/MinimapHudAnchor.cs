namespace BrineVel.App.Minimap;

/// <summary>
/// Which live HUD structures may anchor minimap placement before OCR / layout fallbacks.
/// </summary>
internal enum MinimapHudAnchor
{
    /// <summary>No live HUD structure anchoring (calibration and manual placement only).</summary>
    None,

    /// <summary>Bottom-right operator vitals plate walls (multiple HUD styles).</summary>
    Operator,

    /// <summary>Squad rail below operator plate — structured team HUD with custom voice button.</summary>
    TeamVoice,

    /// <summary>Compact in-match squad / quad column — <c>FRIENDLIES</c> from a squad lock row, or spatial overlay chrome.</summary>
    SquadVoice,

    /// <summary>Both voice-style columns visible: pick the one whose content band overlaps the minimap slot (team hierarchy when bands tie).</summary>
    VoicePair
}
