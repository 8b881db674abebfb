namespace FfbDoctor.Bridge;

/// <summary>
/// The tuning-insight (AI) monthly budget, as the bridge reports it.
/// </summary>
public sealed record AiState(
    bool Available,
    bool Consent,
    int UsedThisMonth,
    int MonthlyLimit,
    bool Resting,
    string? Message)
{
    /// <summary>No helper is running, so there is nothing to report.</summary>
    public static AiState Unavailable(string? message = null) =>
        new(false, false, 0, 0, false, message);
}
