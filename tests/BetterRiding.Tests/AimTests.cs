/*
 * Drives the mounted aim mode through key taps and frames, then checks its effects. Each test
 * builds a new world, seats the local player on a new mount with Ride, and toggles aiming with Z
 * after waiting out the debounce. The checks read AimSystem's static state (Active, AimPoint,
 * OriginBone, GetOriginPoint), the game camera's transform, forceRenderingOff on renderers added
 * under the mount, the crosshair effect and the HUD's messages. Config entries a test changes are
 * put back in a finally block, through WithView for the view setting or by hand in G4, because
 * later tests read the same static settings.
 */
using System.Collections.Generic;
using BetterRiding.Behaviour.Aim;
using StandIns;
using UnityEngine;
using Xunit;

namespace BetterRiding.Tests;

/// <summary>
/// xUnit never runs two tests of one named collection at the same time, which these need because
/// they share the game singletons, the static AimSystem and the plugin's config.
/// </summary>
[Collection("Game")]
public class AimTests
{
    /// <summary>
    /// Each entry is a screen position and the text, as in "Center: Dragon Aim: Activated".
    /// </summary>
    private static List<string> Msgs => MessageHud.instance.m_messages;
    private static Transform Cam => GameCamera.instance.transform;

    // A fresh world with the local player in the saddle of a new mount at the origin.
    private static (Player, Humanoid) Ride(string prefab, params string[] items)
    {
        Host.NewWorld();
        // AimSystem is static, so a session left running by an earlier test is ended before the
        // new mount exists.
        AimSystem.Stop();
        Humanoid mount = GameWorld.SpawnCreature(prefab, Vector3.zero, true, true, items);
        Player player = GameWorld.SpawnPlayer(new Vector3(0f, 2f, 0f));
        player.StartDoodadControl(mount.GetComponentInChildren<Sadle>());
        return (player, mount);
    }

    /// <summary>
    /// A null parent leaves the object at the scene root, so G2's obstacles sit in world space; the
    /// layer is looked up by name, which G2 uses to test which layers the aim ray stops at.
    /// </summary>
    private static GameObject Part(Transform parent, string name, Vector3 local, string layer = "Default")
    {
        GameObject go = new(name) { layer = LayerMask.NameToLayer(layer) };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        return go;
    }

    // Past the 0.25 s debounce, then Z.
    private static void Z()
    {
        // Also spaces two Z() calls in a row so the second is not swallowed by the debounce, which
        // G4 relies on to end and restart a session.
        Engine.Frames(20);
        Host.Tap(KeyCode.Z);
    }

