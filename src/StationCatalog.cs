using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cofferforge
{
    internal enum StationDirection
    {
        None,
        Feed,
        Output
    }

    /// <summary>
    /// Stored as an int per direction on the station's data; StationRoutes.Mode reads it back.
    /// </summary>
    internal enum StationRouteMode
    {
        Defaults = 0,
        Off = 1,
        Linked = 2
    }

    /// <summary>
    /// The directions one kind of station can be routed in.
    /// </summary>
    internal sealed class RouteSpec
    {
        internal readonly bool Feed, Output;

        internal RouteSpec(bool feed, bool output)
        {
            Feed = feed;
            Output = output;
        }

        internal bool Supports(StationDirection d)
        {
            return d == StationDirection.Feed ? Feed : d == StationDirection.Output && Output;
        }
    }

    /// <summary>
    /// The stations that routing supports: the smelter takes a feed and an output chest, a shield
    /// generator only a feed chest.
    /// </summary>
    internal static class StationCatalog
    {
        private static readonly RouteSpec SmelterRoutes = new RouteSpec(true, true), ShieldRoutes = new RouteSpec(true, false);

        /// <summary>
        /// Station types besides Smelter whose hover text and registration are patched.
        /// </summary>
        internal static readonly IEnumerable<Type> InteractionTypes = new[] { typeof(ShieldGenerator) };

        /// <summary>
        /// The supported station on or above the hovered object, so a smelter's Switch counts as
        /// its smelter; null for anything else.
        /// </summary>
        internal static Component Target(GameObject hovered)
        {
            if (!hovered) return null;
            Component smelter = hovered.GetComponentInParent<Smelter>();
            if (Find(smelter) != null) return smelter;
            Component shield = hovered.GetComponentInParent<ShieldGenerator>();
            return Find(shield) != null ? shield : null;
        }

        internal static RouteSpec Find(Component station)
        {
            if (!station) return null;
            if (station is ShieldGenerator) return ShieldRoutes;
            if (!(station is Smelter)) return null;
            // Instances carry Unity's "(Clone)" suffix; other Smelter-driven machines are not routed.
            string name = station.gameObject.name;
            if (name.EndsWith("(Clone)", StringComparison.Ordinal)) name = name.Substring(0, name.Length - 7);
            return name == StationRoutes.SmelterPrefab ? SmelterRoutes : null;
        }
    }
}
