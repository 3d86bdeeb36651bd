/*
 * Registers a buildable rod stand with the game's prefab scene and the hammer's build list, and
 * shows a chosen rod standing upright in it. Harmony postfixes on ZNetScene.Awake, ObjectDB.Awake
 * and ObjectDB.CopyOtherDB all reach one lazily built template, kept inactive under a holder that
 * survives scene loads. From that template, AddToHammer sets the stand's cost, bench and icon.
 * Using a placed stand opens the rod window. ShowRod copies the chosen rod's model into the
 * stand's rod spot, turns it upright and records its length, which RodEnds turns into world points
 * for the line. HideRod removes the shown copy before each new rod and when the stand is
 * destroyed.
 */
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Tidekeeper
{
    /// <summary>
    /// A small forked stand, built with the hammer. Using it opens the rod window; a rod chosen
    /// there is shown standing in it with its parts.
    /// </summary>
    [HarmonyPatch]
    internal class RodStand : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// The stable hash of this name keys the template in the scene's named prefab table.
        /// </summary>
        internal const string PrefabName = "TK_RodStand";
        private const string Title = "Rod Stand";
        /// <summary>
        /// Height of the post's top; the hover text floats 0.15 above it, at 2.05.
        /// </summary>
        private const float PostTop = 1.9f;

        /// <summary>
        /// One template is shared by every stand; _dressed records that the wood material has
        /// already been applied to it.
        /// </summary>
        private static GameObject _prefab;
        private static bool _dressed;

        private GameObject _shown;
        /// <summary>
        /// Twice the rod's half-length along its upright axis, set by ShowRod; while it is zero,
        /// RodEnds reports no rod.
        /// </summary>
        private float _len;

        /// <summary>
        /// The template is built by whichever hook asks first; later calls return that same object.
        /// </summary>
        private static GameObject Prefab()
        {
            if (_prefab == null) _prefab = BuildPrefab();
            return _prefab;
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake)), HarmonyPostfix]
        private static void RegisterPrefab(ZNetScene __instance)
        {
            // With the RodParts setting off, the stand is neither registered nor added to the
            // hammer.
            if (!Plugin.RodParts.Value) return;
            var p = Prefab();
            if (!__instance.m_prefabs.Contains(p)) __instance.m_prefabs.Add(p);
            // The named table is written directly under the name's stable hash so lookups by name
            // resolve to the template; an existing entry is overwritten rather than duplicated.
            var named = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs")
                .GetValue(__instance) as Dictionary<int, GameObject>;
            if (named != null) named[PrefabName.GetStableHashCode()] = p;
            // If an ObjectDB already exists, the hammer entry is made here too; AddToHammer's
            // Contains check keeps a repeat from listing the stand twice.
            if (ObjectDB.instance != null) AddToHammer(ObjectDB.instance);
        }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake)), HarmonyPostfix]
        private static void DBAwake(ObjectDB __instance) { AddToHammer(__instance); }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB)), HarmonyPostfix]
        private static void DBCopy(ObjectDB __instance) { AddToHammer(__instance); }

        private static void AddToHammer(ObjectDB db)
        {
            // A database with no items yet cannot supply the hammer, requirements or icon, so
            // nothing is done.
            if (!Plugin.RodParts.Value || db == null || db.m_items == null || db.m_items.Count == 0) return;
            var hammer = db.GetItemPrefab("Hammer");
            var pieces = hammer != null ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
            if (pieces == null) return;

            var p = Prefab();
            Dress(db);

            var piece = p.GetComponent<Piece>();
            // Requirements are rebuilt on each call from the database passed in, and an item it
            // lacks is left out instead of failing. With both items found, the cost is 6 Wood and
            // 2 Resin, both returned when the piece is removed.
            var req = new List<Piece.Requirement>();
            foreach (var item in new[] {
                new[] { "Wood", "6" }, new[] { "Resin", "2" } })
            {
                var prefab = db.GetItemPrefab(item[0]);
                if (prefab != null)
                    req.Add(new Piece.Requirement { m_resItem = prefab.GetComponent<ItemDrop>(),
                        m_amount = int.Parse(item[1]), m_recover = true });
            }
            piece.m_resources = req.ToArray();
            var bench = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_workbench") : null;
            // The station stays null when there is no scene yet or the workbench prefab is
            // missing.
            piece.m_craftingStation = bench != null ? bench.GetComponent<CraftingStation>() : null;
            // The first FishingRod icon is borrowed only once; after that the icon is already set.
            if (piece.m_icon == null)
            {
                var rod = db.GetItemPrefab("FishingRod");
                var icons = rod != null ? rod.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons : null;
                if (icons != null && icons.Length > 0) piece.m_icon = icons[0];
            }
            if (!pieces.m_pieces.Contains(p)) pieces.m_pieces.Add(p);
        }

        /// <summary>
        /// The stand's base, post, fork, cup and the rod's own spot, built from primitive shapes.
        /// </summary>
        private static GameObject BuildPrefab()
        {
            // The holder is inactive before anything is added, so the template's components do not
            // start up as a live object.
            var holder = new GameObject("Tidekeeper_RodStandHolder");
            holder.SetActive(false);
            DontDestroyOnLoad(holder);

            var root = new GameObject(PrefabName);
            root.transform.SetParent(holder.transform, false);
            var layer = LayerMask.NameToLayer("piece");
            // Falls back to the default layer when no "piece" layer exists.
            if (layer < 0) layer = 0;
            root.layer = layer;

            var view = root.AddComponent<ZNetView>();
            // Persistent, so placed stands are saved with the world.
            view.m_persistent = true;

            // Unity's cylinder is two units tall at scale 1, so a y scale of 0.95 makes the post
            // 1.9 tall. Centred at 0.95, it reaches from the ground to PostTop.
            Part(root.transform, "base", PrimitiveType.Cylinder, new Vector3(0f, 0.05f, 0f),
                new Vector3(0.5f, 0.05f, 0.5f), Vector3.zero, layer, true);
            Part(root.transform, "post", PrimitiveType.Cylinder, new Vector3(0f, 0.95f, 0f),
                new Vector3(0.1f, 0.95f, 0.1f), Vector3.zero, layer, true);
            // The two fork prongs tilt 20 degrees in opposite directions about x, spreading apart
            // at the top.
            Part(root.transform, "forkL", PrimitiveType.Cube, new Vector3(0f, 1.98f, -0.07f),
                new Vector3(0.06f, 0.18f, 0.04f), new Vector3(-20f, 0f, 0f), layer, false);
            Part(root.transform, "forkR", PrimitiveType.Cube, new Vector3(0f, 1.98f, 0.07f),
                new Vector3(0.06f, 0.18f, 0.04f), new Vector3(20f, 0f, 0f), layer, false);
            // The cup sits at x 0.22, the same x as the rod spot.
            Part(root.transform, "cup", PrimitiveType.Cylinder, new Vector3(0.22f, 0.16f, 0f),
                new Vector3(0.12f, 0.06f, 0.12f), Vector3.zero, layer, false);

            // the rod goes here
            var rod = new GameObject("rod");
            rod.layer = layer;
            rod.transform.SetParent(root.transform, false);
            // ShowRod replaces this position with RodLook.Seat each time a rod is shown.
            rod.transform.localPosition = new Vector3(0.22f, 0.2f, 0f);

            var piece = root.AddComponent<Piece>();
            piece.m_name = Title;
            piece.m_description = "Stand your fishing rod in it to fit parts: a line, a reel, a grip and a hook, made at the forge.";
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_groundOnly = false;

            // Because the component is on the template, every placed copy carries it.
            root.AddComponent<RodStand>();
            return root;
        }

        /// <summary>
        /// One primitive part; its collider is kept only when asked for.
        /// </summary>
        private static void Part(Transform parent, string name, PrimitiveType shape, Vector3 at,
            Vector3 size, Vector3 euler, int layer, bool keepCollider)
        {
            // CreatePrimitive supplies a mesh, a renderer and a collider.
            var go = GameObject.CreatePrimitive(shape);
            go.name = name;
            go.layer = layer;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            go.transform.localScale = size;
            go.transform.localEulerAngles = euler;
            var col = go.GetComponent<Collider>();
            // The collider is removed at once rather than at the end of the frame, so a template
            // copied right away never carries it. Only the base and post stay solid.
            if (col != null && !keepCollider) DestroyImmediate(col);
        }

        /// <summary>
        /// Takes the material of the wood prefab for all parts of the stand.
        /// </summary>
        private static void Dress(ObjectDB db)
        {
            if (_dressed) return;
            var wood = db.GetItemPrefab("Wood");
            var r = wood != null ? wood.GetComponentInChildren<MeshRenderer>(true) : null;
            // Without a wood renderer, _dressed stays false so that a later database can try
            // again.
            if (r == null) return;
            _dressed = true;
            foreach (var mr in Prefab().GetComponentsInChildren<MeshRenderer>(true))
                mr.sharedMaterial = r.sharedMaterial;
        }

        public string GetHoverName() { return Title; }
        public float GetHoverOffset() { return PostTop + 0.15f; }
        public string GetHoverText() { return Title + "\n[<color=yellow><b>$KEY_Use</b></color>] Fit rod parts"; }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A held key, or use by anyone other than the local player, is refused, so the window
            // opens on this client only.
            if (hold || user != Player.m_localPlayer) return false;
            RodWindow.Show(this);
            return true;
        }

        /// <summary>
        /// Items cannot be used on the stand directly.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        /// <summary>
        /// The rod's model with its parts, stood upright in its place.
        /// </summary>
        internal void ShowRod(ItemDrop.ItemData rod)
        {
            // The previous copy is removed first, so at most one rod stands.
            HideRod();
            if (rod == null || rod.m_dropPrefab == null) return;
            var spot = transform.Find("rod");
            if (spot == null) return;
            spot.localPosition = RodLook.Seat.Pos;
            spot.localRotation = RodLook.Seat.Rot;

            // only the visible rig, no throwing or root components
            var rig = rod.m_dropPrefab.transform.Find("attach");
            // Without an "attach" child, the children's names are logged and nothing is shown.
            if (rig == null)
            {
                var kids = new StringBuilder();
                foreach (Transform ch in rod.m_dropPrefab.transform) kids.Append(" " + ch.name);
                Plugin.Detail($"[stand] the rod {rod.m_dropPrefab.name} has no 'attach' model to stand up; its children:{kids}");
                return;
            }
            var go = Instantiate(rig.gameObject, spot, false);
            go.name = "standing rod";
            // Colliders, rigidbodies and scripts are removed from the copy so it is only a visual
            // model.
            foreach (var col in go.GetComponentsInChildren<Collider>(true)) Destroy(col);
            foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true)) Destroy(rb);
            foreach (var b in go.GetComponentsInChildren<MonoBehaviour>(true)) Destroy(b);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.SetActive(true);

            // The rods do not carry one size: measure their meshes and stand the longest side
            // upright; its length is kept for the line to end at.
            var bounds = default(Bounds);
            var has = false;
            var meshes = new StringBuilder();
            foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                meshes.Append($" {mf.name}({mf.sharedMesh.name}, {mf.sharedMesh.vertexCount} verts)");
                var lb = mf.sharedMesh.bounds;
                // Maps each mesh's space into the copy's own space, so the corners of all meshes
                // are gathered in one frame before any scale or turn.
                var toHolder = go.transform.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                for (var k = 0; k < 8; k++)
                {
                    // The three bits of k pick the sign on x, y and z: k = 0 gives (-1,-1,-1) and
                    // k = 5 gives (1,-1,1), covering the eight corners of the mesh box.
                    var corner = new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1);
                    var p = toHolder.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents, corner));
                    // The first corner seeds a zero-size box, so the default box at the origin is
                    // never included.
                    if (!has) { bounds = new Bounds(p, Vector3.zero); has = true; }
                    else bounds.Encapsulate(p);
                }
            }
            if (has)
            {
                var size = bounds.size;
                var turn = Quaternion.identity;
                // The longest side is turned onto y: x by 90 degrees about z, z by -90 degrees
                // about x, and y stays as it is. Ties favour x, then z. For example, size (0.1,
                // 0.2, 1.5) picks z.
                if (size.x >= size.y && size.x >= size.z) turn = Quaternion.Euler(0f, 0f, 90f);
                else if (size.z >= size.y && size.z >= size.x) turn = Quaternion.Euler(-90f, 0f, 0f);
                go.transform.localRotation = turn;
                var s = go.transform.localScale;
                var center = turn * Vector3.Scale(bounds.center, s);
                var length = Mathf.Abs((turn * Vector3.Scale(bounds.extents, s)).y);
                // Centres the box over the spot and lifts its bottom to it. With a half-length of
                // 0.75 and a turned centre y of 0.1, the position y is 0.65, so the rod spans 0 to
                // 1.5 and _len becomes 1.5.
                go.transform.localPosition = new Vector3(-center.x, length - center.y, -center.z);
                _len = length * 2f;
                Plugin.Detail($"[stand] the rod {rod.m_dropPrefab.name} stands in the stand; " +
                    $"size {bounds.size.ToString("0.00")}, its scale {go.transform.localScale.ToString("0.000")}, meshes:{meshes}");
            }

            // The copy is kept so HideRod can remove it later.
            _shown = go;
            RodLook.Export(go, Utils.GetPrefabName(rod.m_dropPrefab.name));
            RodLook.Paint(go, rod);
        }

        /// <summary>
        /// The rod's ends out in the world, for the line to be drawn from. False when
        /// no rod stands.
        /// </summary>
        internal bool RodEnds(out Vector3 bottom, out Vector3 top)
        {
            // Both outs default to the stand's position, so they hold a value even when false is
            // returned.
            bottom = top = transform.position;
            var spot = transform.Find("rod");
            if (_shown == null || spot == null || _len <= 0f) return false;
            bottom = spot.position;
            // The top lies _len along the spot's up axis, where ShowRod put the rod's longest
            // side.
            top = spot.TransformPoint(new Vector3(0f, _len, 0f));
            return true;
        }

        internal void HideRod()
        {
            if (_shown != null) Destroy(_shown);
            // Destroy takes effect later, but clearing _shown now makes RodEnds report no rod at
            // once.
            _shown = null;
        }

        private void OnDestroy() { HideRod(); }
    }
}
