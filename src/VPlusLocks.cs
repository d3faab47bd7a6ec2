/*
 * Joins chest locks and station routes to ValheimPlus's chest automation, a soft dependency.
 * Install patches V+'s chest gathering, so a chest whose lock refuses the actor (the crafting
 * player, or the machine's builder) is dropped, and the chests a machine feeds from or outputs to
 * go through StationRoutes.Apply. Without V+ nothing is patched: locks still work on their own,
 * while routing, machine feed and the link hammer stay off.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Cofferforge
{
    internal static class VPlusLocks
    {
        internal const string Guid = "org.bepinex.plugins.valheim_plus";
        static bool present, patched;
        static readonly MethodInfo Refresh = AccessTools.Method(typeof(Container), "CheckForChanges");

        /// <summary>
        /// False only when V+ is loaded but its gathering could not be patched; new locks are then
        /// refused, since V+ would ignore them.
        /// </summary>
        internal static bool Compatible => !present || patched;
        internal static bool RoutingAvailable => present && patched;

        internal static void Install(Harmony harmony, ManualLogSource log)
        {
            present = Chainloader.PluginInfos.ContainsKey(Guid);
            patched = false;
            if (!present)
            {
                log.LogInfo("ValheimPlus not loaded: locks apply to manual access; station routing is off.");
                return;
            }
            MethodInfo gather = AccessTools.Method("ValheimPlus.InventoryAssistant:GetNearbyChests"),
                feed = AccessTools.Method("ValheimPlus.MachineChests:Feed"),
                output = AccessTools.Method("ValheimPlus.MachineChests:Output");
            if (gather == null || feed == null || output == null)
            {
                log.LogWarning("ValheimPlus chest gathering not found: new locks and station routing are off.");
                return;
            }
            harmony.Patch(gather, postfix: new HarmonyMethod(typeof(VPlusLocks), nameof(DropLocked)));
            harmony.Patch(feed, postfix: new HarmonyMethod(typeof(VPlusLocks), nameof(RouteFeed)));
            harmony.Patch(output, postfix: new HarmonyMethod(typeof(VPlusLocks), nameof(RouteOutput)));
            patched = true;
            log.LogInfo("ValheimPlus chest gathering patched: locks and station routes apply to its automation.");
        }

        /// <summary>
        /// A player gathers as themselves and a machine as its builder; anyone else counts as 0,
        /// which only unlocked chests allow.
        /// </summary>
        static long Actor(GameObject target)
        {
            Player player = target ? target.GetComponent<Player>() : null;
            if (player) return player.GetPlayerID();
            Piece piece = target ? target.GetComponent<Piece>() : null;
            return piece ? piece.GetCreator() : 0L;
        }

        static void DropLocked(GameObject target, List<Container> __result)
        {
            if (!Plugin.Ready) return;
            long actor = Actor(target);
            __result.RemoveAll(c => !ChestLocks.AllowsAutomatic(c, actor));
        }

        static void RouteFeed(Component station, List<Container> __result)
        {
            if (Plugin.Ready) StationRoutes.Apply(station, StationDirection.Feed, Actor(station.gameObject), __result);
        }

        static void RouteOutput(Component station, List<Container> __result)
        {
            if (Plugin.Ready) StationRoutes.Apply(station, StationDirection.Output, Actor(station.gameObject), __result);
        }

        static float Range => (float)AccessTools.Field("ValheimPlus.ValheimPlusPlugin:MachineRange").GetValue(null);

        /// <summary>
        /// Whether the chest lies within the range V+ searches from the station, in either direction.
        /// </summary>
        internal static bool InLinkReach(Component station, Container chest, StationDirection direction)
            => RoutingAvailable && station && chest &&
               Vector3.Distance(station.transform.position, chest.transform.position) <= Range;

        /// <summary>
        /// In reach, and among the chests V+ would gather for the station's builder.
        /// </summary>
        internal static bool CanLink(Component station, Container chest, StationDirection direction)
            => InLinkReach(station, chest, direction) &&
               ((List<Container>)AccessTools.Method("ValheimPlus.InventoryAssistant:GetNearbyChests")
                   .Invoke(null, new object[] { station.gameObject, Range, true })).Contains(chest);

        /// <summary>
        /// Loads the chest's saved items now, so V+ sees them without the chest being opened first.
        /// </summary>
        internal static void PrepareRouteInventory(Container chest) => Refresh.Invoke(chest, null);
    }
}
