/*
 * Draws the cast power gauge while CastTweaks reports a wind-up, plus a square ring at the last
 * hook landing. The ring is drawn in raw screen pixels. The gauge is then laid out for a 1080-high
 * screen under a scaling GUI matrix, which is restored afterwards.
 */
using UnityEngine;

namespace Tidekeeper
{
    // The cast power meter, drawn while the cast is wound up, plus a ring
    // marking where the hook last landed.
    internal static class CastHud
    {
        private static GUIStyle _label, _mark;
        private static Texture2D _bg, _fill, _tick, _ring, _dot;

        internal static void Draw()
        {
            float t;
            // Nothing is drawn unless Drawing returns true; t sets both the fill width and the
            // percent label.
            if (!CastTweaks.Drawing(out t)) return;
            // Destroyed Unity objects compare equal to null, so a lost texture makes the whole set
            // be rebuilt.
            if (_label == null || _bg == null)
            {
                _bg   = FightHud.Tex(new Color(0.08f, 0.07f, 0.06f, 0.85f));
                _fill = FightHud.Tex(new Color(0.95f, 0.72f, 0.30f, 0.95f));
                _tick = FightHud.Tex(new Color(1f, 1f, 1f, 0.35f));
                _ring = FightHud.Tex(new Color(1f, 0.82f, 0.45f, 0.95f));
                _dot  = FightHud.Tex(new Color(0f, 0f, 0f, 0.6f));
                _label = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter, normal = { textColor = FightHud.Gold } };
                _mark  = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleLeft, normal = { textColor = FightHud.Gold } };
            }
            var cam = Utils.GetMainCamera();

            // The ring: where the hook landed, marked on the water. Drawn in
            // screen pixels, before the scaled GUI matrix is set.
            if (CastTweaks.LastHit && cam != null)
            {
                var sp = cam.WorldToScreenPoint(CastTweaks.LastLanding);
                // A positive z means the landing point is in front of the camera.
                if (sp.z > 0f)
                {
                    float px = Screen.height / 1080f;
                    // Screen points start at the bottom, GUI rects at the top, so y is flipped.
                    float x = sp.x, y = Screen.height - sp.y;
                    float r = 9f * px, w = 3f * px;
                    // At 1080p, r is 9 and w is 3, giving a 24-pixel dark backing square and four
                    // 3-pixel edges 18 pixels long.
                    GUI.DrawTexture(new Rect(x - r - w, y - r - w, 2f * (r + w), 2f * (r + w)), _dot);
                    GUI.DrawTexture(new Rect(x - r, y - r, 2f * r, w), _ring);
                    GUI.DrawTexture(new Rect(x - r, y + r - w, 2f * r, w), _ring);
                    GUI.DrawTexture(new Rect(x - r, y - r, w, 2f * r), _ring);
                    GUI.DrawTexture(new Rect(x + r - w, y - r, w, 2f * r), _ring);
                }
            }

            float s = Screen.height / 1080f;
            var oldM = GUI.matrix;
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(s, s, 1f));
            // For a 2560x1440 screen, s is about 1.333, so the virtual space is 1920x1080.
            float w2 = Screen.width / s, h2 = Screen.height / s;

            const float BarW = 340f;
            // On a 1080-high virtual screen, the bar's top sits at 669.6.
            var bar = new Rect((w2 - BarW) / 2f, h2 * 0.620f, BarW, 14f);
            GUI.DrawTexture(new Rect(bar.x - 3f, bar.y - 3f, BarW + 6f, 20f), _bg);
            // The fill is clamped to 0..1 so it stays inside the 340-wide bar.
            GUI.DrawTexture(new Rect(bar.x, bar.y, BarW * Mathf.Clamp01(t), 14f), _fill);

            // Quarter marks on the gauge.
            for (int i = 1; i < 4; i++)
                GUI.DrawTexture(new Rect(bar.x + BarW * i / 4f, bar.y, 1f, 14f), _tick);
            // A t of 0.456 rounds to "46%".
            GUI.Label(new Rect(bar.x, bar.y - 30f, BarW, 26f),
                "Cast power " + Mathf.RoundToInt(t * 100f) + "%", _label);

            GUI.matrix = oldM;
        }
    }
}
