/*
 * Sets up a BepInEx plugin for a riding mod and adds three Harmony patches to the game's
 * networking and start screen. Awake loads an embedded AssetBundle and binds every config entry.
 * Entries made through the config helper are registered with ServerSync, and entries made with
 * Config.Bind stay local to each player. Only after all entries are bound does Awake apply the
 * patches and start a file watcher that reloads the config when it is edited on disk. Update then
 * ticks the static attack, flight and aim controllers each frame. The patches exchange a version
 * string with each new peer, add any stored connection error to the failure panel, and drop
 * disconnected peers from the server's validated set.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ServerSync;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;


namespace BetterRiding {
    /// <summary>
    /// BepInEx reads the GUID, name and version from this attribute to identify and load the
    /// plugin.
    /// </summary>
    [BepInPlugin(ModGUID, ModName, ModVersion)]

    public class BetterRidingPlugin : BaseUnityPlugin {
        internal const string ModName = "BetterRiding";
        internal const string ModVersion = "1.0.3";
        internal const string Author = "Selririo";
        /// <summary>
        /// The GUID also names the Harmony instance, the ServerSync instance and the config file,
        /// so changing it renames the .cfg file and the patch owner id.
        /// </summary>
        private const string ModGUID = "Selririo." + ModName;
        private static string ConfigFileName = ModGUID + ".cfg";
        /// <summary>
        /// ReadConfigValues checks that this exact path exists before reloading.
        /// </summary>
        private static string ConfigFileFullPath = BepInEx.Paths.ConfigPath + Path.DirectorySeparatorChar + ConfigFileName;
        /// <summary>
        /// ShowConnectionError appends this to the failure panel. While it is empty, the postfix
        /// adds only a line break.
        /// </summary>
        internal static string ConnectionError = "";
        /// <summary>
        /// PatchAll at the end of Awake applies every [HarmonyPatch] class in this assembly,
        /// including the three at the bottom of this file.
        /// </summary>
        private readonly Harmony _harmony = new(ModGUID);
        public static readonly ManualLogSource BetterRidingLogger = BepInEx.Logging.Logger.CreateLogSource(ModName);
        internal static AssetBundle BetterRidingBundle;
        /// <summary>
        /// MinimumRequiredVersion equals CurrentVersion, so a peer running an older version fails
        /// ServerSync's version requirement.
        /// </summary>
        private static readonly ConfigSync ConfigSync = new(ModGUID) {
            DisplayName = ModName,
            CurrentVersion = ModVersion,
            MinimumRequiredVersion = ModVersion
        };

        // Config entries

        // Mount Controls
        internal static ConfigEntry<bool> UseHotkeyToAscendDescend = null!;
        /// <summary>
        /// The key entries are bound with Config.Bind directly, not through the config helper, so
        /// each player sets them locally and ServerSync never overrides them.
        /// </summary>
        internal static ConfigEntry<KeyCode> KeyUp = null!;
        internal static ConfigEntry<KeyCode> KeyDown = null!;
        internal static ConfigEntry<KeyCode> KeyUpController = null!;
        internal static ConfigEntry<KeyCode> KeyDownController = null!;

        // Stamina
        internal static ConfigEntry<bool> EnableJumpStaminaDrain = null!;
        internal static ConfigEntry<bool> EnableAttackStaminaDrain = null!;
        internal static ConfigEntry<float> JumpStaminaCost = null!;
        internal static ConfigEntry<float> AttackStaminaCost = null!;
        internal static ConfigEntry<float> AttackCooldown = null!;



        /// <summary>
        /// These three switches are bound as synced entries, so a locked server decides them for
        /// every client.
        /// </summary>
        internal static ConfigEntry<bool> DisableDragonMountAttacks = null!;
        internal static ConfigEntry<bool> DisableVanillaMountAttacks = null!;
        internal static ConfigEntry<bool> DisableAllDragonAttacks = null!;





        /// <summary>
        /// These static fields are shared with the static controllers. Nothing in this class
        /// changes them from their initial values.
        /// </summary>
        internal static bool m_wasStaminaDrained = false;
        internal static float s_lastAttackTime;

        // Bonded Pet Restrictions
        internal static ConfigEntry<bool> EnablePetBondingRestrictions = null!;
        internal static ConfigEntry<bool> EnableLoxBonding = null!;
        internal static ConfigEntry<bool> EnableAsksvinBonding = null!;
        internal static ConfigEntry<bool> EnableWolfBonding = null!;
        internal static ConfigEntry<bool> EnableWolfCubBonding = null!;
        internal static ConfigEntry<bool> EnableMooseBonding = null!;
        internal static ConfigEntry<bool> EnableMooseCalfBonding = null!;
        internal static ConfigEntry<bool> EnablePassiveAggro = null!;


        // VFX
        internal static ConfigEntry<bool> EnableTiltBanking = null!;
        internal static ConfigEntry<float> BankAngleMax = null!;
        internal static ConfigEntry<float> BankSpeed = null!;
        internal static ConfigEntry<float> PitchAngleMax = null!;
        internal static ConfigEntry<float> PitchSpeed = null!;
        internal static ConfigEntry<float> TiltReturnSmoothTime = null!;




        // BetterAI Config
        public static ConfigEntry<float> FollowDistance = null!;

        // Dragon Flight HUD Config
        public static ConfigEntry<float> FlightHudX = null!;
        public static ConfigEntry<float> FlightHudY = null!;
        public static ConfigEntry<float> FlightHudScale = null!;

        public static ConfigEntry<float> AltitudeBarX = null!;
        public static ConfigEntry<float> AltitudeBarY = null!;
        public static ConfigEntry<float> AltitudeBarWidth = null!;
        /// <summary>
        /// Width and height default to 0.
        /// </summary>
        public static ConfigEntry<float> AltitudeBarHeight = null!;

        public static ConfigEntry<float> SpeedBarX = null!;
        public static ConfigEntry<float> SpeedBarY = null!;
        public static ConfigEntry<float> SpeedBarWidth = null!;
        public static ConfigEntry<float> SpeedBarHeight = null!;

        public static ConfigEntry<float> AltitudeTextX = null!;
        public static ConfigEntry<float> AltitudeTextY = null!;
        public static ConfigEntry<float> AltitudeTextSize = null!;

        public static ConfigEntry<float> SpeedTextX = null!;
        public static ConfigEntry<float> SpeedTextY = null!;
        public static ConfigEntry<float> SpeedTextSize = null!;

        public static ConfigEntry<float> DashIconX = null!;
        public static ConfigEntry<float> DashIconY = null!;

        public Texture2D tex = null!;
        private Sprite mySprite = null!;
        private SpriteRenderer sr = null!;
        // Aiming Config
        public static ConfigEntry<KeyboardShortcut> AimKey = null!;
        public static ConfigEntry<KeyboardShortcut> AimModeKey = null!;
        public static ConfigEntry<bool> AimFirstPerson = null!;
        public static ConfigEntry<string> AimOriginBone = null!;
        public static ConfigEntry<float> AimOriginOffsetX = null!;
        public static ConfigEntry<float> AimOriginOffsetY = null!;
        public static ConfigEntry<float> AimOriginOffsetZ = null!;

        /// <summary>
        /// This is the ServerSync locking entry. While it is true on the server, the synced entries
        /// take the server's values on clients.
        /// </summary>
        private static ConfigEntry<bool> _serverConfigLocked = null!;
        private FileSystemWatcher _watcher = null!;

        /// <summary>
        /// Finds the embedded resource whose name ends with the given file name. Single throws if
        /// no resource matches or if more than one does, and the try block in Awake logs that
        /// exception. The using statement disposes the stream when the method returns.
        /// </summary>
        internal static AssetBundle GetAssetBundle(string filename) {
            Assembly execAssembly = Assembly.GetExecutingAssembly();
            string resourceName = execAssembly.GetManifestResourceNames().Single(str => str.EndsWith(filename))!;
            using Stream? stream = execAssembly.GetManifestResourceStream(resourceName);
            return AssetBundle.LoadFromStream(stream);
        }
        /// <summary>
        /// The order here matters. Every static ConfigEntry field is assigned before
        /// AimSettings.Initialize, PatchAll and the watcher run, so patched code and the per-frame
        /// controllers find the entries bound.
        /// </summary>
        public void Awake() {

            // Load AssetBundle Embedded resource
            try {
                // A thrown exception and a null bundle are logged separately. In both cases Awake
                // goes on to bind the config.
                BetterRidingBundle = GetAssetBundle("lorlevexsbetterriding");

                if (BetterRidingBundle != null) {
                    BetterRidingLogger.LogInfo("Loaded AssetBundle: lorlevexsbetterriding");
                } else {
                    BetterRidingLogger.LogError("Failed to load AssetBundle: lorlevexsbetterriding");
                }
            } catch (Exception ex) {
                BetterRidingLogger.LogError("Failed loading embedded AssetBundle 'lorlevexsbetterriding': " + ex);
            }

            // The lock entry is also made through the config helper, so it is registered as a
            // synced entry before it is added as the locking one.
            _serverConfigLocked = config("General", "Force Server Config", true, "Force Server Config");

            ConfigSync.AddLockingConfigEntry(_serverConfigLocked);


            // Camera settings

            Behaviour.CameraSettings.MaxDistance = Config.Bind<float>("Camera", "Max Distance", 20f, "");
            Behaviour.CameraSettings.MinDistance = Config.Bind<float>("Camera", "Min Distance", 0f, "");


            // The last argument explicitly marks this entry as synced with the server.
            FollowDistance = config("10 - Tames", "Follow Distance", 5f, 
    "Distance creatures maintain when following", true);

            EnablePetBondingRestrictions = config(
    "10 - Pet Bonding",
    "Enable Bonding Restrictions",
    true,
    "Keeps persistent pet bonding/ownership enabled. Non-owners may still mount, "
    + "ride, run, and fly saddled dragons, but ownership-only commands remain tied "
    + "to the bonded playerID.",
    true);

            EnableLoxBonding = config(
    "10 - Pet Bonding",
    "Enable Lox Bonding",
    false,
    "Allow tamed Lox to use BetterRiding bonded ownership and become eligible "
    + "for the Shift+I management window.",
    true);

            EnableAsksvinBonding = config(
    "10 - Pet Bonding",
    "Enable Asksvin Bonding",
    false,
    "Allow tamed Asksvin to use BetterRiding bonded ownership and become eligible "
    + "for the Shift+I management window.",
    true);

            EnableWolfBonding = config(
    "10 - Pet Bonding",
    "Enable Wolf Bonding",
    false,
    "Allow tamed Wolf to use BetterRiding bonded ownership and become eligible "
    + "for the Shift+I management window.",
    true);

            EnableWolfCubBonding = config(
    "10 - Pet Bonding",
    "Enable Wolf Cub Bonding",
    false,
    "Allow tamed Wolf_cub to use BetterRiding bonded ownership and become eligible "
    + "for the Shift+I management window.",
    true);

            EnableMooseBonding = config(
    "10 - Pet Bonding",
    "Enable Moose Bonding",
    false,
    "Allow tamed Moose to use BetterRiding bonded ownership and become eligible "
    + "for the Shift+I management window.",
    true);

            EnableMooseCalfBonding = config(
    "10 - Pet Bonding",
    "Enable Moose Calf Bonding",
    false,
    "Allow tamed Moose_calf to use BetterRiding bonded ownership and become eligible "
    + "for the Shift+I management window.",
    true);



            // This entry sits in the same "10 - Tames" section as Follow Distance and is
            // server-synced.
            EnablePassiveAggro = config("10 - Tames", 
                       "Enable Passive Aggro", 
                       false, 
                       "Enable or disable the dragon Passive/Aggro command system.", 
                       true);

            // Dragon Flight HUD configuration

            FlightHudX = Config.Bind<float>(
                "Dragon Flight HUD",
                "HUD X",
                10f,
                "Move full flight HUD left/right.");

            FlightHudY = Config.Bind<float>(
                "Dragon Flight HUD",
                "HUD Y",
                700f,
                "Move full flight HUD up/down.");

            FlightHudScale = Config.Bind<float>(
                "Dragon Flight HUD",
                "HUD Scale",
                0.5f,
                "Scale full flight HUD.");

            // Altitude Bar

            AltitudeBarX = Config.Bind<float>(
                "Dragon Flight HUD",
                "Altitude Bar X",
                380f,
                "Altitude bar X position.");

            AltitudeBarY = Config.Bind<float>(
                "Dragon Flight HUD",
                "Altitude Bar Y",
                -40f,
                "Altitude bar Y position.");

            AltitudeBarWidth = Config.Bind<float>(
                "Dragon Flight HUD",
                "Altitude Bar Width",
                0f,
                "Altitude bar max width.");

            AltitudeBarHeight = Config.Bind<float>(
                "Dragon Flight HUD",
                "Altitude Bar Height",
                0f,
                "Altitude bar height.");

            // Player Speed HUD

            SpeedBarX = Config.Bind<float>(
                "Dragon Flight HUD",
                "Speed Bar X",
                335f,
                "Speed bar X position.");

            SpeedBarY = Config.Bind<float>(
                "Dragon Flight HUD",
                "Speed Bar Y",
                -250f,
                "Speed bar Y position.");

            SpeedBarWidth = Config.Bind<float>(
                "Dragon Flight HUD",
                "Speed Bar Width",
                100f,
                "Speed bar max width.");

            SpeedBarHeight = Config.Bind<float>(
                "Dragon Flight HUD",
                "Speed Bar Height",
                10f,
                "Speed bar height.");

            // Readable Numbers

            AltitudeTextX = Config.Bind<float>(
                "Dragon Flight HUD",
                "Altitude Text X",
                305f,
                "Altitude number X position.");

            AltitudeTextY = Config.Bind<float>(
                "Dragon Flight HUD",
                "Altitude Text Y",
                -70f,
                "Altitude number Y position.");

            AltitudeTextSize = Config.Bind<float>(
                "Dragon Flight HUD",
                "Altitude Text Size",
                20f,
                "Altitude number font size.");

            SpeedTextX = Config.Bind<float>(
                "Dragon Flight HUD",
                "Speed Text X",
                180f,
                "Speed number X position.");

            SpeedTextY = Config.Bind<float>(
                "Dragon Flight HUD",
                "Speed Text Y",
                -230f,
                "Speed number Y position.");

            SpeedTextSize = Config.Bind<float>(
                "Dragon Flight HUD",
                "Speed Text Size",
                20f,
                "Speed number font size.");

            // Both dash icon defaults are large negative offsets. Like the other HUD values, they
            // are not clamped.
            DashIconX = Config.Bind<float>(
                "Dragon Flight HUD",
                "Dash Icon X",
                -1850f,
                "Move the V dash skill icon left/right.");

            DashIconY = Config.Bind<float>(
                "Dragon Flight HUD",
                "Dash Icon Y",
                -1550f,
                "Move the V dash skill icon up/down.");

            // Mount Controls
            UseHotkeyToAscendDescend = config(
                "5 - Mount Controls",
                "Use Space, Lctrl to Ascend and Descend",
                true,
                "If true, vertical movement is controlled by hotkeys. If false, uses mouse aim",
                true);

            KeyUp = Config.Bind(
                "5 - Mount Controls",
                "Ascend Key (Keyboard)",
                KeyCode.Space,
                "Keyboard key to ascend when flying");

            KeyDown = Config.Bind(
                "5 - Mount Controls",
                "Descend Key (Keyboard)",
                KeyCode.LeftControl,
                "Keyboard key to descend when flying");

            // The flight toggle key is stored on Behaviour.FlightControls instead of a field of
            // this class.
            Behaviour.FlightControls.FlightToggleKey = Config.Bind(
                "5 - Mount Controls",
                "Flight Toggle Key (Keyboard)",
                KeyCode.F,
                "Keyboard key to toggle flight mode on/off");

            // The controller bindings are plain KeyCode entries, so any KeyCode value is accepted.
            KeyUpController = Config.Bind(
                "5 - Mount Controls",
                "Ascend Key (Controller)",
                KeyCode.JoystickButton0,
                "Controller button to ascend when flying (default: Y/Triangle)");

            KeyDownController = Config.Bind(
                "5 - Mount Controls",
                "Descend Key (Controller)",
                KeyCode.JoystickButton9,
                "Controller button to descend when flying (default: A/Cross)");

            Behaviour.FlightControls.FlightToggleKeyController = Config.Bind(
                "5 - Mount Controls",
                "Flight Toggle Key (Controller)",
                KeyCode.JoystickButton4,
                "Controller button to toggle flight mode (default: X/Square)");


            // Stamina controls
            EnableJumpStaminaDrain = config(
                "6 - Mount Stamina",
                "Jumping Drains Stamina",
                false,
                "Enable/disable stamina drain for jumping",
                true);

            EnableAttackStaminaDrain = config(
                "6 - Mount Stamina",
                "Attacking Drains Stamina",
                true,
                "Enable/disable stamina drain for attacks",
                true);

                // Each stamina cost is a float with no range limit.
                JumpStaminaCost = config(
                "6 - Mount Stamina",
                "Jump Stamina Cost",
                100f,
                "Amount of stamina drained per jump",
                true);

            AttackStaminaCost = config(
                "6 - Mount Stamina",
                "Attack Stamina Cost",
                100f,
                "Amount of stamina drained per attack",
                true);

            // The default of 0 applies to the non-dragon mounts named in the entry's description.
            AttackCooldown = config(
    "6 - Mount Stamina",
    "Attack Cooldown",
    0f,
    "Cooldown between attacks for non-dragon saddle mounts such as Lox and Askvin. Configured dragons do not use this cooldown.",
    true);

            DisableDragonMountAttacks = config(
    "7 - Mount Attacks",
    "Disable Dragon Mount Attacks",
    false,
    "When enabled, players cannot manually trigger attacks while riding configured dragons. "
    + "Dragon AI attacks are still allowed unless Disable All Dragon Attacks is also enabled.",
    true);

            DisableVanillaMountAttacks = config(
                "7 - Mount Attacks",
                "Disable Vanilla Mount Attacks",
                false,
                "When enabled, players cannot manually trigger attacks while riding non-dragon saddle mounts such as Lox and Askvin.",
                true);

            DisableAllDragonAttacks = config(
    "7 - Mount Attacks",
    "Disable All Dragon Attacks",
    false,
    "MASTER DRAGON ATTACK KILL-SWITCH. When enabled, configured dragons cannot attack at all: "
    + "AI attacks are blocked and players cannot manually trigger dragon attacks while riding.",
    true);
            // The third attack key is bound locally and stored on MountAttackController.
            Behaviour.MountAttackController.ThirdAttackKey = Config.Bind(
                "7 - Mount Attacks",
                "Third Attack Key",
                KeyCode.V,
                "Key to perform the third mount attack");

            // VFX
            EnableTiltBanking = config("8 - Flight Visuals",
                "Enable Tilt and Banking",
                true,
                "Enable smooth tilt and banking animations during flight",
                true);

            // No range is set, so values beyond the degrees suggested in the description are kept
            // as entered.
            BankAngleMax = config("8 - Flight Visuals",
                "Max Bank Angle",
                30f,
                "Maximum roll angle when turning (degrees)",
                true);

            BankSpeed = config("8 - Flight Visuals",
                "Bank Speed",
                2f,
                "How quickly the mount banks when turning",
                true);

            PitchAngleMax = config("8 - Flight Visuals",
                "Max Pitch Angle",
                45f,
                "Maximum pitch angle when ascending/descending (degrees)",
                true);

            PitchSpeed = config("8 - Flight Visuals",
                "Pitch Speed",
                2f,
                "How quickly the mount pitches up/down",
                true);

            TiltReturnSmoothTime = config("8 - Flight Visuals",
                "Tilt Return Smooth Time",
                0.5f,
                "How smoothly the mount returns to level flight",
                true);

            // Aiming
            AimKey = Config.Bind("09 - Aiming", "01 - Aim Toggle Key",
            new KeyboardShortcut(KeyCode.Z), "Key to toggle aiming mode");

            AimModeKey = Config.Bind("09 - Aiming", "02 - Aim Mode Key",
                new KeyboardShortcut(KeyCode.X), "Key to cycle through aim modes");

            // The sync argument is left out here, so the helper's default of true applies and "
            // [Synced with Server]" is added to the description.
            AimFirstPerson = config("09 - Aiming", "03 - First Person",
                true, "Enable first-person camera when aiming");

            AimOriginBone = config("09 - Aiming", "04 - Origin Bone",
                "", "Custom bone name for projectile spawn (leave empty for auto-detect)");

            AimOriginOffsetX = config("09 - Aiming", "05 - Origin Offset X",
                0f, "X offset from origin bone");

            AimOriginOffsetY = config("09 - Aiming", "06 - Origin Offset Y",
                0f, "Y offset from origin bone");

            AimOriginOffsetZ = config("09 - Aiming", "07 - Origin Offset Z",
                0f, "Z offset from origin bone");

            // This runs only after all seven aim entries have been bound.
            Behaviour.Aim.AimSettings.Initialize();

            Assembly assembly = Assembly.GetExecutingAssembly();
            // Patches go on only after every entry is bound, so a patched method that reads a
            // ConfigEntry field never finds it unassigned.
            _harmony.PatchAll(assembly);
            SetupWatcher();
        }
        /// <summary>
        /// Writes the current in-memory values back to the config file when the plugin object is
        /// destroyed.
        /// </summary>
        private void OnDestroy() {
            Config.Save();
            
        }

        private void SetupWatcher() {
            // The watcher filters on the config file's name only. It also fires for a same-named
            // file in a subfolder, because subdirectories are included.
            // Kept in a field: a watcher only a local refers to can be collected, and its events stop.
            FileSystemWatcher watcher = _watcher = new FileSystemWatcher(BepInEx.Paths.ConfigPath, ConfigFileName);
            watcher.Changed += ReadConfigValues;
            watcher.Created += ReadConfigValues;
            watcher.Renamed += ReadConfigValues;
            watcher.IncludeSubdirectories = true;
            // The watcher raises its events through BepInEx's synchronizing object, which marshals
            // them onto the main thread. Config.Reload therefore does not run on a thread-pool
            // thread.
            watcher.SynchronizingObject = BepInEx.ThreadingHelper.SynchronizingObject;
            watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Any Changed, Created or Renamed event leads here, including one from a subfolder. The
        /// existence check looks only at the plugin's own file, and Reload always reads that file,
        /// not the one that raised the event.
        /// </summary>
        private void ReadConfigValues(object sender, FileSystemEventArgs e) {
            if (!File.Exists(ConfigFileFullPath)) return;
            try {
                BetterRidingLogger.LogDebug("ReadConfigValues called");
                // Any exception from Reload is swallowed after the two log lines, and the values
                // from before the reload stay as they were.
                Config.Reload();
            } catch {
                BetterRidingLogger.LogError($"There was an issue loading your {ConfigFileName}");
                BetterRidingLogger.LogError("Please check your config entries for spelling and format!");
            }
        }
        /// <summary>
        /// This runs every frame and drives the static attack, flight and aim controllers. None of
        /// them has its own MonoBehaviour. Aim ticks here, not from Player.Update, so it still ends
        /// its session when no Player is left.
        /// </summary>
        private void Update() {
            Behaviour.MountAttackController.Update();
            Behaviour.FlightControls.Update();
            Behaviour.Aim.AimSystem.Tick();
        }

        /// <summary>
        /// Adds a sync marker to the description and keeps the acceptable values and tags. It then
        /// binds the entry and registers it with ServerSync. For example, "Distance creatures
        /// maintain when following" becomes "Distance creatures maintain when following [Synced
        /// with Server]". Entries with synchronization off are still registered, but
        /// SynchronizedConfig false keeps them local.
        /// </summary>
        private ConfigEntry<T> config<T>(string group, string name, T value, ConfigDescription description, bool synchronizedSetting = true) {
            ConfigDescription extendedDescription =
                new(
                    description.Description +
                    (synchronizedSetting ? " [Synced with Server]" : " [Not Synced with Server]"),
                    description.AcceptableValues, description.Tags);
            ConfigEntry<T> configEntry = Config.Bind(group, name, value, extendedDescription);

            SyncedConfigEntry<T> syncedConfigEntry = ConfigSync.AddConfigEntry(configEntry);
            syncedConfigEntry.SynchronizedConfig = synchronizedSetting;

            return configEntry;
        }

        /// <summary>
        /// Wraps a plain description string in a ConfigDescription with no acceptable values and no
        /// tags, then calls the main overload.
        /// </summary>
        private ConfigEntry<T> config<T>(string group, string name, T value, string description, bool synchronizedSetting = true) {
            return config(group, name, value, new ConfigDescription(description), synchronizedSetting);
        }

        /// <summary>
        /// The ConfigurationManager plugin reads this class's Browsable field when an instance is
        /// passed as a ConfigDescription tag. False hides the entry from its settings window.
        /// </summary>
        private class ConfigurationManagerAttributes {
            public bool? Browsable = false;
        }

        /// <summary>
        /// Accepts any value unchanged and never rejects one. The description string lists every
        /// KeyCode that KeyboardShortcut knows.
        /// </summary>
        private class AcceptableShortcuts : AcceptableValueBase {
            public AcceptableShortcuts() : base(typeof(KeyboardShortcut)) {
            }

            public override object Clamp(object value) => value;
            public override bool IsValid(object value) => true;

            public override string ToDescriptionString() =>
                "# Acceptable values: " + string.Join(", ", KeyboardShortcut.AllKeyCodes);
        }
    }
    /// <summary>
    /// This prefix runs before the game handles a new connection, on both server and client.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
    public static class RegisterAndCheckVersion {
        /// <summary>
        /// Registers the version RPC on this peer before invoking it, so the peer's own version
        /// message has a handler. It then sends ModVersion as a single string in a ZPackage.
        /// </summary>
        private static void Prefix(ZNetPeer peer, ref ZNet __instance) {
            BetterRidingPlugin.BetterRidingLogger.LogDebug("Registering version RPC handler");
            peer.m_rpc.Register<ZPackage>("BetterRiding_VersionCheck", RpcHandlers.RPC_BetterRiding_Version);

            BetterRidingPlugin.BetterRidingLogger.LogInfo("Invoking version check");
            ZPackage package = new ZPackage();
            package.Write(BetterRidingPlugin.ModVersion);
            peer.m_rpc.Invoke("BetterRiding_VersionCheck", package);
        }
    }

    /// <summary>
    /// This postfix runs after the game has filled in the connect error text.
    /// </summary>
    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.ShowConnectError))]
    public class ShowConnectionError {
        /// <summary>
        /// Text is appended only when the failure panel is showing, so a hidden panel's text is
        /// left alone.
        /// </summary>
        private static void Postfix(FejdStartup __instance) {
            if (__instance.m_connectionFailedPanel.activeSelf) {
                __instance.m_connectionFailedError.text += "\n" + BetterRidingPlugin.ConnectionError;
            }
        }
    }


    /// <summary>
    /// This prefix runs before the game's disconnect logic, while peer.m_rpc can still be used as
    /// the key to remove.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
    public static class RemoveDisconnectedPeerFromVerified {
        private static void Prefix(ZNetPeer peer, ref ZNet __instance) {
            // Only the server keeps the validated set. On clients the prefix logs nothing and
            // removes nothing.
            if (!__instance.IsServer()) return;
            BetterRidingPlugin.BetterRidingLogger.LogInfo("Peer (" + peer.m_rpc.m_socket.GetHostName() +
                                                          ") disconnected, removing from validated list");
            // Removing a peer that was never validated has no effect, because HashSet and List
            // removal both return false when the item is absent.
            RpcHandlers.ValidatedPeers.Remove(peer.m_rpc);
        }
    }
}
