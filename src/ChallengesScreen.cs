/// <summary>
/// The challenges screen. Other screens arm its reward reveal before the navigation
/// moves on to it.
/// </summary>
public class ChallengesScreen
{
    /// <summary>The armed reveal: null when none, else whether it plays at once rather than after the screen's way in.</summary>
    public static bool? PendingRewardReveal { get; private set; }

    /// <summary>Arms the reward reveal for the next time the screen opens.</summary>
    public static void RequestRewardReveal(bool immediate)
    {
        PendingRewardReveal = immediate;
    }
}
