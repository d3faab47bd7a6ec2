/*
 * Adds snap points, extra support contact and per-chest lock modes to recognised chests. When a
 * chest's Piece wakes, ChestSnaps measures its local collider bounds, caches them and adds eight
 * tagged corner nodes. ChestContact's transpiler swaps one overlap query for Query, which uses
 * those cached bounds to add upright chests sitting directly below the receiver. ChestLocks keeps
 * mode and owner in the chest's ZDO and changes them through an RPC that the view owner re-checks
 * with LockPolicy. Container patches then apply the resulting mode to access checks, interaction,
 * hover text and three response RPCs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Cofferforge.V0_2_2;

// Support only the closed contact between adjacent same-rot chests' undersides and tops.
internal static class ChestContact
{
    /// <summary>
    /// Scratch buffer shared by every Query call for the widened overlap; cleared after each use,
    /// and a completely full buffer makes Query fall back to the native result.
    /// </summary>
    private static readonly Collider[] Nearby = new Collider[128];
    /// <summary>
    /// Resolves the exact OverlapBoxNonAlloc overload (center, half extents, results, rotation,
    /// mask) so ReplaceQuery can match call instructions against it.
    /// </summary>
    private static readonly MethodInfo NativeQuery = AccessTools.Method(typeof(Physics), nameof(Physics.OverlapBoxNonAlloc),
        new[] { typeof(Vector3), typeof(Vector3), typeof(Collider[]), typeof(Quaternion), typeof(int) });

    /// <summary>
    /// Harmony transpiler that swaps the body's single OverlapBoxNonAlloc call for a call to Query,
    /// passing the patched method's argument 0 as Query's extra last parameter.
    /// </summary>
    internal static IEnumerable<CodeInstruction> ReplaceQuery(IEnumerable<CodeInstruction> instructions)
    {
        // Materialised first so the call count is checked before any instruction is yielded; as an
        // iterator, the throw happens when the result is first enumerated.
        var code = instructions.ToList();
        // Zero or several matching calls throw, so a body is never rewritten unless exactly one
        // query is found.
        if (code.Count(i => i.Calls(NativeQuery)) != 1)
        {
            throw new InvalidOperationException("Expected one native support overlap query");
        }

        foreach (var instruction in code)
        {
            if (instruction.Calls(NativeQuery))
            {
                // The copy constructor keeps the original instruction's labels and exception
                // blocks, so jumps to the call still land here; turned into ldarg.0, it pushes the
                // receiver after the five arguments already on the stack.
                yield return new CodeInstruction(instruction) { opcode = OpCodes.Ldarg_0, operand = null };
                // Query takes the native arguments plus the trailing WearNTear and returns the
                // same int count, so the stack after this call matches the original.
                yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ChestContact), nameof(Query)));
            }
            else
            {
                yield return instruction;
            }
        }
    }

    /// <summary>
    /// Runs the native overlap, then for an upright, recognised chest receiver adds colliders of
    /// other chests whose top face meets the receiver's bottom face (see Touches). The returned
    /// count never exceeds results.Length.
    /// </summary>
    internal static int Query(Vector3 center, Vector3 halfSize, Collider[] results, Quaternion rotation, int mask, WearNTear receiver)
    {
        // The native result always comes first; every early return below hands it back unchanged.
        var count = Physics.OverlapBoxNonAlloc(center, halfSize, results, rotation, mask);
        // Returns at once when the plugin is not ready, results is already full so nothing could
        // be added, or the receiver is not a recognised chest with cached bounds.
        if (!Plugin.Ready || count >= results.Length || !ChestSnaps.IsChest(receiver.gameObject) || !ChestSnaps.CachedBounds(receiver.gameObject, out var bounds))
        {
            return count;
        }

        // Keep placement normals unambiguous.
        if (Vector3.Dot(receiver.transform.up, Vector3.up) < 0.9999f)
        {
            return count;
        }

        // Same rotation and mask, but the centre drops 0.5 while the half height grows 0.5, so the
        // top face stays put and the bottom moves a full unit down: a box spanning y 1.5 to 2.5
        // becomes 0.5 to 2.5.
        var nearbyCount = Physics.OverlapBoxNonAlloc(center - Vector3.up * 0.5f, halfSize + Vector3.up * 0.5f,
            Nearby, rotation, mask);
        // A completely filled buffer may have dropped colliders, so the native count is returned
        // instead of a partial supplement.
        if (nearbyCount == Nearby.Length)
        {
            Array.Clear(Nearby, 0, nearbyCount); // do not retain scene references
            return count;
        }
        // Stops as soon as results is full; the remaining candidates are ignored.
        for (var i = 0; i < nearbyCount && count < results.Length; i++)
        {
            var collider = Nearby[i];
            // Destroyed entries, triggers and colliders attached to a rigidbody are skipped.
            if (!collider || collider.isTrigger || collider.attachedRigidbody)
            {
                continue;
            }
            // The candidate must be a different recognised chest with cached bounds; it is passed
            // to Touches as the lower chest, so only chests beneath the receiver qualify.
            var other = collider.GetComponentInParent<WearNTear>();
            if (!other || other == receiver || !ChestSnaps.IsChest(other.gameObject) ||
                !ChestSnaps.CachedBounds(other.gameObject, out var otherBounds) ||
                !Touches(other.transform, otherBounds, receiver.transform, bounds))
            {
                continue;
            }

            // Linear scan over the first count entries keeps a collider already returned by the
            // native query from being added twice.
            var exists = false;
            for (var existing = 0; existing < count; existing++)
            {
                if (results[existing] == collider)
                {
                    exists = true;
                    break;
                }
            }
            if (!exists)
            {
                results[count++] = collider;
            }
        }
        // Clears only the used prefix so the static buffer does not keep scene objects referenced
        // between calls.
        Array.Clear(Nearby, 0, nearbyCount);
        return count;
    }

    /// <summary>
    /// True when both transforms are upright, the lower chest's top face is within 0.025 of the
    /// upper chest's bottom face in world height, and their horizontal footprints overlap by more
    /// than a small margin. Bounds are in each transform's local space, as cached by ChestSnaps.
    /// </summary>
    internal static bool Touches(Transform lower, Bounds lb, Transform upper, Bounds ub)
    {
        if (Vector3.Dot(lower.up, Vector3.up) < 0.9999f || Vector3.Dot(upper.up, Vector3.up) < 0.9999f)
        {
            return false;
        }
        // World heights of the top centre of the lower bounds and the bottom centre of the upper
        // bounds; a gap of 0.02 passes, 0.03 fails.
        var lowerZ = lower.TransformPoint(new Vector3(lb.center.x, lb.max.y, lb.center.z)).y;
        var upperZ = upper.TransformPoint(new Vector3(ub.center.x, ub.min.y, ub.center.z)).y;
        if (Mathf.Abs(lowerZ - upperZ) > 0.025f)
        {
            return false;
        }

        // Horizontal offset between the two bounds centres; y is zeroed so the axis tests below
        // work in the ground plane.
        var delta = upper.TransformPoint(ub.center) - lower.TransformPoint(lb.center);
        delta.y = 0f;
        // Separating-axis test over both boxes' horizontal axes; any axis that separates them
        // makes the result false.
        return Overlaps(lower.right, delta, lower, lb, upper, ub) && Overlaps(lower.forward, delta, lower, lb, upper, ub) &&
            Overlaps(upper.right, delta, lower, lb, upper, ub) && Overlaps(upper.forward, delta, lower, lb, upper, ub);
    }

    /// <summary>
    /// Projects each box's x and z half extents onto axis in world space (TransformVector includes
    /// scale) and reports overlap when the centre distance is below the summed radii minus 0.01.
    /// Example: radii 0.5 and 0.5 with centres 0.99 apart gives 0.99 &lt; 0.99, false, so chests
    /// that only share an edge do not count.
    /// </summary>
    private static bool Overlaps(Vector3 axis, Vector3 delta, Transform a, Bounds ab, Transform b, Bounds bb)
    {
        var ar = Mathf.Abs(Vector3.Dot(axis, a.TransformVector(Vector3.right * ab.extents.x))) +
            Mathf.Abs(Vector3.Dot(axis, a.TransformVector(Vector3.forward * ab.extents.z)));
        var br = Mathf.Abs(Vector3.Dot(axis, b.TransformVector(Vector3.right * bb.extents.x))) +
            Mathf.Abs(Vector3.Dot(axis, b.TransformVector(Vector3.forward * bb.extents.z)));
        return Mathf.Abs(Vector3.Dot(axis, delta)) < ar + br - 0.01f;
    }
}

/// <summary>
/// Lock state kept in the chest's ZDO under versioned keys, with a client-side request path, an
/// owner-side RPC handler and reflection helpers for native access, ward and input checks.
/// </summary>
internal static class ChestLocks
{
    /// <summary>
    /// The boolean key is still written alongside ModeKey and is cross-checked against it in
    /// LockPolicy.Resolve.
    /// </summary>
    internal const string LockedKey = "Cofferforge.locked.v1";
    /// <summary>
    /// Player ID of whoever last changed the lock; owner rights hold only while it equals the piece
    /// creator.
    /// </summary>
    internal const string OwnerKey = "Cofferforge.lockOwner.v1";
    internal const string ModeKey = "Cofferforge.lockMode.v2";
    /// <summary>
    /// RPC carrying the actor ID, the mode the sender saw and the mode it wants.
    /// </summary>
    internal const string Rpc = "Cofferforge.SetLockMode.v2";
    internal static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> Shortcut;
    internal static BepInEx.Configuration.ConfigEntry<bool> EnableNewLocks;
    internal static BepInEx.Configuration.ConfigEntry<LockCycle> CycleOrder;
    /// <summary>
    /// Invoked through reflection in BaseAccess; the patched method runs, so LockAccessPatch's
    /// postfix also applies.
    /// </summary>
    internal static readonly MethodInfo NativeAccess = AccessTools.Method(typeof(Container), nameof(Container.CheckAccess));
    /// <summary>
    /// Private field read in UpdateInput to find the hovered object.
    /// </summary>
    private static readonly FieldInfo Hover = AccessTools.Field(typeof(Player), "m_hovering");
    /// <summary>
    /// Private per-container flag; when false, both ward checks pass without looking at wards.
    /// </summary>
    private static readonly FieldInfo Guard = AccessTools.Field(typeof(Container), "m_checkGuardStone");
    private static readonly MethodInfo TakeInput = AccessTools.Method(typeof(Player), "TakeInput");

    /// <summary>
    /// Must run before any of the three static ConfigEntry fields is read.
    /// </summary>
    internal static void Configure(BepInEx.Configuration.ConfigFile config)
    {
        EnableNewLocks = config.Bind("Locks", "EnableNewLocks", true,
            "Private development build. All peers/server require this mod. Disabling prevents new locks; existing locks remain enforced and unlockable.");
        Shortcut = config.Bind("Locks", "ToggleShortcut", new BepInEx.Configuration.KeyboardShortcut(KeyCode.E, KeyCode.LeftShift),
            "Cycle the hovered chest between unlocked, soft lock and hard lock. Only the original placer can change it. Close the chest first.");
        CycleOrder = config.Bind("Locks", "CycleOrder", LockCycle.SoftFirst,
            "SoftFirst: unlocked > soft > hard > unlocked. HardFirst: unlocked > hard > soft > unlocked. Soft permits manual access subject to vanilla privacy/wards; both lock modes restrict automatic pulls to the placer and their machines.");
    }

    /// <summary>
    /// Null when the container is missing, not a recognised chest, or its view is invalid; callers
    /// treat null as outside the lock system.
    /// </summary>
    internal static ZDO Data(Container chest)
    {
        if (!chest || !ChestSnaps.IsChest(chest.gameObject))
        {
            return null;
        }
        var view = chest.GetComponent<ZNetView>();
        return view && view.IsValid() ? view.GetZDO() : null;
    }

    /// <summary>
    /// Creator ID, or 0 when the chest or its Piece is missing; 0 means no recorded placer.
    /// </summary>
    internal static long Creator(Container chest) => chest ? chest.GetComponent<Piece>()?.GetCreator() ?? 0L : 0L;
    /// <summary>
    /// ModeKey defaults to -1, so chests that only have the boolean key resolve through its legacy
    /// branch.
    /// </summary>
    internal static LockMode Mode(Container chest)
    {
        var data = Data(chest);
        return data == null ? LockMode.Unlocked : LockPolicy.Resolve(data.GetInt(ModeKey, -1), data.GetBool(LockedKey, false));
    }
    internal static bool IsLocked(Container chest) => Mode(chest) != LockMode.Unlocked;
    /// <summary>
    /// Always Unlocked when new locks are disabled or VPlusLocks reports incompatible.
    /// </summary>
    internal static LockMode Next(Container chest) => LockPolicy.Next(Mode(chest), CycleOrder.Value,
        EnableNewLocks.Value && VPlusLocks.Compatible);
    /// <summary>
    /// No data means no restriction; otherwise the decision depends on mode, creator, recorded
    /// owner and actor.
    /// </summary>
    internal static bool AllowsManual(Container chest, long actor)
    {
        var data = Data(chest);
        return data == null || LockPolicy.AllowsManual(Mode(chest), Creator(chest), data.GetLong(OwnerKey), actor);
    }
    internal static bool AllowsAutomatic(Container chest, long actor)
    {
        var data = Data(chest);
        return data == null || LockPolicy.AllowsAutomatic(Mode(chest), Creator(chest), data.GetLong(OwnerKey), actor);
    }
    /// <summary>
    /// Local-player ward check through the native static check at the chest position; used for the
    /// client-side request and the hover prompt.
    /// </summary>
    internal static bool LocalWardAccess(Container chest)
    {
        return !(bool)Guard.GetValue(chest) || PrivateArea.CheckAccess(chest.transform.position, 0f, false, false);
    }
    internal static bool BaseAccess(Container chest, long actor) => (bool)NativeAccess.Invoke(chest, new object[] { actor });
    /// <summary>
    /// Ward check for any actor ID: among enabled wards containing the chest, the actor passes if
    /// it created or is permitted on any of them, fails if every covering ward refuses it, and
    /// passes when none covers the chest.
    /// </summary>
    internal static bool WardAccess(Container chest, long actor)
    {
        if (!(bool)Guard.GetValue(chest))
        {
            return true;
        }
        var denied = false;
        foreach (PrivateArea area in (List<PrivateArea>)AccessTools.Field(typeof(PrivateArea), "m_allAreas").GetValue(null))
        {
            if (area && (bool)AccessTools.Method(typeof(PrivateArea), "IsEnabled").Invoke(area, null) &&
                (bool)AccessTools.Method(typeof(PrivateArea), "IsInside").Invoke(area, new object[] { chest.transform.position, 0f }))
            {
                if (area.GetComponent<Piece>().GetCreator() == actor ||
                    (bool)AccessTools.Method(typeof(PrivateArea), "IsPermitted").Invoke(area, new object[] { actor }))
                {
                    return true;
                }
                denied = true;
            }
        }
        return !denied;
    }
    /// <summary>
    /// Only recognised chests with valid data get the RPC handler.
    /// </summary>
    internal static void Register(Container chest)
    {
        if (Data(chest) != null)
        {
            chest.GetComponent<ZNetView>().Register<long, int, int>(Rpc, (sender, actor, expected, desired) => Receive(chest, sender, actor, expected, desired));
        }
    }

    /// <summary>
    /// Returns a loaded player whose ID equals the claimed actor and whose ZDO owner is the sending
    /// peer, so an actor ID is accepted only from the peer owning that player's object; null when
    /// none match.
    /// </summary>
    internal static Player ResolveSender(long sender, long actor)
    {
        foreach (var player in Player.GetAllPlayers())
        {
            if (!player || player.GetPlayerID() != actor)
            {
                continue;
            }
            var view = player.GetComponent<ZNetView>();
            if (view && view.IsValid() && view.GetZDO().GetOwner() == sender)
            {
                return player;
            }
        }
        return null;
    }

    /// <summary>
    /// Only the view owner applies changes. It requires the resolved player within 5 units of the
    /// chest, re-checks everything with LockPolicy.CanChange, then writes owner, bool and mode.
    /// Returns whether state changed.
    /// </summary>
    internal static bool Receive(Container chest, long sender, long actor, int expected, int desired)
    {
        var data = Data(chest);
        if (data == null || !chest.GetComponent<ZNetView>().IsOwner())
        {
            return false;
        }
        var player = ResolveSender(sender, actor);
        if (!player || Vector3.Distance(player.transform.position, chest.transform.position) > 5f)
        {
            return false;
        }
        // Re-validate the full intent authoritatively. Locks/state/operator shortcut changes cannot bypass this.
        if (!LockPolicy.CanChange(Creator(chest), actor, chest.IsInUse(), BaseAccess(chest, actor) && WardAccess(chest, actor),
            Mode(chest), expected, desired, EnableNewLocks.Value && VPlusLocks.Compatible))
        {
            return false;
        }
        // Desired 0 stores false and 1 or 2 store true, keeping the bool in agreement with
        // ModeKey; Resolve reads any disagreement as Hard.
        data.Set(OwnerKey, actor);
        data.Set(LockedKey, desired != 0);
        data.Set(ModeKey, desired);
        return true;
    }
    /// <summary>
    /// Gate for the shortcut: a live player, not in the intro, whose private TakeInput returns
    /// true.
    /// </summary>
    internal static bool AcceptsInput(Player player) => player && !player.InIntro() && (bool)TakeInput.Invoke(player, null);
    /// <summary>
    /// Polled each frame from Plugin.Update; on the shortcut's key-down, finds the Container above
    /// the hovered object and requests its next mode.
    /// </summary>
    internal static void UpdateInput()
    {
        var player = Player.m_localPlayer;
        if (!player || !Shortcut.Value.IsDown() || !AcceptsInput(player))
        {
            return;
        }
        var obj = Hover.GetValue(player) as GameObject;
        var chest = obj ? obj.GetComponentInParent<Container>() : null;
        if (Data(chest) != null)
        {
            Request(chest, player);
        }
    }
    /// <summary>
    /// Client-side pre-checks with messages for common refusals, then sends the current and next
    /// modes. Ward or base access failures return silently. Because the owner compares expected
    /// with the mode it holds, a state change before arrival makes the request fail.
    /// </summary>
    internal static void Request(Container chest, Player player)
    {
        var actor = player.GetPlayerID();
        if (Creator(chest) == 0)
        {
            player.Message(MessageHud.MessageType.Center, "This chest has no recorded placer; it cannot be locked.");
            return;
        }
        if (Creator(chest) != actor)
        {
            player.Message(MessageHud.MessageType.Center, "Only the chest's placer can change its lock.");
            return;
        }
        if (!LocalWardAccess(chest) || !BaseAccess(chest, actor))
        {
            return;
        }
        if (chest.IsInUse())
        {
            player.Message(MessageHud.MessageType.Center, "Close the chest before changing its lock.");
            return;
        }
        // Only changes starting from Unlocked are blocked, so existing locks can still be cycled
        // to Unlocked when new locks are off.
        if (Mode(chest) == LockMode.Unlocked && (!EnableNewLocks.Value || !VPlusLocks.Compatible))
        {
            player.Message(MessageHud.MessageType.Center, "New locks unavailable: integration is disabled or unsupported.");
            return;
        }
        // The chest's owner revalidates shared state, owner, base and ward permissions before mutating.
        chest.GetComponent<ZNetView>().InvokeRPC(Rpc, actor, (int)Mode(chest), (int)Next(chest));
    }
}

/// <summary>
/// After each Container wakes, registers the lock RPC once the plugin is ready.
/// </summary>
[HarmonyPatch(typeof(Container), nameof(Container.Awake))]
internal static class LockAwakePatch
{
    private static void Postfix(Container __instance) { if (Plugin.Ready) { ChestLocks.Register(__instance); } }
}

/// <summary>
/// The native access result must hold and the lock mode must also allow manual access for the
/// checked player ID.
/// </summary>
[HarmonyPatch(typeof(Container), nameof(Container.CheckAccess))]
internal static class LockAccessPatch
{
    private static void Postfix(Container __instance, long __0, ref bool __result) =>
        __result = __result && ChestLocks.AllowsManual(__instance, __0);
}

/// <summary>
/// Runs first and, for chests in the lock system, skips the native interaction and returns false
/// while the shortcut is held, so pressing it does not also open the chest.
/// </summary>
[HarmonyPatch(typeof(Container), nameof(Container.Interact))]
internal static class LockInteractPatch
{
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(Container __instance, ref bool __result)
    {
        if (ChestLocks.Data(__instance) == null || !ChestLocks.Shortcut.Value.IsPressed())
        {
            return true;
        }
        __result = false;
        return false;
    }
}

/// <summary>
/// Appends the lock label for any recognised chest; the shortcut prompt appears only for the
/// creator with local ward access.
/// </summary>
[HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
internal static class LockHoverPatch
{
    private static void Postfix(Container __instance, ref string __result)
    {
        if (ChestLocks.Data(__instance) == null)
        {
            return;
        }
        __result += "\n<color=orange>" + LockPolicy.Label(ChestLocks.Mode(__instance)) + "</color>";
        var player = Player.m_localPlayer;
        if (player && ChestLocks.Creator(__instance) == player.GetPlayerID() && ChestLocks.LocalWardAccess(__instance))
        {
            __result += "\n[<color=yellow>" + ShortcutLabel.Format(ChestLocks.Shortcut.Value) + "</color>] " +
                LockPolicy.Action(ChestLocks.Next(__instance));
        }
    }
}

/// <summary>
/// Prefixes three native response RPCs and forces their second, bool parameter to false when the
/// local player is not allowed manual access.
/// </summary>
[HarmonyPatch]
internal static class LockResponsePatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (var name in new[] { "RPC_OpenResponse", "RPC_StackResponse", "RPC_TakeAllResponse" })
        {
            yield return AccessTools.Method(typeof(Container), name);
        }
    }

    [HarmonyPriority(Priority.First)]
    private static void Prefix(Container __instance, ref bool __1)
    {
        if (__1 && Player.m_localPlayer && !ChestLocks.AllowsManual(__instance, Player.m_localPlayer.GetPlayerID()))
        {
            __1 = false; // Do not reveal private contents
        }
    }
}

/// <summary>
/// Recognises chest prefabs and keeps, per Piece, the generated snap nodes and the cached local
/// bounds used by ChestContact.
/// </summary>
internal static class ChestSnaps
{
    /// <summary>
    /// Prefab name mapped to the Piece.m_name it must carry; IsChest needs both to match.
    /// </summary>
    private static readonly Dictionary<string, string> Names = new(StringComparer.Ordinal)
    {
        { "piece_chest_wood", "$piece_chestwood" }, { "piece_chest", "$piece_chest" }, { "piece_chest_private", "$piece_chestprivate" },
        { "piece_chest_blackmetal", "$piece_chestblackmetal" }, { "piece_chest_grausten", "$piece_chestgrausten" },
        { "piece_chest_barrel", "$piece_chestbarrel" }, { "piece_chest_warderobe", "$piece_chestwarderobe" }
    };
    /// <summary>
    /// Filled together in Add and cleared together in Forget and RemoveAll, so a Piece appears in
    /// both dictionaries or neither.
    /// </summary>
    private static readonly Dictionary<Piece, List<Transform>> Owned = new();
    private static readonly Dictionary<Piece, Bounds> ClosedBounds = new();
    internal const string Prefix = "Cofferforge ";

    internal static bool IsChest(GameObject go)
    {
        if (!go)
        {
            return false;
        }
        var name = go.name;
        // "(Clone)" is seven characters, so the instance suffix is stripped before the name
        // lookup.
        if (name.EndsWith("(Clone)", StringComparison.Ordinal))
        {
            name = name.Substring(0, name.Length - 7);
        }
        if (!Names.TryGetValue(name, out var expected))
        {
            return false;
        }

        var piece = go.GetComponent<Piece>();
        // Beyond the name pair, the object needs an enabled Piece with at least one resource, a
        // Container and a WearNTear.
        return piece && piece.m_enabled && piece.m_name == expected && go.GetComponent<Container>() &&
            go.GetComponent<WearNTear>() && piece.m_resources != null && piece.m_resources.Length > 0;
    }

    /// <summary>
    /// Runs after every Piece wakes; skipped when not ready, not a chest, already handled, or
    /// bounds cannot be measured. Adds eight child nodes tagged snappoint at the bounds corners,
    /// the four bottom ones first; with min (-0.5,0,-0.5) and max (0.5,1,0.5), "bottom 1/0" sits at
    /// (0.5,0,-0.5).
    /// </summary>
    internal static void Add(Piece piece)
    {
        if (!Plugin.Ready || !IsChest(piece.gameObject) || Owned.ContainsKey(piece))
        {
            return;
        }
        if (!TryBounds(piece.transform, out var bounds))
        {
            return;
        }

        var list = new List<Transform>(8);
        // Registered before the nodes are made; the ContainsKey check keeps a second wake from
        // adding another set.
        Owned.Add(piece, list);
        ClosedBounds.Add(piece, bounds);
        for (var vertical = 0; vertical < 2; vertical++)
        {
        for (var x = 0; x < 2; x++)
        {
        for (var z = 0; z < 2; z++)
        {
            var node = new GameObject(Prefix + (vertical == 0 ? "bottom" : "top") + " " + x + "/" + z);
            // worldPositionStays false keeps localPosition in the chest's own space, matching the
            // bounds.
            node.transform.SetParent(piece.transform, false);
            node.transform.localPosition = new Vector3(x == 0 ? bounds.min.x : bounds.max.x, vertical == 0 ? bounds.min.y : bounds.max.y,
                z == 0 ? bounds.min.z : bounds.max.z);
            node.tag = "snappoint";
            list.Add(node.transform);
        }}}
    }

    /// <summary>
    /// Checks activeSelf on the node and each ancestor up to, but not including, root, so root's
    /// own active state does not matter.
    /// </summary>
    private static bool ActiveUnder(Transform node, Transform root)
    {
        for (var current = node; current && current != root; current = current.parent)
        {
            if (!current.gameObject.activeSelf)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Local bounds from enabled non-trigger colliders on active children, then widened by active
    /// mesh filters. Fails when no collider contributes, when any counted collider is neither a box
    /// nor a mesh collider with a shared mesh, or when a dimension is outside 0.1 to 10.
    /// </summary>
    internal static bool TryBounds(Transform root, out Bounds result)
    {
        result = default;
        var found = false;
        // Snap identity must include every active collision-physics volume. The support query can then deliberately
        // validate only an exact contiguous face chain without altering a geometry source's own collider contract.
        foreach (var source in root.GetComponentsInChildren<Collider>(true))
        {
            if (!source.enabled || source.isTrigger || !ActiveUnder(source.transform, root))
            {
                continue;
            }
            switch (source)
            {
                case BoxCollider box:
                    Include(root, box.transform, new Bounds(box.center, box.size), ref result, ref found);
                    break;
                case MeshCollider mesh when mesh.sharedMesh:
                    Include(root, mesh.transform, mesh.sharedMesh.bounds, ref result, ref found);
                    break;
                default:
                    return false; // Exotic collider topology: disable this chest rather than guess metadata.
            }
        }
        if (!found)
        {
            return false;
        }
        // Join-time visual-only mesh data cannot create Cofferforge topology or its placement invariant.
        foreach (var source in root.GetComponentsInChildren<MeshFilter>(true))
        {
            if (source.sharedMesh && ActiveUnder(source.transform, root))
            {
                Include(root, source.transform, source.sharedMesh.bounds, ref result, ref found);
            }
        }
        var size = result.size;
        // Example: 1.6 by 0.9 by 0.8 passes; a 0.05 dimension or one of 10 or more rejects the
        // chest, leaving it without nodes or cached bounds.
        return size.x > .1f && size.y > .1f && size.z > .1f && size.x < 10f && size.y < 10f && size.z < 10f;
    }

    /// <summary>
    /// Moves all eight corners of a child-space box into root space and grows result around them;
    /// the first point seeds result, so the default Bounds at the origin never enters.
    /// </summary>
    private static void Include(Transform root, Transform child, Bounds local, ref Bounds result, ref bool found)
    {
        for (var corner = 0; corner < 8; corner++)
        {
            var point = new Vector3((corner & 1) == 0 ? local.min.x : local.max.x, (corner & 2) == 0 ? local.min.y : local.max.y,
                (corner & 4) == 0 ? local.min.z : local.max.z);
            // Passing through world space takes in child rotation and scale; the enclosing box is
            // axis-aligned in root space.
            point = root.InverseTransformPoint(child.TransformPoint(point));
            if (!found)
            {
                result = new Bounds(point, Vector3.zero);
                found = true;
            }
            else
            {
                result.Encapsulate(point);
            }
        }
    }

    /// <summary>
    /// Returns only bounds stored by Add; a chest that failed TryBounds or was forgotten returns
    /// false.
    /// </summary>
    internal static bool CachedBounds(GameObject go, out Bounds bounds)
    {
        bounds = default;
        var piece = go.GetComponent<Piece>();
        return piece && ClosedBounds.TryGetValue(piece, out bounds);
    }

    /// <summary>
    /// Drops both cached entries when the Piece is destroyed.
    /// </summary>
    internal static void Forget(Piece piece)
    {
        Owned.Remove(piece);
        ClosedBounds.Remove(piece);
    }

    /// <summary>
    /// Destroys every generated node and clears both caches; called from Plugin.OnDestroy.
    /// </summary>
    internal static void RemoveAll()
    {
        foreach (var pair in Owned)
        {
            foreach (var node in pair.Value)
            {
                if (node) UnityEngine.Object.Destroy(node.gameObject);
            }
        }
        Owned.Clear();
        ClosedBounds.Clear();
    }
}

[HarmonyPatch(typeof(Piece), nameof(Piece.Awake))]
internal static class PieceAwakePatch
{
    private static void Postfix(Piece __instance) => ChestSnaps.Add(__instance);
}

[HarmonyPatch(typeof(Piece), nameof(Piece.OnDestroy))]
internal static class PieceDestroyPatch
{
    private static void Prefix(Piece __instance) => ChestSnaps.Forget(__instance);
}

internal static class LockPolicy
{
    /// <summary>
    /// Only 0, 1 and 2 are valid modes.
    /// </summary>
    internal static bool Valid(int mode) => mode >= 0 && mode <= 2;

    /// <summary>
    /// A missing mode (-1) falls back to the bool; otherwise an out-of-range mode, or a bool
    /// disagreeing with whether the mode is nonzero, resolves to Hard. Example: mode 1 with true
    /// gives mode 1; mode 0 with true gives Hard.
    /// </summary>
    internal static LockMode Resolve(int storedMode, bool legacyLocked)
    {
        if (storedMode == -1)
        {
            return legacyLocked ? LockMode.Hard : LockMode.Unlocked; // Pre-v2 bool had no soft meaning.
        }
        return !Valid(storedMode) || (storedMode != 0) != legacyLocked ? LockMode.Hard : (LockMode)storedMode;
    }

    /// <summary>
    /// Owner rights need a nonzero creator who is also the recorded owner and the actor; a lock
    /// last written by anyone else grants owner rights to nobody.
    /// </summary>
    internal static bool Owner(long creator, long recordedOwner, long actor) => creator != 0 && creator == recordedOwner && actor != 0 && actor == creator;
    /// <summary>
    /// Soft and Hard both limit automatic access to the owner.
    /// </summary>
    internal static bool AllowsAutomatic(LockMode mode, long creator, long recordedOwner, long actor) => mode == LockMode.Unlocked || Owner(creator, recordedOwner, actor);
    /// <summary>
    /// Soft leaves manual access open to everyone; Hard limits it to the owner.
    /// </summary>
    internal static bool AllowsManual(LockMode mode, long creator, long recordedOwner, long actor) =>
        mode == LockMode.Unlocked || mode == LockMode.Soft || Owner(creator, recordedOwner, actor);

    /// <summary>
    /// SoftFirst cycles Unlocked, Soft, Hard, Unlocked; HardFirst cycles Unlocked, Hard, Soft,
    /// Unlocked. When disabled, every mode steps to Unlocked.
    /// </summary>
    internal static LockMode Next(LockMode mode, LockCycle cycle, bool enableNewLocks)
    {
        if (!enableNewLocks)
        {
            return LockMode.Unlocked;
        }
        var first = cycle == LockCycle.HardFirst ? LockMode.Hard : LockMode.Soft;
        var second = first == LockMode.Soft ? LockMode.Hard : LockMode.Soft;
        return mode == LockMode.Unlocked ? first : mode == first ? second : LockMode.Unlocked;
    }

    /// <summary>
    /// Both modes valid, expected equal to the current mode so stale requests fail, a real change,
    /// a nonzero creator who is the actor, not in use, access granted, and a nonzero target only
    /// when new locks are enabled.
    /// </summary>
    internal static bool CanChange(long creator, long actor, bool busy, bool access, LockMode current, int expected, int desired, bool enableNewLocks)
    {
        return Valid(expected) && Valid(desired) && (int)current == expected && desired != expected && creator != 0 && actor == creator &&
            !busy && access && (desired == 0 || enableNewLocks);
    }

    internal static string Label(LockMode mode) => mode == LockMode.Soft ? "Soft locked (manual access allowed)" :
        mode == LockMode.Unlocked ? "Unlocked" : "Hard locked (owner only)";
    internal static string Action(LockMode mode) => mode == LockMode.Soft ? "Set soft lock" : mode == LockMode.Unlocked ? "Unlock" : "Set hard lock";
}