    private static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 0.01f, expected + " != " + actual);

    private static void WithView(bool firstPerson, System.Action test)
    {
        Host.NewWorld();
        bool was = BetterRidingPlugin.AimFirstPerson.Value;
        BetterRidingPlugin.AimFirstPerson.Value = firstPerson;
        // The setting comes back even when an assertion throws, so the next test sees the original
        // view.
        try { test(); }
        finally { BetterRidingPlugin.AimFirstPerson.Value = was; }
    }

    [Fact]
    public void G1_ZTogglesAimXSwitchesViewFirstPersonHidesMount() => WithView(true, () =>
    {
        (_, Humanoid mount) = Ride("Dragon_Test");
        // A renderer under the mount, so hiding the mount in first person can be read from
        // forceRenderingOff.
        Renderer body = Part(mount.transform, "Body", Vector3.zero).AddComponent<SkinnedMeshRenderer>();
        Z();
        Assert.True(AimSystem.Active);
        Assert.Contains("Center: Dragon Aim: Activated", Msgs);
        Assert.Contains("TopLeft: Dragon Aim - First Person", Msgs);
        Assert.True(body.forceRenderingOff);
        Host.Tap(KeyCode.Z); // within 0.25 s: ignored
        Assert.True(AimSystem.Active);
        Engine.Frames(20);
        // X swaps the view inside the running session and shows or hides the mount to match.
        Host.Tap(KeyCode.X);
        Assert.Contains("Center: Aim View: Third Person", Msgs);
        Assert.False(body.forceRenderingOff);
        Engine.Frames(20);
        Host.Tap(KeyCode.X);
        Assert.True(body.forceRenderingOff);
        Z();
        Assert.False(AimSystem.Active);
        Assert.Contains("Center: Dragon Aim: Deactivated", Msgs);
        Assert.False(body.forceRenderingOff);
        // A new session starts in the configured view, not the last toggled one.
        BetterRidingPlugin.AimFirstPerson.Value = false;
        Z();
        Assert.Contains("TopLeft: Dragon Aim - Third Person", Msgs);
        Assert.False(body.forceRenderingOff);
        Assert.Empty(Engine.Errors);
    });

    [Fact]
    public void G1_DismountDeadMountOrNoLocalPlayerEndsAim() => WithView(true, () =>
    {
        (Player player, Humanoid mount) = Ride("Dragon_Test");
        Renderer body = Part(mount.transform, "Body", Vector3.zero).AddComponent<SkinnedMeshRenderer>();
        Z();
        // Dismounting alone ends the session by the next frame and shows the mount again.
        player.StopDoodadControl();
        Engine.Frame();
        Assert.False(AimSystem.Active);
        Assert.False(body.forceRenderingOff);
        Z(); // on foot: nothing
        Assert.False(AimSystem.Active);
        // One activation message across both Z presses proves the press on foot started no
        // session.
        Assert.Single(Msgs, m => m == "Center: Dragon Aim: Activated");

        (_, mount) = Ride("Dragon_Test");
        Z();
        mount.OnDeath();
        Engine.Frame();
        Assert.False(AimSystem.Active);

        (player, mount) = Ride("Dragon_Test");
        body = Part(mount.transform, "Body", Vector3.zero).AddComponent<SkinnedMeshRenderer>();
        // A second player stays in the world, so destroying the rider here tests losing the local
        // player while others remain; the case with no player left follows.
        GameWorld.SpawnPlayer(new Vector3(9f, 0f, 0f), 2, "Other", false);
        Z();
        Assert.True(body.forceRenderingOff);
        Object.Destroy(player.gameObject);
        Engine.Frame();
        Assert.False(AimSystem.Active);
        Assert.False(body.forceRenderingOff);

        // The only player gone (logged out or died alone): the session ends all the same.
        (player, mount) = Ride("Dragon_Thor_2");
        body = Part(mount.transform, "Body", Vector3.zero).AddComponent<SkinnedMeshRenderer>();
        // Registering the effect gives Dragon_Thor_2 a crosshair, so the checks below also see it
        // hidden when the session ends.
        CrosshairPrefab();
        Z();
        GameObject vfx = GameObject.Find("vfx_Crosshair_Electric_Selririo(Clone)");
        Assert.True(body.forceRenderingOff && vfx.activeSelf);
        Object.Destroy(player.gameObject);
        Engine.Frame();
        Assert.False(AimSystem.Active);
        Assert.False(body.forceRenderingOff);
        Assert.False(vfx.activeSelf);
        Assert.Empty(Engine.Errors);
    });

    // Camera ray steeply down through rider, saddle and mount: the ground behind them is the aim point.
    [Fact]
    public void G2_AimPointSkipsMountSaddleAndRider() => WithView(false, () =>
    {
        (_, Humanoid mount) = Ride("Dragon_Test");
        // A seat collider on the saddle also lies on the ray's path, so the result shows saddle
        // colliders are skipped along with mount and rider.
        Part(mount.GetComponentInChildren<Sadle>().transform, "Seat", Vector3.zero).AddComponent<BoxCollider>().size = new Vector3(2f, 0.5f, 2f);
        Cam.rotation = Quaternion.LookRotation(new Vector3(0f, -3f, 1f));
        Z();
        Engine.Frame();
        // In third person the camera sits on a line through (0, 4, 0), as G3 asserts; along (0,
        // -3, 1) that line drops 4 m to the ground over 4/3 m forward, giving z = 4/3.
        Near(new Vector3(0f, 0f, 4f / 3f), AimSystem.AimPoint);
        // The nearest hit on a listed layer wins; a layer not in the list is passed through.
        Part(null, "Bird", new Vector3(0f, 6.5f, -5f / 6f), "character").AddComponent<BoxCollider>().size = Vector3.one * 0.2f;
        Part(null, "Wall", new Vector3(0f, 7.5f, -7f / 6f), "UI").AddComponent<BoxCollider>().size = Vector3.one * 0.2f;
        Engine.Frame();
        Near(new Vector3(0f, 6.6f, -0.8667f), AimSystem.AimPoint);
        // Nothing within 500 m: 60 m ahead of the camera.
        Cam.rotation = Quaternion.LookRotation(Vector3.up + Vector3.forward);
        Engine.Frames(2);
        Near(Cam.position + Cam.forward * 60f, AimSystem.AimPoint);
        Assert.Empty(Engine.Errors);
    });

    [Fact]
    public void G3_FirstPersonPutsCameraAtOriginThirdPersonLeavesIt() => WithView(true, () =>
    {
        (_, Humanoid mount) = Ride("Dragon_Test");
        Transform head = Part(mount.transform, "Head", new Vector3(0f, 3f, 2f)).transform;
        Quaternion turn = Quaternion.Euler(10f, 30f, 0f);
        Cam.rotation = turn;
        Z();
        // First person moves the camera onto the Head bone and keeps the rotation it already had.
        Near(head.position, Cam.position);
        Near(turn * Vector3.forward, Cam.forward);
        Engine.Frames(20);
        Host.Tap(KeyCode.X);
        // Back in third person the camera returns to the game's placement, m_distance behind (0,
        // 4, 0) along its view.
        Near(new Vector3(0f, 4f, 0f) - Cam.forward * GameCamera.instance.m_distance, Cam.position);
        Assert.Empty(Engine.Errors);
    });

    [Fact]
    public void G4_OriginIsConfiguredBoneElseHeadElseJawElseAnchor()
    {
        Host.NewWorld();
        string bone = BetterRidingPlugin.AimOriginBone.Value;
        var offsets = new[] { BetterRidingPlugin.AimOriginOffsetX, BetterRidingPlugin.AimOriginOffsetY, BetterRidingPlugin.AimOriginOffsetZ };
        float[] was = System.Array.ConvertAll(offsets, e => e.Value);
        try
        {
            // An empty bone name and zero offsets leave the origin to the fallback search, and
            // GetOriginPoint to that bone's own position.
            BetterRidingPlugin.AimOriginBone.Value = "";
            foreach (var e in offsets) e.Value = 0f;
            (_, Humanoid mount) = Ride("Dragon_Test");
            // A trigger collider high above the body; the anchor's height below shows triggers are
            // left out when the anchor is placed.
            Part(mount.transform, "Sensor", new Vector3(0f, 5f, 0f)).AddComponent<BoxCollider>().isTrigger = true;
            Z();
            Transform anchor = AimSystem.OriginBone;
            Assert.Equal("BR_AimAnchor", anchor.name);
            Near(new Vector3(0f, 2f, 0f), anchor.position); // top of the body box; the trigger left out
            // Ending and restarting the session makes it look the origin up again; the same anchor
            // object comes back rather than a second one.
            Z();
            Z();
            Assert.Same(anchor, AimSystem.OriginBone);
            Transform jaw = Part(mount.transform, "Jaw", new Vector3(0f, 2f, 3f)).transform;
            Z();
            Z();
            Assert.Same(jaw, AimSystem.OriginBone);
            Transform neck = Part(mount.transform, "Neck", new Vector3(0f, 2.5f, 2f)).transform;
            Part(neck, "HeadTop_end", Vector3.up);
            // Of the neck's two children "rig:Head" is taken, over the Jaw, while "HeadTop_end" is
            // not.
            Transform head = Part(neck, "rig:Head", Vector3.forward).transform;
            Z();
            Z();
            Assert.Same(head, AimSystem.OriginBone);
            // The configured bone wins; the offsets follow the bone's own axes.
            BetterRidingPlugin.AimOriginBone.Value = "Jaw";
            BetterRidingPlugin.AimOriginOffsetZ.Value = 1f;
            // Turning the jaw 90° about Y points its local Z along world X, so the 1 m Z offset
            // lands at jaw.position + (1, 0, 0).
            jaw.localRotation = Quaternion.Euler(0f, 90f, 0f);
            Z();
            Z();
            Assert.Same(jaw, AimSystem.OriginBone);
            Near(jaw.position + Vector3.right, AimSystem.GetOriginPoint());
            // A name no bone has exactly (wrong case) falls back to the head.
            BetterRidingPlugin.AimOriginBone.Value = "jaw";
            Z();
            Z();
            Assert.Same(head, AimSystem.OriginBone);
            Assert.Empty(Engine.Errors);
        }
        finally
        {
            BetterRidingPlugin.AimOriginBone.Value = bone;
            for (int i = 0; i < 3; i++) offsets[i].Value = was[i];
        }
    }

    [Fact]
    public void G5_AimedMountProjectileStartsAtOriginTowardAimPoint() => WithView(true, () =>
    {
        (_, Humanoid mount) = Ride("Dragon_Mountain_2", "ATK_Balls_Terrez_Ice_Baby");
        // Gives the mount's attack a projectile object so the shot can be found through
        // m_lastProjectile.
        mount.m_defaultItems[0].GetComponent<ItemDrop>().m_itemData.m_shared.m_attack = new Attack { m_attackProjectile = new GameObject("Iceball") };
        Part(mount.transform, "Head", new Vector3(0f, 3f, 2f));
        Cam.rotation = Quaternion.Euler(-10f, 20f, 0f);
        Z();
        Host.Tap(KeyCode.Mouse2);
        Transform shot = mount.m_currentAttack.m_lastProjectile.transform;
        Near(AimSystem.GetOriginPoint(), shot.position);
        Near((AimSystem.AimPoint - shot.position).normalized, shot.forward);
        // Another character's attack keeps the game's spawn point and direction.
        Humanoid archer = Part(null, "Archer", new Vector3(10f, 0f, 0f)).AddComponent<Humanoid>();
        archer.m_rightItem = mount.m_rightItem;
        archer.StartAttack(null, false);
        shot = archer.m_currentAttack.m_lastProjectile.transform;
        // 1.5 m up and 1 m forward of the archer is the game's own placement, kept because the
        // archer is not the aimed mount.
        Near(new Vector3(10f, 1.5f, 1f), shot.position);
        Near(Vector3.forward, shot.forward);
        Assert.Empty(Engine.Errors);
    });

    // Dragon_Thor_2's crosshair effect prefab, a one-shot particle system, registered in ZNetScene.
    private static void CrosshairPrefab()
    {
        GameObject prefab = new("vfx_Crosshair_Electric_Selririo");
        // Kept inactive so the registered prefab itself neither plays nor turns up in
        // GameObject.Find or FindObjectsOfType, which see active objects only; G6's empty count of
        // particle systems depends on it.
        prefab.SetActive(false);
        ParticleSystem.MainModule main = Part(prefab.transform, "Sparks", Vector3.zero).AddComponent<ParticleSystem>().main;
        // Non-looping, so the crosshair has to start it again; G6 times that restart against this
        // duration and lifetime.
        main.loop = false;
        main.duration = 1f;
        main.startLifetime = 0.5f;
        ZNetScene.instance.m_prefabs.Add(prefab);
    }

    [Fact]
    public void G6_CrosshairShownAtAimPointScaledReplayedAndHidden() => WithView(false, () =>
    {
        Ride("Dragon_Thor_2");
        Cam.rotation = Quaternion.Euler(0f, 30f, 0f);
        CrosshairPrefab();
        Z();
        GameObject vfx = GameObject.Find("vfx_Crosshair_Electric_Selririo(Clone)");
        // The crosshair is a clone of the registered prefab, placed on the aim point and turned to
        // the camera's view.
        Near(AimSystem.AimPoint, vfx.transform.position);
        Near(Cam.forward, vfx.transform.forward);
        Near(Vector3.one * 1.5f, vfx.transform.localScale); // 60 m: 0.025 x 60
        ParticleSystem sparks = vfx.GetComponentInChildren<ParticleSystem>();
        Assert.True(sparks.isPlaying);
        // Stopped by hand; 60 frames later it is still stopped, so the restart waits for the
        // timing below rather than happening every frame.
        sparks.Stop();
        Engine.Frames(60);
        Assert.False(sparks.isPlaying);
        Engine.Frames(40); // one-shot: replayed after duration + lifetime (1.5 s)
        Assert.True(sparks.isPlaying);
        // A wall 8 m ahead brings the aim point to about 12.7 m, where 0.025 x 12.7 gives about
        // 0.32, under the 0.5 the scale is held at.
        Part(null, "Wall", new Vector3(0f, 4f, 8f), "piece").AddComponent<BoxCollider>().size = new Vector3(20f, 4f, 1f);
        Engine.Frames(2);
        Near(Vector3.one * 0.5f, vfx.transform.localScale); // 12.7 m: held at 0.5
        // The same clone is moved and rescaled, not spawned again.
        Assert.Same(vfx, GameObject.Find("vfx_Crosshair_Electric_Selririo(Clone)"));
        Z();
        Assert.False(vfx.activeSelf);
        // An unregistered creature gets none.
        Ride("Dragon_Test");
        Z();
        Assert.True(AimSystem.Active);
        // The old clone reads as false because the new world destroyed it, and this mount, with no
        // registered effect, makes none.
        Assert.False(vfx);
        Assert.Empty(Object.FindObjectsOfType<ParticleSystem>());
        Assert.Empty(Engine.Errors);
    });
}
