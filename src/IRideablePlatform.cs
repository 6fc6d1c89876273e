/// <summary>
/// A moving platform the player can ride.
/// </summary>
public interface IRideablePlatform
{
    /// <summary>True while the player is aboard and the platform is still moving.</summary>
    bool IsPlayerAboard { get; }
}
