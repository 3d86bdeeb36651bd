// Stand-in for the game's small helpers (Utils, Localization, MessageHud, ZInput, ZCursor, Floating,
// LiquidType): written from how the mod calls them.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Gives the mod's calls into the game small working bodies over plain Unity: trimming prefab
/// names, searching children, pulling bodies, replacing tokens, recording messages, reading a fixed
/// key map and setting the cursor.
/// </summary>
public enum LiquidType { Water, All = 10 }

public static class Utils
{
    public enum IterativeSearchType { BreadthFirst, DepthFirst }

    // "Fish1(Clone)" is an instance of the prefab "Fish1".
    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOf('(');
        return (cut >= 0 ? name.Substring(0, cut) : name).Trim();
    }

    public static Transform FindChild(Transform parent, string name, IterativeSearchType searchType = IterativeSearchType.BreadthFirst)
    {
        if (searchType == IterativeSearchType.DepthFirst)
        {
            foreach (Transform c in parent)
            {
                if (c.name == name) return c;
                Transform found = FindChild(c, name, searchType);
                if (found != null) return found;
            }
            return null;
        }
        var queue = new Queue<Transform>();
        queue.Enqueue(parent);
        while (queue.Count > 0)
        {
            foreach (Transform c in queue.Dequeue())
            {
                if (c.name == name) return c;
                queue.Enqueue(c);
            }
        }
        return null;
    }

    // Draws a body toward a point: at the given speed once it is farther than targetDistance, easing
    // off within smoothDistance of it; force (0 to 1) is how much of the change is made each step.
    public static void Pull(Rigidbody body, Vector3 target, float targetDistance, float speed, float force, float smoothDistance, bool noUpForce = false)
    {
        if (body == null) return;
        Vector3 d = target - body.position;
        float dist = d.magnitude;
        if (dist < targetDistance || dist < 0.0001f) return;
        Vector3 want = d / dist * speed * Mathf.Clamp01((dist - targetDistance) / Mathf.Max(0.0001f, smoothDistance));
        Vector3 change = (want - body.linearVelocity) * Mathf.Clamp01(force);
        if (noUpForce && change.y > 0f) change.y = 0f;
        body.linearVelocity += change;
    }

    public static Camera GetMainCamera() { return Camera.main; }
}

public static class Floating
{
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.Water)
    {
        // Position, wave factor and liquid type are all ignored here, and one fixed level comes
        // back; the game instead reads the water or tar surface at the point, waves included.
        return VanillaWorld.WaterLevel;
    }
}

public class Localization
{
    public static Localization instance = new Localization();

    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public void AddWord(string key, string text) { m_words[key] = text; }

    // Every $token is replaced by its word; an unknown token stays as it is.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return Regex.Replace(text, @"\$[A-Za-z0-9_]+", m => m_words.TryGetValue(m.Value.Substring(1), out string w) ? w : m.Value);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { Center = 2 }

    public static MessageHud instance;

    /// <summary>Every message shown, localized, for the host and tests to read.</summary>
    public static readonly List<string> Shown = new List<string>();

    private void Awake() { instance = this; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        // Text is only recorded here, and amount and icon are ignored; the game draws the message
        // on the HUD.
        Shown.Add(Localization.instance.Localize(text));
    }
}

public static class ZInput
{
    /// <summary>
    /// Keys are fixed here, so a key the player rebinds in the game's settings is not followed.
    /// </summary>
    private static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        { "Use", KeyCode.E }, { "Hide", KeyCode.R }, { "Attack", KeyCode.Mouse0 }, { "Block", KeyCode.Mouse1 },
        { "Jump", KeyCode.Space }, { "Run", KeyCode.LeftShift }, { "Forward", KeyCode.W }, { "Backward", KeyCode.S },
        { "Left", KeyCode.A }, { "Right", KeyCode.D }, { "Inventory", KeyCode.Tab }, { "Map", KeyCode.M }
    };

    private static KeyCode Key(string name) { return s_buttons.TryGetValue(name, out KeyCode k) ? k : KeyCode.None; }

    public static bool GetButtonDown(string name) { return Key(name) != KeyCode.None && Input.GetKeyDown(Key(name)); }
    public static bool GetButton(string name) { return Key(name) != KeyCode.None && Input.GetKey(Key(name)); }
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) { return Input.GetKeyDown(key); }
    public static bool GetKey(KeyCode key, bool logWarning = true) { return Input.GetKey(key); }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() { return Internal_GetMouseScrollWheel(); }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static float Internal_GetMouseScrollWheel() { return Input.mouseScrollDelta.y; }
}

public static class ZCursor
{
    public static CursorLockMode LockState
    {
        get { return Cursor.lockState; }
        set { Cursor.lockState = value; }
    }

    public static void Show() { Cursor.visible = true; }
    public static void Hide() { Cursor.visible = false; }
}
