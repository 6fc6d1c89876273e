/// <summary>
/// The status server's reply: the month, the premium pass, the month's challenge, its
/// reward and any challenge carried over from last month.
/// </summary>
public class ChallengesResponse
{
    public PremiumInfo Premium;
    public MonthInfo Month;
    /// <summary>Set when the server runs on a time-travel date rather than its clock.</summary>
    public TimeTravelInfo TimeTravel;
    public RewardInfo Reward;
    public ChallengeInfo Challenge;
    public ChallengeInfo Carryover;

    public class PremiumInfo
    {
        public bool Unlocked;
        /// <summary>The server's price label, shown until the store gives its own.</summary>
        public string PriceLabel;
        public string ProductId;
    }

    public class MonthInfo
    {
        /// <summary>The month as "yyyy-MM".</summary>
        public string Key;
        public int DaysLeft;
    }

    public class TimeTravelInfo
    {
        /// <summary>True for a developer's test month.</summary>
        public bool Dev;
    }

    public class RewardInfo
    {
        public bool IsClaimed;
        public bool IsReady;
    }

    public class ChallengeInfo
    {
        public string Id;
        public string Zone;
        public int Target;
    }
}
