/*
 * Builds the ward's visible model at runtime from the embedded base64, gzip-compressed binary
 * stream Encoded. The stream holds a header and then nine sections, and each section carries
 * vertices, 16-bit indices, roughness and metallic values, and a 128×128 RGB texture. Build merges
 * all sections into one mesh with one submesh and one material per section, then attaches the mesh
 * to a new child of the given root. Every mesh, texture and material it creates is returned to the
 * caller to own. On failure they and the child are destroyed and the exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cofferforge.V0_2_2;

internal static partial class FullaArt
{
    /// <summary>
    /// Local-space box of the coffer part; the registration code uses it for a collider and for
    /// distance checks to the coffer.
    /// </summary>
    internal static readonly Vector3 CofferCenter = new(0f, .655f, .518f);
    internal static readonly Vector3 CofferSize = new(1.1f, .4f, .74f);
    /// <summary>
    /// Local-space box around the statue part, used for a third collider.
    /// </summary>
    internal static readonly Vector3 StatueCenter = new(0f, 1.06f, -.08f);
    internal static readonly Vector3 StatueSize = new(.76f, 2.1f, .61f);

    internal static UnityEngine.Object[] Build(GameObject root)
    {
        // Unity's bool conversion also rejects a destroyed root, not only null.
        if (!root) throw new ArgumentNullException(nameof(root));
        // Collects each created asset so the catch block can destroy it and the success path can
        // hand it to the caller.
        var owned = new List<UnityEngine.Object>();
        var art = new GameObject("FullasWardArt");
        art.layer = root.layer;
        art.transform.SetParent(root.transform, false);
        try
        {
            // If no shader in this list is found, the mesh is still built, but textures and
            // materials are skipped and the renderer is disabled at the end.
            var shader = Shader.Find("Standard") ?? Shader.Find("Custom/Piece") ??
                         Shader.Find("Legacy Shaders/Diffuse") ?? Shader.Find("Unlit/Texture");
            var filter = art.AddComponent<MeshFilter>();
            var renderer = art.AddComponent<MeshRenderer>();
            var mesh = new Mesh { name = "Fulla ward / hewn oak", hideFlags = HideFlags.DontSave };
            owned.Add(mesh);
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            Material[] materials;
            int[][] submeshes;
            using (var memory = new MemoryStream(Convert.FromBase64String(Encoded)))
            using (var gzip = new GZipStream(memory, CompressionMode.Decompress))
            using (var reader = new BinaryReader(gzip))
            {
                // The section count and texture edge length must match the only layout this reader
                // understands.
                int count = reader.ReadInt32(), size = reader.ReadInt32();
                if (count != 9 || size != 128) throw new InvalidDataException("Unexpected Fulla ward mesh header");
                materials = new Material[count];
                submeshes = new int[count][];
                for (int i = 0; i < count; i++)
                {
                    int vertexCount = reader.ReadInt32(), indexCount = reader.ReadInt32();
                    float roughness = reader.ReadSingle(), gold = reader.ReadSingle();
                    // Checks each section before reading it: indices must form whole triangles,
                    // and both counts must stay under fixed caps.
                    if (vertexCount <= 0 || vertexCount > 65000 || indexCount <= 0 ||
                        indexCount > 150000 || indexCount % 3 != 0)
                        throw new InvalidDataException("Unexpected Fulla ward submesh count");
                    // Indices are local to their own section, so they are shifted by the running
                    // vertex total; if the first section has 400 vertices, local index 5 of the
                    // second becomes 405.
                    int firstVertex = vertices.Count;
                    for (int v = 0; v < vertexCount; v++)
                    {
                        vertices.Add(new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));
                        normals.Add(new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));
                        uvs.Add(new Vector2(reader.ReadSingle(), reader.ReadSingle()));
                    }
                    submeshes[i] = new int[indexCount];
                    for (int index = 0; index < indexCount; index++)
                        submeshes[i][index] = firstVertex + reader.ReadUInt16();
                    // ReadBytes returns a short array at end of stream instead of throwing, so the
                    // length check turns a truncated texture into an error.
                    byte[] pixels = reader.ReadBytes(size * size * 3);
                    if (pixels.Length != size * size * 3) throw new EndOfStreamException();
                    // The pixel bytes are consumed before this skip so the next section stays
                    // aligned; materials[i] stays null.
                    if (!shader) continue;
                    var texture = new Texture2D(size, size, TextureFormat.RGB24, true, false)
                    {
                        name = "Fulla ward finish / " + i, hideFlags = HideFlags.DontSave,
                        filterMode = FilterMode.Trilinear, wrapMode = TextureWrapMode.Repeat,
                        anisoLevel = 4
                    };
                    owned.Add(texture);
                    texture.SetPixelData(pixels, 0);
                    // Builds mipmaps and drops the CPU-side pixel copy, making the texture
                    // non-readable.
                    texture.Apply(true, true);
                    var material = new Material(shader)
                    {
                        name = texture.name, hideFlags = HideFlags.DontSave
                    };
                    owned.Add(material);
                    // Properties are set only where the found shader has them; smoothness is one
                    // minus roughness, so roughness 0.3 gives 0.7.
                    if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
                    if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
                    if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", gold);
                    if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 1f - roughness);
                    if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 1f - roughness);
                    materials[i] = material;
                }
            }
            // Each section is capped at 65000 vertices, but the merged total can exceed what
            // 16-bit indices address.
            if (vertices.Count > ushort.MaxValue) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.subMeshCount = submeshes.Length;
            for (int i = 0; i < submeshes.Length; i++) mesh.SetTriangles(submeshes[i], i, false);
            mesh.RecalculateBounds();
            filter.sharedMesh = mesh;
            renderer.sharedMaterials = materials;
            renderer.enabled = shader != null;
            return owned.ToArray();
        }
        catch
        {
            // Also destroys assets created before the failure, so a failed build leaves nothing on
            // the root.
            foreach (var item in owned) if (item) UnityEngine.Object.Destroy(item);
            UnityEngine.Object.Destroy(art);
            throw;
        }
    }
}
