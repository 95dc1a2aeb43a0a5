// Stand-in for the part of the ServerSync library that src/ServerSync/ServerSync.cs lacks (ConfigSync, CustomSyncedValueBase).
// Plain replacement, compiled into the plugin: over the game's RPC on each new connection both ends send their versions and
// turn away a peer older than their MinimumRequiredVersion (or one that needs a newer version of them); while the server's
// locking entry is on, a client takes the server's values of the synced entries, keeping its own as LocalBaseValue (which is
// what its cfg file keeps meanwhile) and getting them back on disconnect.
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
    public readonly List<CustomSyncedValueBase> allCustomValues = new();
    private OwnConfigEntryBase? lockedConfig;

    public ConfigSync(string name) {
        Name = name;
        configSyncs.Add(this);
    }

    public bool IsLocked => lockedConfig?.BaseConfig.BoxedValue is true;
    private string RpcName => Name + " ConfigSync";

    public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry) {
        if (FindOwn(configEntry) is SyncedConfigEntry<T> known) return known;
        // An entry bound again for the same setting (a new ConfigFile) replaces the old one.
        allConfigs.RemoveAll(c => c.BaseConfig.Definition.Equals(configEntry.Definition));
        var synced = new SyncedConfigEntry<T>(configEntry);
        allConfigs.Add(synced);
        return synced;
    }

    public OwnConfigEntryBase AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible =>
        lockedConfig = AddConfigEntry(lockingConfig);

    public static OwnConfigEntryBase? FindOwn(ConfigEntryBase entry) =>
        configSyncs.SelectMany(c => c.allConfigs).FirstOrDefault(c => c.BaseConfig == entry);

    private void Connect(ZNet net, ZNetPeer peer) {
        peer.m_rpc.Register<ZPackage>(RpcName, (_, pkg) => Receive(net, peer, pkg));
        var pkg = new ZPackage();
        pkg.Write(CurrentVersion ?? "");
        pkg.Write(MinimumRequiredVersion ?? "");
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
        string minimum = pkg.ReadString();
        if (!VersionAtLeast(version, MinimumRequiredVersion) || !VersionAtLeast(CurrentVersion, minimum)) {
            Log.LogWarning($"{DisplayName ?? Name}: peer ({peer.m_socket.GetHostName()}) runs version {version} and needs {minimum}; " +
                           $"this side runs {CurrentVersion} and needs {MinimumRequiredVersion}. Disconnecting.");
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
    public readonly string Identifier;
    public readonly Type Type;
    public readonly int Priority;
    // This replacement does not send custom values, so the local side always owns them.
    protected bool localIsOwner = true;
    private object? boxedValue;
    public event Action? ValueChanged;

    public object? BoxedValue {
        get => boxedValue;
        set {
            boxedValue = value;
            ValueChanged?.Invoke();
        }
    }

    protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type, int priority) {
        Identifier = identifier;
        Type = type;
        Priority = priority;
        configSync.allCustomValues.Add(this);
    }
}
