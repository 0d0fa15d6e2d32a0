/*
 * Exercises the grappling hook on the sides/7 map. It covers firing with grab, climbing and
 * letting go, tiles it refuses, and the setting that turns it on elsewhere. It also covers dashing
 * and bouncing while hooked, facing, riding platforms, what the flying hook touches, and its
 * retreat in cutscenes. Most tests hold grab and wait with FramesUntil for the hook's fixed state
 * before checking the player.
 */
using Celeste;
using Celeste.Mod.Zallerix;
using Microsoft.Xna.Framework;
using Xunit;

namespace Zallerix.Tests;

public class HookTests : Game
{
    /// <summary>
    /// Null until the hook is first fired, which is why several waits read it with ?.
    /// </summary>
    Hook Hook => Level.Tracker.GetEntity<Hook>();
    int State => Player.StateMachine.State;

    /// <summary>Grab fired at the top of a jump under a ceiling of '1' tiles: the player hangs in the air.</summary>
    void HookInTheAir()
    {
        // After two frames to settle, jump is held for 14 frames, then grab fires into the solid
        // ceiling. Both buttons are still held when this returns.
        Load("Tordemex/sides/7", Room("a-00", '1'));
        Frames(2);
        Input.Jump.Check = true;
        Frames(14);
        Input.Grab.Check = true;
        FramesUntil(() => Hook.State == Hook.StFixed, 10);
    }

    [Fact]
    public void GrabFiresTheHookWhichFixesToClimbAndRetractsOnRelease()
    {
        Load("Tordemex/sides/7", Room("a-00", '1'));
        Input.Grab.Check = true;
        FramesUntil(() => Hook?.State == Hook.StFixed, 15);
        Assert.Equal(Hook.StHooked, State);
        Assert.Contains("hooklanded", Output.ToString());
        Level.Render();

        float length = Hook.Length, y = Player.Y;
        Input.MoveY.Value = -1;
        Frames(10);
        Assert.True(Hook.Length < length && Player.Y < y && !Player.onGround);

        Input.Grab.Check = false;
        Frames(1);
        Assert.Equal(Player.StNormal, State);
        // Letting go hands on the swing: the player keeps a positive horizontal speed equal to the
        // hook's speed reserve and gets one air jump.
        Assert.True(Hook.SpeedReserve > 0f && Hook.SpeedReserve == Player.Speed.X);
        Assert.True(Hook.AirJumpOK);
        Input.Jump.Check = true;
        Frames(1);
        Assert.True(Player.Speed.Y < 0f && !Hook.AirJumpOK);
        FramesUntil(() => Hook.State == Hook.StDefault, 30);
    }

    [Fact]
    public void ATileWithoutAColourSendsTheHookBackUnlessGrappleAnything()
    {
        Load("Tordemex/sides/7", Room("a-00", 'z'));
        Input.Grab.Check = true;
        FramesUntil(() => Hook?.State == Hook.StWayBackOff, 15);
        Assert.Equal(Player.StNormal, State);
        Assert.Contains("non_grap_tile", Output.ToString());
        // Grab is released until the hook is back home, so the next grab is a new press.
        Input.Grab.Check = false;
        FramesUntil(() => Hook.State == Hook.StDefault, 30);

        Main.Settings.GrappleAnything = true;
        Input.Grab.Check = true;
        FramesUntil(() => Hook.State == Hook.StFixed, 15);
        Assert.Equal(Hook.StHooked, State);
    }

    [Fact]
    public void GrabDoesNothingOutsideSides7UntilTheSettingTurnsTheGrappleOn()
    {
        Load("Other/map", Room("a-00", '1'));
        Input.Grab.Check = true;
        Frames(15);
        Assert.Null(Hook);
        Assert.Equal(Player.StNormal, State);

        // Released for a frame, so the grab after the setting change counts as a new press.
        Input.Grab.Check = false;
        Frames(1);
        Main.Settings.EnableGrapple = true;
        Input.Grab.Check = true;
        FramesUntil(() => Hook?.State == Hook.StFixed, 15);
    }

