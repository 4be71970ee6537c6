namespace DorriRix.Core.Staking;

/// <summary>Whether the user is standing on the target point.</summary>
public enum ArrivalState
{
    /// <summary>Not at the target.</summary>
    NotArrived,

    /// <summary>At the target.</summary>
    Arrived,

    /// <summary>Close to the target, but without a fixed solution.</summary>
    NearButNotFixed
}
