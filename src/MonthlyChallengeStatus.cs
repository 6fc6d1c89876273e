using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

/// <summary>
/// The month's challenge status, fetched from the status server. Its address is the setting
/// <see cref="ServerSetting"/>, an environment variable.
/// </summary>
public static class MonthlyChallengeStatus
{
    /// <summary>The environment variable that holds the status server's address.</summary>
    public const string ServerSetting = "STATUS_SERVER_URL";

    internal static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>Raised after every fetch that brought a reply.</summary>
    public static event Action Updated;

    /// <summary>The last reply; null until one has come.</summary>
    public static ChallengesResponse Current { get; private set; }

    public static bool RewardReady => Current?.Reward != null && Current.Reward.IsReady;

    /// <summary>Fetches the reply once. When the server can't be reached, Current stays as it was.</summary>
    public static async Task RefreshAsync()
    {
        ChallengesResponse reply;
        try
        {
            reply = JsonConvert.DeserializeObject<ChallengesResponse>(await Http.GetStringAsync(Endpoint("challenges")));
        }
        catch (Exception)
        {
            return;
        }
        Current = reply;
        Updated?.Invoke();
    }

    internal static Uri Endpoint(string path)
    {
        return new Uri(new Uri(Environment.GetEnvironmentVariable(ServerSetting) ?? string.Empty), path);
    }
}
