/*
 * Tests for mounted movement and flight: each test builds a fresh world with `Ride`, seats the
 * local player on a creature through its saddle, drives keys and pad buttons with `Host.Tap` or
 * `Engine.Hold`/`Press`/`Release` and advances frames. They then check the saddle's control state
 * (`m_speed`, `m_controlDir`, `m_rideSkill`), the character's flying flag, velocity and rotation,
 * and its animator bools. Config entries are changed through `BoxedValue` and put back in
 * `finally` blocks, because the plugin's config outlives each test. `FlightControls.AutoRun` and
 * `MountController`'s private tilt dictionary are static, so `Ride` resets the first, and one test
 * reads the second by reflection.
 */
using System.Collections;
using System.Reflection;
using BetterRiding.Behaviour;
using StandIns;
using UnityEngine;
using Xunit;

namespace BetterRiding.Tests;

/// <summary>
/// Sharing the "Game" collection keeps these tests from running in parallel with the other classes
/// that use the same static world, config and input.
/// </summary>
[Collection("Game")]
public class RidingFlightTests
{
    // A fresh scene; the local player mounts the creature through the saddle's Interact (RequestControl RPC).
    // A second creature of the same prefab, spawned after it, must answer none of its RPCs.
    private static Sadle Ride(string prefab, float height, out Player player)
    {
        // Every call starts a new world, so tests that call `Ride` twice (B6, FlightToggle) drop
        // the first scene entirely.
        Host.NewWorld();
        // The flag is static, and a value left by an earlier test would otherwise change speed on
        // the first frame.
        FlightControls.AutoRun = false;
        player = GameWorld.SpawnPlayer(new Vector3(10f, 0f, 0f));
        // B4 expects `m_rideSkill` to be 0.5, so a skill level of 50 reaches the saddle scaled by
        // 1/100.
        player.GetSkills().m_skillLevels[Skills.SkillType.Ride] = 50f;
        Sadle saddle = GameWorld.SpawnCreature(prefab, new Vector3(0f, height, 0f)).GetComponentInChildren<Sadle>();
        GameWorld.SpawnCreature(prefab, new Vector3(-40f, height, 0f));
        saddle.Interact(player, false, false);
        // One frame lets the RequestControl RPC be answered before the controller is checked.
        Engine.Frame();
        Assert.Same(saddle, player.GetDoodadController());
        return saddle;
    }

