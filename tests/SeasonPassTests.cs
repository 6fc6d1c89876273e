/*
 * Tests for SeasonPassScreen against a StatusServer on a free loopback port. Serve writes an
 * edited copy of challenges.json and points MonthlyChallengeStatus at the server through an
 * environment variable; Show activates the screen and waits until both the challenge and the price
 * have loaded. The tests then read labels and "is-hidden" classes from the UIDocument tree, press
 * buttons with sent events, and toggle Store.PayPurchases and the server to reach each purchase
 * outcome. TearDown stops the server, confirms leftover purchases and clears the static state that
 * the screen and store keep between tests.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Billing;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

public class SeasonPassScreenTests : SceneTest
{
    SeasonPassScreen _screen;
    StatusServer _server;
    string _url, _data;

    /// <summary>
    /// Read fresh on each use: the UIDocument builds a new tree each time it is enabled, so a
    /// reference held across a SetActive cycle still points at the old tree.
    /// </summary>
    VisualElement Root => _screen.GetComponent<UIDocument>().rootVisualElement;
    string Text(string name) => Root.Q<Label>(name).text;
    bool HiddenEl(string name) => Root.Q<VisualElement>(name).ClassListContains("is-hidden");

    /// The status server stand-in on a free loopback port, from its data file as the edit leaves it.
    void Serve(Action<JObject> edit = null, bool start = true)
    {
        // The data file is read from the test output folder, then edited before it is written out.
        var data = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "challenges.json")));
        edit?.Invoke(data);
        _data = Path.GetTempFileName();
        File.WriteAllText(_data, data.ToString());
        // Binding port 0 makes the OS choose a free port; the listener is stopped so that
        // StatusServer can bind that same port later.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _url = $"http://localhost:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        if (start) _server = new StatusServer(_url, _data);
        // The status client takes its server address from this environment variable.
        Environment.SetEnvironmentVariable(MonthlyChallengeStatus.ServerSetting, _url);
    }

    void Show()
    {
        _screen.gameObject.SetActive(true);
        Scene.RunUntil(() => Text("ChallengeState") != L10n.Get("common.loading") && PremiumPassStore.LocalizedPrice != null);
    }

    protected override void Build() => _screen = Scene.SeasonPass();

    protected override void TearDown()
    {
        _server?.Dispose();
        Store.PayPurchases = false;
        // Confirms every purchase left pending, so the next test starts with none.
        foreach (var purchase in Store.PendingPurchases) Store.Confirm(purchase.TransactionId);
        // These static properties are written through reflection; null is passed as the target
        // because they are static.
        typeof(MonthlyChallengeStatus).GetProperty("Current").SetValue(null, null);
        typeof(PremiumPassStore).GetProperty("LocalizedPrice").SetValue(null, null);
        typeof(ChallengesScreen).GetProperty("PendingRewardReveal").SetValue(null, null);
    }

    [Fact]
    public void Shows_the_month_the_days_left_the_price_the_note_and_the_challenge() => Play(() =>
    {
        Serve();
        Show();
        var now = DateTime.UtcNow;
        Assert.Equal($"{now:MMMM} Season Pass", Text("Season"));
        // Today counts as a day left: day 28 of a 30-day month gives 30 − 28 + 1 = 3.
        int left = DateTime.DaysInMonth(now.Year, now.Month) - now.Day + 1;
        Assert.Equal(left == 1 ? "Ends in 1 day" : $"Ends in {left} days", Text("Ends"));
        Assert.True(HiddenEl("TestMonth"));
        Assert.Equal("€4.99", Text("BuyPrice"));
        Assert.Equal("Finish the challenge to raise your reward.", Text("Note"));
        Assert.Equal("Spore Grove", Text("Zone"));
        Assert.Equal("Bounce on 20 spore mushrooms", Text("ChallengeName"));
        Assert.Equal("Reward ready", Text("ChallengeState"));
        Assert.True(HiddenEl("Owned"));
    });

    [Fact]
    public void A_dev_time_travel_month_shows_its_marker_and_its_days() => Play(() =>
    {
        // February 2027 has 28 days, so 2027-02-27 leaves 28 − 27 + 1 = 2.
        Serve(d => d["devDate"] = "2027-02-27");
        Show();
        Assert.Equal("February Season Pass", Text("Season"));
        Assert.Equal("Ends in 2 days", Text("Ends"));
        Assert.False(HiddenEl("TestMonth"));
    });

    [Fact]
    public void An_unreachable_server_gives_the_unavailable_line() => Play(() =>
    {
        // The URL points at a freed port where nothing listens.
        Serve(start: false);
        _screen.gameObject.SetActive(true);
        Scene.RunUntil(() => Text("ChallengeState") != L10n.Get("common.loading"));
        Assert.Equal(L10n.Get("pass.challenge.unavailable"), Text("ChallengeState"));
    });

    [Fact]
    public void Buying_unpaid_shows_the_stores_message_until_it_clears_and_fetches_again() => Play(() =>
    {
        Serve();
        Show();
        int fetched = 0;
        Action count = () => fetched++;
        MonthlyChallengeStatus.Updated += count;
        Root.Q<Button>("BuyPremium").SendEvent(new ClickEvent());
        // The buy button is disabled while the purchase is in flight and enabled again once the
        // failure is shown.
        Assert.False(Root.Q<Button>("BuyPremium").enabledSelf);
        Scene.RunUntil(() => Text("Status") == "The payment did not go through.");
        float saidAt = Time.time;
        Assert.True(Root.Q<Button>("BuyPremium").enabledSelf);
        Scene.RunUntil(() => fetched > 0);
        MonthlyChallengeStatus.Updated -= count;
        // Runs until 3.9 s after the message appeared; the message must still be there then and
        // gone 0.2 s later.
        Scene.Run(saidAt + 3.9f - Time.time);
        Assert.NotEmpty(Text("Status"));
        Scene.Run(0.2f);
        Assert.Empty(Text("Status"));
    });

    [Fact]
    public void Buying_paid_ends_with_the_pass_owned_once_the_server_has_verified_it() => Play(() =>
    {
        Serve();
        Show();
        Store.PayPurchases = true;
        Root.Q<Button>("BuyPremium").SendEvent(new ClickEvent());
        Scene.RunUntil(() => Text("Status") == L10n.Get("pass.buy.owned"));
        Assert.False(HiddenEl("Owned"));
        Assert.True(HiddenEl("BuyPremium"));
        Assert.Equal(L10n.Get("pass.note.premium_ready"), Text("Note"));
        Assert.Empty(Store.PendingPurchases);
    });

    [Fact]
    public void A_paid_purchase_the_server_could_not_verify_stays_pending_until_the_screen_opens_again() => Play(() =>
    {
        Serve();
        Show();
        // The server is stopped before a paid purchase, so verification fails and the purchase
        // stays pending.
        _server.Dispose();
        Store.PayPurchases = true;
        Root.Q<Button>("BuyPremium").SendEvent(new ClickEvent());
        Scene.RunUntil(() => Text("Status") == L10n.Get("pass.buy.unverified"));
        Assert.True(HiddenEl("Owned"));
        Assert.Single(Store.PendingPurchases);
        _server = new StatusServer(_url, _data);
        // Turning the screen off and on again makes it retry the pending purchase against the
        // restarted server.
        _screen.gameObject.SetActive(false);
        _screen.gameObject.SetActive(true);
        Scene.RunUntil(() => !HiddenEl("Owned"));
        Assert.Empty(Store.PendingPurchases);
    });

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void View_challenge_arms_the_reveal_only_when_a_reward_is_ready(bool ready) => Play(() =>
    {
        Serve(d => d["reward"]["isReady"] = ready);
        Show();
        // This button reacts to PointerDownEvent rather than ClickEvent.
        Root.Q<NavButton>("ViewChallenge").SendEvent(new PointerDownEvent());
        Assert.Equal(ready, ChallengesScreen.PendingRewardReveal.HasValue);
    });

    [Fact]
    public void A_hidden_screen_no_longer_redraws() => Play(() =>
    {
        Serve();
        Show();
        // The old tree is kept, because re-enabling the document would build a new one.
        var root = Root;
        _screen.gameObject.SetActive(false);
        Store.PayPurchases = true;
        // Buys with the screen hidden and waits for the status to report Premium unlocked; the old
        // tree's labels must keep their earlier text.
        var buy = PremiumPassStore.BuyAsync();
        Scene.RunUntil(() => buy.IsCompleted);
        Scene.RunUntil(() => MonthlyChallengeStatus.Current.Premium.Unlocked);
        Assert.Equal("Finish the challenge to raise your reward.", root.Q<Label>("Note").text);
        Assert.True(root.Q<Label>("Owned").ClassListContains("is-hidden"));
    });
}
