/*
 * Keeps a per-chest lock mode in the chest's networked data and enforces it on manual access. A
 * shortcut press runs Request, which checks the placer, access, in-use state and availability
 * locally. It then sends, by RPC, the mode it sees and the next mode. Receive, on the instance
 * owning the chest, re-checks the sender, distance and permissions through LockPolicy.CanChange
 * and writes owner, flag and mode together. The Harmony patches register the RPC, narrow
 * CheckAccess by AllowsManual, swallow interaction while the shortcut is held, add hover text, and
 * deny open responses the local player may not use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Cofferforge
{
    /// <summary>
    /// Stored and enforced independently of V+. V+ is load-order soft, therefore it does not merely derive this
    /// state.
    /// </summary>
    static class ChestLocks
    {
        /// <summary>
        /// Lock state uses two keys: ModeKey holds the mode number and LockedKey a plain flag. Mode
        /// resolves the two through LockPolicy.Resolve, with -1 standing for an unset ModeKey, and
        /// Receive writes OwnerKey, LockedKey and ModeKey together.
        /// </summary>
        internal const string LockedKey = "Cofferforge.locked.v1", OwnerKey = "Cofferforge.lockOwner.v1", ModeKey = "Cofferforge.lockMode.v2", Rpc = "Cofferforge.SetLockMode.v2";
        /// <summary>
        /// Because CheckAccess is patched by LockAccessPatch, invoking it through this reflection
        /// handle returns the vanilla result already narrowed by AllowsManual.
        /// </summary>
        internal static readonly MethodInfo NativeAccess = AccessTools.Method( typeof(Container), "CheckAccess" );
        static readonly FieldInfo Hover = AccessTools.Field( typeof(Player), "m_hovering" ), Guard = AccessTools.Field( typeof(Container), "m_checkGuardStone" );
        static readonly MethodInfo TakeInput = AccessTools.Method( typeof(Player), "TakeInput" );
        internal static ConfigEntry<KeyboardShortcut> Shortcut;
        internal static ConfigEntry<bool> EnableNewLocks;
        internal static ConfigEntry<LockCycle> CycleOrder;
        internal static void Configure( ConfigFile config )
        {
            EnableNewLocks = config.Bind( "Locks", "EnableNewLocks", true, "Private development build. All peers/server require this mod. Disabling prevents new locks; existing locks remain enforced and unlockable." );
            Shortcut = config.Bind( "Locks", "ToggleShortcut", new KeyboardShortcut( KeyCode.E, KeyCode.LeftShift ), "Cycle the hovered chest between unlocked, soft lock and hard lock. Only the original placer can change it. Close the chest first." );
            CycleOrder = config.Bind( "Locks", "CycleOrder", LockCycle.SoftFirst, "SoftFirst: unlocked > soft > hard > unlocked. HardFirst: unlocked > hard > soft > unlocked. Soft permits manual access subject to vanilla privacy/wards; both lock modes restrict automatic pulls to the placer and their machines." );
        }
        internal static ZDO Data( Container chest ) => !chest || !ChestSnaps.IsChest( chest.gameObject ) || !chest.GetComponent<ZNetView>() || !chest.GetComponent<ZNetView>().IsValid() ? null : chest.GetComponent<ZNetView>().GetZDO(); // snaps provide survival/plan geometry, never authority
        /// <summary>
        /// A missing chest or a chest without a Piece gives 0, which Request treats as having no
        /// recorded placer.
        /// </summary>
        internal static long Creator( Container chest ) => !chest ? 0 : chest.GetComponent<Piece>()?.GetCreator() ?? 0;
        /// <summary>
        /// A chest without managed data always reads as Unlocked.
        /// </summary>
        internal static LockMode Mode( Container chest ) { var data = Data( chest ); return data == null ? LockMode.Unlocked : LockPolicy.Resolve( data.GetInt( ModeKey, -1 ), data.GetBool( LockedKey ) ); }
        internal static bool IsLocked( Container chest ) => Mode( chest ) != LockMode.Unlocked;
        internal static LockMode Next( Container chest ) => LockPolicy.Next( Mode( chest ), CycleOrder.Value, EnableNewLocks.Value && VPlusLocks.Compatible );
        /// <summary>
        /// Unmanaged chests allow everything. Managed ones pass the mode, the placer, the last
        /// recorded changer (0 when none was written) and the actor to LockPolicy.
        /// </summary>
        internal static bool AllowsManual( Container chest, long actor ) { var data = Data( chest ); return data == null || LockPolicy.AllowsManual( Mode( chest ), Creator( chest ), data.GetLong( OwnerKey, 0 ), actor ); }
        internal static bool AllowsAutomatic( Container chest, long actor ) { var data = Data( chest ); return data == null || LockPolicy.AllowsAutomatic( Mode( chest ), Creator( chest ), data.GetLong( OwnerKey, 0 ), actor ); }
        // Vanilla/WardIsLove checks can rely on the global Container.m_currentContainer. Cofferforge needs the
        // independent per-client DPA decision because V+ authorises a lock change centrally on the receiver.
        // A lock is never allowed to erase a vanilla privacy denial.
        internal static bool LocalWardAccess( Container chest ) => !(bool)Guard.GetValue( chest ) || PrivateArea.CheckAccess( chest.transform.position, 0, false, false );
        internal static bool BaseAccess( Container chest, long actor ) => (bool) NativeAccess.Invoke( chest, new object[] { actor } );
        // WIL's ProximityCheck reads a latest-container global; never let an unrelated container decide self-V+.
        internal static bool WardAccess( Container chest, long actor ) => !(bool)Guard.GetValue( chest ) || WardAccessAt( chest.transform.position, actor );
        /// <summary>
        /// Returns true as soon as any enabled zone covering the position was built by the actor or
        /// permits them. It returns false only when at least one zone covered the position and none
        /// did. Example: a point inside one zone the actor may use and one they may not gives true.
        /// </summary>
        internal static bool WardAccessAt( Vector3 position, long actor )
        {
            bool covered = false;
            // Consider every overlapping private zone, not only the first zone: a nested
            // neutral zone must not shadow an enclosing zone denying or permitting the actor.
            foreach( PrivateArea area in (List<PrivateArea>) AccessTools.Field( typeof(PrivateArea), "m_allAreas" ).GetValue( null ) )
                if( area && (bool) AccessTools.Method( typeof(PrivateArea), "IsEnabled" ).Invoke( area, null ) &&
                    (bool) AccessTools.Method( typeof(PrivateArea), "IsInside" ).Invoke( area, new object[] { position, 0f } ) )
                {
                    // DPA's creator bypass belongs to its object access path; self-lock
                    // must not outrank an explicit permitted-player denial.
                    if( area.GetComponent<Piece>().GetCreator() == actor || (bool) AccessTools.Method( typeof(PrivateArea), "IsPermitted" ).Invoke( area, new object[] { actor } ) ) return true;
                    covered = true;
                }
            // No zone: DPA is permissive. Otherwise a covering zone granting access decides.
            return !covered;
        }
        /// <summary>
        /// Only managed chests register, and the handler captures this chest. The network supplies
        /// the sender peer, while actor, expected and desired come from Request.
        /// </summary>
        internal static void Register( Container chest ) { if( Data( chest ) != null ) chest.GetComponent<ZNetView>().Register<long,int,int>( Rpc, ( sender, actor, expected, desired ) => Receive( chest, sender, actor, expected, desired ) ); }
        /// <summary>
        /// Accepts the claimed player id only if a live player with that id has its network object
        /// owned by the sending peer; otherwise it returns null, and Receive refuses.
        /// </summary>
        internal static Player ResolveSender( long sender, long actor )
        {
            foreach( var player in Player.GetAllPlayers() )
            {
                if( !player ) continue;
                var view = player.GetComponent<ZNetView>();
                if( player.GetPlayerID() == actor && view && view.IsValid() && view.GetZDO().GetOwner() == sender ) return player;
            }
            return null;
        }
        internal static bool Receive( Container chest, long sender, long actor, int expected, int desired )
        {
            // Only the instance owning the chest's data applies changes, so the write happens in
            // one place.
            var data = Data( chest ); if( data == null || !chest.GetComponent<ZNetView>().IsOwner() ) return false;
            // The resolved player must stand within 5 units of the chest.
            var player = ResolveSender( sender, actor ); if( !player || Vector3.Distance( player.transform.position, chest.transform.position ) > 5 ) return false;
            // Permissions are re-evaluated here with the actor's id. The current mode is passed
            // beside the requester's expected mode, so a request made against a mode that has
            // since changed can be judged by LockPolicy.
            if( !LockPolicy.CanChange( Creator( chest ), actor, chest.IsInUse(), BaseAccess( chest, actor ) && WardAccess( chest, actor ), Mode( chest ), expected, desired, EnableNewLocks.Value && VPlusLocks.Compatible ) ) return false;
            // OwnerKey records who set the mode, which AllowsManual and AllowsAutomatic later pass
            // to LockPolicy; LockedKey mirrors desired != 0.
            data.Set( OwnerKey, actor ); data.Set( LockedKey, desired != 0 ); data.Set( ModeKey, desired ); return true; // atomic compare-and-set
        }
        /// <summary>
        /// The shortcut is ignored during the intro and whenever the player's own TakeInput reports
        /// that input is not being taken.
        /// </summary>
        internal static bool AcceptsInput( Player player ) => player && !player.InIntro() && (bool) TakeInput.Invoke( player, null );
        internal static void UpdateInput()
        {
            // IsDown fires only on the frame the shortcut goes down, so one press sends one
            // request.
            var player = Player.m_localPlayer; if( !player || !Shortcut.Value.IsDown() || !AcceptsInput( player ) ) return;
            // The hovered object may be a child of the chest, so the Container is looked up
            // through its parents.
            var hover = Hover.GetValue( player ) as GameObject; var chest = hover ? hover.GetComponentInParent<Container>() : null; if( Data( chest ) == null ) return; Request( chest, player );
        }
        internal static void Request( Container chest, Player player )
        {
            var actor = player.GetPlayerID();
            // Placer checks come first, so non-placers get a message before any access query runs.
            if( Creator( chest ) == 0 ) { player.Message( MessageHud.MessageType.Center, "This chest has no recorded placer; it cannot be locked." ); return; }
            if( Creator( chest ) != actor ) { player.Message( MessageHud.MessageType.Center, "Only the chest's placer can change its lock." ); return; }
            // A denied access check returns without a message of its own.
            if( !LocalWardAccess( chest ) || !BaseAccess( chest, actor ) ) return; // chest/base permission, including WIL local-ward cache
            if( chest.IsInUse() ) { player.Message( MessageHud.MessageType.Center, "Close the chest before changing its lock." ); return; }
            // Only starting a new lock is blocked when locks are disabled or unavailable; an
            // already locked chest can still be cycled onward.
            var expected = Mode( chest ); if( expected == LockMode.Unlocked && ( !EnableNewLocks.Value || !VPlusLocks.Compatible ) ) { player.Message( MessageHud.MessageType.Center, "New locks unavailable: integration is disabled or unsupported." ); return; }
            // The expected mode travels with the request so CanChange on the owning side can
            // compare it with the current mode. For example, seeing Unlocked under SoftFirst sends
            // expected Unlocked and desired soft.
            chest.GetComponent<ZNetView>().InvokeRPC( Rpc, actor, (int) expected, (int) Next( chest ) );
        }
    }

    /// <summary>
    /// Every Container gets this postfix once the plugin is ready; Register itself skips
    /// non-chests.
    /// </summary>
    [HarmonyPatch( typeof(Container), "Awake" )]
    static class LockAwakePatch { static void Postfix( Container __instance ) { if( Plugin.Ready ) ChestLocks.Register( __instance ); } }

    /// <summary>
    /// The postfix can only turn an allowed result into a denial, never the reverse; __0 is
    /// CheckAccess's player id.
    /// </summary>
    [HarmonyPatch( typeof(Container), "CheckAccess" )]
    static class LockAccessPatch { static void Postfix( Container __instance, long __0, ref bool __result ) => __result = __result && ChestLocks.AllowsManual( __instance, __0 ); }

    /// <summary>
    /// While the lock shortcut is held on a managed chest, Interact reports false and the vanilla
    /// body is skipped, so pressing the shortcut does not also open the chest.
    /// </summary>
    [HarmonyPatch( typeof(Container), "Interact" )]
    static class LockInteractPatch { [HarmonyPriority( Priority.First )] static bool Prefix( Container __instance, ref bool __result ) { if( ChestLocks.Data( __instance ) == null || !ChestLocks.Shortcut.Value.IsPressed() ) return true; __result = false; return false; } }

    /// <summary>
    /// The lock label is shown on every managed chest. The cycle hint, naming the mode the next
    /// press would set, is shown only to the placer with local ward access.
    /// </summary>
    [HarmonyPatch( typeof(Container), "GetHoverText" )]
    static class LockHoverPatch
    {
        static void Postfix( Container __instance, ref string __result )
        {
            if( ChestLocks.Data( __instance ) == null ) return;
            __result += "\n<color=orange>" + LockPolicy.Label(ChestLocks.Mode(__instance)) + "</color>";
            var player = Player.m_localPlayer;
            if( player && ChestLocks.Creator( __instance ) == player.GetPlayerID() && ChestLocks.LocalWardAccess( __instance ) )
                __result += "\n[<color=yellow>" + ShortcutLabel.Format( ChestLocks.Shortcut.Value ) + "</color>] " + LockPolicy.Action( ChestLocks.Next( __instance ) );
        }
    }

    [HarmonyPatch] static class LockResponsePatch // client rpc response is otherwise not server de-authorised for spatial manual access
    {
        /// <summary>
        /// Targets the three responses that grant opening, stacking and taking all.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods() { foreach( var name in new[]{ "RPC_OpenResponse", "RPC_StackResponse", "RPC_TakeAllResponse" } ) yield return AccessTools.Method( typeof(Container), name ); }
        /// <summary>
        /// __1 is each response's granted flag. Clearing it before the vanilla body runs turns a
        /// grant into a denial when the local player fails the lock check, and never turns a denial
        /// into a grant.
        /// </summary>
        [HarmonyPriority( Priority.First )]
        static void Prefix( Container __instance, ref bool __1 ) { if( __1 && Player.m_localPlayer && !ChestLocks.AllowsManual( __instance, Player.m_localPlayer.GetPlayerID() ) ) __1 = false; }
    }
}
