/*
 * A MonoBehaviour whose public fields hold pull speed, glide, cast time, landing and predicted
 * values.
 */
using System.CodeDom.Compiler;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Tidekeeper
{
    internal class FloatInfo : MonoBehaviour
    {
        public float PullSpeed;
        public float PullSpeedMax;
        public bool Gliding;
        public float CastAt;
        public bool Landed;
        public float Predicted;
    }
}