    [Fact]
    public void ADashWhileHookedKeepsTheHookAndReleasingMakesAFakeDash()
    {
        HookInTheAir();
        Input.Dash.Check = true;
        Frames(4);
        Assert.Equal(Hook.StHooked, State);
        // The dash is spent, leaving no dashes, but the player stays hooked. Letting go of grab
        // then turns it into a dash state at full dash speed.
        Assert.Equal(0, Player.Dashes);

        Input.Grab.Check = false;
        Frames(1);
        Assert.Equal(Player.StDash, State);
        Assert.True(Player.Speed.Length() >= Player.DashSpeed);
        FramesUntil(() => State == Player.StNormal, 15);
    }

    [Fact]
    public void ABounceKeepsTheHookedStateOnlyWhileNotPulling()
    {
        HookInTheAir();
        // While hanging without pulling, a bounce keeps the hooked state but sets the upward speed
        // and unlocks the state machine. After one frame of pulling up, a bounce drops to the
        // normal state.
        Player.Bounce(Player.Y);
        Assert.Equal(Hook.StHooked, State);
        Assert.Equal(-140f, Player.Speed.Y);
        Assert.False(Player.StateMachine.Locked);

        Input.MoveY.Value = -1;
        Frames(1);
        Player.Bounce(Player.Y);
        Assert.Equal(Player.StNormal, State);
    }

    [Fact]
    public void TheHookedPlayerFacesTheWayItSwings()
    {
        HookInTheAir();
        Assert.Equal(Facings.Right, Player.Facing);
        FramesUntil(() => Player.Speed.X < 0f, 120);
        Assert.Equal(Facings.Left, Player.Facing);
    }

    [Fact]
    public void PlatformsCarryAndWindUpForAHookedPlayer()
    {
        Load("Tordemex/sides/7", Room("a-00"));
        FloatySpaceBlock floaty = new(new Vector2(0f, 80f), 320f, 32f, '1');
        Level.Add(floaty);
        Input.Grab.Check = true;
        FramesUntil(() => Hook?.State == Hook.StFixed, 15);
        // The block spans the room's width from y 80 to y 112, so the hook fixes into it. The
        // player counts as riding only after climbing for 3 frames.
        Assert.False(Player.IsRiding(floaty));
        Input.MoveY.Value = -1;
        Frames(3);
        Assert.True(Player.IsRiding(floaty));

        Input.MoveY.Value = 0;
        // Grab is still held from the first half, so the hook fires again in the reloaded room
        // without a new press.
        Load("Tordemex/sides/7", Room("a-00"));
        BounceBlock bounce = new(new Vector2(0f, 80f), 320f, 32f);
        Level.Add(bounce);
        Level.UpdateLists();
        Assert.Null(bounce.WindUpPlayerCheck());
        FramesUntil(() => Hook?.State == Hook.StFixed, 15);
        Assert.Same(Player, bounce.WindUpPlayerCheck());
    }

    [Fact]
    public void TheFlyingHookRevealsFakeWallsAndCollectsHeartGems()
    {
        Load("Tordemex/sides/7", Room("a-00", '1'));
        // The gem and the fake wall sit near the spawn on the hook's path up to the ceiling, so
        // the hook meets both in flight.
        HeartGem gem = new(new Vector2(52f, 149f));
        FakeWall wall = new(new EntityID("a-00", 7), new Vector2(62f, 126f), 12f, 12f);
        Level.Add(gem);
        Level.Add(wall);
        Input.Grab.Check = true;
        FramesUntil(() => Hook?.State == Hook.StFixed, 15);
        Assert.True(gem.collected && wall.fade);
        Assert.Contains(wall.eid, Level.Session.DoNotLoad);
    }

    [Fact]
    public void ACutsceneRetractsTheHook()
    {
        HookInTheAir();
        Level.InCutscene = true;
        Frames(1);
        Assert.Equal(Player.StNormal, State);
        Assert.Equal(Hook.StWayBackOff, Hook.State);
    }
}
