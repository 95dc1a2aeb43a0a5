using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx.Logging;
using StandIns;
using TMPro;
using UnityEngine;
using Xunit;
using static BetterRiding.BetterRidingPlugin;
using static BetterRiding.Behaviour.CameraSettings;
using static BetterRiding.Compendium.BetterRidingCompendium;

namespace BetterRiding.Tests;

[Collection("Game")]
public class ConfigNetworkTests
{
    private static BepInEx.Configuration.ConfigEntryBase Lock => Host.Plugin.Config["General", "Force Server Config"];

    private static void Restore()
    {
        FollowDistance.Value = 5f;
        MaxDistance.Value = 20f;
        MinDistance.Value = 0f;
        Lock.BoxedValue = true;
        Host.Plugin.Config.Save();
    }

    private static void EditFile(params string[] pairs)
    {
        string text = File.ReadAllText(Host.ConfigFile);
        for (int i = 0; i < pairs.Length; i += 2) text = text.Replace(pairs[i], pairs[i + 1]);
        File.WriteAllText(Host.ConfigFile, text);
    }

    // The watcher's events come from another thread and run on the main loop: frames until done, at most 5 s.
    private static bool FramesUntil(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.ElapsedMilliseconds < 5000) { Thread.Sleep(10); Engine.Frame(); }
        return done();
    }

    // A loopback connection as the game makes it: the server's OnNewConnection sends its values, then
    // `clientSide` sets the client's own, the client's OnNewConnection runs and a frame delivers the calls.
    private record Link(ZNet Server, ZNet Client, ZNetPeer ClientPeer, ZNetPeer ServerPeer)
    {
        public static Link Connect(Action clientSide)
        {
            ZNet server = new GameObject("server").AddComponent<ZNet>();
            ZNet client = new GameObject("client").AddComponent<ZNet>();
            client.m_isServer = false;
            LoopbackSocket.CreatePair(out var toClient, out var toServer, "client-host", "server-host");
            var link = new Link(server, client, new ZNetPeer(toClient, false), new ZNetPeer(toServer, true));
            server.OnNewConnection(link.ClientPeer);
            clientSide();
            client.OnNewConnection(link.ServerPeer);
            Engine.Frame();
            return link;
        }

        public void Close()
        {
            Client.Disconnect(ServerPeer);
            Server.Disconnect(ClientPeer);
        }
    }

    // A2 (and A3 through it): values edited in the file on disk reach the entries and the camera, also after a garbage collection.
    [Fact]
    public void A2_EditedFileIsReloadedThroughTheWatcher()
    {
        Host.NewWorld();
        Restore();
        try
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            EditFile("Follow Distance = 5", "Follow Distance = 8", "Max Distance = 20", "Max Distance = 30");
            Assert.True(FramesUntil(() => FollowDistance.Value == 8f && MaxDistance.Value == 30f));
            Assert.Equal(30f, GameCamera.instance.m_maxDistance);
            Assert.Empty(Engine.Errors);
        }
        finally { Restore(); }
    }

    // A value that does not parse: ReadConfigValues logs its two lines and no entry changes.
    [Fact]
    public void A2_UnparsableValueIsReportedAndKeepsTheValues()
    {
        Host.NewWorld();
        Restore();
        string mark = "edit " + Guid.NewGuid();
        new ManualLogSource("ConfigNetworkTests").LogInfo(mark);
        string[] Since() { lock (ManualLogSource.Lines) return ManualLogSource.Lines.SkipWhile(l => !l.EndsWith(mark)).ToArray(); }
        try
        {
            EditFile("Follow Distance = 5", "Follow Distance = eight", "Max Distance = 20", "Max Distance = 30");
            Assert.True(FramesUntil(() => Since().Contains("[Error:BetterRiding] Please check your config entries for spelling and format!")));
            Assert.Contains("[Error:BetterRiding] There was an issue loading your Selririo.BetterRiding.cfg", Since());
            Assert.Equal((5f, 20f), (FollowDistance.Value, MaxDistance.Value));
        }
        finally { Restore(); }
    }

    // A3: the camera takes the zoom limits when it wakes and each later change, which its update then applies.
    [Fact]
    public void A3_CameraTakesZoomLimitsOnAwakeAndLaterChanges()
    {
        Host.NewWorld();
        try
        {
            MaxDistance.Value = 12f;
            MinDistance.Value = 3f;
            GameCamera camera = new GameObject("Main Camera").AddComponent<GameCamera>();
            Assert.Equal((12f, 3f), (camera.m_maxDistance, camera.m_minDistance));
            MaxDistance.Value = 35f;
            MinDistance.Value = 6f;
            GameWorld.SpawnPlayer(Vector3.zero);
            Engine.Frame();
            Assert.Equal((35f, 6f, 6f), (camera.m_maxDistance, camera.m_minDistance, camera.m_distance));
        }
        finally { Restore(); }
    }

    // A4: with the lock on at the server, the client's synced entries take the server's values, its file and its
    // unsynced entries keep its own, and its own values come back on disconnect.
    [Fact]
    public void A4_LockedServerValuesApplyToTheClientUntilDisconnect()
    {
        Host.NewWorld();
        Link link = null;
        try
        {
            Lock.BoxedValue = true;
            FollowDistance.Value = 9f;
            MaxDistance.Value = 25f;
            link = Link.Connect(() => { FollowDistance.Value = 3f; MaxDistance.Value = 40f; });
            Assert.Equal((9f, 40f), (FollowDistance.Value, MaxDistance.Value));
            Assert.Contains("Follow Distance = 3", File.ReadAllText(Host.ConfigFile));
            Host.Plugin.Config.Reload(); // as the watcher does after that save
            Assert.Equal(9f, FollowDistance.Value);
            link.Client.Disconnect(link.ServerPeer);
            Assert.Equal(3f, FollowDistance.Value);
            Assert.Empty(Engine.Errors);
        }
        finally { link?.Close(); Restore(); }
    }

    // The lock off: the client keeps its own; a client older than MinimumRequiredVersion is turned away by the server.
    [Fact]
    public void A4_UnlockedServerAndOlderClient()
    {
        Host.NewWorld();
        object sync = typeof(BetterRidingPlugin).GetField("ConfigSync", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        FieldInfo version = sync.GetType().GetField("CurrentVersion");
        object current = version.GetValue(sync);
        Link unlocked = null, older = null;
        try
        {
            Lock.BoxedValue = false;
            FollowDistance.Value = 9f;
            unlocked = Link.Connect(() => FollowDistance.Value = 3f);
            Assert.Equal(3f, FollowDistance.Value);
            Assert.Contains(unlocked.ClientPeer, unlocked.Server.GetPeers());

            Lock.BoxedValue = true;
            FollowDistance.Value = 9f;
            older = Link.Connect(() => { FollowDistance.Value = 3f; version.SetValue(sync, "1.0.2"); });
            version.SetValue(sync, current);
            Engine.Frame();
            Assert.DoesNotContain(older.ClientPeer, older.Server.GetPeers());
            Assert.DoesNotContain(older.ClientPeer.m_rpc, RpcHandlers.ValidatedPeers);
            Assert.Equal(3f, FollowDistance.Value);
        }
        finally
        {
            version.SetValue(sync, current);
            unlocked?.Close();
            older?.Close();
            Restore();
        }
    }

    // A5: same version, the server validates the client's rpc; its disconnect removes it.
    [Fact]
    public void A5_SameVersionIsValidatedUntilDisconnect()
    {
        Host.NewWorld();
        Link link = Link.Connect(() => { });
        try
        {
            Assert.Contains(link.ClientPeer.m_rpc, RpcHandlers.ValidatedPeers);
            Assert.Contains(link.ServerPeer, link.Client.GetPeers());
            link.Server.Disconnect(link.ClientPeer);
            Assert.DoesNotContain(link.ClientPeer.m_rpc, RpcHandlers.ValidatedPeers);
            Assert.Contains("[Info:BetterRiding] Peer (client-host) disconnected, removing from validated list", ManualLogSource.Lines);
            Assert.Empty(Engine.Errors);
        }
        finally { link.Close(); }
    }

    // Another version: the server drops an old client; a client facing a newer server shows both versions on the failure panel.
    [Fact]
    public void A5_OtherVersionDisconnectsOrShowsTheError()
    {
        Host.NewWorld();
        ZPackage Version(string v) { var p = new ZPackage(); p.Write(v); return p; }
        ZNet server = new GameObject("server").AddComponent<ZNet>();
        LoopbackSocket.CreatePair(out var toOldClient, out var fromOldClient, "old-client", "server-host");
        var oldClientPeer = new ZNetPeer(toOldClient, false);
        server.OnNewConnection(oldClientPeer);
        new ZRpc(fromOldClient).Invoke("BetterRiding_VersionCheck", Version("1.0.2"));
        Engine.Frame();
        Assert.DoesNotContain(oldClientPeer, server.GetPeers());
        Assert.DoesNotContain(oldClientPeer.m_rpc, RpcHandlers.ValidatedPeers);

        ZNet client = new GameObject("client").AddComponent<ZNet>();
        client.m_isServer = false;
        LoopbackSocket.CreatePair(out var fromNewServer, out var toNewServer, "client-host", "new-server");
        client.OnNewConnection(new ZNetPeer(toNewServer, true));
        new ZRpc(fromNewServer).Invoke("BetterRiding_VersionCheck", Version("1.1.0"));
        Engine.Frame();
        FejdStartup start = new GameObject("FejdStartup").AddComponent<FejdStartup>();
        start.m_connectionFailedPanel = new GameObject("ConnectionFailed");
        start.m_connectionFailedPanel.SetActive(false);
        start.m_connectionFailedError = new GameObject("Error").AddComponent<TextMeshProUGUI>();
        start.ShowConnectError();
        Assert.Equal("", start.m_connectionFailedError.text);
        start.ShowConnectError("Incompatible version");
        Assert.Equal("Incompatible version\nBetterRiding Installed: 1.0.3\n Needed: 1.1.0", start.m_connectionFailedError.text);
        Assert.Empty(Engine.Errors);
    }

    // A6: the local player's first update adds the Controls entry or refreshes an older stored text; Unlock adds once.
    [Fact]
    public void A6_CompendiumEntriesAreAddedOnce()
    {
        Host.NewWorld();
        string body = (string)typeof(BetterRiding.Compendium.BetterRidingCompendium).GetField("CommandsBody", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Player returning = GameWorld.SpawnPlayer(Vector3.zero);
        returning.m_knownTexts["BetterRiding Controls"] = "old text";
        Engine.Frame();
        Assert.Equal(body, returning.GetKnownTexts()["BetterRiding Controls"]);
        Player player = GameWorld.SpawnPlayer(Vector3.zero, 2);
        Engine.Frame();
        Assert.Equal(body, player.GetKnownTexts()["BetterRiding Controls"]);

        Assert.True(UnlockSummoning());
        Assert.False(UnlockSummoning(player));
        Assert.True(IsKnown(player, SummoningId, "Companion Commands"));
        Assert.False(IsKnown(player, FeedingId, "Feeding & Preferred Food"));
        Assert.False(Unlock("", "Title", "Body", player));
        Assert.False(Unlock("Id", " ", "Body", player));
        Assert.False(Unlock("Id", "Title", "", player));

        // The session cache keeps a forgotten entry from being added again until it is cleared.
        player.m_knownTexts.Remove("Companion Commands");
        Assert.False(UnlockSummoning(player));
        ClearSessionCache();
        Assert.True(UnlockSummoning(player));
        Assert.Empty(Engine.Errors);
    }
}
