/*
 * Plugin entry point: Awake configures each subsystem, then applies every Harmony patch in the
 * assembly plus the optional lock integration, and only then sets the static Ready flag that the
 * patches check. Update runs per-frame input and ticks only while Ready.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Cofferforge
{
    [BepInPlugin(Id, Name, Version)]
    [BepInDependency(VPlusLocks.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "TeldaLio.Cofferforge";
        public const string Name = "Cofferforge";
        public const string Version = "0.3.0";
        internal static bool Ready;
        private Harmony harmony;

        private void Awake()
        {
            harmony = new Harmony(Id);
            ChestLocks.Configure(Config);
            FullaRules.Configure(Config, Logger);
            ChestMachineFeed.Configure(Config);
            StationRoutes.Configure(Config);
            FullaBanter.Configure(Config);
            // Any exception undoes all patches from this Harmony id and leaves Ready false, so
            // Update and the patch helpers stay inert.
            try
            {
                harmony.PatchAll(typeof(Plugin).Assembly);
                VPlusLocks.Install(harmony, Logger);
                Ready = true;
                Logger.LogInfo("Cofferforge 0.3.0: chest snap points and scoped chest support enabled.");
            }
            catch (System.Exception exception)
            {
                Ready = false;
                harmony.UnpatchSelf();
                Logger.LogError("Cofferforge disabled: native patch contract did not match. " + exception);
            }
        }

        private void Update()
        {
            if (!Ready) return;
            ChestLocks.UpdateInput();
            FullaRules.Tick();
            ChestMachineFeed.UpdateInput();
            StationRoutes.UpdateInput();
            FullaBanter.Tick();
            LinkHammer.Update();
        }

        private void OnDestroy()
        {
            // Cleared before unpatching so patch code still running sees the plugin as off.
            Ready = false;
            harmony?.UnpatchSelf();
            ChestSnaps.RemoveAll();
        }
    }
}
