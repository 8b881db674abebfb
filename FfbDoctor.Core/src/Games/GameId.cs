namespace FfbDoctor.Core.Games;

/// <summary>The sims FFB Doctor has a name for. Only the ones in KnownGames can be read.</summary>
public enum GameId
{
    Ac1,
    AcEvo,
    AcRally,
    Acc,
    IRacing,
}
