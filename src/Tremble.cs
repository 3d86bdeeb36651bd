using UnityEngine;
using HarmonyLib;
using System.Reflection;

namespace Tidekeeper;

/// <summary>
/// Local body language for the fight, seen by this client only: the model's
/// root jitters for a moment after a hard pull, and while the reel digs in
/// the player's Character.m_sliding is held on for the continuous-effects
/// update that reads it.
/// </summary>
[HarmonyPatch]
internal static class Tremble
{
    static bool Digging(Character c)
    {
        // Only the local player, and only at tension 0.6 or more or during a surge.
        return c == Player.m_localPlayer
            && Fight.Active && !Fight.Shown.Hanging
            // Only while the reel is working against a taut line or a surge.
            && Fight.Shown.Reeling && (Fight.Shown.Tension >= 0.6f || Fight.Shown.Phase == 1);
    }

    // A short shake of the player's model: transform only, put back at the
    // start of the next call.
    static float _amp;
    static Transform _model;
    static bool _moved;
    static readonly FieldInfo Sliding = AccessTools.Field(typeof(Character), "m_sliding");

    internal static void Kick(float strength)
    {
        // A strength of 2.5 or more gives full amplitude, and 1.25 gives 0.5. Max keeps a weak
        // kick from cutting a strong one short.
        _amp = Mathf.Max(_amp, Mathf.Clamp01(strength / 2.5f));
    }

    internal static void Apply()
    {
        var p = Player.m_localPlayer;
        // Put the pose back first: the guards below can return, and a pose
        // left offset would follow the model around.
        if (_model != null && _moved)
        {
            // Assumes the model's rest pose has zero offset and no rotation.
            _model.localPosition = Vector3.zero;
            _model.localRotation = Quaternion.identity;
            _moved = false;
        }
        if (p == null || _amp <= 0.01f)
        {
            _amp = 0f;
            return;
        }
        // Found again when the player changes, since the old model isn't under the new player.
        if (_model == null || !_model.IsChildOf(p.transform))
        {
            var anim = p.GetComponentInChildren<Animator>();
            _model = anim != null ? anim.transform : null;
            if (_model == null) return;
        }
        var dir = new Vector3(Random.Range(-1f, 1f), Random.Range(-0.5f, 0.5f), Random.Range(-1f, 1f));
        // At full amplitude: up to 3.5 cm sideways, 1.75 cm vertically, and 2°, 4°, 2° of
        // rotation.
        _model.localPosition = dir * 0.035f * _amp;
        _model.localRotation = Quaternion.Euler(Random.Range(-1f, 1f) * 2f * _amp,
                                                Random.Range(-1f, 1f) * 4f * _amp,
                                                Random.Range(-1f, 1f) * 2f * _amp);
        _moved = true;
        // Decays 2.5 per second, so a full kick dies out in 0.4 s.
        _amp = Mathf.MoveTowards(_amp, 0f, Time.deltaTime * 2.5f);
    }

    // Character.m_sliding, switched on just for the update that reads it and
    // switched back off afterwards.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Character), "UpdateContinousEffects")]
    private static void Before(Character __instance, out bool __state)
    {
        __state = false;
        // A slide the game already set is left alone, so After() won't clear it.
        if (Sliding == null || !Digging(__instance) || (bool)Sliding.GetValue(__instance)) return;
        __state = true;
        Sliding.SetValue(__instance, true);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Character), "UpdateContinousEffects")]
    private static void After(Character __instance, bool __state)
    {
        // Clears only what Before() switched on.
        if (__state) Sliding.SetValue(__instance, false);
    }
}