    private static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 0.02f, $"{expected} != {actual}");
    /// <summary>
    /// `DeltaAngle` compares each axis modulo 360, so 350 and -10 count as equal; the summed error
    /// over all three axes must stay under half a degree.
    /// </summary>
    private static void Angles(Vector3 e, Vector3 a) => Assert.True(Mathf.Abs(Mathf.DeltaAngle(e.x, a.x)) + Mathf.Abs(Mathf.DeltaAngle(e.y, a.y)) + Mathf.Abs(Mathf.DeltaAngle(e.z, a.z)) < 0.5f, $"{e} != {a}");
    private static BepInEx.Configuration.ConfigEntryBase Cfg(string section, string key) => Host.Plugin.Config[section, key];
    private const string Controls = "5 - Mount Controls", Visuals = "8 - Flight Visuals", Hotkeys = "Use Space, Lctrl to Ascend and Descend";
    private static Animator Anim(Sadle s) => s.m_character.GetComponent<Animator>();

    [Fact]
    public void B1_AutoRunTogglesWithRAndControllerAndForcesRun()
    {
        Sadle s = Ride("Lox", 0f, out Player player);
        Host.Tap(KeyCode.R);
        Assert.True(FlightControls.AutoRun);
        Assert.Equal(Sadle.Speed.Run, s.m_speed);
        Assert.True(s.m_character.m_run);
        // A manual forward press cancels auto-run and hands speed back to `NoChange`.
        Host.Tap(KeyCode.W);
        Assert.False(FlightControls.AutoRun);
        Assert.Equal(Sadle.Speed.NoChange, s.m_speed);
        Host.Tap(KeyCode.JoystickButton8);
        Assert.True(FlightControls.AutoRun);
        player.StopDoodadControl();
        Assert.False(player.IsRiding());
        // Leaving the saddle clears auto-run, and the next R tap shows the toggle only works while
        // riding.
        Assert.False(FlightControls.AutoRun);
        Host.Tap(KeyCode.R); // not riding: nothing
        Assert.False(FlightControls.AutoRun);
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void B2_JumpWhileRidingJumpsTheMountNotTheRider()
    {
        Sadle s = Ride("Dragon_Fire_2", 0f, out Player player);
        Host.Tap(KeyCode.Space);
        // The mount's vertical velocity equals its jump force exactly, while the rider's own body
        // gets no jump.
        Assert.Equal(s.m_character.m_jumpForce, s.m_character.m_body.velocity.y);
        Assert.Equal(0f, player.m_body.velocity.y);
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void B3_FlightStartsOnReleaseAndEndsNearGround()
    {
        Sadle s = Ride("Nightfury_Toothless", 20f, out _);
        Engine.Press(KeyCode.F);
        // Holding F for two frames must not start flight; the toggle fires on release.
        Engine.Frames(2);
        Assert.False(s.m_character.m_flying);
        Engine.Release(KeyCode.F);
        Engine.Frame();
        Assert.True(s.m_character.m_flying);
        Anim(s).SetBool("IsAscending", true);
        Anim(s).SetBool("IsDescending", true);
        // Falling at -5 m/s only 3 m up is the landing case; the flying flag drops and the
        // ascend/descend bools are cleared.
        s.m_character.m_body.velocity = new Vector3(3f, -5f, 0f);
        s.m_character.transform.position = new Vector3(0f, 3f, 0f);
        Engine.Frame();
        Assert.False(s.m_character.m_flying);
        // Landing zeroes only the vertical part: (3, -5, 0) becomes (3, 0, 0).
        Assert.Equal(new Vector3(3f, 0f, 0f), s.m_character.m_body.velocity);
        Assert.False(Anim(s).GetBool("IsAscending"));
        Assert.False(Anim(s).GetBool("IsDescending"));
        Host.Tap(KeyCode.F); // a take-off from near the ground is not ended before it leaves
        Engine.Frames(3);
        Assert.True(s.m_character.m_flying);
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void B4_AscendDescendAndLookSteerTheControlsRpc()
    {
        Sadle s = Ride("Nightfury_Toothless", 20f, out _);
        var hotkeys = Cfg(Controls, Hotkeys);
        try
        {
            hotkeys.BoxedValue = true;
            Host.Tap(KeyCode.F);
            // A camera pitch of -30 looks upward, with forward (0, 0.5, 0.866).
            GameCamera.instance.transform.rotation = Quaternion.Euler(-30f, 0f, 0f);
            Engine.Hold(KeyCode.W);
            Engine.Hold(KeyCode.Space);
            Engine.Frame();
            // With hotkeys on, Space replaces the look pitch by +1 upward: (0, 1, 0.866)
            // normalized, about (0, 0.756, 0.655).
            Near(new Vector3(0f, 1f, 0.866f).normalized, s.m_controlDir);
            // W without Shift gives Walk.
            Assert.Equal(Sadle.Speed.Walk, s.m_speed);
            Assert.Equal(0.5f, s.m_rideSkill);
            Assert.True(Anim(s).GetBool("IsAscending"));
            Engine.Release(KeyCode.Space);
            Engine.Hold(KeyCode.LeftControl);
            Engine.Frame();
            Near(new Vector3(0f, -1f, 0.866f).normalized, s.m_controlDir);
            Assert.False(Anim(s).GetBool("IsAscending"));
            Engine.Release(KeyCode.LeftControl);
            Engine.Frame();
            // With neither Space nor LeftControl held, the hotkey mode flies level, ignoring the
            // camera's pitch.
            Near(Vector3.forward, s.m_controlDir);
            Assert.False(Anim(s).GetBool("IsDescending"));
            hotkeys.BoxedValue = false;
            Engine.Frame();
            // With hotkeys off, the camera's look direction is used as is: (0, 0.5, 0.866).
            Near(new Vector3(0f, 0.5f, 0.866f), s.m_controlDir);
            s.m_character.m_flying = false;
            s.m_character.transform.position = Vector3.zero;
            Engine.Frame();
            // A grounded, non-flying mount gets a flat direction even though the camera still
            // looks up.
            Near(Vector3.forward, s.m_controlDir);
            Assert.Empty(Engine.Errors);
        }
        finally { hotkeys.BoxedValue = hotkeys.DefaultValue; }
    }

    [Fact]
    public void B5_TiltFollowsClimbAndTurnEasesBackAndResetsOnLanding()
    {
        Sadle s = Ride("Nightfury_Toothless", 20f, out _);
        var (pitch, bank) = (Cfg(Visuals, "Max Pitch Angle"), Cfg(Visuals, "Max Bank Angle"));
        try
        {
            pitch.BoxedValue = 10f;
            bank.BoxedValue = 20f;
            Transform t = s.m_character.transform;
            t.rotation = Quaternion.Euler(0f, 30f, 0f);
            // The camera is 90 degrees right of the mount's 30 degree heading, a gap the test
            // expects to push the bank to its 20 degree limit.
            GameCamera.instance.transform.rotation = Quaternion.Euler(0f, 120f, 0f);
            Host.Tap(KeyCode.F);
            Engine.Hold(KeyCode.W);
            s.m_character.m_body.velocity = new Vector3(0f, 8f, 0f); // the mount climbs at 8 m/s: pitch -16, clamped to -10
            Engine.Frames(300);
            // After 300 frames, pitch and bank have settled at the configured clamps while the yaw
            // stays 30.
            Angles(new Vector3(-10f, 30f, -20f), t.localEulerAngles);
            Engine.Release(KeyCode.W);
            Engine.Frames(300);
            // With W released, the tilt eases back to level.
            Angles(new Vector3(0f, 30f, 0f), t.localEulerAngles);
            Engine.Hold(KeyCode.W);
            Engine.Frames(60);
            t.position = new Vector3(0f, 1f, 0f);
            // Two frames after being placed 1 m above ground, the mount has landed and the tilt
            // snaps to level at once.
            Engine.Frames(2);
            Assert.False(s.m_character.m_flying);
            Angles(new Vector3(0f, 30f, 0f), t.localEulerAngles);
            Assert.Empty(Engine.Errors);
        }
        finally
        {
            pitch.BoxedValue = pitch.DefaultValue;
            bank.BoxedValue = bank.DefaultValue;
        }
    }

    [Fact]
    public void B6_NoDismountOrSwitchInTheAir()
    {
        Sadle s = Ride("Nightfury_Toothless", 20f, out Player player);
        Sadle other = GameWorld.SpawnCreature("Lox", new Vector3(20f, 0f, 0f)).GetComponentInChildren<Sadle>();
        Host.Tap(KeyCode.F);
        player.StopDoodadControl();
        player.StartDoodadControl(other);
        // In the air, neither leaving the saddle nor switching to another mount takes effect.
        Assert.Same(s, player.GetDoodadController());
        s.m_character.transform.position = Vector3.zero;
        Engine.Frame();
        Assert.False(s.m_character.m_flying);
        player.StopDoodadControl();
        // After landing, dismounting works again.
        Assert.False(player.IsRiding());
        // Any saddled mount off the ground keeps its rider, flying or not.
        Sadle lox = Ride("Lox", 20f, out player);
        player.StopDoodadControl();
        // The Lox never flies, yet 20 m up it still keeps its rider.
        Assert.Same(lox, player.GetDoodadController());
        lox.m_character.m_waterLevel = 23f; // swimming: the rider may get off
        player.StopDoodadControl();
        Assert.False(player.IsRiding());
        Assert.Empty(Engine.Errors);
    }

    // SetControls toggle: listed names, keyboard or any pad's button; jump wins; unbound key or unlisted mount: nothing.
    [Fact]
    public void FlightToggle_ListKeysAndJumpDecide()
    {
        Sadle s = Ride("DModer_Selririo1", 0f, out _);
        var key = Cfg(Controls, "Flight Toggle Key (Keyboard)");
        var pad = Cfg(Controls, "Flight Toggle Key (Controller)");
        try
        {
            Host.Tap(KeyCode.F);
            Assert.True(s.m_character.m_flying);
            // The default pad binding toggles flight off again.
            Host.Tap(KeyCode.JoystickButton4);
            Assert.False(s.m_character.m_flying);
            pad.BoxedValue = KeyCode.Joystick2Button4;
            // The binding is now for pad 2, yet pad-agnostic button 4 still toggles, so any pad's
            // button 4 matches.
            Host.Tap(KeyCode.JoystickButton4);
            Assert.True(s.m_character.m_flying);
            Engine.Press(KeyCode.Space);
            Host.Tap(KeyCode.F);
            Assert.True(s.m_character.m_flying);
            // With Space held, the F tap jumps instead of toggling flight.
            Assert.Equal(s.m_character.m_jumpForce, s.m_character.m_body.velocity.y);
            Engine.Release(KeyCode.Space);
            key.BoxedValue = KeyCode.None;
            Host.Tap(KeyCode.F);
            // An unbound keyboard key toggles nothing.
            Assert.True(s.m_character.m_flying);
            key.BoxedValue = KeyCode.F;
            // The Lox is not a listed flyer, so F leaves it grounded even 20 m up.
            s = Ride("Lox", 20f, out _);
            Host.Tap(KeyCode.F);
            Assert.False(s.m_character.m_flying);
            Assert.Empty(Engine.Errors);
        }
        finally
        {
            key.BoxedValue = KeyCode.F;
            pad.BoxedValue = KeyCode.JoystickButton4;
        }
    }

    // Landing: characters below are not ground (even parts on ground layers); a building is.
    [Fact]
    public void Landing_SkipsCharactersBelowButNotBuildings()
    {
        Sadle s = Ride("Nightfury_Toothless", 20f, out _);
        Host.Tap(KeyCode.F);
        // The boar is spawned 5 m below the flying mount.
        Humanoid other = GameWorld.SpawnCreature("Boar", new Vector3(0f, 15f, 0f), false, false);
        GameObject tail = new("Tail"); // a part of the creature below on a ground layer
        tail.transform.SetParent(other.transform, false);
        tail.transform.localPosition = new Vector3(0f, 2f, 0f);
        tail.AddComponent<BoxCollider>();
        Engine.Frames(3);
        // Three frames with the boar and its part below still count as airborne, since characters
        // are not ground.
        Assert.True(s.m_character.m_flying);
        // A `piece`-layer collider 3 m below the mount counts as ground and ends flight on the
        // next frame.
        GameObject roof = new("Roof") { layer = LayerMask.NameToLayer("piece") };
        roof.transform.position = new Vector3(0f, 17f, 0f);
        roof.AddComponent<BoxCollider>();
        Engine.Frame();
        Assert.False(s.m_character.m_flying);
        Assert.Empty(Engine.Errors);
    }

    // Controls RPC speed: Run, Turn (block), Stop (block+back); a mount without an Animator ignores the hotkeys.
    [Fact]
    public void ControlsRpc_SpeedsAndNoAnimator()
    {
        Sadle s = Ride("Nightfury_Toothless", 20f, out _);
        Host.Tap(KeyCode.F);
        // Forward (0, 0, 1) with Space held becomes (0, 1, 1) normalized, about (0, 0.707, 0.707).
        Vector3 up = new Vector3(0f, 1f, 1f).normalized;
        Engine.Hold(KeyCode.Space);
        Engine.Hold(KeyCode.LeftShift);
        Engine.Frame();
        // Shift while flying gives Run without changing the direction.
        Assert.Equal(Sadle.Speed.Run, s.m_speed);
        Near(up, s.m_controlDir);
        Engine.Release(KeyCode.LeftShift);
        Engine.Hold(KeyCode.Mouse1);
        Engine.Frame();
        // Blocking with Mouse1 gives Turn.
        Assert.Equal(Sadle.Speed.Turn, s.m_speed);
        Near(up, s.m_controlDir);
        Engine.Hold(KeyCode.S);
        Engine.Frame();
        // Block plus S gives Stop; the control direction stays the same in each speed case.
        Assert.Equal(Sadle.Speed.Stop, s.m_speed);
        Near(up, s.m_controlDir);
        Engine.Release(KeyCode.S);
        Engine.Release(KeyCode.Mouse1);
        // Space is still held, so the flat forward that follows shows the hotkeys being ignored
        // once the Animator is gone.
        Object.Destroy(Anim(s));
        Engine.Hold(KeyCode.W);
        Engine.Frame();
        Near(Vector3.forward, s.m_controlDir);
        Assert.Empty(Engine.Errors);
    }

    // With the option off nothing tilts; a destroyed character's tilt state is dropped.
    [Fact]
    public void Tilt_OptionOffAndDestroyedState()
    {
        Sadle s = Ride("Nightfury_Toothless", 20f, out _);
        var tilt = Cfg(Visuals, "Enable Tilt and Banking");
        // The dictionary is keyed by the character's instance ID.
        var states = (IDictionary)typeof(MountController).GetField("s_tiltStates", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        int id = s.m_character.GetInstanceID();
        try
        {
            tilt.BoxedValue = false;
            Host.Tap(KeyCode.F);
            Engine.Hold(KeyCode.W);
            Host.Tap(KeyCode.Space);
            Engine.Frames(30);
            Assert.Equal(Quaternion.identity, s.m_character.transform.localRotation);
            // With tilt off, even flying, moving and jumping leave the rotation at identity and
            // create no state entry.
            Assert.False(states.Contains(id));
            tilt.BoxedValue = true;
            Engine.Frame();
            // Turning the option on creates the entry on the next frame.
            Assert.True(states.Contains(id));
            Object.Destroy(s.m_character.gameObject);
            // The entry is expected to be gone right after `Destroy`, with no frame in between.
            Assert.False(states.Contains(id));
            Assert.Empty(Engine.Errors);
        }
        finally { tilt.BoxedValue = tilt.DefaultValue; }
    }
}
