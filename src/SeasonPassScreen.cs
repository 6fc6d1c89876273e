using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The season pass screen: the month, the premium pass and its purchase, and
/// where the month's challenge stands.
///
/// Everything on it is fetched once when it opens: the premium state and the
/// challenge go down in the same reply (ChallengesResponse), and the
/// storefront's per-region price via <see cref="PremiumPassStore"/>.
/// </summary>
public class SeasonPassScreen : UITKScreen
{
    const string HiddenClass = "is-hidden";
    const string OwnedClass = "pass--owned";
    const string StateReadyClass = "pass__chal-state--ready";
    const string StateDoneClass = "pass__chal-state--done";

    /// <summary>How long a message stays up, in seconds.</summary>
    [Tooltip("How long a message stays up, in seconds.")]
    [SerializeField] float statusSeconds = 4f;

    // The pass: the season, the status line, the buy band and the owned state.
    VisualElement _rootEl;
    Label _season, _ends;
    VisualElement _endsPill;
    Label _status;
    Button _buy;
    VisualElement _buyRule;
    Label _buyPrice;
    VisualElement _owned;
    Label _note;

    // The challenge: its zone, its name and where its reward stands.
    VisualElement _zoneChip;
    Label _zone, _challengeName, _challengeState;

    bool _busy;

    /// <summary>
    /// The reply has been read and there is no status: the status server
    /// cannot be reached, so the screen says so rather than sitting on
    /// "Loading…" forever.
    /// </summary>
    bool _loadFailed;
    VisualElement _testMonth;

    /// <summary>The store is asked about its price at most once per open.</summary>
    bool _askedStore;

    IVisualElementScheduledItem _clearStatus;

    // MonthlyChallengeStatus.Updated is a class-wide Action: it can outlive the
    // screen, so nothing is drawn once the subtree has left its panel.
    bool Alive => Root != null && Root.panel != null;

    /// <summary>
    /// Renders the state it can have right away, fetches the status once per
    /// open, and asks the store to retry anything left pending.
    /// </summary>
    public override void OnShown()
    {
        // Subscribed here and removed in OnHidden, so a hidden screen stops redrawing; subscribing
        // twice without a hide would draw twice per event.
        MonthlyChallengeStatus.Updated += Render;
        PremiumPassStore.Changed += Render;
        _loadFailed = false;
        // Reset per open so the store is priced again on each showing, at most once.
        _askedStore = false;
        Render();
        RefreshAsync();
        PremiumPassStore.RetryPending();
    }

    public override void OnHidden()
    {
        MonthlyChallengeStatus.Updated -= Render;
        PremiumPassStore.Changed -= Render;
    }

    async Task RefreshAsync()
    {
        await MonthlyChallengeStatus.RefreshAsync();
        // The awaited refresh can finish after the screen was hidden or unloaded; drawing then
        // would touch stale elements or a screen no longer on show.
        if (!Alive || !IsShown)
        {
            return;
        }
        // A finished refresh with no status is read as failure, so the challenge line switches
        // from "Loading…" to unavailable instead of waiting forever.
        _loadFailed = MonthlyChallengeStatus.Current == null;
        Render();
    }

    protected override void OnBind(VisualElement root)
    {
        _rootEl = root;
        _season = root.Q<Label>("Season");
        _endsPill = root.Q<VisualElement>("EndsPill");
        _ends = root.Q<Label>("Ends");
        _testMonth = root.Q<VisualElement>("TestMonth");
        _status = root.Q<Label>("Status");

        _buy = root.Q<Button>("BuyPremium");
        _buyRule = root.Q<VisualElement>("BuyRule");
        _buyPrice = root.Q<Label>("BuyPrice");
        _owned = root.Q<VisualElement>("Owned");
        _note = root.Q<Label>("Note");

        _zoneChip = root.Q<VisualElement>("ZoneChip");
        _zone = root.Q<Label>("Zone");
        _challengeName = root.Q<Label>("ChallengeName");
        _challengeState = root.Q<Label>("ChallengeState");

        if (_buy != null)
        {
            _buy.clicked += BuyPremium;
        }
        // Pressing the challenge button arms the reward reveal before the nav
        // moves on to the challenges screen.
        root.Q<NavButton>("ViewChallenge")?.RegisterCallback<PointerDownEvent>(ArmRewardReveal, TrickleDown.TrickleDown);
    }

