/*
 * Three groups of tests drive gameplay pieces through the SceneTest harness: each builds ground, a
 * lift, trap or mushroom and players with Scene helpers, moves players with Scene.Walk, advances
 * time with Scene.Run, Scene.RunUntil or Host.Step, then checks positions, velocities, state names
 * and sounds. The trap tests share one scene from Build, and a per-frame hook there collects the
 * trap's state sequence and the clips heard at its position, so that assertions can look back over
 * the whole run.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class SlidingDoorLiftTests : SceneTest
{
    [Fact]
    public void Doors_open_for_the_player_the_cabin_carries_them_up_and_comes_back_down_when_they_leave() => Play(() =>
    {
        Scene.Block("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(40f, 1f, 30f));
        var lift = Scene.Lift(new Vector3(0f, 0f, 17f), 6f);
        var player = Scene.Player("Player", true, new Vector3(0f, 0f, 0f));
        var door = lift.doorPanels[0];
        // The door panel's resting local position, taken before anything moves; "open" is later
        // checked as this plus doorSlideDistance along local right, and "shut again" as this
        // exactly.
        var closed = door.localPosition;

        // The lift sits at z 17 and the player stops at z 12.5, 4.5 units short, so the doors must
        // open on approach alone, within doorOpenTime.
        Scene.Walk(player, new Vector3(0f, 0f, 12.5f));
        Scene.Run(lift.doorOpenTime);
        Near(closed + Vector3.right * lift.doorSlideDistance, door.localPosition);

        Scene.Walk(player, lift.transform.position);
        // ascendDelay plus a one-second margin before the lift is expected to count the player
        // aboard.
        Scene.Run(lift.ascendDelay + 1f);
        Assert.True(lift.IsPlayerAboard);
        Scene.RunUntil(() => lift.transform.position.y >= 6f);
        // A short run after the cabin reaches y 6; by then the lift must no longer count the
        // player aboard, with the player standing at y 6 to three decimals.
        Scene.Run(0.1f);
        Assert.False(lift.IsPlayerAboard);
        Assert.Equal(6f, player.transform.position.y, 3);

        // Walking back to z 5 leaves the cabin, which must then sink to y 0 and close its doors
        // within doorOpenTime.
        Scene.Walk(player, new Vector3(0f, 0f, 5f));
        Scene.RunUntil(() => lift.transform.position.y <= 0f);
        Scene.Run(lift.doorOpenTime);
        Near(closed, door.localPosition);
    });
}

public class SnapBloomTrapTests : SceneTest
{
    SnapBloomTrap _trap;
    PlayerController _local, _remote;
    /// <summary>
    /// Each frame appends the trap's StateName only when it differs from the last entry, so Open,
    /// Open, Warning is kept as Open, Warning.
    /// </summary>
    readonly List<string> _states = new List<string>();
    /// <summary>
    /// A set, so a clip that plays over many frames is counted once; only sources at exactly the
    /// trap's position are counted.
    /// </summary>
    readonly HashSet<string> _sounds = new HashSet<string>();

    protected override void Build()
    {
        Scene.Block("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(40f, 1f, 40f));
        _trap = Scene.Trap(new Vector3(0f, 0f, 0f));
        _local = Scene.Player("Local", true, new Vector3(4f, 0f, 0f));
        _remote = Scene.Player("Remote", false, new Vector3(-4f, 0f, 0f));
        Scene.OnFrame = () =>
        {
            if (_states.LastOrDefault() != _trap.StateName) _states.Add(_trap.StateName);
            foreach (var s in Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
                if (s.isPlaying && s.transform.position == _trap.transform.position) _sounds.Add(s.clip.name);
        };
    }

    /// <summary>
    /// True when every renderer under the player is disabled; a player with no renderers at all
    /// also counts as hidden.
    /// </summary>
    static bool Hidden(PlayerController p) => p.GetComponentsInChildren<Renderer>().All(r => !r.enabled);
    static bool ControlsOn(PlayerController p) => p.moveAction.action.enabled && p.jumpAction.action.enabled;

    [Fact]
    public void The_local_player_is_eaten_held_and_thrown_back_out() => Play(() =>
    {
        int snapped = 0;
        float snappedAt = 0f;
        // The event is static, so the handler is removed again right after the warning time,
        // before any assertion can fail and leave it attached.
        System.Action onSnapped = () => { snapped++; snappedAt = Time.time; };
        SnapBloomTrap.OnLocalSnapped += onSnapped;
        Scene.Walk(_local, _trap.transform.position);
        Scene.Run(_trap.warningTime);
        SnapBloomTrap.OnLocalSnapped -= onSnapped;
        Assert.Equal(1, snapped);
        Assert.True(Hidden(_local));
        Assert.False(ControlsOn(_local));
        Assert.False(_local.Motor.enabled);
        Near(new Vector3(0f, 0.05f, 0f), _local.transform.position);

        Scene.RunUntil(() => _local.Motor.enabled);
        // Control must come back no sooner than trapTime after the snap event and no later than
        // snapTime plus trapTime plus 0.1 s.
        Assert.InRange(Time.time - snappedAt, _trap.trapTime, _trap.snapTime + _trap.trapTime + 0.1f);
        Near(new Vector3(0f, 6.5f, 0f), _local.Motor.BaseVelocity);
        Near(new Vector3(0f, 0.45f, 0f), _local.transform.position);
        Assert.False(Hidden(_local));
        Assert.True(ControlsOn(_local));
        // Sorting puts trap_warn first and trap_snap second, so the comparison does not depend on
        // set order and needs exactly these three names.
        Assert.Equal(new[] { "trap_warn", "trap_snap", "trap_pop" }, _sounds.OrderByDescending(s => s == "trap_warn").ThenByDescending(s => s == "trap_snap"));
    });

    [Fact]
    public void At_thirty_frames_a_second_the_petals_still_shut_and_settle() => Play(() =>
    {
        Scene.Walk(_local, _trap.transform.position);
        // 90 steps of 1/30 s make three seconds at a coarse frame rate, which the petals must
        // still reach the closed angle within.
        for (int i = 0; i < 90; i++) Host.Step(1f / 30f);
        Assert.True(_trap.IsHoldingSomeone);
        // Compares where each rotation sends the forward axis rather than the quaternions
        // themselves, since q and -q are the same rotation.
        Near(Quaternion.Euler(-_trap.closedAngle, 0f, 0f) * Vector3.forward, _trap.petals[0].localRotation * Vector3.forward);
    });

    [Fact]
    public void A_snap_on_an_empty_pad_reopens_without_holding() => Play(() =>
    {
        Scene.Walk(_local, _trap.transform.position);
        // Stepping off to (4, 0, 0) leaves the pad empty when the snap comes.
        Scene.Walk(_local, new Vector3(4f, 0f, 0f));
        Scene.RunUntil(() => _trap.StateName == "Grace");
        Assert.Equal(new[] { "Open", "Warning", "Snapping", "Opening", "Grace" }, _states);
        Assert.False(Hidden(_local));
        Assert.DoesNotContain("trap_pop", _sounds);
    });

    [Fact]
    public void A_remote_player_on_the_pad_is_hidden_but_not_frozen() => Play(() =>
    {
        Scene.Walk(_remote, _trap.transform.position);
        Scene.RunUntil(() => _trap.IsHoldingSomeone);
        Assert.True(Hidden(_remote));
        Assert.True(_remote.Motor.enabled);
        Assert.False(Hidden(_local));
        Assert.True(_local.Motor.enabled && ControlsOn(_local));
    });

    [Fact]
    public void Disabling_the_trap_mid_hold_gives_everything_back_with_no_launch_and_no_sound() => Play(() =>
    {
        Scene.Walk(_local, _trap.transform.position);
        Scene.RunUntil(() => _trap.IsHoldingSomeone);
        _trap.enabled = false;
        Assert.False(Hidden(_local));
        Assert.True(_local.Motor.enabled && ControlsOn(_local));
        Near(Vector3.zero, _local.Motor.BaseVelocity);
        Scene.Run(0.1f);
        Assert.DoesNotContain("trap_pop", _sounds);
    });
}

public class SporeMushroomTests : SceneTest
{
    [Fact]
    public void A_player_landing_on_a_mushroom_is_launched_to_its_multiple_of_the_jump_height() => Play(() =>
    {
        Scene.Block("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(40f, 1f, 40f));
        var mushroom = Scene.Mushroom(Vector3.zero);
        var player = Scene.Player("Player", true, new Vector3(0f, 3f, 0f));
        Scene.RunUntil(() => player.Motor.BaseVelocity.y > 0f);
        // Launch speed is sqrt(2 g h m), the speed that rises to height h times m under g 9.81;
        // for example h 1 and m 3 give sqrt(58.86), about 7.67.
        Assert.Equal(Mathf.Sqrt(2f * 9.81f * player.jumpHeight * mushroom.heightMultiplier), player.Motor.BaseVelocity.y, 3);
        Assert.Equal(0.5f, player.transform.position.y, 3);
    });
}
