// Stand-in for BepInEx's plugin base, plugin attribute, paths and main-thread helper (plain replacement; the loader cannot be had here).
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version) {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour {
        private ConfigFile _config;

        public BepInPlugin Metadata => (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
        public ConfigFile Config => _config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Metadata.GUID + ".cfg"), false, Metadata);
    }

    public static class Paths {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public static class ThreadingHelper {
        public static ISynchronizeInvoke SynchronizingObject { get; } = new MainLoopInvoker();

        // Runs every call on the main loop at the start of the next frame (StandIns.Engine.Post).
        public class MainLoopInvoker : ISynchronizeInvoke {
            private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("ThreadingHelper");
            public bool InvokeRequired => true;

            public IAsyncResult BeginInvoke(Delegate method, object[] args) {
                var done = new TaskCompletionSource<object>();
                StandIns.Engine.Post(() => {
                    try {
                        done.SetResult(method.DynamicInvoke(args));
                    } catch (Exception e) {
                        Log.LogError(e.InnerException ?? e);
                        done.SetException(e);
                    }
                });
                return done.Task;
            }

            public object EndInvoke(IAsyncResult result) => ((Task<object>)result).Result;

            // Posted like BeginInvoke; it cannot wait, the caller may be the main loop itself.
            public object Invoke(Delegate method, object[] args) {
                BeginInvoke(method, args);
                return null;
            }
        }
    }
}
