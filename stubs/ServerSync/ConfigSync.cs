// Stand-in for the part of the ServerSync library that src/ServerSync/ServerSync.cs lacks (ConfigSync, CustomSyncedValueBase).
// Plain replacement, compiled into the plugin: on each new connection both ends send their version over the game's RPC and
// turn away a peer older than their MinimumRequiredVersion; the server also sends its lock and its values of the synced
// entries, which a client takes while the lock is on, keeping its own as LocalBaseValue (which is what its cfg file keeps
// meanwhile) and getting them back on disconnect.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace ServerSync;

internal class ConfigSync {
    public static readonly List<ConfigSync> configSyncs = new();
    private static readonly ManualLogSource Log = Logger.CreateLogSource("ServerSync");

    public readonly string Name;
    public string? DisplayName;
    public string? CurrentVersion;
    public string? MinimumRequiredVersion;
    public readonly List<OwnConfigEntryBase> allConfigs = new();
    private OwnConfigEntryBase? lockedConfig;

    public ConfigSync(string name) {
        Name = name;
        configSyncs.Add(this);
    }

    public bool IsLocked => lockedConfig?.BaseConfig.BoxedValue is true;
    private string RpcName => Name + " ConfigSync";

    public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry) {
        var synced = new SyncedConfigEntry<T>(configEntry);
        allConfigs.Add(synced);
        return synced;
    }

    public OwnConfigEntryBase AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible =>
        lockedConfig = AddConfigEntry(lockingConfig);

    public static OwnConfigEntryBase? FindOwn(ConfigEntryBase entry) =>
        configSyncs.SelectMany(c => c.allConfigs).FirstOrDefault(c => c.BaseConfig == entry);

    /// <summary>
    /// Values go out only once, when a connection opens, whereas ServerSync also sends a synced
    /// entry to connected clients each time it changes on the server.
    /// </summary>
    private void Connect(ZNet net, ZNetPeer peer) {
        peer.m_rpc.Register<ZPackage>(RpcName, (_, pkg) => Receive(net, peer, pkg));
        var pkg = new ZPackage();
        pkg.Write(CurrentVersion ?? "");
        pkg.Write(net.IsServer() && IsLocked);
        List<OwnConfigEntryBase> synced = net.IsServer() ? allConfigs.Where(c => c.SynchronizedConfig).ToList() : new();
        pkg.Write(synced.Count);
        foreach (OwnConfigEntryBase c in synced) {
            pkg.Write(c.BaseConfig.Definition.Section);
            pkg.Write(c.BaseConfig.Definition.Key);
            pkg.Write(TomlTypeConverter.ConvertToString(c.BaseConfig.BoxedValue, c.BaseConfig.SettingType));
        }
        peer.m_rpc.Invoke(RpcName, pkg);
    }

    private void Receive(ZNet net, ZNetPeer peer, ZPackage pkg) {
        string version = pkg.ReadString();
        if (!VersionAtLeast(version, MinimumRequiredVersion)) {
            Log.LogWarning($"{DisplayName ?? Name}: peer ({peer.m_socket.GetHostName()}) runs version {version}, " +
                           $"at least {MinimumRequiredVersion} is required. Disconnecting.");
            net.Disconnect(peer);
            return;
        }
        if (net.IsServer() || !pkg.ReadBool()) return;
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++) {
            var definition = new ConfigDefinition(pkg.ReadString(), pkg.ReadString());
            string value = pkg.ReadString();
            OwnConfigEntryBase? own = allConfigs.FirstOrDefault(c => c.SynchronizedConfig && c.BaseConfig.Definition.Equals(definition));
            if (own == null) continue;
            own.LocalBaseValue ??= own.BaseConfig.BoxedValue;
            own.BaseConfig.BoxedValue = TomlTypeConverter.ConvertToValue(value, own.BaseConfig.SettingType);
        }
        Log.LogInfo($"{DisplayName ?? Name}: the server's configuration is locked; applied its values of {count} synced entries");
    }

    private void ResetLocalValues() {
        foreach (OwnConfigEntryBase c in allConfigs.Where(c => c.LocalBaseValue != null)) {
            object local = c.LocalBaseValue!;
            c.LocalBaseValue = null;
            c.BaseConfig.BoxedValue = local;
        }
    }

    private static bool VersionAtLeast(string? version, string? required) =>
        string.IsNullOrEmpty(required) || (Version.TryParse(version, out Version have) && have >= Version.Parse(required));

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
    private static class RegisterRpcOnNewConnection {
        private static void Postfix(ZNet __instance, ZNetPeer peer) {
            foreach (ConfigSync configSync in configSyncs) configSync.Connect(__instance, peer);
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
    private static class ResetValuesOnDisconnect {
        private static void Postfix(ZNet __instance) {
            if (__instance.IsServer()) return;
            foreach (ConfigSync configSync in configSyncs) configSync.ResetLocalValues();
        }
    }

    // While a server value is applied, the cfg file keeps (writes and re-reads) the client's own value.
    [HarmonyPatch(typeof(ConfigEntryBase), nameof(ConfigEntryBase.GetSerializedValue))]
    private static class PreventSavingServerInfo {
        private static bool Prefix(ConfigEntryBase __instance, ref string __result) {
            if (FindOwn(__instance)?.LocalBaseValue is not { } local) return true;
            __result = TomlTypeConverter.ConvertToString(local, __instance.SettingType);
            return false;
        }
    }

    [HarmonyPatch(typeof(ConfigEntryBase), nameof(ConfigEntryBase.SetSerializedValue))]
    private static class PreventConfigRereadChangingValues {
        private static bool Prefix(ConfigEntryBase __instance, string value) {
            if (FindOwn(__instance) is not { LocalBaseValue: not null } own) return true;
            own.LocalBaseValue = TomlTypeConverter.ConvertToValue(value, __instance.SettingType);
            return false;
        }
    }
}

internal abstract class CustomSyncedValueBase {
    public object? LocalBaseValue;
    public object? BoxedValue;
    // This replacement does not send custom values, so the local side always owns them.
    protected bool localIsOwner = true;

    /// <summary>
    /// In this stub the constructor ignores all four arguments and registers nothing, unlike
    /// ServerSync, whose constructor stores the identifier, type and priority and adds the value to
    /// the given ConfigSync.
    /// </summary>
    protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type, int priority) {
    }
}
