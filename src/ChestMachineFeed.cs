/*
 * Stores a per-chest machine feed mode beside the lock data and lets the chest's placer cycle it.
 * A shortcut press runs UpdateInput, which checks the placer, in-use state and access locally and
 * then calls Send. Send transmits the mode it sees and its successor. Receive, on the chest's
 * owner, repeats the checks, verifies the sender and writes the new mode only if
 * MachineFeedPolicy.CanChange accepts it. Registration, hover text and input all stay off while
 * VPlusLocks.RoutingAvailable is false.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Cofferforge
{
    static class ChestMachineFeed
    {
        const string Key = "Cofferforge.machineFeedPolicy.v1", Rpc = "Cofferforge.SetMachineFeedPolicy.v1";
        static readonly AccessTools.FieldRef<Player,GameObject> Hover = AccessTools.FieldRefAccess<Player,GameObject>("m_hovering");
        internal static ConfigEntry<KeyboardShortcut> Shortcut;
        internal static void Configure( ConfigFile config ) => Shortcut = config.Bind( "Machine Chest Feed", "ToggleShortcut", new KeyboardShortcut( KeyCode.K, KeyCode.LeftAlt ), "While aiming at your closed chest, cycle machine feed between Auto, Linked only and Off. This never changes deposits, crafting, sorting or manual access." );
        /// <summary>
        /// With no managed data or no stored value, 0 is decoded, so a chest never set reads as
        /// whatever MachineFeedPolicy maps 0 to.
        /// </summary>
        internal static MachineFeedMode Mode( Container chest ) => MachineFeedPolicy.Decode( ChestLocks.Data(chest)?.GetInt( Key, 0 ) ?? 0 );
        internal static bool Allows( Container chest, bool explicitLink ) => MachineFeedPolicy.Allows( Mode( chest ), explicitLink );
        static string Label( MachineFeedMode mode ) => mode == MachineFeedMode.LinkedOnly ? "Linked only" : mode == MachineFeedMode.Auto ? "Auto" : "Off";
        static void Say( Player player, string text ) => player.Message( MessageHud.MessageType.Center, text );
        /// <summary>
        /// Registration depends on RoutingAvailable at the moment each chest wakes.
        /// </summary>
        [HarmonyPatch( typeof(Container), "Awake" )] static class RegisterChestFeed { static void Postfix( Container __instance ) { if( Plugin.Ready && VPlusLocks.RoutingAvailable && ChestLocks.Data( __instance ) != null ) __instance.GetComponent<ZNetView>().Register<long,int,int>( Rpc, ( sender, actor, expected, desired ) => Receive( __instance, sender, actor, expected, desired ) ); } }
        [HarmonyPatch( typeof(Container), "GetHoverText" )] static class ShowChestFeed {
            static void Postfix( Container __instance, ref string __result ) {
                // An empty hover string is left alone, so nothing is added where vanilla shows no
                // text.
                if( !Plugin.Ready || !VPlusLocks.RoutingAvailable || ChestLocks.Data( __instance ) == null || string.IsNullOrEmpty( __result ) ) return;
                var player = Player.m_localPlayer; var mode = Mode( __instance );
                // canChange repeats the local gate of UpdateInput except for the in-use check.
                bool canChange = player && ChestLocks.Creator( __instance ) == player.GetPlayerID() && ChestLocks.LocalWardAccess( __instance ) && ChestLocks.BaseAccess( __instance, player.GetPlayerID() );
                // When a player cannot change the setting, nothing is shown for Auto; when they
                // can, the current mode and the hint for the next mode are always shown.
                if( !canChange && mode == MachineFeedMode.Auto ) return; // preserve vanilla hover when no customised feed exists
                __result += "\nMachine feed: " + Label( mode );
                if( canChange ) __result += " [<color=yellow>" + ShortcutLabel.Format( Shortcut.Value ) + "</color>] " + Label( MachineFeedPolicy.Next( mode ) );
            } }
        /// <summary>
        /// Checks run in this order: routing, input, fresh key press, hovered chest, placer id (0
        /// is rejected), closed chest, then chest and local ward access. The last two fail
        /// silently.
        /// </summary>
        internal static void UpdateInput() { var player = Player.m_localPlayer; if( !VPlusLocks.RoutingAvailable || !ChestLocks.AcceptsInput( player ) || !Shortcut.Value.IsDown() ) return; var hover = Hover.Invoke( player ); var chest = hover ? hover.GetComponentInParent<Container>() : null; if( ChestLocks.Data( chest ) == null ) return; var actor = player.GetPlayerID(); if( actor == 0 || ChestLocks.Creator( chest ) != actor ) { Say( player, "Only the chest's builder can change its machine feed setting." ); return; } if( chest.IsInUse() ) { Say( player, "Close the chest before changing machine feed." ); return; } if( !ChestLocks.BaseAccess( chest, actor ) || !ChestLocks.LocalWardAccess( chest ) ) return; Send( chest, actor ); }
        internal static void Send( Container chest, long actor ) { var old = Mode( chest ); chest.GetComponent<ZNetView>().InvokeRPC( Rpc, actor, (int) old, (int) MachineFeedPolicy.Next( old ) ); }
        internal static bool Receive( Container chest, long sender, long actor, int expected, int desired ) {
            // Beyond the owner and in-use checks, the chest data must be persistent and the actor
            // must be the placer. CanChange then compares the current mode with the sender's
            // expected and desired values.
            var data = ChestLocks.Data( chest ); if( !VPlusLocks.RoutingAvailable || data == null || !data.Persistent || !chest.GetComponent<ZNetView>().IsOwner() || actor == 0 || ChestLocks.Creator( chest ) != actor || chest.IsInUse() || !MachineFeedPolicy.CanChange( Mode( chest ), expected, desired ) ) return false;
            // The sender must resolve to a living, non-teleporting player with that id, within 5
            // units, who passes both chest and ward access.
            var player = ChestLocks.ResolveSender( sender, actor ); if( !player || player.IsDead() || player.IsTeleporting() || Vector3.Distance( player.transform.position, chest.transform.position ) > 5 || !ChestLocks.BaseAccess( chest, actor ) || !ChestLocks.WardAccess( chest, actor ) ) return false;
            // Only the feed key is written; lock state and OwnerKey are left as they were.
            data.Set( Key, desired ); return true;
        }
    }
}
