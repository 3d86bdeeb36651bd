/*
 * Builds a catalogue of every fish prefab in the running scene and draws it as a scaled IMGUI
 * window with biome tabs, a fish list and a detail page. Show rebuilds the catalogue through
 * Refresh and then sets Open, after which Draw renders it each GUI frame. What each row and page
 * reveals depends on the local player's Journal record for that fish (seen, bait known, caught).
 * The static state (catalogue lists, selected entry, chosen tab, scroll positions, styles) is
 * shared by every call. The Harmony patches at the end hand the mouse to the window and block game
 * input and Esc while it, LogWheel or RodWindow is open.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Tidekeeper
{
    /// <summary>
    /// "Ægir's Log" - everything worth catching in this world, and what each fish will take. A fish
    /// you have never seen shows only as ???; a fish you have seen shows its name, its likes and
    /// where it lives; a fish you have landed shows all of that plus how many you have kept and let go.
    /// </summary>
    [HarmonyPatch]
    internal static class LogBook
    {
        internal class Entry
        {
            /// <summary>
            /// Prefab name of the fish; it is the key looked up in the Journal dictionary and the
            /// key used to find the selection again after a rebuild.
            /// </summary>
            public string Id;
            public string Name;
            public string Desc;
            public string Biome;
            public Sprite Icon;
            /// <summary>
            /// Localized bait name and first icon, in the same order as the fish's own bait
            /// settings, including baits that have no biome mapping.
            /// </summary>
            public List<KeyValuePair<string, Sprite>> Baits = new List<KeyValuePair<string, Sprite>>();
            public int Tier;
        }

        /// <summary>
        /// Checked at the top of Draw and by Busy; Show sets it, and the close button and Esc clear
        /// it.
        /// </summary>
        internal static bool Open;

        /// <summary>
        /// Window size in the 1080-high virtual space that Draw scales to the real screen.
        /// </summary>
        private const float W = 1120f;
        private const float H = 700f;
        private static readonly List<Entry> All = new List<Entry>();
        /// <summary>
        /// The entries of All that pass the current tab; rebuilt by Filter whenever the tab or the
        /// catalogue changes.
        /// </summary>
        private static readonly List<Entry> Shown = new List<Entry>();
        /// <summary>
        /// Only the biomes that at least one fish falls in, in BiomeOrder order; these become the
        /// tabs after All.
        /// </summary>
        private static readonly List<string> Biomes = new List<string>();
        /// <summary>
        /// Selected tab; null means the All tab.
        /// </summary>
        private static string _biome;
        /// <summary>
        /// Compared by reference against entries in Draw, so it must point into the current All
        /// list.
        /// </summary>
        private static Entry _sel;
        private static Vector2 _listScroll;
        private static Vector2 _detailScroll;
        private static int _caught;

        /// <summary>
        /// Which biome each bait belongs to.
        /// </summary>
        private static readonly Dictionary<string, string> BaitBiome = new Dictionary<string, string>
        {
            { "FishingBait",           "Meadows" },
            { "FishingBaitForest",     "Black Forest" },
            { "FishingBaitSwamp",      "Swamp" },
            { "FishingBaitCave",       "Mountains" },
            { "FishingBaitPlains",     "Plains" },
            { "FishingBaitOcean",      "Ocean" },
            { "FishingBaitMistlands",  "Mistlands" },
            { "FishingBaitAshlands",   "Ashlands" },
            { "FishingBaitDeepNorth",  "Deep North" },
        };

        /// <summary>
        /// Sets both the sort order of the catalogue and the order of the tabs; Other comes last
        /// and holds fish with no mapped bait.
        /// </summary>
        private static readonly string[] BiomeOrder = { "Meadows", "Black Forest", "Swamp",
            "Mountains", "Plains", "Ocean", "Mistlands", "Ashlands", "Deep North", "Other" };

        // ---------- styles ----------

        internal static GUIStyle _bg, _panel, _title, _text, _small, _row, _rowSel, _tab, _tabOn, _chip, _head, _right;
        private static readonly Color Gold = new Color(1f, 0.82f, 0.45f);
        private static bool _fonted;

        /// <summary>
        /// Refresh runs before Open is set, so the first Draw already has the rebuilt catalogue and
        /// counts.
        /// </summary>
        internal static void Show(Player p)
        {
            Refresh(p);
            Open = true;
        }

        // ---------- the catalogue, read off the live prefabs ----------

        private static void Refresh(Player p)
        {
            // Both lists are cleared before the scene check, so with no ZNetScene the log is left
            // empty rather than stale.
            All.Clear();
            Biomes.Clear();
            if (ZNetScene.instance == null) return;

            foreach (GameObject g in ZNetScene.instance.m_prefabs)
            {
                // Only prefabs carrying both a Fish and an ItemDrop become entries.
                Fish fish = g != null ? g.GetComponent<Fish>() : null;
                ItemDrop item = g != null ? g.GetComponent<ItemDrop>() : null;
                if (fish == null || item == null) continue;

                Entry e = new Entry
                {
                    Id = g.name,
                    Name = L(item.m_itemData.m_shared.m_name),
                    Desc = L(item.m_itemData.m_shared.m_description),
                    Tier = Rod.FishTier(fish),
                };
                Sprite[] icons = item.m_itemData.m_shared.m_icons;
                e.Icon = icons != null && icons.Length > 0 ? icons[0] : null;
                // Stays Other unless some bait below has a BaitBiome mapping.
                e.Biome = "Other";
                // Starts below zero so a mapped bait with a chance of 0 can still set the biome.
                float best = -1f;

                if (fish.m_baits != null)
                    foreach (Fish.BaitSetting set in fish.m_baits)
                    {
                        if (set == null || set.m_bait == null) continue;
                        Sprite[] bi = set.m_bait.m_itemData.m_shared.m_icons;
                        e.Baits.Add(new KeyValuePair<string, Sprite>(
                            L(set.m_bait.m_itemData.m_shared.m_name),
                            bi != null && bi.Length > 0 ? bi[0] : null));

                        // the most likely bait says where it is caught
                        string b;
                        // Strict greater-than keeps the first bait on a tie; for chances 0.5
                        // (Meadows bait) and 0.5 (Swamp bait) in that order, the biome stays
                        // Meadows.
                        if (set.m_chance > best && BaitBiome.TryGetValue(set.m_bait.name, out b))
                        {
                            best = set.m_chance;
                            e.Biome = b;
                        }
                    }
                All.Add(e);
            }

            // Every Biome value is either a BaitBiome value or Other, so each index is 0 to 9;
            // e.g. a Meadows fish (0) sorts before a Swamp fish (2), and two Meadows fish fall
            // back to a case-insensitive name comparison.
            All.Sort((a, b) =>
            {
                int oa = Array.IndexOf(BiomeOrder, a.Biome), ob = Array.IndexOf(BiomeOrder, b.Biome);
                if (oa != ob) return oa.CompareTo(ob);
                return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });

            // For each biome in order, the inner loop stops at the first matching fish, so each
            // biome is added at most once.
            foreach (string b in BiomeOrder)
                foreach (Entry e in All)
                    if (e.Biome == b) { Biomes.Add(b); break; }

            // Fish absent from the journal are simply not counted as caught.
            Dictionary<string, Journal.Entry> j = Journal.All(p);
            _caught = 0;
            foreach (Entry e in All)
            {
                Journal.Entry k;
                if (j.TryGetValue(e.Id, out k) && k.Caught) _caught++;
            }

            // re-find the open entry in the rebuilt list
            if (_sel != null)
            {
                Entry found = null;
                // If several entries share the Id the last one wins; if none matches the selection
                // becomes null and the detail page shows its prompt.
                foreach (Entry e in All) if (e.Id == _sel.Id) found = e;
                _sel = found;
            }
            // _biome is kept across rebuilds; if that biome no longer has fish, Shown comes out
            // empty and the list says Nothing here.
            Filter();
        }

        private static void Filter()
        {
            Shown.Clear();
            foreach (Entry e in All)
                if (_biome == null || e.Biome == _biome) Shown.Add(e);
        }

        private static Journal.Entry Known(Entry e)
        {
            Journal.Entry k;
            // A fish with no journal record gets a fresh Journal.Entry, so its defaults decide
            // what is revealed.
            return Journal.All(Player.m_localPlayer).TryGetValue(e.Id, out k) ? k : new Journal.Entry();
        }

        // ---------- rendering ----------

        internal static void Styles()
        {
            // Styles are rebuilt when missing or when the background texture has been destroyed,
            // and the font flag is reset so fonts are applied to the new styles.
            if (_bg == null || _bg.normal.background == null) { MakeStyles(); _fonted = false; }
            // Skin.Fonts is retried on every call until it returns true.
            if (!_fonted)
                _fonted = Skin.Fonts(_bg, _panel, _title, _head, _text, _small, _right,
                                     _row, _rowSel, _tab, _tabOn, _chip);
        }

        private static void MakeStyles()
        {
            _bg = new GUIStyle(GUI.skin.box)
            {
                border = new RectOffset(2, 2, 2, 2),
                normal = { background = Skin.Framed(new Color(0.08f, 0.07f, 0.06f, 0.94f),
                    new Color(0.95f, 0.72f, 0.30f, 0.55f)) },
            };
            _panel = new GUIStyle(GUI.skin.box)
            {
                border = new RectOffset(2, 2, 2, 2),
                normal = { background = Skin.Framed(new Color(0f, 0f, 0f, 0.35f),
                    new Color(0.95f, 0.72f, 0.30f, 0.16f)) },
                padding = new RectOffset(8, 8, 8, 8),
            };
            _title = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold,
                normal = { textColor = Gold } };
            _head = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold,
                normal = { textColor = Gold } };
            _text = new GUIStyle(GUI.skin.label) { fontSize = 15, wordWrap = true,
                normal = { textColor = new Color(0.92f, 0.90f, 0.85f) } };
            _small = new GUIStyle(GUI.skin.label) { fontSize = 12,
                normal = { textColor = new Color(0.70f, 0.68f, 0.62f) } };
            // Built from _small so it keeps that size and colour and only changes alignment.
            _right = new GUIStyle(_small) { alignment = TextAnchor.MiddleRight };
            _row = new GUIStyle(GUI.skin.button)
            {
                alignment = TextAnchor.MiddleLeft, fontSize = 15,
                padding = new RectOffset(44, 6, 2, 2),
                normal = { background = Tex(new Color(1f, 1f, 1f, 0.03f)), textColor = new Color(0.92f, 0.9f, 0.85f) },
                hover = { background = Tex(new Color(1f, 0.8f, 0.4f, 0.12f)), textColor = Color.white },
            };
            // Copies _row and only swaps the normal background, so hover stays the same on the
            // selected row.
            _rowSel = new GUIStyle(_row)
            {
                normal = { background = Tex(new Color(1f, 0.75f, 0.3f, 0.30f)), textColor = Color.white },
            };
            _tab = new GUIStyle(GUI.skin.button)
            {
                fontSize = 15,
                normal = { background = Tex(new Color(0f, 0f, 0f, 0.5f)), textColor = new Color(0.85f, 0.83f, 0.78f) },
                hover = { background = Tex(new Color(1f, 0.8f, 0.4f, 0.2f)), textColor = Color.white },
            };
            _tabOn = new GUIStyle(_tab)
            {
                normal = { background = Tex(new Color(0.95f, 0.72f, 0.3f, 0.85f)), textColor = Color.black },
                fontStyle = FontStyle.Bold,
            };
            // Unselected tabs use this smaller, tighter copy of _tab; _tabOn marks the selected
            // one.
            _chip = new GUIStyle(_tab) { fontSize = 13, padding = new RectOffset(4, 4, 2, 2) };
        }

        internal static void Draw()
        {
            if (!Open || Player.m_localPlayer == null) return;
            Styles();
            // Paired with Skin.Pop near the end of Draw; an early return between them would leave
            // it unpaired.
            Skin.Push();

            // Everything is laid out for a 1080-pixel-high screen and scaled; at 2560x1440 with
            // LogScale 1, fit is 1.333, the virtual canvas is 1920x1080, and the window sits at
            // (400, 190).
            float fit = (Screen.height / 1080f) * Plugin.LogScale.Value;
            // Restored at the end of Draw so other IMGUI drawing is not left scaled.
            Matrix4x4 saved = GUI.matrix;
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(fit, fit, 1f));
            float cw = Screen.width / fit, ch = Screen.height / fit;
            Rect r = new Rect((cw - W) / 2f, (ch - H) / 2f, W, H);

            GUI.Box(r, GUIContent.none, _bg);
            GUI.Box(r, GUIContent.none, _bg);

            GUILayout.BeginArea(new Rect(r.x + 14f, r.y + 10f, W - 28f, H - 20f));
            GUILayout.BeginHorizontal();
            GUILayout.Label("Ægir's Log", _title);
            GUILayout.FlexibleSpace();
            GUILayout.Label(_caught + " of " + All.Count + " fish caught   ·   " + Plugin.LogKey.Value + " or Esc to close",
                _small);
            if (GUILayout.Button("✕", _tab, GUILayout.Width(32f))) Open = false;
            GUILayout.EndHorizontal();

            Rule(0.35f);
            GUILayout.Space(6f);

            GUILayout.BeginHorizontal();

            // ---- left: biome tabs over the fish list ----------------------
            GUILayout.BeginVertical(GUILayout.Width(470f));
            GUILayout.BeginHorizontal();
            // Counts tabs drawn so far, All included, so rows hold five tabs; All plus ten biomes
            // gives rows of 5, 5 and 1, and five 88-wide tabs fit the 470-wide column.
            int n = 0;
            // Changing tab re-filters and scrolls the list back to the top.
            if (Tab("All", _biome == null)) { _biome = null; Filter(); _listScroll = Vector2.zero; }
            n++;
            foreach (string b in Biomes)
            {
                // wrap the tab row
                if (n % 5 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
                if (Tab(b, _biome == b)) { _biome = b; Filter(); _listScroll = Vector2.zero; }
                n++;
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(4f);

            // The vertical scrollbar is always shown and the horizontal one never.
            _listScroll = GUILayout.BeginScrollView(_listScroll, false, true,
                GUIStyle.none, GUI.skin.verticalScrollbar, _panel);
            if (Shown.Count == 0)
                GUILayout.Label("Nothing here.", _small);

            string heading = null;
            foreach (Entry e in Shown)
            {
                // Headings only appear on the All tab; since Shown keeps the biome sort, each
                // biome heading is printed once.
                if (_biome == null && e.Biome != heading)
                {
                    heading = e.Biome;
                    GUILayout.Label(e.Biome, _small);
                }

                Journal.Entry k = Known(e);
                GUIContent row = new GUIContent(k.Seen ? e.Name : "???");
                Rect rr = GUILayoutUtility.GetRect(row, _row, GUILayout.Height(36f));
                // The button is drawn first so the portrait and stats below are painted on top of
                // it.
                if (GUI.Button(rr, row, e == _sel ? _rowSel : _row)) { _sel = e; _detailScroll = Vector2.zero; }

                // the fish's portrait, with the catch stats at the row's right
                DrawSprite(new Rect(rr.x + 6f, rr.y + 3f, 30f, 30f), e.Icon, !k.Seen);

                // Right-side items are placed from the row's right edge leftwards.
                float rx = rr.xMax - 6f;
                if (k.Caught)
                {
                    GUI.Label(new Rect(rx - 120f, rr.y + 9f, 120f, 20f), k.BestCm.ToString("0") + " cm", _right);
                    // Shifts 126 to the left of the cm label so the bait icon sits beside it
                    // instead of over it.
                    rx -= 126f;
                }
                // Shows the first bait in the fish's own list, which need not be the one that set
                // its biome.
                if (k.Bait && e.Baits.Count > 0)
                    DrawSprite(new Rect(rx - 26f, rr.y + 5f, 26f, 26f), e.Baits[0].Value, false);
            }
            GUILayout.EndScrollView();
            GUILayout.EndVertical();

            GUILayout.Space(12f);

            // ---- right: the chosen fish's page ----------------------------
            GUILayout.BeginVertical(_panel);
            _detailScroll = GUILayout.BeginScrollView(_detailScroll);
            if (_sel == null)
                GUILayout.Label(
                    "Pick a fish on the left.\n\n" +
                    "A fish shows its name once it swims near your float, what it likes once it takes your bait, " +
                    "and its whole page once you land it (kept or let go).", _text);
            else
                Detail(_sel);
            GUILayout.EndScrollView();
            GUILayout.EndVertical();

            GUILayout.EndHorizontal();
            GUILayout.EndArea();
            Skin.Pop();
            GUI.matrix = saved;
        }

        /// <summary>
        /// The selected tab uses _tabOn; all others use the smaller _chip style.
        /// </summary>
        private static bool Tab(string label, bool on)
        {
            return GUILayout.Button(label, on ? _tabOn : _chip, GUILayout.Height(26f), GUILayout.Width(88f));
        }

        private static void Detail(Entry e)
        {
            Journal.Entry k = Known(e);

            // portrait in a slot, at the page's own scale
            GUILayout.BeginHorizontal();
            // Fixed 96x96 slot; the sprite is inset 6 pixels on each side, giving 84x84.
            Rect portrait = GUILayoutUtility.GetRect(96f, 96f, GUILayout.Width(96f), GUILayout.Height(96f));
            Skin.Slot(portrait);
            DrawSprite(new Rect(portrait.x + 6f, portrait.y + 6f, 84f, 84f), e.Icon, !k.Seen);
            GUILayout.Space(10f);
            GUILayout.BeginVertical();
            GUILayout.Label(k.Seen ? e.Name : "???", _title);
            GUILayout.Label(e.Biome + (k.Caught ? "   ·   caught" : k.Seen ? "   ·   seen, not caught yet" : "   ·   not seen yet"), _small);
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            GUILayout.Space(6f);
            Rule(0.3f);
            GUILayout.Space(6f);

            // An unseen fish stops here, so its likes, dish and catch stats stay hidden.
            if (!k.Seen)
            {
                GUILayout.Label("Something swims in these waters that you have never seen. Cast your float where fish gather.", _text);
                return;
            }

            // The description appears only once the fish is caught, and a text beginning with [ is
            // not shown.
            if (k.Caught && !string.IsNullOrEmpty(e.Desc) && !e.Desc.StartsWith("["))
            {
                GUILayout.Label(e.Desc, _text);
                GUILayout.Space(8f);
            }

            Head("Likes");
            // Bait knowledge is separate from catching; once known, every bait the fish takes is
            // listed, not only the one that set its biome.
            if (!k.Bait)
            {
                GUILayout.Label("You don't know yet. It hasn't taken your bait.", _small);
            }
            else
            {
                foreach (KeyValuePair<string, Sprite> bp in e.Baits)
                {
                    GUILayout.BeginHorizontal();
                    Rect ir = GUILayoutUtility.GetRect(28f, 28f, GUILayout.Width(28f), GUILayout.Height(28f));
                    DrawSprite(ir, bp.Value, false);
                    GUILayout.Label(bp.Key, _text);
                    GUILayout.EndHorizontal();
                }
            }

            // No dish section unless Plugin.Dishes is on and Dishes.ForFish finds a dish for this
            // prefab.
            Dishes.Dish dish = Plugin.Dishes.Value ? Dishes.ForFish(e.Id) : null;
            if (dish != null)
            {
                GUILayout.Space(10f);
                Head("Dish");
                GUILayout.Label(k.Caught ? dish.Title + " (cauldron). " + dish.Bonus
                    : "Catch one to learn a " + dish.Biome + " dish.", _text);
            }

            GUILayout.Space(10f);
            Head("Your catches");
            // Before a catch only escapes are mentioned, and only when there were any.
            if (!k.Caught)
                GUILayout.Label("None yet." + (k.Escaped > 0 ? "  " + k.Escaped + " got away." : ""), _small);
            else
            {
                Line("Kept", k.Kept.ToString());
                Line("Let go", k.Released.ToString());
                Line("Got away", k.Escaped.ToString());
                GUILayout.Space(10f);
                Head("Your best");
                Line("Longest", k.BestCm.ToString("0.0") + " cm");
                Line("Heaviest", Journal.Weight(k.BestKg));
            }
        }

        private static void Rule(float alpha)
        {
            // A one-pixel strip across the full layout width, drawn in Skin.Gold at the given
            // alpha.
            Rect r = GUILayoutUtility.GetRect(1f, 1f, GUILayout.ExpandWidth(true), GUILayout.Height(1f));
            Skin.Line(r, new Color(Skin.Gold.r, Skin.Gold.g, Skin.Gold.b, alpha));
        }

        private static void Head(string text)
        {
            GUILayout.Label(text, _head);
            // a short gold tick under each heading
            Rect r = GUILayoutUtility.GetRect(1f, 1f, GUILayout.ExpandWidth(true), GUILayout.Height(1f));
            // The underline is capped at 160 pixels so it stays short under wide headings.
            Skin.Line(new Rect(r.x, r.y, Mathf.Min(r.width, 160f), 1f),
                new Color(Skin.Gold.r, Skin.Gold.g, Skin.Gold.b, 0.45f));
            GUILayout.Space(4f);
        }

        private static void Line(string what, string value)
        {
            GUILayout.BeginHorizontal();
            // The 140-pixel label column lines up the values of consecutive Line calls.
            GUILayout.Label(what, _text, GUILayout.Width(140f));
            GUILayout.Label(value, _text);
            GUILayout.EndHorizontal();
        }

        private static string L(string s)
        {
            // Null or empty yields an empty string; without a Localization instance the raw token
            // is returned unchanged.
            if (string.IsNullOrEmpty(s)) return "";
            return Localization.instance != null ? Localization.instance.Localize(s) : s;
        }

        internal static void DrawSprite(Rect r, Sprite sp, bool shadow = false)
        {
            // Entries without an icon draw nothing rather than failing.
            if (sp == null || sp.texture == null) return;
            Texture2D t = sp.texture;
            Rect tr = sp.textureRect;
            Color saved = GUI.color;
            // The near-black tint turns the icon into a silhouette for fish not yet seen.
            if (shadow) GUI.color = new Color(0f, 0f, 0f, 0.90f);
            // Converts the sprite's pixel rectangle into 0-1 texture coordinates so only its
            // region of a shared atlas is drawn; a 64x64 sprite at x 64 in a 256-wide texture maps
            // to u 0.25, width 0.25.
            GUI.DrawTextureWithTexCoords(r, t, new Rect(tr.x / t.width, tr.y / t.height,
                tr.width / t.width, tr.height / t.height));
            // Restored so the tint does not leak into later GUI drawing.
            GUI.color = saved;
        }

        internal static Texture2D Tex(Color c)
        {
            Texture2D t = new Texture2D(1, 1);
            t.SetPixel(0, 0, c);
            t.Apply();
            // HideAndDontSave keeps these 1x1 style textures out of the hierarchy, out of saved
            // data and out of unused-asset unloading.
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        // ---------- input takeover, so the window is driven with the mouse ----------

        internal static bool Busy { get { return Open || LogWheel.Open || RodWindow.Open; } }

        /// <summary>
        /// Runs after the camera's own mouse capture step so, while any window is open, the cursor
        /// ends up unlocked and visible each frame.
        /// </summary>
        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture"), HarmonyPostfix]
        private static void FreeCursor()
        {
            if (!Busy) return;
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }

        [HarmonyPatch(typeof(PlayerController), "TakeInput"), HarmonyPrefix]
        private static bool NoControl(ref bool __result)
        {
            // Skipping the original with a false result stops movement and camera input while a
            // window is open.
            if (!Busy) return true;
            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(Player), "TakeInput"), HarmonyPrefix]
        private static bool NoHotkeys(ref bool __result)
        {
            // Same takeover for the player's own input, which covers hotkeys.
            if (!Busy) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// Reports no scroll while a window is open, so the wheel scrolls the lists instead of
        /// zooming the camera.
        /// </summary>
        [HarmonyPatch(typeof(ZInput), "GetMouseScrollWheel"), HarmonyPrefix]
        private static bool NoZoom(ref float __result)
        {
            if (!Busy) return true;
            __result = 0f;
            return false;
        }

        /// <summary>
        /// The inner scroll getter is patched as well, with the same zero result.
        /// </summary>
        [HarmonyPatch(typeof(ZInput), "Internal_GetMouseScrollWheel"), HarmonyPrefix]
        private static bool NoZoomInner(ref float __result) => NoZoom(ref __result);

        /// <summary>
        /// Runs before Menu.Update; when it returns false that frame's menu update is skipped.
        /// </summary>
        [HarmonyPatch(typeof(Menu), "Update"), HarmonyPrefix]
        private static bool EscCloses()
        {
            // Esc closes all three windows at once and the skipped Menu.Update keeps the game menu
            // from opening on the same press.
            if (Busy && ZInput.GetKeyDown(KeyCode.Escape, true))
            {
                Open = false;
                LogWheel.Open = false;
                RodWindow.Close();
                return false;
            }
            return true;
        }
    }
}
