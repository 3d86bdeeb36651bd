/*
 * Repaints the local player's held fishing rod so each fitted part shows its tier, and writes rod
 * geometry to JSON for an external painter. An equip postfix or RefreshHand reaches Hand, which
 * reads the right-hand model through reflection and passes it to Paint. Paint loads the embedded
 * triangle maps once through Map. Split then gives each mesh six submeshes, and Materials builds
 * one material per submesh through Metal or Dirty. Split meshes and made materials are cached and
 * mapped back to the game's own mesh and material, so repainting always starts from the originals.
 * Export and Snapshot read those same back-maps, so they write unpainted geometry and textures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace Tidekeeper
{
    // The rod in your hand, carrying what was fitted to it. The rod's one mesh is
    // split into its parts by a triangle map shipped in the mod, and each part
    // gets a material tinted for the tier fitted there.
    [HarmonyPatch]
    internal static class RodLook
    {
        internal const float PostTop = 1.9f;
        /// <summary>
        /// Submesh count per split mesh: the map's pieces 0 to 4, plus 5 for the shaft, which
        /// PieceOf derives from grip triangles outside the handle.
        /// </summary>
        private const int Pieces = 6;
        /// <summary>
        /// Dirty reads these four values. Each worn-texture pixel gets shade = clamp(1 - 0.9 * (0.8
        /// - red), 0.55, 1.08), and the browning weight is (1 - shade) * 0.35. Dirty also
        /// multiplies the tier's gloss and metallic by 0.8.
        /// </summary>
        private const float DirtStrength = 0.9f;
        private const float DirtClean = 0.8f;
        private const float DirtBrown = 0.35f;
        private const float DirtDull = 0.8f;

        /// <summary>
        /// Pos gives (0.22, 0.2, 0), and Rot gives a 3 degree lean about z with no tilt or spin.
        /// </summary>
        internal static readonly Mark Seat = new Mark(0.22f, 0.2f, 0f, 3f, 0f, 0f);

        /// <summary>
        /// Keyed by the source mesh's instance ID, with "d" appended for the dirty-shaft variant,
        /// so one mesh can have a plain split and a dirty split at the same time.
        /// </summary>
        private static readonly Dictionary<string, Mesh> SplitOf = new Dictionary<string, Mesh>();
        /// <summary>
        /// Maps each split mesh back to its source mesh. Split, Paint and ExportTo use it so a
        /// model that is already painted is treated as its original.
        /// </summary>
        private static readonly Dictionary<Mesh, Mesh> OriginalMesh = new Dictionary<Mesh, Mesh>();
        /// <summary>
        /// Made materials, keyed by source material ID, tier and the Look name or "_dirty". Two
        /// pieces with the same tier and no special look share one entry.
        /// </summary>
        private static readonly Dictionary<string, Material> Mats = new Dictionary<string, Material>();
        /// <summary>
        /// Maps each made material back to its source, so a second paint tints the game's material
        /// rather than an already tinted copy.
        /// </summary>
        private static readonly Dictionary<Material, Material> OriginalOf = new Dictionary<Material, Material>();
        /// <summary>
        /// Keys of messages already logged, so each warning appears once per mesh name or shader.
        /// </summary>
        private static readonly HashSet<string> Told = new HashSet<string>();

        /// <summary>
        /// Default looks per metal index, where slot k is MetalIndex's result. LookOf reads all
        /// five arrays at the same index, and LookOf's special cases can override them.
        /// </summary>
        private static readonly float[] Tint = new float[] { 0.38f, 0.42f, 0.45f, 0.5f, 0.5f };
        private static readonly float[] Floor = new float[] { 0.1f, 0.1f, 0.1f, 0.1f, 0.1f };
        private static readonly float[] Span = new float[] { 1.5f, 1.5f, 1.5f, 1.5f, 1.5f };
        private static readonly float[] Gloss = new float[] { 0.12f, 0.25f, 0.5f, 0.45f, 0.6f };
        private static readonly float[] Shine = new float[] { 0.05f, 0.25f, 0.45f, 0.5f, 0.55f };
        private static readonly Color DirtColor = new Color(0.22f, 0.17f, 0.11f);

        /// <summary>
        /// Reflection on the private right-hand instance field. Hand and Snapshot check for null
        /// before reading it.
        /// </summary>
        private static readonly FieldInfo FRightInstance = AccessTools.Field(typeof(VisEquipment), "m_rightItemInstance");

        /// <summary>
        /// One byte per triangle, each 0 to 4, in the mesh's triangle order. Null until Map
        /// succeeds.
        /// </summary>
        private static byte[] _parts;
        /// <summary>
        /// Same length as _parts. True where a grip triangle belongs to the handle; false marks the
        /// shaft.
        /// </summary>
        private static bool[] _handle;
        private static Texture2D _worn;
        /// <summary>
        /// Set on the first Map call, so a missing map is looked for only once and later calls just
        /// report the stored outcome.
        /// </summary>
        private static bool _tried;
        private static bool _exported;

        // Reads the triangle-to-part map (and the optional handle map and worn texture) once.
        private static bool Map()
        {
            // Later calls skip the work and report whether the first load produced a map.
            if (_tried)
            {
                return _parts != null;
            }
            _tried = true;

            // One character per triangle, each a digit naming that triangle's piece.
            string map = Text("rod_parts.txt");
            if (map == null)
            {
                Plugin.Detail("[rodlook] no rod parts map in the mod: the rod keeps the game's colours");
                return false;
            }

            _parts = new byte[map.Length];
            int[] counts = new int[5];
            for (int i = 0; i < map.Length; i++)
            {
                // Any character other than '0' to '4', including a line break inside the text,
                // becomes piece 0 but still takes a triangle slot.
                int piece = map[i] - '0';
                if (piece < 0 || piece > 4)
                {
                    piece = 0;
                }
                _parts[i] = (byte)piece;
                counts[piece]++;
            }

            string handle = Text("rod_handle.txt");
            _handle = new bool[_parts.Length];
            // The handle map is used only if its length matches. Without it every triangle counts
            // as handle, so the shaft piece stays empty and the rod is never split for dirt.
            bool hasHandle = handle != null && handle.Length == _parts.Length;
            int handleCount = 0;
            for (int i = 0; i < _parts.Length; i++)
            {
                _handle[i] = !hasHandle || handle[i] == '1';
                if (_parts[i] == 3 && _handle[i])
                {
                    handleCount++;
                }
            }

            // The worn texture only makes sense with a shaft to wrap it on, so it is loaded only
            // when the handle map is valid.
            _worn = hasHandle ? Png("rod_worn.png") : null;

            Plugin.Detail("[rodlook] rod parts map: " + _parts.Length + " triangles; line " + counts[1]
                + ", reel " + counts[2] + ", grip " + counts[3] + " (handle " + handleCount + "), hook " + counts[4]
                + "; dirty shaft " + (_worn != null));
            return true;
        }

        private static string Text(string name)
        {
            // Resources are looked up under the "Tidekeeper." prefix. A missing one returns null;
            // the text is trimmed at both ends only.
            using (Stream stream = typeof(RodLook).Assembly.GetManifestResourceStream("Tidekeeper." + name))
            {
                return stream == null ? null : new StreamReader(stream).ReadToEnd().Trim();
            }
        }

        private static Texture2D Png(string name)
        {
            using (Stream stream = typeof(RodLook).Assembly.GetManifestResourceStream("Tidekeeper." + name))
            {
                if (stream == null)
                {
                    return null;
                }
                // Stream.Read may return fewer bytes than asked, so it loops until the buffer is
                // full or the stream ends.
                byte[] data = new byte[stream.Length];
                int read = 0;
                while (read < data.Length)
                {
                    int got = stream.Read(data, read, data.Length - read);
                    if (got <= 0)
                    {
                        break;
                    }
                    read += got;
                }
                // The 2x2 size is a placeholder; LoadImage replaces it with the PNG's real size.
                // On failure the texture is destroyed and null is returned.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(texture, data))
                {
                    UnityEngine.Object.Destroy(texture);
                    return null;
                }
                texture.hideFlags = HideFlags.HideAndDontSave;
                return texture;
            }
        }

        private static int GripIndex
        {
            // Returns -1 when the slot list has no Grip, and callers then treat the grip tier as
            // 0.
            get { return Array.IndexOf(Parts.Slots, Parts.Slot.Grip); }
        }

        internal static int MetalIndex(int tier)
        {
            // Turns a tier into an index for the look arrays and Parts.MetalColor. A tier equal to
            // Parts.FirstTier gives 0, and lower or higher tiers are clamped to the ends.
            return Mathf.Clamp(tier - Parts.FirstTier, 0, Parts.MetalColor.Length - 1);
        }

        // The piece a triangle belongs to; grip triangles outside the handle are the shaft (5).
        private static int PieceOf(int triangle)
        {
            // For example, a triangle mapped to '3' whose handle flag is '0' returns 5 (shaft);
            // every other piece is returned as mapped.
            int piece = _parts[triangle];
            if (piece != 3 || _handle[triangle])
            {
                return piece;
            }
            return 5;
        }

        internal static void Paint(GameObject model, ItemDrop.ItemData rod)
        {
            // Map runs here before Split, Dirty and PieceOf, all of which read _parts.
            if (model == null || rod == null || !Parts.Takes(rod) || !Map())
            {
                return;
            }

            // tiers[i] is the tier fitted in Parts.Slots[i], with 0 meaning nothing is fitted.
            // Materials paints slots 0 to 3 onto pieces 1 to 4, so the slot order fixes which
            // piece each slot colours.
            int[] tiers = new int[Parts.Slots.Length];
            for (int i = 0; i < tiers.Length; i++)
            {
                tiers[i] = Parts.TierOn(rod, Parts.Slots[i]);
            }
            int gripTier = GripIndex >= 0 ? tiers[GripIndex] : 0;
            // The dirty shaft is used only for a fitted grip whose metal index is 0 or 1, and only
            // when the worn texture loaded.
            bool dirty = gripTier > 0 && MetalIndex(gripTier) <= 1 && _worn != null;

            foreach (MeshFilter filter in model.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh split = Split(filter.sharedMesh, filter.name, dirty);
                if (split == null)
                {
                    continue;
                }
                Renderer renderer = filter.GetComponent<Renderer>();
                if (renderer == null)
                {
                    continue;
                }
                Material source = renderer.sharedMaterials.Length > 0 ? renderer.sharedMaterials[0] : null;
                // If this renderer already carries a made material, its source is used instead, so
                // tints never stack on repaint.
                if (source != null && OriginalOf.ContainsKey(source))
                {
                    source = OriginalOf[source];
                }
                if (source == null)
                {
                    continue;
                }
                // The six-submesh mesh and the six materials are assigned together so their counts
                // match. OriginalMesh[split] gives Dirty the source mesh whose UVs it samples.
                filter.sharedMesh = split;
                renderer.sharedMaterials = Materials(source, tiers, dirty ? OriginalMesh[split] : null);
            }

            // Skinned renderers hold their mesh directly rather than through a MeshFilter, but are
            // otherwise handled the same way.
            foreach (SkinnedMeshRenderer skinned in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Mesh split = Split(skinned.sharedMesh, skinned.name, dirty);
                if (split == null)
                {
                    continue;
                }
                Material source = skinned.sharedMaterials.Length > 0 ? skinned.sharedMaterials[0] : null;
                if (source != null && OriginalOf.ContainsKey(source))
                {
                    source = OriginalOf[source];
                }
                if (source == null)
                {
                    continue;
                }
                skinned.sharedMesh = split;
                skinned.sharedMaterials = Materials(source, tiers, dirty ? OriginalMesh[split] : null);
            }
        }

        // A copy of the mesh with one submesh per piece; with dirty, the shaft's
        // triangles get their own vertices wrapped round the shaft's long axis.
        private static Mesh Split(Mesh mesh, string where, bool dirty)
        {
            if (mesh == null)
            {
                return null;
            }
            Mesh original;
            // If an already split mesh is passed in, work from its source, so the cache key and
            // the triangle order refer to the game's mesh.
            if (OriginalMesh.TryGetValue(mesh, out original))
            {
                mesh = original;
            }

            string key = mesh.GetInstanceID() + (dirty ? "d" : "");
            Mesh cached;
            // The null check catches a cached mesh that Unity has destroyed; it is then rebuilt.
            if (SplitOf.TryGetValue(key, out cached) && cached != null)
            {
                return cached;
            }

            // Reading triangles needs a readable mesh, and the map indexes a single triangle list.
            // Anything else is logged once per mesh name and left unpainted.
            if (!mesh.isReadable || mesh.subMeshCount != 1)
            {
                if (Told.Add("lock" + mesh.name))
                {
                    Plugin.Detail("[rodlook] " + where + "'s mesh " + mesh.name + " can't be split (readable "
                        + mesh.isReadable + ", pieces " + mesh.subMeshCount + ")");
                }
                return null;
            }

            int[] triangles = mesh.triangles;
            // The map is matched to the mesh only by triangle count, so a mesh with a different
            // count is skipped.
            if (triangles.Length / 3 != _parts.Length)
            {
                if (Told.Add("count" + mesh.name))
                {
                    Plugin.Detail("[rodlook] " + where + "'s mesh " + mesh.name + " has " + triangles.Length / 3
                        + " triangles, the map " + _parts.Length + ": not painted");
                }
                return null;
            }

            List<int>[] pieces = new List<int>[Pieces];
            for (int i = 0; i < Pieces; i++)
            {
                pieces[i] = new List<int>();
            }

            Mesh result;
            if (!dirty)
            {
                for (int t = 0; t < _parts.Length; t++)
                {
                    List<int> piece = pieces[PieceOf(t)];
                    piece.Add(triangles[t * 3]);
                    piece.Add(triangles[t * 3 + 1]);
                    piece.Add(triangles[t * 3 + 2]);
                }
                // Instantiate keeps every vertex stream and only replaces the index lists. Bounds
                // are not recalculated because the vertices do not change.
                result = UnityEngine.Object.Instantiate(mesh);
                result.subMeshCount = Pieces;
                for (int i = 0; i < Pieces; i++)
                {
                    result.SetTriangles(pieces[i], i, false);
                }
            }
            else
            {
                // The source vertex streams are copied into lists so that shaft vertices can be
                // appended to them.
                List<Vector3> vertices = new List<Vector3>(mesh.vertices);
                List<Vector3> normals = new List<Vector3>(mesh.normals);
                List<Vector4> tangents = new List<Vector4>(mesh.tangents);
                List<Vector2> uvs = new List<Vector2>(mesh.uv);
                List<BoneWeight> weights = new List<BoneWeight>(mesh.boneWeights);

                Bounds bounds = mesh.bounds;
                // The longest bounds axis is taken as the shaft's length. For example, size (0.1,
                // 2, 0.1) gives along = 1, across1 = 2 and across2 = 0.
                int along = bounds.size.x >= bounds.size.y && bounds.size.x >= bounds.size.z ? 0
                    : bounds.size.y >= bounds.size.z ? 1 : 2;
                int across1 = (along + 1) % 3;
                int across2 = (along + 2) % 3;
                Vector3 center = bounds.center;

                // Height range along the axis over shaft corners only; it becomes the 0 to 1 span
                // of the new v coordinate.
                float low = float.MaxValue;
                float high = float.MinValue;
                for (int t = 0; t < _parts.Length; t++)
                {
                    if (PieceOf(t) != 5)
                    {
                        continue;
                    }
                    for (int k = 0; k < 3; k++)
                    {
                        float height = vertices[triangles[t * 3 + k]][along];
                        low = Mathf.Min(low, height);
                        high = Mathf.Max(high, height);
                    }
                }

                for (int t = 0; t < _parts.Length; t++)
                {
                    List<int> piece = pieces[PieceOf(t)];
                    if (PieceOf(t) != 5)
                    {
                        piece.Add(triangles[t * 3]);
                        piece.Add(triangles[t * 3 + 1]);
                        piece.Add(triangles[t * 3 + 2]);
                        continue;
                    }

                    float[] around = new float[3];
                    for (int k = 0; k < 3; k++)
                    {
                        Vector3 vertex = vertices[triangles[t * 3 + k]];
                        // Angle about the axis through the bounds centre, mapped from -pi..pi to
                        // 0..1 and used as the new u.
                        around[k] = Mathf.Atan2(vertex[across2] - center[across2], vertex[across1] - center[across1]) / 6.2831855f + 0.5f;
                    }
                    // A spread above 0.5 means the triangle crosses the seam where u wraps. For
                    // example, 0.97, 0.99 and 0.02 would stretch across the whole texture, so 0.02
                    // becomes 1.02. The dirty texture uses Repeat wrapping, so values above 1
                    // still sample correctly.
                    if (Mathf.Max(around[0], Mathf.Max(around[1], around[2])) - Mathf.Min(around[0], Mathf.Min(around[1], around[2])) > 0.5f)
                    {
                        for (int k = 0; k < 3; k++)
                        {
                            if (around[k] < 0.5f)
                            {
                                around[k]++;
                            }
                        }
                    }

                    // Each shaft corner gets a new vertex, so its new UV cannot change corners
                    // shared with triangles outside the shaft. Optional streams are copied only
                    // where the source has them.
                    for (int k = 0; k < 3; k++)
                    {
                        int index = triangles[t * 3 + k];
                        vertices.Add(vertices[index]);
                        if (normals.Count > index)
                        {
                            normals.Add(normals[index]);
                        }
                        if (tangents.Count > index)
                        {
                            tangents.Add(tangents[index]);
                        }
                        if (weights.Count > index)
                        {
                            weights.Add(weights[index]);
                        }
                        // v is the corner's fraction of the shaft height. The 0.001 floor avoids
                        // dividing by zero when the shaft is flat along the axis.
                        uvs.Add(new Vector2(around[k], (vertices[index][along] - low) / Mathf.Max(0.001f, high - low)));
                        piece.Add(vertices.Count - 1);
                    }
                }

                // A fresh mesh carries only the streams set below: positions, normals, tangents,
                // first UV set and bone weights.
                result = new Mesh();
                // 16-bit indices cannot address more than 65535 vertices, and appending three
                // vertices per shaft triangle can exceed that.
                if (vertices.Count > 65000)
                {
                    result.indexFormat = IndexFormat.UInt32;
                }
                result.SetVertices(vertices);
                // Optional streams are set only when they cover every vertex, which happens only
                // when the source had that stream.
                if (normals.Count == vertices.Count)
                {
                    result.SetNormals(normals);
                }
                if (tangents.Count == vertices.Count)
                {
                    result.SetTangents(tangents);
                }
                result.SetUVs(0, uvs);
                if (weights.Count == vertices.Count)
                {
                    result.boneWeights = weights.ToArray();
                    // Bind poses are copied together with the weights, so a skinned rod still
                    // deforms.
                    result.bindposes = mesh.bindposes;
                }
                result.subMeshCount = Pieces;
                for (int i = 0; i < Pieces; i++)
                {
                    result.SetTriangles(pieces[i], i, false);
                }
                result.RecalculateBounds();
            }

            // HideAndDontSave keeps the generated mesh out of scene saving and unloading. It is
            // then cached and linked back to its source.
            result.name = "TK " + mesh.name + (dirty ? " dirty" : "");
            result.hideFlags = HideFlags.HideAndDontSave;
            SplitOf[key] = result;
            OriginalMesh[result] = mesh;
            Plugin.Detail("[rodlook] " + where + "'s mesh " + mesh.name + " split into its parts" + (dirty ? ", the shaft dirty" : ""));
            return result;
        }

        private static Material[] Materials(Material src, int[] tiers, Mesh dirtyFrom)
        {
            // Element i is drawn on submesh i. Piece 0 always keeps the source material, and
            // unfitted pieces also fall back to it.
            Material[] materials = new Material[Pieces];
            materials[0] = src;
            for (int i = 0; i < 4; i++)
            {
                materials[i + 1] = tiers[i] > 0 ? Metal(src, tiers[i], i + 1) : src;
            }
            int gripTier = GripIndex >= 0 ? tiers[GripIndex] : 0;
            // Piece 5, the shaft, follows the grip's tier. With a source mesh for dirt it gets the
            // worn look; otherwise it gets a plain tint with the shaft look.
            materials[5] = gripTier <= 0 ? src
                : dirtyFrom != null ? Dirty(src, gripTier, dirtyFrom)
                : Metal(src, gripTier, 5);
            return materials;
        }

        internal static Look LookOf(int mi, int piece)
        {
            // Starts from the per-index defaults. The cases below replace them for particular
            // piece and metal pairs, and Name gives those looks their own cache key.
            Look look = new Look
            {
                Tint = Tint[mi],
                Floor = Floor[mi],
                Span = Span[mi],
                Gloss = Gloss[mi],
                Shine = Shine[mi],
                Color = Parts.MetalColor[mi],
                Name = ""
            };
            if (piece == 3 && mi == 2)
            {
                look.Tint = 0.8f;
                look.Floor = 0.78f;
                look.Span = 0.45f;
                look.Gloss = 0.8f;
                look.Shine = 0.85f;
                look.Name = "_handle";
            }
            else if (piece == 5 && mi == 2)
            {
                look.Tint = 0.75f;
                look.Floor = 0.5f;
                look.Span = 0.45f;
                look.Gloss = 0.55f;
                look.Shine = 0.6f;
                look.Color = new Color(0.78f, 0.8f, 0.86f);
                look.Name = "_shaft";
            }
            else if (piece == 3 && mi == 1)
            {
                look.Tint = 0.7f;
                look.Floor = 0.05f;
                look.Span = 0.8f;
                look.Color = new Color(0.16f, 0.16f, 0.17f);
                look.Gloss = 0.3f;
                look.Shine = 0.3f;
                look.Name = "_handle";
            }
            else if (piece == 1 && mi == 3)
            {
                look.Tint = 0.5f;
                look.Color = new Color(0.17f, 0.24f, 0.19f);
                look.Name = "_line";
            }
            else if (piece == 1 && mi == 4)
            {
                look.Tint = 0.85f;
                look.Floor = 0.7f;
                look.Span = 0.6f;
                look.Color = new Color(0.55f, 0.85f, 1f);
                look.Gloss = 0.7f;
                look.Shine = 0.2f;
                look.Glow = 1.75f;
                look.Name = "_line";
            }
            return look;
        }

        /// <summary>
        /// Tinted copies of the source texture, cached per source material, tier and look name.
        /// </summary>
        internal static Material Metal(Material src, int tier, int piece)
        {
            int mi = MetalIndex(tier);
            Look look = LookOf(mi, piece);
            string key = src.GetInstanceID() + "_" + tier + look.Name;
            Material material;
            if (Mats.TryGetValue(key, out material) && material != null)
            {
                return material;
            }

            Texture source = src.mainTexture;
            if (source == null)
            {
                // A material with no main texture cannot be tinted, so the source is returned
                // unchanged and nothing is cached.
                return src;
            }

            Color32[] pixels = Tinted(source, look);
            Texture2D texture = new Texture2D(source.width, source.height, TextureFormat.RGBA32, true);
            texture.name = "TK_Rod_" + key;
            texture.SetPixels32(pixels);
            // Apply(true, true) builds mipmaps and drops the CPU-side pixel copy once they are
            // uploaded.
            texture.Apply(true, true);
            texture.hideFlags = HideFlags.HideAndDontSave;

            material = Made(src, key, texture, look.Gloss, look.Shine);
            if (look.Glow > 0f)
            {
                // Glow needs an emission property. If the shader has none, the material switches
                // to Standard and gets its texture again; if emission is still missing, the line
                // is left without glow.
                bool emissive = material.HasProperty("_EmissionColor");
                if (!emissive)
                {
                    Shader standard = Shader.Find("Standard");
                    if (standard != null)
                    {
                        material.shader = standard;
                        material.mainTexture = texture;
                        emissive = material.HasProperty("_EmissionColor");
                    }
                }
                if (emissive)
                {
                    material.EnableKeyword("_EMISSION");
                    material.SetColor("_EmissionColor", look.Color * look.Glow);
                    material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                }
                if (Told.Add("glow" + src.shader.name))
                {
                    Plugin.Detail("[rodlook] line glow on shader " + src.shader.name + ": " + emissive);
                }
            }
            return material;
        }

        private static Color32[] Tinted(Texture source, Look l)
        {
            Color color = l.Color;
            float tint = l.Tint;
            float floor = l.Floor;
            float span = l.Span;
            Color32[] pixels = Copy(source, source.width, source.height);
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 pixel = pixels[i];
                // Luma weights of 0.3, 0.59 and 0.11. For index 0 (floor 0.1, span 1.5, tint
                // 0.38), a grey value of 100 has luma 0.392 and level (0.1 + 0.588) * 255 = 175.5.
                // Each channel then moves 38% from 100 toward color * 175.5.
                float luma = (0.3f * pixel.r + 0.59f * pixel.g + 0.11f * pixel.b) / 255f;
                // Level is capped at 1.2 * 255, and each channel is then clamped to a byte. Alpha
                // is kept as it was.
                float level = Mathf.Min(1.2f, floor + luma * span) * 255f;
                pixels[i] = new Color32(
                    (byte)Mathf.Clamp(Mathf.Lerp(pixel.r, color.r * level, tint), 0f, 255f),
                    (byte)Mathf.Clamp(Mathf.Lerp(pixel.g, color.g * level, tint), 0f, 255f),
                    (byte)Mathf.Clamp(Mathf.Lerp(pixel.b, color.b * level, tint), 0f, 255f),
                    pixel.a);
            }
            return pixels;
        }

        // The shaft in the worn texture, coloured with the average of what the tinted shaft would show.
        private static Material Dirty(Material src, int tier, Mesh orig)
        {
            // One dirty shaft material per source material and tier, kept in the same cache as the
            // Metal materials.
            string key = src.GetInstanceID() + "_" + tier + "_dirty";
            Material cached;
            if (Mats.TryGetValue(key, out cached) && cached != null)
            {
                return cached;
            }

            Texture source = src.mainTexture;
            if (source == null)
            {
                return src;
            }

            int mi = MetalIndex(tier);
            // Piece 0 has no special look, so this is the tier's default tint. Its average over
            // the shaft becomes the single colour of the dirty shaft.
            Color32[] tinted = Tinted(source, LookOf(mi, 0));
            int width = source.width;
            int height = source.height;
            Vector2[] uv = orig.uv;
            int[] triangles = orig.triangles;

            double red = 0d;
            double green = 0d;
            double blue = 0d;
            int count = 0;
            // Samples use the source mesh's original UVs rather than the split's wrapped ones, so
            // they read the shaft's real area of the texture.
            for (int t = 0; t < _parts.Length && uv.Length > 0; t++)
            {
                if (PieceOf(t) != 5)
                {
                    continue;
                }
                for (int k = 0; k < 3; k++)
                {
                    Vector2 at = uv[triangles[t * 3 + k]];
                    // The double modulo wraps negative or out-of-range UVs into the texture. For
                    // example, width 256 and u = -0.1 give floor(-25.6) = -26, then -26 % 256 =
                    // -26, and +256 gives 230.
                    int x = ((int)Mathf.Floor(at.x * width) % width + width) % width;
                    int y = ((int)Mathf.Floor(at.y * height) % height + height) % height;
                    Color32 pixel = tinted[y * width + x];
                    red += pixel.r;
                    green += pixel.g;
                    blue += pixel.b;
                    count++;
                }
            }
            if (count == 0)
            {
                // With no shaft corners or no UVs there is nothing to average, so the plain shaft
                // tint is used instead.
                return Metal(src, tier, 5);
            }

            Color average = new Color((float)(red / count) / 255f, (float)(green / count) / 255f, (float)(blue / count) / 255f);
            Color32[] worn = _worn.GetPixels32();
            for (int i = 0; i < worn.Length; i++)
            {
                // Red in the worn texture drives the shade. Full red gives 1.18, clamped to 1.08,
                // a slight brightening; red 0 gives 0.28, clamped to 0.55. That darkest case
                // blends 0.1575 toward DirtColor.
                float shade = Mathf.Clamp(1f - DirtStrength * (DirtClean - worn[i].r / 255f), 0.55f, 1.08f);
                Color color = Color.Lerp(average * shade, DirtColor, Mathf.Clamp01((1f - shade) * DirtBrown));
                worn[i] = new Color32(
                    (byte)Mathf.Clamp(color.r * 255f, 0f, 255f),
                    (byte)Mathf.Clamp(color.g * 255f, 0f, 255f),
                    (byte)Mathf.Clamp(color.b * 255f, 0f, 255f),
                    255);
            }

            Texture2D texture = new Texture2D(_worn.width, _worn.height, TextureFormat.RGBA32, true);
            texture.name = "TK_Rod_" + key;
            texture.SetPixels32(worn);
            // Repeat lets the seam-crossing u values above 1, set in Split, wrap back onto the
            // texture.
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.Apply(true, true);
            texture.hideFlags = HideFlags.HideAndDontSave;

            Material material = Made(src, key, texture, Gloss[mi] * DirtDull, Shine[mi] * DirtDull);
            // Tiling and offset are reset because the split mesh's UVs already map straight onto
            // the worn texture.
            material.mainTextureScale = Vector2.one;
            material.mainTextureOffset = Vector2.zero;
            Plugin.Detail("[rodlook] dirty shaft for tier " + tier + ", its colour " + average);
            return material;
        }

        private static Material Made(Material src, string key, Texture2D t, float gloss, float shine)
        {
            // The copy keeps the source shader and its settings. Gloss and metallic are set only
            // if the shader has those properties.
            Material material = new Material(src);
            material.name = "TK " + src.name + " " + key;
            material.mainTexture = t;
            material.hideFlags = HideFlags.HideAndDontSave;
            if (material.HasProperty("_Glossiness"))
            {
                material.SetFloat("_Glossiness", gloss);
            }
            if (material.HasProperty("_Metallic"))
            {
                material.SetFloat("_Metallic", shine);
            }
            if (Told.Add("shader" + src.shader.name))
            {
                Plugin.Detail("[rodlook] rod shader " + src.shader.name + ": gloss " + material.HasProperty("_Glossiness")
                    + ", metallic " + material.HasProperty("_Metallic"));
            }
            // Every made material is registered both ways, so it is found by key and can be traced
            // back to its source.
            Mats[key] = material;
            OriginalOf[material] = src;
            return material;
        }

        private static Color32[] Copy(Texture source, int w, int h)
        {
            // Blitting through a temporary render target reads pixels even from textures that are
            // not CPU-readable. The previously active target is put back afterwards.
            RenderTexture target = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture previous = RenderTexture.active;
            Graphics.Blit(source, target);
            RenderTexture.active = target;
            Texture2D readBack = new Texture2D(w, h, TextureFormat.RGBA32, false);
            readBack.ReadPixels(new Rect(0f, 0f, w, h), 0, 0);
            readBack.Apply();
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(target);
            Color32[] pixels = readBack.GetPixels32();
            UnityEngine.Object.Destroy(readBack);
            return pixels;
        }

        [HarmonyPatch(typeof(VisEquipment), "SetRightHandEquipped")]
        [HarmonyPostfix]
        private static void InHand(VisEquipment __instance, bool __result)
        {
            // Runs only after an equip that succeeded and with the rod parts option on. Other
            // players' equipment is left alone.
            if (!__result || !Plugin.RodParts.Value)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            if (player == null || __instance.gameObject != player.gameObject)
            {
                return;
            }
            Hand(player, __instance);
        }

        internal static void RefreshHand()
        {
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                // Runs the same painting path as the equip postfix, but without needing an equip
                // call.
                Hand(player, player.GetComponent<VisEquipment>());
            }
        }

        private static void Hand(Player p, VisEquipment ve)
        {
            if (ve == null || FRightInstance == null)
            {
                return;
            }
            // The right-hand item's spawned model and the player's current weapon are read
            // together. The model is painted only if the weapon takes parts.
            GameObject model = FRightInstance.GetValue(ve) as GameObject;
            ItemDrop.ItemData weapon = p.GetCurrentWeapon();
            if (model != null && Parts.Takes(weapon))
            {
                Paint(model, weapon);
            }
        }

        internal static void Export(GameObject model, string name)
        {
            // Writes at most one file per session, only with detailed logging on, and never
            // replaces an existing file.
            if (_exported || !Plugin.DetailedLog.Value || model == null)
            {
                return;
            }
            _exported = true;
            ExportTo(model, name, false);
        }

        // F8 with the detailed log on: lists what is in the right hand and writes it for the painter.
        internal static void Snapshot()
        {
            // GetKeyDown is true only in the frame the key goes down, so this only reacts when
            // called every frame.
            if (!Plugin.DetailedLog.Value || !Input.GetKeyDown(KeyCode.F8))
            {
                return;
            }
            Player player = Player.m_localPlayer;
            VisEquipment equipment = player != null ? player.GetComponent<VisEquipment>() : null;
            GameObject model = equipment != null && FRightInstance != null ? FRightInstance.GetValue(equipment) as GameObject : null;
            if (model == null)
            {
                Plugin.Log.LogInfo("[export] F8: nothing in your right hand");
                return;
            }

            StringBuilder list = new StringBuilder();
            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                Mesh mesh = skinned != null ? skinned.sharedMesh : filter != null ? filter.sharedMesh : null;
                string meshInfo = mesh != null
                    ? "(" + mesh.name + ", " + mesh.vertexCount + " verts, "
                        + (mesh.isReadable ? (mesh.triangles.Length / 3).ToString() : "?") + " tris)"
                    : "";
                string hidden = renderer.enabled && renderer.gameObject.activeInHierarchy ? "" : " [hidden]";
                list.Append(" " + renderer.GetType().Name + " " + renderer.name + meshInfo + hidden);
            }
            Plugin.Log.LogInfo("[export] F8: in your hand " + model.name + ":" + list);
            // The F8 snapshot always writes to the same file name and replaces what is there.
            ExportTo(model, "FishingRod_cast", true);
        }

        private static void ExportTo(GameObject model, string name, bool overwrite)
        {
            // Files go into a folder under the BepInEx config path, which is created only when
            // there is something to write.
            string folder = Path.Combine(Paths.ConfigPath, "Tidekeeper_models");
            string file = Path.Combine(folder, name + ".json");
            if (!overwrite && File.Exists(file))
            {
                return;
            }
            try
            {
                StringBuilder json = new StringBuilder("{\"name\":\"" + name + "\",\"parts\":[");
                bool first = true;
                foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
                {
                    // Disabled or inactive renderers are left out of the file.
                    if (!renderer.enabled || !renderer.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    Mesh mesh = null;
                    Matrix4x4 toModel = model.transform.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
                    SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
                    if (skinned != null)
                    {
                        Mesh shown = skinned.sharedMesh;
                        if (shown == null)
                        {
                            continue;
                        }
                        Mesh original;
                        // For the bake, the original mesh is swapped in for a moment so the
                        // unsplit geometry is written, then the shown mesh is put back.
                        if (OriginalMesh.TryGetValue(shown, out original))
                        {
                            skinned.sharedMesh = original;
                        }
                        mesh = new Mesh();
                        skinned.BakeMesh(mesh);
                        skinned.sharedMesh = shown;
                        // Baked vertices are mapped with the renderer's position and rotation at
                        // unit scale, instead of its full transform.
                        toModel = model.transform.worldToLocalMatrix
                            * Matrix4x4.TRS(renderer.transform.position, renderer.transform.rotation, Vector3.one);
                    }
                    else if (renderer is MeshRenderer)
                    {
                        MeshFilter filter = renderer.GetComponent<MeshFilter>();
                        Mesh shared = filter != null ? filter.sharedMesh : null;
                        Mesh original;
                        if (shared != null && OriginalMesh.TryGetValue(shared, out original))
                        {
                            shared = original;
                        }
                        mesh = Readable(shared);
                    }

                    if (mesh == null || mesh.vertexCount == 0)
                    {
                        continue;
                    }

                    if (!first)
                    {
                        json.Append(",");
                    }
                    first = false;

                    Vector3[] vertices = mesh.vertices;
                    Vector2[] uv = mesh.uv;
                    int[] triangles = mesh.triangles;

                    json.Append("{\"name\":\"").Append(renderer.name).Append("\",\"v\":[");
                    for (int i = 0; i < vertices.Length; i++)
                    {
                        // Positions are written in the model root's local space, so all parts
                        // share one frame.
                        Vector3 vertex = toModel.MultiplyPoint3x4(vertices[i]);
                        if (i > 0)
                        {
                            json.Append(",");
                        }
                        json.Append(Num(vertex.x)).Append(",").Append(Num(vertex.y)).Append(",").Append(Num(vertex.z));
                    }
                    json.Append("],\"uv\":[");
                    for (int i = 0; i < uv.Length; i++)
                    {
                        if (i > 0)
                        {
                            json.Append(",");
                        }
                        json.Append(Num(uv[i].x)).Append(",").Append(Num(uv[i].y));
                    }
                    json.Append("],\"t\":[");
                    for (int i = 0; i < triangles.Length; i++)
                    {
                        if (i > 0)
                        {
                            json.Append(",");
                        }
                        json.Append(triangles[i]);
                    }

                    Material material = renderer.sharedMaterials.Length > 0 ? renderer.sharedMaterials[0] : null;
                    Material originalMaterial;
                    // The texture comes from the source material, so the painter gets the game's
                    // untinted colours.
                    if (material != null && OriginalOf.TryGetValue(material, out originalMaterial))
                    {
                        material = originalMaterial;
                    }
                    Texture texture = material != null ? material.mainTexture : null;
                    json.Append("],\"texW\":").Append(texture != null ? texture.width : 0)
                        .Append(",\"texH\":").Append(texture != null ? texture.height : 0);
                    json.Append(",\"tex\":\"").Append(PngData(texture)).Append("\"}");
                }
                json.Append("]}");

                // If no renderer produced a mesh, a warning is logged and no file is created.
                if (first)
                {
                    Plugin.Log.LogWarning("[export] " + name + ": no readable mesh");
                    return;
                }
                Directory.CreateDirectory(folder);
                File.WriteAllText(file, json.ToString());
                Plugin.Log.LogInfo("[export] " + name + " saved for the painter: " + file);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[export] " + name + ": " + e);
            }
        }

        // A mesh that is not readable is baked through a temporary skinned renderer.
        private static Mesh Readable(Mesh m)
        {
            if (m == null)
            {
                return null;
            }
            if (m.isReadable)
            {
                return m;
            }
            // An unreadable mesh cannot hand back its vertices, so it is baked through a temporary
            // skinned renderer, which is destroyed whether or not the bake succeeds.
            GameObject temp = null;
            try
            {
                temp = new GameObject("TK_ExportTmp");
                SkinnedMeshRenderer skinned = temp.AddComponent<SkinnedMeshRenderer>();
                skinned.sharedMesh = m;
                Mesh baked = new Mesh();
                skinned.BakeMesh(baked);
                Plugin.Log.LogInfo("[export] the rod's mesh is locked; baked copy: " + baked.vertexCount + " corners");
                return baked.vertexCount > 0 ? baked : null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[export] the rod's mesh is locked and could not be baked: " + e.Message);
                return null;
            }
            finally
            {
                if (temp != null)
                {
                    UnityEngine.Object.Destroy(temp);
                }
            }
        }

        private static string PngData(Texture tex)
        {
            if (tex == null)
            {
                return "";
            }
            // Each side is capped at 2048 pixels; the blit scales larger textures down. RGB24
            // drops alpha, and the PNG is returned as a base64 data URI.
            int width = Mathf.Min(2048, tex.width);
            int height = Mathf.Min(2048, tex.height);
            RenderTexture target = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture previous = RenderTexture.active;
            Graphics.Blit(tex, target);
            RenderTexture.active = target;
            Texture2D readBack = new Texture2D(width, height, TextureFormat.RGB24, false);
            readBack.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
            readBack.Apply();
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(target);
            byte[] png = ImageConversion.EncodeToPNG(readBack);
            UnityEngine.Object.Destroy(readBack);
            return "data:image/png;base64," + Convert.ToBase64String(png);
        }

        private static string Num(float v)
        {
            // Invariant culture keeps '.' as the decimal sign in the JSON, with at most five
            // decimals.
            return v.ToString("0.#####", CultureInfo.InvariantCulture);
        }

        internal class Mark
        {
            public float X;
            public float H;
            public float Z;
            public float Lean;
            public float Tilt;
            public float Spin;

            public Mark(float x, float h, float z, float lean, float tilt, float spin)
            {
                X = x;
                H = h;
                Z = z;
                Lean = lean;
                Tilt = tilt;
                Spin = spin;
            }

            public Vector3 Pos
            {
                get { return new Vector3(X, H, Z); }
            }

            public Quaternion Rot
            {
                get
                {
                    // Applied to a vector, spin about y comes first, then tilt about x, then lean
                    // about z.
                    return Quaternion.Euler(0f, 0f, Lean) * Quaternion.Euler(Tilt, 0f, 0f) * Quaternion.Euler(0f, Spin, 0f);
                }
            }
        }

        internal class Look
        {
            /// <summary>
            /// Tint is the lerp weight toward the metal colour, and Floor and Span set the
            /// brightness level from luma. Gloss and Shine go to _Glossiness and _Metallic. A Glow
            /// above 0 scales the emission colour, and Name extends the material cache key.
            /// </summary>
            public float Tint;
            public float Floor;
            public float Span;
            public float Gloss;
            public float Shine;
            public float Glow;
            public Color Color;
            public string Name;
        }
    }
}
