namespace FfbDoctor.Core.Telemetry;

/// <summary>
/// Where FFB data sits inside a game's physics page. Assetto Corsa, Assetto Corsa Evo and Assetto
/// Corsa Rally all use the classic Kunos AC 1 offsets for these fields, so one definition fits
/// all. Confirm the values against a recorded file the first time a new game is supported: one
/// wrong offset looks exactly like "no FFB".
/// </summary>
public sealed record TelemetryLayout(
    string Game,
    int PhysicsFinalFf,
    int PhysicsSpeedKmh,
    bool Confirmed)
{
    /// <summary>Bytes the physics page must have for reading FFB out of it.</summary>
    public int MinPhysicsBytes => Math.Max(PhysicsFinalFf, PhysicsSpeedKmh) + sizeof(float);
}

public static class TelemetryLayouts
{
    /// <summary>
    /// The layout for a game, or an unconfirmed classic layout when the game is not known.
    /// </summary>
    public static TelemetryLayout For(string game) =>
        All.FirstOrDefault(l => string.Equals(l.Game, game, StringComparison.Ordinal))
            ?? new TelemetryLayout(game ?? "unknown", 0x134, 0x1C, false);

    /// <summary>
    /// Every entry is still unconfirmed; set Confirmed only after checking against a recorded file.
    /// </summary>
    public static IReadOnlyList<TelemetryLayout> All { get; } =
    [
        // The classic Kunos AC 1 structure: finalFF at 0x134, speedKmh at 0x1C.
        new("ac1", 0x134, 0x001C, false),
        new("acevo", 0x134, 0x001C, false),
        new("acrally", 0x134, 0x001C, false),
        new("acc", 0x134, 0x001C, false)
    ];
}
