/*
 * While the local player holds the link hammer, a SetControls prefix suppresses six control flags
 * and turns a lone left or right click into Click. Click runs in two phases: a click on a
 * supported machine arms a selection for 30 seconds, and a matching click on a chest then
 * validates the pair and sends a link request. Update redraws at most every 0.08 s, and Draw
 * rebuilds pooled LineRenderers as arrows and box outlines for one of three views: a pending link,
 * a machine's existing links, or the machines linked to an aimed chest. Draw relies on the Track
 * registries, per-station collider caches and the selection fields, all of which are static and
 * shared. Reset, run on scene shutdown, tears all of this state down.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cofferforge;

internal static class LinkHammer
{
    internal const string FeedColor = "#70E4DD";
    internal const string OutputColor = "#FF5258";

    internal static Component Selected { get { return selected; } }
    internal static StationDirection Direction { get { return direction; } }
    /// <summary>
    /// Number of pooled lines enabled by the most recent Draw, counted by DrawStroke.
    /// </summary>
    internal static int VisibleStrokes { get { return used; } }

    /// <summary>
    /// Machines registered through Track. Draw prunes destroyed entries and scans the rest when it
    /// looks for machines linked to an aimed chest.
    /// </summary>
    private static readonly HashSet<Component> Stations = [];
    /// <summary>
    /// Chests registered through Track, searched by UniqueChest to turn a stable token back into a
    /// chest.
    /// </summary>
    private static readonly HashSet<Container> Chests = [];
    /// <summary>
    /// Station-local body bounds per machine, filled by StationBodyBounds and emptied once it
    /// reaches 256 entries.
    /// </summary>
    private static readonly Dictionary<Component, Bounds> MachineBounds = [];
    /// <summary>
    /// Solid colliders found while computing MachineBounds, which StationExit raycasts against to
    /// pull arrow ends onto the body.
    /// </summary>
    private static readonly Dictionary<Component, Collider[]> MachineBodies = [];
    /// <summary>
    /// Chests already boxed during the current Draw, so a chest with two routes is outlined only
    /// once.
    /// </summary>
    private static readonly HashSet<Container> Outlined = [];
    /// <summary>
    /// Accessor for Player's private m_interactMask, used as the layer mask of Aim's raycast.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, int> InteractionMask =
        AccessTools.FieldRefAccess<Player, int>("m_interactMask");
    private static readonly List<LineRenderer> Lines = [];
    /// <summary>
    /// Arrow polyline of five points: from, tip, one barb end, tip again, and the other barb end.
    /// </summary>
    private static readonly Vector3[] Stroke = new Vector3[5];
    /// <summary>
    /// Box polyline covering all 12 edges in 15 segments, with three vertical edges traced twice.
    /// </summary>
    private static readonly Vector3[] Box = new Vector3[16];
    private static GameObject root;
    private static Material material;
    private static Component selected;
    private static StationDirection direction;
    /// <summary>
    /// Unscaled time at which the armed selection lapses.
    /// </summary>
    private static float expires;
    /// <summary>
    /// Earliest unscaled time for the next redraw; zero forces a redraw on the next Update.
    /// </summary>
    private static float nextDraw;
    private static int used;
    /// <summary>
    /// Draw visits links in this order, Feed first and then Output.
    /// </summary>
    private static readonly StationDirection[] Directions =
        [StationDirection.Feed, StationDirection.Output];

    private static Color ColorFor(StationDirection d)
    {
        // Any value other than Feed, None included, gets the output red.
        return d == StationDirection.Feed
            ? new Color(0.44f, 0.89f, 0.87f, 0.92f)
            : new Color(1f, 0.322f, 0.345f, 0.98f);
    }

    internal static void Track(Component station)
    {
        // The Unity bool check skips destroyed objects, and the set ignores duplicates.
        if (station) Stations.Add(station);
    }

    internal static void Track(Container chest)
    {
        if (chest) Chests.Add(chest);
    }

    internal static string ChestName(Container chest)
    {
        // A null or destroyed chest gives an empty key, so the result falls back to "Chest".
        string key = chest ? chest.GetHoverName() : "";
        // When there is no Localization instance, the raw key is used as the name.
        string name = Localization.instance?.Localize(key) ?? key;
        return string.IsNullOrWhiteSpace(name) ||
               name.StartsWith("$", StringComparison.Ordinal) ||
               name.StartsWith("[", StringComparison.Ordinal)
            ? "Chest" : name;
    }

    /// <summary>
    /// Returns null unless the direction is in Linked mode. A stored stable token takes priority;
    /// otherwise the runtime ZDOID is used only if its UserID matches this session's ID.
    /// </summary>
    internal static Container LinkedChest(ZDO data, StationDirection d)
    {
        if (data == null || StationRoutes.Mode(data, d) != StationRouteMode.Linked) return null;
        ZDOID runtime = StationRoutes.Link(data, d);
        string stable = StationRoutes.StableLink(data, d);
        if (stable.Length == 0)
        {
            if (runtime.IsNone() || runtime.UserID != ZDOMan.GetSessionID()) return null;
            GameObject current = ZNetScene.instance?.FindInstance(runtime);
            return current ? current.GetComponent<Container>() : null;
        }
        // Resolution by token succeeds only if exactly one tracked chest carries it.
        return UniqueChest(stable);
    }

    /// <summary>
    /// Returns the single tracked chest whose token equals key. It returns null for no match and
    /// also for a duplicate: with two chests sharing token K, the second hit returns null at once.
    /// </summary>
    private static Container UniqueChest(string key)
    {
        Container match = null;
        foreach (Container chest in Chests)
        {
            if (!chest || StationRoutes.ChestToken(ChestLocks.Data(chest)) != key) continue;
            if (match) return null;
            match = chest;
        }
        return match;
    }

    private static void Tell(Player p, string s)
    {
        p.Message(MessageHud.MessageType.Center, s);
    }

    private static void ClearSelection()
    {
        // Direction None never equals Feed or Output, so no click can complete a link against a
        // cleared selection.
        selected = null;
        direction = StationDirection.None;
        expires = 0f;
        // Zeroing nextDraw makes the next Update redraw at once, so the change shows immediately.
        nextDraw = 0f;
    }

    private static bool ActiveSelection
    {
        get
        {
            // Unscaled time keeps the 30-second window independent of the game's time scale.
            return selected && StationRoutes.View(selected) &&
                   Time.unscaledTime < expires;
        }
    }

    internal static GameObject Aim(Player p)
    {
        // The game's own hover target is used when it is a catalogued machine or a chest with lock
        // data.
        GameObject hover = p.GetHoverObject();
        if (StationCatalog.Target(hover) ||
            ChestLocks.Data(hover ? hover.GetComponentInParent<Container>() : null) != null)
            return hover;
        GameCamera cam = GameCamera.instance;
        if (!cam) return null;
        Transform aim = cam.transform;
        // The ray length is the camera-to-player distance plus 8, so a camera 3 m behind the
        // player reaches 11 m. Trigger colliders are ignored, and the hit may be a child object,
        // which is why callers use GetComponentInParent.
        return Physics.Raycast(aim.position, aim.forward, out RaycastHit hit,
                   Vector3.Distance(aim.position, p.transform.position) + 8f,
                   InteractionMask.Invoke(p), QueryTriggerInteraction.Ignore) &&
               hit.collider
            ? hit.collider.gameObject
            : null;
    }

    /// <summary>
    /// Returns true when a selection is armed, cancelled or completed. It returns false on any
    /// refusal, after showing a centre message for most of them.
    /// </summary>
    internal static bool Click(Player player, GameObject target, StationDirection d)
    {
        if (!VPlusLocks.RoutingAvailable || !LinkHammerAssets.Held(player) ||
            !ChestLocks.AcceptsInput(player)) return false;
        if (d != StationDirection.Feed && d != StationDirection.Output) return false;
        Component station = StationCatalog.Target(target);
        long actor = player.GetPlayerID();
        if (station)
        {
            // Clicking the same machine with the same button while armed toggles the selection
            // off.
            if (ActiveSelection && ReferenceEquals(selected, station) && direction == d)
            {
                ClearSelection();
                Tell(player, "Link cancelled.");
                return true;
            }
            // A machine missing from the catalog yields null, and `!= true` treats it as
            // unsupported.
            if (StationCatalog.Find(station)?.Supports(d) != true)
            {
                Tell(player, d == StationDirection.Feed
                    ? "This machine has no input link."
                    : "This machine has no output link.");
                return false;
            }
            // A machine without a Piece counts as creator 0. An actor ID of 0 is rejected first,
            // so zero never matches zero.
            long creator = station.GetComponent<Piece>()?.GetCreator() ?? 0L;
            if (actor == 0L || creator != actor)
            {
                Tell(player, "Only this machine's builder can change its links.");
                return false;
            }
            if (!StationRoutes.View(station) ||
                Vector3.Distance(player.transform.position, station.transform.position) > 8f)
            {
                Tell(player, "Move closer to the machine.");
                return false;
            }
            if (!ChestLocks.WardAccessAt(station.transform.position, actor))
            {
                Tell(player, "This machine is protected by a ward.");
                return false;
            }
            // Arms the selection for 30 s and forces an immediate redraw of the preview.
            selected = station;
            direction = d;
            expires = Time.unscaledTime + 30f;
            nextDraw = 0f;
            Tell(player, d == StationDirection.Feed
                ? "Input: left-click a chest."
                : "Output: right-click a chest.");
            return true;
        }
        // Second phase: the target is not a machine, so it must be a chest that completes an armed
        // selection.
        Container chest = target ? target.GetComponentInParent<Container>() : null;
        if (!ActiveSelection || ChestLocks.Data(chest) == null)
        {
            Tell(player, "Aim at a supported machine, then its chest.");
            return false;
        }
        // A link must finish with the same button that started it.
        if (direction != d)
        {
            Tell(player, direction == StationDirection.Feed
                ? "Finish input with left-click."
                : "Finish output with right-click.");
            return false;
        }
        // The player must be within 5 m of the chest and within 8 m of the machine at the same
        // time.
        if (Vector3.Distance(player.transform.position, chest.transform.position) > 5f)
        {
            Tell(player, "Move closer to the chest.");
            return false;
        }
        if (Vector3.Distance(player.transform.position, selected.transform.position) > 8f)
        {
            Tell(player, "Stay within reach of the selected machine.");
            return false;
        }
        // Only input links need the chest's machine-feed permission; output links skip this check.
        if (d == StationDirection.Feed && !ChestMachineFeed.Allows(chest, true))
        {
            Tell(player, "Machine feed is Off for that chest.");
            return false;
        }
        if (chest.IsInUse())
        {
            Tell(player, "Close the chest before linking it.");
            return false;
        }
        if (!StationRoutes.AllowsLinked(chest, actor))
        {
            Tell(player, "This chest is not available to your machine.");
            return false;
        }
        if (!VPlusLocks.CanLink(selected, chest, d))
        {
            Tell(player, "That chest is outside the machine's configured reach or not eligible for automation.");
            return false;
        }
        // An empty token means the chest cannot be resolved later by LinkedChest's stable path, so
        // the link is refused.
        if (StationRoutes.EnsureToken(chest).Length == 0)
        {
            Tell(player, "Open and close the chest once, then try linking it again.");
            return false;
        }
        // The request goes through the selected machine's view with the chest's ZDO id. The
        // selection is cleared whatever the remote outcome, and the message only says the link was
        // requested.
        StationRoutes.Send(StationRoutes.View(selected), actor, d,
            StationRouteMode.Linked, ChestLocks.Data(chest).m_uid);
        Tell(player, (d == StationDirection.Feed ? "Input" : "Output") +
                     " link requested: " + ChestName(chest));
        ClearSelection();
        return true;
    }

    internal static void Update()
    {
        Player player = Player.m_localPlayer;
        // If any precondition fails, the selection is dropped and every stroke is hidden.
        if (!VPlusLocks.RoutingAvailable || !LinkHammerAssets.Held(player) ||
            !ChestLocks.AcceptsInput(player) || player.IsDead() || player.IsTeleporting())
        {
            ClearSelection();
            Hide();
            return;
        }
        // `is not null` bypasses Unity's overloaded null, so a destroyed selection still reaches
        // ClearSelection.
        if (selected is not null && !ActiveSelection) ClearSelection();
        if (Time.unscaledTime < nextDraw) return;
        // The 0.08 s throttle caps redraws at about 12.5 per second.
        nextDraw = Time.unscaledTime + 0.08f;
        Draw(player, Aim(player));
    }

    /// <summary>
    /// The three branches are exclusive: a preview of the armed link to an aimed chest, existing
    /// links of an aimed machine within 8 m, or links from nearby machines into an aimed chest.
    /// </summary>
    internal static void Draw(Player p, GameObject target)
    {
        // Resetting the counter makes DrawStroke reuse pool lines from index 0.
        used = 0;
        Outlined.Clear();
        // Pruning here keeps destroyed objects out of the Stations loop and out of UniqueChest.
        Stations.RemoveWhere(s => !s);
        Chests.RemoveWhere(c => !c);
        Component liveTarget = StationCatalog.Target(target);
        Container liveChest = target ? target.GetComponentInParent<Container>() : null;
        long actor = p.GetPlayerID();
        if (ActiveSelection && ChestLocks.Data(liveChest) != null && VisibleChest(p, liveChest, actor))
        {
            // Input requires the chest's feed permission; output always passes this check.
            bool feedAllowed = direction != StationDirection.Feed ||
                               ChestMachineFeed.Allows(liveChest, true);
            // The preview uses the direction colour only when this pair would pass the distance,
            // permission and reach checks; otherwise it is drawn in grey.
            Color selectedColor = feedAllowed && StationRoutes.AllowsLinked(liveChest, actor) &&
                                  Near(p, liveChest, 5f) && Near(p, selected, 8f) &&
                                  VPlusLocks.InLinkReach(selected, liveChest, direction)
                ? ColorFor(direction)
                : new Color(0.73f, 0.73f, 0.76f, 0.62f);
            Route(p, selected, liveChest, direction, selectedColor, true);
        }
        else if (liveTarget && Near(p, liveTarget, 8f) &&
                 ChestLocks.WardAccessAt(liveTarget.transform.position, actor))
        {
            ZDO data = StationRoutes.View(liveTarget)?.GetZDO();
            foreach (StationDirection d in Directions)
            {
                Container chest = LinkedChest(data, d);
                if (VisibleChest(p, chest, actor)) Route(p, liveTarget, chest, d, ColorFor(d), false);
            }
        }
        else if (VisibleChest(p, liveChest, actor) && Near(p, liveChest, 8f))
        {
            string token = StationRoutes.ChestToken(ChestLocks.Data(liveChest));
            // Reverse lookup is shown only when the token resolves uniquely to this chest, which
            // is the same rule LinkedChest applies.
            if (token.Length != 0 && ReferenceEquals(UniqueChest(token), liveChest))
                foreach (Component station in Stations)
                {
                    // 54 m matches VisibleChest's radius.
                    if (!Near(p, station, 54f) ||
                        !ChestLocks.WardAccessAt(station.transform.position, actor)) continue;
                    ZDO data = StationRoutes.View(station)?.GetZDO();
                    if (data == null) continue;
                    foreach (StationDirection d in Directions)
                        if (StationRoutes.Mode(data, d) == StationRouteMode.Linked &&
                            StationRoutes.StableLink(data, d) == token)
                            Route(p, station, liveChest, d, ColorFor(d), false);
                }
        }
        // Pool lines beyond those used this pass are disabled, not destroyed.
        for (int i = used; i < Lines.Count; i++) Lines[i].enabled = false;
    }

    private static bool Near(Player p, Component c, float range)
    {
        // Compares squared distances; a null or destroyed component is never near.
        return c && (p.transform.position - c.transform.position).sqrMagnitude <= range * range;
    }

    private static bool VisibleChest(Player p, Container chest, long actor)
    {
        // A chest counts as visible only within 54 m and when it passes every access, manual-use
        // and ward check for the actor.
        return Near(p, chest, 54f) && ChestLocks.Data(chest) != null &&
               ChestLocks.BaseAccess(chest, actor) && ChestLocks.AllowsManual(chest, actor) &&
               ChestLocks.WardAccess(chest, actor);
    }

    internal static bool TryOutlineBounds(Container c, out Bounds b)
    {
        // The bounds are in the chest's local space, and Route maps them to the world with
        // TransformPoint.
        if (!ChestSnaps.CachedBounds(c.gameObject, out b) &&
            !ChestSnaps.TryBounds(c.transform, out b)) return false;
        // Expand grows the total size by 0.035, which is 0.0175 per face.
        b.Expand(0.035f);
        return true;
    }

    /// <summary>
    /// Normalized perpendicular of the arrow shaft facing the viewer, with a
    /// fallback axis when the route and the view direction are parallel.
    /// </summary>
    internal static Vector3 ArrowWing(Vector3 route, Vector3 view)
    {
        Vector3 wing = Vector3.Cross(route, view);
        // Under this squared length, the route and the view are treated as parallel. The fallback
        // crosses with up unless the route is nearly vertical (|y| ≥ 0.85), and then with right.
        if (wing.sqrMagnitude < 1e-5f)
            wing = Vector3.Cross(route, Mathf.Abs(route.y) < 0.85f ? Vector3.up : Vector3.right);
        return wing.normalized;
    }

    private static Bounds StationBodyBounds(Component station)
    {
        if (MachineBounds.TryGetValue(station, out Bounds cached)) return cached;
        // Clear both caches together at a bounded per-scene population.
        if (MachineBounds.Count >= 256)
        {
            MachineBounds.Clear();
            MachineBodies.Clear();
        }
        bool found = false;
        List<Collider> solid = [];
        foreach (Collider col in station.GetComponentsInChildren<Collider>())
        {
            // Disabled and trigger colliders do not count as part of the machine's body.
            if (!col.enabled || col.isTrigger) continue;
            Bounds local;
            if (col is BoxCollider box) local = new Bounds(box.center, box.size);
            else if (col is MeshCollider mesh && mesh.sharedMesh)
                local = mesh.sharedMesh.bounds;
            else if (col is CapsuleCollider capsule)
            {
                // The diameter applies on every axis, and the capsule's axis takes the larger of
                // diameter and height. Radius 0.3, height 2 and direction 1 give (0.6, 2, 0.6).
                Vector3 size = Vector3.one * (capsule.radius * 2f);
                size[capsule.direction] = Mathf.Max(size[capsule.direction], capsule.height);
                local = new Bounds(capsule.center, size);
            }
            else if (col is SphereCollider sphere)
                local = new Bounds(sphere.center, Vector3.one * (sphere.radius * 2f));
            else continue;
            // Skips colliders whose size vector is shorter than 0.1 or longer than 10 overall.
            if (local.size.sqrMagnitude < 0.01f || local.size.sqrMagnitude > 100f)
                continue;
            solid.Add(col);
            // Bits 0–2 of i choose min or max on x, y and z for the 8 corners. Each corner is
            // mapped collider-local to world to station-local, so child rotations and scales end
            // up in one station-aligned box.
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = new Vector3((i & 1) == 0 ? local.min.x : local.max.x,
                    (i & 2) == 0 ? local.min.y : local.max.y,
                    (i & 4) == 0 ? local.min.z : local.max.z);
                corner = station.transform.InverseTransformPoint(
                    col.transform.TransformPoint(corner));
                if (found) cached.Encapsulate(corner);
                else { cached = new Bounds(corner, Vector3.zero); found = true; }
            }
        }
        // The fallback is a 0.9 × 1 × 0.9 box running from y −0.05 to 0.95.
        if (!found) cached = new Bounds(Vector3.up * 0.45f, new Vector3(0.9f, 1f, 0.9f));
        MachineBounds[station] = cached;
        // The cache stores the collider list as an array, even when it is empty.
        MachineBodies[station] = [.. solid];
        return cached;
    }

    /// <summary>
    /// This is one axis of a slab test. It narrows [entry, exit] to where the ray lies inside [min,
    /// max], and a ray parallel to the axis passes only if it already lies within the slab.
    /// </summary>
    private static bool ClipAxis(float at, float direction,
        float min, float max, ref float entry, ref float exit)
    {
        if (Mathf.Abs(direction) < 1e-5f) return at >= min && at <= max;
        float first = (min - at) / direction;
        float second = (max - at) / direction;
        entry = Mathf.Max(entry, Mathf.Min(first, second));
        exit = Mathf.Min(exit, Mathf.Max(first, second));
        return entry <= exit;
    }

    /// <summary>
    /// Only the x and z slabs are tested, so height is ignored, and entry starts at 0, so only
    /// forward travel counts. With b = [−1, 1] on x and z, at = origin and direction (1, 0, 0), x
    /// gives exit 1 while z is parallel and inside, so the result is 1. Misses and unbounded exits
    /// return 0.
    /// </summary>
    internal static float FootprintExit(Bounds b, Vector3 at, Vector3 direction)
    {
        float entry = 0f, exit = float.PositiveInfinity;
        return ClipAxis(at.x, direction.x, b.min.x, b.max.x, ref entry, ref exit) &&
               ClipAxis(at.z, direction.z, b.min.z, b.max.z, ref entry, ref exit) &&
               !float.IsInfinity(exit) ? exit : 0f;
    }

    /// <summary>
    /// Both points are mapped into the transform's local space, so the result is in units of the
    /// local direction vector and scales with the transform.
    /// </summary>
    private static float ExitFrom(Transform tf, Bounds b, Vector3 start, Vector3 direction)
    {
        b.Expand(0.14f); // breathing room between two bodies that nearly touch
        return FootprintExit(b, tf.InverseTransformPoint(start),
            tf.InverseTransformVector(direction));
    }

    /// <summary>
    /// Point length of an arrowhead: grows with eye distance within fixed limits
    /// and never exceeds about a third of the route's span.
    /// </summary>
    internal static float TipLength(float span, float eyeDistance)
    {
        // Span 2 at eye distance 6 gives 0.16 + 0.198 = 0.358, inside the clamp, and min(0.72,
        // 0.358) = 0.358. A span of 0.5 caps the head at 0.18.
        return Mathf.Min(span * 0.36f,
            Mathf.Clamp(0.16f + 0.033f * eyeDistance, 0.19f, 0.43f));
    }

    /// <summary>
    /// Flat footprint exit along the chest ray, tightened by three vertically
    /// spaced rays cast back against the machine's solid colliders so the
    /// endpoint sits close to the actual body.
    /// </summary>
    private static float StationExit(Component station, Bounds bounds,
        Vector3 origin, Vector3 towardChest)
    {
        float footprintExit = ExitFrom(station.transform, bounds, origin, towardChest);
        // MachineBodies is filled by StationBodyBounds, which Route calls before RouteGap.
        if (!MachineBodies.TryGetValue(station, out Collider[] solid) || footprintExit <= 0.01f)
            return footprintExit;
        // Rays start 0.35 past the footprint exit and point back at the machine, at heights −0.1,
        // 0 and +0.1. fire − hit.distance is how far the hit surface lies from origin.
        float fire = footprintExit + 0.35f;
        float deeper = -1f;
        for (int step = -1; step <= 1; step++)
        {
            Ray ray = new(origin + towardChest * fire + Vector3.up * (step * 0.1f),
                -towardChest);
            foreach (Collider c in solid)
                if (c && c.enabled && c.gameObject.activeInHierarchy &&
                    c.Raycast(ray, out RaycastHit hit, fire + 0.1f))
                    deeper = Mathf.Max(deeper, fire - hit.distance);
        }
        // With a footprint exit of 1.2 (fire 1.55) and a hit at distance 0.75, the surface sits
        // 0.8 out, so 0.89 is returned. The result never exceeds the footprint exit.
        return deeper >= 0f ? Mathf.Min(footprintExit, deeper + 0.09f) : footprintExit;
    }

    internal static bool RouteGap(Transform chestTf, Bounds chestFit,
        Component station, Bounds machineFit, bool feed,
        out Vector3 from, out Vector3 to)
    {
        from = to = default;
        Vector3 chestPoint = chestTf.TransformPoint(chestFit.center);
        Vector3 machinePoint = station.transform.TransformPoint(machineFit.center);
        // Both ends share one height: 0.12 above the chest centre or 0.32 above the machine's
        // origin, whichever is higher, so the arrow runs level.
        float waist = Mathf.Max(chestPoint.y + 0.12f, station.transform.position.y + 0.32f);
        chestPoint.y = machinePoint.y = waist;
        Vector3 delta = machinePoint - chestPoint;
        float along = delta.magnitude;
        // Centres closer than 0.12 leave no room for an arrow.
        if (along < 0.12f) return false;
        Vector3 direction = delta / along;
        // Offset feed and output lanes to opposite sides so both routes stay apart.
        Vector3 lane = Vector3.Cross(Vector3.up, direction) * (feed ? -0.11f : 0.11f);
        chestPoint += lane;
        machinePoint += lane;
        // Each end is pushed out of its own body along the route, the chest by its footprint and
        // the machine by StationExit.
        float chestExit = ExitFrom(chestTf, chestFit, chestPoint, direction);
        float stationExit = StationExit(station, machineFit, machinePoint, -direction);
        // If less than 0.12 of visible shaft remains after both exits, no arrow is drawn.
        if (along - chestExit - stationExit < 0.12f) return false;
        chestPoint += direction * chestExit;
        machinePoint -= direction * stationExit;
        // Input arrows point from chest to machine, and output arrows from machine to chest.
        from = feed ? chestPoint : machinePoint;
        to = feed ? machinePoint : chestPoint;
        return true;
    }

    private static void Route(Player p, Component s, Container c,
        StationDirection d, Color color, bool preview)
    {
        bool bounded = TryOutlineBounds(c, out Bounds bounds);
        if (bounded && RouteGap(c.transform, bounds, s, StationBodyBounds(s),
            d == StationDirection.Feed, out Vector3 from, out Vector3 tip))
        {
            Vector3 route = tip - from;
            GameCamera cam = GameCamera.instance;
            // Without a game camera, the player's eye point serves as the viewer.
            Vector3 eye = cam ? cam.transform.position : p.GetEyePoint();
            Vector3 wing = ArrowWing(route.normalized, (eye - tip).normalized);
            // Head size follows the distance from the eye to the route's midpoint.
            float head = TipLength(route.magnitude, Vector3.Distance(eye, (from + tip) * 0.5f));
            Vector3 neck = tip - route.normalized * head;
            // Each barb reaches 0.57 × the head length sideways from the neck.
            Vector3 offset = wing * head * 0.57f;
            Stroke[0] = from;
            Stroke[1] = tip;
            Stroke[2] = neck + offset;
            Stroke[3] = tip;
            Stroke[4] = neck - offset;
            // Previews are drawn slightly thicker than existing links.
            DrawStroke(Stroke, color, preview ? 0.024f : 0.018f);
        }
        // The outline is drawn even when no arrow fits, and at most once per chest per Draw.
        if (!bounded || !Outlined.Add(c)) return;
        Vector3 min = bounds.min, max = bounds.max;
        Vector3 a = new(min.x, min.y, min.z), b = new(max.x, min.y, min.z),
            cc = new(max.x, min.y, max.z), d2 = new(min.x, min.y, max.z),
            e = new(min.x, max.y, min.z), f = new(max.x, max.y, min.z),
            g = new(max.x, max.y, max.z), h = new(min.x, max.y, max.z);
        Box[0] = a; Box[1] = b; Box[2] = cc; Box[3] = d2; Box[4] = a;
        Box[5] = e; Box[6] = f; Box[7] = b; Box[8] = f; Box[9] = g;
        Box[10] = cc; Box[11] = g; Box[12] = h; Box[13] = d2; Box[14] = h;
        Box[15] = e;
        for (int i = 0; i < Box.Length; i++) Box[i] = c.transform.TransformPoint(Box[i]);
        // Preview outlines use the route colour, while existing links get a cream box.
        DrawStroke(Box, preview ? color : new Color(0.96f, 0.93f, 0.8f, 0.86f), 0.013f);
    }

    private static void DrawStroke(Vector3[] points, Color color, float width)
    {
        // The material and overlay root are created on first use. If the shader is missing,
        // nothing is drawn and the stroke count does not advance.
        if (!material)
        {
            Shader shader = Shader.Find("Sprites/Default");
            if (!shader) return;
            material = new Material(shader) { name = "Cofferforge links (local)" };
        }
        if (!root) root = new GameObject("Cofferforge Link Hammer Overlay");
        // The pool only grows, by one line for each stroke beyond the current count.
        while (used >= Lines.Count)
        {
            GameObject child = new("Route stroke");
            child.transform.SetParent(root.transform, false);
            LineRenderer line = child.AddComponent<LineRenderer>();
            line.sharedMaterial = material;
            line.useWorldSpace = true;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            Lines.Add(line);
        }
        LineRenderer stroke = Lines[used++];
        stroke.enabled = true;
        stroke.startColor = stroke.endColor = color;
        stroke.startWidth = stroke.endWidth = width;
        stroke.positionCount = points.Length;
        stroke.SetPositions(points);
    }

    private static void Hide()
    {
        // When nothing is visible, the pool is not walked.
        if (used == 0) return;
        used = 0;
        foreach (LineRenderer line in Lines) if (line) line.enabled = false;
    }

    /// <summary>
    /// Destroying the root also destroys every pooled line object, so Lines is cleared and the pool
    /// is rebuilt on demand.
    /// </summary>
    internal static void Reset()
    {
        ClearSelection();
        Hide();
        nextDraw = 0f;
        Stations.Clear();
        Chests.Clear();
        MachineBounds.Clear();
        MachineBodies.Clear();
        Lines.Clear();
        if (root) UnityEngine.Object.Destroy(root);
        if (material) UnityEngine.Object.Destroy(material);
        root = null;
        material = null;
    }

    [HarmonyPatch(typeof(Player), "SetControls")]
    private static class Controls
    {
        /// <summary>
        /// Harmony maps __1 to __6 to SetControls' second through seventh parameters; this code
        /// treats __1 as the left click and __5 as the right click.
        /// </summary>
        private static void Prefix(Player __instance, ref bool __1,
            ref bool __2, ref bool __3, ref bool __4,
            ref bool __5, ref bool __6)
        {
            if (!Plugin.Ready || __instance != Player.m_localPlayer ||
                !LinkHammerAssets.Held(__instance)) return;
            bool lmb = __1, rmb = __5;
            // All six flags are cleared whenever the hammer is held, so it triggers none of their
            // usual actions.
            __1 = __2 = __3 = __4 = __5 = __6 = false;
            // Only a lone press acts; pressing both buttons, or neither, does nothing.
            if (lmb != rmb)
                Click(__instance, Aim(__instance),
                    lmb ? StationDirection.Feed : StationDirection.Output);
        }
    }

    [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
    private static class Hint
    {
        /// <summary>
        /// __0 is UpdateCrosshair's first argument, and ___m_hoverName is Hud's private hover
        /// label.
        /// </summary>
        private static void Postfix(Player __0, TextMeshProUGUI ___m_hoverName)
        {
            if (!Plugin.Ready || !VPlusLocks.RoutingAvailable || !___m_hoverName ||
                !LinkHammerAssets.Held(__0) || !ChestLocks.AcceptsInput(__0)) return;
            GameObject hover = LinkHammer.Aim(__0);
            if (!hover) return;
            Component station = StationCatalog.Target(hover);
            Container chest = hover.GetComponentInParent<Container>();
            if (station)
            {
                RouteSpec spec = StationCatalog.Find(station);
                // The prompt lists only the directions the machine supports, separated by three
                // spaces when it supports both.
                string prompt = (spec.Feed ? "<color=" + FeedColor + ">LMB: Input</color>" : "") +
                                (spec.Output ? (spec.Feed ? "   " : "") + "<color=" + OutputColor + ">RMB: Output</color>" : "");
                ___m_hoverName.text = ___m_hoverName.text + "\n" + prompt;
            }
            else if (ChestLocks.Data(chest) != null && LinkHammer.ActiveSelection)
                ___m_hoverName.text = ___m_hoverName.text + "\n" +
                    (LinkHammer.direction == StationDirection.Feed ? "LMB: Link input" : "RMB: Link output");
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Shutdown")]
    private static class SceneEnd
    {
        /// <summary>
        /// Releases the line pool, the material and every cached component reference before the
        /// scene goes away.
        /// </summary>
        private static void Prefix() => Reset();
    }
}