    /// <summary>
    /// Only arms the reveal when a reward is waiting; otherwise the press just navigates.
    /// </summary>
    static void ArmRewardReveal(PointerDownEvent e)
    {
        if (MonthlyChallengeStatus.RewardReady)
        {
            ChallengesScreen.RequestRewardReveal(false);
        }
    }

    async void BuyPremium()
    {
        // The in-flight latch as well as the button's own: a second open of the
        // screen is a second instance that would start a second purchase flow
        // while the first one's verification is still waiting on the store, and
        // its own callback would then put the button back while the first is
        // still running.
        if (_busy || PremiumPassStore.IsBuying)
        {
            return;
        }

        _busy = true;
        // Re-render first: it is what shows the button as busy.
        Render();
        Say(L10n.Get("pass.status.opening_store"));

        var (ok, message) = await PremiumPassStore.BuyAsync();

        // Cleared before the Alive check so the latch never stays set if the screen has gone by
        // the time the store answers.
        _busy = false;
        // The payment service can call back after the app shell unloads this
        // screen's UXML, which makes _status and the button stale holes.
        if (!Alive)
        {
            return;
        }
        Say(message);
        Render();

        if (ok)
        {
            return;
        }

        // The purchase did not go through: re-fetch so the screen shows the
        // server's state.
        MonthlyChallengeStatus.RefreshAsync();
    }

    /// <summary>
    /// Draws the screen from the last reply and the store's last price. Called
    /// on every transition that could have changed either, so tapping Buy
    /// disables the button and the verdict lands when it arrives, without
    /// reopening the screen.
    /// </summary>
    void Render()
    {
        if (!Alive)
        {
            return;
        }

        var status = MonthlyChallengeStatus.Current;
        var premium = status?.Premium;
        bool unlocked = premium != null && premium.Unlocked;
        int daysLeft = status?.Month?.DaysLeft ?? 0;

        if (_season != null)
        {
            string month = status?.Month != null ? ChallengeText.MonthName(status.Month.Key) : null;
            _season.text = string.IsNullOrEmpty(month)
                ? L10n.Get("pass.title")
                : L10n.Get("pass.title.month", month);
        }
        if (_ends != null)
        {
            // Only exactly one day takes the singular; zero and negatives use the plural text, and
            // the pill is hidden for them anyway.
            _ends.text = daysLeft == 1 ? L10n.Get("pass.ends.one_day") : L10n.Get("pass.ends.days", daysLeft);
        }
        // No days left means the month is over: the pill goes.
        _endsPill?.EnableInClassList(HiddenClass, daysLeft <= 0);
        // The test-month marker shows only when the reply carries time travel flagged as Dev.
        _testMonth?.EnableInClassList(HiddenClass, status?.TimeTravel == null || !status.TimeTravel.Dev);
        _rootEl?.EnableInClassList(OwnedClass, unlocked);

        // No premium means nothing to buy, and the button is hidden while the
        // account already holds it.
        _buy?.EnableInClassList(HiddenClass, premium == null || unlocked);
        // A purchase in flight reads as the button being spent: the store's
        // sheet on top says the same thing, but the card underneath should not
        // be one you can still press.
        _buy?.SetEnabled(!_busy && !PremiumPassStore.IsBuying);
        _owned?.EnableInClassList(HiddenClass, !unlocked);

        // The store's localized price wins; the server's label covers the time before the store
        // has answered or when it has none. With neither the line is empty and the rule hides.
        string priceLine = PremiumPassStore.LocalizedPrice ?? premium?.PriceLabel ?? string.Empty;
        if (_buyPrice != null)
        {
            _buyPrice.text = priceLine;
        }
        // The rule under the buy band goes when there is nothing to price.
        _buyRule?.EnableInClassList(HiddenClass, string.IsNullOrEmpty(priceLine));

        if (_note != null)
        {
            _note.text = Note(status, unlocked);
        }

        RenderChallenge(status);

        // The store is asked once, the first time the screen has a premium to
        // price, not on every render (they happen per transition).
        if (premium != null && !unlocked && !_askedStore)
        {
            _askedStore = true;
            PremiumPassStore.InitializeAsync(premium.ProductId);
        }
    }

