namespace FfbDoctor.Core.Snapshot;

/// <summary>
/// The stages the force passes through, in the order the chain is read: what the physics makes of
/// it first, the motor last. Snapshots are sorted by this order.
/// </summary>
public enum ChainLayer
{
    Physics,
    Game,
    Post,
    Dinput,
    BaseInput,
    BaseEffects,
    Motor,

    /// <summary>Measured while driving (a recorded drive), not set anywhere.</summary>
    Dynamic,
}
