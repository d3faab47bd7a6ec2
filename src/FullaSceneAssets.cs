/*
 * Owns what one prefab's registration creates. Own records Unity objects, AddHammer adds Prefab to
 * each hammer's build table, and LoadIcon turns an embedded PNG into an owned texture and sprite.
 * OnDestroy undoes all of it: it takes Prefab out of every recorded table, clears
 * FullaRegistration.Current if it points here, and destroys Holder and the owned objects.
 * AddHammer does nothing until Prefab is set.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Cofferforge;

internal sealed class FullaSceneAssets : MonoBehaviour
{
    internal GameObject Prefab;
    internal GameObject Holder;
    private readonly HashSet<UnityEngine.Object> owned = new();
    private readonly HashSet<PieceTable> tables = new();

    internal void Own(UnityEngine.Object o)
    {
        if (o) owned.Add(o);
    }
    internal void AddHammer(GameObject hammer)
    {
        if (!hammer || !Prefab) return;
        var tool = hammer.GetComponent<ItemDrop>();
        var table = tool?.m_itemData.m_shared.m_buildPieces;
        // A table is edited only the first time it is seen; one that already holds Prefab is still
        // recorded, so OnDestroy removes Prefab from it too.
        if (table && tables.Add(table) && !table.m_pieces.Contains(Prefab)) table.m_pieces.Add(Prefab);
    }
    internal Sprite LoadIcon()
    {
        using (var stream = typeof(FullaRegistration).Assembly.GetManifestResourceStream("Cofferforge.FullaIcon.png"))
        {
            if (stream == null) return null;
            var bytes = new byte[stream.Length];
            int r = 0;
            // Read may return fewer bytes than asked, so reading loops; an early end returns null.
            while (r < bytes.Length)
            {
                int read = stream.Read(bytes, r, bytes.Length - r);
                if (read == 0) return null;
                r += read;
            }
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            Own(texture);
            // ImageConversion is found by reflection, first in Texture2D's assembly and then by
            // name; a missing method or a failed load returns null.
            var loader = AccessTools.Method(typeof(Texture2D).Assembly.GetType("UnityEngine.ImageConversion") ??
                AccessTools.TypeByName("UnityEngine.ImageConversion"), "LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
            if (loader == null || !(bool)loader.Invoke(null, new object[] { texture, bytes, true })) return null;
            var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f));
            Own(sprite);
            return sprite;
        }
    }
    private void OnDestroy()
    {
        foreach (var table in tables)
            if (table) table.m_pieces.RemoveAll(x => ReferenceEquals(x, Prefab));
        if (ReferenceEquals(FullaRegistration.Current, this)) FullaRegistration.Current = null;
        if (Holder) UnityEngine.Object.Destroy(Holder);
        foreach (var item in owned) if (item) UnityEngine.Object.Destroy(item);
    }
}
