using UnityEngine;

namespace Tidekeeper
{
    /// <summary>
    /// Holds the state of one fight as plain fields, with no behaviour of its own.
    /// </summary>
    internal class FightState : MonoBehaviour
    {
        /// <summary>
        /// Times default to -10 so they read as long past before anything has happened. The three
        /// multipliers default to 1, which leaves values unscaled.
        /// </summary>
        public float BannerAt = -10f, RodStrength = 1f, Reel = 1f, Grip = 1f, FirstReelAt = -10f, SurgeEndedAt = -10f, SurgeStartedAt = -10f;

        public Fish Fish;
        public float Line;          // fish→us distance, m
        public float Tension;       // 0..1
        public float OverTime, SlackTime;
        public int Phase;           // 0 calm, 1 surge, 2 tired, 3 head shake, 4 rush
        public int Act;
        public float ActUntil, NextAct, NextJolt;
        public float TiredUntil;
        public bool WasSurging;
        public int Surges;
        public bool Common;
        public int Quality;         // 0 normal, 1 large, 2 huge
        /// <summary>
        /// Size and weight of the hooked fish, in centimetres and kilograms.
        /// </summary>
        public float LenCm, Kg;
        public bool FirstCatch, NewRecord;
        public int Tier;
        public int RodTier;
        public float SkillTimer;
        public float Started;
        public float NextLog;
        public bool Reeling;        // on while reel input is held
        public bool LoggedFirstReel;
        public float NextShake;
        public bool WasSurgingShake;
        public float Progress;
        public float StartLine;
        public float SnagTime;      // how long the line has held at either limit
        public float Wear;          // accumulated abrasion on the line
        public int WearStep;        // the line steps darker as the wear builds
        /// <summary>
        /// LineColorSaved guards these, so they are captured once and the line is not restored to
        /// colours that were never read.
        /// </summary>
        public Color LineColorA, LineColorB;   // the line's own two colours, restored when it plays out
        public bool LineColorSaved;
        public bool LineTinted;
        public Material LineMaterial;   // the line's material before the fight instanced its own, put back when it ends
        public bool LineShaderSwapped;
        public bool LineWidthSaved;
        public float LineWidth;
        public bool Freeing;        // working the fish free
        public float FreeUntil;
        public bool FreeWasKinematic;   // what the fish's body was before we switched it off; put back afterwards
        public float LastFlat;
        public Vector3 LastWater;
        public bool Hanging;
        public float HangStart;
        public Vector3 HangFrom;
        public Quaternion HangRot;
        public bool WasKinematic;
    }
}
