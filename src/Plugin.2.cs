/*
 * Binds the lock settings, applies every Harmony patch in the assembly plus the VPlusLocks
 * install, and marks the plugin ready only when all of that succeeds; it then polls the lock
 * shortcut each frame and undoes patches and snap nodes on teardown.
 */
using BepInEx;
using HarmonyLib;

namespace Cofferforge.V0_2_2;

[BepInPlugin(Id, Name, Version)]
[BepInDependency("org.bepinex.plugins.valheim_plus", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Id = "TeldaLio.Cofferforge";
    public const string Name = "Cofferforge";
    public const string Version = "0.2.2";
    /// <summary>
    /// False until patching succeeds, and again after a failure or teardown.
    /// </summary>
    internal static bool Ready;
    private Harmony harmony;

    private void Awake()
    {
        harmony = new Harmony(Id);
        // Bound before patching so the config entries exist once patches start running.
        ChestLocks.Configure(Config);
        try
        {
            harmony.PatchAll(typeof(Plugin).Assembly);
            VPlusLocks.Install(harmony, Logger);
            Ready = true;
            Logger.LogInfo(Name + " 0.2.2: chest snap points and scoped chest support enabled.");
        }
        catch (System.Exception exception)
        {
            Ready = false;
            // Any failure removes every patch applied under this Harmony ID.
            harmony.UnpatchSelf();
            Logger.LogError(Name + " disabled: native patch contract did not match. " + exception);
        }
    }

    private void Update()
    {
        if (Ready)
        {
            ChestLocks.UpdateInput();
        }
    }

    private void OnDestroy()
    {
        Ready = false;
        harmony?.UnpatchSelf();
        ChestSnaps.RemoveAll();
    }
}
