using System;
using System.Globalization;

/// <summary>
/// The words for the month and the challenge, from the keys the status server sends.
/// </summary>
public static class ChallengeText
{
    /// <summary>The month's name for a "yyyy-MM" key, or null when the key is not one.</summary>
    public static string MonthName(string monthKey)
    {
        return DateTime.TryParseExact(monthKey, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var month)
            ? month.ToString("MMMM", CultureInfo.CurrentCulture)
            : null;
    }

    /// <summary>The zone the challenge is played in, or null when it names none.</summary>
    public static string Zone(ChallengesResponse.ChallengeInfo challenge)
    {
        return string.IsNullOrEmpty(challenge.Zone) ? null : L10n.Get("zone." + challenge.Zone);
    }

    public static string Name(ChallengesResponse.ChallengeInfo challenge)
    {
        return L10n.Get("challenge." + challenge.Id, challenge.Target);
    }
}