    static string Note(ChallengesResponse status, bool unlocked)
    {
        if (status == null)
        {
            return string.Empty;
        }

        var reward = status.Reward;

        bool claimed = reward != null && reward.IsClaimed;
        bool ready = reward != null && reward.IsReady;

        if (unlocked)
        {
            return claimed ? L10n.Get("pass.note.premium_collected")
                 : ready   ? L10n.Get("pass.note.premium_ready") : L10n.Get("pass.note.premium_locked");
        }

        // Without the pass, a claimed reward means the free pick is taken, so the note points to
        // upgrading; otherwise it urges raising the reward.
        return !claimed ? L10n.Get("pass.note.raise") : L10n.Get("pass.note.upgrade_picked");
    }

    /// <summary>
    /// The challenge: its zone, its name, and where its reward stands (ready,
    /// collected, carried over or not done yet).
    /// </summary>
    void RenderChallenge(ChallengesResponse status)
    {
        var challenge = status?.Challenge;
        string zone = challenge != null ? ChallengeText.Zone(challenge) : null;

        if (_zone != null)
        {
            _zone.text = zone ?? string.Empty;
        }
        _zoneChip?.EnableInClassList(HiddenClass, string.IsNullOrEmpty(zone));
        if (_challengeName != null)
        {
            _challengeName.text = challenge != null ? ChallengeText.Name(challenge) : string.Empty;
        }

        if (_challengeState == null)
        {
            return;
        }

        var reward = status?.Reward;
        string line;
        bool ready = false;
        bool done = false;
        // Order matters: ready is checked before claimed, and both before carryover, so a
        // carried-over challenge only shows when this month's reward is neither.
        if (status == null)
        {
            // The reply has not landed: say it is loading, or that it failed.
            line = L10n.Get(_loadFailed ? "pass.challenge.unavailable" : "common.loading");
        }
        else if (reward != null && reward.IsReady)
        {
            line = L10n.Get("pass.challenge.state.ready");
            ready = true;
        }
        else if (reward != null && reward.IsClaimed)
        {
            line = L10n.Get("pass.challenge.state.collected");
            done = true;
        }
        else if (status.Carryover != null)
        {
            line = L10n.Get("pass.challenge.state.carryover");
            // A carryover is styled as ready, like a reward waiting to be taken.
            ready = true;
        }
        else
        {
            line = L10n.Get("pass.challenge.state.not_done");
        }

        _challengeState.text = line;
        _challengeState.EnableInClassList(StateReadyClass, ready);
        _challengeState.EnableInClassList(StateDoneClass, done);
    }

    /// <summary>
    /// Puts a message up and takes it down again after
    /// <see cref="statusSeconds"/>.
    /// </summary>
    void Say(string message)
    {
        if (_status == null)
        {
            return;
        }
        _status.text = message ?? string.Empty;

        // Pausing the previous timer stops an older message's clear from wiping a newer one early.
        _clearStatus?.Pause();
        if (string.IsNullOrEmpty(message))
        {
            return;
        }
        // Converted to milliseconds for the scheduler: 4 seconds gives 4000.
        _clearStatus = _status.schedule.Execute(() => _status.text = string.Empty).StartingIn((long)(statusSeconds * 1000f));
    }
}
