/*
 * Draws the fishing fight overlay with Unity's immediate-mode GUI from the state in Fight.Shown,
 * and does nothing when that state or the local player is missing. Draw builds the shared styles
 * and 1×1 textures on first use, then scales the GUI matrix so layout can be written in units of a
 * 1080-pixel-high screen. While the catch hangs it draws the keep/release card and the banner.
 * Otherwise it draws the tension bar with a prompt and the line length. Each path restores the GUI
 * matrix before it returns.
 */
using UnityEngine;

namespace Tidekeeper
{
    // On-screen feedback for the reel: a tension bar with the green zone called out, a line length
    // readout, the keep/release card while the catch hangs on the line, and the catch banner.
    internal static class FightHud
    {
        internal static readonly Color Gold = new Color(1f, 0.82f, 0.45f);
        internal static readonly Color Text = new Color(0.92f, 0.9f, 0.85f);
        internal static readonly Color Grey = new Color(0.7f, 0.68f, 0.62f);

        private static GUIStyle _label;
        private static GUIStyle _small;
        private static GUIStyle _hint;
        private static GUIStyle _title;
        private static GUIStyle _banner;
        private static GUIStyle _bannerSub;
        private static GUIStyle _key;
        private static GUIStyle _keyText;
        private static GUIStyle _pct;
        private static Texture2D _bg, _panel, _slack, _ok, _warn, _top, _mark, _keyBg, _line, _good, _zoneGreen, _zoneRed, _needle;

