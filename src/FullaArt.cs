/*
 * Builds the ward's visible model under a given root by unpacking a base64, gzip-compressed binary
 * blob into one mesh with twelve submeshes, each with its own RGB texture and material. The header
 * must read 12 groups at resolution 128. Each group then supplies a vertex count, an index count,
 * roughness and metalness, interleaved position/normal/UV floats, 16-bit local indices and raw
 * pixel bytes. Build returns every mesh, texture and material it created so the caller can own and
 * later destroy them; on any failure it destroys them itself and rethrows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using UnityEngine.Rendering;
namespace Cofferforge
{
    internal static partial class FullaArt
    {
        /// <summary>
        /// Local-space centre and size of the coffer and the statue. Registration reuses them for
        /// the interaction boxes and the banter distance, so the model, colliders and distance
        /// checks stay aligned when these change.
        /// </summary>
        internal static readonly Vector3 CofferCenter = new Vector3(0f, .655f, .518f), CofferSize = new Vector3(1.1f, .4f, .74f);
        internal static readonly Vector3 StatueCenter = new Vector3(0f, 1.06f, -.08f), StatueSize = new Vector3(.76f, 2.1f, .61f);
        /// <summary>
        /// Root must be non-null. The model hangs off a new child named FullasWardArt on root's
        /// layer. The returned objects become the caller's to destroy; the child stays parented to
        /// root.
        /// </summary>
        internal static UnityEngine.Object[] Build(GameObject root)
        {
            if (!root) throw new ArgumentNullException("root");
            var owned = new List<UnityEngine.Object>();
            GameObject part = new GameObject("FullasWardArt") { layer = root.layer };
            part.transform.SetParent(root.transform, false);
            try
            {
                // Takes the first shader found in this order. If none is found, all data is still
                // read, but no textures or materials are made and the renderer stays disabled.
                Shader shader = Shader.Find("Standard") ?? Shader.Find("Custom/Piece") ?? Shader.Find("Legacy Shaders/Diffuse") ?? Shader.Find("Unlit/Texture");
                MeshFilter mf = part.AddComponent<MeshFilter>(); MeshRenderer mr = part.AddComponent<MeshRenderer>();
                Mesh mesh = new Mesh { name = "Fulla ward / hewn oak", hideFlags = HideFlags.DontSave }; owned.Add(mesh);
                var vs = new List<Vector3>(); var ns = new List<Vector3>(); var ts = new List<Vector2>();
                Material[] ms; int[][] tris;
                using (var raw = new MemoryStream(Convert.FromBase64String(Encoded)))
                using (var gz = new GZipStream(raw, CompressionMode.Decompress))
                using (var r = new BinaryReader(gz))
                {
                    // Any other group count or resolution means the blob does not match this
                    // reader, so the build fails before allocating anything.
                    int groups = r.ReadInt32(), resolution = r.ReadInt32(); if (groups != 12 || resolution != 128) throw new InvalidDataException("Unexpected Fulla ward mesh header");
                    ms = new Material[groups]; tris = new int[groups][];
                    for (int g = 0; g < groups; g++)
                    {
                        int n = r.ReadInt32(), ti = r.ReadInt32(); float rough = r.ReadSingle(), metal = r.ReadSingle();
                        // Each group may hold up to 65000 vertices, so its 16-bit local indices
                        // fit, and up to 150000 indices that form whole triangles only.
                        if (n <= 0 || n > 65000 || ti <= 0 || ti > 150000 || ti % 3 != 0) throw new InvalidDataException("Unexpected Fulla ward submesh count");
                        int start = vs.Count;
                        for (int i = 0; i < n; i++) { vs.Add(new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle())); ns.Add(new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle())); ts.Add(new Vector2(r.ReadSingle(), r.ReadSingle())); }
                        // Stored indices are relative to their group and are offset by the
                        // vertices already added: if group 0 has 100 vertices, group 1's stored
                        // index 0 becomes 100.
                        tris[g] = new int[ti]; for (int i = 0; i < ti; i++) tris[g][i] = start + r.ReadUInt16();
                        // Groups 9 to 11 use 512-pixel textures and the rest use the header's 128.
                        // That is 786432 or 49152 bytes, and a short read means the data is
                        // truncated.
                        int side = g >= 9 ? 512 : resolution; byte[] rgb = r.ReadBytes(side * side * 3); if (rgb.Length != side * side * 3) throw new EndOfStreamException();
                        // The skip happens only after the group's bytes are consumed, so later
                        // groups still read from the right offset; the group's material slot stays
                        // null.
                        if (!shader) continue;
                        var tx = new Texture2D(side, side, TextureFormat.RGB24, true, false) { name = "Fulla ward finish / " + g, hideFlags = HideFlags.DontSave, filterMode = FilterMode.Trilinear, wrapMode = TextureWrapMode.Repeat, anisoLevel = 4 };
                        // Apply(true, true) builds the mipmap chain needed for trilinear filtering
                        // and drops the CPU-side copy, so the pixels cannot be read back
                        // afterwards.
                        owned.Add(tx); tx.SetPixelData(rgb, 0); tx.Apply(true, true);
                        var mat = new Material(shader) { name = tx.name, hideFlags = HideFlags.DontSave }; owned.Add(mat);
                        if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", tx);
                        if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
                        if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", metal);
                        if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 1f - rough);
                        if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 1f - rough);
                        ms[g] = mat;
                    }
                }
                // The merged vertices can pass the 16-bit index limit even though each group fits,
                // so the index format widens to 32-bit when needed.
                if (vs.Count > 65535) mesh.indexFormat = IndexFormat.UInt32;
                mesh.SetVertices(vs); mesh.SetNormals(ns); mesh.SetUVs(0, ts); mesh.subMeshCount = tris.Length;
                // Bounds calculation is off per submesh; the bounds are computed once afterwards.
                for (int i = 0; i < tris.Length; i++) mesh.SetTriangles(tris[i], i, false);
                mesh.RecalculateBounds();
                mf.sharedMesh = mesh; mr.sharedMaterials = ms; mr.enabled = shader != null;
                return owned.ToArray();
            }
            catch
            {
                // Destroys everything created so far, plus the child, then rethrows so the
                // caller's handler sees the original error.
                foreach (var o in owned) { if (o) { UnityEngine.Object.Destroy(o); } }
                UnityEngine.Object.Destroy(part); throw;
            }
        }
    }
}
