/*
 * Runs a screen where the local player fits parts from their bag onto a rod shown on a stand, one
 * part per slot, and takes them off again. Show picks a rod and opens the window. Update closes it
 * when the player leaves, dies or opens another menu. While open, a Harmony postfix on the game
 * camera eases the view in to frame the rod. Draw projects the rod's two ends to the screen and
 * lays out one box per slot. Clicks there set the picked slot, whose list calls Fit or TakeOff.
 * All state is shared through static fields, so only one window exists at a time.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace Tidekeeper
{
    // A rod is fitted with parts at a stand, one per slot, from the player's own bag. A part taken
    // off goes back to the bag.
    [HarmonyPatch]
    internal static class RodWindow
    {
        /// <summary>
        /// Rebuilt by FindRods from every bag item that Parts.Takes accepts, in inventory order;
        /// Next cycles through this order.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> Rods = new List<ItemDrop.ItemData>();
        /// <summary>
        /// True between Show and Close; Update, Draw and the camera framing do nothing while it is
        /// false.
        /// </summary>
        internal static bool Open;
        private static RodStand _stand;
        private static ItemDrop.ItemData _rod;
        private static float _openedAt;
        /// <summary>
        /// A value of -1 means no ease-out is running; Close sets it to the time of closing.
        /// </summary>
        private static float _closingAt = -1f;
        private static float _amt; // how far the camera was eased in when last framed
        /// <summary>
        /// The target camera pose is worked out in Frame while open and kept after closing, so the
        /// ease-out still has a pose to blend from.
        /// </summary>
        private static Vector3 _camPos;
        private static Quaternion _camRot;
        /// <summary>
        /// Index into Parts.Slots of the slot whose pick list is showing, or -1 for none.
        /// </summary>
        private static int _pick = -1;
        /// <summary>
        /// Slot under the mouse this frame, set by Draw before the boxes and the hint read it.
        /// </summary>
        private static int _hoverSlot = -1;
        /// <summary>
        /// Fraction of the way from the grip end to the tip where each slot's dot sits, indexed
        /// like Parts.Slots.
        /// </summary>
        private static readonly float[] Along = new float[] { 0.55f, 0.20f, 0.07f, 0.97f };
        /// <summary>
        /// Puts each slot's box on the +fit or -fit side of the rod; Hint and PickList also use it
        /// to open their cards to the right or to the left.
        /// </summary>
        private static readonly float[] Side = new float[] { 1f, -1f, 1f, -1f };
        /// <summary>
        /// World direction the camera backs away along from the rod's midpoint, set in Show.
        /// </summary>
        private static Vector3 _side = Vector3.forward;
        private static Texture2D _dot, _box;

        /// <summary>
        /// Does nothing if a window is already open; the wielded rod is chosen when it is one of
        /// Rods, otherwise the first one found.
        /// </summary>
        internal static void Show(RodStand stand)
        {
            Player p = Player.m_localPlayer;
            if (p == null || stand == null || Open) return;
            FindRods(p);
            if (Rods.Count == 0)
            {
                p.Message(MessageHud.MessageType.Center, "Bring a fishing rod (not the primitive one) to fit parts");
                return;
            }
            ItemDrop.ItemData wield = p.GetCurrentWeapon();
            _rod = Rods.Contains(wield) ? wield : Rods[0];
            _stand = stand;
            // Frame the rod from whichever side of the stand the player is stood at.
            Vector3 fwd = stand.transform.forward;
            Vector3 toPlayer = p.transform.position - stand.transform.position;
            // The dot is negative when the player stands behind the stand, so -fwd is used and the
            // camera still ends up on the player's side.
            _side = Vector3.Dot(fwd, toPlayer) >= 0f ? fwd : -fwd;
            Open = true;
            // Resetting these starts the ease-in from zero and cancels any ease-out still running
            // from an earlier close.
            _openedAt = Time.time;
            _closingAt = -1f;
            _amt = 0f;
            _pick = -1;
            _stand.ShowRod(_rod);
        }

        /// <summary>
        /// _rod is left set, and _closingAt starts the camera's ease back out in Frame.
        /// </summary>
        internal static void Close()
        {
            if (!Open) return;
            if (_stand != null) _stand.HideRod();
            Open = false;
            _stand = null;
            _pick = -1;
            _closingAt = Time.time;
        }

        private static void FindRods(Player p)
        {
            Rods.Clear();
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                if (Parts.Takes(it))
                    Rods.Add(it);
        }

        /// <summary>
        /// Checks once per call that the window can stay open, closing it if the player is gone or
        /// dead, the stand is gone, the inventory or menu is showing, or the player is more than 6
        /// units from the stand.
        /// </summary>
        internal static void Update()
        {
            if (!Open) return;
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || _stand == null || InventoryGui.IsVisible() || Menu.IsVisible() ||
                Vector3.Distance(p.transform.position, _stand.transform.position) > 6f)
            {
                Close();
                return;
            }
            // If the shown rod has left the bag, the window switches to the first rod still there,
            // or closes if none are left.
            if (_rod == null || !p.GetInventory().ContainsItem(_rod))
            {
                FindRods(p);
                if (Rods.Count == 0) { Close(); return; }
                _rod = Rods[0];
                _stand.ShowRod(_rod);
            }
            // Use only closes the window once 0.4 s have passed since opening.
            if (Time.time - _openedAt > 0.4f && ZInput.GetButtonDown("Use")) Close();
        }

        // While open, the camera eases in to frame the rod on the stand from the player's side,
        // and eases back out after closing.
        [HarmonyPatch(typeof(GameCamera), "GetCameraPosition"), HarmonyPostfix]
        private static void Frame(ref Vector3 pos, ref Quaternion rot)
        {
            float amt;
            if (Open && _stand != null)
            {
                // If the stand cannot give the rod's ends, nothing is framed and _amt drops to 0,
                // so a later ease-out starts from the game's own pose.
                if (!_stand.RodEnds(out Vector3 g, out Vector3 tp)) { _amt = 0f; return; }
                Vector3 mid = (g + tp) / 2f;
                float span = Vector3.Distance(g, tp);
                // The camera backs off at least 2.6 units: a span of 2 gives 2.6, and a span of 4
                // gives 3.8.
                float back = Mathf.Max(2.6f, span * 0.95f);
                _camPos = mid + _side * back + Vector3.up * 0.15f;
                _camRot = Quaternion.LookRotation(mid - _camPos);
                // Reaches full framing 0.6 s after opening and records how far it got for the
                // ease-out.
                amt = _amt = Ease((Time.time - _openedAt) / 0.6f);
            }
            // The ease back out starts from as far in as the camera had got.
            else if (_closingAt >= 0f && Time.time - _closingAt < 0.5f)
                amt = _amt * (1f - Ease((Time.time - _closingAt) / 0.5f));
            else
                return;
            // An amt of 0 keeps the game's pose, and 1 replaces it with the framing pose.
            pos = Vector3.Lerp(pos, _camPos, amt);
            rot = Quaternion.Slerp(rot, _camRot, amt);
        }

        /// <summary>
        /// Smoothstep on a clamped t: 0.5 gives 0.5, and 0.25 gives 0.0625 × 2.5 = 0.15625.
        /// </summary>
        private static float Ease(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        // Out of the bag, onto the rod; whatever was fitted there before goes back to the bag.
        private static void Fit(Player p, Parts.Slot s, ItemDrop.ItemData part, int tier)
        {
            Inventory inv = p.GetInventory();
            // Both the part and the rod must still be in the bag, or nothing changes.
            if (!inv.ContainsItem(part) || !inv.ContainsItem(_rod)) return;
            // Read before Set overwrites it; tier 0 means the slot was empty, so nothing is given
            // back.
            int prev = Parts.TierOn(_rod, s);
            inv.RemoveItem(part, 1);
            Parts.Set(_rod, s, tier);
            if (prev > 0) Give(p, s, prev);
            Changed();
            Plugin.Detail("[parts] fitted " + Parts.PartName(s, tier) + (prev > 0 ? " (gave back " + Parts.PartName(s, prev) + ")" : ""));
        }

        /// <summary>
        /// Returns early when the slot is empty (tier 0 or below) or the rod is no longer in the
        /// bag.
        /// </summary>
        private static void TakeOff(Player p, Parts.Slot s)
        {
            int prev = Parts.TierOn(_rod, s);
            if (prev <= 0 || !p.GetInventory().ContainsItem(_rod)) return;
            Parts.Set(_rod, s, 0);
            Give(p, s, prev);
            Changed();
            Plugin.Detail("[parts] took off " + Parts.PartName(s, prev));
        }

        /// <summary>
        /// After any change it redraws the rod on the stand, refreshes the held rod through
        /// RodLook, and plays the click.
        /// </summary>
        private static void Changed()
        {
            if (_stand != null) _stand.ShowRod(_rod);
            RodLook.RefreshHand();
            Click();
        }

        // The workbench's craft-done sound, played at the stand.
        private static void Click()
        {
            // The effect is looked up from the workbench prefab on each call, and nothing plays if
            // any step of that lookup yields null.
            GameObject bench = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_workbench") : null;
            CraftingStation cs = bench != null ? bench.GetComponent<CraftingStation>() : null;
            if (cs != null && cs.m_craftItemDoneEffects != null && _stand != null)
                cs.m_craftItemDoneEffects.Create(_stand.transform.position + Vector3.up, Quaternion.identity, null, 1f, -1, ZDOID.None);
        }

        // A part taken off goes to the bag, or down at the player's feet.
        private static void Give(Player p, Parts.Slot s, int tier)
        {
            GameObject prefab = Parts.Prefab(s, tier);
            if (prefab == null) return;
            Inventory inv = p.GetInventory();
            // If the bag has no room, or AddItem fails anyway, the part is spawned in the world
            // instead.
            if (inv.CanAddItem(prefab, 1) && inv.AddItem(prefab, 1)) return;
            UnityEngine.Object.Instantiate(prefab, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
        }

        // Textures for the glowing dots on the rod and the slot boxes.
        private static Texture2D Dot()
        {
            if (_dot != null) return _dot;
            _dot = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    // Distance from the texture centre in units of the 16-pixel radius.
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(16f, 16f)) / 16f;
                    // Fully lit out to d = 0.2, then fading: d = 0.9 gives 0.3 × 0.3 = 0.09, and
                    // d ≥ 1 gives 0.
                    float lit = Mathf.Clamp01((1f - d) * 3f) * Mathf.Clamp01(1.2f - d);
                    _dot.SetPixel(x, y, new Color(1f, 1f, 1f, lit));
                }
            _dot.Apply();
            // HideAndDontSave keeps the cached texture out of the hierarchy and alive across scene
            // loads.
            _dot.hideFlags = HideFlags.HideAndDontSave;
            return _dot;
        }

        private static Texture2D Box()
        {
            if (_box != null) return _box;
            _box = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // Distance outside the inner square from 9 to 54 on each axis, and zero inside
                    // it, so the corners round off with a radius of 9.
                    float dx = Mathf.Max(0f, Mathf.Max(9f - x, x - 54f));
                    float dy = Mathf.Max(0f, Mathf.Max(9f - y, y - 54f));
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // Alpha is 1 out to d = 8.5, 0.5 at d = 9 and 0 from d = 9.5; the pixel at
                    // (0,32) has d = 9, so it is half transparent.
                    float fill = Mathf.Clamp01(9f - d + 0.5f);
                    // A gold rim covers the rounded band past d = 6.5 and a 2-pixel border;
                    // everything inside it is dark at 0.88 alpha.
                    bool edge = d > 6.5f || x < 2 || y < 2 || x > 61 || y > 61;
                    _box.SetPixel(x, y, edge ? new Color(1f, 0.82f, 0.45f, fill) : new Color(0.07f, 0.06f, 0.05f, 0.88f * fill));
                }
            _box.Apply();
            _box.hideFlags = HideFlags.HideAndDontSave;
            return _box;
        }

        // ---------------------------------------------------------------- //
        //  Screen layout: a line per slot runs along the rod, its box off to one side.

        internal static void Draw()
        {
            // Called per GUI pass; it draws nothing unless the window is open with a rod and
            // stand, and the stand can report the rod's ends.
            if (!Open || _rod == null || _stand == null) return;
            Player p = Player.m_localPlayer;
            Camera cam = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
            if (p == null || cam == null || !_stand.RodEnds(out Vector3 gw, out Vector3 tw)) return;

            LogBook.Styles();
            Skin.Push();
            // Scales every size to the screen height against 1080 rows, so a 1440-row screen gives
            // s ≈ 1.33.
            float s = Screen.height / 1080f;
            float fade = Ease((Time.time - _openedAt) / 0.5f);
            Color prevColor = GUI.color;

            Vector2 g = ToScreen(cam, gw);
            Vector2 tp = ToScreen(cam, tw);
            // Sideways from the rod as the camera sees it, whichever way it happens to be pointing.
            Vector2 r = tp - g;
            // Rod ends less than 1 pixel apart give no usable direction, so straight up is used
            // instead.
            Vector2 along = r.sqrMagnitude > 1f ? (tp - g).normalized : Vector2.up;
            Vector2 fit = new Vector2(-along.y, along.x);
            // The perpendicular is turned to point right on screen, so a Side of +1 always places
            // the box to the right of the rod.
            if (fit.x < 0f) fit = -fit;
            float box = 76f * s;

            _hoverSlot = -1;
            Rect[] rects = new Rect[Parts.Slots.Length];
            Vector2 mouse = Event.current.mousePosition;
            for (int i = 0; i < Parts.Slots.Length; i++)
            {
                Vector2 onRod = Vector2.Lerp(g, tp, Along[i]);
                // Slot 0, for example, sits 55% of the way from the grip and has its box 110·s
                // pixels to the right.
                Vector2 center = onRod + fit * Side[i] * (110f * s);
                rects[i] = new Rect(center.x - box / 2f, center.y - box / 2f, box, box);
                // When boxes overlap, the last slot under the mouse wins the hover.
                if (rects[i].Contains(mouse)) _hoverSlot = i;
                GUI.color = new Color(1f, 0.82f, 0.45f, 0.55f * fade);
                Line(onRod, center, 2f * s);
                // The dot pulses between 0.4 and 1.0 alpha, times the fade, with each slot out of
                // phase by i.
                GUI.color = new Color(1f, 0.85f, 0.5f, (0.7f + 0.3f * Mathf.Sin(Time.time * 3f + i)) * fade);
                GUI.DrawTexture(new Rect(onRod.x - 9f * s, onRod.y - 9f * s, 18f * s, 18f * s), Dot());
            }
            // The boxes are drawn after every line and dot so that they cover them.
            for (int i = 0; i < Parts.Slots.Length; i++)
                SlotBox(p, i, rects[i], s, fade);

            Card(p, s, fade);
            // An open pick list takes the place of the hover hint.
            if (_pick >= 0) PickList(p, _pick, rects[_pick], s);
            else if (_hoverSlot >= 0) Hint(_hoverSlot, rects[_hoverSlot], s);

            GUI.color = prevColor;
            Skin.Pop();
        }

        private static Vector2 ToScreen(Camera cam, Vector3 w)
        {
            // Screen points count y up from the bottom and GUI counts down from the top, so y is
            // flipped.
            Vector3 v = cam.WorldToScreenPoint(w);
            return new Vector2(v.x, Screen.height - v.y);
        }

        private static void Line(Vector2 a, Vector2 b, float width)
        {
            // Rotates the GUI matrix about a, draws a flat strip of the full length, then restores
            // the matrix for later drawing.
            Matrix4x4 m = GUI.matrix;
            float ang = Mathf.Atan2(b.y - a.y, b.x - a.x) * Mathf.Rad2Deg;
            float len = Vector2.Distance(a, b);
            GUIUtility.RotateAroundPivot(ang, a);
            GUI.DrawTexture(new Rect(a.x, a.y - width / 2f, len, width), Texture2D.whiteTexture);
            GUI.matrix = m;
        }

        private static void SlotBox(Player p, int i, Rect r, float s, float fade)
        {
            Parts.Slot slot = Parts.Slots[i];
            int tier = Parts.TierOn(_rod, slot);
            // A hovered or picked box is drawn 5·s larger on each side, though clicks are still
            // tested against the unenlarged rect.
            bool live = _hoverSlot == i || _pick == i;
            Rect box = live ? new Rect(r.x - 5f * s, r.y - 5f * s, r.width + 10f * s, r.height + 10f * s) : r;
            GUI.color = new Color(1f, 1f, 1f, fade);
            GUI.DrawTexture(box, Box());
            float pad = box.width * 0.14f;
            Rect iconRect = new Rect(box.x + pad, box.y + pad, box.width - pad * 2f, box.height - pad * 2f);
            if (tier > 0)
            {
                GameObject prefab = Parts.Prefab(slot, tier);
                if (prefab != null) LogBook.DrawSprite(iconRect, prefab.GetComponent<ItemDrop>().m_itemData.GetIcon());
            }
            else
            {
                GUI.color = new Color(1f, 1f, 1f, 0.22f * fade);
                GUI.DrawTexture(iconRect, PartIcons.Empty(slot));
                GUI.color = new Color(1f, 1f, 1f, fade);
            }
            GUIStyle name = Centered(LogBook._head, 17);
            Shadowed(new Rect(box.x - 30f * s, box.yMax + 2f * s, box.width + 60f * s, 28f * s), Parts.SlotName(slot), name, new Color(1f, 0.86f, 0.5f, fade));
            if (Event.current.type == EventType.MouseDown && r.Contains(Event.current.mousePosition))
            {
                // A left click toggles this slot's pick list, and a right click takes the part off
                // and closes any list.
                if (Event.current.button == 0) _pick = _pick == i ? -1 : i;
                else if (Event.current.button == 1) { TakeOff(p, slot); _pick = -1; }
                // Consuming the event stops the same click from reaching other GUI below.
                Event.current.Use();
            }
        }

        // -------------------------------------------------------------- //
        //  Text, scaled to the screen and centred on its own box.

        private static readonly Dictionary<GUIStyle, GUIStyle> CenteredOf = new Dictionary<GUIStyle, GUIStyle>();

        /// <summary>
        /// Keeps a centred copy per source style so the LogBook styles are not altered, rebuilds it
        /// when the source's font changes, and rescales its size on each call.
        /// </summary>
        private static GUIStyle Centered(GUIStyle from, int size)
        {
            if (!CenteredOf.TryGetValue(from, out GUIStyle st) || st.font != from.font)
            {
                st = new GUIStyle(from) { alignment = TextAnchor.MiddleCenter, wordWrap = false, clipping = TextClipping.Overflow };
                CenteredOf[from] = st;
            }
            st.fontSize = Mathf.RoundToInt(size * Screen.height / 1080f);
            return st;
        }

        // Text with a dark shadow, so it reads wherever it lands.
        private static void Shadowed(Rect r, string text, GUIStyle st, Color col)
        {
            // The shadow is offset 1.5 pixels, with 0.85 of the text's alpha.
            Color prev = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.85f * col.a);
            GUI.Label(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), text, st);
            GUI.color = col;
            GUI.Label(r, text, st);
            GUI.color = prev;
        }

        private static void Hint(int i, Rect r, float s)
        {
            Parts.Slot slot = Parts.Slots[i];
            int tier = Parts.TierOn(_rod, slot);
            string head = tier > 0 ? Parts.PartName(slot, tier) : Parts.SlotName(slot) + ": empty";
            string effect = tier > 0 ? Parts.Effect(slot, tier) : "Click to fit a " + Parts.SlotName(slot).ToLowerInvariant() + ".";
            float w = 340f * s, h = 78f * s;
            // The card opens to the right of the box when the slot's Side is positive, and to the
            // left otherwise.
            Rect card = new Rect(Side[i] > 0f ? r.xMax + 12f * s : r.x - w - 12f * s, r.center.y - h / 2f, w, h);
            GUI.color = Color.white;
            GUI.Box(card, GUIContent.none, LogBook._bg);
            Scaled(LogBook._head, 18, s);
            GUI.Label(new Rect(card.x + 12f * s, card.y + 8f * s, w - 24f * s, 30f * s), head, LogBook._head);
            Scaled(LogBook._small, 15, s);
            GUI.Label(new Rect(card.x + 12f * s, card.y + 40f * s, w - 24f * s, 30f * s), effect, LogBook._small);
            // Puts back the font sizes that the Scaled calls above changed on shared LogBook
            // styles.
            Unscale();
        }

        private static void PickList(Player p, int i, Rect r, float s)
        {
            Parts.Slot slot = Parts.Slots[i];
            int worn = Parts.TierOn(_rod, slot);
            // Maps each tier to the first bag item for this slot at that tier, skipping the tier
            // already fitted.
            Dictionary<int, ItemDrop.ItemData> have = new Dictionary<int, ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                if (Parts.IsPart(it, out Parts.Slot ps, out int pt) && ps == slot && pt != worn && !have.ContainsKey(pt))
                    have[pt] = it;
            List<int> tiers = new List<int>(have.Keys);
            tiers.Sort();
            float row = 56f * s, w = 420f * s;
            // One row per tier on offer, plus a take-off row when a part is fitted.
            int rows = tiers.Count + (worn > 0 ? 1 : 0);
            // At least one row of height is kept so the "none in your bag" message has room.
            float h = 42f * s + Mathf.Max(1, rows) * row + 10f * s;
            // Kept 10 pixels inside the top and bottom of the screen, so a list beside a low box
            // slides up.
            Rect card = new Rect(Side[i] > 0f ? r.xMax + 12f * s : r.x - w - 12f * s, Mathf.Clamp(r.center.y - h / 2f, 10f, Screen.height - h - 10f), w, h);
            GUI.color = Color.white;
            GUI.Box(card, GUIContent.none, LogBook._bg);
            GUI.Box(card, GUIContent.none, LogBook._bg);
            Scaled(LogBook._head, 18, s);
            GUI.Label(new Rect(card.x + 12f * s, card.y + 8f * s, w - 24f * s, 30f * s), Parts.SlotName(slot), LogBook._head);
            Scaled(LogBook._row, 16, s);
            Scaled(LogBook._small, 14, s);
            Scaled(LogBook._text, 16, s);
            float y = card.y + 42f * s;
            if (rows == 0)
                GUI.Label(new Rect(card.x + 12f * s, y + 10f * s, w - 24f * s, 30f * s), "No " + Parts.SlotName(slot).ToLowerInvariant() + " in your bag. Make one at the forge.", LogBook._small);
            foreach (int tier in tiers)
            {
                Rect line = new Rect(card.x + 8f * s, y, w - 16f * s, row - 4f * s);
                if (GUI.Button(line, GUIContent.none, LogBook._row))
                {
                    Fit(p, slot, have[tier], tier);
                    _pick = -1;
                }
                // The icon and labels are drawn over the button after it, so the whole row acts as
                // the click area.
                LogBook.DrawSprite(new Rect(line.x + 6f * s, line.y + 4f * s, line.height - 8f * s, line.height - 8f * s), have[tier].GetIcon());
                GUI.Label(new Rect(line.x + line.height + 6f * s, line.y + 3f * s, line.width - line.height - 10f * s, 26f * s), Parts.PartName(slot, tier), LogBook._text);
                GUI.Label(new Rect(line.x + line.height + 6f * s, line.y + 27f * s, line.width - line.height - 10f * s, 22f * s), Parts.Effect(slot, tier), LogBook._small);
                y += row;
            }
            if (worn > 0)
            {
                Rect line = new Rect(card.x + 8f * s, y, w - 16f * s, row - 4f * s);
                if (GUI.Button(line, "Take off the " + Parts.PartName(slot, worn), LogBook._row))
                {
                    TakeOff(p, slot);
                    _pick = -1;
                }
            }
            Unscale();
        }

        // The rod's name and tier, the controls, and buttons to switch rods when there is more than one.
        private static void Card(Player p, float s, float fade)
        {
            float w = 640f * s;
            // The card is taller when there is more than one rod, to make room for the switch
            // buttons.
            float h = (Rods.Count > 1 ? 126f : 96f) * s;
            Rect card = new Rect((Screen.width - w) / 2f, Screen.height - h - 40f * s, w, h);
            GUI.color = new Color(1f, 1f, 1f, fade);
            GUI.Box(card, GUIContent.none, LogBook._bg);
            // The title style is rebuilt only when missing or when the LogBook title font has
            // changed; its size is set again on each draw.
            if (_cardTitle == null || _cardTitle.font != LogBook._title.font)
                _cardTitle = new GUIStyle(LogBook._title) { alignment = TextAnchor.UpperCenter };
            _cardTitle.fontSize = Mathf.RoundToInt(22f * s);
            GUI.Label(new Rect(card.x, card.y + 6f * s, w, 32f * s), Localization.instance.Localize(_rod.m_shared.m_name), _cardTitle);
            GUI.Label(new Rect(card.x, card.y + 40f * s, w, 24f * s), "Holds the fish of the " + Parts.TierPlaces(Rod.Tier(_rod)), Centered(LogBook._text, 16));
            GUI.Label(new Rect(card.x, card.y + 66f * s, w, 22f * s), "Click a slot to fit a part   ·   right click to take it off   ·   Esc or E to leave", Centered(LogBook._small, 14));
            if (Rods.Count > 1)
            {
                Scaled(LogBook._chip, 13, s);
                float bw = 150f * s;
                if (GUI.Button(new Rect(card.center.x - bw - 4f * s, card.y + 94f * s, bw, 26f * s), "< previous rod", LogBook._chip)) Next(-1);
                if (GUI.Button(new Rect(card.center.x + 4f * s, card.y + 94f * s, bw, 26f * s), "next rod >", LogBook._chip)) Next(1);
                Unscale();
            }
        }

        private static GUIStyle _cardTitle;

        private static void Next(int d)
        {
            // A rod not found in Rods counts as index 0; with 3 rods, stepping back from 0 gives
            // (0 - 1 + 3) % 3 = 2.
            int i = Rods.IndexOf(_rod);
            _rod = Rods[((i < 0 ? 0 : i) + d + Rods.Count) % Rods.Count];
            _pick = -1;
            if (_stand != null) _stand.ShowRod(_rod);
        }

        /// <summary>
        /// Original font sizes of the styles changed by Scaled since the last Unscale.
        /// </summary>
        private static readonly Dictionary<GUIStyle, int> Sizes = new Dictionary<GUIStyle, int>();

        private static void Scaled(GUIStyle st, int size, float s)
        {
            // Only the first Scaled call on a style records its size, so repeated calls still
            // restore the true original.
            if (!Sizes.ContainsKey(st)) Sizes[st] = st.fontSize;
            st.fontSize = Mathf.RoundToInt(size * s);
        }

        private static void Unscale()
        {
            // Restores every recorded size and forgets them, ready for the next Scaled call.
            foreach (var kv in Sizes) kv.Key.fontSize = kv.Value;
            Sizes.Clear();
        }
    }
}