        private static void Styles()
        {
            // Runs on every draw but builds only once; the styles copy GUI.skin.label, which is
            // why they are built lazily here.
            if (_label != null && _bg != null) return;
            _bg = Tex(new Color(0.08f, 0.07f, 0.06f, 0.94f));
            _panel = Tex(new Color(0f, 0f, 0f, 0.35f));
            _slack = Tex(new Color(0.55f, 0.55f, 0.55f, 0.9f));
            _ok = Tex(new Color(0.95f, 0.72f, 0.3f, 0.95f));
            _warn = Tex(new Color(1f, 0.45f, 0.15f, 0.95f));
            _top = Tex(new Color(0.9f, 0.12f, 0.08f, 1f));
            _mark = Tex(new Color(1f, 1f, 1f, 0.5f));
            _good = Tex(new Color(0.5f, 0.85f, 0.35f, 0.95f));
            _zoneGreen = Tex(new Color(0.3f, 0.6f, 0.25f, 0.35f));
            _zoneRed = Tex(new Color(0.7f, 0.15f, 0.1f, 0.35f));
            _needle = Tex(new Color(1f, 1f, 1f, 0.95f));
            _keyBg = Tex(new Color(0.95f, 0.72f, 0.3f, 0.85f));
            _line = Tex(new Color(1f, 0.82f, 0.45f, 0.35f));
            // The text colour of _label is shared and changed per frame by Draw and DrawHang, so
            // each caller sets it before drawing a label.
            _label = new GUIStyle(GUI.skin.label) { fontSize = 20, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = Gold } };
            _small = new GUIStyle(GUI.skin.label) { fontSize = 14, alignment = TextAnchor.MiddleRight, normal = { textColor = Text } };
            _pct = new GUIStyle(_small) { alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold };
            _hint = new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.MiddleCenter, normal = { textColor = Grey } };
            _title = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = Gold } };
            _key = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.black } };
            _keyText = new GUIStyle(GUI.skin.label) { fontSize = 16, alignment = TextAnchor.MiddleLeft, normal = { textColor = Text } };
        }

        internal static void Draw()
        {
            var st = Fight.Shown;
            if (st == null || Player.m_localPlayer == null) { return; }
            Styles();
            // Example: a 3840×2160 screen gives s = 2, so sw = 1920 and sh = 1080, and all rects
            // below are in those units.
            float s = Screen.height / 1080f;  // scale like the rest of the UI on high-res screens
            var old = GUI.matrix;
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(s, s, 1f));
            float sw = Screen.width / s;
            float sh = Screen.height / s;
            // While hanging, the tension bar and prompts are skipped, and the banner is only ever
            // drawn on this path.
            if (st.Hanging)
            {
                DrawHang(st, sw, sh);
                DrawBanner(st, sw, sh, s);
                // The matrix must be restored before this early return, or later GUI code would
                // stay scaled.
                GUI.matrix = old;
                return;
            }
            // A 440-unit bar, centred, at 62% of the height; with sw = 1920 and sh = 1080 it sits
            // at x = 740, y = 669.6.
            var r = new Rect((sw - 440f) / 2f, sh * 0.62f, 440f, 20f);
            // The jitter moves r itself, so the backdrop, zones, needle and both labels shake
            // together.
            if (Time.time < Fight.ShakeUntil) { r.x += Random.Range(-4f, 4f); r.y += Random.Range(-3f, 3f); }
            // The backdrop overhangs the bar by 4 units on every side.
            GUI.DrawTexture(new Rect(r.x - 4f, r.y - 4f, r.width + 8f, r.height + 8f), _bg);
            // The bounds are fractions of the bar width: green from GreenFrom up to RedFrom, red
            // from RedFrom to the end.
            const float zoneStart = Fight.GreenFrom, zoneEnd = Fight.RedFrom;
            GUI.DrawTexture(new Rect(r.x + r.width * zoneStart, r.y, r.width * (zoneEnd - zoneStart), r.height), _zoneGreen);
            GUI.DrawTexture(new Rect(r.x + r.width * zoneEnd, r.y, r.width * (1f - zoneEnd), r.height), _zoneRed);
            // Clamping keeps the fill and needle inside the bar even when tension runs past 1.
            float ten = Mathf.Clamp01(st.Tension);
            // Grey below the green zone, green inside it, orange past RedFrom, and red only once
            // the clamped tension reaches 1.
            var col = ten < zoneStart ? _slack : ten < zoneEnd ? _good : (ten >= 1f ? _top : _warn);
            GUI.DrawTexture(new Rect(r.x, r.y + 4f, r.width * ten, r.height - 8f), col);
            // A 4-unit needle centred on the end of the fill, 3 units taller than the bar above
            // and below.
            GUI.DrawTexture(new Rect(r.x + r.width * ten - 2f, r.y - 3f, 4f, r.height + 6f), _needle);
            // The first matching case wins, so over-tension outranks snags, and the head shake,
            // rush and surge prompts outrank the zone hints.
            string msg; Color mc = Gold;
            if (st.OverTime > 0f) { msg = "Ease off!"; mc = new Color(1f, 0.3f, 0.2f); }
            else if (st.Freeing || st.SnagTime > 0.6f) { msg = "Snagged! Keep reeling to pull it free"; mc = new Color(1f, 0.75f, 0.35f); }
            else if (st.Phase == 3) { msg = "Head shake! Light taps"; mc = new Color(1f, 0.85f, 0.3f); }
            else if (st.Phase == 4) { msg = "It's swimming at you! Reel in fast!"; mc = new Color(0.45f, 0.85f, 1f); }
            else if (st.Phase == 1) { msg = st.Reeling ? "Surge! Let go!" : "Surge! Wait for it..."; mc = new Color(1f, 0.5f, 0.25f); }
            else if (ten >= zoneEnd) { msg = "Too tight: ease off"; mc = new Color(1f, 0.45f, 0.2f); }
            else if (ten < zoneStart) { msg = st.SlackTime > 1.5f ? "Slack line: reel in!" : "Line is loose: reel in"; mc = new Color(0.8f, 0.8f, 0.8f); }
            else if (st.Phase == 2) { msg = st.Reeling ? "Tired: keep reeling!" : "Tired: reel in fast!"; mc = new Color(0.6f, 1f, 0.5f); }
            else msg = st.Reeling ? "Reeling in..." : "Reel in";
            // Set every frame because DrawHang leaves its own colour on the same style.
            _label.normal.textColor = mc;
            GUI.Label(new Rect(r.x, r.y - 34f, r.width, 30f), msg, _label);
            // One decimal place, e.g. 12.345 shows as "12.3 m", right-aligned under the bar.
            GUI.Label(new Rect(r.x, r.y + r.height + 4f, r.width, 22f), st.Line.ToString("0.0") + " m", _small);
            GUI.matrix = old;
        }

        // the decision card shown while the catch hangs on the line: keep or release, with a bar
        // counting down until it wriggles free
        private static void DrawHang(FightState st, float sw, float sh)
        {
            // Example: with sh = 1080 the 200-unit card spans y = 864 to 1064.
            float w = 380f, pad = 14f;
            var panel = new Rect((sw - w) / 2f, sh * 0.8f, w, 200f);
            GUI.DrawTexture(panel, _bg);
            GUI.DrawTexture(panel, _bg);
            GUI.DrawTexture(new Rect(panel.x, panel.y, w, 2f), _line);  // hairline at the top edge
            // Falls back to "Fish" when there is no fish object to name.
            string nm = st.Fish != null ? Localization.instance.Localize(st.Fish.GetHoverName()) : "Fish";
            GUI.Label(new Rect(panel.x, panel.y + 10f, w, 30f), nm, _title);
            // Length is rounded to whole centimetres.
            GUI.Label(new Rect(panel.x, panel.y + 38f, w, 18f), "Level " + st.Quality + "  -  " + st.LenCm.ToString("0") + " cm  -  " + Journal.Weight(st.Kg), _hint);
            // When both flags are set, the first-catch text is shown.
            if (st.FirstCatch || st.NewRecord)
            {
                _label.normal.textColor = Gold;
                GUI.Label(new Rect(panel.x, panel.y + 58f, w, 26f), st.FirstCatch ? "First one in the log!" : "New record!", _label);
            }
            var box = new Rect(panel.x + pad, panel.y + 92f, w - 2f * pad, 64f);
            GUI.DrawTexture(box, _panel);
            const float liftDuration = 0.7f;
            // For the first 0.7 s after HangStart the key prompts are replaced by "Lifting...".
            if (Time.time - st.HangStart < liftDuration)
            {
                GUI.Label(new Rect(box.x, box.y, box.width, box.height), "Lifting...", _hint);
            }
            else
            {
            float half = box.width / 2f;
            // The key captions are localised key-binding tokens, so they show whatever the player
            // has bound.
            Choice(new Rect(box.x + 10f, box.y + 18f, half - 14f, 28f), Localization.instance.Localize("$KEY_Use"), "Keep it");
            Choice(new Rect(box.x + half + 4f, box.y + 18f, half - 14f, 28f), Localization.instance.Localize("$KEY_Hide"), "Let it go");
            }
            const float window = Fight.HangSeconds;
            // The fraction left runs from 1 at HangStart down to 0 once HangSeconds have passed,
            // and is clamped at 0 after that.
            float left = Mathf.Clamp01(1f - (Time.time - st.HangStart) / window);
            // After ThrashAfter seconds the bar turns orange and the hint warns, while the bar
            // keeps shrinking.
            bool wriggling = Time.time - st.HangStart > Fight.ThrashAfter;
            var bar = new Rect(panel.x + pad, panel.y + 168f, w - 2f * pad, 8f);
            GUI.DrawTexture(bar, _panel);
            GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * left, bar.height), wriggling ? _warn : _ok);
            GUI.Label(new Rect(panel.x, panel.y + 178f, w, 18f), wriggling ? "It's wriggling off the hook!" : "Decide before it wriggles free", _hint);
        }

        // "NEW FISH!"/"NEW RECORD!" banner with the fish icon, popping in, then breathing and
        // tilting gently before it fades out
        private static void DrawBanner(FightState st, float sw, float sh, float s)
        {
            float t = Time.time - st.BannerAt;
            // Shown only between 0 and 5 s after BannerAt, and only for a first catch or a new
            // record.
            if (t < 0f || t > 5f || (!st.FirstCatch && !st.NewRecord)) return;
            // The banner styles are built apart from Styles, on the first frame a banner appears.
            if (_banner == null)
            {
                _banner = new GUIStyle(GUI.skin.label) { fontSize = 46, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = Gold } };
                _bannerSub = new GUIStyle(GUI.skin.label) { fontSize = 22, alignment = TextAnchor.MiddleCenter, normal = { textColor = Text } };
            }
            // Full opacity for 4 s, then linear to zero at 5 s; at t = 4.5 the fade is 0.5.
            float fade = t < 4f ? 1f : 1f - (t - 4f);
            float pop;  // punches in
            if (t < 0.45f)
            {
                // k runs from -1 to 0 over 0.45 s. pop starts at 0, overshoots to about 1.12 near
                // t = 0.25, and settles at exactly 1 at t = 0.45.
                float k = t / 0.45f - 1f;
                pop = 1f + 2.9f * k * k * k + 1.9f * k * k;
            }
            else
            {
                pop = 1f;
            }
            // easeIn ramps from 0 to 1 between 0.3 s and 0.9 s, so breathing and tilt ease in from
            // zero.
            float easeIn = Mathf.SmoothStep(0f, 1f, (t - 0.3f) / 0.6f);  // breathing after the pop
            // The scale swings by ±4.5% once fully eased in.
            float breathe = 1f + 0.045f * Mathf.Sin(t * 3.1f) * easeIn;
            // The two sines add up to a wobble of at most 5.7 degrees.
            float tilt = (4.5f * Mathf.Sin(t * 2.3f) + 1.2f * Mathf.Sin(t * 5.7f + 1f)) * easeIn;
            var oldCol = GUI.color; var oldGui = GUI.matrix;  // both restored around the scaled pass
            var piv = new Vector2(sw / 2f, sh * 0.2f);
            // The pivot is converted to screen pixels, since the pivot helpers act on top of the
            // already scaled matrix.
            var pivUI = new Vector2(piv.x * s, piv.y * s);
            GUIUtility.ScaleAroundPivot(new Vector2(pop * breathe, pop * breathe), pivUI);
            GUIUtility.RotateAroundPivot(tilt, pivUI);
            // A 620×150 panel centred on the pivot at 20% of the screen height.
            var panel = new Rect(piv.x - 310f, piv.y - 75f, 620f, 150f);
            // The background takes 90% of the fade alpha, while the icon and text below use the
            // full fade.
            GUI.color = new Color(1f, 1f, 1f, fade * 0.9f);
            GUI.DrawTexture(panel, _bg);
            GUI.DrawTexture(new Rect(panel.x, panel.y, panel.width, 3f), _keyBg);  // gold bezel
            GUI.DrawTexture(new Rect(panel.x, panel.y + panel.height - 3f, panel.width, 3f), _keyBg);
            GUI.color = new Color(1f, 1f, 1f, fade);
            var item = st.Fish != null ? st.Fish.GetComponent<ItemDrop>() : null;
            var icon = item != null ? item.m_itemData.GetIcon() : null;
            if (icon != null)
            {
                var ir = new Rect(panel.x + 24f, panel.y + 23f, 104f, 104f);
                var tex = icon.texture;
                // The icon may sit inside a larger atlas, so its pixel rect is divided by the
                // texture size to give 0–1 texture coordinates.
                var uv = new Rect(icon.textureRect.x / tex.width, icon.textureRect.y / tex.height, icon.textureRect.width / tex.width, icon.textureRect.height / tex.height);
                GUI.DrawTextureWithTexCoords(ir, tex, uv);
            }
            float tx = panel.x + 140f;
            GUI.Label(new Rect(tx, panel.y + 22f, 460f, 60f), st.FirstCatch ? "NEW FISH!" : "NEW RECORD!", _banner);
            string nm = st.Fish != null ? Localization.instance.Localize(st.Fish.GetHoverName()) : "Fish";
            GUI.Label(new Rect(tx, panel.y + 84f, 460f, 30f), nm + "  -  " + st.LenCm.ToString("0") + " cm  -  " + Journal.Weight(st.Kg), _bannerSub);
            // Restores the colour and the tilted matrix; Draw then restores its own scaled matrix
            // after this returns.
            GUI.color = oldCol;
            GUI.matrix = oldGui;
        }

        private static void Choice(Rect r, string key, string what)
        {
            // The key cap is the caption width plus 12 units, but never narrower than 30 units.
            float kw = Mathf.Max(30f, _key.CalcSize(new GUIContent(key)).x + 12f);
            GUI.DrawTexture(new Rect(r.x, r.y, kw, r.height), _keyBg);
            GUI.Label(new Rect(r.x, r.y, kw, r.height), key, _key);
            // The description starts 8 units right of the cap and takes the rest of the width.
            GUI.Label(new Rect(r.x + kw + 8f, r.y, r.width - kw - 8f, r.height), what, _keyText);
        }

        internal static Texture2D Tex(Color c)
        {
            // A 1×1 texture stretched by DrawTexture works as a solid-colour fill.
            var t = new Texture2D(1, 1);
            t.SetPixel(0, 0, c);
            t.Apply();
            // HideAndDontSave keeps the texture out of the hierarchy and stops it from being
            // unloaded with a scene.
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }
    }
}
