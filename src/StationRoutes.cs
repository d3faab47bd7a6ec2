/*
 * Lets the builder of a supported crafting station use two keyboard shortcuts to choose which
 * chest feeds it and which takes its output, and stores that choice on the station's networked
 * data. On the local client, one press selects a station, a second press on a chest selects the
 * chest, and an RPC is sent. The station's owner re-checks the builder, ward, distance and chest
 * access in Receive before it writes the mode, the chest id and the chest's token. Apply later
 * narrows a list of candidate chests to the linked one. It matches by a per-chest random token and
 * falls back to the raw object id only within the matching session.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Cofferforge
{
    [HarmonyPatch(typeof(Container), "RPC_OpenResponse")]
    static class RememberOwnedChest
    {
        /// <summary>
        /// __1 is the response's boolean argument. A token is requested only on a true response
        /// from a routable chest, and EnsureToken itself writes only when this peer owns the
        /// chest's persistent data.
        /// </summary>
        static void Postfix(Container __instance, bool __1)
        {
            if (__1 && VPlusLocks.RoutingAvailable && ChestSnaps.IsChest(__instance.gameObject))
                StationRoutes.EnsureToken(__instance);
        }
    }

    [HarmonyPatch(typeof(Container), "Awake")]
    static class PrimeSavedChest
    {
        /// <summary>
        /// A chest that already carries a route token is prepared for routing as soon as it wakes,
        /// so a linked chest loaded from a save works without being reopened. ChestToken returns an
        /// empty string for null data, so chests without data fall through.
        /// </summary>
        static void Postfix(Container __instance)
        {
            if (ChestLocks.Data(__instance) != null)
                LinkHammer.Track(__instance);
            if (VPlusLocks.RoutingAvailable && StationRoutes.ChestToken(ChestLocks.Data(__instance)).Length != 0)
                VPlusLocks.PrepareRouteInventory(__instance);
        }
    }

    internal static class StationRoutes
    {
        /// <summary>
        /// Send and the handler registered in RegisterRoute share this RPC name, and both must keep
        /// the same parameter order.
        /// </summary>
        internal const string Rpc = "Cofferforge.SetStationRoute.v1";
        internal const string SmelterPrefab = "smelter";
        static ConfigEntry<KeyboardShortcut> feedKey;
        static ConfigEntry<KeyboardShortcut> outputKey;
        /// <summary>
        /// The selected, selectedDirection and selectedUntil fields hold the station picked by the
        /// first shortcut press. A chest press links only while the direction is the same and
        /// unscaled time has not passed selectedUntil.
        /// </summary>
        static ZNetView selected;
        static StationDirection selectedDirection;
        static float selectedUntil;
        /// <summary>
        /// Key under which each chest's random route token is stored on its ZDO.
        /// </summary>
        const string ChestTokenKey = "Cofferforge.routeChestIdentity.v1";

        internal static void Configure(ConfigFile config)
        {
            feedKey = config.Bind("Smelter Routing", "FeedShortcut",
                new KeyboardShortcut(KeyCode.F7, KeyCode.LeftControl),
                "Select a supported station and link its feed chest.");
            outputKey = config.Bind("Smelter Routing", "OutputShortcut",
                new KeyboardShortcut(KeyCode.F8, KeyCode.LeftControl),
                "Select a supported station and link its output chest.");
        }

        /// <summary>
        /// Returns the station's network view only for built pieces that the catalog knows and
        /// whose view is valid. Every caller treats a null result as not a routable station.
        /// </summary>
        internal static ZNetView View(Component station)
        {
            if (!station || !station.GetComponent<Piece>() || StationCatalog.Find(station) == null) return null;
            ZNetView view = station.GetComponent<ZNetView>();
            return view && view.IsValid() ? view : null;
        }

        /// <summary>
        /// Reads the player's private m_hovering field, which UpdateInput uses as the object under
        /// the crosshair.
        /// </summary>
        static readonly AccessTools.FieldRef<Player, GameObject> Hover =
            AccessTools.FieldRefAccess<Player, GameObject>("m_hovering");

        [HarmonyPatch]
        static class RegisterRoute
        {
            /// <summary>
            /// ShieldGenerator is hooked on Start and every other type on Awake. Smelter is added
            /// to the catalog's interaction types.
            /// </summary>
            static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                foreach (Type type in StationCatalog.InteractionTypes.Concat(new[] { typeof(Smelter) }))
                    yield return AccessTools.Method(type, type == typeof(ShieldGenerator) ? "Start" : "Awake");
            }

            /// <summary>
            /// The RPC carries five values because the chest ZDOID is split into its user id and an
            /// int id, and a pair of zeros decodes back to ZDOID.None. Example: an id of 4000000000
            /// travels as the int -294967296, and the uint cast restores 4000000000.
            /// </summary>
            static void Postfix(Component __instance)
            {
                ZNetView view = View(__instance);
                if (view) LinkHammer.Track(__instance);
                if (view)
                    view.Register<long, int, int, long, int>(Rpc,
                        (sender, actor, d, mode, user, id) =>
                            Receive(__instance, sender, actor, d, mode,
                                user == 0 && id == 0 ? ZDOID.None : new ZDOID(user, (uint)id)));
            }
        }

        /// <summary>
        /// Feed and output keep separate keys. The ".chest" and ".identity" suffixes hold that
        /// direction's linked chest id and token.
        /// </summary>
        static string Key(StationDirection d) => d == StationDirection.Feed ? "Cofferforge.feed.v1" : "Cofferforge.output.v1";

        /// <summary>
        /// A stored value of 2 means Linked. A value of 0, which is also the result for missing
        /// data or a null ZDO, means server defaults. Any other value counts as Off.
        /// </summary>
        internal static StationRouteMode Mode(ZDO data, StationDirection d)
        {
            switch (data?.GetInt(Key(d), 0) ?? 0)
            {
                case (int)StationRouteMode.Linked: return StationRouteMode.Linked;
                case (int)StationRouteMode.Defaults: return StationRouteMode.Defaults;
                default: return StationRouteMode.Off;
            }
        }

        internal static ZDOID Link(ZDO data, StationDirection d) => data.GetZDOID(Key(d) + ".chest");

        internal static string ChestToken(ZDO chest) => chest?.GetString(ChestTokenKey, "") ?? "";

        internal static string StableLink(ZDO station, StationDirection d)
            => station?.GetString(Key(d) + ".identity", "") ?? "";

        /// <summary>
        /// Returns the chest's existing token if it has one. Otherwise it creates a 32-hex-digit
        /// GUID token, but only when this peer owns the chest and its data is persistent. In every
        /// other case it returns an empty string, which callers treat as cannot link yet.
        /// </summary>
        internal static string EnsureToken(Container chest)
        {
            ZDO data = ChestLocks.Data(chest);
            string token = ChestToken(data);
            ZNetView view = chest ? chest.GetComponent<ZNetView>() : null;
            if (token.Length != 0 || !view || !view.IsOwner() || data == null || !data.Persistent) return token;
            token = Guid.NewGuid().ToString("N");
            data.Set(ChestTokenKey, token);
            return token;
        }

        /// <summary>
        /// A linked chest is usable only for a nonzero actor, only while the chest is not in use,
        /// and only when its automatic-use, base and ward checks all pass for that actor.
        /// </summary>
        internal static bool AllowsLinked(Container chest, long actor)
            => actor != 0 && ChestLocks.Data(chest) != null && !chest.IsInUse() &&
               ChestLocks.AllowsAutomatic(chest, actor) && ChestLocks.BaseAccess(chest, actor) &&
               ChestLocks.WardAccess(chest, actor);

        /// <summary>
        /// Narrows options, the candidate chests for one direction of one station, in place.
        /// Defaults only drops feed chests that refuse non-routed feeding. Off empties the list.
        /// Linked keeps only the chests that match the stored link and pass AllowsLinked.
        /// </summary>
        internal static void Apply(Component station, StationDirection d, long actor, List<Container> options)
        {
            if (StationCatalog.Find(station)?.Supports(d) != true) return;
            ZNetView view = View(station);
            if (!view) return;
            ZDO data = view.GetZDO();
            StationRouteMode mode = Mode(data, d);
            if (mode == StationRouteMode.Defaults)
            {
                if (d == StationDirection.Feed)
                    options.RemoveAll(c => !ChestMachineFeed.Allows(c, false));
                return;
            }
            if (mode == StationRouteMode.Off) { options.Clear(); return; }
            if (d == StationDirection.Feed) options.RemoveAll(c => !ChestMachineFeed.Allows(c, true));

            // Without a token, the link falls back to the stored chest id, which counts only when
            // its user part equals this peer's session id. Once exactly one chest matches and this
            // peer owns the station, that chest's token is saved so later lookups use it.
            string identity = StableLink(data, d);
            if (identity.Length == 0)
            {
                ZDOID link = Link(data, d);
                if (link.IsNone() || link.UserID != ZDOMan.GetSessionID()) { options.Clear(); return; }
                options.RemoveAll(c => !AllowsLinked(c, actor) || ChestLocks.Data(c).m_uid != link);
                if (options.Count == 1 && view.IsOwner())
                {
                    identity = EnsureToken(options[0]);
                    if (identity.Length != 0) data.Set(Key(d) + ".identity", identity);
                }
                return;
            }

            // Two chests carrying the same token make the link ambiguous, so none is used.
            options.RemoveAll(c => !AllowsLinked(c, actor) || ChestToken(ChestLocks.Data(c)) != identity);
            if (options.Count > 1) options.Clear();
        }

        /// <summary>
        /// Registered on every peer, but it acts only on the station's owner. It returns false and
        /// changes nothing unless the request is in range and the sender resolves to a living,
        /// non-teleporting player. That player must have built the station, have ward access there
        /// and stand within 8 units of it.
        /// </summary>
        internal static bool Receive(Component station, long sender, long actor,
            int direction, int requested, ZDOID chestId)
        {
            if (!VPlusLocks.RoutingAvailable || StationCatalog.Find(station)?.Supports(
                    (StationDirection)direction) != true || requested < (int)StationRouteMode.Defaults ||
                requested > (int)StationRouteMode.Linked) return false;
            ZNetView view = View(station);
            Player builder = ChestLocks.ResolveSender(sender, actor);
            if (!view || !view.IsOwner() || !builder || builder.IsDead() || builder.IsTeleporting() ||
                station.GetComponent<Piece>()?.GetCreator() != actor ||
                !ChestLocks.WardAccessAt(station.transform.position, actor) ||
                Vector3.Distance(station.transform.position, builder.transform.position) > 8f) return false;

            string identity = "";
            // A link also needs the chest to pass AllowsLinked and, for feed, to allow machine
            // feed. The chest must stand within 5 units of the builder, pass CanLink, and have or
            // obtain a token. Off and default requests must carry no chest id.
            if ((StationRouteMode)requested == StationRouteMode.Linked)
            {
                GameObject candidate = ZNetScene.instance?.FindInstance(chestId);
                Container chest = candidate ? candidate.GetComponent<Container>() : null;
                if (!AllowsLinked(chest, actor) ||
                    ((StationDirection)direction == StationDirection.Feed &&
                     !ChestMachineFeed.Allows(chest, true)) ||
                    Vector3.Distance(chest.transform.position, builder.transform.position) > 5f ||
                    !VPlusLocks.CanLink(station, chest, (StationDirection)direction))
                    return false;
                identity = EnsureToken(chest);
                if (identity.Length == 0) return false;
            }
            else if (!chestId.IsNone()) return false;

            // The chest id, token and mode are written together. Off and default write ZDOID.None
            // and an empty token, which clears any earlier link.
            ZDO route = view.GetZDO();
            string key = Key((StationDirection)direction);
            route.Set(key + ".chest", chestId);
            route.Set(key + ".identity", identity);
            route.Set(key, requested);
            return true;
        }

        static void Say(Player player, string message)
            => player.Message(MessageHud.MessageType.Center, message);

        static string Label(StationDirection d) => d == StationDirection.Feed ? "Feed" : "Output";

        /// <summary>
        /// Builds the hover label for one direction. A loaded linked chest shows its name. A link
        /// without a token shows "Re-link chest", since only the session-bound id backs it.
        /// </summary>
        static string State(ZDO data, StationDirection d)
        {
            switch (Mode(data, d))
            {
                case StationRouteMode.Off: return "Off";
                case StationRouteMode.Linked:
                    Container chest = LinkHammer.LinkedChest(data, d);
                    if (chest) return "Linked: " + LinkHammer.ChestName(chest);
                    return StableLink(data, d).Length == 0 ? "Re-link chest" : "Linked (chest not loaded)";
                default: return "Server default";
            }
        }

        /// <summary>
        /// Runs on the local client. The first press on a station the player built selects it for
        /// that direction for 30 unscaled seconds. Pressing the same key on a chest within that
        /// window requests the link. Pressing it again on the same station instead toggles the
        /// route between Off and server default.
        /// </summary>
        internal static void UpdateInput()
        {
            Player player = Player.m_localPlayer;
            if (!VPlusLocks.RoutingAvailable || !ChestLocks.AcceptsInput(player) ||
                LinkHammerAssets.Held(player)) return;
            bool feed = feedKey.Value.IsDown();
            if (!feed && !outputKey.Value.IsDown()) return;

            StationDirection direction = feed ? StationDirection.Feed : StationDirection.Output;
            GameObject hovered = Hover(player);
            if (!hovered) return;
            Component station = StationCatalog.Target(hovered);
            ZNetView view = View(station);
            long actor = player.GetPlayerID();
            bool selectedNow = selected && selected.IsValid() && Time.unscaledTime <= selectedUntil;

            if (view)
            {
                if (StationCatalog.Find(station)?.Supports(direction) != true)
                {
                    Say(player, "This station has no " + Label(direction).ToLowerInvariant() + " route.");
                    return;
                }
                if (station.GetComponent<Piece>()?.GetCreator() != actor)
                {
                    Say(player, "Only the station's builder can change its routes.");
                    return;
                }
                if (selectedNow && selected == view && direction == selectedDirection)
                {
                    // Defaults switches to Off, while Off or Linked switches to Defaults.
                    StationRouteMode next = Mode(view.GetZDO(), direction) == StationRouteMode.Defaults
                        ? StationRouteMode.Off : StationRouteMode.Defaults;
                    Send(view, actor, direction, next, ZDOID.None);
                    Say(player, Label(direction) + (next == StationRouteMode.Off
                        ? ": requested Off." : ": requested server default."));
                    selected = null;
                    return;
                }
                selected = view;
                selectedDirection = direction;
                selectedUntil = Time.unscaledTime + 30f;
                KeyboardShortcut key = direction == StationDirection.Feed ? feedKey.Value : outputKey.Value;
                Say(player, Label(direction) + ": aim at a chest and press " + ShortcutLabel.Format(key) +
                    ". Repeat on the station for Off / server default.");
                return;
            }

            // Chest presses are ignored without a live selection for the same direction. The
            // checks below only choose the message shown, because Receive repeats them on the
            // station's owner.
            Container chest = hovered.GetComponentInParent<Container>();
            if (!selectedNow || selectedDirection != direction || ChestLocks.Data(chest) == null) return;
            Component selectedStation = StationCatalog.Target(selected.gameObject);
            if (direction == StationDirection.Feed && !ChestMachineFeed.Allows(chest, true))
            {
                Say(player, "Machine feed is off for that chest.");
                return;
            }
            if (!AllowsLinked(chest, actor) || !VPlusLocks.CanLink(selectedStation, chest, direction))
            { Say(player, "That chest is out of range, busy, or not accessible."); return; }
            // An empty token means this peer could not create one, since EnsureToken writes only
            // as owner. Opening the chest gives RememberOwnedChest a chance to create it.
            if (EnsureToken(chest).Length == 0)
            {
                Say(player, "Open and close that chest once, then try linking it again.");
                return;
            }
            Send(selected, actor, direction, StationRouteMode.Linked, ChestLocks.Data(chest).m_uid);
            selected = null;
            // The outcome is not reported back, so the player is told to confirm it in the
            // station's hover text.
            Say(player, Label(direction) + ": link requested. Check the station to confirm.");
        }

        /// <summary>
        /// ZDOID.None is sent as user 0 with id 0, which matches the decoding in RegisterRoute.
        /// </summary>
        internal static void Send(ZNetView view, long actor, StationDirection d,
            StationRouteMode mode, ZDOID chest)
            => view.InvokeRPC(Rpc, actor, (int)d, (int)mode, chest.IsNone() ? 0L : chest.UserID, (int)chest.ID);

        [HarmonyPatch]
        static class RouteHover
        {
            static IEnumerable<System.Reflection.MethodBase> TargetMethods() =>
                StationCatalog.InteractionTypes.Concat(new[] { typeof(Switch) })
                    .Select(t => AccessTools.Method(t, "GetHoverText"));

            /// <summary>
            /// Switch hovers are redirected to the station they belong to. The route is never null
            /// here, because View already required a catalog entry. The shortcut prefix is shown
            /// only to the builder, and only while LinkHammerAssets.Held is false.
            /// </summary>
            static void Postfix(Component __instance, ref string __result)
            {
                if (!Plugin.Ready || !VPlusLocks.RoutingAvailable) return;
                Component station = __instance is Switch ? StationCatalog.Target(__instance.gameObject) : __instance;
                ZNetView view = View(station);
                if (!view) return;
                RouteSpec route = StationCatalog.Find(station);
                ZDO data = view.GetZDO();
                Player local = Player.m_localPlayer;
                bool canChange = local && !LinkHammerAssets.Held(local) &&
                                 station.GetComponent<Piece>()?.GetCreator() == local.GetPlayerID();
                if (route.Feed)
                    __result += "\n" + (canChange ? "[<color=yellow>" + ShortcutLabel.Format(feedKey.Value) +
                        "</color>] " : "") + "Feed: " + State(data, StationDirection.Feed);
                if (route.Output)
                    __result += "\n" + (canChange ? "[<color=yellow>" + ShortcutLabel.Format(outputKey.Value) +
                        "</color>] " : "") + "Output: " + State(data, StationDirection.Output);
            }
        }
    }
}
